// Stand-in for Il2CppInterop and the Il2CppSystem collections, the bridge between the game's IL2CPP
// code and managed plugins. Here everything is managed already: casts are checked casts, delegates
// are rebuilt on the same target and method, and the collections are the ordinary ones.
using System;

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        /// <summary>A delegate of type T on the same target and method.</summary>
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Delegate =>
            (T)Delegate.CreateDelegate(typeof(T), @delegate.Target, @delegate.Method);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        /// <summary>This object as T, or null when it isn't one.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>Wraps an array; the conversion from T[] shares it.</summary>
    public sealed class Il2CppStructArray<T> where T : struct
    {
        private readonly T[] _items;

        public Il2CppStructArray(long size)
        {
            _items = new T[size];
        }

        private Il2CppStructArray(T[] items)
        {
            _items = items;
        }

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public static implicit operator Il2CppStructArray<T>(T[] items) => new Il2CppStructArray<T>(items);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
    }

    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue>
    {
    }
}
