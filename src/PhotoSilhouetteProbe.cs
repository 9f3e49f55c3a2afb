/*
 * Three diagnostic helpers for photo capture. PhotoSilhouetteContrast treats near-white pixels in
 * a class image or visibility mask as monster, finds GPU-classified environment pixels one to four
 * steps away, and warns when their green channel in the base image is too dark to set the
 * silhouette apart. PhotoSnapshotStageTrace wraps a stage in a disposable scope that sends begin
 * and end markers and the elapsed time to the profiler and the stall monitor.
 * PhotoSourceMaterialAudit writes a text report of each proxy source renderer and its shared
 * materials, flagging transparent and alpha-clipped slots.
 */
using System;
using System.Text;
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    /// <summary>
    /// Filled by Measure. Status keeps its default until Measure runs and otherwise names the step
    /// that stopped it, so zero counts must be read together with Status.
    /// </summary>
    internal sealed class PhotoSilhouetteContrastResult
    {
        internal int VisibleMonsterPixels;
        internal int NearbyEnvironmentPixels;
        internal float MeanNearbyGreen;
        internal float NearlyBlackFraction;
        internal string Status = "not sampled";
    }

    internal static class PhotoSilhouetteContrast
    {
        internal static PhotoSilhouetteContrastResult Measure(Color32[] basePixels, Color32[] classPixels, Color32[] maskPixels, int w, int h)
        {
            // All three images are row-major w by h arrays indexed y*w+x and must each hold
            // exactly n entries.
            var result = new PhotoSilhouetteContrastResult(); int n = w * h;
            if (w < 1 || h < 1 || basePixels.Length != n || classPixels.Length != n || maskPixels.Length != n) { result.Status = "invalid mask dimensions"; return result; }
            int[] dist = new int[n];
            // Monster pixels seed the distance map at 0. Every other pixel starts at a large
            // sentinel that any real distance replaces.
            for (int i = 0; i < n; i++) { bool m = IsMonster(maskPixels[i]) || IsMonster(classPixels[i]); dist[i] = m ? 0 : 1000000; if (m) result.VisibleMonsterPixels++; }
            if (result.VisibleMonsterPixels == 0) { result.Status = "no visible monster pixels"; return result; }
            // This forward pass pulls distances from the left and upper neighbours, and the
            // backward pass below pulls from the right and lower ones. Together they give the
            // exact four-neighbour step distance: a pixel two columns right of and one row below a
            // monster pixel ends at 3.
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) { int i=y*w+x; if(x>0&&dist[i-1]+1<dist[i])dist[i]=dist[i-1]+1; if(y>0&&dist[i-w]+1<dist[i])dist[i]=dist[i-w]+1; }
            for (int y = h - 1; y >= 0; y--) for (int x = w - 1; x >= 0; x--) { int i=y*w+x; if(x+1<w&&dist[i+1]+1<dist[i])dist[i]=dist[i+1]+1; if(y+1<h&&dist[i+w]+1<dist[i])dist[i]=dist[i+w]+1; }
            int black = 0; long green = 0;
            // Only environment pixels in the ring 1–4 steps from the monster are sampled, so dark
            // class pixels and monster pixels are skipped. A green value of 5 or less counts as
            // nearly black.
            for (int i = 0; i < n; i++) if (dist[i] >= 1 && dist[i] <= 4 && IsGpuEnvironment(classPixels[i])) { result.NearbyEnvironmentPixels++; byte g = basePixels[i].g; green += g; if (g <= 5) black++; }
            if (result.NearbyEnvironmentPixels == 0) { result.Status = "no classified environment immediately around monster"; return result; }
            result.MeanNearbyGreen = (float)green / result.NearbyEnvironmentPixels;
            result.NearlyBlackFraction = (float)black / result.NearbyEnvironmentPixels;
            // Warns when more than 55% of the ring is nearly black or when mean green is under 9.
            // For example, 60 of 100 ring pixels at g≤5 gives 0.6 and a warning, however bright
            // the rest are.
            result.Status = result.NearlyBlackFraction > 0.55f || result.MeanNearbyGreen < 9f ? "WARNING: silhouette may disappear against nearly-black environment" : "adequate surrounding fill contrast (pre-edge overlay)";
            return result;
        }
        /// <summary>
        /// Near-white in all three channels marks a monster. The environment test accepts any pixel
        /// with a channel above 24 that is not a monster. The thresholds match
        /// PhotoStructuralEdges.
        /// </summary>
        private static bool IsMonster(Color32 c) { return c.r >= 180 && c.g >= 180 && c.b >= 180; }
        private static bool IsGpuEnvironment(Color32 c) { return (c.r > 24 || c.g > 24 || c.b > 24) && !IsMonster(c); }
    }

    internal static class PhotoSnapshotStageTrace
    {
        /// <summary>
        /// Meant for a using block: construction sends the begin marks, and Dispose sends the end
        /// marks.
        /// </summary>
        internal static Scope Measure(string stage) { return new Scope(stage); }
        internal readonly struct Scope : IDisposable
        {
            private readonly string _stage; private readonly long _started; private readonly PhotoCaptureProfiler.Scope _profile;
            /// <summary>
            /// Stage names get the prefix "i23." for the profiler scope and "i23-begin:" for the
            /// event, and the stall monitor gets a "begin:" mark. The timestamp is taken before
            /// these calls, so their cost falls inside the measured time.
            /// </summary>
            internal Scope(string stage) { _stage=stage; _started=System.Diagnostics.Stopwatch.GetTimestamp(); _profile=PhotoCaptureProfiler.Measure("i23."+stage); PhotoFrameStallMonitor.Mark("begin:"+stage); PhotoCaptureProfiler.Event("i23-begin:"+stage); }
            /// <summary>
            /// The profiler scope closes first, then ms = ticks*1000/Frequency. For example, 25,000
            /// ticks at 10,000,000 Hz logs 2.500ms. Invariant culture keeps a dot as the decimal
            /// separator.
            /// </summary>
            public void Dispose() { _profile.Dispose(); double ms=(System.Diagnostics.Stopwatch.GetTimestamp()-_started)*1000.0/System.Diagnostics.Stopwatch.Frequency; PhotoCaptureProfiler.Event("i23-end:"+_stage+"="+ms.ToString("F3",System.Globalization.CultureInfo.InvariantCulture)+"ms"); PhotoFrameStallMonitor.Mark("end:"+_stage); }
        }
    }

    internal static class PhotoSourceMaterialAudit
    {
        /// <summary>
        /// Reads only renderer properties and sharedMaterials. It writes one SOURCE line per
        /// non-null renderer in scene.ProxyPairs, then one line per material slot, then the
        /// excluded placeholders and a SUMMARY line.
        /// </summary>
        internal static string Build(PhotoSceneSession scene)
        {
            var sb = new StringBuilder(32000);
            sb.AppendLine("Threat Detection Computer v0.1.11d - ORIGINAL SOURCE MATERIAL AUDIT");
            sb.AppendLine("All values come from shared materials. No source materials were instantiated or altered.");
            sb.AppendLine("Transparent/cutout classification is an inspection hint, NOT proof of hidden geometry.");
            sb.AppendLine("The scan currently uses opaque green HDRP/Unlit proxy materials. This can visually fill regions where the original material had alpha clipping/transparency.");
            sb.AppendLine("Unknown pipe/decorative sources are intentionally retained pending this audit.");
            sb.AppendLine();
            // The transparent and cutout counters count material slots, not renderers.
            int sources=0, transparent=0, cutout=0, slots=0, pipePropConnectors=0;
            foreach (var proxyPair in scene.ProxyPairs)
            {
                MeshRenderer r = proxyPair.Item1;
                // Null renderers are skipped without using up a SOURCE number.
                if (r == null) continue;
                sources++;
                string path = PhotoWorldRendererFilter.GetPath(r.transform);
                // A case-insensitive substring match on the hierarchy path; any one of the three
                // words marks the source as noteworthy.
                bool pipePropConnector = path.IndexOf("Pipes",StringComparison.OrdinalIgnoreCase)>=0 || path.IndexOf("Props",StringComparison.OrdinalIgnoreCase)>=0 || path.IndexOf("HallwayBlocker",StringComparison.OrdinalIgnoreCase)>=0;
                if(pipePropConnector) pipePropConnectors++;
                sb.AppendLine("SOURCE " + sources + " path=" + path + " enabled="+r.enabled+" forceOff="+r.forceRenderingOff+" layer="+r.gameObject.layer+" noteworthy="+pipePropConnector+" bounds="+r.bounds);
                Material[] mats = r.sharedMaterials;
                if (mats == null || mats.Length==0) sb.AppendLine("  no source materials");
                for (int i=0;mats!=null&&i<mats.Length;i++)
                {
                    // Null slots are reported but are neither counted nor classified.
                    Material m=mats[i]; if(m==null){sb.AppendLine("  slot="+i+" null material");continue;} slots++;
                    // One slot can count as both: a RenderType tag of TransparentCutout satisfies
                    // both checks.
                    bool alphaClip=IsAlphaClipped(m), tr=IsTransparent(m); if(alphaClip)cutout++; if(tr)transparent++;
                    sb.AppendLine("  slot="+i+" name="+m.name+" shader="+(m.shader!=null?m.shader.name:"none")+" renderQueue="+m.renderQueue+" renderType="+SafeTag(m,"RenderType")+" alphaClip="+alphaClip+" transparent="+tr+" _SurfaceType="+FloatProperty(m,"_SurfaceType")+" _AlphaCutoffEnable="+FloatProperty(m,"_AlphaCutoffEnable")+" _AlphaCutoff="+FloatProperty(m,"_AlphaCutoff")+" _Cutoff="+FloatProperty(m,"_Cutoff")+" _SrcBlend="+FloatProperty(m,"_SrcBlend")+" _DstBlend="+FloatProperty(m,"_DstBlend")+" albedo="+TextureName(m,"_BaseColorMap")+" unlitMap="+TextureName(m,"_UnlitColorMap")+" mainTexture="+(m.mainTexture!=null?m.mainTexture.name:"none"));
                }
            }
            sb.AppendLine();
            sb.AppendLine("=== EXCLUDED DISABLED CONNECTOR PLACEHOLDERS (not included in actual scan) ===");
            foreach(MeshRenderer ex in scene.Inventory.ExcludedBlockerComparisonSources) if(ex!=null)sb.AppendLine("  "+PhotoWorldRendererFilter.GetPath(ex.transform)+" enabled="+ex.enabled+" forceOff="+ex.forceRenderingOff);
            sb.AppendLine("SUMMARY selectedSources="+sources+" noteworthyPipePropConnectorSources="+pipePropConnectors+" sourceMaterialSlotsMarkedTransparent="+transparent+" sourceMaterialSlotsMarkedAlphaCutout="+cutout+" excludedConnectorComparisonCandidates="+scene.Inventory.ExcludedBlockerComparisonSources.Count);
            return sb.ToString();
        }

        /// <summary>
        /// True for a render queue of 3000 or above (Unity's transparent range), _SurfaceType above
        /// 0.5, or a RenderType tag containing "Transparent". A null material gives false.
        /// </summary>
        internal static bool IsTransparent(Material m)
        {
            if (m == null) return false;
            if (m.renderQueue >= 3000) return true;
            if (m.HasProperty("_SurfaceType") && m.GetFloat("_SurfaceType") > 0.5f) return true;
            return SafeTag(m, "RenderType").IndexOf("Transparent", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// True for the _ALPHATEST_ON keyword, _AlphaCutoffEnable above 0.5, or a RenderType tag
        /// equal to TransparentCutout ignoring case.
        /// </summary>
        internal static bool IsAlphaClipped(Material m)
        {
            if (m == null) return false;
            if (m.IsKeywordEnabled("_ALPHATEST_ON")) return true;
            if (m.HasProperty("_AlphaCutoffEnable") && m.GetFloat("_AlphaCutoffEnable") > 0.5f) return true;
            return string.Equals(SafeTag(m, "RenderType"), "TransparentCutout", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// These helpers turn absent properties into "n/a" and thrown exceptions into placeholder
        /// text, so one odd material cannot stop the report.
        /// </summary>
        private static string FloatProperty(Material m, string key)
        {
            try { return m.HasProperty(key) ? m.GetFloat(key).ToString("F3") : "n/a"; }
            catch (Exception) { return "error"; }
        }

        private static string SafeTag(Material m, string key)
        {
            // Shader fallbacks are not searched, so a tag absent from the shader itself yields
            // "(unspecified)".
            try { return m.GetTag(key, false, "(unspecified)"); }
            catch (Exception) { return "(unavailable)"; }
        }

        private static string TextureName(Material m, string key)
        {
            try { if (!m.HasProperty(key)) return "n/a"; Texture t=m.GetTexture(key); return t==null?"none":t.name; }
            catch (Exception) { return "error"; }
        }
    }
}
