// Stand-in for Unity.Collections: NativeArray<T> over a managed array (it may share a texture's pixels), Allocator, the job-field attributes.
using System;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeDisableParallelForRestrictionAttribute : Attribute { }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] _items;

        public NativeArray(int length, Allocator allocator) => _items = new T[length];

        /// <summary>Over an existing array without copying, as the texture stand-in hands out its pixel memory.</summary>
        internal NativeArray(T[] items) => _items = items;

        public int Length => _items?.Length ?? 0;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public void Dispose() => _items = null;
    }
}
