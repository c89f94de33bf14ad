// Stand-in for the Unity engine (UnityEngine): Time, the player loop (EngineLoop, stand-in only) and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        internal static double t, ut;
        internal static int frames;
        static float dt = EngineLoop.FrameSeconds, udt = EngineLoop.FrameSeconds;

        public static int frameCount => frames;
        public static float time => (float)t;
        public static float deltaTime => dt;
        public static float unscaledTime => (float)ut;
        public static float unscaledDeltaTime => udt;
        // Simulated: the frame loop's clock, not the wall clock.
        public static float realtimeSinceStartup => (float)ut;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => fixedDeltaTime > 0f ? (float)(Math.Floor(t / fixedDeltaTime) * fixedDeltaTime) : (float)t;

        internal static void Advance()
        {
            frames++;
            // Each frame adds exactly FrameSeconds to the clock, so unscaledDeltaTime and
            // deltaTime (before timeScale) never change with real elapsed time, unlike Unity,
            // where they are the measured length of the frame.
            udt = EngineLoop.FrameSeconds;
            dt = udt * Math.Max(0f, timeScale);
            ut += udt;
            t += dt;
        }
    }

    public class YieldInstruction : Il2CppSystem.Object
    {
        public YieldInstruction() { }
        public YieldInstruction(IntPtr ptr) : base(ptr) { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public class WaitForSecondsRealtime : YieldInstruction
    {
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new();
        internal bool done;
        internal EngineLoop.Wait wait;
        internal int minFrame;
        internal double until;
        internal Coroutine waitFor;
    }

    // Stand-in only: the host and the tests drive the engine's player loop through this class.
    public static class EngineLoop
    {
        public const float FrameSeconds = 1f / 90f;
        internal enum Wait { NextFrame, Seconds, Realtime, EndOfFrame, Routine }

        internal static readonly List<MonoBehaviour> Behaviours = new();
        static readonly List<Coroutine> routines = new();
        static readonly List<(Object obj, double at)> pendingDestroy = new();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();
        internal static bool InFrame;
        static bool pastLateUpdate;

        // One frame: input, time, Start/Update, coroutines, LateUpdate, end-of-frame coroutines, destroys.
        public static void Frame()
        {
            InputSystem.InputSystem.Update();
            Time.Advance();
            InFrame = true; pastLateUpdate = false;
            try
            {
                MonoBehaviour[] list = Behaviours.ToArray();
                foreach (MonoBehaviour mb in list)
                    if (!mb.startSent && Runs(mb)) { mb.startSent = true; Send(mb, "Start"); }
                // FixedUpdate is never sent by this stub, unlike Unity, which calls it in
                // fixed-time steps before Update.
                foreach (MonoBehaviour mb in list) if (mb.startSent && Runs(mb)) Send(mb, "Update");
                StepRoutines(false);
                Animations.ParentConstraint.EvaluateAll();
                foreach (MonoBehaviour mb in Behaviours.ToArray()) if (mb.startSent && Runs(mb)) Send(mb, "LateUpdate");
                pastLateUpdate = true;
                StepRoutines(true);
            }
            finally
            {
                InFrame = false;
                FlushDestroys();
            }
        }

        // Sends OnApplicationQuit to every behaviour, as the engine does when the player quits.
        public static void Quit()
        {
            foreach (MonoBehaviour mb in Behaviours.ToArray())
                if (!mb.isDestroyed && mb.gameObject is not null) Send(mb, "OnApplicationQuit");
        }

        static bool Runs(MonoBehaviour mb) => !mb.isDestroyed && mb.isActiveAndEnabled;

        // Calls a message method (private or public, declared on the type or a base) if there is one;
        // exceptions are printed like the engine's console and do not stop the loop.
        internal static void Send(MonoBehaviour mb, string message)
        {
            Type type = mb.GetType();
            if (!methods.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, message)] = m;
            }
            if (m == null) return;
            try
            {
                object r = m.Invoke(mb, null);
                if (r is IEnumerator e && message == "Start") mb.StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
            catch (Exception ex) { Debug.LogException(ex); }
        }

        internal static void DestroyLater(Object obj, float delay)
        {
            if (!pendingDestroy.Any(p => ReferenceEquals(p.obj, obj))) pendingDestroy.Add((obj, Time.t + delay));
        }
        static void FlushDestroys()
        {
            foreach (var p in pendingDestroy.ToArray())
                if (p.at <= Time.t || p.obj.isDestroyed) { pendingDestroy.Remove(p); Object.DestroyNow(p.obj); }
        }

        // ---- coroutines ----
        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator e)
        {
            var c = new Coroutine { owner = owner, root = e };
            c.stack.Push(e);
            routines.Add(c);
            Step(c);  // runs up to the first yield right away, as the engine does
            return c;
        }

        internal static void StopRoutines(Func<Coroutine, bool> which)
        {
            foreach (Coroutine c in routines.ToArray()) if (which(c)) Finish(c);
        }
        static void Finish(Coroutine c) { c.done = true; routines.Remove(c); }

        static void StepRoutines(bool endOfFrame)
        {
            foreach (Coroutine c in routines.ToArray())
            {
                if (c.done) continue;
                if (c.owner.isDestroyed) { Finish(c); continue; }
                if ((c.wait == Wait.EndOfFrame) != endOfFrame || Time.frames < c.minFrame) continue;
                bool ready = c.wait switch
                {
                    Wait.Seconds => Time.t >= c.until,
                    Wait.Realtime => Time.ut >= c.until,
                    Wait.Routine => c.waitFor.done,
                    _ => true,
                };
                if (ready) Step(c);
            }
        }

        static void Step(Coroutine c)
        {
            while (!c.done)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Finish(c); return; }
                if (c.done) return;
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) { Finish(c); return; }
                    continue;
                }
                c.minFrame = Time.frames + 1;
                switch (top.Current)
                {
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    case Coroutine other:
                        if (other.done) continue;
                        c.wait = Wait.Routine; c.waitFor = other; return;
                    case WaitForSeconds w: c.wait = Wait.Seconds; c.until = Time.t + w.seconds; return;
                    case WaitForSecondsRealtime w: c.wait = Wait.Realtime; c.until = Time.ut + w.waitTime; return;
                    case WaitForEndOfFrame:
                        c.wait = Wait.EndOfFrame;
                        if (InFrame && !pastLateUpdate) c.minFrame = Time.frames;  // later in this same frame
                        return;
                    default: c.wait = Wait.NextFrame; return;
                }
            }
        }
    }
}
