// The rules the automatic monster photo rests on (issue 7): which monsters may be photographed, where the
// camera may stand, when an empty view is retried, and how the radar image is made from the buffers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using ThreatDetectionComputer.PhotoPrototype;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace ThreatDetectionComputer.Tests
{
    [Collection("Engine")]
    public class PhotoRulesTests
    {
        private const int RoomLayer = 8, EnemiesLayer = 19;
        private const float Aspect = 294f / 180f;
        private static readonly Color32 White = new Color32(255, 255, 255, 255), Black = new Color32(0, 0, 0, 255), Green = new Color32(0, 128, 0, 255);

        /// <summary>What one test builds; disposing it destroys everything.</summary>
        private sealed class Scene : IDisposable
        {
            private readonly List<UnityEngine.Object> _made = new List<UnityEngine.Object>();
            private Mesh _cube;
            internal T Keep<T>(T made) where T : UnityEngine.Object { _made.Add(made); return made; }
            private Mesh Cube => _cube ??= Keep(new Mesh { vertices = Enumerable.Range(0, 8).Select(c => new Vector3((c & 1) - 0.5f, ((c >> 1) & 1) - 0.5f, ((c >> 2) & 1) - 0.5f)).ToArray() });
            internal MeshRenderer Box(string name, Transform parent, Vector3 center, Vector3 size, int layer = RoomLayer)
            {
                GameObject go = new GameObject(name) { layer = layer };
                if (parent == null) Keep(go); else go.transform.SetParent(parent, false);
                go.transform.localPosition = center; go.transform.localScale = size;
                go.AddComponent<MeshFilter>().sharedMesh = Cube; go.AddComponent<BoxCollider>();
                return go.AddComponent<MeshRenderer>();
            }
            /// <summary>A generated-interior room around the origin: its floor (the NavMesh) is 2·half square, walls stand just outside it, the ceiling is at height.</summary>
            internal void Room(float half, float height)
            {
                Transform root = Keep(new GameObject("Level1Facility_LevelGenerationRoot")).transform;
                NavMesh.AddFloor(Box("Floor", root, new Vector3(0f, -0.25f, 0f), new Vector3(2f * half, 0.5f, 2f * half)).GetComponent<BoxCollider>());
                Box("Ceiling", root, new Vector3(0f, height + 0.1f, 0f), new Vector3(2f * half + 0.4f, 0.2f, 2f * half + 0.4f));
                foreach (float side in new[] { -1f, 1f })
                {
                    Box("Wall_X", root, new Vector3(side * (half + 0.1f), height / 2f, 0f), new Vector3(0.2f, height, 2f * half + 0.4f));
                    Box("Wall_Z", root, new Vector3(0f, height / 2f, side * (half + 0.1f)), new Vector3(2f * half + 0.4f, height, 0.2f));
                }
            }
            /// <summary>A living indoor monster on the floor at the origin, with a 0.8 × 1.4 × 0.8 body.</summary>
            internal EnemyAI Enemy(Action<EnemyAI> change = null)
            {
                GameObject go = Keep(new GameObject("Crawler") { layer = EnemiesLayer });
                go.AddComponent<NavMeshAgent>(); EnemyAI enemy = go.AddComponent<EnemyAI>();
                enemy.enemyType = Keep(ScriptableObject.CreateInstance<EnemyType>());
                Box("Body", go.transform, new Vector3(0f, 0.7f, 0f), new Vector3(0.8f, 1.4f, 0.8f), EnemiesLayer);
                change?.Invoke(enemy); return enemy;
            }
            public void Dispose() { foreach (UnityEngine.Object made in _made) UnityEngine.Object.Destroy(made); }
        }

        [Theory]
        [InlineData("dead")] [InlineData("outside")] [InlineData("outside type")] [InlineData("daytime type")]
        [InlineData("disabled")] [InlineData("inactive")] [InlineData("no type")]
        public void OnlyLivingIndoorMonstersOfIndoorTypesAreEligible(string why)
        {
            MethodInfo eligible = typeof(PhotoRuntimeController).GetMethod("IsEligible", BindingFlags.Static | BindingFlags.NonPublic);
            Action<EnemyAI> change = why switch
            {
                "dead" => e => e.isEnemyDead = true, "outside" => e => e.isOutside = true,
                "outside type" => e => e.enemyType.isOutsideEnemy = true, "daytime type" => e => e.enemyType.isDaytimeEnemy = true,
                "disabled" => e => e.enabled = false, "inactive" => e => e.gameObject.SetActive(false),
                _ => e => e.enemyType = null,
            };
            using Scene scene = new Scene();
            Assert.True((bool)eligible.Invoke(null, new object[] { scene.Enemy() }));
            Assert.False((bool)eligible.Invoke(null, new object[] { scene.Enemy(change) }));
        }

        [Fact]
        public void CameraStandsBackInAnOpenRoomButFindsNoRoomInAWalledCloset()
        {
            using (Scene scene = new Scene())
            {
                scene.Room(5f, 3f);
                Assert.True(CameraPlacement.TryPlan(scene.Enemy(), Aspect, out PhotoCameraPlan plan, out string failure), failure);
                // Bounds extents |(0.4, 0.7, 0.4)| = 0.9 give 0.9 × 1.45 + 1.1 < 2.5, so the ring is 2.5 m: footprints lie 1.9 to 2.55 m out.
                Assert.InRange(new Vector2(plan.CameraNavFloor.x, plan.CameraNavFloor.z).magnitude, 1.89f, 2.56f);
                // Every footprint is accepted at chest height and sees all five samples.
                Assert.Equal((1.45f, 5, 32), (plan.CameraEyeHeight, plan.VisibilitySamples, plan.VerifiedOptions.Count));
            }
            using (Scene scene = new Scene())
            {
                // 3 m square: the three nearer rings stand or snap within 0.24 m of a wall; the far ring (2.55 m at 22.5°) is 0.86 m off the floor.
                scene.Room(1.5f, 2.2f);
                Assert.False(CameraPlacement.TryPlan(scene.Enemy(), Aspect, out PhotoCameraPlan plan, out string failure));
                Assert.Equal("REJECT_NO_VALID_INDOOR_CAMERA: all 64 checked viewpoints failed strict NavMesh/structure/clearance validation", failure);
                string audit = plan.PlacementAudit.ToString();
                Assert.Contains("verified=0 rejected=64", audit);
                Assert.Contains("REJECT_CAMERA_COLLISION=", audit);
                Assert.Contains("REJECT_OUTSIDE_NAVMESH=16", audit);
            }
        }

        [Fact]
        public void ZeroVisibleRetryTakesTheBestOtherVisibleEyeOrGivesUp()
        {
            using Scene scene = new Scene();
            scene.Room(5f, 3f);
            EnemyAI enemy = scene.Enemy();
            Assert.True(CameraPlacement.TryPlan(enemy, Aspect, out PhotoCameraPlan plan, out _));
            PhotoStagedCaptureOutcome Attempt(params Vector3[] rejected)
            {
                var outcome = new PhotoStagedCaptureOutcome();
                IEnumerator steps = HDRPPhotoCapture.TryCaptureStagedSteps(enemy, 294, 180, false, default, 0, 0, default, 0f, 0f, false, 1, false, 0,
                    false, false, false, new PhotoDistanceToneSettings(1f, 10f, 1f, 1f, 0f), new PhotoRadarEdgeSettings(), PhotoIsolationMode.PlacementOnly, outcome, 4f, rejected);
                while (steps.MoveNext()) { }
                return outcome;
            }
            // Without rejected eyes the plan's best is used; after one, the best-scored visible eye at least 0.25 m from it.
            Assert.Equal(plan.Position, Attempt().Result.CameraPosition);
            PhotoStagedCaptureOutcome retry = Attempt(plan.Position);
            Assert.True(retry.Success, retry.Error);
            Vector3 expected = plan.VerifiedOptions.First(o => o.Visible > 0 && Vector3.Distance(o.Eye, plan.Position) >= 0.25f).Eye;
            Assert.Equal(expected, retry.Result.CameraPosition);
            Assert.Contains("i36 STRICT_ALTERNATE_AFTER_EMPTY", retry.PlacementAudit);
            // With every visible verified eye already rejected, nothing is rendered.
            PhotoStagedCaptureOutcome none = Attempt(plan.VerifiedOptions.Where(o => o.Visible > 0).Select(o => o.Eye).ToArray());
            Assert.False(none.Success || none.Result != null);
            Assert.Equal("i36 no untried strictly validated viewpoint after zero-visible silhouette", none.Error);
        }

        [Fact]
        public void EmptyViewIsRetriedOnlyWhenVerifiedEmptyAndWithinTwoRetriesAndTheDeadline()
        {
            // Empty means a finished, failure-free mask with no visible pixels.
            Assert.True(PhotoStagedVisibilityPolicy.IsVerifiedEmpty(0, true, false));
            Assert.False(PhotoStagedVisibilityPolicy.IsVerifiedEmpty(3, true, false) || PhotoStagedVisibilityPolicy.IsVerifiedEmpty(0, false, false) || PhotoStagedVisibilityPolicy.IsVerifiedEmpty(0, true, true));
            // At most two retries, each with more than 0.5 s left of the shared timeout.
            Assert.True(PhotoStagedVisibilityPolicy.MayRetryEmpty(1, 7.4f, 8f));
            Assert.False(PhotoStagedVisibilityPolicy.MayRetryEmpty(2, 1f, 8f) || PhotoStagedVisibilityPolicy.MayRetryEmpty(0, 7.5f, 8f) || PhotoStagedVisibilityPolicy.MayRetryEmpty(-1, 1f, 8f));
        }

        [Fact]
        public void ZeroVisibleProbeIsOfferedOnceOnTheFirstStagedAttemptWhenEnabled()
        {
            FieldInfo used = typeof(PhotoZeroVisibleRetryProbe).GetField("_used", BindingFlags.Static | BindingFlags.NonPublic);
            object saved = used.GetValue(null); used.SetValue(null, false);
            try
            {
                Assert.False(new PhotoZeroVisibleRetryProbe(false).ShouldOffer(true, 0));
                PhotoZeroVisibleRetryProbe probe = new PhotoZeroVisibleRetryProbe(true);
                Assert.False(probe.ShouldOffer(false, 0) || probe.ShouldOffer(true, 1));
                Assert.True(probe.ShouldOffer(true, 0));
                // Once used, no probe in this process offers again, not even a new one.
                probe.MarkUsed();
                Assert.False(probe.ShouldOffer(true, 0) || new PhotoZeroVisibleRetryProbe(true).ShouldOffer(true, 0));
            }
            finally { used.SetValue(null, saved); }
        }

        [Theory]
        [InlineData(false, 40, true, true, true, false, false)] [InlineData(true, 0, true, true, true, false, false)]
        [InlineData(true, 40, false, true, true, false, false)] [InlineData(true, 40, true, false, true, false, false)]
        [InlineData(true, 40, true, true, false, false, false)] [InlineData(true, 40, true, true, true, true, false)]
        [InlineData(true, 40, true, true, true, false, true)]
        public void ZeroVisibleProbeInjectsOnlyOnAnOtherwiseValidView(bool requested, int visible, bool classDone, bool visibleDone, bool physicsDone, bool gpuFailure, bool scanFailure)
        {
            Assert.False(PhotoZeroVisibleRetryProbe.CanInjectOnValidView(requested, visible, classDone, visibleDone, physicsDone, gpuFailure, scanFailure));
            Assert.True(PhotoZeroVisibleRetryProbe.CanInjectOnValidView(true, 40, true, true, true, false, false));
        }

        [Fact]
        public void ProxyPoolFreesTheSlotsOfProxiesDestroyedWhileLeasedButNoOthers()
        {
            PhotoSceneProxyPool.Configure(true, 64);
            try
            {
                // Half the leased proxies go with their parent (scene unload) and are never released.
                for (int i = 0; i < 64; i++) { GameObject proxy = PhotoSceneProxyPool.Acquire(RoomLayer, out _).GameObject; if (i % 2 == 0) UnityEngine.Object.Destroy(proxy); }
                for (int i = 0; i < 32; i++) Assert.NotNull(PhotoSceneProxyPool.Acquire(RoomLayer, out _));
                Assert.Null(PhotoSceneProxyPool.Acquire(RoomLayer, out _));
            }
            finally { PhotoSceneProxyPool.Configure(false, 400); }
        }

        [Fact]
        public void EdgesMarkTheNearSideOfADepthStepAndANormalCreaseButNotFlatAreasOrTheMonster()
        {
            PhotoStructuralEdgeResult Edges(int size, Func<int, int, bool> monster)
            {
                var mesh = new PhotoMeshBuffers(size, size);
                var gpu = new PhotoGeometryDiagnosticResult { ClassPixels = new Color32[size * size], VisibleMaskPixels = new Color32[size * size] };
                for (int i = 0, x = 0, y = 0; i < size * size; i++, x = i % size, y = i / size)
                {
                    mesh.LinearDepth[i] = x < 8 ? 2f : 5f;
                    mesh.WorldNormals[i] = mesh.FaceNormals[i] = y < 8 ? Vector3.up : Vector3.forward;
                    gpu.ClassPixels[i] = monster(x, y) ? White : Green;
                }
                return PhotoStructuralEdges.Compute(mesh, gpu, new PhotoRadarEdgeSettings());
            }
            // Columns 7|8 step from 2 m to 5 m; rows 7|8 turn from floor to wall; the monster covers (7..8, 12..13).
            PhotoStructuralEdgeResult edges = Edges(16, (x, y) => (x == 7 || x == 8) && (y == 12 || y == 13));
            Assert.True(edges.Accepted, edges.Status);
            for (int i = 0, x = 0, y = 0; i < 256; i++, x = i % 16, y = i / 16)
            {
                bool halo = x >= 6 && x <= 9 && y >= 11 && y <= 14;
                Assert.True((!halo && (x == 7 || y == 7) ? 255 : 0) == edges.Combined[i], "pixel " + x + "," + y);
            }
            // 8 × 8 has fewer than 200 environment pixels to trust.
            PhotoStructuralEdgeResult small = Edges(8, (x, y) => false);
            Assert.False(small.Accepted);
            Assert.StartsWith("edge fallback: fewer than 200", small.Status);
        }

        [Fact]
        public void CompositeBlacksOutMonsterAndVoidAndTintsEdgesAndHeightContoursGreen()
        {
            // Row 0: monster class, monster in the visible mask only, void, a full edge. Row 1: floor at heights 0.9 | 1.1 | 1.2, then a wall.
            var mesh = new PhotoMeshBuffers(4, 2);
            float[] heights = { 0f, 0f, 0f, 0f, 0.9f, 1.1f, 1.2f, 1.2f };
            for (int i = 0; i < 8; i++) { mesh.LinearDepth[i] = 3f; mesh.WorldHeight[i] = heights[i]; mesh.WorldNormals[i] = i == 7 ? Vector3.right : Vector3.up; }
            var gpu = new PhotoGeometryDiagnosticResult { ClassPixels = new[] { White, Green, Black, Green, Green, Green, Green, Green },
                VisibleMaskPixels = new[] { Black, White, Black, Black, Black, Black, Black, Black } };
            var edges = new PhotoStructuralEdgeResult { Accepted = true, Combined = new byte[] { 0, 0, 0, 255, 0, 0, 0, 0 } };
            var settings = new PhotoRadarEdgeSettings { Strength = 1f, ContourStrength = 1f, ContourSpacing = 1f };
            Color32 dim = new Color32(0, 100, 0, 255);
            Color32[] basePixels = Enumerable.Repeat(dim, 8).ToArray();
            Color32[] output = PhotoRadarComposite.Compose(basePixels, mesh, gpu, edges, settings, out int contours);
            // Only 0.9 → 1.1 crosses a 1 m band; it is lifted to 0.65 of the way to (20, 235, 77).
            Assert.Equal(new[] { Black, Black, Black, new Color32(20, 235, 77, 255), new Color32(13, 188, 50, 255), dim, dim, dim }, output);
            Assert.Equal(1, contours);
            Assert.All(basePixels, p => Assert.Equal(dim, p));
            edges.Accepted = false;
            Assert.Throws<InvalidOperationException>(() => PhotoRadarComposite.Compose(basePixels, mesh, gpu, edges, settings, out _));
        }

        [Fact]
        public void OcclusionAuditFailsOnAnOccluderNoProxyDrawsAndPassesWhenOneDoes()
        {
            using Scene scene = new Scene();
            EnemyAI enemy = scene.Enemy();
            MeshRenderer pillar = scene.Box("Pillar", null, new Vector3(0f, 1.5f, -1.5f), new Vector3(2f, 3f, 0.2f));
            Bounds body = enemy.GetComponentInChildren<MeshRenderer>().bounds;
            var plan = new PhotoCameraPlan { Position = new Vector3(0f, 1.45f, -3f), LookAt = body.center, TargetBounds = body };
            var inventory = new PhotoSceneGeometryCollector.Inventory();
            // A selected room mesh (its collider off) whose bounds hold the pillar does not stand in for the pillar's own proxy.
            MeshRenderer room = scene.Box("Room", null, new Vector3(0f, 1.5f, 0f), new Vector3(8f, 3f, 8f));
            room.GetComponent<BoxCollider>().enabled = false;
            inventory.Surfaces.Add(room);
            Assert.StartsWith("OCCLUSION unrepresented occluder 'Pillar'", PhotoOcclusionAudit.Check(plan, enemy, inventory));
            Assert.Contains("FAIL OCCLUSION", inventory.OcclusionAudit);
            inventory.Surfaces.Add(pillar);
            Assert.Equal("", PhotoOcclusionAudit.Check(plan, enemy, inventory));
            // Each of the seven rays crosses the pillar once; the monster's own body collider is never counted.
            Assert.Contains("PASS occluderHits=7", inventory.OcclusionAudit);
        }

        [Theory]
        [InlineData(null, "Slab", 4f, 0.2f, 4f, 0f, "Floor")] [InlineData(null, "Slab", 4f, 0.2f, 4f, 3f, "Ceiling")]
        [InlineData(null, "Panel", 0.2f, 3f, 4f, 1.5f, "Wall")] [InlineData(null, "Knob", 0.3f, 0.3f, 0.3f, 1f, "Detail")]
        [InlineData(null, "FloorTrim", 0.3f, 0.3f, 0.3f, 1f, "Floor")] [InlineData(null, "Crate_Prop", 4f, 0.2f, 4f, 0f, "Prop")]
        [InlineData("Door_Frame", "Panel", 0.2f, 3f, 4f, 1.5f, "Door")]
        public void SurfaceKindComesFromDoorAndPropNamesThenShapeAroundTheTargetThenName(string parent, string name, float sx, float sy, float sz, float y, string kind)
        {
            using Scene scene = new Scene();
            Transform root = parent == null ? null : scene.Keep(new GameObject(parent)).transform;
            MeshRenderer surface = scene.Box(name, root, new Vector3(0f, y, 0f), new Vector3(sx, sy, sz));
            Assert.Equal(kind, PhotoSurfaceClassifier.Classify(surface, new Vector3(0f, 1f, 0f)).ToString());
        }

        [Fact]
        public void PixelationAtStrengthOneGivesMonsterPixelsTheirWholeBlocksAverageAndAtZeroChangesNothing()
        {
            static Color32 P(byte v, byte a = 255) => new Color32(v, (byte)(v + 10), (byte)(v + 20), a);
            // 4 × 4 in 2 × 2 blocks. Block (0,0): pixels 0 and 1 are monster in the visible mask, 4 in the class mask, 5 is not.
            // Block (1,0): pixels 2, 3, 6, 7 are all monster. The lower blocks hold no monster.
            Color32[] pixels = Enumerable.Repeat(P(5), 16).ToArray();
            pixels[0] = P(10); pixels[1] = P(40); pixels[4] = P(70, 128); pixels[5] = P(200);
            pixels[2] = P(0); pixels[3] = P(100); pixels[6] = P(0); pixels[7] = P(100);
            Color32[] visible = new Color32[16], classes = new Color32[16];
            foreach (int i in new[] { 0, 1, 2, 3, 6, 7 }) visible[i] = White; classes[4] = White;
            Color32[] before = (Color32[])pixels.Clone();
            Assert.False(PhotoMonsterPixelation.ApplyInPlace(pixels, visible, classes, 4, 4, 2, 0f, CancellationToken.None).Applied);
            Assert.Equal(before, pixels);
            PhotoMonsterPixelation.Result result = PhotoMonsterPixelation.ApplyInPlace(pixels, visible, classes, 4, 4, 2, 1f, CancellationToken.None);
            Color32[] expected = (Color32[])before.Clone();
            // Block (0,0) averages all four pixels, background pixel 5 included, but pixel 5 keeps its colour.
            expected[0] = expected[1] = P(80); expected[4] = P(80, 128);
            expected[2] = expected[3] = expected[6] = expected[7] = P(50);
            Assert.Equal(expected, pixels);
            // Seven monster pixels changed, all but pixel 4 (by 10) by more than 13; only block (0,0) was mixed.
            Assert.Equal((7, 6, 1, true), (result.ChangedPixels, result.StronglyChangedPixels, result.MixedBlocks, result.Applied));
        }
    }
}
