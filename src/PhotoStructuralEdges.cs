/*
 * Builds per-pixel structural edge masks by joining camera-aligned mesh buffers (depth, world and
 * face normals, source ids) with GPU class and visibility images. Compute checks the inputs, marks
 * reliable environment pixels and fences off monster pixels with a one-pixel halo. It then sends
 * each right and lower neighbour pair to ComparePair for depth jumps and normal creases, where
 * AreCoplanarScreenNeighbors can cancel depth edges between nearly coplanar surfaces. A noise
 * filter, optional thickening and a density check follow, and any failed check returns a fallback
 * Status with Accepted false. EncodeMask turns a strength array into an opaque grey image through
 * the mesh's encoder.
 */
using System;
using UnityEngine;
namespace ThreatDetectionComputer.PhotoPrototype
{
    internal sealed class PhotoStructuralEdgeResult
    {
        /// <summary>
        /// The byte arrays hold 0–255 edge strengths per pixel and stay empty when Compute stops
        /// before allocating them.
        /// </summary>
        internal bool Accepted; internal int ValidEnvironmentPixels, InvalidEnvironmentPixels;
        internal int ProtectedMonsterPixels, ProtectedHaloPixels;
        internal int DepthEdgePixels, NormalEdgePixels, ObjectReinforcedPixels, SuppressedNoisePixels;
        internal int SuppressedPlanarPairs, SuppressedPlanarPixels; internal bool PlanarTestAvailable;
        internal int CombinedEdgePixels; internal float EdgeFraction; internal long ProcessingMilliseconds;
        internal string Status = "not attempted"; internal byte[] Depth = Array.Empty<byte>(), Normal = Array.Empty<byte>(), Combined = Array.Empty<byte>(), SuppressedPlanar = Array.Empty<byte>();
    }
    internal static class PhotoStructuralEdges
    {
        /// <summary>
        /// A radius of 1 protects the 3x3 block around each monster pixel.
        /// </summary>
        private const int MonsterHaloPixels = 1;
        private const float CoplanarMaxNormalAngleDegrees = 15f;
        private const float CoplanarMinimumToleranceMeters = 0.02f;
        private const float CoplanarMaximumToleranceMeters = 0.04f;
        /// <summary>
        /// Tolerance = clamp(nearer depth × 0.0015, 0.02, 0.04) m. So 10 m gives 0.015, raised to
        /// 0.02; 20 m gives 0.03; 40 m gives 0.06, capped at 0.04.
        /// </summary>
        private const float CoplanarRelativeTolerance = 0.0015f;
        internal static PhotoStructuralEdgeResult Compute(PhotoMeshBuffers mesh, PhotoGeometryDiagnosticResult gpu, PhotoRadarEdgeSettings settings)
        {
            // The finally block records elapsed time even for early returns and caught exceptions.
            var result = new PhotoStructuralEdgeResult(); long start = DateTime.UtcNow.Ticks;
            try {
                // The checked multiply throws OverflowException for oversized frames, and the
                // catch below turns it into a fallback.
                int w=mesh.Width,h=mesh.Height,n=checked(w*h);
                // Every buffer must hold exactly w*h entries and the mesh must report no failure.
                if (gpu.ClassPixels==null||gpu.VisibleMaskPixels==null||gpu.ClassPixels.Length!=n||gpu.VisibleMaskPixels.Length!=n||mesh.LinearDepth.Length!=n||mesh.WorldNormals.Length!=n||mesh.WorldHeight.Length!=n||mesh.SurfaceKinds.Length!=n||mesh.SourceIds.Length!=n||mesh.FaceNormals.Length!=n||!string.IsNullOrEmpty(mesh.Failure)) {result.Status="edge fallback: incomplete/mismatched camera-aligned geometry or GPU masks";return result;}
                if(!settings.Enabled){result.Status="disabled: v0.1.11a base unchanged";return result;}
                result.Depth=new byte[n]; result.Normal=new byte[n]; result.Combined=new byte[n]; result.SuppressedPlanar=new byte[n];
                // The planar filter needs a finite focal length above 0.001 pixels.
                result.PlanarTestAvailable=IsFinitePositive(mesh.PerspectiveFocalPixels);
                bool[] valid=new bool[n], protectedMonster=new bool[n], protectedOrHalo=new bool[n];
                // Pixels that are dark in the class image are neither valid nor invalid, so they
                // stay out of both counts and out of all edge work.
                for(int i=0;i<n;i++){bool mon=IsMonster(gpu.ClassPixels[i])||IsMonster(gpu.VisibleMaskPixels[i]); protectedMonster[i]=mon; if(mon) result.ProtectedMonsterPixels++; else if(IsGpuEnvironment(gpu.ClassPixels[i])){float d=mesh.LinearDepth[i]; Vector3 nm=mesh.WorldNormals[i]; if(IsFinitePositive(d)&&IsFiniteNormal(nm)){valid[i]=true;result.ValidEnvironmentPixels++;} else result.InvalidEnvironmentPixels++;}}
                if(result.ValidEnvironmentPixels<200){result.Status="edge fallback: fewer than 200 reliable GPU-confirmed environment pixels";return result;}
                // With 900 valid and 200 invalid pixels the ratio is 200/1100 ≈ 0.18, which falls
                // back with "18.2% invalid".
                float invalidRatio=(float)result.InvalidEnvironmentPixels/(result.InvalidEnvironmentPixels+result.ValidEnvironmentPixels);
                if(invalidRatio>0.15f){result.Status="edge fallback: unreliable per-pixel normals/depth ("+(100f*invalidRatio).ToString("F1")+"% invalid)";return result;}
                // Protect only monster pixels plus a one-pixel antialiasing halo. Halo
                // pixels remain eligible for structural edges.
                for(int y=0;y<h;y++)for(int x=0;x<w;x++){int i=y*w+x; if(!protectedMonster[i])continue; for(int oy=-MonsterHaloPixels;oy<=MonsterHaloPixels;oy++)for(int ox=-MonsterHaloPixels;ox<=MonsterHaloPixels;ox++){int nx=x+ox,ny=y+oy; if((uint)nx<w&&(uint)ny<h)protectedOrHalo[ny*w+nx]=true;}}
                for(int i=0;i<n;i++) if(protectedOrHalo[i]&&valid[i]&&!protectedMonster[i]) result.ProtectedHaloPixels++;
                // With NormalDegrees 35, cosNormal ≈ 0.819; a pair whose normals differ by more
                // than 35° forms a crease.
                float cosNormal=Mathf.Cos(Mathf.Clamp(settings.NormalDegrees,5f,85f)*Mathf.Deg2Rad), minDepth=Mathf.Max(0.015f,settings.DepthAbsolute), relDepth=Mathf.Clamp(settings.DepthRelative,.001f,.2f);
                // Only right and lower neighbours are compared, so each adjacent pair is seen
                // once.
                for(int y=0;y<h;y++)for(int x=0;x<w;x++){int i=y*w+x;if(!valid[i]||protectedOrHalo[i])continue;
                    if(x+1<w)ComparePair(i,i+1,mesh,valid,protectedOrHalo,cosNormal,minDepth,relDepth,result);
                    if(y+1<h)ComparePair(i,i+w,mesh,valid,protectedOrHalo,cosNormal,minDepth,relDepth,result);
                }
                // Noise filter: isolated weak depth specks are removed. Strong/adjacent structure remains.
                byte[] committed = new byte[n];
                // A pixel's committed strength is the larger of its depth and normal strengths.
                for (int i = 0; i < n; i++) committed[i]=Math.Max(result.Depth[i],result.Normal[i]);
                // A weak pixel (below 180) with no nonzero four-neighbour in committed is dropped
                // as noise. Neighbours are read from committed, so dropping one pixel does not
                // isolate the next.
                for(int y=0;y<h;y++)for(int x=0;x<w;x++){int i=y*w+x;byte b=committed[i];if(b==0||!valid[i]||protectedOrHalo[i])continue;if(b<180&&CountAdjacentEdges(committed,x,y,w,h)==0){result.SuppressedNoisePixels++;continue;}result.Combined[i]=b;}
                // Pixels of strength 176 or more spread 52% of their value over their 3x3 block:
                // 255 becomes 132 after truncation. Reading from the clone keeps spread values
                // from spreading again, and values only rise.
                if(settings.ThicknessPixels>=2){byte[] src=(byte[])result.Combined.Clone();for(int y=0;y<h;y++)for(int x=0;x<w;x++)if(src[y*w+x]>=176)for(int oy=Math.Max(0,y-1);oy<=Math.Min(h-1,y+1);oy++)for(int ox=Math.Max(0,x-1);ox<=Math.Min(w-1,x+1);ox++){int i=oy*w+ox;if(valid[i]&&!protectedOrHalo[i]){byte v=(byte)(src[y*w+x]*0.52f);if(v>result.Combined[i])result.Combined[i]=v;}}}
                // A pixel that keeps any combined edge is cleared from SuppressedPlanar, so that
                // mask shows only suppressions with no surviving edge.
                for(int i=0;i<n;i++){if(result.Combined[i]>0)result.SuppressedPlanar[i]=0;if(result.SuppressedPlanar[i]>0)result.SuppressedPlanarPixels++;if(result.Depth[i]>0)result.DepthEdgePixels++;if(result.Normal[i]>0)result.NormalEdgePixels++;if(result.Combined[i]>0)result.CombinedEdgePixels++;}
                // The denominator is at least 200 here, so the division is always defined.
                result.EdgeFraction=(float)result.CombinedEdgePixels/result.ValidEnvironmentPixels;
                // The masks stay filled on this fallback; only Accepted and Status mark the
                // rejection.
                if(result.EdgeFraction>0.30f){result.Status="edge fallback: excessive edge density ("+(result.EdgeFraction*100f).ToString("F1")+"%)";return result;}
                result.Accepted=true; result.Status="accepted: camera-aligned mesh depth/normal structural edges; "+(result.PlanarTestAvailable?"planar depth filter active":"planar filter unavailable")+"; GPU visibility protected";
            }
            catch(Exception ex){result.Accepted=false;result.Status="edge fallback: "+ex.GetType().Name+": "+ex.Message;}
            finally{result.ProcessingMilliseconds=(DateTime.UtcNow.Ticks-start)/TimeSpan.TicksPerMillisecond;}
            return result;
        }
        /// <summary>
        /// The caller has already checked i, so only j needs to be valid and outside the protected
        /// area.
        /// </summary>
        private static void ComparePair(int i,int j,PhotoMeshBuffers mesh,bool[] valid,bool[] protectedPixels,float cosNormal,float depthAbsolute,float depthRelative,PhotoStructuralEdgeResult output)
        {
            if(!valid[j]||protectedPixels[j])return;
            float di=mesh.LinearDepth[i],dj=mesh.LinearDepth[j],nearer=Mathf.Min(di,dj),diff=Mathf.Abs(di-dj);
            // With the defaults 0.12 and 0.025, nearer depths of 2 m and 10 m give thresholds of
            // 0.12 and 0.25.
            float threshold=Mathf.Max(depthAbsolute,depthRelative*nearer);
            // The nearer pixel carries the edge, and i wins ties.
            int edgePixel=di<=dj?i:j;
            // A source id of 0 never counts as a boundary.
            bool objectBoundary=mesh.SourceIds[i]!=0&&mesh.SourceIds[j]!=0&&mesh.SourceIds[i]!=mesh.SourceIds[j];
            if(diff>threshold)
            {
                // Offline planar filter: suppress only the depth edge between two
                // nearly coplanar screen-neighbor receivers. Discontinuity edges
                // against shadows/voids/monsters are never touched by this branch.
                if(output.PlanarTestAvailable&&AreCoplanarScreenNeighbors(i,j,mesh,nearer)){output.SuppressedPlanarPairs++;output.SuppressedPlanar[edgePixel]=255;}
                else{float ratio=Mathf.Clamp01((diff-threshold)/Mathf.Max(2.5f*threshold,.16f));byte value=ToByte255(Mathf.Lerp(.55f,1f,ratio));if(objectBoundary)value=Math.Max(value,(byte)185);output.Depth[edgePixel]=Math.Max(output.Depth[edgePixel],value);if(objectBoundary)output.ObjectReinforcedPixels++;}
            }
            // Jumps beyond four thresholds get no crease test. A planar-suppressed pair still
            // reaches the crease test.
            if(diff>threshold*4f)return;
            Vector3 ni=mesh.WorldNormals[i].normalized,nj=mesh.WorldNormals[j].normalized;
            // The absolute value makes opposite-facing normals count as parallel.
            float dot=Mathf.Abs(Vector3.Dot(ni,nj));
            if(dot>=cosNormal)return;
            // For dot 0.5 and cosNormal 0.819: 0.319/max(0.25, 0.655) ≈ 0.487, lerp ≈ 0.769, byte
            // 196.
            float normRatio=Mathf.Clamp01((cosNormal-dot)/Mathf.Max(.25f,cosNormal*.8f));
            byte normValue=ToByte255(Mathf.Lerp(.55f,1f,normRatio));
            // The crease goes to the nearer pixel only at an object boundary with a depth jump;
            // otherwise it goes to i.
            int normTarget=objectBoundary&&diff>threshold?edgePixel:i;
            output.Normal[normTarget]=Math.Max(output.Normal[normTarget],normValue);
            // This counts pair events, so one pixel can add more than once.
            if(objectBoundary)output.ObjectReinforcedPixels++;
        }
        /// <summary>
        /// Face normals are used when finite, with interpolated normals as backup, and must lie
        /// within 15°. Both pixel centres are then lifted into view space and carried to world
        /// space. The minDepth argument receives the nearer depth.
        /// </summary>
        private static bool AreCoplanarScreenNeighbors(int i,int j,PhotoMeshBuffers mesh,float minDepth)
        {
            Vector3 ni=IsFiniteNormal(mesh.FaceNormals[i])?mesh.FaceNormals[i].normalized:mesh.WorldNormals[i].normalized;
            Vector3 nj=IsFiniteNormal(mesh.FaceNormals[j])?mesh.FaceNormals[j].normalized:mesh.WorldNormals[j].normalized;
            if(Mathf.Abs(Vector3.Dot(ni,nj))<Mathf.Cos(CoplanarMaxNormalAngleDegrees*Mathf.Deg2Rad))return false;
            float focal=mesh.PerspectiveFocalPixels;
            int w=mesh.Width,h=mesh.Height;
            float di=mesh.LinearDepth[i],dj=mesh.LinearDepth[j];
            // Pinhole back-projection centred on the image, with the camera looking down -z. For
            // w=640, column 319, depth 2 and focal 500: x = (319.5−320)·2/500 = −0.002.
            Vector3 pi=new Vector3((i%w+.5f-w*.5f)*di/focal,(i/w+.5f-h*.5f)*di/focal,-di);
            Vector3 pj=new Vector3((j%w+.5f-w*.5f)*dj/focal,(j/w+.5f-h*.5f)*dj/focal,-dj);
            Vector3 wi=mesh.ViewToWorld.MultiplyPoint3x4(pi),wj=mesh.ViewToWorld.MultiplyPoint3x4(pj);
            Vector3 separation=wj-wi;
            if(!IsFiniteVector(separation))return false;
            float tolerance=Mathf.Clamp(minDepth*CoplanarRelativeTolerance,CoplanarMinimumToleranceMeters,CoplanarMaximumToleranceMeters);
            // The separation must lie within tolerance of both planes.
            return Mathf.Abs(Vector3.Dot(ni,separation))<=tolerance&&Mathf.Abs(Vector3.Dot(nj,separation))<=tolerance;
        }
        private static bool IsFiniteVector(Vector3 value)
        {
            return !float.IsNaN(value.x)&&!float.IsNaN(value.y)&&!float.IsNaN(value.z)&&!float.IsInfinity(value.x)&&!float.IsInfinity(value.y)&&!float.IsInfinity(value.z);
        }
        private static int CountAdjacentEdges(byte[] mask,int x,int y,int w,int h){int c=0; if(x>0&&mask[y*w+x-1]>0)c++; if(x+1<w&&mask[y*w+x+1]>0)c++; if(y>0&&mask[(y-1)*w+x]>0)c++; if(y+1<h&&mask[(y+1)*w+x]>0)c++; return c;}
        internal static bool IsMonster(Color32 pixel){return pixel.r>=180&&pixel.g>=180&&pixel.b>=180;}
        /// <summary>
        /// Environment means any channel above 24 and not monster.
        /// </summary>
        internal static bool IsGpuEnvironment(Color32 pixel){return (pixel.r>24||pixel.g>24||pixel.b>24)&&!IsMonster(pixel);}
        private static bool IsFinitePositive(float value){return !float.IsInfinity(value)&&!float.IsNaN(value)&&value>.001f;}
        /// <summary>
        /// Also requires a length above 0.5 (squared length above 0.25).
        /// </summary>
        private static bool IsFiniteNormal(Vector3 value){return !float.IsNaN(value.x)&&!float.IsNaN(value.y)&&!float.IsNaN(value.z)&&!float.IsInfinity(value.x)&&!float.IsInfinity(value.y)&&!float.IsInfinity(value.z)&&value.sqrMagnitude>.25f;}
        private static byte ToByte255(float ratio){return (byte)Mathf.Clamp(Mathf.RoundToInt(ratio*255f),0,255);}
        /// <summary>
        /// Throws ArgumentException when the strength length differs from the mesh size. Each
        /// strength becomes an opaque grey pixel.
        /// </summary>
        internal static byte[] EncodeMask(PhotoMeshBuffers mesh,byte[] strength){if(strength.Length!=mesh.Width*mesh.Height)throw new ArgumentException("Edge diagnostics have mismatched dimensions");var pixels=new Color32[strength.Length];for(int i=0;i<strength.Length;i++)pixels[i]=new Color32(strength[i],strength[i],strength[i],255);return mesh.Encode(pixels);}
    }
}
