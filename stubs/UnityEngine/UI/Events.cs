// Stand-in for the Unity engine (UnityEngine.Events): UnityAction and UnityEvent as Il2CppInterop exposes them.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    // Il2CppInterop delegate wrappers: System delegates convert implicitly.
    public sealed class UnityAction : Il2CppSystem.Object
    {
        readonly Action call;
        /// <summary>
        /// A UnityAction built from a pointer has no call here, so Invoke does nothing; under
        /// Il2CppInterop it runs the native delegate. The same holds for UnityAction&lt;T0&gt;.
        /// </summary>
        public UnityAction(IntPtr ptr) : base(ptr) { }
        UnityAction(Action a) { call = a; }
        public void Invoke() => call?.Invoke();
        public static implicit operator UnityAction(Action a) => a == null ? null : new UnityAction(a);
        internal bool Wraps(UnityAction other) => other != null && (ReferenceEquals(this, other) || (call != null && call.Equals(other.call)));
    }

    public sealed class UnityAction<T0> : Il2CppSystem.Object
    {
        readonly Action<T0> call;
        public UnityAction(IntPtr ptr) : base(ptr) { }
        UnityAction(Action<T0> a) { call = a; }
        public void Invoke(T0 arg0) => call?.Invoke(arg0);
        public static implicit operator UnityAction<T0>(Action<T0> a) => a == null ? null : new UnityAction<T0>(a);
        internal bool Wraps(UnityAction<T0> other) => other != null && (ReferenceEquals(this, other) || (call != null && call.Equals(other.call)));
    }

    public abstract class UnityEventBase : Il2CppSystem.Object
    {
        protected UnityEventBase() { }
        protected UnityEventBase(IntPtr ptr) : base(ptr) { }
        public abstract void RemoveAllListeners();
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public UnityEvent() { }
        public UnityEvent(IntPtr ptr) : base(ptr) { }
        public void AddListener(UnityAction call) { if (call != null) calls.Add(call); }
        public void RemoveListener(UnityAction call) => calls.RemoveAll(c => c.Wraps(call));
        public override void RemoveAllListeners() => calls.Clear();
        // Runs over a snapshot, so a listener may add or remove listeners.
        public void Invoke() { foreach (var c in calls.ToArray()) c.Invoke(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public UnityEvent() { }
        public UnityEvent(IntPtr ptr) : base(ptr) { }
        public void AddListener(UnityAction<T0> call) { if (call != null) calls.Add(call); }
        public void RemoveListener(UnityAction<T0> call) => calls.RemoveAll(c => c.Wraps(call));
        public override void RemoveAllListeners() => calls.Clear();
        public void Invoke(T0 arg0) { foreach (var c in calls.ToArray()) c.Invoke(arg0); }
    }
}
