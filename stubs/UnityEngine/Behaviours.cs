// Stand-in for UnityEngine's MonoBehaviour lifecycle, coroutines, Time, Debug and Application, plus the
// one frame call (EngineLoop.RunFrame) that the host makes to advance time and run the behaviours.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken, Started, Enabled;
        internal List<Coroutine> Coroutines = new List<Coroutine>();

        /// <summary>A clone starts its own lifecycle: it wakes, enables and starts again.</summary>
        internal void ResetLifecycle() { Awoken = false; Started = false; Enabled = false; Coroutines = new List<Coroutine>(); }

        internal void Activate()
        {
            if (!Awoken) { Awoken = true; Call("Awake"); }
            if (enabled && !Enabled && gameObject.activeInHierarchy) { Enabled = true; Call("OnEnable"); }
        }
        internal void Deactivate()
        {
            if (Enabled) { Enabled = false; Call("OnDisable"); }
            Coroutines.Clear();
        }
        internal void EnabledChanged(bool value)
        {
            if (value) Activate();
            else if (Enabled) { Enabled = false; Call("OnDisable"); }
        }
        internal void RunOnDestroy() { if (Awoken) Call("OnDestroy"); }

        internal void Call(string method)
        {
            MethodInfo m = EngineLoop.Find(GetType(), method);
            if (m == null) return;
            try
            {
                object r = m.Invoke(this, null);
                if (r is IEnumerator e && method == "Start") StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy) throw new InvalidOperationException("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
            Coroutine c = new Coroutine(this, routine);
            Coroutines.Add(c);
            c.Step(EngineLoop.Phase.Update);
            return c;
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>A running coroutine: a stack of nested IEnumerators, resumed by EngineLoop.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private EngineLoop.Phase _waitPhase = EngineLoop.Phase.Update;
        private int _resumeFrame;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator root) { Owner = owner; _stack.Push(root); _resumeFrame = -1; }

        internal void Step(EngineLoop.Phase phase)
        {
            if (Done) return;
            if (phase != _waitPhase || Time.frameCount < _resumeFrame) return;
            while (_stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Done = true; Owner.Coroutines.Remove(this); Debug.LogException(e); return; }
                if (!more) { _stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { _stack.Push(nested); continue; }
                if (y is WaitForEndOfFrame)
                {
                    _waitPhase = EngineLoop.Phase.EndOfFrame;
                    _resumeFrame = phase == EngineLoop.Phase.EndOfFrame ? Time.frameCount + 1 : Time.frameCount;
                }
                else
                {
                    // Any other yielded value, including null or a Coroutine, resumes at the next
                    // frame's Update here. In Unity, yielding another Coroutine makes this one
                    // wait until that coroutine finishes.
                    _waitPhase = EngineLoop.Phase.Update;
                    _resumeFrame = Time.frameCount + 1;
                }
                return;
            }
            Done = true;
            Owner.Coroutines.Remove(this);
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => Clock.Elapsed.TotalSeconds;
    }

    /// <summary>
    /// Stand-in only: the host calls RunFrame once a frame. It advances Time, runs Start, Update,
    /// coroutines, LateUpdate, rendering callbacks and end-of-frame coroutines, as Unity's player loop does.
    /// </summary>
    public static class EngineLoop
    {
        internal enum Phase { Update, EndOfFrame }
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            lock (Methods)
            {
                if (Methods.TryGetValue((type, name), out MethodInfo m)) return m;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, name)] = m;
                return m;
            }
        }

        public static void RunFrame(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime; Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime; Time.unscaledTime += deltaTime;
            MonoBehaviour[] all = Behaviours();
            foreach (MonoBehaviour mb in all) if (Runs(mb) && !mb.Started) { mb.Started = true; mb.Call("Start"); }
            foreach (MonoBehaviour mb in all) if (Runs(mb)) mb.Call("Update");
            // Only components whose Enabled flag is set step their coroutines here, so disabling a
            // component pauses them. In Unity a coroutine keeps running while its component is
            // disabled and stops only when the object is deactivated or destroyed.
            foreach (MonoBehaviour mb in all) if (Runs(mb)) foreach (Coroutine c in mb.Coroutines.ToArray()) c.Step(Phase.Update);
            foreach (MonoBehaviour mb in all) if (Runs(mb)) mb.Call("LateUpdate");
            Application.RaiseBeforeRender();
            foreach (MonoBehaviour mb in Behaviours()) if (Runs(mb)) foreach (Coroutine c in mb.Coroutines.ToArray()) c.Step(Phase.EndOfFrame);
        }

        private static MonoBehaviour[] Behaviours() => Object.Snapshot().OfType<MonoBehaviour>().ToArray();
        private static bool Runs(MonoBehaviour mb) => mb && mb.Enabled && mb.gameObject.activeInHierarchy;
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        private static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            Console.Error.WriteLine("[Unity " + type + "] " + text);
            Application.RaiseLog(text, type == LogType.Exception ? text : "", type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Events.UnityAction onBeforeRender;
        /// <summary>
        /// Always true in this stub, whereas Unity reports whether the player window actually has
        /// focus.
        /// </summary>
        public static bool isFocused => true;
        internal static void RaiseLog(string text, string stack, LogType type) => logMessageReceivedThreaded?.Invoke(text, stack, type);
        internal static void RaiseBeforeRender() => onBeforeRender?.Invoke();
        /// <summary>Stand-in only: the host calls this when it quits, so quitting handlers run.</summary>
        public static void Quit() => quitting?.Invoke();
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);
        public void Invoke(T0 arg) { foreach (UnityAction<T0> a in _listeners.ToArray()) a(arg); }
    }
}
