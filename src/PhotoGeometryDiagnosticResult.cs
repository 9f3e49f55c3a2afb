/*
 * Carries the results of one geometry diagnostic pass as plain mutable fields: image byte arrays,
 * pixel arrays, pixel and ray counters, completion flags and timings.
 */
using System.IO.Compression;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace ThreatDetectionComputer.PhotoPrototype
{
    internal sealed class PhotoGeometryDiagnosticResult
    {
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        internal string Failure = "";
        internal byte[] ScanClassPng;
        internal Color32[] ClassPixels;
        internal Color32[] VisibleMaskPixels;
        internal byte[] ScanSilhouetteMaskPng;
        internal byte[] MonsterOnlyWhitePng;
        internal byte[] PhysicsDepthPng;
        internal byte[] PhysicsNormalsPng;
        internal byte[] CoverageDifferencePng;
        /// <summary>
        /// Always allocated with six slots.
        /// </summary>
        internal int[] ClassProxyCounts = new int[6];
        internal int ClassVisiblePixels;
        internal int VisibleSilhouettePixels;
        internal int MonsterOnlyWhitePixels;
        internal int PhysicsRayHits;
        internal int PhysicsRayMisses;
        internal int PhysicsRaySaturations;
        internal int PhysicsRayTests;
        internal int PhysicsRaySkipped;
        internal bool SilhouetteAwarePhysics;
        internal int PhysicsOnlyPixels;
        internal int RendererOnlyPixels;
        internal int SuspectedSilhouetteLeaks;
        /// <summary>
        /// Stays 30 unless a caller sets another value.
        /// </summary>
        internal float MaxVisualizedDepth = 30f;
        /// <summary>
        /// These flags start false and become true only when a caller sets them.
        /// </summary>
        internal bool ClassMaskCompleted;
        internal bool VisibleMaskCompleted;
        internal bool PhysicsReferenceCompleted;
        /// <summary>
        /// Timings are whole milliseconds stored as long.
        /// </summary>
        internal long RenderMilliseconds;
        internal long PhysicsMilliseconds;
    }
}
