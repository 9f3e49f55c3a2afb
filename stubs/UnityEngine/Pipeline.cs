// Stand-in for UnityEngine.Rendering (render pipeline callbacks, command buffers, render state enums) and
// HDRP's custom-pass types (UnityEngine.Rendering.HighDefinition). A custom pass bound to a camera runs
// its Execute during that camera's Render; its DrawRenderer calls draw at once in the override colour when the
// pass drawn writes colour, and not at all otherwise (no depth-only draw).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        /// <summary>
        /// beginContextRendering and endContextRendering are raised once for each camera, each time
        /// with a list holding only that camera. HDRP raises them once per frame with every camera
        /// being rendered.
        /// </summary>
        internal static void RaiseBeginCamera(ScriptableRenderContext c, Camera camera)
        {
            beginContextRendering?.Invoke(c, new List<Camera> { camera });
            beginCameraRendering?.Invoke(c, camera);
        }
        internal static void RaiseEndCamera(ScriptableRenderContext c, Camera camera)
        {
            endCameraRendering?.Invoke(c, camera);
            endContextRendering?.Invoke(c, new List<Camera> { camera });
        }
    }

    /// <summary>Commands run at once against the render target of the camera being rendered.</summary>
    public class CommandBuffer : IDisposable
    {
        internal Rasterizer Target;
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass)
        {
            // In Unity, DrawRenderer only records the command, so building a buffer outside a
            // render is legal. Here the call runs at once, so it throws unless a render is in
            // progress.
            if (Target == null) throw new InvalidOperationException("CommandBuffer has no render target outside a render.");
            if (renderer == null || material == null || !material.shader.WritesColor(shaderPass)) return;
            Mesh mesh = renderer.RenderMesh;
            if (mesh == null || submeshIndex < 0 || submeshIndex >= mesh.subMeshCount) return;
            Target.DrawMesh(renderer.transform.localToWorldMatrix, mesh, submeshIndex, material.FlatColor);
        }
        public void Dispose() { }
    }

    public class RTHandle
    {
        public RenderTexture rt { get; internal set; }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum CustomPassInjectionPoint { BeforeRendering = 0, AfterOpaqueDepthAndNormal = 5, BeforeTransparent = 1, BeforePreRefraction = 4, BeforePostProcess = 2, AfterPostProcess = 3, AfterOpaqueColor = 6 }

    public struct CustomPassContext
    {
        public ScriptableRenderContext renderContext;
        public CommandBuffer cmd;
        public RTHandle cameraColorBuffer;
        public RTHandle cameraDepthBuffer;
    }

    public abstract class CustomPass
    {
        internal bool IsSetup;
        public string name { get; set; } = "Custom Pass";
        public bool enabled { get; set; } = true;
        protected virtual void Setup(ScriptableRenderContext renderContext, CommandBuffer cmd) { }
        protected virtual void Execute(CustomPassContext ctx) { }
        protected virtual void Cleanup() { }
        internal void RunSetup(ScriptableRenderContext c, CommandBuffer cmd) { if (!IsSetup) { IsSetup = true; Setup(c, cmd); } }
        internal void RunExecute(CustomPassContext ctx) => Execute(ctx);
        internal void RunCleanup() { if (IsSetup) { IsSetup = false; Cleanup(); } }
    }

    /// <summary>Holds custom passes; a volume with a target camera applies to that camera alone.</summary>
    public sealed class CustomPassVolume : MonoBehaviour
    {
        public bool isGlobal { get; set; } = true;
        public CustomPassInjectionPoint injectionPoint { get; set; } = CustomPassInjectionPoint.BeforeTransparent;
        public Camera targetCamera { get; set; }
        public float priority { get; set; }
        public List<CustomPass> customPasses { get; } = new List<CustomPass>();
        private static readonly List<CustomPassVolume> Enabled = new List<CustomPassVolume>();

        private void OnEnable() { Enabled.Add(this); }
        private void OnDisable() { Enabled.Remove(this); foreach (CustomPass p in customPasses) p.RunCleanup(); }

        internal static void ExecuteFor(Camera camera, Rasterizer raster)
        {
            // A volume's injectionPoint is ignored. Every pass runs once, after all renderers are
            // drawn, with volumes taken in ascending priority order.
            foreach (CustomPassVolume volume in Enabled.ToArray().OrderBy(v => v.priority))
            {
                if (volume.targetCamera != null ? volume.targetCamera != camera : !volume.isGlobal) continue;
                CommandBuffer cmd = new CommandBuffer { Target = raster };
                RTHandle color = new RTHandle { rt = camera.targetTexture };
                // The depth handle is the same colour-texture handle, so a pass gets no separate
                // depth buffer to read. In HDRP, the colour and depth buffers are distinct
                // targets.
                CustomPassContext ctx = new CustomPassContext { cmd = cmd, cameraColorBuffer = color, cameraDepthBuffer = color };
                foreach (CustomPass pass in volume.customPasses.ToArray())
                {
                    if (pass == null || !pass.enabled) continue;
                    pass.RunSetup(ctx.renderContext, cmd);
                    pass.RunExecute(ctx);
                }
                cmd.Target = null;
            }
        }
    }
}
