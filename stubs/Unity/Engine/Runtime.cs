// Stand-in for the Unity engine: the player loop, coroutines, time, screen, application and the log.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    // The host's entry to the engine's player loop: one call plays one frame.
    public static class PlayerLoopStandIn
    {
        internal static readonly List<(Object obj, float at)> s_doomed = new List<(Object, float)>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static readonly List<Pending> s_invokes = new List<Pending>();

        internal sealed record Pending(MonoBehaviour owner, string method, float at);

        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            MonoBehaviour[] all = Behaviours();
            foreach (MonoBehaviour b in all)
                if (b.m_live && !b.m_started) { b.m_started = true; Messages.Send(b, "Start"); }
            foreach (MonoBehaviour b in all)
                if (b.m_live && b.m_started) Messages.Send(b, "Update");
            RunInvokes();
            RunCoroutines(false);
            foreach (MonoBehaviour b in all)
                if (b.m_live && b.m_started) Messages.Send(b, "LateUpdate");
            Canvas.SendWillRenderCanvases();
            RunCoroutines(true);
            DestroyPending();
        }

        static bool Due(List<Object> due, Object o) { due.Add(o); return true; }

        static MonoBehaviour[] Behaviours()
        {
            MonoBehaviour[] all = new MonoBehaviour[MonoBehaviour.s_all.Count];
            MonoBehaviour.s_all.CopyTo(all);
            Array.Sort(all, (a, b) => a.m_order != b.m_order ? a.m_order.CompareTo(b.m_order) : a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return all;
        }

        static readonly Dictionary<Type, int> s_orders = new Dictionary<Type, int>();
        internal static int Order(Type type)
        {
            if (!s_orders.TryGetValue(type, out int order))
                s_orders[type] = order = (Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder)) as DefaultExecutionOrder)?.order ?? 0;
            return order;
        }

        static void RunInvokes()
        {
            foreach (Pending p in s_invokes.ToArray())
            {
                if (p.owner == null) { s_invokes.Remove(p); continue; }
                if (!p.owner.m_live || Time.time < p.at) continue;
                s_invokes.Remove(p);
                Messages.Send(p.owner, p.method);
            }
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine c in s_coroutines.ToArray())
                if (!c.m_done && (endOfFrame || c.m_frame != Time.frameCount) && c.Ready(endOfFrame)) c.Advance();
            s_coroutines.RemoveAll(c => c.m_done);
        }

        // Objects passed to Object.Destroy go at the end of the frame (or when their delay is over).
        static void DestroyPending()
        {
            List<Object> due = new List<Object>();
            s_doomed.RemoveAll(d => d.at <= Time.time && Due(due, d.obj));
            foreach (Object o in due) Object.DestroyImmediate(o);
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float m_until;
        public WaitForSecondsRealtime(float time) { m_until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < m_until;
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour m_owner;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        object m_wait;
        float m_until;
        internal bool m_done;
        internal int m_frame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }

        internal bool Ready(bool endOfFrame)
        {
            if (m_wait is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame) return false;
            switch (m_wait)
            {
                case WaitForSeconds _: return Time.time >= m_until;
                case Coroutine c: return c.m_done;
                default: return true;
            }
        }

        // Runs the routine to its next yield; a nested IEnumerator runs inside it to its end.
        internal void Advance()
        {
            m_frame = Time.frameCount;
            while (m_stack.Count > 0)
            {
                IEnumerator top = m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); break; }
                if (!moved) { m_stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { m_stack.Push(nested); continue; }
                m_wait = y;
                if (y is WaitForSeconds w) m_until = Time.time + w.m_Seconds;
                return;
            }
            m_done = true;
            m_owner.Forget(this);
        }
    }

    // The host's frames are the only clock: real time is the sum of the frames' unscaled deltas, so
    // timeouts behave the same in every run.
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float realtimeSinceStartup => unscaledTime;
        public static double realtimeSinceStartupAsDouble => s_unscaled;
        public static double unscaledTimeAsDouble => s_unscaled;
        static double s_time, s_unscaled;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            s_unscaled += dt;
            unscaledTime = (float)s_unscaled;
            deltaTime = dt * timeScale;
            s_time += deltaTime;
            time = (float)s_time;
        }
    }

    public static class Screen
    {
        static int s_width = 1920, s_height = 1080;
        public static int width { get => s_width; set => Resize(value, s_height); }
        public static int height { get => s_height; set => Resize(s_width, value); }

        // The host sets the screen size; root canvases follow.
        static void Resize(int width, int height)
        {
            if (width == s_width && height == s_height) return;
            s_width = width;
            s_height = height;
            foreach (Canvas c in Object.FindObjectsOfType<Canvas>())
                if (c.isRootCanvas) (c.transform as RectTransform)?.DimensionsChanged();
        }
    }

    public static class Application
    {
        public static event Action quitting;
        static bool s_focused = true;
        public static bool isFocused
        {
            get => s_focused;
            set
            {
                if (s_focused == value) return;
                s_focused = value;
                foreach (MonoBehaviour b in Object.FindObjectsOfType<MonoBehaviour>()) Messages.Send(b, "OnApplicationFocus", value);
            }
        }
        public static bool isBatchMode { get; set; }
        public static string persistentDataPath { get; set; } = System.IO.Path.GetTempPath();
        static bool s_quitting;
        public static RuntimePlatform platform { get; set; } = OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        // The host ends the game here: OnApplicationQuit goes to every behaviour, quitting is raised once,
        // then every object goes (OnDisable, OnDestroy).
        public static void Quit()
        {
            if (s_quitting) return;
            s_quitting = true;
            foreach (MonoBehaviour b in Object.FindObjectsOfType<MonoBehaviour>(true)) Messages.Send(b, "OnApplicationQuit");
            quitting?.Invoke();
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>(true))
                if (go.transform.parent == null) Object.DestroyImmediate(go);
        }
    }

    public enum LogType { Error, Warning, Log, Exception }

    public static class Debug
    {
        // Every line written through Debug goes here too (the host and the game stand-in may listen).
        public static event Action<LogType, string> logged;

        static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            Console.WriteLine("[" + type + "] " + text);
            logged?.Invoke(type, text);
        }

        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
    }
    // AddComponent adds the required component first (a Canvas turns its Transform into a RectTransform).
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }
}
