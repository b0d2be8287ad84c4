// Stand-in for UnityEngine.Pool.ObjectPool<T>: a real pool (a stack of released items, the create/get/release/destroy callbacks, the size cap).
using System;
using System.Collections.Generic;

namespace UnityEngine.Pool
{
    public class ObjectPool<T> : IDisposable where T : class
    {
        readonly Stack<T> _inactive;
        readonly Func<T> _createFunc;
        readonly Action<T> _actionOnGet;
        readonly Action<T> _actionOnRelease;
        readonly Action<T> _actionOnDestroy;
        readonly bool _collectionCheck;
        readonly int _maxSize;

        public ObjectPool(Func<T> createFunc, Action<T> actionOnGet = null, Action<T> actionOnRelease = null, Action<T> actionOnDestroy = null,
            bool collectionCheck = true, int defaultCapacity = 10, int maxSize = 10000)
        {
            if (maxSize <= 0) throw new ArgumentException("Max Size must be greater than 0", nameof(maxSize));
            _createFunc = createFunc ?? throw new ArgumentNullException(nameof(createFunc));
            _inactive = new Stack<T>(defaultCapacity);
            _actionOnGet = actionOnGet;
            _actionOnRelease = actionOnRelease;
            _actionOnDestroy = actionOnDestroy;
            _collectionCheck = collectionCheck;
            _maxSize = maxSize;
        }

        public int CountAll { get; private set; }
        public int CountActive => CountAll - CountInactive;
        public int CountInactive => _inactive.Count;

        public T Get()
        {
            T item;
            if (_inactive.Count == 0)
            {
                item = _createFunc();
                CountAll++;
            }
            else
            {
                item = _inactive.Pop();
            }
            _actionOnGet?.Invoke(item);
            return item;
        }

        public void Release(T element)
        {
            if (_collectionCheck && _inactive.Contains(element))
                throw new InvalidOperationException("Trying to release an object that has already been released to the pool.");
            _actionOnRelease?.Invoke(element);
            if (CountInactive < _maxSize)
            {
                _inactive.Push(element);
            }
            else
            {
                CountAll--;
                _actionOnDestroy?.Invoke(element);
            }
        }

        public void Clear()
        {
            foreach (T item in _inactive) _actionOnDestroy?.Invoke(item);
            _inactive.Clear();
            CountAll = 0;
        }

        public void Dispose() => Clear();
    }
}
