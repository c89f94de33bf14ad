// Stand-in for Il2CppInterop (Il2CppInterop.Runtime, InteropTypes, arrays) and the Il2CppSystem base types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Il2CppInterop.Runtime.Attributes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long nextHandle = 0x10000;
        internal static IntPtr NewHandle() => new IntPtr(Interlocked.Add(ref nextHandle, 16));

        readonly IntPtr pointer;
        public Il2CppObjectBase() { pointer = NewHandle(); }
        /// <summary>
        /// A zero pointer gets a fresh handle in this stub, whereas Il2CppInterop throws a
        /// NullReferenceException when asked to wrap a null native object.
        /// </summary>
        public Il2CppObjectBase(IntPtr ptr) { pointer = ptr != IntPtr.Zero ? ptr : NewHandle(); }

        // Stable unique handle of this object (the native object's address in the real runtime).
        public IntPtr Pointer => pointer;
        /// <summary>
        /// Here the check goes by the managed wrapper's own type, while Il2CppInterop checks the
        /// native object's IL2CPP class, so a wrapper made as a base type can be cast down to the
        /// real class there but not in this stub.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase
        {
            if (this is T same) return same;
            // An IL2CPP interface is a class here: a wrapper made from this object's Pointer when its class implements it.
            var impl = (Il2CppImplementsAttribute)Attribute.GetCustomAttribute(GetType(), typeof(Il2CppImplementsAttribute), true);
            return impl != null && Array.Exists(impl.Interfaces, i => typeof(T).IsAssignableFrom(i)) ? (T)Activator.CreateInstance(typeof(T), Pointer) : null;
        }
        public T Cast<T>() where T : Il2CppObjectBase
            => TryCast<T>() ?? throw new InvalidCastException($"Can't cast object of type {GetType().FullName} to type {typeof(T).FullName}");
        public Il2CppSystem.Type GetIl2CppType() => Il2CppSystem.Type.From(GetType());
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    // The IL2CPP interfaces a class implements (interfaces are wrapper classes under Il2CppInterop).
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class Il2CppImplementsAttribute : Attribute
    {
        public Il2CppImplementsAttribute(params System.Type[] interfaces) { Interfaces = interfaces; }
        public System.Type[] Interfaces { get; }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class IL2CPP
    {
        // Offset of a native field; the stand-in has no native layout, so every field sits at 0.
        public static uint il2cpp_field_get_offset(IntPtr field) => 0u;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : Il2CppObjectBase, IReadOnlyList<T>
    {
        protected readonly T[] items;
        public Il2CppArrayBase(T[] arr) { items = arr ?? Array.Empty<T>(); }
        public int Length => items.Length;
        public int Count => items.Length;
        public T this[int i] { get => items[i]; set => items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        public static implicit operator T[](Il2CppArrayBase<T> a) => a?.items;
        public static implicit operator Il2CppArrayBase<T>(T[] a) => a == null ? null : new Il2CppArrayBase<T>(a);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] arr) : base(arr) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] a) => a == null ? null : new Il2CppReferenceArray<T>(a);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] arr) : base(arr) { }
        public static implicit operator Il2CppStructArray<T>(T[] a) => a == null ? null : new Il2CppStructArray<T>(a);
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr ptr) : base(ptr) { }
    }

    public class Type : Object
    {
        readonly System.Type type;
        Type(System.Type t) { type = t; }
        public static Type From(System.Type t) => t == null ? null : new Type(t);
        public string Name => type.Name;
        public string FullName => type.FullName;
        public override string ToString() => type.FullName;
        public override bool Equals(object o) => o is Type t && t.type == type;
        public override int GetHashCode() => type.GetHashCode();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object
    {
        readonly System.Collections.Generic.List<T> items = new();
        public List() { }
        public List(IntPtr ptr) : base(ptr) { }
        public int Count => items.Count;
        public T this[int i] { get => items[i]; set => items[i] = value; }
        public void Add(T item) => items.Add(item);
        public bool Remove(T item) => items.Remove(item);
        public void RemoveAt(int i) => items.RemoveAt(i);
        public void Clear() => items.Clear();
        public bool Contains(T item) => items.Contains(item);
        public int IndexOf(T item) => items.IndexOf(item);
        public T[] ToArray() => items.ToArray();
        public Enumerator GetEnumerator() => new(items);

        public class Enumerator
        {
            readonly System.Collections.Generic.List<T> list; int index = -1;
            internal Enumerator(System.Collections.Generic.List<T> l) { list = l; }
            public T Current => list[index];
            /// <summary>
            /// MoveNext never checks whether the list changed, unlike the IL2CPP list's enumerator,
            /// which throws InvalidOperationException when the list is modified during enumeration.
            /// </summary>
            public bool MoveNext() => ++index < list.Count;
        }
    }
}
