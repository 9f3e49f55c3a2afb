/*
 * Builds per-pixel reference buffers for one camera by rasterizing the proxy meshes of a
 * PhotoSceneSession on the CPU. The buffers hold linear depth, world normal, world height, surface
 * kind, owning proxy id and unclipped face normal. Each triangle is moved into camera space,
 * clipped against the near and far planes, split into a fan, projected with a focal length in
 * pixels and depth-tested per pixel. Create does all of this in one pass. CaptureSnapshot instead
 * copies transformed vertices and index lists out of Unity objects, so RasterizeSnapshot can work
 * from that data alone and can be cancelled. The depth and normal buffers can be written out as
 * PNG images, optionally masked by a class image.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype;

/// <summary>Camera-aligned mesh reference buffers. This never claims to have read native HDRP GPU buffers.</summary>
internal sealed class PhotoMeshBuffers
{
    /// <summary>
    /// Provenance label for readers of these buffers; nothing in this class reads it.
    /// </summary>
    internal const string Source = "CPU mesh triangle raster, camera-aligned; NOT native HDRP GPU buffer";

    internal readonly int Width, Height;
    /// <summary>
    /// Every per-pixel array is Width*Height long and indexed row-major as py*Width+px, with row 0
    /// at the bottom because projected Y grows upward. LinearDepth is distance along the view axis;
    /// positive infinity marks an uncovered pixel, and the other arrays keep their default values
    /// there.
    /// </summary>
    internal readonly float[] LinearDepth;
    internal readonly Vector3[] WorldNormals;
    /// <summary>
    /// World-space Y of the visible surface, interpolated perspective-correctly in RasterTriangle.
    /// </summary>
    internal readonly float[] WorldHeight;
    internal readonly byte[] SurfaceKinds;
    /// <summary>
    /// 1-based position of the owning pair in scene.ProxyPairs; 0 means no triangle covered the
    /// pixel.
    /// </summary>
    internal readonly int[] SourceIds;
    /// <summary>
    /// Geometric normal of the whole source triangle before clipping, so every pixel of that
    /// triangle gets the same value; its sign follows the index winding.
    /// </summary>
    internal readonly Vector3[] FaceNormals;
    /// <summary>
    /// Inverse of the camera's world-to-camera matrix; Create leaves it at identity when the focal
    /// length is not finite and positive.
    /// </summary>
    internal Matrix4x4 ViewToWorld = Matrix4x4.identity;
    internal float PerspectiveFocalPixels;
    /// <summary>
    /// Per-triangle state set just before RasterTriangle runs, because RasterTriangle only receives
    /// vertices and a kind; it must be updated before each triangle's fan is drawn.
    /// </summary>
    int _currentSourceId;
    Vector3 _currentFaceNormal;
    /// <summary>
    /// RasterizedTriangles counts source triangles that survived clipping, not fan pieces;
    /// ClippedTriangles counts only those whose clipped polygon is no longer a triangle.
    /// </summary>
    internal int RasterizedTriangles, ClippedTriangles, UnreadableMeshes, NonTriangleSubmeshes, TriangleBudgetSkipped, CoveredPixels;
    internal long Milliseconds;
    /// <summary>
    /// An empty string means success; any message means the buffers are partly filled or empty.
    /// </summary>
    internal string Failure = "";

    internal PhotoMeshBuffers(int width, int height)
    {
        Width = width; Height = height;
        LinearDepth = new float[width * height];
        WorldNormals = new Vector3[width * height];
        WorldHeight = new float[width * height];
        SurfaceKinds = new byte[width * height];
        SourceIds = new int[width * height];
        FaceNormals = new Vector3[width * height];
        // Infinity is the empty value for the depth test, so the first finite depth at a pixel
        // always wins.
        for (int i = 0; i < LinearDepth.Length; i++) LinearDepth[i] = float.PositiveInfinity;
    }
    /// <summary>
    /// Single-pass path that reads Unity objects and rasterizes in the same call, so it must run
    /// where those objects may be accessed.
    /// </summary>
    internal static PhotoMeshBuffers Create(PhotoSceneSession scene, Camera camera, Vector3 target, int width, int height, int maxTriangles)
    {
        PhotoMeshBuffers b = new(width, height);
        // An over-budget scene returns at once with empty buffers; Milliseconds stays 0 because
        // the timed block is never entered.
        if (scene.TriangleCount > maxTriangles) { b.Failure = $"Scene has {scene.TriangleCount} triangles, exceeding mesh-reference budget {maxTriangles}"; b.TriangleBudgetSkipped = scene.TriangleCount - maxTriangles; return b; }
        long started = DateTime.UtcNow.Ticks; int processed = 0;
        // Reused for every triangle: clipping a triangle against two planes gives at most five
        // vertices.
        Vertex[] clipped = new Vertex[12], scratch = new Vertex[12];
        try
        {
            Matrix4x4 world2view = camera.worldToCameraMatrix;
            // The planes are pulled inward slightly, so vertices lying exactly on the camera's
            // clip planes count as inside.
            float near = camera.nearClipPlane + 0.0001f, far = camera.farClipPlane - .0001f;
            // Vertical pinhole focal length in pixels. Example: a height of 1080 and a 60 degree
            // field of view give 1080 / (2 * tan 30°) ≈ 935.3.
            float focal = height / (2f * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * .5f));
            if (focal > 0f && !float.IsNaN(focal) && !float.IsInfinity(focal)) { b.ViewToWorld = world2view.inverse; b.PerspectiveFocalPixels = focal; }
            int sourceId = 0;
            foreach ((MeshRenderer original, MeshRenderer proxy) in scene.ProxyPairs)
            {
                // The id is incremented before any skip, so ids stay tied to list position even
                // when pairs are skipped.
                sourceId++;
                if (original == null || proxy == null || !proxy.enabled || !proxy.gameObject.activeInHierarchy) continue;
                MeshFilter filter = proxy.GetComponent<MeshFilter>(); Mesh mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null || !mesh.isReadable) { b.UnreadableMeshes++; continue; }
                Vector3[] vertices, normals;
                try { vertices = mesh.vertices; normals = mesh.normals; }
                catch (Exception) { b.UnreadableMeshes++; continue; }
                if (vertices == null || vertices.Length < 3) continue;
                bool hasNormals = normals != null && normals.Length == vertices.Length;
                // The inverse-transpose of local-to-world keeps normals perpendicular to surfaces
                // under non-uniform scale.
                Matrix4x4 local2world = proxy.transform.localToWorldMatrix, normalMatrix = proxy.transform.worldToLocalMatrix.transpose;
                Vertex[] projected = new Vertex[vertices.Length];
                // Each vertex is transformed once per mesh and then shared by every triangle that
                // indexes it.
                for (int i = 0; i < vertices.Length; i++) { Vector3 world = local2world.MultiplyPoint3x4(vertices[i]); projected[i].World = world; projected[i].View = world2view.MultiplyPoint3x4(world); projected[i].WorldY = world.y; projected[i].Normal = hasNormals ? normalMatrix.MultiplyVector(normals[i]).normalized : Vector3.zero; }
                byte kind = (byte)PhotoSurfaceClassifier.Classify(original, target);
                for (int sm = 0; sm < mesh.subMeshCount; sm++)
                {
                    // Any exception in a submesh, including one raised during rasterization, is
                    // counted as unreadable, and the loop moves on to the next submesh.
                    try
                    {
                        if (mesh.GetTopology(sm) != MeshTopology.Triangles) { b.NonTriangleSubmeshes++; continue; }
                        int[] tris = mesh.GetTriangles(sm);
                        // The index + 2 < Length test ignores a trailing partial triangle.
                        for (int index = 0; index + 2 < tris.Length; index += 3)
                        {
                            // processed counts triangles across all meshes, so exactly
                            // maxTriangles are allowed. The next one aborts with partial buffers
                            // and leaves CoveredPixels at 0.
                            if (++processed > maxTriangles) { b.TriangleBudgetSkipped++; b.Failure = $"Mesh buffer triangle budget exceeded ({maxTriangles})"; return b; }
                            int ia = tris[index], ib = tris[index + 1], ic = tris[index + 2];
                            // The uint cast turns negative indices into large values, so one
                            // comparison rejects both negative and too-large indices.
                            if ((uint)ia >= vertices.Length || (uint)ib >= vertices.Length || (uint)ic >= vertices.Length) continue;
                            Vertex v0 = projected[ia], v1 = projected[ib], v2 = projected[ic];
                            Vector3 triNormal = Vector3.Cross(v1.World - v0.World, v2.World - v0.World).normalized;
                            // Vertex is a struct, so these are local copies; meshes without
                            // normals get flat shading without changing the shared projected
                            // array.
                            if (!hasNormals) v0.Normal = v1.Normal = v2.Normal = triNormal;
                            b._currentSourceId = sourceId; b._currentFaceNormal = triNormal;
                            clipped[0] = v0; clipped[1] = v1; clipped[2] = v2;
                            // The near pass keeps depth >= near and the far pass keeps depth <=
                            // far. The two arrays swap roles, so the final polygon ends up back in
                            // clipped.
                            int cCount = ClipPlane(clipped, 3, scratch, near, true);
                            if (cCount < 3) continue;
                            cCount = ClipPlane(scratch, cCount, clipped, far, false);
                            if (cCount < 3) continue;
                            if (cCount != 3) b.ClippedTriangles++;
                            // Fan triangulation from vertex 0. A triangle with one corner behind
                            // the near plane becomes a quad and is drawn as two triangles.
                            for (int tri = 1; tri + 1 < cCount; tri++) RasterTriangle(b, clipped[0], clipped[tri], clipped[tri + 1], kind, focal);
                            b.RasterizedTriangles++;
                        }
                    } catch (Exception) { b.UnreadableMeshes++; }
                }
            }
            if (b.RasterizedTriangles == 0) b.Failure = "No readable triangles for camera-aligned mesh buffers";
            // Covered pixels are counted only when rasterization finished, not after a budget
            // abort.
            for (int i = 0; i < b.LinearDepth.Length; i++) if (!float.IsPositiveInfinity(b.LinearDepth[i])) b.CoveredPixels++;
        }
        catch (Exception exc) { b.Failure = "Mesh buffer generation: " + exc.GetType().Name + ": " + exc.Message; }
        finally { b.Milliseconds = (DateTime.UtcNow.Ticks - started) / TimeSpan.TicksPerMillisecond; }
        return b;
    }
    /// <summary>
    /// Plain copy of everything rasterization needs, so RasterizeSnapshot touches no Unity objects.
    /// </summary>
    internal sealed class MeshSnapshot
    {
        internal int Width, Height, MaxTriangles, SceneTriangles, UnreadableMeshes, NonTriangleSubmeshes;
        internal float Focal, Near, Far;
        internal Matrix4x4 ViewToWorld;
        /// <summary>
        /// Holds one chunk per accepted proxy mesh, in ProxyPairs order.
        /// </summary>
        internal readonly List<MeshChunk> Chunks = new();
        internal string Failure = "";
    }
    internal sealed class MeshChunk
    {
        /// <summary>
        /// Vertices are already in world and view space, so no transform is needed at raster time.
        /// </summary>
        internal Vertex[] Vertices = Array.Empty<Vertex>();
        /// <summary>
        /// Index arrays of the triangle-topology submeshes only.
        /// </summary>
        internal readonly List<int[]> Submeshes = new();
        internal byte Kind;
        internal int SourceId;
        internal bool HasNormalData;
    }

    /// <summary>Captures managed proxy data on Unity's main thread without allocating a second full screen of buffers.</summary>
    internal static MeshSnapshot CaptureSnapshot(PhotoSceneSession scene, Camera camera, Vector3 target, int width, int height, int maxTriangles)
    {
        // Camera-derived values are captured here so that rasterization never needs the Camera.
        MeshSnapshot snapshot = new()
        { Width = width, Height = height, MaxTriangles = maxTriangles, SceneTriangles = scene.TriangleCount,
          Near = camera.nearClipPlane + .0001f, Far = camera.farClipPlane - .0001f,
          Focal = height / (2f * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * .5f)),
          ViewToWorld = camera.worldToCameraMatrix.inverse };
        // The capture stores only the message; RasterizeSnapshot later records the overshoot as
        // TriangleBudgetSkipped.
        if (scene.TriangleCount > maxTriangles)
        {
            snapshot.Failure = $"Scene has {scene.TriangleCount} triangles, exceeding mesh-reference budget {maxTriangles}";
            return snapshot;
        }
        Matrix4x4 world2view = camera.worldToCameraMatrix;
        int sourceId = 0;
        foreach ((MeshRenderer original, MeshRenderer proxy) in scene.ProxyPairs)
        {
            // Uses the same 1-based id scheme as Create, so source ids agree between the two
            // paths.
            sourceId++;
            if (original == null || proxy == null || !proxy.enabled || !proxy.gameObject.activeInHierarchy) continue;
            MeshFilter filter = proxy.GetComponent<MeshFilter>(); Mesh mesh = filter != null ? filter.sharedMesh : null;
            if (mesh == null || !mesh.isReadable) { snapshot.UnreadableMeshes++; continue; }
            Vector3[] vertices, normals;
            try { vertices = mesh.vertices; normals = mesh.normals; } catch { snapshot.UnreadableMeshes++; continue; }
            if (vertices.Length < 3) continue;
            MeshChunk chunk = new()
            {
                SourceId = sourceId, Kind = (byte)PhotoSurfaceClassifier.Classify(original, target),
                HasNormalData = normals != null && normals.Length == vertices.Length, Vertices = new Vertex[vertices.Length]
            };
            Matrix4x4 local2world = proxy.transform.localToWorldMatrix, normalMatrix = proxy.transform.worldToLocalMatrix.transpose;
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 world = local2world.MultiplyPoint3x4(vertices[i]);
                chunk.Vertices[i] = new Vertex { World = world, View = world2view.MultiplyPoint3x4(world), WorldY = world.y, Normal = chunk.HasNormalData ? normalMatrix.MultiplyVector(normals[i]).normalized : Vector3.zero };
            }
            for (int sm = 0; sm < mesh.subMeshCount; sm++)
            {
                // Each failing submesh adds one, so a single mesh can be counted as unreadable
                // more than once.
                try
                {
                    if (mesh.GetTopology(sm) != MeshTopology.Triangles) { snapshot.NonTriangleSubmeshes++; continue; }
                    chunk.Submeshes.Add(mesh.GetTriangles(sm));
                }
                catch { snapshot.UnreadableMeshes++; }
            }
            // The chunk is added even when no submesh was kept; it then simply draws nothing.
            snapshot.Chunks.Add(chunk);
        }
        return snapshot;
    }
    /// <summary>
    /// Rebuilds buffers from snapshot data only. OperationCanceledException propagates to the
    /// caller, and any other exception becomes a Failure message.
    /// </summary>
    internal static PhotoMeshBuffers RasterizeSnapshot(MeshSnapshot snapshot, CancellationToken cancellation)
    {
        PhotoMeshBuffers b = new(snapshot.Width, snapshot.Height)
        { UnreadableMeshes = snapshot.UnreadableMeshes, NonTriangleSubmeshes = snapshot.NonTriangleSubmeshes,
          ViewToWorld = snapshot.ViewToWorld, PerspectiveFocalPixels = snapshot.Focal };
        // A budget failure from capture time is passed through with empty buffers and the
        // overshoot recorded.
        if (snapshot.Failure.Length > 0) { b.Failure = snapshot.Failure; b.TriangleBudgetSkipped = snapshot.SceneTriangles - snapshot.MaxTriangles; return b; }
        long started = DateTime.UtcNow.Ticks;
        Vertex[] clipped = new Vertex[12], scratch = new Vertex[12];
        try
        {
            int processed = 0;
            foreach (MeshChunk chunk in snapshot.Chunks)
            {
                cancellation.ThrowIfCancellationRequested();
                Vertex[] vertices = chunk.Vertices;
                foreach (int[] tris in chunk.Submeshes)
                for (int index = 0; index + 2 < tris.Length; index += 3)
                {
                    // index advances by 3, so index & 255 is 0 only every 768 indices. That gives
                    // a cancellation check every 256 triangles of a submesh, plus one per chunk.
                    if ((index & 255) == 0) cancellation.ThrowIfCancellationRequested();
                    // Same global budget rule as Create: the triangle after the first MaxTriangles
                    // stops the work and returns partial buffers.
                    if (++processed > snapshot.MaxTriangles) { b.TriangleBudgetSkipped++; b.Failure = $"Mesh buffer triangle budget exceeded ({snapshot.MaxTriangles})"; return b; }
                    int ia = tris[index], ib = tris[index + 1], ic = tris[index + 2];
                    if ((uint)ia >= vertices.Length || (uint)ib >= vertices.Length || (uint)ic >= vertices.Length) continue;
                    Vertex v0 = vertices[ia], v1 = vertices[ib], v2 = vertices[ic];
                    Vector3 triNormal = Vector3.Cross(v1.World - v0.World, v2.World - v0.World).normalized;
                    if (!chunk.HasNormalData) v0.Normal = v1.Normal = v2.Normal = triNormal;
                    b._currentSourceId = chunk.SourceId; b._currentFaceNormal = triNormal;
                    clipped[0] = v0; clipped[1] = v1; clipped[2] = v2;
                    int count = ClipPlane(clipped, 3, scratch, snapshot.Near, true);
                    if (count < 3) continue;
                    count = ClipPlane(scratch, count, clipped, snapshot.Far, false);
                    if (count < 3) continue;
                    if (count != 3) b.ClippedTriangles++;
                    for (int tri = 1; tri + 1 < count; tri++) RasterTriangle(b, clipped[0], clipped[tri], clipped[tri + 1], chunk.Kind, snapshot.Focal);
                    b.RasterizedTriangles++;
                }
            }
            if (b.RasterizedTriangles == 0) b.Failure = "No readable triangles for camera-aligned mesh buffers";
            for (int i = 0; i < b.LinearDepth.Length; i++) if (!float.IsPositiveInfinity(b.LinearDepth[i])) b.CoveredPixels++;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exc) { b.Failure = "Mesh buffer generation: " + exc.GetType().Name + ": " + exc.Message; }
        finally { b.Milliseconds = (DateTime.UtcNow.Ticks - started) / TimeSpan.TicksPerMillisecond; }
        return b;
    }
    /// <summary>
    /// Depth is -View.z because Unity camera space looks down negative z, so points in front of the
    /// camera get a positive depth.
    /// </summary>
    internal struct Vertex { internal Vector3 View, World, Normal; internal float WorldY; internal float Depth => -View.z; }
    /// <summary>
    /// Runs one Sutherland–Hodgman pass against a constant-depth plane. The walk starts with the
    /// last vertex as the previous one, so count must be at least 1. A crossing point is emitted at
    /// each inside/outside change, and inside vertices are copied. Example with near plane 1 and
    /// depths 0.5, 2, 3: the output is the crossing at t 0.8 on edge 3→0.5, the crossing at t 1/3
    /// on edge 0.5→2, then the vertices at 2 and 3, which is a quad.
    /// </summary>
    static int ClipPlane(Vertex[] input, int count, Vertex[] output, float clipDepth, bool keepFurther)
    {
        int n = 0; Vertex previous = input[count - 1]; bool previousInside = keepFurther ? previous.Depth >= clipDepth : previous.Depth <= clipDepth;
        for (int index = 0; index < count; index++)
        {
            Vertex current = input[index]; bool inside = keepFurther ? current.Depth >= clipDepth : current.Depth <= clipDepth;
            if (inside != previousInside)
            {
                // Linear interpolation in view space is exact along the edge; the denominator
                // guard avoids dividing by a near-zero depth difference.
                float denom = current.Depth - previous.Depth; float t = Mathf.Abs(denom) > 0.0000001f ? Mathf.Clamp01((clipDepth - previous.Depth) / denom) : 0f;
                output[n++] = new Vertex { View = Vector3.Lerp(previous.View, current.View, t), World = Vector3.Lerp(previous.World, current.World, t), Normal = Vector3.Lerp(previous.Normal, current.Normal, t), WorldY = Mathf.Lerp(previous.WorldY, current.WorldY, t) };
            }
            if (inside) output[n++] = current;
            previous = current; previousInside = inside;
        }
        return n;
    }
    struct ScreenVertex { internal float X, Y, Z; internal Vector3 Normal; internal float WorldY; }
    /// <summary>
    /// Pinhole projection around the image centre; Y is not flipped, so a larger view-space y gives
    /// a higher row.
    /// </summary>
    static ScreenVertex Project(Vertex v, int w, int h, float focal) { float z = v.Depth; return new ScreenVertex { X = w * .5f + (v.View.x / z) * focal, Y = h * .5f + (v.View.y / z) * focal, Z = z, Normal = v.Normal, WorldY = v.WorldY }; }
    /// <summary>
    /// Twice the signed area of triangle a, b, p; its sign shows which side of edge a→b the point p
    /// lies on.
    /// </summary>
    static float Edge(float ax, float ay, float bx, float by, float px, float py) => (bx - ax) * (py - ay) - (by - ay) * (px - ax);
    static void RasterTriangle(PhotoMeshBuffers dest, Vertex v0, Vertex v1, Vertex v2, byte kind, float focal)
    {
        ScreenVertex a = Project(v0, dest.Width, dest.Height, focal), b = Project(v1, dest.Width, dest.Height, focal), c = Project(v2, dest.Width, dest.Height, focal);
        // Degenerate and NaN-area triangles are skipped. Dividing by the signed area makes inside
        // weights positive for either winding, so both faces are drawn.
        float area = Edge(a.X, a.Y, b.X, b.Y, c.X, c.Y); if (Mathf.Abs(area) < 0.0001f || float.IsNaN(area)) return;
        float inv = 1f / area;
        // Clamping keeps indices in range; pixels in the box but outside the triangle are rejected
        // by the weight test.
        int minX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.X, Mathf.Min(b.X, c.X))), 0, dest.Width - 1);
        int maxX = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.X, Mathf.Max(b.X, c.X))), 0, dest.Width - 1);
        int minY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.Y, Mathf.Min(b.Y, c.Y))), 0, dest.Height - 1);
        int maxY = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.Y, Mathf.Max(b.Y, c.Y))), 0, dest.Height - 1);
        // Reciprocal depth interpolates linearly in screen space; attributes are weighted by w/z
        // and multiplied back by depth to stay perspective-correct.
        float ia = 1f / a.Z, ib = 1f / b.Z, ic = 1f / c.Z;
        for (int py = minY; py <= maxY; py++)
        {
            for (int px = minX; px <= maxX; px++)
            {
                float fx = px + .5f, fy = py + .5f;
                float w0 = Edge(b.X, b.Y, c.X, c.Y, fx, fy) * inv, w1 = Edge(c.X, c.Y, a.X, a.Y, fx, fy) * inv, w2 = 1f - w0 - w1;
                // The small negative tolerance keeps pixels lying exactly on a shared edge from
                // falling between adjacent triangles.
                if (w0 < -.0001f || w1 < -.0001f || w2 < -.0001f) continue;
                // Example: corners at depth 1 and 3 with weights 0.5 each give invDepth 0.5 +
                // 0.167 = 0.667, so depth is 1.5, not the screen-linear 2.
                float invDepth = w0 * ia + w1 * ib + w2 * ic; if (invDepth <= 0f) continue;
                // The depth test is strict, so when depths are equal the earlier triangle keeps
                // the pixel.
                float depth = 1f / invDepth; int i = py * dest.Width + px; if (depth >= dest.LinearDepth[i]) continue;
                Vector3 normal = (a.Normal * (w0 * ia) + b.Normal * (w1 * ib) + c.Normal * (w2 * ic)) * depth;
                dest.LinearDepth[i] = depth; dest.WorldNormals[i] = normal.normalized; dest.WorldHeight[i] = (a.WorldY * (w0 * ia) + b.WorldY * (w1 * ib) + c.WorldY * (w2 * ic)) * depth; dest.SurfaceKinds[i] = kind; dest.SourceIds[i] = dest._currentSourceId; dest.FaceNormals[i] = dest._currentFaceNormal;
            }
        }
    }
    /// <summary>
    /// Maps depth to grey, with nearer pixels brighter: round((1 - clamp01(d/farReference)) * 255).
    /// With farReference 30, depth 0 gives 255, depth 15 gives 128, and depth 30 or more gives 0,
    /// the same as an uncovered pixel.
    /// </summary>
    internal byte[] EncodeDepthPng(Color32[] gpuClassPixels = null, float farReference = 30f)
    {
        Color32[] pixels = new Color32[LinearDepth.Length];
        for (int i = 0; i < pixels.Length; i++)
        {
            float d = LinearDepth[i];
            // Pixels rejected by the class mask are written black whatever their depth.
            if (!IsVisibleGpuEnvironment(gpuClassPixels, i)) { pixels[i] = new Color32(0, 0, 0, 255); continue; }
            byte v = float.IsPositiveInfinity(d) ? (byte)0 : (byte)Mathf.Clamp(Mathf.RoundToInt((1f - Mathf.Clamp01(d / farReference)) * 255f), 0, 255);
            pixels[i] = new Color32(v, v, v, 255);
        }
        return Encode(pixels);
    }
    /// <summary>
    /// Each normal component in -1..1 is mapped to 0..255, so a normal pointing straight up,
    /// (0,1,0), becomes (128,255,128).
    /// </summary>
    internal byte[] EncodeNormalsPng(Color32[] gpuClassPixels = null)
    {
        Color32[] pixels = new Color32[WorldNormals.Length];
        for (int i = 0; i < pixels.Length; i++)
        {
            Vector3 n = WorldNormals[i];
            if (!IsVisibleGpuEnvironment(gpuClassPixels, i)) { pixels[i] = new Color32(0, 0, 0, 255); continue; }
            // Uncovered pixels are black rather than the encoding of a zero normal.
            pixels[i] = float.IsPositiveInfinity(LinearDepth[i]) ? new Color32(0, 0, 0, 255)
                : new Color32((byte)Mathf.Clamp(Mathf.RoundToInt((n.x * .5f + .5f) * 255f), 0, 255),
                              (byte)Mathf.Clamp(Mathf.RoundToInt((n.y * .5f + .5f) * 255f), 0, 255),
                              (byte)Mathf.Clamp(Mathf.RoundToInt((n.z * .5f + .5f) * 255f), 0, 255), 255);
        }
        return Encode(pixels);
    }
    /// <summary>
    /// With no mask, or an index past its end, every pixel passes. Otherwise a pixel passes only if
    /// it is neither near-black (every channel at most 24) nor near-white (every channel 180 or
    /// more).
    /// </summary>
    static bool IsVisibleGpuEnvironment(Color32[] classPixels, int i)
    {
        if (classPixels == null || i >= classPixels.Length) return true;
        Color32 p = classPixels[i];
        return (p.r > 24 || p.g > 24 || p.b > 24) && (p.r < 180 || p.g < 180 || p.b < 180);
    }
    /// <summary>
    /// pixels must hold Width*Height entries in SetPixels32's bottom-up row order, which matches
    /// the buffer layout. Texture creation and encoding use Unity's main-thread texture API. The
    /// temporary texture is destroyed in finally even if encoding throws.
    /// </summary>
    internal byte[] Encode(Color32[] pixels)
    {
        Texture2D texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false) { name = "ThreatPhoto_MeshReference", filterMode = FilterMode.Point };
        try { texture.SetPixels32(pixels); texture.Apply(false, false); return texture.EncodeToPNG(); }
        finally { UnityEngine.Object.Destroy(texture); }
    }
}
