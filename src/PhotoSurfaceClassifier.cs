using System;
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    /// <summary>
    /// Sorts a scene renderer into a PhotoSurfaceKind by its name and its world bounds relative to
    /// the camera's look-at point: doors and props by name, flat slabs below or above the target
    /// as floor or ceiling, tall thin slabs as walls, and anything else as detail.
    /// </summary>
    internal static class PhotoSurfaceClassifier
    {
        internal static PhotoSurfaceKind Classify(MeshRenderer r, Vector3 lookAt)
        {
            if (r == null) return PhotoSurfaceKind.Detail;
            string name = r.name;
            if (IsMovableArchitecture(r)) return PhotoSurfaceKind.Door;
            if (Contains(name, "Prop") || Contains(name, "Crate") || Contains(name, "Barrel") || Contains(name, "Shelf") || Contains(name, "Pipe"))
                return PhotoSurfaceKind.Prop;
            Bounds b = r.bounds;
            Vector3 size = b.size;
            float horizontal = Mathf.Max(size.x, size.z);
            // A slab is flat when its height is under a quarter of its larger horizontal span.
            if (size.y < horizontal * 0.25f && horizontal >= 1f)
                return b.center.y <= lookAt.y ? PhotoSurfaceKind.Floor : PhotoSurfaceKind.Ceiling;
            // A wall is at least 1.5 m tall and thin in one horizontal direction.
            if (size.y >= 1.5f && Mathf.Min(size.x, size.z) < size.y * 0.35f) return PhotoSurfaceKind.Wall;
            if (Contains(name, "Floor")) return PhotoSurfaceKind.Floor;
            if (Contains(name, "Ceiling")) return PhotoSurfaceKind.Ceiling;
            if (Contains(name, "Wall")) return PhotoSurfaceKind.Wall;
            return PhotoSurfaceKind.Detail;
        }

        /// <summary>Doors, gates and shutters move but belong to the level's architecture.</summary>
        internal static bool IsMovableArchitecture(MeshRenderer r)
        {
            if (r == null) return false;
            for (Transform t = r.transform; t != null; t = t.parent)
                if (Contains(t.name, "Door") || Contains(t.name, "Gate") || Contains(t.name, "Shutter")) return true;
            return false;
        }

        private static bool Contains(string text, string word) { return text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0; }
    }
}
