/*
 * Records timestamped frame, render, update and capture events from the main thread into
 * fixed-size ring buffers, and flags frames whose wall-clock gap counts as a stall. Initialize
 * must run first, on the main thread, and OnFrameTick once per frame; each detected stall opens a
 * window spanning buffered history before the gap and a period after it. When the current tick
 * passes a window's end, or on round exit or quit, QueueReport copies the matching events,
 * profiler counter samples and microphone events on the main thread. A background task then writes
 * them as a text report. Separate CSV anchor rows pair UTC, Stopwatch and native QPC readings for
 * correlation with external traces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Profiling;
using Unity.Profiling.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;

namespace ThreatDetectionComputer.PhotoPrototype
{
    /// <summary>
    /// Detailed frame/capture diagnostics for tracking full-process pauses. It deliberately uses
    /// existing game-owned lifecycle methods instead of a Unity MonoBehaviour.
    /// </summary>
    internal static class PhotoFrameInvestigation
    {
        /// <summary>
        /// Every number and date in reports and anchors is formatted with the invariant culture, so
        /// output does not vary with the player's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Matched by exact ordinal name against the recorders this player exposes. The order is
        /// the priority order, because probing stops once eight recorders are active; names the
        /// player lacks are skipped without error.
        /// </summary>
        private static readonly string[] DesiredCounterNames =
        {
            "Main Thread",
            "Render Thread",
            "Gfx.WaitForRenderThread",
            "Gfx.WaitForPresentOnGfxThread",
            "GfxDeviceD3D11.WaitForLastPresent",
            "GC Used Memory",
            "GC Reserved Memory",
            "System Used Memory",
            "Total Used Memory",
            "Draw Calls Count",
            "SetPass Calls Count",
            "Batches Count",
            "Triangles Count"
        };

        /// <summary>
        /// The log stays null until Initialize, so every use goes through the null-conditional
        /// operator.
        /// </summary>
        private static ManualLogSource _log;
        private static string _folder;
        private static bool _enabled;
        private static bool _lifecycle;
        private static bool _counterEnabled;
        private static bool _camera;
        private static bool _memory;
        private static bool _traceSync;

        /// <summary>
        /// Event ring. Initialize sizes it to _capacity when enabled and to zero otherwise, and
        /// Append returns immediately on a zero-length ring.
        /// </summary>
        private static EventRecord[] _events = Array.Empty<EventRecord>();
        /// <summary>
        /// Counter ring. Initialize replaces it with 2048 slots when enabled or zero when disabled;
        /// only the main thread writes it.
        /// </summary>
        private static CounterSample[] _counterSamples = new CounterSample[2048];
        private static int _capacity;
        /// <summary>
        /// _head is the next slot to overwrite and _count is the number of valid slots, capped at
        /// the ring length. The oldest record sits at (_head - _count) modulo the length.
        /// </summary>
        private static int _head;
        private static int _count;
        private static int _counterHead;
        private static int _counterCount;

        /// <summary>
        /// Stall windows still waiting for their post-stall period to end. Only the main thread
        /// adds or removes entries.
        /// </summary>
        private static readonly List<StallWindow> Windows = new List<StallWindow>(16);
        private static CounterInfo[] _counters = Array.Empty<CounterInfo>();
        /// <summary>
        /// Starts at -1 so the first real frame number is never mistaken for a repeated call.
        /// </summary>
        private static int _lastFrame = -1;
        /// <summary>
        /// Managed thread ID captured in Initialize. Record drops any event raised on another
        /// thread.
        /// </summary>
        private static int _mainThread;
        private static int _nativeThread;
        private static int _processId;
        private static int _reports;
        private static int _reportLimit;
        /// <summary>
        /// Incremented with Interlocked because render callbacks may arrive on other threads; each
        /// stall window stores a copy.
        /// </summary>
        private static int _offThreadEvents;
        private static int _writeFailures;
        /// <summary>
        /// Counts report tasks started but not yet finished: raised before Task.Run and lowered in
        /// WriteReport's finally block, or at once if the task cannot be started.
        /// </summary>
        private static int _pendingWrites;
        /// <summary>
        /// Zero means no frame has been seen yet, so the first OnFrameTick after Initialize never
        /// measures a gap.
        /// </summary>
        private static long _previousFrameTick;
        private static long _lastAnchorTick;
        private static float _thresholdMs;
        private static float _preSeconds;
        private static float _postSeconds;
        private static int _counterSampleEvery;
        private static int _availableProfilerHandles;
        private static bool _profilerInitialized;
        private static string _profilerStatus = "not initialized";
        private static bool _renderCallbacksSubscribed;
        /// <summary>
        /// Written by background writer tasks and read then cleared by OnFrameTick on the main
        /// thread. It holds only an exception type name.
        /// </summary>
        private static volatile string _lastWriterError;
        private static string _anchorPath;
        /// <summary>
        /// Serializes the header-exists check and the append across concurrent anchor tasks, so the
        /// header is written once.
        /// </summary>
        private static readonly object AnchorFileLock = new object();

        /// <summary>
        /// Windows-only P/Invoke. NativeThreadId checks the platform before calling it and returns
        /// 0 elsewhere.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern uint WindowsCurrentThreadId();

        [DllImport("kernel32.dll", EntryPoint = "QueryPerformanceCounter")]
        private static extern bool WindowsPerformanceCounter(out long count);

        internal static bool Enabled => _enabled;

        /// <summary>
        /// Must be called on the main thread, because it records that thread as the only one
        /// allowed to append events. Every ring, counter and window is reset, so calling it again
        /// discards earlier history and restarts stall IDs at 1.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource log, string folder)
        {
            _log = log;
            _folder = folder;
            // Everything else is gated by this result, which combines the config value with the
            // release profile flag through the release policy.
            _enabled = ThreatComputerReleasePolicy.EnableExperimental(config.Bind("FrameInvestigation", "Enabled", true,
                "i32 diagnostic recorder; requires Release.EnableLegacyInvestigations to install hooks.").Value,
                ThreatComputerReleaseProfile.InvestigationsEnabled);
            // Lifecycle tracing also requires _enabled; the other flags are not combined here, but
            // Record and OnFrameTick return early when disabled.
            _lifecycle = config.Bind("FrameInvestigation", "FrameLifecycleTracing", true,
                "Record game-owned Update/LateUpdate and render-pipeline callback timestamps.").Value && _enabled;
            _counterEnabled = config.Bind("FrameInvestigation", "UnityProfilerCounters", true,
                "Collect up to 8 markers/counters actually supported by this release player.").Value;
            _camera = config.Bind("FrameInvestigation", "CameraLifecycleTracing", true,
                "Record existing capture-stage and HDRP camera/resource lifecycle boundaries.").Value;
            _memory = config.Bind("FrameInvestigation", "MemoryTracking", true,
                "Take GC and managed/process memory snapshots only on detected frame stalls.").Value;
            _traceSync = config.Bind("FrameInvestigation", "WindowsTraceMarkers", true,
                "Save UTC/Stopwatch/QPC anchors for correlation with separately recorded WPR traces.").Value;
            _thresholdMs = config.Bind("FrameInvestigation", "StallThresholdMs", 250f,
                new ConfigDescription("Frame gap that triggers an i32 diagnostic window (ms).", new AcceptableValueRange<float>(100, 5000))).Value;
            _preSeconds = config.Bind("FrameInvestigation", "PreStallSeconds", 3f,
                new ConfigDescription("Seconds of buffered history to include before a stall.", new AcceptableValueRange<float>(1, 10))).Value;
            _postSeconds = config.Bind("FrameInvestigation", "PostStallSeconds", 4f,
                new ConfigDescription("Seconds of following frame/camera activity to include.", new AcceptableValueRange<float>(1, 15))).Value;
            // The config entry limits this to 4096 to 65536 slots. The ring is allocated once here
            // and never grows.
            _capacity = config.Bind("FrameInvestigation", "MaxBufferedEvents", 16384,
                new ConfigDescription("Fixed-size event ring; oldest events are overwritten, never grown.", new AcceptableValueRange<int>(4096, 65536))).Value;
            _reportLimit = config.Bind("FrameInvestigation", "MaxStallReports", 48,
                new ConfigDescription("Bound maximum retained i32 per-stall reports.", new AcceptableValueRange<int>(1, 250))).Value;
            _counterSampleEvery = config.Bind("FrameInvestigation", "CounterSampleEveryNFrames", 6,
                new ConfigDescription("Low-overhead frequency for supported Unity ProfilerRecorder values.", new AcceptableValueRange<int>(1, 60))).Value;
            // When disabled, both rings are zero-length, so nothing is allocated for a feature
            // that will not run.
            _events = new EventRecord[_enabled ? _capacity : 0];
            _counterSamples = new CounterSample[_enabled ? 2048 : 0];
            _counterCount = 0; _counterHead = 0; _count = 0; _head = 0;
            _lastFrame = -1; _previousFrameTick = _lastAnchorTick = 0;
            _pendingWrites = 0; _writeFailures = 0; _offThreadEvents = 0; _reports = 0;
            _profilerInitialized = false;
            _profilerStatus = "not yet probed";
            _mainThread = Thread.CurrentThread.ManagedThreadId;
            _processId = _enabled ? Process.GetCurrentProcess().Id : 0;
            // The file name is stamped with the UTC time of initialization to the second. It is
            // left null when disabled or when no folder is given.
            _anchorPath = !_enabled || string.IsNullOrEmpty(folder)
                ? null
                : Path.Combine(folder, "frame_investigation_i32_trace_sync_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", Inv) + ".csv");
            _nativeThread = _enabled ? NativeThreadId() : 0;
            Windows.Clear();

            // Returning here leaves render callbacks, the quit handler and anchors uninstalled, so
            // a disabled recorder adds no hooks.
            if (!_enabled) { log.LogInfo("[FrameInvestigation] i32 disabled; i29 behavior unchanged."); return; }
            if (_lifecycle) SubscribeRenderCallbacks();
            // Failure to subscribe to the quit event is ignored. Open windows are then flushed
            // only by RoundExit.
            try { Application.quitting += OnApplicationQuitting; } catch { }
            if (!_counterEnabled) _profilerStatus = "disabled by configuration";
            // The first anchor gives trace correlation a reference point from startup, before any
            // periodic anchors are written.
            WriteAnchor("initialize", Stopwatch.GetTimestamp());
            log.LogInfo("[FrameInvestigation] i32 armed: threshold=" + _thresholdMs.ToString("F0", Inv) +
                        "ms pre=" + _preSeconds.ToString("F1", Inv) + "s post=" + _postSeconds.ToString("F1", Inv) +
                        "s events=" + _capacity + " counters=" + _counterEnabled +
                        " PID=" + _processId + " OS-main-TID=" + _nativeThread +
                        ". No Unity GameObject created; report writes run off main thread.");
        }

        /// <summary>
        /// The flag makes repeated calls harmless. It is set only after all five subscriptions
        /// succeed.
        /// </summary>
        private static void SubscribeRenderCallbacks()
        {
            if (_renderCallbacksSubscribed) return;
            try
            {
                RenderPipelineManager.beginContextRendering += BeginContext;
                RenderPipelineManager.endContextRendering += EndContext;
                RenderPipelineManager.beginCameraRendering += BeginCamera;
                RenderPipelineManager.endCameraRendering += EndCamera;
                Application.onBeforeRender += BeforeRender;
                _renderCallbacksSubscribed = true;
            }
            catch (Exception ex) { _log?.LogWarning("[FrameInvestigation] Render callback subscription unavailable: " + ex.GetType().Name); }
        }

        /// <summary>
        /// For context events, Value holds the camera count, or -1 for a null list. Camera handlers
        /// below store the camera's instance ID instead.
        /// </summary>
        private static void BeginContext(ScriptableRenderContext context, List<Camera> cameras) =>
            Record(EventKind.ContextBegin, cameras == null ? -1 : cameras.Count);
        private static void EndContext(ScriptableRenderContext context, List<Camera> cameras) =>
            Record(EventKind.ContextEnd, cameras == null ? -1 : cameras.Count);
        private static void BeginCamera(ScriptableRenderContext context, Camera camera) =>
            Record(EventKind.CameraBegin, camera == null ? -1 : camera.GetInstanceID());
        private static void EndCamera(ScriptableRenderContext context, Camera camera) =>
            Record(EventKind.CameraEnd, camera == null ? -1 : camera.GetInstanceID());
        private static void BeforeRender() => Record(EventKind.BeforeRender);

        /// <summary>
        /// Update and LateUpdate hooks record only with lifecycle tracing on. Capture start and end
        /// always record, and capture stages only with camera tracing on.
        /// </summary>
        internal static void GameUpdateEnter(string owner) { if (_lifecycle) Record(EventKind.GameUpdateEnter, 0, owner); }
        internal static void GameUpdatePostfixEnter(string owner) { if (_lifecycle) Record(EventKind.GameUpdatePostfixEnter, 0, owner); }
        internal static void GameUpdatePostfixExit(string owner) { if (_lifecycle) Record(EventKind.GameUpdatePostfixExit, 0, owner); }
        internal static void GameLateUpdateEnter(string owner) { if (_lifecycle) Record(EventKind.GameLateUpdateEnter, 0, owner); }
        internal static void GameLateUpdateExit(string owner) { if (_lifecycle) Record(EventKind.GameLateUpdateExit, 0, owner); }
        internal static void CaptureStarted(int id) => Record(EventKind.CaptureStart, id);
        internal static void CaptureFinished(int id, string outcome) => Record(EventKind.CaptureEnd, id, outcome);
        internal static void CaptureStage(string stage) { if (_camera) Record(EventKind.CaptureStage, 0, stage); }

        /// <summary>
        /// Only main-thread events reach the ring, because the ring has no locking. Others are just
        /// counted. Each record is stamped with the Stopwatch tick, Unity frame number and active
        /// capture ID.
        /// </summary>
        private static void Record(EventKind kind, long value = 0, string detail = null)
        {
            if (!_enabled) return;
            int thread = Thread.CurrentThread.ManagedThreadId;
            if (thread != _mainThread) { Interlocked.Increment(ref _offThreadEvents); return; }
            Append(new EventRecord
            {
                Timestamp = Stopwatch.GetTimestamp(),
                Frame = Time.frameCount,
                CaptureId = PhotoFrameStallMonitor.ActiveCaptureId,
                ManagedThread = thread,
                Kind = kind,
                Value = value,
                Detail = detail
            });
        }

        /// <summary>
        /// Overwrites the oldest entry once full. Example with a 4-slot ring: after five appends,
        /// _head is 1 and _count is 4, so the oldest surviving record is at index 1.
        /// </summary>
        private static void Append(EventRecord record)
        {
            if (_events.Length == 0) return;
            _events[_head] = record;
            _head = (_head + 1) % _events.Length;
            if (_count < _events.Length) _count++;
        }

        /// <summary>
        /// Runs once per frame on the main thread; a repeated call for the same frame is ignored.
        /// In order, it detects a stall, samples counters, writes a periodic anchor, surfaces
        /// writer errors and flushes windows whose post period has ended.
        /// </summary>
        internal static void OnFrameTick(int frame, float unscaledMs)
        {
            if (!_enabled || _lastFrame == frame) return;
            long tick = Stopwatch.GetTimestamp();
            bool newStall = false;
            Record(EventKind.FrameTick);
            if (_previousFrameTick != 0)
            {
                // The measured gap is the Stopwatch time since the previous tick, converted to
                // milliseconds; this can differ from the engine's unscaledMs.
                double gap = Milliseconds(tick - _previousFrameTick);
                // Once _reportLimit windows have been opened, no further stalls open windows until
                // Initialize runs again, though the frame tick is still recorded.
                if (PhotoFrameInvestigationWindowMath.IsStall(gap, unscaledMs, _thresholdMs) && _reports < _reportLimit)
                {
                    newStall = true;
                    // The window runs from buffered history before the previous tick to a post
                    // period after this tick. GapStart and GapEnd bound the measured gap itself;
                    // all four are Stopwatch ticks.
                    StallWindow win = new StallWindow
                    {
                        Id = ++_reports,
                        PreviousFrame = _lastFrame,
                        CurrentFrame = frame,
                        Start = PhotoFrameInvestigationWindowMath.FirstTick(_previousFrameTick, _preSeconds, Stopwatch.Frequency),
                        GapStart = _previousFrameTick,
                        GapEnd = tick,
                        Stop = PhotoFrameInvestigationWindowMath.LastTick(tick, _postSeconds, Stopwatch.Frequency),
                        GapMs = gap,
                        UnscaledMs = unscaledMs,
                        ActiveCapture = PhotoFrameStallMonitor.ActiveCaptureId,
                        LastCompletedCapture = PhotoFrameStallMonitor.LastCompletedCaptureId,
                        OffThreadEventCount = _offThreadEvents,
                        UtcTicks = DateTime.UtcNow.Ticks,
                        NativeQpc = NativeQueryPerformanceCounter()
                    };
                    // Memory data is read only on stall frames. With MemoryTracking off, these
                    // fields stay zero in the report.
                    if (_memory)
                    {
                        // GetTotalMemory(false) does not force a collection. Dividing by 1048576
                        // (1024 × 1024) gives MiB, so 52428800 bytes becomes 50.00.
                        win.ManagedHeapMiB = GC.GetTotalMemory(false) / 1048576.0;
                        win.Gc0 = GC.CollectionCount(0);
                        win.Gc1 = GC.CollectionCount(1);
                        win.Gc2 = GC.CollectionCount(2);
                        // -1 marks a process CPU time that could not be read.
                        try { win.ProcessCpuMs = Process.GetCurrentProcess().TotalProcessorTime.TotalMilliseconds; } catch { win.ProcessCpuMs = -1; }
                    }
                    Windows.Add(win);
                    // Recorded after the gap has ended, so in the report this event shows as
                    // AFTER.
                    Record(EventKind.StallDetected, win.Id);
                    _log?.LogWarning("[FrameInvestigation] i32 stall #" + win.Id + " gap=" + gap.ToString("F1", Inv) +
                                     "ms frame=" + _lastFrame + "->" + frame +
                                     " activeCapture=" + win.ActiveCapture + " lastCompleted=" + win.LastCompletedCapture +
                                     " report follows after post-window; native cause requires WPR/ETW trace.");
                }
            }
            // Updated after detection, so the next gap is measured from this frame rather than
            // from the previous one.
            _previousFrameTick = tick;
            _lastFrame = frame;
            if (_counterEnabled)
            {
                // Probing happens once, lazily, on the first frame with counters enabled; Probe
                // sets the flag first, so a failed probe is not retried.
                if (!_profilerInitialized) ProbeProfilerCounters();
                // Samples are taken on frames divisible by N, plus the stall frame. With N = 6
                // that means frames 6, 12, 18 and so on.
                if (newStall || frame % _counterSampleEvery == 0) SampleCounters(tick, frame);
            }
            // A new anchor is written once more than 20 seconds of Stopwatch time have passed
            // since the last one.
            if (_traceSync && tick - _lastAnchorTick > Stopwatch.Frequency * 20L) WriteAnchor("periodic", tick);
            // The error is cleared on read. It is logged only while the failure count is three or
            // less, so repeated write failures do not flood the log.
            if (_lastWriterError != null)
            {
                string error = _lastWriterError; _lastWriterError = null;
                if (_writeFailures <= 3) _log?.LogWarning("[FrameInvestigation] Report write failed: " + error);
            }
            // Iterating backwards keeps RemoveAt from skipping entries. A report is queued only
            // once the current tick reaches the window's Stop, so it includes the post-stall
            // period.
            for (int i = Windows.Count - 1; i >= 0; i--)
                if (tick >= Windows[i].Stop) { StallWindow win = Windows[i]; Windows.RemoveAt(i); QueueReport(win); }
        }

        /// <summary>
        /// Flushes every open window at once, even if its post period is incomplete, then disposes
        /// the profiler recorders and clears the list so no sample reads a disposed recorder.
        /// </summary>
        private static void OnApplicationQuitting()
        {
            try { RoundExit(); } catch { }
            for (int i = 0; i < _counters.Length; i++)
            {
                try { _counters[i].Recorder.Dispose(); } catch { }
            }
            _counters = Array.Empty<CounterInfo>();
        }

        /// <summary>
        /// Queues every open window whether or not its Stop tick has passed, then writes a
        /// round-exit anchor.
        /// </summary>
        internal static void RoundExit()
        {
            if (!_enabled) return;
            Record(EventKind.RoundExit);
            for (int i = Windows.Count - 1; i >= 0; i--) { QueueReport(Windows[i]); Windows.RemoveAt(i); }
            WriteAnchor("round-exit", Stopwatch.GetTimestamp());
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds. With a frequency of 10,000,000 Hz, 2,500,000
        /// ticks gives 250 ms.
        /// </summary>
        private static double Milliseconds(long ticks) => ticks * (1000.0 / Stopwatch.Frequency);

        /// <summary>
        /// The flag is set before anything can throw, so probing runs at most once per Initialize.
        /// For each desired name in priority order, every available handle is scanned for an exact
        /// match.
        /// </summary>
        private static void ProbeProfilerCounters()
        {
            _profilerInitialized = true;
            try
            {
                List<ProfilerRecorderHandle> handles = new List<ProfilerRecorderHandle>(1024);
                ProfilerRecorderHandle.GetAvailable(handles);
                _availableProfilerHandles = handles.Count;
                List<CounterInfo> active = new List<CounterInfo>(8);
                // The cap of eight matches the eight value slots in CounterSample.
                for (int wanted = 0; wanted < DesiredCounterNames.Length && active.Count < 8; wanted++)
                {
                    for (int i = 0; i < handles.Count; i++)
                    {
                        ProfilerRecorderDescription description = ProfilerRecorderHandle.GetDescription(handles[i]);
                        if (!string.Equals(description.Name, DesiredCounterNames[wanted], StringComparison.Ordinal)) continue;
                        try
                        {
                            // Each recorder keeps 8 samples, wraps around instead of stopping when
                            // full, and sums every sample within a frame.
                            ProfilerRecorder recorder = ProfilerRecorder.StartNew(description.Category, description.Name, 8,
                                ProfilerRecorderOptions.WrapAroundWhenCapacityReached | ProfilerRecorderOptions.SumAllSamplesInFrame);
                            // An invalid recorder is disposed and the scan moves on to the next
                            // handle, in case another one has the same name.
                            if (!recorder.Valid) { recorder.Dispose(); continue; }
                            active.Add(new CounterInfo { Name = description.Name, Unit = recorder.UnitType.ToString(), Recorder = recorder });
                            // The first valid recorder for a name ends its scan, so each desired
                            // name gets at most one recorder.
                            break;
                        }
                        catch { }
                    }
                }
                _counters = active.ToArray();
                _profilerStatus = "availableMarkers=" + _availableProfilerHandles + " activeCounters=" + _counters.Length;
                _log?.LogInfo("[FrameInvestigation] Unity ProfilerRecorder probe: " + _profilerStatus + (_counters.Length == 0 ? " (unsupported/unavailable counters are expected in some release players)" : ""));
            }
            catch (Exception ex)
            {
                _profilerStatus = "unavailable: " + ex.GetType().Name;
                _log?.LogInfo("[FrameInvestigation] Unity ProfilerRecorder " + _profilerStatus);
                _counters = Array.Empty<CounterInfo>();
            }
        }

        /// <summary>
        /// Stores the last value of each active recorder in one sample. A recorder that is invalid
        /// or throws is stored as long.MinValue, so a failed read stays distinct from a real zero.
        /// </summary>
        private static void SampleCounters(long tick, int frame)
        {
            if (_counters.Length == 0) return;
            CounterSample sample = new CounterSample { Timestamp = tick, Frame = frame };
            for (int i = 0; i < _counters.Length && i < 8; i++)
            {
                try { sample.Set(i, _counters[i].Recorder.Valid ? _counters[i].Recorder.LastValue : long.MinValue); }
                catch { sample.Set(i, long.MinValue); }
            }
            // Same overwrite-oldest ring as Append. At the default of every 6 frames, its 2048
            // slots cover about 12288 frames.
            _counterSamples[_counterHead] = sample;
            _counterHead = (_counterHead + 1) % _counterSamples.Length;
            if (_counterCount < _counterSamples.Length) _counterCount++;
        }

        /// <summary>
        /// Runs on the main thread and copies everything the writer needs: the events and samples
        /// inside the window, a microphone snapshot, counter names and units, and scalar state. The
        /// background task therefore never touches the shared rings. With no folder set, the window
        /// is dropped.
        /// </summary>
        private static void QueueReport(StallWindow window)
        {
            if (string.IsNullOrEmpty(_folder)) return;
            List<EventRecord> included = new List<EventRecord>(512);
            // Index of the oldest valid record. Example: length 8, _head 3, _count 8 gives 3;
            // _head 5, _count 5 gives 0. Adding the length keeps the value non-negative before the
            // modulo.
            int start = (_head - _count + _events.Length) % _events.Length;
            for (int i = 0; i < _count; i++)
            {
                EventRecord record = _events[(start + i) % _events.Length];
                // The events are walked oldest to newest, so the report lists them in time order.
                if (PhotoFrameInvestigationWindowMath.Within(record.Timestamp, window.Start, window.Stop)) included.Add(record);
            }
            List<CounterSample> samples = new List<CounterSample>(96);
            int counterStart = (_counterHead - _counterCount + _counterSamples.Length) % _counterSamples.Length;
            for (int i = 0; i < _counterCount; i++)
            {
                CounterSample sample = _counterSamples[(counterStart + i) % _counterSamples.Length];
                if (PhotoFrameInvestigationWindowMath.Within(sample.Timestamp, window.Start, window.Stop)) samples.Add(sample);
            }
            List<PhotoMicrophoneInvestigation.AudioEvent> microphone =
                PhotoMicrophoneInvestigation.Snapshot(window.Start, window.Stop);
            string[] names = new string[_counters.Length];
            string[] units = new string[_counters.Length];
            for (int i = 0; i < _counters.Length; i++) { names[i] = _counters[i].Name; units[i] = _counters[i].Unit; }
            string profilerState = _profilerStatus;
            // The stall ID is padded to three digits, so stall 7 is written as ..._stall_007.txt.
            string destination = Path.Combine(_folder, "frame_investigation_i32_stall_" + window.Id.ToString("D3", Inv) + ".txt");
            int pid = _processId, osTid = _nativeThread, mainThread = _mainThread;
            long hz = Stopwatch.Frequency;
            // The buffer fill level is taken now, so the report can show whether the ring had
            // saturated and lost early events.
            int bufferCount = _count, bufferCapacity = _events.Length;
            Interlocked.Increment(ref _pendingWrites);
            try { Task.Run(() => WriteReport(pid, osTid, mainThread, hz, profilerState, bufferCount, bufferCapacity, names, units, included, samples, microphone, window, destination)); }
            catch (Exception ex) { Interlocked.Decrement(ref _pendingWrites); _writeFailures++; _lastWriterError = ex.GetType().Name; }
        }

        /// <summary>
        /// Runs on a thread-pool thread. It builds the whole report in memory, then writes it in a
        /// single call. Any exception is counted and reduced to its type name for OnFrameTick to
        /// log, and the pending-write count always drops in finally.
        /// </summary>
        private static void WriteReport(int pid, int osTid, int mainThread, long hz, string profilerState,
            int bufferCount, int bufferCapacity, string[] counterNames, string[] counterUnits,
            List<EventRecord> records, List<CounterSample> samples, List<PhotoMicrophoneInvestigation.AudioEvent> microphone, StallWindow window, string destination)
        {
            try
            {
                // Presized at roughly 90 characters per event plus a fixed header allowance.
                StringBuilder sb = new StringBuilder(4096 + records.Count * 90);
                sb.AppendLine("Threat Detection Computer v0.1.12i33 frame + microphone stall investigation (from pristine i29 camera path)");
                sb.AppendLine("This file is diagnostic only. A wall-clock gap is NOT a native call-stack or proof of causation.");
                sb.AppendLine("Stall #" + window.Id + " frames=" + window.PreviousFrame + "->" + window.CurrentFrame +
                              " gapMs=" + window.GapMs.ToString("F3", Inv) + " reportedUnscaledMs=" + window.UnscaledMs.ToString("F3", Inv));
                sb.AppendLine("UTC at detection=" + new DateTime(window.UtcTicks, DateTimeKind.Utc).ToString("O", Inv) +
                              " StopwatchHz=" + hz + " QPC-at-detection=" + window.NativeQpc + " Stopwatch-at-detection=" + window.GapEnd);
                sb.AppendLine("PID=" + pid + " nativeMainThreadId=" + osTid + " managedMainThreadId=" + mainThread +
                              " activeCaptureAtEnd=" + window.ActiveCapture + " lastCompletedCaptureAtEnd=" + window.LastCompletedCapture);
                sb.AppendLine("ManagedHeapMiB=" + window.ManagedHeapMiB.ToString("F2", Inv) +
                              " Gc0/1/2=" + window.Gc0 + "/" + window.Gc1 + "/" + window.Gc2 +
                              " processTotalCpuMs=" + window.ProcessCpuMs.ToString("F2", Inv) +
                              " offThreadCallbacksSkipped=" + window.OffThreadEventCount);
                sb.AppendLine("ProfilerRecorder: " + profilerState + " (raw Unity units; unsupported markers are not inferred)");
                sb.AppendLine("Event buffer when exported: " + bufferCount + "/" + bufferCapacity + "; a saturated ring may omit the earliest events.");
                sb.AppendLine("Gap interval: startStopwatch=" + window.GapStart + " endStopwatch=" + window.GapEnd +
                              "; event placement is BEFORE/DURING/AFTER relative to this measured interval.");
                sb.AppendLine();
                sb.AppendLine("=== Events (relative to gap start; same monotonic clock) ===");
                sb.AppendLine("relativeMs,position,frame,managedThreadId,captureId,kind,value,detail");
                foreach (EventRecord r in records)
                {
                    // Times are relative to GapStart, so negative values come before the gap.
                    // Positions are BEFORE before GapStart, AFTER after GapEnd, and DURING
                    // otherwise, ends included. An event 12 ms before the gap prints as
                    // -12.000,BEFORE.
                    sb.Append(Milliseconds(r.Timestamp - window.GapStart).ToString("F3", Inv)).Append(',')
                      .Append(r.Timestamp < window.GapStart ? "BEFORE" : r.Timestamp > window.GapEnd ? "AFTER" : "DURING").Append(',')
                      .Append(r.Frame).Append(',').Append(r.ManagedThread).Append(',').Append(r.CaptureId).Append(',')
                      .Append(r.Kind).Append(',').Append(r.Value).Append(',')
                      .Append((r.Detail ?? "").Replace(',', ';').Replace('\r', ' ').Replace('\n', ' ')).AppendLine();
                }
                sb.AppendLine(); sb.AppendLine("=== Unity ProfilerRecorder samples (LastValue from prior completed frame) ===");
                sb.Append("relativeMs,frame");
                // Each active counter gets one column with its unit in brackets, in the same order
                // as the sample slots.
                for (int i = 0; i < counterNames.Length; i++) sb.Append(',').Append(counterNames[i].Replace(',', ' ')).Append('[').Append(counterUnits[i]).Append(']');
                sb.AppendLine();
                foreach (CounterSample s in samples)
                {
                    sb.Append(Milliseconds(s.Timestamp - window.GapStart).ToString("F3", Inv)).Append(',').Append(s.Frame);
                    // A long.MinValue entry marks a counter that could not be read when the sample
                    // was taken.
                    for (int i = 0; i < counterNames.Length; i++) sb.Append(',').Append(s.Get(i));
                    sb.AppendLine();
                }
                sb.AppendLine();
                sb.AppendLine("=== i33 microphone/Dissonance events (managed-time measurements) ===");
                sb.AppendLine("relativeMs,position,frame,captureId,managedThreadId,osThreadId,kind,durationMs,detail");
                foreach (PhotoMicrophoneInvestigation.AudioEvent audioEvent in microphone)
                {
                    // Unlike the events section, microphone details are quoted with doubled inner
                    // quotes, so commas in them survive as standard CSV.
                    sb.Append(Milliseconds(audioEvent.Tick - window.GapStart).ToString("F3", Inv)).Append(',')
                      .Append(audioEvent.Tick < window.GapStart ? "BEFORE" : audioEvent.Tick > window.GapEnd ? "AFTER" : "DURING").Append(',')
                      .Append(audioEvent.Frame).Append(',').Append(audioEvent.CaptureId).Append(',')
                      .Append(audioEvent.ManagedThreadId).Append(',').Append(audioEvent.OsThreadId).Append(',')
                      .Append(audioEvent.Kind).Append(',').Append(audioEvent.DurationMs.ToString("F3", Inv)).Append(',')
                      .Append('"').Append((audioEvent.Detail ?? "").Replace("\"", "\"\"").Replace('\r', ' ').Replace('\n', ' ')).Append('"').AppendLine();
                }
                sb.AppendLine("Note: ENTER without EXIT inside the report window can mean the method was still blocked or the hook was incomplete.");
                sb.AppendLine("No microphone events does NOT prove the native audio path was inactive: native-only Unity methods cannot necessarily be patched.");
                sb.AppendLine();
                sb.AppendLine("INTERPRETATION: (1) Find the last callback BEFORE and first AFTER gap. (2) Check the i29 frame_markers_i25.csv and capture_perf_i25_NNN.txt for earlier stages. (3) Use the PID/OS thread ID plus the QPC and UTC anchors to inspect the exact missing interval in WPR/WPA. Unity/OS thread state cannot be identified from absence of a callback alone.");
                // The directory is created just before writing, so a folder that has been deleted
                // since startup is recreated.
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.WriteAllText(destination, sb.ToString());
            }
            catch (Exception ex) { Interlocked.Increment(ref _writeFailures); _lastWriterError = ex.GetType().Name; }
            finally { Interlocked.Decrement(ref _pendingWrites); }
        }

        /// <summary>
        /// UTC, Stopwatch, frequency, QPC, PID and thread ID are read together on the calling
        /// thread, and only the file I/O moves to the thread pool. Each anchor runs as its own
        /// task, so row order in the file may differ from call order; sort by the Stopwatch column.
        /// </summary>
        private static void WriteAnchor(string reason, long now)
        {
            if (!_traceSync || string.IsNullOrEmpty(_folder)) return;
            // Updated before the write is queued, so OnFrameTick's 20-second check does not queue
            // a second periodic anchor while this one is pending.
            _lastAnchorTick = now;
            // Also marks the anchor in the event ring, so reports show where correlation points
            // fall. This is dropped when called off the main thread.
            Record(EventKind.TraceSync, 0, reason);
            long utc = DateTime.UtcNow.Ticks;
            long qpc = NativeQueryPerformanceCounter();
            // The column order matches the header written below.
            string line = new DateTime(utc, DateTimeKind.Utc).ToString("O", Inv) + "," + now + "," + Stopwatch.Frequency + "," + qpc + "," + _processId + "," + _nativeThread + "," + reason + "\n";
            string path = _anchorPath;
            try
            {
                Task.Run(() =>
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        lock (AnchorFileLock)
                        {
                            // The existence check and header write sit inside the lock with the
                            // append, so concurrent first writes produce one header.
                            if (!File.Exists(path)) File.WriteAllText(path, "utc,stopwatchTicks,stopwatchFrequency,nativeQpcTicks,pid,mainOsTid,reason\n");
                            File.AppendAllText(path, line);
                        }
                    }
                    catch (Exception ex) { Interlocked.Increment(ref _writeFailures); _lastWriterError = ex.GetType().Name; }
                });
            }
            catch { }
        }

        /// <summary>
        /// Returns 0 on non-Windows platforms or on failure. The unchecked cast turns a native ID
        /// above int.MaxValue into a negative number instead of throwing.
        /// </summary>
        private static int NativeThreadId()
        {
            try { return RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? unchecked((int)WindowsCurrentThreadId()) : 0; } catch { return 0; }
        }

        /// <summary>
        /// Returns 0 when QPC cannot be read, so reports and anchors then show 0 for the native
        /// counter.
        /// </summary>
        private static long NativeQueryPerformanceCounter()
        {
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) &&
                    WindowsPerformanceCounter(out long count))
                    return count;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// One row of up to eight counter values. Fixed fields keep each sample a plain value in
        /// the ring, with no per-sample array. Set ignores indices above 7 and Get returns 0 for
        /// them.
        /// </summary>
        private struct CounterSample
        {
            internal long Timestamp;
            internal int Frame;
            internal long V0, V1, V2, V3, V4, V5, V6, V7;
            internal void Set(int index, long value) { switch (index) { case 0: V0 = value; break; case 1: V1 = value; break; case 2: V2 = value; break; case 3: V3 = value; break; case 4: V4 = value; break; case 5: V5 = value; break; case 6: V6 = value; break; case 7: V7 = value; break; } }
            internal long Get(int index) { switch (index) { case 0: return V0; case 1: return V1; case 2: return V2; case 3: return V3; case 4: return V4; case 5: return V5; case 6: return V6; case 7: return V7; default: return 0; } }
        }

        /// <summary>
        /// All four tick fields use the Stopwatch clock. Start and Stop bound the exported report
        /// window, while GapStart and GapEnd bound the measured frame gap inside it.
        /// </summary>
        private sealed class StallWindow
        {
            internal int Id, PreviousFrame, CurrentFrame, Gc0, Gc1, Gc2, ActiveCapture, LastCompletedCapture, OffThreadEventCount;
            internal long Start, GapStart, GapEnd, Stop, UtcTicks, NativeQpc;
            internal double GapMs, UnscaledMs, ManagedHeapMiB, ProcessCpuMs;
        }

        /// <summary>
        /// Pairs a started recorder with the name and unit it was found under, for the report
        /// header.
        /// </summary>
        private struct CounterInfo { internal string Name, Unit; internal ProfilerRecorder Recorder; }

        /// <summary>
        /// Written into reports by name through the enum's ToString, so renaming a member changes
        /// the report text.
        /// </summary>
        private enum EventKind : byte
        {
            GameUpdateEnter, GameUpdatePostfixEnter, GameUpdatePostfixExit, GameLateUpdateEnter, GameLateUpdateExit,
            FrameTick, BeforeRender, ContextBegin, ContextEnd, CameraBegin, CameraEnd,
            CaptureStart, CaptureEnd, CaptureStage, StallDetected, RoundExit, TraceSync
        }

        /// <summary>
        /// The meaning of Value depends on Kind: camera count, camera instance ID, capture ID,
        /// stall ID, or 0.
        /// </summary>
        private struct EventRecord
        {
            internal long Timestamp;
            internal int Frame, CaptureId, ManagedThread;
            internal EventKind Kind;
            internal long Value;
            internal string Detail;
        }
    }
}
