/*
 * Times one photo capture at a time and reports it when the capture closes. BeginCapture opens a
 * Capture record. Measure scopes, RecordMilliseconds, Event, ObserveFrame and the Note methods add
 * to the open record from any thread. FinishCapture, OnRoundLeft or the next BeginCapture close it
 * through FinishLocked, which logs one summary line and, when WriteDiagnosticFiles is true,
 * appends a CSV row and writes a timeline file. Initialize must run first; until it does, _enabled
 * is false and every call returns at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ThreatDetectionComputer.PhotoPrototype
{
    /// <summary>
    /// Per-capture stage timings, events and frame metrics. Collection needs both the legacy
    /// [PerformanceProfiling] Enabled setting and Release.EnableCaptureProfiling; files need
    /// WriteDiagnosticFiles, Release.ExportCaptureFiles and a diagnostic folder. Every call is
    /// safe with no capture open, and from worker threads.
    /// </summary>
    internal static class PhotoCaptureProfiler
    {
        /// <summary>
        /// Formats numbers for logs and CSV with '.' decimals whatever the player's locale is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// The one lock around _current and _captureCounter; it is what lets worker threads record
        /// into the open capture.
        /// </summary>
        private static readonly object Gate = new object();
        private static ManualLogSource _log;
        private static string _folder;
        private static bool _enabled;
        /// <summary>
        /// Reset to 0 by Initialize, so capture ids restart at 1 after each call.
        /// </summary>
        private static int _captureCounter;
        /// <summary>
        /// The single open capture, or null; at most one is tracked at a time.
        /// </summary>
        private static Capture _current;

        /// <summary>True when photo PNGs and audits may be written into the diagnostic folder.</summary>
        internal static bool WriteDiagnosticFiles { get; private set; }

        /// <summary>
        /// One capture's accumulated data; it is changed only while Gate is held.
        /// </summary>
        private sealed class Capture
        {
            internal int Id;
            internal string Target, Trigger, Settings;
            /// <summary>
            /// A Stopwatch timestamp, not DateTime ticks; Milliseconds converts differences of
            /// these.
            /// </summary>
            internal long StartedTicks;
            internal int Frames;
            /// <summary>
            /// Largest frame time seen, in milliseconds; it starts at 0.
            /// </summary>
            internal float WorstFrameMs;
            internal readonly List<string> Events = new List<string>();
            internal readonly Dictionary<string, double> Stages = new Dictionary<string, double>();
            /// <summary>
            /// Stage names in first-seen order, so the summary lists stages in the order they first
            /// ran rather than relying on dictionary order.
            /// </summary>
            internal readonly List<string> StageOrder = new List<string>();
        }

        /// <summary>Disposing the scope records the elapsed time under its stage name.</summary>
        internal readonly struct Scope : IDisposable
        {
            /// <summary>
            /// Null in the default Scope that Measure returns while profiling is off, which makes
            /// Dispose do nothing.
            /// </summary>
            private readonly string _stage;
            private readonly long _started;
            internal Scope(string stage) { _stage = stage; _started = Stopwatch.GetTimestamp(); }
            /// <summary>
            /// A scope that lasts 12.5 ms adds 12.5 to its stage; if no capture is open when it
            /// ends, RecordMilliseconds drops the time.
            /// </summary>
            public void Dispose() { if (_stage != null) RecordMilliseconds(_stage, Milliseconds(Stopwatch.GetTimestamp() - _started)); }
        }

        /// <summary>
        /// Both settings default to true, but EnableExperimental decides the final flags together
        /// with the release profile. Calling Initialize again drops any open capture without
        /// logging it.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource log, string folder)
        {
            _log = log; _folder = folder;
            bool legacyEnabled = config.Bind("PerformanceProfiling", "Enabled", true,
                "Collect per-capture stage timings and frame metrics; only when Release.EnableCaptureProfiling is true.").Value;
            bool legacyFiles = config.Bind("PerformanceProfiling", "WriteDiagnosticFiles", true,
                "Write shot PNGs, placement audits and capture profiles into BepInEx/config/ThreatComputerPhotoTest; only when Release.ExportCaptureFiles is true.").Value;
            _enabled = ThreatComputerReleasePolicy.EnableExperimental(legacyEnabled, ThreatComputerReleaseProfile.ProfilingEnabled);
            // False whenever folder is null or empty, whatever the settings say.
            WriteDiagnosticFiles = !string.IsNullOrEmpty(folder) && ThreatComputerReleasePolicy.EnableExperimental(legacyFiles, ThreatComputerReleaseProfile.ExportFilesEnabled);
            lock (Gate) { _current = null; _captureCounter = 0; }
            log.LogInfo("[CaptureProfiler] enabled=" + _enabled + " writeDiagnosticFiles=" + WriteDiagnosticFiles + ".");
        }

        /// <summary>
        /// Use it in a using block. While profiling is off, no timestamp is read and no lock is
        /// taken.
        /// </summary>
        internal static Scope Measure(string stage) { return _enabled ? new Scope(stage) : default; }

        /// <summary>
        /// Each line is prefixed with the UTC time of day, for example "14:03:07.512 spawn ...". It
        /// is dropped when no capture is open.
        /// </summary>
        internal static void Event(string text)
        {
            if (!_enabled) return;
            lock (Gate) { if (_current != null) _current.Events.Add(Stamp() + " " + text); }
        }

        internal static void BeginCapture(string target, string trigger, string settings)
        {
            if (!_enabled) return;
            lock (Gate)
            {
                // A capture still open here was never finished; it is closed as abandoned.
                if (_current != null) FinishLocked("abandoned-by-new-capture", false);
                // Ids count from 1 after Initialize: the first capture is 1 and the next is 2.
                _current = new Capture { Id = ++_captureCounter, Target = target, Trigger = trigger, Settings = settings, StartedTicks = Stopwatch.GetTimestamp() };
                _current.Events.Add(Stamp() + " begin target=" + target + " trigger=" + trigger);
            }
        }

        /// <summary>
        /// Does nothing when no capture is open, so a second finish for the same capture has no
        /// effect.
        /// </summary>
        internal static void FinishCapture(string outcome, bool presented)
        {
            if (!_enabled) return;
            lock (Gate) { if (_current != null) FinishLocked(outcome, presented); }
        }

        internal static void RecordMilliseconds(string stage, double milliseconds)
        {
            if (!_enabled) return;
            lock (Gate)
            {
                if (_current == null) return;
                // Repeated stages (for example per view attempt) accumulate.
                if (!_current.Stages.ContainsKey(stage)) _current.StageOrder.Add(stage);
                // TryGetValue leaves total at 0 for a new stage, so "render" given 3.0 and then
                // 4.5 sums to 7.5.
                _current.Stages.TryGetValue(stage, out double total);
                _current.Stages[stage] = total + milliseconds;
            }
        }

        /// <summary>
        /// Counts the frames that pass while a capture is open and keeps the slowest one; a delta
        /// of 0.025 s becomes 25 ms.
        /// </summary>
        internal static void ObserveFrame(int frame, float unscaledDeltaTime, float realtime)
        {
            if (!_enabled) return;
            lock (Gate)
            {
                if (_current == null) return;
                _current.Frames++;
                _current.WorstFrameMs = Math.Max(_current.WorstFrameMs, unscaledDeltaTime * 1000f);
            }
        }

        internal static void OnRoundLeft()
        {
            if (!_enabled) return;
            lock (Gate) { if (_current != null) FinishLocked("round-left", false); }
        }

        /// <summary>
        /// Event checks _enabled too; the check here only avoids building the string.
        /// </summary>
        internal static void NoteSpawn(string enemy, string source) { if (_enabled) Event("spawn enemy=" + enemy + " source=" + source); }

        internal static void NoteProxyLifecycle(int created, int reused, int unpooled, int released, int destroyed, int retained, int idle)
        {
            // The text is only built while profiling is on.
            if (_enabled) Event("proxies created=" + created + " reused=" + reused + " unpooled=" + unpooled + " released=" + released
                + " destroyed=" + destroyed + " retained=" + retained + " idle=" + idle);
        }

        /// <summary>
        /// Queue time is started minus scheduled and run time is finished minus started, both in
        /// Stopwatch ticks. With a frequency of 10,000,000, 25,000 ticks prints as 2.500.
        /// </summary>
        internal static void RecordWorkerTimeline(long scheduledTicks, long startedTicks, long finishedTicks, int threadId, long allocatedBytes)
        {
            if (_enabled) Event("worker thread=" + threadId + " queuedMs=" + Milliseconds(startedTicks - scheduledTicks).ToString("F3", Inv)
                + " runMs=" + Milliseconds(finishedTicks - startedTicks).ToString("F3", Inv) + " allocatedBytes=" + allocatedBytes);
        }

        internal static void NoteInteraction(string kind, double milliseconds)
        {
            // Goes straight to the log rather than into a capture, so it is logged even when no
            // capture is open.
            if (_enabled) _log?.LogInfo("[CaptureProfiler] interaction " + kind + " handledMs=" + milliseconds.ToString("F3", Inv));
        }

        /// <summary>Bytes allocated so far by the calling thread, or -1 when the runtime cannot tell.</summary>
        internal static long ThreadAllocated()
        {
            // Returns -1 when the runtime throws for this call.
            try { return GC.GetAllocatedBytesForCurrentThread(); }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// Callers must hold Gate and have checked that _current is not null. _current is cleared
        /// first, so the capture counts as closed even if writing the files fails.
        /// </summary>
        private static void FinishLocked(string outcome, bool presented)
        {
            Capture c = _current;
            _current = null;
            // Covers the whole span since BeginCapture, including every frame in between.
            double total = Milliseconds(Stopwatch.GetTimestamp() - c.StartedTicks);
            StringBuilder stages = new StringBuilder();
            // Builds "a=1.20 b=4.50 " and trims the trailing space below.
            foreach (string stage in c.StageOrder) stages.Append(stage).Append('=').Append(c.Stages[stage].ToString("F2", Inv)).Append(' ');
            _log?.LogInfo("[CaptureProfiler] capture " + c.Id + " " + outcome + " presented=" + presented + " totalMs=" + total.ToString("F1", Inv)
                + " frames=" + c.Frames + " worstFrameMs=" + c.WorstFrameMs.ToString("F1", Inv) + " stages: " + stages.ToString().TrimEnd());
            // The summary line above is always logged; only the files depend on this flag.
            if (!WriteDiagnosticFiles) return;
            try
            {
                string csv = Path.Combine(_folder, "capture_profile.csv");
                // The header is written only when the file does not exist yet.
                if (!File.Exists(csv)) File.WriteAllText(csv, "utc,capture,target,trigger,outcome,presented,totalMs,frames,worstFrameMs,stages,settings\n");
                // The text fields go through Csv, so commas, and the spaces between stages, stay
                // inside one quoted field.
                File.AppendAllText(csv, string.Join(",", DateTime.UtcNow.ToString("O"), c.Id.ToString(Inv), Csv(c.Target), Csv(c.Trigger), Csv(outcome),
                    presented ? "true" : "false", total.ToString("F2", Inv), c.Frames.ToString(Inv), c.WorstFrameMs.ToString("F2", Inv),
                    Csv(stages.ToString().TrimEnd()), Csv(c.Settings)) + "\n");
                // The id is padded to four digits, so capture 7 writes capture_0007_timeline.txt.
                // The events are written one per line.
                File.WriteAllText(Path.Combine(_folder, "capture_" + c.Id.ToString("0000", Inv) + "_timeline.txt"), string.Join("\n", c.Events) + "\n");
            }
            catch (Exception e) { _log?.LogWarning("[CaptureProfiler] Could not write capture profile: " + e.GetType().Name); }
        }

        private static string Stamp() { return DateTime.UtcNow.ToString("HH:mm:ss.fff", Inv); }
        /// <summary>
        /// For example, 50,000 ticks at a frequency of 10,000,000 gives 5.0 ms.
        /// </summary>
        private static double Milliseconds(long ticks) { return ticks * 1000.0 / Stopwatch.Frequency; }
        /// <summary>
        /// Wraps the value in quotes and doubles any inner quote, so a"b becomes "a""b". Null
        /// becomes a pair of empty quotes.
        /// </summary>
        private static string Csv(string value) { return "\"" + (value ?? "").Replace("\"", "\"\"") + "\""; }
    }
}
