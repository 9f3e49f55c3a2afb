/*
 * Records every game Update interval whose wall-clock gap or reported unscaled delta reaches a
 * threshold, and writes those records plus a ring of phase markers to two CSV files. Initialize
 * resets all shared static state and must run first. Tick is then called once per frame, Mark and
 * the capture calls stamp phases and capture ids as they happen, and Flush rewrites both files.
 * Each interval record pairs state taken at the previous tick with state at the current one, so a
 * stall can be tied to what was running when it began and what had changed by its end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    internal static class PhotoFrameStallMonitor
    {
        private static ManualLogSource _log;
        private static string _folder; private static bool _enabled;
        private static float _thresholdMs; private static float _flushSeconds; private static int _maxRecords;
        /// <summary>
        /// A frame of -1 and a tick of 0 mean no Tick has been seen yet; Tick uses the zero tick to
        /// skip measuring the first interval.
        /// </summary>
        private static int _lastFrame = -1; private static long _lastTick; private static long _lastMarkerTicks;
        private static string _phase = "boot"; private static string _lastTickPhase = "boot"; private static string _lastMarker = "boot";
        /// <summary>
        /// Counts every threshold crossing, retained or not. The GC baselines only advance when a
        /// record is kept, so each record's GC figures cover the span since the previous recorded
        /// spike.
        /// </summary>
        private static int _spikesObserved; private static int _gc0; private static int _gc1; private static int _gc2;
        private static float _nextFlushAt; private static bool _dirty;
        private static int _captureCounter; private static int _activeCaptureId; private static int _lastCompletedCaptureId;
        /// <summary>
        /// Capture state snapshotted at the end of each Tick, which becomes the interval-start
        /// state for the next record.
        /// </summary>
        private static bool _captureActive; private static bool _activeAtPreviousTick; private static int _captureAtPreviousTick;
        private static long _lastCaptureEndTicks; private static int _lastCaptureEndFrame = -1;
        private static readonly List<string> Spikes = new List<string>(512);
        private static readonly List<string> Markers = new List<string>(2048);
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static int ActiveCaptureId { get { return _activeCaptureId; } }
        internal static int LastCompletedCaptureId { get { return _lastCompletedCaptureId; } }

        internal static void Initialize(ConfigFile config, ManualLogSource log, string folder)
        {
            _log = log; _folder = folder;
            // The bound setting and the investigations profile flag are passed to the release
            // policy, and its answer gates Mark, Tick and Flush.
            _enabled = ThreatComputerReleasePolicy.EnableExperimental(config.Bind("CaptureIsolation", "MonitorAllFrameStalls", true,
                "i21: monitor all game Update intervals; only when Release.EnableLegacyInvestigations is true.").Value, ThreatComputerReleaseProfile.InvestigationsEnabled);
            _thresholdMs = config.Bind("CaptureIsolation", "FrameStallThresholdMs", 100f,
                new ConfigDescription("Log gaps or unscaledDeltaTime at/above this value.", new AcceptableValueRange<float>(50f, 1000f))).Value;
            _flushSeconds = config.Bind("CaptureIsolation", "FrameStallFlushSeconds", 15f,
                new ConfigDescription("Periodically flush diagnostic buffers.", new AcceptableValueRange<float>(5f, 120f))).Value;
            _maxRecords = config.Bind("CaptureIsolation", "MaxFrameStallRecords", 500,
                new ConfigDescription("Maximum stall records per session.", new AcceptableValueRange<int>(50, 2000))).Value;
            // GC counts taken here are the baseline for the first recorded spike's collection
            // deltas.
            _lastFrame = -1; _lastTick = 0; _spikesObserved = 0; _gc0 = GC.CollectionCount(0); _gc1 = GC.CollectionCount(1); _gc2 = GC.CollectionCount(2);
            _nextFlushAt = 0f; _phase = "boot"; _lastTickPhase = "boot"; _lastMarker = "boot"; _lastMarkerTicks = 0;
            _captureCounter = 0; _activeCaptureId = 0; _lastCompletedCaptureId = 0; _captureActive = false;
            _activeAtPreviousTick = false; _captureAtPreviousTick = 0; _lastCaptureEndTicks = 0; _lastCaptureEndFrame = -1;
            Spikes.Clear(); Markers.Clear(); _dirty = true;
            _log.LogInfo("[FrameStall] v0.1.12i25 enabled=" + _enabled + " thresholdMs=" + _thresholdMs + " flushSeconds=" + _flushSeconds + " maxRecords=" + _maxRecords + ". Interval-start and interval-end states tracked separately.");
        }

        internal static void Mark(string phase)
        {
            // The phase goes to the frame investigation before the enabled check, so it is
            // forwarded even when this monitor is off.
            PhotoFrameInvestigation.CaptureStage(phase);
            if (!_enabled) { return; }
            long now = Stopwatch.GetTimestamp(); _phase = phase; _lastMarker = phase; _lastMarkerTicks = now;
            // Markers form a ring of 2048 rows: at the cap the oldest row is dropped before the
            // new one is appended.
            if (Markers.Count >= 2048) { Markers.RemoveAt(0); }
            Markers.Add(now + "," + Time.frameCount + "," + _activeCaptureId + "," + (_captureActive ? "active" : "idle") + "," + phase);
            _dirty = true;
        }

        internal static void CaptureStarted(string mode)
        {
            // Ids count up from 1 after Initialize, so 0 means no active capture; the flag and id
            // are set before Mark so the start marker row carries them.
            _captureActive = true; _activeCaptureId = _captureCounter = _captureCounter + 1;
            Mark("capture-start:" + mode);
            PhotoFrameInvestigation.CaptureStarted(_activeCaptureId);
        }

        internal static void CaptureFinished(string outcome)
        {
            if (_captureActive)
            {
                // The finished marker is written before the id is cleared, so it still shows this
                // capture's id and the active state.
                Mark("capture-finished:" + outcome);
                PhotoFrameInvestigation.CaptureFinished(_activeCaptureId, outcome);
                _lastCompletedCaptureId = _activeCaptureId;
                _lastCaptureEndTicks = Stopwatch.GetTimestamp(); _lastCaptureEndFrame = Time.frameCount;
                _activeCaptureId = 0; _captureActive = false;
            }
            // The idle marker is written even when no capture was active, so repeated finish calls
            // each add a row.
            Mark("idle");
        }

        internal static void ResetForRoundExit() { CaptureFinished("round-exit"); }

        internal static void Tick(int frame, float unscaledDeltaTime, float realtime)
        {
            // A repeated frame number is ignored so one frame never yields two intervals.
            if (!_enabled || frame == _lastFrame) { return; }
            long now = Stopwatch.GetTimestamp();
            // Ticks convert to milliseconds via Frequency: at 10,000,000 ticks per second, a
            // 1,500,000-tick gap gives 150 ms, which meets the default 100 ms threshold.
            double elapsed = (_lastTick != 0) ? (now - _lastTick) * 1000.0 / Stopwatch.Frequency : 0.0;
            double reported = Math.Max(0.0f, unscaledDeltaTime) * 1000.0;
            // Either signal alone marks a spike; a negative unscaled delta counts as zero.
            if (_lastTick != 0 && (elapsed >= _thresholdMs || reported >= _thresholdMs))
            {
                _spikesObserved++;
                if (Spikes.Count < _maxRecords)
                {
                    int gc0 = GC.CollectionCount(0), gc1 = GC.CollectionCount(1), gc2 = GC.CollectionCount(2);
                    // Age runs from the last capture end to the previous tick; it is -1 when no
                    // capture has ended or the end fell inside this gap.
                    double ageAtStart = (_lastCaptureEndTicks > 0 && _lastTick >= _lastCaptureEndTicks) ? (_lastTick - _lastCaptureEndTicks) * 1000.0 / Stopwatch.Frequency : -1.0;
                    // No marker can be later than now, so this is true exactly when at least one
                    // marker was written during the interval.
                    bool markerInside = _lastMarkerTicks > _lastTick && _lastMarkerTicks <= now;
                    var sb = new StringBuilder(320);
                    sb.Append(DateTime.UtcNow.ToString("O", Inv)).Append(',').Append(_lastFrame).Append(',').Append(frame).Append(',')
                      .Append(elapsed.ToString("F2", Inv)).Append(',').Append(reported.ToString("F2", Inv)).Append(',')
                      .Append(_lastTickPhase).Append(',').Append(_phase).Append(',').Append(_activeAtPreviousTick ? "1" : "0").Append(',').Append(_captureActive ? "1" : "0").Append(',')
                      .Append(_captureAtPreviousTick).Append(',').Append(_activeCaptureId).Append(',').Append(_lastCompletedCaptureId).Append(',').Append(_lastCaptureEndFrame).Append(',')
                      .Append(ageAtStart.ToString("F1", Inv)).Append(',').Append(markerInside ? "1" : "0").Append(',')
                      .Append(_lastMarker).Append(',').Append(gc0 - _gc0).Append('/').Append(gc1 - _gc1).Append('/').Append(gc2 - _gc2).Append(',')
                      .Append((GC.GetTotalMemory(false) / 1048576.0).ToString("F2", Inv));
                    Spikes.Add(sb.ToString()); _dirty = true;
                    // Gaps of 500 ms or more are also logged, but only for retained records.
                    if (elapsed >= 500.0 && _log != null) { _log.LogWarning("[FrameStall] gap=" + elapsed.ToString("F1", Inv) + "ms interval=" + _lastFrame + "->" + frame + " activeStart=" + _activeAtPreviousTick + " activeEnd=" + _captureActive + " lastCaptureAgeAtStartMs=" + ageAtStart.ToString("F1", Inv) + " markerDuringGap=" + markerInside + " startPhase=" + _lastTickPhase + " endPhase=" + _phase); }
                    _gc0 = gc0; _gc1 = gc1; _gc2 = gc2;
                }
            }
            // The current tick's state becomes the start state of the next interval.
            _lastTick = now; _lastTickPhase = _phase; _lastFrame = frame;
            _activeAtPreviousTick = _captureActive; _captureAtPreviousTick = _activeCaptureId;
            // The flush time starts at 0, so the first enabled Tick flushes at once, then once per
            // configured number of seconds.
            if (realtime >= _nextFlushAt) { _nextFlushAt = realtime + _flushSeconds; Flush("periodic"); }
        }

        internal static void Flush(string reason)
        {
            // Does nothing when disabled, when nothing changed since the last successful write, or
            // when no folder is set.
            if (!_enabled || !_dirty || string.IsNullOrEmpty(_folder)) { return; }
            try
            {
                Directory.CreateDirectory(_folder);
                var sb = new StringBuilder(Spikes.Count * 192 + 2048);
                sb.AppendLine("Threat Detection Computer v0.1.12i25 session-wide frame intervals");
                sb.AppendLine("Recorded UTC: " + DateTime.UtcNow.ToString("O", Inv));
                sb.AppendLine("Reason: " + reason + " thresholdMs=" + _thresholdMs + " observed=" + _spikesObserved + " retained=" + Spikes.Count);
                sb.AppendLine("IMPORTANT: interval gapMs is Stopwatch time between game-owned Update ticks; it is NOT the cost of the current Tick or last stage. reportedUnscaledMs may lag. Age is measured at gap START, not at sample time. Marker timestamps give event ordering. GC counts do NOT measure native/GC pauses.");
                // Column order must match the Append order in Tick.
                sb.AppendLine("utc,fromFrame,toFrame,gapMs,reportedUnscaledMs,phaseAtPreviousTick,phaseAtCurrentTick,captureActiveAtStart,captureActiveAtEnd,captureIdAtStart,captureIdAtEnd,lastCompletedCaptureId,lastCaptureEndFrame,msSinceCaptureEndAtGapStart,markerOccurredInInterval,lastMarker,gcCollectionsSincePreviousRecordedSpike,managedHeapMiB");
                foreach (string s in Spikes) { sb.AppendLine(s); }
                // Both files are rewritten whole from the retained buffers on every flush.
                File.WriteAllText(Path.Combine(_folder, "frame_stalls_i25.csv"), sb.ToString());
                var mb = new StringBuilder(Markers.Count * 76 + 256);
                mb.AppendLine("StopwatchTicks,UnityFrame,CaptureId,CaptureState,Marker");
                foreach (string m in Markers) { mb.AppendLine(m); }
                // The dirty flag clears only after both writes succeed, so a failed flush is
                // retried on the next call.
                File.WriteAllText(Path.Combine(_folder, "frame_markers_i25.csv"), mb.ToString()); _dirty = false;
            }
            catch (Exception ex) { if (_log != null) { _log.LogWarning("[FrameStall] Could not write session report: " + ex.GetType().Name); } }
        }
    }
}
