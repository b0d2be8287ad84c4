// Stand-in for UnityEngine.MonoBehaviour: script lifecycle flags and coroutines, driven by EngineHost's frame loop.
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;
        internal bool startQueued;
        internal bool onEnableCalled;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new System.NullReferenceException("routine is null");
            if (gameObject == null || !gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            return EngineHost.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) EngineHost.StopCoroutine(routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            if (routine != null) EngineHost.StopCoroutine(this, routine);
        }

        public void StopAllCoroutines() => EngineHost.StopAllCoroutines(this);

        public static void print(object message) => Debug.Log(message);
    }
}
