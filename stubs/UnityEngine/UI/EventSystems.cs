// Stand-in for the Unity engine (UnityEngine.EventSystems): UIBehaviour, EventSystem, pointer events, click handler.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public UIBehaviour() { }
        public UIBehaviour(IntPtr ptr) : base(ptr) { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        public EventSystem() { }
        public EventSystem(IntPtr ptr) : base(ptr) { }
        // As in Unity: the first enabled event system.
        public static EventSystem current
        {
            get { systems.RemoveAll(e => e == null); return systems.Find(e => e.isActiveAndEnabled); }
            set { systems.Remove(value); if (value != null) systems.Insert(0, value); }
        }
        void OnEnable() { if (!systems.Contains(this)) systems.Add(this); }
        void OnDisable() => systems.Remove(this);
    }

    public class BaseEventData : Il2CppSystem.Object
    {
        public BaseEventData(EventSystem eventSystem) { this.eventSystem = eventSystem; }
        public BaseEventData(IntPtr ptr) : base(ptr) { }
        public EventSystem eventSystem { get; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public PointerEventData(IntPtr ptr) : base(ptr) { }
        public InputButton button { get; set; }
    }

    // IL2CPP interfaces are classes under Il2CppInterop: TryCast<IPointerClickHandler>() gives a wrapper
    // around the same Pointer, whose calls go to the implementing object's method of that name.
    public class IEventSystemHandler : Il2CppSystem.Object
    {
        public IEventSystemHandler(IntPtr ptr) : base(ptr) { }
        protected void CallImpl(string method, params object[] args)
        {
            Object target = null;
            // The implementing object is found by scanning every loaded object for the same
            // Pointer on each call; Il2CppInterop instead calls the native interface method
            // directly.
            foreach (var o in Resources.FindObjectsOfTypeAll<Object>()) if (o.Pointer == Pointer) { target = o; break; }
            if (target == null) throw new NullReferenceException("no object behind " + GetType().Name);
            // Only the name and the argument count are matched, not parameter types, so the first
            // overload with that many parameters wins.
            var m = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length)
                ?? throw new MissingMethodException(target.GetType().Name, method);
            try { m.Invoke(target, args); } catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        }
    }

    public class IPointerClickHandler : IEventSystemHandler
    {
        public IPointerClickHandler(IntPtr ptr) : base(ptr) { }
        public virtual void OnPointerClick(PointerEventData eventData) => CallImpl(nameof(OnPointerClick), eventData);
    }
}
