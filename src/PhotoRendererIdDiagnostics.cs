/*
 * Renders an identity image in which each world proxy renderer draws in its own flat palette color
 * and the monster draws white, then builds a text legend from it. Capture saves the proxies'
 * materials and the monster mode, swaps in one unlit ID material per proxy, reads back a frame,
 * and restores everything in a finally block. ProduceLegend then matches the GPU colors back to
 * renderer IDs. It first calibrates each ID's rendered color from pixels where a CPU mesh
 * source-ID buffer and GPU class and visibility masks agree. It then labels every environment
 * pixel by its nearest calibrated color.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    /// <summary>
    /// Isolated GPU renderer-ID pass. Its PNG shows every camera-visible world renderer;
    /// the CPU mesh buffer is only a calibration hint for numeric decoding.
    /// </summary>
    internal static class PhotoRendererIdDiagnostics
    {
        /// <summary>
        /// Caps the number of IDs; PaletteColor yields exactly this many distinct digit triples, so
        /// every allowed ID gets a unique input color.
        /// </summary>
        private const int MaxIdColors = 1000;

        /// <summary>
        /// Never throws: any failure is caught and written into Status and Legend. The materials
        /// and monster mode are restored in the finally block whether or not the render succeeded.
        /// </summary>
        internal static PhotoRendererIdResult Capture(
            Camera camera,
            RenderTexture target,
            PhotoMonsterPassSession monster,
            PhotoSceneSession scene,
            PhotoGeometryDiagnosticResult gpu,
            PhotoMeshBuffers mesh,
            int width,
            int height,
            Vector3 lookAt)
        {
            PhotoRendererIdResult output = new PhotoRendererIdResult();
            // These three lists are filled together in ProxyPairs order, so index i in each refers
            // to the same pair and to ID i + 1.
            List<Material[]> originalMaterials = new List<Material[]>();
            List<MeshRenderer> sources = new List<MeshRenderer>();
            List<MeshRenderer> proxiesInCaptureOrder = new List<MeshRenderer>();
            List<Material> idMaterials = new List<Material>();
            // Saved so the finally block can put the monster back after it is forced to white.
            MonsterOverrideMode originalMonsterMode = monster.Mode;
            long started = DateTime.UtcNow.Ticks;

            try
            {
                Shader unlit = Shader.Find("HDRP/Unlit");
                if (unlit == null || !unlit.isSupported) throw new InvalidOperationException("HDRP/Unlit unavailable for source-ID pass");
                int count = scene.ProxyPairs.Count;
                // Zero pairs would give an empty legend, and more than the cap would run
                // PaletteColor out of distinct colors.
                if (count < 1 || count > MaxIdColors) throw new InvalidOperationException("Source-ID pass needs 1-" + MaxIdColors + " world renderers; got " + count);
                output.RendererCount = count;

                foreach (var pair in scene.ProxyPairs)
                {
                    MeshRenderer source = pair.Item1;
                    MeshRenderer proxy = pair.Item2;
                    if (source == null || proxy == null) throw new InvalidOperationException("Source-ID proxy missing during capture");
                    proxiesInCaptureOrder.Add(proxy);
                    sources.Add(source);
                    // The originals are captured before any swap so the finally block can restore
                    // exactly the arrays that were replaced.
                    originalMaterials.Add(proxy.sharedMaterials);
                }

                for (int i = 0; i < count; i++)
                {
                    // IDs start at 1 so that 0 stays free to mean "no source" in SourceIds and in
                    // the per-ID count arrays.
                    int id = i + 1;
                    Material material = CreateMaterial(unlit, id);
                    idMaterials.Add(material);
                    MeshRenderer proxy = proxiesInCaptureOrder[i];
                    MeshFilter filter = proxy.GetComponent<MeshFilter>();
                    // Every submesh slot gets the same ID material so that no submesh keeps its
                    // original look. The slot count comes from the mesh when there is one, else
                    // from the old material count, and is never below 1.
                    Material[] slots = new Material[filter != null && filter.sharedMesh != null ? Math.Max(1, filter.sharedMesh.subMeshCount) : Math.Max(1, originalMaterials[i].Length)];
                    for (int slot = 0; slot < slots.Length; slot++) slots[slot] = material;
                    proxy.sharedMaterials = slots;
                }

                // White lets the decoder and the legend reader tell monster pixels apart from the
                // ID colors, which stay below white.
                monster.SetMode(MonsterOverrideMode.White);
                var rendered = HDRPPhotoCapture.RenderReadback(camera, target, monster, width, height, "Unlabeled");
                try
                {
                    // The PNG is encoded before decoding, so the literal ID image is kept even if
                    // the legend step throws.
                    output.ImagePng = ImageConversion.EncodeToPNG(rendered);
                    var pixels = rendered.GetPixels32();
                    // Expensive legend/decoding follows once the literal GPU ID image has been encoded.
                    ProduceLegend(output, pixels, sources, gpu, mesh, lookAt, width, height);
                }
                finally { UnityEngine.Object.Destroy(rendered); }
                output.Status = "GPU ID image saved (decoded counts are calibrated estimates, not guaranteed labels)";
            }
            catch (Exception ex)
            {
                // The exception type and message become the whole legend, so a failed run still
                // explains itself.
                output.Status = "Source ID diagnostic failed: " + ex.GetType().Name + ": " + ex.Message;
                output.Legend = output.Status;
            }
            finally
            {
                // Only pairs that were recorded are restored, and proxies destroyed in the
                // meantime are skipped.
                for (int i = 0; i < originalMaterials.Count; i++)
                    if (proxiesInCaptureOrder[i] != null) proxiesInCaptureOrder[i].sharedMaterials = originalMaterials[i];
                monster.SetMode(originalMonsterMode);
                // The ID materials use HideAndDontSave, so they must be destroyed explicitly here.
                foreach (Material m in idMaterials) if (m != null) UnityEngine.Object.Destroy(m);
                // The timing covers the whole call, including legend decoding and cleanup, and not
                // only the GPU render.
                output.RenderMilliseconds = (DateTime.UtcNow.Ticks - started) / TimeSpan.TicksPerMillisecond;
            }
            return output;
        }

        /// <summary>
        /// Multiplying by 173 modulo 1000 permutes 0..999, and the three decimal digits of p set R,
        /// G and B in 0.074 steps from 0.20 up to 0.866. For example, ID 1 gives p=0 and
        /// (0.2,0.2,0.2), while ID 2 gives p=173 and roughly (0.422,0.718,0.274).
        /// </summary>
        internal static Color PaletteColor(int id)
        {
            if (id < 1 || id > MaxIdColors) throw new ArgumentOutOfRangeException("id");
            int p = ((id - 1) * 173) % MaxIdColors;
            return new Color(0.20f + (p % 10) * 0.074f, 0.20f + ((p / 10) % 10) * 0.074f, 0.20f + ((p / 100) % 10) * 0.074f, 1f);
        }

        private static Material CreateMaterial(Shader shader, int id)
        {
            Color color = PaletteColor(id);
            Material material = new Material(shader);
            material.name = "ThreatPhoto_SourceId_" + id;
            // Kept out of the scene and not saved, so it cannot leak into assets; Capture destroys
            // it.
            material.hideFlags = HideFlags.HideAndDontSave;
            // 2000 is Unity's Geometry queue, so the ID surfaces draw with ordinary opaque
            // geometry.
            material.renderQueue = 2000;
            foreach (string property in new[] { "_UnlitColor", "_BaseColor", "_Color" })
                if (material.HasProperty(property)) material.SetColor(property, color);
            foreach (string property in new[] { "_UnlitColorMap", "_BaseColorMap" })
                if (material.HasProperty(property)) material.SetTexture(property, Texture2D.whiteTexture);
            // Forcing an opaque surface with no alpha cutoff keeps the flat ID color from being
            // blended or clipped.
            if (material.HasProperty("_SurfaceType")) material.SetFloat("_SurfaceType", 0f);
            if (material.HasProperty("_AlphaCutoffEnable")) material.SetFloat("_AlphaCutoffEnable", 0f);
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 1f);
            // With LessEqual only the frontmost surface writes its ID. Culling off and
            // double-sided keep back faces from leaving holes.
            if (material.HasProperty("_ZTest")) material.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.LessEqual);
            if (material.HasProperty("_CullMode")) material.SetFloat("_CullMode", (float)UnityEngine.Rendering.CullMode.Off);
            if (material.HasProperty("_DoubleSidedEnable")) material.SetFloat("_DoubleSidedEnable", 1f);
            return material;
        }

        /// <summary>
        /// Environment pixels in the GPU class mask are those that are not near black, meaning some
        /// channel is above 24, and not near white, meaning not all channels are above 220.
        /// </summary>
        private static bool IsGpuEnvironment(Color32 c) { return (c.r > 24 || c.g > 24 || c.b > 24) && !(c.r > 220 && c.g > 220 && c.b > 220); }
        /// <summary>
        /// Monster pixels in the visibility mask are those with all three channels above 160.
        /// </summary>
        private static bool IsMonster(Color32 c) { return c.r > 160 && c.g > 160 && c.b > 160; }
        /// <summary>
        /// Packs RGB into 24 bits, so that, for example, (10,20,30) becomes 0x0A141E; ColorFromKey
        /// reverses it with alpha 255.
        /// </summary>
        private static int ColorKey(Color32 c) { return (c.r << 16) | (c.g << 8) | c.b; }
        private static Color32 ColorFromKey(int key) { return new Color32((byte)((key >> 16) & 255), (byte)((key >> 8) & 255), (byte)(key & 255), 255); }

        /// <summary>
        /// Writes the report into output.Legend and the match counters. Decoding runs only when the
        /// mesh IDs and both GPU masks are present and each has one entry per read-back pixel.
        /// </summary>
        private static void ProduceLegend(
            PhotoRendererIdResult output,
            Color32[] pixels,
            List<MeshRenderer> sources,
            PhotoGeometryDiagnosticResult gpu,
            PhotoMeshBuffers mesh,
            Vector3 lookAt,
            int width,
            int height)
        {
            StringBuilder sb = new StringBuilder(45000);
            sb.AppendLine("Threat Detection Computer v0.1.11d — GPU ENVIRONMENT RENDERER IDENTITY");
            sb.AppendLine("Disabled HallwayBlocker/Container/Cube placeholders are excluded from the primary ID image.");
            sb.AppendLine("Every ID color is rendered by the actual isolated HDRP camera with depth testing.");
            sb.AppendLine("White = original monster renderer; black = empty background. Only world proxies get ID colors.");
            sb.AppendLine("The numeric decoded counts are estimates calibrated using the independent CPU mesh source-ID map.");
            sb.AppendLine("HDRP post-processing can alter RGB values, and CPU/GPU may disagree at mesh boundaries.");
            sb.AppendLine("Use the color ID image and the legend together; uncalibrated IDs are NOT proof of invisibility.");
            sb.AppendLine("IDs correspond to PhotoSceneSession.ProxyPairs in source order; SourceIds in PhotoMeshBuffers use the same order.");
            sb.AppendLine("Renderer count=" + sources.Count + " resolution=" + width + "x" + height);

            // Indexed by ID, with 0 left unused, so each array needs one more entry than there are
            // renderers.
            int[] estimatedMeshPixels = new int[sources.Count + 1];
            int[] decodedGpuPixels = new int[sources.Count + 1];
            int[] calibratedColor = new int[sources.Count + 1];
            int[] calibrationSamples = new int[sources.Count + 1];

            // Legacy numeric decoding is only an estimate. It can match the wrong renderer when several
            // proxies end up with similar RGB values.
            if (mesh != null && mesh.SourceIds.Length == pixels.Length && gpu.ClassPixels != null && gpu.VisibleMaskPixels != null && gpu.ClassPixels.Length == pixels.Length && gpu.VisibleMaskPixels.Length == pixels.Length)
            {
                // For each source ID, maps a packed GPU color to how many interior sample pixels
                // showed that color.
                Dictionary<int, Dictionary<int, int>> histogram = new Dictionary<int, Dictionary<int, int>>();
                for (int i = 0; i < pixels.Length; i++)
                {
                    // Only pixels the GPU marks as environment and not covered by the monster take
                    // part.
                    if (!IsGpuEnvironment(gpu.ClassPixels[i]) || IsMonster(gpu.VisibleMaskPixels[i])) continue;
                    int sourceId = mesh.SourceIds[i];
                    if (sourceId <= 0 || sourceId > sources.Count) continue;
                    // Counted before the interior filter, so CPUmesh reflects every environment
                    // pixel of that source.
                    estimatedMeshPixels[sourceId]++;
                    int x = i % width, y = i / width;
                    // Keep only interior pixels of the CPU mesh with identical neighbours. Boundary AA/raster
                    // differences are expected and must not calibrate the palette.
                    if ((x & 1) != 0 || (y & 1) != 0 || x == 0 || y == 0 || x >= width - 1 || y >= height - 1) continue;
                    // The border skip above keeps these four neighbour reads inside the image; the
                    // pixel is used only if all four neighbours have the same source.
                    if (mesh.SourceIds[i - 1] != sourceId || mesh.SourceIds[i + 1] != sourceId || mesh.SourceIds[i - width] != sourceId || mesh.SourceIds[i + width] != sourceId) continue;
                    Dictionary<int, int> perSource;
                    if (!histogram.TryGetValue(sourceId, out perSource)) histogram[sourceId] = perSource = new Dictionary<int, int>();
                    int key = ColorKey(pixels[i]); int existing; perSource.TryGetValue(key, out existing); perSource[key] = existing + 1;
                }
                foreach (KeyValuePair<int, Dictionary<int, int>> entry in histogram)
                {
                    // The most frequent color becomes the source's calibrated color, but only with
                    // at least 3 samples; sources with fewer stay uncalibrated.
                    int best = 0, bestKey = 0;
                    foreach (KeyValuePair<int, int> color in entry.Value) if (color.Value > best) { best = color.Value; bestKey = color.Key; }
                    if (best >= 3) { calibratedColor[entry.Key] = bestKey; calibrationSamples[entry.Key] = best; output.CalibratedSources++; }
                }

                // Nearest calibrated color decoding. Colors that are too far from every calibrated color,
                // or too close to two of them, are left unknown.
                Dictionary<int, int> colorDecision = new Dictionary<int, int>();
                // Second pass over all environment pixels, not just the sampled interior pixels,
                // labelling each by its nearest calibrated color.
                for (int i = 0; i < pixels.Length; i++)
                {
                    if (!IsGpuEnvironment(gpu.ClassPixels[i]) || IsMonster(gpu.VisibleMaskPixels[i])) continue;
                    int key = ColorKey(pixels[i]), decoded;
                    // Decisions are cached per packed color, so each distinct RGB value is
                    // searched against the calibrated colors only once.
                    if (!colorDecision.TryGetValue(key, out decoded))
                    {
                        Color32 c = ColorFromKey(key); int bestId = 0; int bestDistance = int.MaxValue; int secondDistance = int.MaxValue;
                        for (int id = 1; id <= sources.Count; id++)
                        {
                            if (calibrationSamples[id] < 3) continue;
                            Color32 s = ColorFromKey(calibratedColor[id]);
                            int dr = c.r - s.r, dg = c.g - s.g, db = c.b - s.b, d = dr * dr + dg * dg + db * db;
                            // This tracks the smallest and second-smallest squared RGB distance
                            // over the calibrated sources.
                            if (d < bestDistance) { secondDistance = bestDistance; bestDistance = d; bestId = id; }
                            else if (d < secondDistance) secondDistance = d;
                        }
                        // A match needs a squared distance of at most 484 and a lead of more than
                        // 81 over the runner-up. For example, distances of 100 and 150 give a lead
                        // of only 50, so the result is -1. With one calibrated source, the
                        // runner-up stays int.MaxValue, so only the 484 limit applies.
                        decoded = (bestDistance <= 22 * 22 && secondDistance - bestDistance > 9 * 9) ? bestId : -1;
                        colorDecision[key] = decoded;
                    }
                    // Every unmatched pixel also counts as ambiguous once more than one source is
                    // calibrated.
                    if (decoded > 0) { decodedGpuPixels[decoded]++; output.MatchedPixels++; }
                    else { output.UnmatchedPixels++; if (output.CalibratedSources > 1) output.AmbiguousPixels++; }
                }
            }
            else sb.AppendLine("No aligned mesh + GPU masks for decoding. ID colors and path legend remain available.");

            sb.AppendLine("Calibrated source colors=" + output.CalibratedSources + " decoded GPU pixels=" + output.MatchedPixels + " unmatched/ambiguous GPU pixels=" + output.UnmatchedPixels);
            sb.AppendLine();
            sb.AppendLine("=== HIGHEST ESTIMATED FRONTMOST GPU PIXEL COUNTS ===");
            List<int> ids = new List<int>();
            for (int id = 1; id <= sources.Count; id++) ids.Add(id);
            // Sorts descending by decoded GPU pixels, with ties broken by CPU mesh pixels, so
            // renderers with no counts at all sort last.
            ids.Sort(delegate(int a, int b)
            {
                int byDecoded = decodedGpuPixels[b].CompareTo(decodedGpuPixels[a]);
                return byDecoded != 0 ? byDecoded : estimatedMeshPixels[b].CompareTo(estimatedMeshPixels[a]);
            });
            for (int rank = 0; rank < Math.Min(30, ids.Count); rank++)
            {
                // Because of that order, the first ID with both counts at zero means every later
                // one is zero too.
                int id = ids[rank]; if (decodedGpuPixels[id] == 0 && estimatedMeshPixels[id] == 0) break;
                sb.AppendLine("ID " + id + " GPUdecoded=" + decodedGpuPixels[id] + " CPUmesh=" + estimatedMeshPixels[id] + " path=" + PhotoWorldRendererFilter.GetPath(sources[id - 1].transform));
            }

            sb.AppendLine();
            sb.AppendLine("=== ALL WORLD RENDERERS / ID COLOR LEGEND ===");
            for (int id = 1; id <= sources.Count; id++)
            {
                MeshRenderer r = sources[id - 1]; Color c = PaletteColor(id);
                // One line is written per renderer, even for renderers with no pixels. It shows
                // the palette input color in 0-255 and the calibrated color as hex, or
                // "unavailable" below 3 samples.
                sb.AppendLine("ID " + id + " inputRGB=(" + Mathf.RoundToInt(c.r * 255f) + "," + Mathf.RoundToInt(c.g * 255f) + "," + Mathf.RoundToInt(c.b * 255f) + ") GPUdecoded=" + decodedGpuPixels[id] + " CPUmesh=" + estimatedMeshPixels[id] + " calibratedRGB=" + (calibrationSamples[id] >= 3 ? "#" + calibratedColor[id].ToString("X6") : "unavailable") + " calibratedSamples=" + calibrationSamples[id] + " class=" + PhotoSurfaceClassifier.Classify(r, lookAt) + " enabled=" + r.enabled + " forceOff=" + r.forceRenderingOff + " layer=" + r.gameObject.layer + " bounds=" + r.bounds.ToString() + " path=" + PhotoWorldRendererFilter.GetPath(r.transform));
            }
            output.Legend = sb.ToString();
        }
    }
}
