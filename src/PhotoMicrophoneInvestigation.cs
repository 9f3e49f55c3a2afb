/*
 * Records timestamped audio-lifecycle events into a fixed-size ring buffer and rewrites them to a
 * CSV file from time to time. Initialize reads the config, sizes the ring and subscribes to
 * Unity's threaded log and quit events. Install finds Harmony's Patch overload by reflection and
 * attaches one shared prefix/postfix pair to chosen Unity Microphone, Dissonance and game methods.
 * Tick is called with the frame number: it publishes frame state, retries that discovery and
 * triggers flushes. Hooks and the log callback feed Record under EventLock, and FlushAsync writes
 * a Snapshot on a worker task. Every entry point returns early until Initialize has set the
 * enabled flag.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ThreatDetectionComputer.PhotoPrototype
{
    /// <summary>Passive, default-on audio-device observation. Existing Debug timings learned that small IL-to-native hooks can be too invasive; these are explicit, optional method timings.</summary>
    internal static class PhotoMicrophoneInvestigation
    {
        /// <summary>
        /// One recorded row. Tick is a Stopwatch timestamp, and Frame and CaptureId are the values
        /// Tick last published, so an event raised on another thread carries the main thread's
        /// latest frame rather than one of its own.
        /// </summary>
        internal struct AudioEvent
        {
            internal long Tick;
            internal int Frame;
            internal int CaptureId;
            internal int ManagedThreadId;
            internal int OsThreadId;
            internal string Kind;
            internal string Detail;
            internal double DurationMs;
        }

        /// <summary>
        /// Starts empty, so Record and Snapshot do nothing before Initialize or while disabled.
        /// </summary>
        private static AudioEvent[] _ring = System.Array.Empty<AudioEvent>();
        /// <summary>
        /// _head is the next slot to write and _count is the number of filled slots, capped at the
        /// ring length. _changes counts every Record call and _flushedChanges keeps the value taken
        /// at the last flush, so any difference means there are unwritten events.
        /// </summary>
        private static int _head, _count, _changes, _flushedChanges;
        private static int _captureId, _scanAttempts, _nextScanFrame, _lastFlushFrame;
        /// <summary>
        /// _bufferWarnings counts every matching warning line, although only a sample of them is
        /// recorded.
        /// </summary>
        private static int _hooks, _dissonanceHooks, _unityHooks, _resetMessages, _bufferWarnings, _patchFailures, _writeFailures;
        private static double _slowThresholdMs;
        private static bool _enabled, _logMessages, _discoveryDone;
        private static string _path;
        /// <summary>
        /// -1 until Tick publishes a frame.
        /// </summary>
        private static int _frame = -1;
        private static Harmony _harmony;
        private static ManualLogSource _logger;
        private static MethodInfo _harmonyPatch, _prefix, _postfix;
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private static readonly object EventLock = new object();
        private static readonly object ReportLock = new object();
        /// <summary>
        /// Patched stops repeated scans from patching a method twice. Failed is keyed by the Label
        /// text, so overloads with different parameter types are tracked separately.
        /// </summary>
        private static readonly HashSet<MethodBase> Patched = new HashSet<MethodBase>();
        private static readonly HashSet<string> Failed = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// _serial numbers each flush and _lastWrittenSerial is the newest number that reached
        /// disk; together they keep a stale snapshot from replacing a newer file.
        /// </summary>
        private static int _serial, _lastWrittenSerial;

        internal static bool Enabled { get { return _enabled; } }

        /// <summary>
        /// All counters, the frame and the discovery state are reset, so a repeated call discards
        /// earlier events and lets discovery run again. Patched and Failed are not cleared, so
        /// methods already hooked or rejected stay skipped. A null path turns file output off.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource log, string folder)
        {
            // The enabled flag is whatever EnableExperimental returns for the config value
            // together with the release-profile flag.
            _enabled = ThreatComputerReleasePolicy.EnableExperimental(
                config.Bind("MicrophoneInvestigation", "Enabled", true,
                    "Legacy passive Dissonance/Unity observer. Requires Release.EnableLegacyInvestigations. Does not read microphone audio or change microphone devices.").Value,
                ThreatComputerReleaseProfile.InvestigationsEnabled);
            _logMessages = config.Bind("MicrophoneInvestigation", "RecordDissonanceLogMarkers", true,
                "Timestamp existing Dissonance reset and microphone-selection logs without triggering any device queries.").Value;
            _slowThresholdMs = config.Bind("MicrophoneInvestigation", "SlowCallbackThresholdMs", 15f,
                new ConfigDescription("Report slow Dissonance Update calls only when at least this many ms elapse.", new AcceptableValueRange<float>(1f, 250f))).Value;
            int bufferedEvents = config.Bind("MicrophoneInvestigation", "MaxBufferedEvents", 8192,
                new ConfigDescription("Bounded event count; never write audio diagnostic files on a Unity log callback.", new AcceptableValueRange<int>(1024, 32768))).Value;
            _logger = log; _path = string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, "microphone_investigation_i33_events.csv");
            // The ring is allocated only when enabled, sized by MaxBufferedEvents, whose config
            // range is 1024 to 32768.
            _ring = _enabled ? new AudioEvent[bufferedEvents] : System.Array.Empty<AudioEvent>();
            _head = _count = _changes = _flushedChanges = _captureId = _scanAttempts = _nextScanFrame = _lastFlushFrame = _hooks = _dissonanceHooks = _unityHooks = 0;
            _resetMessages = _bufferWarnings = _patchFailures = _writeFailures = 0; _frame = -1; _discoveryDone = false; _serial = _lastWrittenSerial = 0;
            // Returning here means no log or quit handlers are subscribed while disabled.
            if (!_enabled) { log.LogInfo("[MicrophoneInvestigation] i33 disabled; no audio hooks installed."); return; }
            if (_logMessages)
            {
                // Unity can raise this callback on any thread, so OnUnityLog only appends to the
                // locked ring and never touches files.
                try { Application.logMessageReceivedThreaded += OnUnityLog; }
                catch (System.Exception e) { log.LogWarning("[MicrophoneInvestigation] Unity log observation unavailable: " + e.GetType().Name); }
            }
            // The quit handler performs the one blocking flush.
            try { Application.quitting += OnApplicationQuitting; } catch { }
            log.LogInfo("[MicrophoneInvestigation] i33 armed: passive only; selected microphone is NOT queried or changed. Dissonance lifecycle + Unity Microphone Start/End probes attempted dynamically. No audio samples collected; log markers=" + _logMessages + ".");
        }

        internal static void Install(Harmony harmony, ManualLogSource log)
        {
            if (!_enabled) return;
            _harmony = harmony;
            try
            {
                // Takes the first public Patch overload whose first three parameters are
                // MethodBase, HarmonyMethod and HarmonyMethod. Any further parameters are left
                // null when it is invoked.
                foreach (MethodInfo m in typeof(Harmony).GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    ParameterInfo[] p = m.GetParameters();
                    if (m.Name == "Patch" && p.Length >= 3 && p[0].ParameterType == typeof(MethodBase) && p[1].ParameterType == typeof(HarmonyMethod) && p[2].ParameterType == typeof(HarmonyMethod)) { _harmonyPatch = m; break; }
                }
                // Patches are injected after Awake and targeted later-loading game/Dissonance types, so use non-annotating managed hooks.
                _prefix = typeof(PhotoMicrophoneInvestigation).GetMethod("HookPrefix", BindingFlags.NonPublic | BindingFlags.Static);
                _postfix = typeof(PhotoMicrophoneInvestigation).GetMethod("HookPostfix", BindingFlags.NonPublic | BindingFlags.Static);
                // If any piece is missing, no hooks are ever installed, and the Unity log markers
                // are the only event source.
                if (_harmonyPatch == null || _prefix == null || _postfix == null) { log.LogWarning("[MicrophoneInvestigation] Harmony patch API unavailable. Existing Dissonance log markers remain active."); return; }
                // Runs the first scan at once. Tick's later retries cover types from assemblies
                // loaded after this point.
                TryInstallAvailable();
            }
            catch (System.Exception e) { log.LogWarning("[MicrophoneInvestigation] Optional microphone hook setup failed: " + e.GetType().Name); }
        }

        /// <summary>
        /// Volatile writes make the frame and capture id visible to hooks running on other threads.
        /// </summary>
        internal static void Tick(int frame)
        {
            if (!_enabled) return;
            Volatile.Write(ref _frame, frame); Volatile.Write(ref _captureId, PhotoFrameStallMonitor.ActiveCaptureId);
            // Up to four retries, 600 frames apart. If Tick is first called at frame 0 they run at
            // frames 0, 600, 1200 and 1800. Install's own scan is not counted, so at most five
            // scans happen in total.
            if (!_discoveryDone && _harmonyPatch != null && frame >= _nextScanFrame && _scanAttempts < 4) { _scanAttempts++; _nextScanFrame = frame + 600; TryInstallAvailable(); }
            // Flushes at most once per 600 frames and only when events changed. _lastFlushFrame
            // starts at 0, so an event at frame 100 is first written at frame 600.
            if (_path != null && frame - _lastFlushFrame >= 600 && Volatile.Read(ref _changes) != _flushedChanges) { _lastFlushFrame = frame; FlushAsync(); }
        }

        /// <summary>
        /// Harmony supplies __originalMethod and carries __state from this prefix to the postfix.
        /// Update entries are not recorded, so every-frame calls add nothing unless they turn out
        /// slow.
        /// </summary>
        private static void HookPrefix(MethodBase __originalMethod, ref long __state)
        {
            __state = Stopwatch.GetTimestamp();
            if (__originalMethod.Name != "Update") Record("ENTER", Label(__originalMethod), __state, 0.0);
        }

        private static void HookPostfix(MethodBase __originalMethod, long __state)
        {
            long stop = Stopwatch.GetTimestamp();
            // A __state of 0 gives 0 ms. Example: at a frequency of 10,000,000 Hz, a 200,000-tick
            // gap is 20 ms, which exceeds the default 15 ms threshold.
            double ms = __state > 0 ? (stop - __state) * (1000.0 / Stopwatch.Frequency) : 0.0;
            bool hot = __originalMethod.Name == "Update";
            if (hot && ms < _slowThresholdMs) return; // never serialize normal managed updates
            Record(hot ? "SLOW_UPDATE" : "EXIT", Label(__originalMethod), stop, ms);
        }

        /// <summary>
        /// Builds text such as Namespace.Type.Method(Int32,String) from short parameter type names.
        /// The same text is used in logs and as the Failed key.
        /// </summary>
        private static string Label(MethodBase method)
        {
            System.Type t = method.DeclaringType; ParameterInfo[] p = method.GetParameters(); var names = new string[p.Length];
            for (int i = 0; i < p.Length; i++) names[i] = p[i].ParameterType.Name;
            return (t == null ? "?" : t.FullName ?? t.Name) + "." + method.Name + "(" + string.Join(",", names) + ")";
        }

        /// <summary>
        /// Windows-only native thread id, used for the osThreadId column.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern uint GetCurrentWindowsThreadId();

        /// <summary>
        /// The event is built outside the lock, and Detail is cut to 240 characters. Inside the
        /// lock the oldest slot is overwritten once the ring is full. Example with 1024 slots:
        /// after 1030 records, _head is 6, _count is 1024 and the oldest event sits in slot 6.
        /// </summary>
        private static void Record(string kind, string detail, long timestamp, double elapsedMs)
        {
            if (!_enabled || _ring.Length == 0) return;
            AudioEvent e = new AudioEvent { Tick = timestamp, Frame = Volatile.Read(ref _frame), CaptureId = Volatile.Read(ref _captureId),
                ManagedThreadId = Thread.CurrentThread.ManagedThreadId, OsThreadId = OsThreadId(), Kind = kind,
                Detail = detail.Length > 240 ? detail.Substring(0, 240) : detail, DurationMs = elapsedMs };
            lock (EventLock) { _ring[_head] = e; _head = (_head + 1) % _ring.Length; if (_count < _ring.Length) _count++; _changes++; }
        }

        /// <summary>
        /// Returns 0 when not on Windows or when the native call throws.
        /// </summary>
        private static int OsThreadId() { try { return RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? unchecked((int)GetCurrentWindowsThreadId()) : 0; } catch { return 0; } }

        /// <summary>
        /// The order of checks matters. A microphone-switch line is recorded with fixed text and
        /// returns at once. Other lines must mention Dissonance recording or a frame skip. Reset
        /// lines are always recorded, while BasicMicrophoneCapture warnings are sampled: the
        /// counter values 1, 11, 21 and so on are recorded.
        /// </summary>
        private static void OnUnityLog(string condition, string stack, LogType type)
        {
            if (!_logMessages || !_enabled || string.IsNullOrEmpty(condition)) return;
            if (condition.IndexOf("Switching microphone", System.StringComparison.OrdinalIgnoreCase) >= 0) { Record("GAME_MICROPHONE_SWITCH_LOG", "Switching microphone (game log)", Stopwatch.GetTimestamp(), 0); return; }
            if (condition.IndexOf("[Dissonance:Recording]", System.StringComparison.OrdinalIgnoreCase) < 0 && condition.IndexOf("CapturePipelineManager: Detected a frame skip", System.StringComparison.OrdinalIgnoreCase) < 0) return;
            if (condition.IndexOf("forcing capture pipeline reset", System.StringComparison.OrdinalIgnoreCase) >= 0) { Interlocked.Increment(ref _resetMessages); Record("DISSONANCE_RESET_LOG", condition, Stopwatch.GetTimestamp(), 0); }
            else if (condition.IndexOf("BasicMicrophoneCapture", System.StringComparison.OrdinalIgnoreCase) >= 0 && Interlocked.Increment(ref _bufferWarnings) % 10 == 1) Record("DISSONANCE_BUFFER_WARNING_SAMPLE", condition, Stopwatch.GetTimestamp(), 0);
        }

        private static void TryInstallAvailable()
        {
            if (!_enabled || _harmony == null || _harmonyPatch == null || _prefix == null || _postfix == null) return;
            try
            {
                // Lets the summary log report only hooks added by this scan.
                int before = _hooks;
                // Enumerate only named likely audio/input types rather than IL-patching a massive assembly such as Assembly-CSharp.
                TryType(typeof(Microphone), true);
                foreach (Assembly a in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    string an = a.GetName().Name ?? "";
                    // Only assemblies whose name contains Dissonance, plus Assembly-CSharp, are
                    // searched.
                    if (!an.Contains("Dissonance") && an != "Assembly-CSharp") continue;
                    // On a partial load failure the types that did load are kept. Any other
                    // failure skips that assembly.
                    System.Type[] types; try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { System.Collections.Generic.List<System.Type> loaded = new System.Collections.Generic.List<System.Type>(); foreach (System.Type lt in e.Types) { if (lt != null) loaded.Add(lt); } types = loaded.ToArray(); } catch { continue; }
                    foreach (System.Type t in types)
                    {
                        if (t == null) continue;
                        string fn = t.FullName ?? ""; bool dissonance = fn.StartsWith("Dissonance.", System.StringComparison.Ordinal);
                        // Requires the Dissonance. namespace plus one of these fragments.
                        // MicrophoneCapture also matches BasicMicrophoneCapture, but TryType skips
                        // methods already in Patched.
                        if (dissonance && (fn.Contains("CapturePipelineManager") || fn.Contains("BasicMicrophoneCapture") || fn.Contains("MicrophoneCapture") || fn.Contains("MicrophoneInput") || fn.Contains("CaptureDevice") || fn.Contains("DissonanceComms"))) TryType(t, false);
                        else if (t.Name == "IngamePlayerSettings" || t.Name == "QuickMenuManager") TryType(t, false); // and never MicrophoneManager.SetMicrophoneDevice; that method can query/change the device.
                    }
                }
                if (_hooks > before) _logger?.LogInfo("[MicrophoneInvestigation] Newly installed passive method timings=" + (_hooks - before) + " (Dissonance=" + _dissonanceHooks + ", UnityMicrophone=" + _unityHooks + ", patchFailures=" + _patchFailures + ").");
                // _dissonanceHooks is a running total across scans, so discovery ends once any
                // Dissonance hook exists or after the fourth Tick-driven attempt. After that Tick
                // never scans again.
                if (_dissonanceHooks > 0) _discoveryDone = true; else if (_scanAttempts >= 4) { _discoveryDone = true; _logger?.LogWarning("[MicrophoneInvestigation] Hook discovery finished: Dissonance=" + _dissonanceHooks + ", UnityMicrophone=" + _unityHooks + ". Missing hooks may reflect native-only methods; Unity reset-log observation remains available."); }
            }
            catch (System.Exception e) { if (_scanAttempts <= 2) _logger?.LogWarning("[MicrophoneInvestigation] Discovery exception: " + e.GetType().Name); }
        }

        private static void TryType(System.Type type, bool unityMic)
        {
            // DeclaredOnly keeps inherited methods from being hooked again through each subclass.
            MethodInfo[] methods; try { methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly); } catch { return; }
            foreach (MethodInfo m in methods)
            {
                bool hot; if (!ShouldProbe(type, m, unityMic, out hot)) continue;
                // Both checks happen before any Harmony call, so a method is tried at most once
                // for each label.
                if (Patched.Contains(m)) continue; string label = Label(m); if (Failed.Contains(label)) continue;
                try
                {
                    // Some abstract, native, or open-generic methods can expose no managed body. Skip them before Harmony's
                    // prepare/annotation phase rather than logging an expected lifecycle-application error at startup.
                    if (m.IsAbstract || m.ContainsGenericParameters || (m.GetMethodImplementationFlags() & (MethodImplAttributes.InternalCall | MethodImplAttributes.CodeTypeMask)) != 0 || m.GetMethodBody() == null) { Failed.Add(label); continue; }
                    // The argument array matches the overload's full parameter count, and trailing
                    // slots stay null.
                    object[] args = new object[_harmonyPatch.GetParameters().Length]; args[0] = m; args[1] = new HarmonyMethod(_prefix); args[2] = new HarmonyMethod(_postfix); _harmonyPatch.Invoke(_harmony, args);
                    // Unity Microphone hooks and Dissonance-namespace hooks are counted
                    // separately. IngamePlayerSettings and QuickMenuManager hooks count only
                    // toward _hooks, so they never end discovery.
                    Patched.Add(m); _hooks++; if (unityMic) _unityHooks++; else if ((type.FullName ?? "").StartsWith("Dissonance.", System.StringComparison.Ordinal)) _dissonanceHooks++; _logger?.LogInfo("[MicrophoneInvestigation] Hooked " + label + (hot ? " (slow Update calls only)" : ""));
                }
                catch (System.Exception e) { Failed.Add(label); _patchFailures++; if (_patchFailures <= 8) _logger?.LogInfo("[MicrophoneInvestigation] Managed hook unavailable " + label + ": " + ((e is System.Reflection.TargetInvocationException && e.InnerException != null) ? e.InnerException.GetType().Name : e.GetType().Name)); }
            }
        }

        /// <summary>
        /// set_MicrophoneName on DissonanceComms is accepted before the special-name filter, which
        /// would otherwise reject property accessors. Names starting with '&lt;' are rejected.
        /// Unity Microphone allows only Start and End, and the two game types allow only names
        /// containing Mic or InputDevice.
        /// </summary>
        private static bool ShouldProbe(System.Type type, MethodInfo method, bool unityMic, out bool hotUpdate)
        {
            hotUpdate = false;
            string n = method.Name;
            if (n == "set_MicrophoneName" && type.Name == "DissonanceComms") return true;
            if (method.IsSpecialName || n.StartsWith("<", System.StringComparison.Ordinal)) return false;
            if (unityMic) return n == "Start" || n == "End";
            if (type.Name == "IngamePlayerSettings" || type.Name == "QuickMenuManager") return n.IndexOf("Mic", System.StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("InputDevice", System.StringComparison.OrdinalIgnoreCase) >= 0;
            if (type.Name.IndexOf("CapturePipelineManager", System.StringComparison.Ordinal) >= 0 || type.Name == "DissonanceComms" || type.Name == "BasicMicrophoneCapture")
            {
                // Update on these types is timed, but reported only when slow.
                if (n == "Update") { hotUpdate = true; return true; }
            }
            // Case-insensitive prefix match, so any name with these prefixes qualifies. For
            // example, Stopped matches Stop and Endpoint matches End.
            return n.StartsWith("Start", System.StringComparison.OrdinalIgnoreCase) || n.StartsWith("Stop", System.StringComparison.OrdinalIgnoreCase) || n.StartsWith("Reset", System.StringComparison.OrdinalIgnoreCase) ||
                   n.StartsWith("Restart", System.StringComparison.OrdinalIgnoreCase) || n.StartsWith("Begin", System.StringComparison.OrdinalIgnoreCase) || n.StartsWith("End", System.StringComparison.OrdinalIgnoreCase) ||
                   n.StartsWith("Initialize", System.StringComparison.OrdinalIgnoreCase) || n.StartsWith("Dispose", System.StringComparison.OrdinalIgnoreCase) || n.StartsWith("Switch", System.StringComparison.OrdinalIgnoreCase) ||
                   n.StartsWith("ChangeDevice", System.StringComparison.OrdinalIgnoreCase) || n.StartsWith("Reconnect", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The oldest index is (_head - _count + length) % length. With 1024 slots, _head 6 and
        /// _count 1024 it is 6; with _head 10 and _count 10 it is 0. Bounds are inclusive, and
        /// events are copied out as structs while the lock is held.
        /// </summary>
        internal static List<AudioEvent> Snapshot(long fromTick, long toTick)
        { List<AudioEvent> r = new List<AudioEvent>(128); if (!_enabled || _ring.Length == 0) return r; lock (EventLock) { int s = (_head - _count + _ring.Length) % _ring.Length; for (int i = 0; i < _count; i++) { AudioEvent e = _ring[(s + i) % _ring.Length]; if (e.Tick >= fromTick && e.Tick <= toTick) r.Add(e); } } return r; }

        private static void FlushAsync(bool waitForWrite = false)
        {
            if (string.IsNullOrEmpty(_path) || !_enabled) return;
            // Read before the snapshot. Events recorded in between still leave _changes ahead of
            // _flushedChanges, so the next eligible Tick flushes again.
            int changes = Volatile.Read(ref _changes);
            List<AudioEvent> events = Snapshot(long.MinValue, long.MaxValue);
            int generation = Interlocked.Increment(ref _serial);
            _flushedChanges = changes;
            // The path is captured so that a later Initialize cannot redirect this pending write.
            string target = _path;
            try
            {
                Task write = Task.Run(() =>
                {
                    try
                    {
                        StringBuilder sb = new StringBuilder(200 + events.Count * 96);
                        sb.AppendLine("stopwatchTicks,stopwatchHz,frame,captureId,managedThreadId,osThreadId,kind,durationMs,detail");
                        // Detail is quoted with embedded quotes doubled and line breaks turned
                        // into spaces. The Stopwatch frequency is repeated on every row so the
                        // ticks can be converted to time.
                        foreach (AudioEvent e in events) sb.Append(e.Tick).Append(',').Append(Stopwatch.Frequency).Append(',').Append(e.Frame).Append(',').Append(e.CaptureId).Append(',').Append(e.ManagedThreadId).Append(',').Append(e.OsThreadId).Append(',').Append(e.Kind).Append(',').Append(e.DurationMs.ToString("F3", Invariant)).Append(',').Append('"').Append((e.Detail ?? "").Replace("\"", "\"\"").Replace('\r', ' ').Replace('\n', ' ')).Append('"').AppendLine();
                        lock (ReportLock)
                        {
                            // A worker holding an older snapshot gives up once a newer generation
                            // has been written.
                            if (generation < _lastWrittenSerial) return;
                            // The whole file is rewritten with the full ring each time, not
                            // appended to.
                            Directory.CreateDirectory(Path.GetDirectoryName(target)); File.WriteAllText(target, sb.ToString()); _lastWrittenSerial = generation;
                        }
                    }
                    catch { Interlocked.Increment(ref _writeFailures); }
                });
                // On quit the write is waited for, because the exiting process would cut a
                // background write short.
                if (waitForWrite) write.Wait();
            }
            catch { Interlocked.Increment(ref _writeFailures); }
        }
        /// <summary>
        /// RoundExit ignores both Tick's 600-frame spacing and the change check, and does not wait
        /// for the write to finish.
        /// </summary>
        private static void OnApplicationQuitting() { FlushAsync(true); }
        internal static void RoundExit() { FlushAsync(); }
    }
}
