// Stand-in for Il2CppInterop's runtime and its wrappers of the game's IL2CPP collections
// (Il2CppSystem.Collections.Generic): plain managed objects with the members the plug-in calls.
using System;
using System.Collections;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes;
using SCG = System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>Base of every game object: a pointer of its own, and a checked cast.</summary>
    public abstract class Il2CppObjectBase
    {
        private static long lastPointer;

        /// <summary>
        /// Each object takes the next number of one shared counter as its pointer, starting at 1,
        /// so pointers are unique and never zero but lead to no memory, unlike Il2CppInterop, where
        /// Pointer is the address of the native IL2CPP object.
        /// </summary>
        public IntPtr Pointer { get; } = new IntPtr(Interlocked.Increment(ref lastPointer));

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppReferenceArray<T> : Il2CppObjectBase, SCG.IEnumerable<T>
    {
        private readonly T[] items;

        public Il2CppReferenceArray(T[] items) => this.items = items;

        public SCG.IEnumerator<T> GetEnumerator() => ((SCG.IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppObjectBase, SCG.IEnumerable<T>
    {
        private readonly SCG.List<T> items = new();

        public int Count => items.Count;
        public T this[int index] => items[index];

        public void Add(T item) => items.Add(item);
        public bool Remove(T item) => items.Remove(item);
        public void Clear() => items.Clear();

        public SCG.List<T>.Enumerator GetEnumerator() => items.GetEnumerator();
        SCG.IEnumerator<T> SCG.IEnumerable<T>.GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class Dictionary<TKey, TValue> : Il2CppObjectBase
    {
        private readonly SCG.Dictionary<TKey, TValue> items = new();

        public int Count => items.Count;
        public TValue this[TKey key]
        {
            get => items[key];
            set => items[key] = value;
        }

        public bool ContainsKey(TKey key) => items.ContainsKey(key);
        public Enumerator GetEnumerator() => new(items.GetEnumerator());

        public class Enumerator
        {
            private SCG.Dictionary<TKey, TValue>.Enumerator inner;

            internal Enumerator(SCG.Dictionary<TKey, TValue>.Enumerator inner) => this.inner = inner;

            public SCG.KeyValuePair<TKey, TValue> Current => inner.Current;
            public bool MoveNext() => inner.MoveNext();
        }
    }

    public class HashSet<T> : Il2CppObjectBase, SCG.IEnumerable<T>
    {
        private readonly SCG.HashSet<T> items = new();

        public int Count => items.Count;

        public bool Add(T item) => items.Add(item);
        public Enumerator GetEnumerator() => new(items.GetEnumerator());
        SCG.IEnumerator<T> SCG.IEnumerable<T>.GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

        public class Enumerator
        {
            private SCG.HashSet<T>.Enumerator inner;

            internal Enumerator(SCG.HashSet<T>.Enumerator inner) => this.inner = inner;

            public T Current => inner.Current;
            public bool MoveNext() => inner.MoveNext();
        }
    }
}
