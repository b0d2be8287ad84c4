// Stand-in for UnityEngine.Events: UnityEvent with 0 to 3 arguments and its UnityAction delegates.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    /// <summary>
    /// Each event keeps its listeners as delegates in one list and calls them in the order they
    /// were added.
    /// </summary>
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    [Serializable]
    public abstract class UnityEventBase
    {
        [SerializeField] internal List<Delegate> listeners = new List<Delegate>();

        protected void Add(Delegate listener) => listeners.Add(listener);
        protected void Remove(Delegate listener)
        {
            // Only the last equal delegate is removed, unlike Unity, which removes every matching
            // listener.
            int index = listeners.FindLastIndex(l => l.Equals(listener));
            if (index >= 0) listeners.RemoveAt(index);
        }
        protected IEnumerable<T> Snapshot<T>() where T : Delegate => listeners.Cast<T>().ToList();

        public void RemoveAllListeners() => listeners.Clear();

        /// <summary>A copy for a cloned object; listeners on objects inside the clone point at their copies, as persistent calls do.</summary>
        internal UnityEventBase CloneFor(Dictionary<Object, Object> map)
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType(), true);
            Serializer.CopySerializedFields(this, copy, map);
            // Runtime listeners carry into clones here, while Unity's Instantiate copies only
            // persistent calls.
            copy.listeners = listeners.Select(l => Serializer.Retarget(l, map)).ToList();
            return copy;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { foreach (UnityAction call in Snapshot<UnityAction>()) call(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in Snapshot<UnityAction<T0>>()) call(arg0); }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1) { foreach (UnityAction<T0, T1> call in Snapshot<UnityAction<T0, T1>>()) call(arg0, arg1); }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) { foreach (UnityAction<T0, T1, T2> call in Snapshot<UnityAction<T0, T1, T2>>()) call(arg0, arg1, arg2); }
    }
}
