// Stand-in for Il2CppInterop and the game's Il2CppSystem collections, which come with the loader and
// can't be had here: every engine object has a native pointer, and the collections are plain .NET ones.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime
{
    /// <summary>Hands out the stand-in native pointers, one for each new object.</summary>
    public static class Pointers
    {
        static long last;
        public static IntPtr Next() => (IntPtr)Interlocked.Increment(ref last);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public IntPtr Pointer { get; }
        public Il2CppObjectBase() => Pointer = Runtime.Pointers.Next();
        /// <summary>Another wrapper over an object that already has this pointer.</summary>
        public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }

    public class Dictionary<K, V> : System.Collections.Generic.Dictionary<K, V>
    {
        public new Enumerator GetEnumerator() => new Enumerator(this);

        public new class Enumerator
        {
            System.Collections.Generic.Dictionary<K, V>.Enumerator e;
            internal Enumerator(System.Collections.Generic.Dictionary<K, V> d) => e = d.GetEnumerator();
            public bool MoveNext() => e.MoveNext();
            public KeyValuePair<K, V> Current => new KeyValuePair<K, V> { Key = e.Current.Key, Value = e.Current.Value };
        }
    }

    public class KeyValuePair<K, V>
    {
        public K Key;
        public V Value;
    }
}
