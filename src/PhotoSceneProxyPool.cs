/*
 * Keeps a capped pool of hidden, renderer-only GameObjects for scan proxies. Acquire reuses the
 * most recently released idle proxy, or creates a new one while fewer than the capacity exist.
 * TryRelease resets a proxy and returns it to the idle list. Maintain slowly destroys long-idle
 * surplus proxies. Configure and Clear destroy every proxy the pool owns. All state is static and
 * shared by these calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
[assembly: AssemblyVersion("0.1.12.72")]
[assembly: AssemblyFileVersion("0.1.12.72")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ThreatDetectionComputer.Tests")]
namespace ThreatDetectionComputer.PhotoPrototype
{
    // Pool of hidden scan proxy GameObjects carrying a MeshFilter + MeshRenderer.
    // Released proxies are reset and kept for reuse up to a configurable capacity;
    // idle proxies that have not been used for a while are trimmed a few at a time.
    internal static class PhotoSceneProxyPool
    {
        /// <summary>
        /// Ties one proxy to its components; InstanceId is the proxy's key in Owned, and Available
        /// is true exactly while the lease sits in the Available list.
        /// </summary>
        internal sealed class Lease
        {
            internal GameObject GameObject;
            internal MeshFilter Filter;
            internal MeshRenderer Renderer;
            internal int InstanceId;
            internal bool Available;
            /// <summary>
            /// Realtime seconds at the last successful release, which Maintain compares against a
            /// 180 s idle limit.
            /// </summary>
            internal float LastReleasedAt;
        }

        private static bool _enabled;
        /// <summary>
        /// Used until Configure runs; Configure clamps it to 64..1000.
        /// </summary>
        private static int _maximum = 400;
        private static float _nextMaintenance;
        /// <summary>
        /// Released leases are appended, so the list stays ordered oldest release first: Acquire
        /// pops from the end and Maintain trims from the front.
        /// </summary>
        private static readonly List<Lease> Available = new List<Lease>();
        /// <summary>
        /// Every proxy the pool created and has not dropped, whether leased or idle.
        /// </summary>
        private static readonly Dictionary<int, Lease> Owned = new Dictionary<int, Lease>();

        internal static bool Enabled { get { return _enabled; } }
        internal static int Retained { get { return Owned.Count; } }
        internal static int Idle { get { return Available.Count; } }
        internal static int Capacity { get { return _maximum; } }

        internal static void Configure(bool enabled, int maximum)
        {
            // Destroys proxies made under the previous settings, so the new capacity starts from
            // zero.
            Clear();
            _enabled = enabled;
            // For example, 50 becomes 64, 5000 becomes 1000 and 400 stays 400.
            _maximum = Math.Max(64, Math.Min(1000, maximum));
            // No trimming happens in the first 180 s after configuring.
            _nextMaintenance = Time.realtimeSinceStartup + 180f;
        }

        /// <summary>
        /// Returns null when disabled, at capacity or when creation throws; reused tells the caller
        /// whether an existing proxy came back.
        /// </summary>
        internal static Lease Acquire(int layer, out bool reused)
        {
            reused = false;
            if (!_enabled) return null;
            while (Available.Count > 0)
            {
                int last = Available.Count - 1;
                Lease lease = Available[last];
                Available.RemoveAt(last);
                // A proxy destroyed from outside is dropped from Owned, which frees its slot, and
                // the loop tries the next idle one.
                if (lease.GameObject == null || lease.Filter == null || lease.Renderer == null)
                {
                    if (lease.GameObject != null) UnityEngine.Object.Destroy(lease.GameObject);
                    Owned.Remove(lease.InstanceId);
                    continue;
                }
                lease.Available = false;
                reused = true;
                // Only the layer needs setting, since TryRelease already reset everything else.
                lease.GameObject.layer = layer;
                return lease;
            }
            // Capacity counts every owned proxy, leased or idle. A leased proxy destroyed before its
            // release (with its parent, say) is never released, so its slot is freed here. At the
            // limit, callers get null.
            if (Owned.Count >= _maximum)
            {
                List<int> lost = new List<int>();
                foreach (Lease owned in Owned.Values) if (owned.GameObject == null) lost.Add(owned.InstanceId);
                foreach (int id in lost) Owned.Remove(id);
            }
            if (Owned.Count >= _maximum) return null;

            GameObject raw = null;
            try
            {
                raw = new GameObject("ThreatPhoto_ScanProxy");
                // Hidden from the hierarchy and not saved or unloaded with scenes, so only this
                // pool destroys it.
                raw.hideFlags = HideFlags.HideAndDontSave;
                raw.layer = layer;
                MeshFilter filter = raw.AddComponent<MeshFilter>();
                MeshRenderer renderer = raw.AddComponent<MeshRenderer>();
                // The caller must enable the renderer; shadows and probes stay off.
                renderer.enabled = false;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = LightProbeUsage.Off;
                renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                Lease lease = new Lease
                {
                    GameObject = raw,
                    Filter = filter,
                    Renderer = renderer,
                    InstanceId = raw.GetInstanceID()
                };
                // Added last, so a throw earlier leaves Owned untouched.
                Owned.Add(lease.InstanceId, lease);
                return lease;
            }
            catch
            {
                if (raw != null) UnityEngine.Object.Destroy(raw);
                return null;
            }
        }

        /// <summary>
        /// Returns false only for null or unowned objects; a repeated release or a failed reset
        /// still returns true.
        /// </summary>
        internal static bool TryRelease(GameObject go)
        {
            if (go == null) return false;
            Lease lease;
            if (!Owned.TryGetValue(go.GetInstanceID(), out lease)) return false;
            // Prevents the same lease from entering Available twice.
            if (lease.Available) return true;
            try
            {
                lease.Renderer.enabled = false;
                go.SetActive(false);
                go.transform.SetParent(null, false);
                lease.Filter.sharedMesh = null;
                lease.Renderer.sharedMaterials = Array.Empty<Material>();
                go.layer = 0;
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
                go.transform.localScale = Vector3.one;
                lease.LastReleasedAt = Time.realtimeSinceStartup;
                lease.Available = true;
                Available.Add(lease);
                return true;
            }
            catch (Exception)
            {
                // A proxy that cannot be reset is destroyed instead of reused.
                Owned.Remove(lease.InstanceId);
                try { lease.Renderer.enabled = false; } catch { }
                if (go != null) UnityEngine.Object.Destroy(go);
                return true;
            }
        }

        /// <summary>
        /// Runs at most every 0.25 s once due, and only when the caller allows it. Example: 140
        /// idle proxies all idle over 180 s lose 4 per call, leaving 136.
        /// </summary>
        internal static int Maintain(bool safeToTrim)
        {
            if (!_enabled || !safeToTrim || Time.realtimeSinceStartup < _nextMaintenance) return 0;
            _nextMaintenance = Time.realtimeSinceStartup + 0.25f;
            int destroyed = 0;
            while (Available.Count > 128 && destroyed < 4)
            {
                Lease lease = Available[0];
                // The front lease is the oldest release, so if it is too recent, every later one
                // is too.
                if (Time.realtimeSinceStartup - lease.LastReleasedAt < 180f) break;
                Available.RemoveAt(0);
                Owned.Remove(lease.InstanceId);
                if (lease.GameObject != null) UnityEngine.Object.Destroy(lease.GameObject);
                destroyed++;
            }
            return destroyed;
        }

        internal static int Clear()
        {
            // The count includes entries whose objects were already destroyed.
            int destroyed = Owned.Count;
            foreach (Lease lease in Owned.Values)
            {
                if (lease.GameObject == null) continue;
                if (lease.Renderer != null) lease.Renderer.enabled = false;
                // Destroy takes effect only at the end of the frame, so the proxy is deactivated
                // at once.
                lease.GameObject.SetActive(false);
                UnityEngine.Object.Destroy(lease.GameObject);
            }
            Owned.Clear();
            Available.Clear();
            return destroyed;
        }
    }
}
