/*
 * Builds a console prop at runtime from OBJ meshes and image files stored beside the plugin, and
 * holds small decision rules for release settings, remote player lookup and state replication.
 * Build reads each mesh through ReadObj and gives it a textured HDRP material in AddMesh. It then
 * adds box colliders only for the solid parts. Every mesh, texture and material it creates goes
 * into one shared static list, which Release destroys together with the root object. The release
 * profile reads the config once into static flags that the policy class combines, and the
 * replication helpers compare photo ids in a state probe, where zero means no photo.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using ImageConversion = UnityEngine.ImageConversion;

namespace ThreatDetectionComputer.PhotoPrototype
{
    static class ThreatComputerProceduralModel
    {
        /// <summary>
        /// Shared by every call to Build. Release destroys every entry and clears the list, so
        /// releasing one root also destroys the assets of any other root that Build made and that
        /// is still alive.
        /// </summary>
        static readonly List<UnityEngine.Object> RuntimeAssets = new List<UnityEngine.Object>();

        /// <summary>
        /// Checks only the four required console meshes. Textures and lamp files are not checked
        /// here, so Build can still fail and return null when this returns true.
        /// </summary>
        internal static bool AssetsExist(string dllFolder)
        {
            string g = Path.Combine(dllFolder, "Geometry");
            return File.Exists(Path.Combine(g, "ConsoleBody.obj")) &&
                   File.Exists(Path.Combine(g, "ConsoleKeyboard.obj")) &&
                   File.Exists(Path.Combine(g, "MainDisplay.obj")) &&
                   File.Exists(Path.Combine(g, "CircularDisplay.obj"));
        }

        /// <summary>
        /// Returns null on any exception, after destroying whatever was already made. Meshes load
        /// in a fixed order: body, keyboard, main display, circular display, then the optional
        /// lamp. The keyboard mesh is kept because its bounds size the keyboard collider, and the
        /// main display mesh is kept for correction and validation.
        /// </summary>
        internal static GameObject Build(string dllFolder, ManualLogSource log)
        {
            GameObject root = null;
            try
            {
                root = new GameObject("ThreatDetectionComputer_ProceduralPreview");
                string g = Path.Combine(dllFolder, "Geometry");
                string t = Path.Combine(dllFolder, "Textures");
                AddMesh(root, g, t, "ConsoleBody", "ConsoleBody_BaseColor.jpg", false);
                Mesh keyboardMesh = AddMesh(root, g, t, "ConsoleKeyboard", "ConsoleKeyboard_BaseColor.jpg", false);
                Mesh mainMesh = AddMesh(root, g, t, "MainDisplay", "MainDisplay_StaticSample.png", true);
                // The correction runs before LogUserMainDisplay, so the validation sees the mesh
                // as Apply leaves it.
                ThreatComputerTopBandUvCorrection.Apply(mainMesh, log);
                LogUserMainDisplay(mainMesh, log);
                AddMesh(root, g, t, "CircularDisplay", "CircularDisplay_StaticSample.png", true);

                // Optional warning lamp, loaded only when both authored OBJ files are present.
                string warningRimPath = Path.Combine(g, "WarningLightRim.obj");
                string warningLensPath = Path.Combine(g, "WarningLightLens.obj");
                // If either lamp file is missing, only an error is logged and the preview is still
                // returned without a lamp.
                if (File.Exists(warningRimPath) && File.Exists(warningLensPath))
                {
                    Mesh rim = AddMesh(root, g, t, "WarningLightRim", "WarningLight_Rim.png", false);
                    Mesh lens = AddMesh(root, g, t, "WarningLightLens", "WarningLight_White.png", true);
                    log.LogInfo("[WarningIndicator] Blender-authored OBJ rim/lens loaded: rimCenter=" + rim.bounds.center.ToString() + " lensCenter=" + lens.bounds.center.ToString() + "; g5 flush gray bezel and 180-degree lens face baked into OBJ geometry.");
                }
                else
                {
                    log.LogError("[WarningIndicator] One or both authored lamp geometry files missing; no substitute lamp will be generated.");
                }

                // Solid furniture colliders only. Display geometry is created visual-only.
                AddCollider(root,"Collider_Cabinet",new Vector3(0f,.30f,0f),new Vector3(.88f,.60f,.55f));
                AddCollider(root,"Collider_MonitorHousing",new Vector3(0f,.795f,.08f),new Vector3(.88f,.41f,.38f));
                // Every mesh object is parented with an identity local transform, so the keyboard
                // mesh bounds can be used directly as a root-space box.
                Bounds kb=keyboardMesh.bounds; AddCollider(root,"Collider_Keyboard",kb.center,kb.size);

                log.LogInfo("[FurnitureDebug] Procedural geometry built: 4 console meshes + 2 authored lamp meshes, 3 physical box colliders, no display colliders.");
                return root;
            }
            catch(Exception e)
            {
                log.LogError("[FurnitureDebug] Procedural mesh construction failed: "+e);
                // Release also clears assets left in RuntimeAssets by earlier successful builds.
                if(root!=null) Release(root);
                return null;
            }
        }

        /// <summary>
        /// Non-trigger boxes, so these children physically block movement rather than only
        /// reporting overlaps.
        /// </summary>
        static void AddCollider(GameObject root,string name,Vector3 center,Vector3 size)
        {
            GameObject go = new GameObject(name); go.transform.SetParent(root.transform,false);
            BoxCollider c = go.AddComponent<BoxCollider>(); c.center=center; c.size=size; c.isTrigger=false;
        }

        /// <summary>
        /// Screen meshes get an unlit material with shadows off, and other meshes get a lit one.
        /// Each asset is added to RuntimeAssets as soon as it is created, so a later throw (missing
        /// file, bad image, missing shader) still lets Release destroy it.
        /// </summary>
        static Mesh AddMesh(GameObject root,string geometryDir,string textureDir,string meshName,string textureName,bool screen)
        {
            Mesh mesh = ReadObj(Path.Combine(geometryDir, meshName + ".obj"), meshName);
            RuntimeAssets.Add(mesh);
            GameObject go = new GameObject(meshName); go.transform.SetParent(root.transform,false);
            MeshFilter filter = go.AddComponent<MeshFilter>(); MeshRenderer renderer=go.AddComponent<MeshRenderer>();
            filter.sharedMesh = mesh;

            // The 2x2 size is only a placeholder, because LoadImage replaces it with the decoded
            // image's dimensions. Mipmaps are on, and linear is false, so the data is treated as
            // sRGB colour.
            Texture2D texture=new Texture2D(2,2,TextureFormat.RGBA32,true,false); RuntimeAssets.Add(texture);
            byte[] bytes=File.ReadAllBytes(Path.Combine(textureDir,textureName));
            if(!ImageConversion.LoadImage(texture,bytes,false)) throw new InvalidDataException("Failed to decode display/console texture: " + textureName);
            // Clamp stops bilinear sampling at a UV edge from blending in texels from the opposite
            // edge.
            texture.wrapMode=TextureWrapMode.Clamp; texture.filterMode=FilterMode.Bilinear;

            // Prefer HDRP/Unlit for displays, falling back to HDRP/Lit.
            Shader shader = Shader.Find(screen?"HDRP/Unlit":"HDRP/Lit");
            // The Lit fallback applies only to screens. The exception names the shader that was
            // tried first.
            if(shader==null && screen) shader=Shader.Find("HDRP/Lit");
            if(shader==null) throw new InvalidOperationException("Missing HDRP shader: "+(screen?"HDRP/Unlit":"HDRP/Lit"));
            Material material=new Material(shader); RuntimeAssets.Add(material); material.name=meshName+"_Preview";
            // Both the Unlit and the Lit property names are set because a screen may end up on
            // either shader. The HasProperty guards skip any name the chosen shader lacks.
            if(screen)
            {
                if(material.HasProperty("_UnlitColorMap")) material.SetTexture("_UnlitColorMap",texture);
                if(material.HasProperty("_UnlitColor")) material.SetColor("_UnlitColor",Color.white);
                if(material.HasProperty("_BaseColorMap")) material.SetTexture("_BaseColorMap",texture);
                if(material.HasProperty("_BaseColor")) material.SetColor("_BaseColor",Color.white);
                if(material.HasProperty("_DoubleSidedEnable")) material.SetFloat("_DoubleSidedEnable",1f);
                renderer.shadowCastingMode=ShadowCastingMode.Off; renderer.receiveShadows=false;
            }
            else
            {
                if(material.HasProperty("_BaseColorMap")) material.SetTexture("_BaseColorMap",texture);
                if(material.HasProperty("_BaseColor")) material.SetColor("_BaseColor",Color.white);
            }
            // Runs after the generic branch, so these values override the rim's plain lit setup.
            if(meshName=="WarningLightRim")
            {
                // Metallic, double-sided rim for the warning lamp.
                if(material.HasProperty("_BaseColor")) material.SetColor("_BaseColor",Color.white);
                if(material.HasProperty("_Metallic")) material.SetFloat("_Metallic",.72f);
                if(material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness",.65f);
                if(material.HasProperty("_DoubleSidedEnable")) material.SetFloat("_DoubleSidedEnable",1f);
            }
            // Matches both the rim and the lens. A value of 0 is CullMode.Off, so back faces are
            // drawn too.
            if(meshName.StartsWith("WarningLight",StringComparison.Ordinal))
            {
                // Render both sides of the lamp geometry.
                if(material.HasProperty("_CullMode")) material.SetFloat("_CullMode",0f);
                if(material.HasProperty("_CullModeForward")) material.SetFloat("_CullModeForward",0f);
                if(material.HasProperty("_DoubleSidedEnable")) material.SetFloat("_DoubleSidedEnable",1f);
            }
            // Covers shaders that expose the legacy main texture name as well.
            if(material.HasProperty("_MainTex")) material.SetTexture("_MainTex",texture);
            renderer.sharedMaterial=material;
            return mesh;
        }

        /// <summary>
        /// Only checks and logs, and never changes the mesh. Any axis more than 0.002 from its
        /// expected size, or a triangle count other than 156, gives a warning. For example, a width
        /// of 0.4290 is 0.00266 off and warns.
        /// </summary>
        static void LogUserMainDisplay(Mesh mesh, ManualLogSource log)
        {
            int triangles = mesh.triangles.Length / 3;
            Vector3 size = mesh.bounds.size;
            Vector3 center = mesh.bounds.center;
            // MainDisplay.obj is a user-edited replacement. Validate geometry, but do not
            // resize, offset the depth or reorder its source triangles in the plugin.
            if(triangles != 156 || Mathf.Abs(size.x - 0.426341f) > .002f || Mathf.Abs(size.y - 0.260742f) > .002f || Mathf.Abs(size.z - 0.083008f) > .002f)
            {
                log.LogWarning("[ScreenMesh] Unexpected custom MainDisplay footprint: triangles=" + triangles + " size=" + size.ToString() + " center=" + center.ToString() + ".");
            }
            else
            {
                log.LogInfo("[ScreenMesh] User-edited OBJ loaded: 96 authored vertices, " + triangles + " triangles, size=" + size.ToString() + " center=" + center.ToString() + "; Blender Z axis converted, UVs/winding retained from accepted v0.1.12i1; no extra enlargement or depth offset.");
            }
        }

        /// <summary>
        /// Zero-based indexes into ReadObj's position and UV lists.
        /// </summary>
        struct ObjFaceVertex { internal int position; internal int uv; internal ObjFaceVertex(int p,int u){position=p;uv=u;} }

        /// <summary>
        /// Reads only "v", "vt" and "f" lines, and ignores everything else, including file normals,
        /// which are recomputed below. Faces must be triangles whose corners carry a position and
        /// UV index. Indexes are one-based and are checked against the counts read so far, so a
        /// face that refers to a later vertex, or uses a negative relative index, throws.
        /// </summary>
        static Mesh ReadObj(string path, string name)
        {
            List<Vector3> positions = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<ObjFaceVertex[]> faces = new List<ObjFaceVertex[]>();
            foreach(string line in File.ReadLines(path))
            {
                if(line.StartsWith("v ",StringComparison.Ordinal))
                {
                    string[] p=line.Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries);
                    // Exactly three coordinates are required, so a fourth w or colour value
                    // throws. Only spaces separate tokens, not tabs.
                    if(p.Length!=4) throw new InvalidDataException("Malformed OBJ vertex in "+name);
                    positions.Add(new Vector3(Parse(p[1]),Parse(p[2]),Parse(p[3])));
                }
                else if(line.StartsWith("vt ",StringComparison.Ordinal))
                {
                    string[] p=line.Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries);
                    // Extra components after u and v are ignored.
                    if(p.Length<3) throw new InvalidDataException("Malformed OBJ UV in "+name);
                    uvs.Add(new Vector2(Parse(p[1]),Parse(p[2])));
                }
                else if(line.StartsWith("f ",StringComparison.Ordinal))
                {
                    string[] p=line.Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries);
                    if(p.Length!=4) throw new InvalidDataException("Non-triangle in OBJ "+name);
                    ObjFaceVertex[] f=new ObjFaceVertex[3];
                    for(int k=0;k<3;k++)
                    {
                        // Accepts "3/7" and "3/7/2". "3//2" passes this check but leaves an empty
                        // UV token, and int.Parse throws on it.
                        string[] vt=p[k+1].Split('/'); if(vt.Length<2) throw new InvalidDataException("Missing UV on "+name);
                        int vi=int.Parse(vt[0],CultureInfo.InvariantCulture)-1; int ui=int.Parse(vt[1],CultureInfo.InvariantCulture)-1;
                        if(vi<0||vi>=positions.Count||ui<0||ui>=uvs.Count) throw new InvalidDataException("OBJ index out of range: "+name);
                        f[k]=new ObjFaceVertex(vi,ui);
                    }
                    faces.Add(f);
                }
            }
            if(positions.Count==0 || uvs.Count==0 || faces.Count==0) throw new InvalidDataException("Empty OBJ mesh: "+name);
            if(faces.Count>100000) throw new InvalidDataException("Unexpectedly large OBJ mesh: "+name);
            Vector3[] acc=new Vector3[positions.Count];
            foreach(ObjFaceVertex[] f in faces)
            {
                // The cross product is not normalised, so its length scales with triangle area.
                // Summing it per position gives area-weighted smooth normals, and the winding
                // order decides which way they face.
                Vector3 n=Vector3.Cross(positions[f[1].position]-positions[f[0].position],positions[f[2].position]-positions[f[0].position]);
                acc[f[0].position]+=n; acc[f[1].position]+=n; acc[f[2].position]+=n;
            }
            // A position that no face uses keeps a zero sum, and normalising a zero vector leaves
            // it zero.
            for(int i=0;i<acc.Length;i++) acc[i]=acc[i].normalized;
            // Every face corner gets its own vertex, so the index buffer is just 0..count-1. For
            // example, 156 triangles give 468 vertices. UV seams are kept, while normals stay
            // smooth per shared position.
            int count=faces.Count*3; Vector3[] v=new Vector3[count]; Vector2[] u=new Vector2[count]; Vector3[] nn=new Vector3[count]; int[] tri=new int[count]; int j=0;
            foreach(ObjFaceVertex[] f in faces) foreach(ObjFaceVertex vv in f) { v[j]=positions[vv.position]; u[j]=uvs[vv.uv]; nn[j]=acc[vv.position]; tri[j]=j; j++; }
            Mesh mesh=new Mesh(); mesh.name="ThreatComputer_"+name;
            // 16-bit indexes cannot address this many vertices. The 100000-face cap limits meshes
            // to 300000 vertices.
            if(count>=65535) mesh.indexFormat=IndexFormat.UInt32;
            mesh.vertices=v; mesh.uv=u; mesh.normals=nn; mesh.triangles=tri; mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// The invariant culture makes "0.5" parse the same under any system locale.
        /// </summary>
        static float Parse(string x) { return float.Parse(x,CultureInfo.InvariantCulture); }

        /// <summary>
        /// Destroy is deferred until the end of the current frame, so the objects still exist for
        /// the rest of it.
        /// </summary>
        internal static void Release(GameObject root)
        {
            foreach(UnityEngine.Object o in RuntimeAssets) if(o!=null) UnityEngine.Object.Destroy(o);
            RuntimeAssets.Clear();
            if(root!=null) UnityEngine.Object.Destroy(root);
        }
    }

    static class ThreatComputerReleasePolicy
    {
        /// <summary>
        /// Experimental features need both the saved setting and the release opt-in. Either one
        /// alone leaves them off.
        /// </summary>
        internal static bool EnableExperimental(bool savedLegacySetting, bool releaseOptIn)
        {
            return savedLegacySetting && releaseOptIn;
        }

        /// <summary>
        /// A replica client never gets manual capture, whatever the user chose.
        /// </summary>
        internal static bool AllowManualCapture(bool userOptIn, bool replicaClient)
        {
            return userOptIn && !replicaClient;
        }

        /// <summary>
        /// Any one diagnostic feature that is enabled makes the folder needed.
        /// </summary>
        internal static bool NeedsDiagnosticFolder(bool investigation, bool profiling, bool exportFiles, bool verboseLogs)
        {
            return investigation || profiling || exportFiles || verboseLogs;
        }
    }

    // Normal users should not have to touch a config file. Legacy development
    // toggles remain in the config, but the Release section is the production
    // override: a historical "true" value for a diagnostic/export/profiling setting
    // is inert unless the matching advanced opt-in is also enabled.

    static class ThreatComputerReleaseProfile
    {
        /// <summary>
        /// All flags read false until Initialize runs. After that they stay fixed for the session,
        /// matching the restart note in each setting.
        /// </summary>
        internal static bool InvestigationsEnabled { get; private set; }
        internal static bool ProfilingEnabled { get; private set; }
        internal static bool ExportFilesEnabled { get; private set; }
        internal static bool ManualHotkeysEnabled { get; private set; }
        internal static bool VerboseCaptureLogging { get; private set; }

        internal static bool NeedsDiagnosticFolder
        {
            // Recomputed from the current flags on every read.
            get { return ThreatComputerReleasePolicy.NeedsDiagnosticFolder(InvestigationsEnabled, ProfilingEnabled, ExportFilesEnabled, VerboseCaptureLogging); }
        }

        /// <summary>
        /// Must run before any code reads these flags. Bind creates a missing entry with the
        /// default false.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource log)
        {
            InvestigationsEnabled = config.Bind("Release", "EnableLegacyInvestigations", false, "Restart required. Advanced support only: allow legacy FrameInvestigation, MicrophoneInvestigation, CaptureIsolation.MonitorAllFrameStalls, research-mode capture experiments and one-shot test probes. When false, historical TRUE settings in these sections are harmless. No voice data is captured. Enable only when troubleshooting with the developer.").Value;
            ProfilingEnabled = config.Bind("Release", "EnableCaptureProfiling", false, "Restart required. Permit the legacy PerformanceProfiling.Enabled setting to collect detailed per-capture stage timings and frame metrics; automatic photography works when disabled.").Value;
            ExportFilesEnabled = config.Bind("Release", "ExportCaptureFiles", false, "Restart required. Permit PerformanceProfiling.WriteDiagnosticFiles to write photo PNGs and audits into the active BepInEx configuration folder. The in-memory image, network transfer, silhouette physics and image safety are unaffected when disabled.").Value;
            ManualHotkeysEnabled = config.Bind("Release", "EnableManualPhotoHotkeys", false, "Restart required. Enable legacy F6/P capture and F7/O target cycling for development. Automatic indoor monster captures remain enabled independently.").Value;
            VerboseCaptureLogging = config.Bind("Release", "VerboseCaptureLogging", false, "Restart required. Record per-stage PhotoTest information/heartbeats, and write session diagnostics if a folder was explicitly enabled. Errors and multiplayer state logs are always available.").Value;
            log.LogInfo("[Release] i42 production defaults: investigations=" + InvestigationsEnabled + " profiling=" + ProfilingEnabled + " exportFiles=" + ExportFilesEnabled + " manualKeys=" + ManualHotkeysEnabled + " verboseCapture=" + VerboseCaptureLogging + ". Existing legacy settings retained but gated.");
        }
    }

    static class ThreatComputerRemotePlayerPolicy
    {
        internal enum Source { Reject=0, DirectPeer=1, RosterOwner=2, RosterActual=3 }

        /// <summary>
        /// Checks the roster first. Exactly one network-owner match wins. The actual-client match
        /// counts only when there is no owner match, and any other case falls back to the
        /// authenticated direct peer. For example, owner matches 2, actual matches 1 and an
        /// authenticated peer give DirectPeer.
        /// </summary>
        internal static Source Choose(bool authenticatedDirect,int rosterNetworkOwnerMatches,int rosterActualClientMatches)
        {
            if (rosterNetworkOwnerMatches == 1) return Source.RosterOwner;
            if (rosterNetworkOwnerMatches == 0 && rosterActualClientMatches == 1) return Source.RosterActual;
            return authenticatedDirect ? Source.DirectPeer : Source.Reject;
        }
    }

    static class ThreatComputerReplicationPolicy
    {
        internal static bool References(ThreatComputerNetworkCodec.StateProbe state, uint id)
        {
            // An id of zero never counts as referenced, even when a slot is also zero.
            return id != 0 && (state.PendingId == id || state.PrintingId == id || state.DisplayedId == id);
        }

        internal static uint NextMissingPhoto(ThreatComputerNetworkCodec.StateProbe state, Func<uint, bool> has)
        {
            // Checks pending, then printing, then displayed, and returns the first id that is set
            // but missing locally. Zero means nothing is missing. `has` is called at most three
            // times.
            if (state.PendingId != 0 && !has(state.PendingId)) return state.PendingId;
            if (state.PrintingId != 0 && !has(state.PrintingId)) return state.PrintingId;
            if (state.DisplayedId != 0 && !has(state.DisplayedId)) return state.DisplayedId;
            return 0;
        }

        internal static bool ShouldPlayPrintChirp(byte oldState, uint previousPrintingId, ThreatComputerNetworkCodec.StateProbe next)
        {
            // Fires only on the change from screen state 1 to 2, and only for a printing id that
            // differs from the previous one. Repeated state updates for the same print therefore
            // stay silent.
            return oldState == 1 && next.ScreenState == 2 &&
                   next.PrintingId != 0 && next.PrintingId != previousPrintingId;
        }

        internal static bool ShouldAcceptRevision(uint previousRevision, uint newRevision, bool haveState)
        {
            // A host revision is monotonic within one dataset.
            return !haveState || newRevision >= previousRevision;
        }

        internal static bool MatchesPendingPrintRequest(uint pendingId, byte screenState, ThreatComputerNetworkCodec.PrintRequest request)
        {
            // Accepted only in screen state 1, for the non-zero pending photo, and with a non-zero
            // furniture id in the request.
            return screenState == 1 && pendingId != 0 && pendingId == request.PhotoId && request.FurnitureId != 0;
        }
    }

}
