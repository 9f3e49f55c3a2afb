using System;
using System.Text;
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    /// <summary>
    /// Name-based rules that keep invisible helper meshes (audio volumes, collision shells,
    /// disabled hallway blocker cubes) out of the scan scene. Matches are case-insensitive
    /// substrings, and an empty exclusion reason keeps the renderer.
    /// </summary>
    internal static class PhotoWorldRendererFilter
    {
        private const int MaxDepth = 24;

        /// <summary>The hierarchy path root/…/name, or "null" for a missing transform.</summary>
        internal static string GetPath(Transform t)
        {
            if (t == null) return "null";
            var sb = new StringBuilder(t.name);
            for (Transform p = t.parent; p != null; p = p.parent) sb.Insert(0, p.name + "/");
            return sb.ToString();
        }

        /// <summary>
        /// A visible renderer inside a collision hierarchy is kept, but it is ambiguous: it may be
        /// a real surface or a collision shell that happens to render.
        /// </summary>
        internal static bool NeedsCollisionReview(MeshRenderer r)
        {
            return r != null && r.enabled && !r.forceRenderingOff && AncestorContains(r.transform, "Collision", "Collider");
        }

        internal static string ExclusionReason(MeshRenderer r)
        {
            if (r == null) return "missing renderer";
            if (AncestorContains(r.transform, "Audio", "Reverb", "SoundSource"))
                return "nonvisual audio helper volume";
            if (IsDisabledHallwayBlockerContainerCube(r))
                return "disabled hallway blocker container cube";
            // A collision shell is excluded only when the game itself does not draw it.
            if ((!r.enabled || r.forceRenderingOff) && AncestorContains(r.transform, "Collision", "Collider", "NavMesh", "Trigger"))
                return "nonvisual collision helper";
            return "";
        }

        /// <summary>True when an ancestor (not the renderer itself) is a reverb helper with exactly one child.</summary>
        internal static bool HasSingularReverbAncestor(Transform t)
        {
            int depth = 0;
            for (Transform p = t != null ? t.parent : null; p != null && depth < MaxDepth; p = p.parent, depth++)
                if (p.name.IndexOf("Reverb", StringComparison.OrdinalIgnoreCase) >= 0 && p.childCount == 1) return true;
            return false;
        }

        /// <summary>A cube under a HallwayBlocker container that the game keeps hidden.</summary>
        internal static bool IsDisabledHallwayBlockerContainerCube(MeshRenderer r)
        {
            return r != null && (!r.enabled || r.forceRenderingOff)
                && r.name.IndexOf("Cube", StringComparison.OrdinalIgnoreCase) >= 0
                && AncestorContains(r.transform.parent, "HallwayBlocker");
        }

        private static bool AncestorContains(Transform t, params string[] words)
        {
            for (int depth = 0; t != null && depth < MaxDepth; t = t.parent, depth++)
                foreach (string word in words)
                    if (t.name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }
}
