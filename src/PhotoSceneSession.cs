/*
 * Builds a temporary copy of selected environment mesh renderers on a private, unnamed camera
 * layer in the 26–31 range, gives the copies flat unlit or radar materials, and removes them all
 * on Dispose. TryCreateFromInventory picks or checks the layer, takes or collects a geometry
 * inventory, and creates the materials for the chosen style. For each surface it then leases or
 * creates a proxy, places it under the source's parent with the source's local transform, shares
 * the source mesh, and puts one material on every submesh. Proxies built inactive are switched on
 * later by TryActivatePreparedView, which first checks every source again. ApplyOpaqueGreenPreview
 * re-shades proxies by surface class; only after it can PrepareExcludedBlockerComparison add
 * hidden comparison clones, which are toggled as a group.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ThreatDetectionComputer.PhotoPrototype
{
    /// <summary>
    /// Owns every GameObject and Material it creates, and only Dispose releases them. A failed
    /// TryCreateFromInventory disposes its partial session itself, so the caller only has to
    /// dispose a session that was returned.
    /// </summary>
    internal sealed class PhotoSceneSession : IDisposable
    {
        /// <summary>
        /// Holds every proxy and every comparison clone, pooled or not. Dispose walks this list to
        /// return each one to the pool or destroy it.
        /// </summary>
        private readonly List<GameObject> _clones = new();
        /// <summary>
        /// One entry per proxy that was actually built, in inventory order with skipped surfaces
        /// left out. TryActivatePreparedView requires this count to equal Inventory.Surfaces.Count.
        /// </summary>
        internal readonly List<(MeshRenderer Source, MeshRenderer Proxy)> ProxyPairs = new();
        /// <summary>
        /// Order matters. For PriorDistanceEdges it holds 12 entries indexed band*3+kind. For the
        /// radar styles it holds the contour material at 0 and the object material at 1.
        /// ApplyOpaqueGreenPreview appends six more.
        /// </summary>
        private readonly List<Material> _materials = new();
        /// <summary>
        /// Renderers built by PrepareExcludedBlockerComparison; their GameObjects are also in
        /// _clones, so Dispose cleans them up.
        /// </summary>
        private readonly List<MeshRenderer> _comparisonBlockers = new();
        private bool _useProxyPool;
        /// <summary>
        /// These three counters count proxies by origin and are only reported to the profiler in
        /// Dispose.
        /// </summary>
        private int _createdPoolProxies;
        private int _reusedPoolProxies;
        private int _unpooledProxies;

        internal string ShaderName { get; private set; } = "";
        internal int ComparisonBlockerCount => _comparisonBlockers.Count;
        internal int Layer { get; private set; }
        internal int MeshCount { get; private set; }
        internal int TriangleCount { get; private set; }
        internal ScanMaterialStyle MaterialStyle { get; private set; }
        /// <summary>
        /// Only the radar styles increment this and RadarObjectMeshCount; under PriorDistanceEdges
        /// both stay 0.
        /// </summary>
        internal int ContourMeshCount { get; private set; }
        internal int RadarObjectMeshCount { get; private set; }
        /// <summary>
        /// The height range and contour settings are set only for the radar styles and stay 0
        /// otherwise.
        /// </summary>
        internal float ScanHeightMin { get; private set; }
        internal float ScanHeightMax { get; private set; }
        internal float ContourSpacing { get; private set; }
        internal float ContourWidth { get; private set; }
        internal PhotoSceneGeometryCollector.Inventory Inventory { get; private set; }
        /// <summary>
        /// Set by ApplyOpaqueGreenPreview; while it is null, PrepareExcludedBlockerComparison does
        /// nothing.
        /// </summary>
        private Material[] _opaqueClassShades;

        /// <summary>
        /// Collects the inventory itself, searches for a free layer and leaves the proxies active.
        /// </summary>
        internal static bool TryCreate(EnemyAI target, PhotoCameraPlan plan, Camera camera, int maxMeshes, int maxTriangles, ScanMaterialStyle materialStyle, float radarSpacing, float radarWidth, bool useProxyPool, out PhotoSceneSession result, out string error, out string occlusionAudit)
            => TryCreateFromInventory(target, plan, camera, maxMeshes, maxTriangles, materialStyle, radarSpacing, radarWidth, useProxyPool, null, out result, out error, out occlusionAudit);

        /// <summary>
        /// A stagedReservedLayer of -1 means search for a layer here. With prepareInactive, every
        /// proxy is left disabled and inactive until TryActivatePreparedView.
        /// </summary>
        internal static bool TryCreateFromInventory(EnemyAI target, PhotoCameraPlan plan, Camera camera, int maxMeshes, int maxTriangles, ScanMaterialStyle materialStyle, float radarSpacing, float radarWidth, bool useProxyPool, PhotoSceneGeometryCollector.Inventory preparedInventory, out PhotoSceneSession result, out string error, out string occlusionAudit, int stagedReservedLayer = -1, bool prepareInactive = false)
        {
            result = null;
            error = "";
            occlusionAudit = "";
            // Created before the try so the finally block can dispose it on every failure path.
            var session = new PhotoSceneSession { MaterialStyle = materialStyle, _useProxyPool = useProxyPool };
            try
            {
                // The scene is only searched when no layer was staged.
                int layer = stagedReservedLayer;
                if (layer < 0 && !TryFindUnusedLayer(out layer))
                {
                    error = "No unoccupied unnamed high-numbered camera-only layer (26-31)";
                    return false;
                }
                // A staged layer is checked again here, so one that has been named since staging,
                // or one outside 26–31, is rejected.
                if (layer is < 26 or > 31 || !string.IsNullOrEmpty(LayerMask.LayerToName(layer)))
                {
                    error = "Invalid staged private layer or layer became named";
                    return false;
                }
                session.Layer = layer;
                // A prepared inventory skips collection, but its Failure is still checked below.
                if (preparedInventory != null)
                {
                    session.Inventory = preparedInventory;
                }
                else
                {
                    using (PhotoSnapshotStageTrace.Measure("Scene.CandidateCollectionAndOcclusion"))
                        session.Inventory = PhotoSceneGeometryCollector.Collect(plan, camera, target, maxMeshes, maxTriangles);
                }
                // The audit is passed out even when the inventory reports a failure.
                occlusionAudit = session.Inventory.OcclusionAudit;
                if (!string.IsNullOrEmpty(session.Inventory.Failure))
                {
                    // Appends the inventory's counters so a failed collection can be diagnosed
                    // from the error text alone.
                    error = session.Inventory.Failure + " [surfaceCandidates=" + session.Inventory.Surfaces.Count +
                            ", examined=" + session.Inventory.Examined +
                            ", rejected=" + session.Inventory.Rejected +
                            ", triangles=" + session.Inventory.Triangles +
                            ", budgetSkipped=" + session.Inventory.OverBudget +
                            ", colliderSaturated=" + session.Inventory.ColliderScanSaturated + "]";
                    return false;
                }
                // This using covers the whole if/else that follows, so both material branches are
                // timed.
                using (PhotoSnapshotStageTrace.Measure("Scene.MaterialCreation"))
                if (materialStyle == ScanMaterialStyle.PriorDistanceEdges)
                {
                    var shader = Shader.Find("HDRP/Unlit");
                    if (shader == null || !shader.isSupported)
                    {
                        // Falls back to scanning loaded shaders by exact name when Shader.Find
                        // returns nothing or an unsupported shader.
                        foreach (var candidate in Resources.FindObjectsOfTypeAll<Shader>()) if (candidate != null && candidate.isSupported && candidate.name == "HDRP/Unlit") { shader = candidate; break; }
                    }
                    if (shader == null || !shader.isSupported) { error = "HDRP/Unlit scan shader unavailable"; return false; }
                    session.ShaderName = shader.name;
                    // The palette has four distance bands by three surface kinds. Materials are
                    // added row by row, so a wall (kind 1) in band 2 lands at index 2*3+1 = 7,
                    // which matches ChooseShade.
                    var palette = BuildDistancePalette();
                    for (int band = 0; band < palette.GetLength(0); band++)
                    {
                        for (int kind = 0; kind < palette.GetLength(1); kind++)
                        {
                            var kindName = kind == 0 ? "Floor" : kind == 1 ? "Wall" : "Detail";
                            session._materials.Add(CreateOpaqueUnlit(shader, $"ThreatPhoto_Scan{kindName}_Band{band}", palette[band, kind]));
                        }
                    }
                }
                else
                {
                    // Any failure or missing source material ends creation with the shader error;
                    // the finally block then disposes the session.
                    if (!RadarShaderAssets.TryGetMaterials(out var contourSource, out var objectSource, out string shaderError) || contourSource == null || objectSource == null) { error = shaderError; return false; }
                    session.ShaderName = contourSource.shader.name + " / " + objectSource.shader.name;
                    // The height range comes from the surfaces near the look-at point and is
                    // applied to the contour material only.
                    CalculateScanHeightRange(session.Inventory.Surfaces, plan, out float radarHeightMin, out float radarHeightMax);
                    session.ScanHeightMin = radarHeightMin; session.ScanHeightMax = radarHeightMax;
                    session.ContourSpacing = radarSpacing; session.ContourWidth = radarWidth;
                    // A copy of the shared source material, so the property changes below do not
                    // touch the original; Dispose destroys it.
                    var contourMaterial = new Material(contourSource) { name = "ThreatPhoto_OriginalUniversalRadar_Contour", hideFlags = HideFlags.HideAndDontSave };
                    session._materials.Add(contourMaterial);
                    SetFloatIfPresent(contourMaterial, "_HeightMin", radarHeightMin);
                    SetFloatIfPresent(contourMaterial, "_HeightMax", radarHeightMax);
                    SetFloatIfPresent(contourMaterial, "_ContourSpacing", radarSpacing);
                    SetFloatIfPresent(contourMaterial, "_LineWidth", radarWidth);
                    // Both radar copies are forced into the opaque, depth-tested pass so proxies
                    // hide each other correctly.
                    PrepareDepthTestedRadarMaterial(contourMaterial);
                    var objectMaterial = new Material(objectSource) { name = "ThreatPhoto_OriginalUniversalRadar_GreenObject", hideFlags = HideFlags.HideAndDontSave };
                    session._materials.Add(objectMaterial);
                    PrepareDepthTestedRadarMaterial(objectMaterial);
                }
                // This using covers the whole foreach, so the timing includes every proxy.
                using (PhotoSnapshotStageTrace.Measure("Scene.ProxyAcquireBindActivate"))
                foreach (var source in session.Inventory.Surfaces)
                {
                    // Surfaces without a mesh or submeshes are skipped quietly; they still count
                    // in Inventory.Surfaces but get no proxy.
                    if (source == null) continue;
                    var sourceFilter = source.GetComponent<MeshFilter>();
                    var mesh = sourceFilter != null ? sourceFilter.sharedMesh : null;
                    if (mesh == null || mesh.subMeshCount < 1) continue;
                    // Tracked outside the try so the catch can clean up a half-built proxy; it is
                    // set back to null once the proxy is recorded.
                    GameObject clone = null;
                    try
                    {
                        bool reused = false;
                        // A lease is only requested when pooling is on; reused says whether an
                        // existing object came back or a new one was made.
                        PhotoSceneProxyPool.Lease pooled = session._useProxyPool ? PhotoSceneProxyPool.Acquire(session.Layer, out reused) : null;
                        MeshFilter filter; MeshRenderer renderer;
                        if (pooled != null)
                        {
                            clone = pooled.GameObject; filter = pooled.Filter; renderer = pooled.Renderer;
                            if (reused) session._reusedPoolProxies++; else session._createdPoolProxies++;
                        }
                        else
                        {
                            clone = new GameObject("ThreatPhoto_ScanProxy") { hideFlags = HideFlags.HideAndDontSave };
                            clone.layer = session.Layer;
                            filter = clone.AddComponent<MeshFilter>();
                            renderer = clone.AddComponent<MeshRenderer>();
                            session._unpooledProxies++;
                        }
                        // SetParent with worldPositionStays false, followed by copying the local
                        // values, gives the proxy the source's world pose because both share a
                        // parent.
                        clone.transform.SetParent(source.transform.parent, false);
                        clone.transform.localPosition = source.transform.localPosition;
                        clone.transform.localRotation = source.transform.localRotation;
                        clone.transform.localScale = source.transform.localScale;
                        // Assigned again on both paths so the proxy sits on the session layer
                        // whatever state the pool returned it in.
                        clone.layer = session.Layer;
                        filter.sharedMesh = mesh;
                        int shade;
                        if (materialStyle == ScanMaterialStyle.PriorDistanceEdges)
                        {
                            // Gives an index band*3+kind into the 12 distance materials.
                            shade = ChooseShade(source, plan.Position);
                        }
                        else
                        {
                            // The gradient style sends every surface to the contour material at 0.
                            // The other radar style uses contours only for architectural surfaces
                            // and the object material at 1 for the rest.
                            shade = materialStyle == ScanMaterialStyle.OriginalUniversalRadarGradient || IsArchitecturalSurface(source) ? 0 : 1;
                            if (shade == 0) session.ContourMeshCount++; else session.RadarObjectMeshCount++;
                        }
                        // The clamp keeps a computed shade inside the material list.
                        var material = session._materials[Mathf.Clamp(shade, 0, session._materials.Count - 1)];
                        // One slot per submesh, and at least one, all holding the same material.
                        var sharedMaterials = new Material[Math.Max(1, mesh.subMeshCount)];
                        for (int index = 0; index < sharedMaterials.Length; index++) sharedMaterials[index] = material;
                        renderer.sharedMaterials = sharedMaterials; renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false; renderer.lightProbeUsage = LightProbeUsage.Off; renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                        // Prepared proxies stay hidden so they cannot appear in a frame before
                        // TryActivatePreparedView checks them.
                        if (prepareInactive)
                        {
                            renderer.enabled = false;
                            clone.SetActive(false);
                        }
                        else
                        {
                            clone.SetActive(true);
                            renderer.enabled = true;
                        }
                        // Recorded only after full setup, so the lists never hold a half-built
                        // proxy.
                        session._clones.Add(clone);
                        session.ProxyPairs.Add((source, renderer));
                        session.MeshCount++;
                        clone = null;
                    }
                    catch (Exception)
                    {
                        // A failure on one surface skips only that surface. Its partial clone is
                        // hidden first, then returned to the pool or destroyed if the pool does
                        // not take it.
                        if (clone != null)
                        {
                            foreach (var r in clone.GetComponents<Renderer>()) r.enabled = false;
                            if (!PhotoSceneProxyPool.TryRelease(clone)) UnityEngine.Object.Destroy(clone);
                        }
                    }
                }
                // Copied from the inventory, so it can count triangles of surfaces that got no
                // proxy.
                session.TriangleCount = session.Inventory.Triangles;
                // With no proxies this returns false with result still null, so the finally block
                // disposes the session.
                if (session.MeshCount == 0) { error = "No environment scan proxies could be constructed"; return false; }
                result = session; return true;
            }
            catch (Exception ex) { error = "Scan proxy preparation failed: " + ex.GetType().Name + ": " + ex.Message; return false; }
            finally { if (result == null) session.Dispose(); }
        }

        /// <summary>
        /// The layer it finds can be passed to TryCreateFromInventory as stagedReservedLayer.
        /// </summary>
        internal static bool TryPrepareUnusedLayer(out int layer)
        {
            return TryFindUnusedLayerUnsorted(out layer);
        }

        /// <summary>
        /// Checks every pair in a first pass before changing anything, so a failed check leaves all
        /// proxies hidden. The count test fails if any surface was skipped during creation.
        /// </summary>
        internal bool TryActivatePreparedView(out string failure)
        {
            failure = "";
            if (!string.IsNullOrEmpty(LayerMask.LayerToName(Layer))) { failure = "i35 camera-only layer became named before render"; return false; }
            if (_clones.Count == 0 || ProxyPairs.Count == 0 || _clones.Count != ProxyPairs.Count || ProxyPairs.Count != Inventory.Surfaces.Count)
            { failure = "i35 incomplete inactive scan proxy preparation"; return false; }
            foreach (var pair in ProxyPairs)
            {
                var source = pair.Source; var proxy = pair.Proxy;
                if (source == null || proxy == null || !source.gameObject.activeInHierarchy) { failure = "i35 source renderer disappeared before render"; return false; }
                if (source.gameObject.layer == Layer) { failure = "i35 source renderer entered reserved scan layer"; return false; }
                var sourceFilter = source.GetComponent<MeshFilter>(); var proxyFilter = proxy.GetComponent<MeshFilter>();
                // The proxy must still share the exact mesh instance the source holds now.
                if (sourceFilter == null || proxyFilter == null || sourceFilter.sharedMesh == null || sourceFilter.sharedMesh != proxyFilter.sharedMesh) { failure = "i35 source mesh changed during preparation"; return false; }
                // Proxies must still be in the hidden state that prepareInactive left them in.
                if (proxy.gameObject.activeSelf || proxy.enabled) { failure = "i35 prepared proxy unexpectedly active across a frame"; return false; }
            }
            // Transforms are copied again because the sources may have moved or been reparented
            // since preparation.
            foreach (var pair in ProxyPairs)
            {
                var source = pair.Source; var proxy = pair.Proxy;
                var clone = proxy.gameObject;
                clone.transform.SetParent(source.transform.parent, false);
                clone.transform.localPosition = source.transform.localPosition;
                clone.transform.localRotation = source.transform.localRotation;
                clone.transform.localScale = source.transform.localScale;
                clone.layer = Layer; clone.SetActive(true); proxy.enabled = true;
            }
            return true;
        }

        /// <summary>
        /// Each call creates six new materials and appends them to _materials, so Dispose destroys
        /// them. It throws if HDRP/Unlit is unavailable, and otherwise re-shades every proxy from
        /// the classifier's result, clamped to 0–5.
        /// </summary>
        internal void ApplyOpaqueGreenPreview(Vector3 cameraPosition, Vector3 lookAt)
        {
            var shader = Shader.Find("HDRP/Unlit");
            if (shader == null || !shader.isSupported) throw new InvalidOperationException("HDRP/Unlit unavailable for opaque scan preview");
            var palette = new[] { new Color(.035f, .32f, .115f, 1), new Color(.025f, .40f, .145f, 1), new Color(.020f, .23f, .075f, 1), new Color(.030f, .47f, .175f, 1), new Color(.025f, .52f, .190f, 1), new Color(.020f, .39f, .130f, 1) };
            var shades = new Material[palette.Length];
            for (int i = 0; i < shades.Length; i++) { shades[i] = CreateOpaqueUnlit(shader, "ThreatPhoto_OpaqueScanClass" + i, palette[i]); _materials.Add(shades[i]); }
            _opaqueClassShades = shades;
            foreach (var pair in ProxyPairs)
            {
                var source = pair.Source; var proxy = pair.Proxy;
                if (source == null || proxy == null) continue;
                var shade = shades[Mathf.Clamp((int)PhotoSurfaceClassifier.Classify(source, lookAt), 0, shades.Length - 1)];
                var filter = proxy.GetComponent<MeshFilter>();
                // Uses the proxy mesh's submesh count, or the current material count when the mesh
                // is missing, and never fewer than one.
                int count = filter != null && filter.sharedMesh != null ? Mathf.Max(1, filter.sharedMesh.subMeshCount) : Mathf.Max(1, proxy.sharedMaterials.Length);
                var materials = new Material[count];
                for (int i = 0; i < count; i++) materials[i] = shade;
                proxy.sharedMaterials = materials;
            }
            // Replaces the earlier shader description for whatever reads ShaderName afterwards.
            ShaderName = "HDRP/Unlit camera-depth opaque surface-class preview";
        }

        /// <summary>
        /// Returns early if the preview has not been applied, if the blockers already exist or if
        /// there is no inventory, so it builds its clones at most once per session.
        /// </summary>
        internal void PrepareExcludedBlockerComparison(Vector3 lookAt)
        {
            if (_opaqueClassShades == null || _comparisonBlockers.Count > 0 || Inventory == null) return;
            foreach (var source in Inventory.ExcludedBlockerComparisonSources)
            {
                if (source == null) continue;
                var sourceFilter = source.GetComponent<MeshFilter>();
                var mesh = sourceFilter != null ? sourceFilter.sharedMesh : null;
                if (mesh == null || mesh.subMeshCount == 0) continue;
                GameObject clone = null;
                try
                {
                    // These clones are always created directly and never leased from the pool.
                    clone = new GameObject("ThreatPhoto_ExcludedBlockerComparison") { hideFlags = HideFlags.HideAndDontSave };
                    clone.layer = Layer;
                    clone.transform.SetParent(source.transform.parent, false);
                    clone.transform.localPosition = source.transform.localPosition;
                    clone.transform.localRotation = source.transform.localRotation;
                    clone.transform.localScale = source.transform.localScale;
                    var filter = clone.AddComponent<MeshFilter>();
                    filter.sharedMesh = mesh;
                    var renderer = clone.AddComponent<MeshRenderer>();
                    // Shaded with the same class materials as the preview proxies, so they match
                    // when shown.
                    var shade = _opaqueClassShades[Mathf.Clamp(
                        (int)PhotoSurfaceClassifier.Classify(source, lookAt),
                        0, _opaqueClassShades.Length - 1)];
                    var materials = new Material[Math.Max(1, mesh.subMeshCount)];
                    for (int index = 0; index < materials.Length; index++) materials[index] = shade;
                    renderer.sharedMaterials = materials;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    renderer.lightProbeUsage = LightProbeUsage.Off;
                    renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                    // Starts hidden; SetExcludedBlockerComparisonVisible switches the whole group
                    // on or off together.
                    renderer.enabled = false;
                    _clones.Add(clone);
                    _comparisonBlockers.Add(renderer);
                    clone = null;
                }
                catch (Exception)
                {
                    // A failed clone is hidden and destroyed, and that source is skipped.
                    if (clone != null)
                    {
                        var renderer = clone.GetComponent<Renderer>();
                        if (renderer != null) renderer.enabled = false;
                        UnityEngine.Object.Destroy(clone);
                    }
                }
            }
        }

        internal void SetExcludedBlockerComparisonVisible(bool visible)
        {
            // Null entries are skipped, so renderers destroyed elsewhere do not throw here.
            foreach (var renderer in _comparisonBlockers) if (renderer != null) renderer.enabled = visible;
        }

        /// <summary>
        /// Hides every clone without releasing anything; the session can still be used afterwards.
        /// </summary>
        internal void DisableRenderers()
        {
            foreach (var clone in _clones)
            {
                if (clone == null) continue;
                foreach (var renderer in clone.GetComponents<Renderer>()) renderer.enabled = false;
            }
        }

        /// <summary>
        /// Renderers are hidden before the clones are released. Materials are destroyed only after
        /// no proxy in the lists refers to them, and the counters are reported last.
        /// </summary>
        public void Dispose()
        {
            PhotoCaptureProfiler.Event("proxy-release-start");
            int released = 0;
            int destroyed = 0;
            using (PhotoCaptureProfiler.Measure("SceneProxyRelease"))
            {
                DisableRenderers();
                foreach (var clone in _clones)
                {
                    if (clone == null) continue;
                    // Clones the pool accepts are kept for reuse; the rest are destroyed.
                    if (PhotoSceneProxyPool.TryRelease(clone)) released++;
                    else { UnityEngine.Object.Destroy(clone); destroyed++; }
                }
                _clones.Clear();
                ProxyPairs.Clear();
                _comparisonBlockers.Clear();
                _opaqueClassShades = null;
            }
            using (PhotoCaptureProfiler.Measure("SceneProxyMaterialDisposal"))
            {
                foreach (var material in _materials) if (material != null) UnityEngine.Object.Destroy(material);
                _materials.Clear();
            }
            PhotoCaptureProfiler.NoteProxyLifecycle(
                _createdPoolProxies, _reusedPoolProxies, _unpooledProxies,
                released, destroyed, PhotoSceneProxyPool.Retained, PhotoSceneProxyPool.Idle);
            PhotoCaptureProfiler.Event("proxy-release-finished");
        }

        /// <summary>
        /// Builds a bit mask of every layer any renderer uses, then scans from 31 down, so the
        /// highest unnamed, unused layer wins. For example, if 31 is named and a renderer sits on
        /// 30, it returns 29.
        /// </summary>
        private static bool TryFindUnusedLayer(out int layer)
        {
            int occupied = 0;
            foreach (var renderer in UnityEngine.Object.FindObjectsOfType<Renderer>())
                if (renderer != null) occupied |= 1 << renderer.gameObject.layer;
            for (int i = 31; i >= 26; i--)
                if (string.IsNullOrEmpty(LayerMask.LayerToName(i)) && (occupied & (1 << i)) == 0) { layer = i; return true; }
            layer = -1; return false;
        }

        /// <summary>
        /// Marks unnamed candidates first and returns before touching the scene when there are
        /// none. It skips sorting the renderer search and records only layers that are candidates.
        /// </summary>
        private static bool TryFindUnusedLayerUnsorted(out int layer)
        {
            int available = 0;
            for (int candidate = 31; candidate >= 26; candidate--)
                if (string.IsNullOrEmpty(LayerMask.LayerToName(candidate))) available |= 1 << candidate;
            if (available == 0) { layer = -1; return false; }
            int occupied = 0;
            using (PhotoSnapshotStageTrace.Measure("i36.UnsortedRendererOccupancy"))
                foreach (var renderer in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
                    if (renderer != null && (available & 1 << renderer.gameObject.layer) != 0)
                        occupied |= 1 << renderer.gameObject.layer;
            for (int candidate = 31; candidate >= 26; candidate--)
                if ((available & (1 << candidate)) != 0 && (occupied & (1 << candidate)) == 0) { layer = candidate; return true; }
            layer = -1; return false;
        }

        /// <summary>
        /// A name containing one of the words, in any case, decides it first. Otherwise size does.
        /// A 4×0.2×4 slab passes the first test, a 0.5×2.5×3 panel passes the second, and a 1×1×1
        /// box fails both.
        /// </summary>
        private static bool IsArchitecturalSurface(MeshRenderer renderer)
        {
            string name = renderer.gameObject.name;
            if (name.IndexOf("wall", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("floor", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("ceiling", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("terrain", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("ground", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            var size = renderer.bounds.size;
            return (size.x >= 3f && size.z >= 3f) || (size.y >= 2f && (size.x >= 2f || size.z >= 2f));
        }

        /// <summary>
        /// Only bounds within 18 units of the look-at point contribute; SqrDistance is 0 for a
        /// point inside the box. For look-at y=1 and bounds from 0.2 to 1.5, the padded range is
        /// -0.3 to 2.0, which spans 2.3. That is under 2.5, so it is re-centred on 0.85 as -0.4 to
        /// 2.1.
        /// </summary>
        private static void CalculateScanHeightRange(List<MeshRenderer> sources, PhotoCameraPlan plan, out float minY, out float maxY)
        {
            // Use the lowest and highest contributing bounds near the look-at point when available.
            minY = plan.LookAt.y - 2f; maxY = plan.LookAt.y + 2f;
            // If no bounds are near enough, both stay infinite and the ±2 default is kept.
            float low = float.PositiveInfinity, high = float.NegativeInfinity;
            foreach (var renderer in sources)
            {
                if (renderer == null) continue;
                var bounds = renderer.bounds;
                if (bounds.SqrDistance(plan.LookAt) > 18f * 18f) continue;
                low = Mathf.Min(low, bounds.min.y); high = Mathf.Max(high, bounds.max.y);
            }
            // The range is padded by 0.5 and never reaches beyond 10 units from the look-at
            // height.
            if (!float.IsInfinity(low) && !float.IsInfinity(high)) { minY = Mathf.Max(low - 0.5f, plan.LookAt.y - 10f); maxY = Mathf.Min(high + 0.5f, plan.LookAt.y + 10f); }
            if (maxY - minY < 2.5f) { float mid = (maxY + minY) * .5f; minY = mid - 1.25f; maxY = mid + 1.25f; }
        }

        /// <summary>
        /// Properties the shader lacks are skipped silently, so one helper works across different
        /// shaders.
        /// </summary>
        private static void SetFloatIfPresent(Material material, string property, float value)
        {
            if (material.HasProperty(property)) material.SetFloat(property, value);
        }

        private static void PrepareDepthTestedRadarMaterial(Material material)
        {
            // Force the radar material into the ordinary opaque pass with depth testing,
            // overriding any queue, blend state and transparency keyword it carried over.
            material.renderQueue = 2000;
            material.SetOverrideTag("RenderType", "Opaque");
            SetFloatIfPresent(material, "_ZWrite", 1f);
            SetFloatIfPresent(material, "_ZTest", (float)CompareFunction.LessEqual);
            // A cull mode of 0 (off), together with the double-sided flag, renders both faces.
            SetFloatIfPresent(material, "_CullMode", 0f);
            SetFloatIfPresent(material, "_DoubleSidedEnable", 1f);
            SetFloatIfPresent(material, "_SurfaceType", 0f);
            SetFloatIfPresent(material, "_AlphaCutoffEnable", 0f);
            // Blending One/Zero writes the source colour over the destination, so nothing shows
            // through.
            SetFloatIfPresent(material, "_SrcBlend", (float)BlendMode.One);
            SetFloatIfPresent(material, "_DstBlend", (float)BlendMode.Zero);
            SetFloatIfPresent(material, "_AlphaSrcBlend", (float)BlendMode.One);
            SetFloatIfPresent(material, "_AlphaDstBlend", (float)BlendMode.Zero);
            material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.enableInstancing = true;
        }

        /// <summary>
        /// For example, a wall (kind 1) 5 units away is in band 1, giving 1*3+1 = 4. The result
        /// ranges from 0 to 11.
        /// </summary>
        private static int ChooseShade(MeshRenderer source, Vector3 cameraPosition)
        {
            int kind = ChooseSurfaceKind(source);
            return ChooseDistanceBand(source.bounds, cameraPosition) * 3 + kind;
        }

        /// <summary>
        /// The flat test comes first. A 4×0.3×4 slab gives 0.3 &lt; 0.72, so it is a floor, and a
        /// 10×1.5×10 slab is also a floor even though it would pass the wall test.
        /// </summary>
        private static int ChooseSurfaceKind(MeshRenderer source)
        {
            var size = source.bounds.size;
            if (size.y < 0.18f * Mathf.Max(size.x, size.z)) return 0; // floor-like
            if (size.y > 1.20f && (size.x > 1f || size.z > 1f)) return 1; // wall/large structure
            return 2; // detail/furniture/object
        }

        private static int ChooseDistanceBand(Bounds bounds, Vector3 cameraPosition)
        {
            // The distance is measured to the nearest point of the bounds and is 0 when the camera
            // is inside them. A distance of exactly 3.5 falls into band 1.
            float d = Mathf.Sqrt(bounds.SqrDistance(cameraPosition));
            if (d < 3.5f) return 0;
            if (d < 7f) return 1;
            if (d < 12f) return 2;
            return 3;
        }

        /// <summary>
        /// Rows are bands 0–3 and columns are floor, wall and detail. ChooseShade's band*3 and its
        /// band limit of 3 depend on this 4×3 shape.
        /// </summary>
        private static Color[,] BuildDistancePalette()
        {
            return new[,]
            {
                { new Color(0.030f, 0.280f, 0.110f, 1f), new Color(0.040f, 0.420f, 0.160f, 1f), new Color(0.055f, 0.580f, 0.220f, 1f) },
                { new Color(0.026f, 0.230f, 0.094f, 1f), new Color(0.034f, 0.340f, 0.135f, 1f), new Color(0.046f, 0.470f, 0.185f, 1f) },
                { new Color(0.020f, 0.180f, 0.072f, 1f), new Color(0.026f, 0.260f, 0.104f, 1f), new Color(0.036f, 0.360f, 0.145f, 1f) },
                { new Color(0.014f, 0.130f, 0.050f, 1f), new Color(0.019f, 0.190f, 0.076f, 1f), new Color(0.026f, 0.270f, 0.110f, 1f) }
            };
        }

        /// <summary>
        /// Sets the colour under each of several common property names the shader has, with black
        /// emission and white colour maps, so the flat colour alone decides the result. Queue 2000
        /// puts it in the opaque geometry pass.
        /// </summary>
        private static Material CreateOpaqueUnlit(Shader shader, string name, Color color)
        {
            var material = new Material(shader) { name = name, hideFlags = HideFlags.HideAndDontSave };
            material.renderQueue = 2000;
            SetColor(material, "_UnlitColor", color);
            SetColor(material, "_BaseColor", color);
            SetColor(material, "_Color", color);
            SetColor(material, "_EmissiveColor", Color.black);
            SetColor(material, "_EmissiveColorLDR", Color.black);
            SetTexture(material, "_UnlitColorMap", Texture2D.whiteTexture);
            SetTexture(material, "_BaseColorMap", Texture2D.whiteTexture);
            if (material.HasProperty("_SurfaceType")) material.SetFloat("_SurfaceType", 0f); // opaque
            if (material.HasProperty("_AlphaCutoffEnable")) material.SetFloat("_AlphaCutoffEnable", 0f);
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 1f);
            if (material.HasProperty("_ZTest")) material.SetFloat("_ZTest", (float)CompareFunction.LessEqual);
            if (material.HasProperty("_CullMode")) material.SetFloat("_CullMode", (float)CullMode.Off);
            if (material.HasProperty("_DoubleSidedEnable")) material.SetFloat("_DoubleSidedEnable", 1f);
            material.enableInstancing = true;
            return material;
        }

        /// <summary>
        /// Like SetFloatIfPresent, these skip properties the material does not have.
        /// </summary>
        private static void SetColor(Material mat, string key, Color value) { if (mat.HasProperty(key)) mat.SetColor(key, value); }
        private static void SetTexture(Material mat, string key, Texture texture) { if (mat.HasProperty(key)) mat.SetTexture(key, texture); }
    }
}
