/*
 * Nudges the V coordinate of the screen mesh's upper vertices toward each vertex's height along an
 * in-plane up axis. Apply averages the normals for a face direction, projects world up onto that
 * plane, measures the height range, then adjusts each vertex above StartV. Any bail-out logs a
 * warning and leaves the mesh untouched, and uv is written only if some vertex actually moves.
 */
using BepInEx.Logging;
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    // Moves the upper band of the screen mesh's UVs toward the physical height of its
    // geometry. Only the given mesh is changed; vertex positions and triangles stay.
    internal static class ThreatComputerTopBandUvCorrection
    {
        /// <summary>
        /// V at or below StartV is untouched, and the blend ramps from 0 at StartV to 1 at
        /// FullStrengthV. The shift never exceeds MaxCorrectionV.
        /// </summary>
        private const float StartV = 0.72f;
        private const float FullStrengthV = 0.88f;
        private const float MaxCorrectionV = 0.025f;

        internal static void Apply(Mesh mesh, ManualLogSource log)
        {
            if (mesh == null) return;
            Vector3[] vertices = mesh.vertices;
            Vector2[] uv = mesh.uv;
            Vector3[] normals = mesh.normals;
            // Positions, UVs and normals must be present, match in length and cover at least three
            // vertices.
            if (vertices == null || uv == null || vertices.Length != uv.Length || normals == null || normals.Length != vertices.Length || vertices.Length < 3)
            { log?.LogWarning("[ScreenUV] Top-band correction skipped: incomplete mesh UV/normal data."); return; }

            Vector3 normal = Vector3.zero;
            // The summed normals can cancel toward zero, for example on a mesh with opposing
            // faces, which the next check rejects.
            for (int i = 0; i < normals.Length; i++) normal += normals[i];
            if (normal.sqrMagnitude < 0.01f)
            { log?.LogWarning("[ScreenUV] Top-band correction skipped: no reliable face direction."); return; }
            normal.Normalize();

            // Screen-up axis inside the CRT face plane; not dependent on mesh handedness.
            Vector3 screenUp = Vector3.ProjectOnPlane(Vector3.up, normal);
            // Fails when the face is horizontal, because up then projects to nearly nothing.
            if (screenUp.sqrMagnitude < 0.01f)
            { log?.LogWarning("[ScreenUV] Top-band correction skipped: invalid screen-up axis."); return; }
            screenUp.Normalize();

            float minHeight = float.PositiveInfinity;
            float maxHeight = float.NegativeInfinity;
            for (int i = 0; i < vertices.Length; i++)
            {
                // Heights come from the mesh's local vertex positions, and the up axis is taken in
                // that same space.
                float height = Vector3.Dot(vertices[i], screenUp);
                if (height < minHeight) minHeight = height;
                if (height > maxHeight) maxHeight = height;
            }
            float measuredHeight = maxHeight - minHeight;
            if (measuredHeight < 0.02f)
            { log?.LogWarning("[ScreenUV] Top-band correction skipped: near-zero screen height."); return; }

            // A clone is used so uv keeps the original values for comparison while correctedUv is
            // written.
            Vector2[] correctedUv = (Vector2[])uv.Clone();
            float maxDelta = 0f;
            int moved = 0;
            for (int i = 0; i < correctedUv.Length; i++)
            {
                float v = uv[i].y;
                if (v <= StartV) continue;

                float blend = Mathf.Clamp01((v - StartV) / (FullStrengthV - StartV));
                // Smoothstep of the blend. With v=0.80, blend is 0.5 and stays 0.5; if physicalV
                // is 0.84, the correction clamps to 0.025 and the target becomes 0.8125.
                blend = blend * blend * (3f - 2f * blend);
                float physicalV = Mathf.Clamp01((Vector3.Dot(vertices[i], screenUp) - minHeight) / measuredHeight);
                // Only small corrections toward the vertex geometry.
                float correction = Mathf.Clamp(physicalV - v, -MaxCorrectionV, MaxCorrectionV);
                float target = Mathf.Clamp01(v + correction * blend);
                correctedUv[i].y = target;
                float delta = Mathf.Abs(target - v);
                if (delta > 0.00001f) moved++;
                if (delta > maxDelta) maxDelta = delta;
            }
            // Leaves mesh.uv unassigned when no vertex moved by more than 0.00001.
            if (moved == 0)
            { log?.LogInfo("[ScreenUV] Top band already aligned; no correction needed."); return; }

            mesh.uv = correctedUv;
            log?.LogInfo("[ScreenUV] Corrected upper CRT image coordinates: vertices=" + moved + "/" + correctedUv.Length + " startV=" + StartV.ToString("F2") + " fullV=" + FullStrengthV.ToString("F2") + " maxDeltaV=" + maxDelta.ToString("F5") + " (~" + (maxDelta * 480f).ToString("F1") + " pixels at 480p). OBJ positions and triangles unchanged.");
        }
    }
}
