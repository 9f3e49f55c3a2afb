/*
 * TryCreate takes a snapshot of each monster renderer's shared materials, pose, layer and flags.
 * It then builds two unlit override materials and a CustomPassVolume aimed at the given camera.
 * After that, SetMode picks the colour. Each time HDRP renders that camera, the nested
 * MonsterOverridePass reads the mode, redraws every submesh, and counts executions and draw calls
 * for the session's properties to report. SuspendForDeferredCleanup stops drawing but keeps the
 * objects. Dispose destroys them and drops the pass, after which the counters read 0 and Failure
 * reports the disposal.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace ThreatDetectionComputer.PhotoPrototype
{
    /// <summary>
    /// Owns a camera-only HDRP custom pass that redraws the monster's own renderers (plan.Meshes)
    /// in flat black or white, or not at all. The pass is bound to the temporary photo camera
    /// alone and draws with its own override materials, so the monster's materials, transforms,
    /// layers and renderer flags are never touched; VerifySources checks exactly that.
    /// </summary>
    internal sealed class PhotoMonsterPassSession : IDisposable
    {
        /// <summary>
        /// Owned by the session: created in TryCreate and destroyed in Dispose.
        /// </summary>
        private GameObject _volumeObject;
        private CustomPassVolume _volume;
        private MonsterOverridePass _pass;
        private Material _black;
        private Material _white;
        /// <summary>
        /// Parallel to _original: entry i of one belongs to entry i of the other. Null renderers
        /// are left out of both, which keeps them aligned.
        /// </summary>
        private readonly List<Renderer> _sources = new List<Renderer>();
        private readonly List<SourceState> _original = new List<SourceState>();

        private struct SourceState
        {
            /// <summary>
            /// The array sharedMaterials returned at snapshot time; VerifySources compares its
            /// elements by reference.
            /// </summary>
            internal Material[] Materials;
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal int Layer;
            internal bool Enabled, ForceOff;
        }

        /// <summary>
        /// Starts as Disabled, so the pass draws nothing until SetMode is called.
        /// </summary>
        internal MonsterOverrideMode Mode { get; private set; } = MonsterOverrideMode.Disabled;
        /// <summary>
        /// These counters read 0 once Dispose has dropped the pass.
        /// </summary>
        internal int ExecuteCount => _pass != null ? _pass.Executions : 0;
        internal int BlackExecutions => _pass != null ? _pass.BlackExecutions : 0;
        internal int WhiteExecutions => _pass != null ? _pass.WhiteExecutions : 0;
        internal int DrawSubmeshCalls => _pass != null ? _pass.DrawCalls : 0;
        internal int MeshCount => _sources.Count;
        /// <summary>Empty while the pass is healthy; never null.</summary>
        internal string Failure => _pass != null ? _pass.Failure : "custom pass disposed";
        internal string BridgeDescription { get; private set; } = "";
        /// <summary>
        /// "not yet executed" until the pass first draws, and "none" after Dispose.
        /// </summary>
        internal string BufferAvailability => _pass != null ? _pass.Buffers : "none";

        /// <summary>
        /// On failure, session is null and failure holds the reason. A missing camera, an empty
        /// plan or a missing shader fail before anything is created. A plan holding only null
        /// renderers passes the count check and gives a session with MeshCount 0.
        /// </summary>
        internal static bool TryCreate(Camera camera, PhotoCameraPlan plan, out PhotoMonsterPassSession session, out string failure)
        {
            session = null; failure = "";
            if (camera == null) { failure = "no photo camera for the monster custom pass"; return false; }
            if (plan == null || plan.Meshes.Count == 0) { failure = "no monster renderers for the custom pass"; return false; }
            Shader unlit = Shader.Find("HDRP/Unlit");
            if (unlit == null) { failure = "HDRP/Unlit unavailable for the monster override materials"; return false; }
            var created = new PhotoMonsterPassSession();
            try
            {
                foreach (Renderer r in plan.Meshes)
                {
                    if (r == null) continue;
                    created._sources.Add(r);
                    created._original.Add(new SourceState
                    {
                        Materials = r.sharedMaterials, Position = r.transform.position, Rotation = r.transform.rotation,
                        Layer = r.gameObject.layer, Enabled = r.enabled, ForceOff = r.forceRenderingOff
                    });
                }
                created._black = Override(unlit, "ThreatPhoto_MonsterBlack", Color.black);
                created._white = Override(unlit, "ThreatPhoto_MonsterWhite", Color.white);
                // The pass keeps a reference to its owner so it reads Mode and the materials when
                // it executes, not when it is created.
                created._pass = new MonsterOverridePass(created) { name = "ThreatPhoto_MonsterOverride" };
                // Hidden and not saved, so Dispose has to destroy it explicitly.
                created._volumeObject = new GameObject("ThreatPhoto_MonsterPassVolume") { hideFlags = HideFlags.HideAndDontSave };
                created._volume = created._volumeObject.AddComponent<CustomPassVolume>();
                // Bound to the temporary camera only: no other camera ever runs this pass.
                created._volume.isGlobal = false;
                created._volume.targetCamera = camera;
                // Runs after opaque geometry, so its depth test uses the scene's opaque depth.
                created._volume.injectionPoint = CustomPassInjectionPoint.BeforeTransparent;
                created._volume.customPasses.Add(created._pass);
                created.BridgeDescription = "CustomPassVolume(targetCamera=" + camera.name + ", injection=" + created._volume.injectionPoint
                    + ") DrawRenderer x" + created._sources.Count + " monster renderers with override materials";
                session = created;
                return true;
            }
            catch (Exception e)
            {
                // Destroys whatever was created before the exception, so a failed setup leaves no
                // volume object or material behind.
                created.Dispose();
                failure = "monster custom pass setup failed: " + e.GetType().Name + ": " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Takes effect the next time the photo camera renders.
        /// </summary>
        internal void SetMode(MonsterOverrideMode mode) { Mode = mode; }

        /// <summary>True when every monster renderer still has its original materials, pose, layer and flags.</summary>
        internal bool VerifySources(out string failure)
        {
            for (int i = 0; i < _sources.Count; i++)
            {
                Renderer r = _sources[i];
                SourceState s = _original[i];
                if (r == null) continue;
                Material[] now = r.sharedMaterials;
                bool same = now.Length == s.Materials.Length;
                // Compares object identity. A renderer that was given new material instances fails
                // here even if they look the same.
                for (int m = 0; same && m < now.Length; m++) same = ReferenceEquals(now[m], s.Materials[m]);
                if (!same) { failure = "materials changed on " + r.name; return false; }
                // Unity's Vector3 and Quaternion operators compare with a small tolerance, so tiny
                // float drift is not reported.
                if (r.transform.position != s.Position || r.transform.rotation != s.Rotation) { failure = "transform changed on " + r.name; return false; }
                if (r.gameObject.layer != s.Layer || r.enabled != s.Enabled || r.forceRenderingOff != s.ForceOff) { failure = "layer or renderer flags changed on " + r.name; return false; }
            }
            failure = "";
            return true;
        }

        /// <summary>Stops the pass from drawing while its volume waits for deferred release.</summary>
        internal void SuspendForDeferredCleanup()
        {
            // Even if HDRP still runs the volume this frame, Execute returns at once while the
            // mode is Disabled.
            Mode = MonsterOverrideMode.Disabled;
            if (_volume != null) _volume.enabled = false;
        }

        public void Dispose()
        {
            // Setting the mode first means any render before Unity's deferred Destroy completes
            // draws nothing. A second call finds every field null and does nothing.
            Mode = MonsterOverrideMode.Disabled;
            if (_volumeObject != null) UnityEngine.Object.Destroy(_volumeObject);
            if (_black != null) UnityEngine.Object.Destroy(_black);
            if (_white != null) UnityEngine.Object.Destroy(_white);
            _volumeObject = null; _volume = null; _black = null; _white = null; _pass = null;
        }

        /// <summary>
        /// Each property is set only if the shader has it. The colour map is plain white so the
        /// result is the flat colour. ZWrite on with LessEqual lets the redraw pass at the
        /// monster's own depth, and culling off fills back faces too.
        /// </summary>
        private static Material Override(Shader unlit, string name, Color color)
        {
            var material = new Material(unlit) { name = name, hideFlags = HideFlags.HideAndDontSave };
            if (material.HasProperty("_UnlitColor")) material.SetColor("_UnlitColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_UnlitColorMap")) material.SetTexture("_UnlitColorMap", Texture2D.whiteTexture);
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 1f);
            if (material.HasProperty("_ZTest")) material.SetFloat("_ZTest", (float)CompareFunction.LessEqual);
            if (material.HasProperty("_CullMode")) material.SetFloat("_CullMode", (float)CullMode.Off);
            return material;
        }

        /// <summary>Depth-tested redraw of every submesh of the monster renderers in the session's mode.</summary>
        private sealed class MonsterOverridePass : CustomPass
        {
            private readonly PhotoMonsterPassSession _owner;
            internal int Executions, BlackExecutions, WhiteExecutions, DrawCalls;
            internal string Failure = "";
            internal string Buffers = "not yet executed";

            internal MonsterOverridePass(PhotoMonsterPassSession owner) { _owner = owner; }

            /// <summary>
            /// Called by HDRP for each render of the target camera.
            /// </summary>
            protected override void Execute(CustomPassContext ctx)
            {
                MonsterOverrideMode mode = _owner.Mode;
                if (mode == MonsterOverrideMode.Disabled) return;
                Executions++;
                // Records whether the colour and depth handles have textures, for example
                // "color=True depth=True".
                Buffers = "color=" + (ctx.cameraColorBuffer != null && ctx.cameraColorBuffer.rt != null) + " depth=" + (ctx.cameraDepthBuffer != null && ctx.cameraDepthBuffer.rt != null);
                Material material = mode == MonsterOverrideMode.Black ? _owner._black : _owner._white;
                // Any mode other than Disabled and Black counts as white and draws with the white
                // material.
                if (mode == MonsterOverrideMode.Black) BlackExecutions++; else WhiteExecutions++;
                // The colour pass, by name: pass 0 of a built HDRP/Unlit is its depth pass.
                int colorPass = material.FindPass("ForwardOnly");
                try
                {
                    foreach (Renderer r in _owner._sources)
                    {
                        // Only the GameObject's active state is checked. renderer.enabled is not,
                        // so a disabled renderer on an active object is still drawn.
                        if (r == null || !r.gameObject.activeInHierarchy) continue;
                        MeshFilter filter = r.GetComponent<MeshFilter>();
                        // The mesh comes from a MeshFilter first, or else from a
                        // SkinnedMeshRenderer; any other renderer type gives 0 submeshes and draws
                        // nothing.
                        int submeshes = filter != null && filter.sharedMesh != null ? filter.sharedMesh.subMeshCount
                            : (r is SkinnedMeshRenderer skinned && skinned.sharedMesh != null ? skinned.sharedMesh.subMeshCount : 0);
                        // One DrawRenderer command per submesh, so a mesh with 3 submeshes adds 3
                        // to DrawCalls.
                        for (int s = 0; s < submeshes; s++) { ctx.cmd.DrawRenderer(r, material, s, colorPass); DrawCalls++; }
                    }
                }
                catch (Exception e) { Failure = "monster override draw failed: " + e.GetType().Name + ": " + e.Message; }
            }
        }
    }
}
