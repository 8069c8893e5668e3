// Stand-in for Il2CppInterop and Il2CppSystem: the bridge MelonLoader puts between a mod and the
// game's native objects, which can't be had here. Plain managed objects play the native ones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static readonly Dictionary<IntPtr, Il2CppObjectBase> Native = new();
        static readonly ConditionalWeakTable<Il2CppObjectBase, object> Pointers = new();
        // Set when this is a wrapper made from a pointer: the object behind it.
        readonly Il2CppObjectBase _wrapped;

        public Il2CppObjectBase() { }
        /// <summary>
        /// A pointer that did not come from Pointer throws KeyNotFoundException in this stub,
        /// whereas Il2CppInterop wraps any native pointer.
        /// </summary>
        public Il2CppObjectBase(IntPtr pointer) { _wrapped = Native[pointer]; }

        /// <summary>
        /// Pointers here are small sequential numbers handed out on first use, not addresses of
        /// native objects as in Il2CppInterop.
        /// </summary>
        public IntPtr Pointer => _wrapped?.Pointer ?? (IntPtr)Pointers.GetValue(this, o =>
        {
            var pointer = new IntPtr(Native.Count + 1);
            Native[pointer] = o;
            return pointer;
        });

        public T TryCast<T>() where T : Il2CppObjectBase => (_wrapped ?? this) as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> : Il2CppSystem.Object where T : Il2CppObjectBase
    {
        readonly T[] _items;
        public Il2CppReferenceArray(long size) { _items = new T[size]; }
        public int Length => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate @delegate) where TIl2Cpp : InteropTypes.Il2CppObjectBase
            => (TIl2Cpp)Activator.CreateInstance(typeof(TIl2Cpp), @delegate);
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }

    public class Action<T> : Object
    {
        readonly System.Action<T> _action;
        public Action(System.Action<T> action) { _action = action; }
        public void Invoke(T arg) => _action(arg);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object, IEnumerable<T>
    {
        readonly System.Collections.Generic.List<T> _items = new();
        public int Count => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T item) => _items.Add(item);
        public void Clear() => _items.Clear();
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
