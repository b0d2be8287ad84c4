// The frame loop that plays Unity's part: script callbacks in Unity's order, coroutines, destruction, scene loads.
// Not Unity API: the host (example/) and tests drive it (RegisterScene, CreatePrefab, Step, Run, Reset).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        /// <summary>Seconds of unscaled time that each frame advances.</summary>
        public static float frameTime = 1f / 60f;

        /// <summary>Errors and exceptions logged since the last Reset (Debug.LogError, LogException, script exceptions).</summary>
        public static readonly List<string> errors = new List<string>();

        public static bool quitRequested { get; internal set; }

        /// <summary>
        /// When set, each frame also takes <see cref="frameTime"/> of wall-clock time, as a running game does, so that
        /// other processes (the helper programs) keep pace with the game's clock. Game time stays the fixed step.
        /// </summary>
        public static bool paceToRealTime;

        static readonly System.Diagnostics.Stopwatch _wallClock = System.Diagnostics.Stopwatch.StartNew();
        static double _nextFrameAt;

        // Hooks for other stand-ins of this assembly (tweens, audio clocks, input state).
        internal static event Action beforeUpdate;
        internal static event Action afterUpdate;
        internal static event Action lateUpdate;
        internal static event Action onReset;

        static readonly List<GameObject> _objects = new List<GameObject>();
        static readonly List<MonoBehaviour> _startQueue = new List<MonoBehaviour>();
        static readonly List<Object> _destroyQueue = new List<Object>();
        static readonly List<(Object target, float time)> _timedDestroys = new List<(Object, float)>();
        static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        static readonly Dictionary<string, Action<Scene>> _sceneBuilders = new Dictionary<string, Action<Scene>>();
        static readonly List<(string name, LoadSceneMode mode, AsyncOperation operation)> _pendingLoads = new List<(string, LoadSceneMode, AsyncOperation)>();
        static readonly List<(SceneData scene, AsyncOperation operation)> _pendingUnloads = new List<(SceneData, AsyncOperation)>();
        internal static readonly List<SceneData> loadedScenes = new List<SceneData>();
        internal static SceneData activeScene;
        internal static SceneData DontDestroyOnLoadScene = new SceneData("DontDestroyOnLoad", -1);
        static SceneData _buildingScene;
        static int _deferDepth;
        static readonly List<GameObject> _deferred = new List<GameObject>();
        static float _fixedAccumulator;
        static int _nextBuildIndex;

        static EngineHost() => Reset();

        // ---- Host API ----

        /// <summary>Registers what a scene file would hold: the builder creates the scene's objects when the scene loads.</summary>
        public static void RegisterScene(string name, Action<Scene> builder) => _sceneBuilders[name] = builder;

        /// <summary>Objects created inside <paramref name="build"/> are a prefab asset: outside every scene, never awake, cloned by Instantiate.</summary>
        public static GameObject CreatePrefab(string name, Action<GameObject> build = null)
        {
            bool previous = BuildingPrefab;
            BuildingPrefab = true;
            try
            {
                var root = new GameObject(name);
                build?.Invoke(root);
                return root;
            }
            finally
            {
                BuildingPrefab = previous;
            }
        }

        internal static bool BuildingPrefab { get; private set; }

        /// <summary>Runs frames until <paramref name="until"/> holds, the program quits, or <paramref name="maxFrames"/> have run. Returns the frames run.</summary>
        public static int Run(int maxFrames, Func<bool> until = null)
        {
            int frames = 0;
            while (frames < maxFrames && !quitRequested && (until == null || !until()))
            {
                Step();
                frames++;
            }
            return frames;
        }

        /// <summary>One frame: starts, fixed updates, updates, coroutines, late updates, end of frame, destruction.</summary>
        public static void Step()
        {
            if (paceToRealTime)
            {
                double now = _wallClock.Elapsed.TotalSeconds;
                if (_nextFrameAt > now) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(_nextFrameAt - now));
                _nextFrameAt = Math.Max(now, _nextFrameAt) + frameTime;
            }
            Time.frameCount++;
            Time.unscaledDeltaTime = frameTime;
            Time.deltaTime = frameTime * Time.timeScale;
            Time.unscaledTime += frameTime;
            // Real time since startup advances by the fixed frame step, even when paceToRealTime
            // sleeps, whereas Unity reads it from the wall clock.
            Time.realtimeSinceStartup += frameTime;
            Time.time += Time.deltaTime;
            beforeUpdate?.Invoke();

            ProcessSceneOperations();
            // As Unity's preloading step does, a finished load hands on to the code waiting for it before the loaded
            // scene's objects start.
            ResumeCoroutines(Coroutine.Wait.Async);
            RunPendingStarts();

            _fixedAccumulator += Time.deltaTime;
            float frameDelta = Time.deltaTime;
            // Every whole fixed step the accumulator holds runs in this frame, however many there
            // are; Unity caps a frame's time by Time.maximumDeltaTime, which bounds how many
            // FixedUpdate calls one frame makes.
            while (Time.fixedDeltaTime > 0f && _fixedAccumulator >= Time.fixedDeltaTime)
            {
                _fixedAccumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                CallOnAll("FixedUpdate");
                Time.inFixedTimeStep = false;
                ResumeCoroutines(Coroutine.Wait.FixedUpdate);
                RunPendingStarts();
            }
            Time.deltaTime = frameDelta;

            RunPendingStarts();
            CallOnAll("Update");
            afterUpdate?.Invoke();
            foreach (var timed in _timedDestroys.Where(d => d.time <= Time.time).ToList())
            {
                _timedDestroys.Remove(timed);
                if (!timed.target.destroyed) _destroyQueue.Add(timed.target);
            }
            ResumeCoroutines(Coroutine.Wait.NextFrame, Coroutine.Wait.Seconds, Coroutine.Wait.Coroutine, Coroutine.Wait.Async);
            CallOnAll("LateUpdate");
            lateUpdate?.Invoke();
            ResumeCoroutines(Coroutine.Wait.EndOfFrame);
            ProcessDestroyQueue();
        }

        /// <summary>Clears the world: objects, scenes, builders, coroutines, clocks, logged errors, and the other stand-ins' state.</summary>
        public static void Reset()
        {
            foreach (GameObject go in _objects) foreach (GameObject d in go.SelfAndDescendants()) MarkDestroyed(d);
            _objects.Clear();
            _startQueue.Clear();
            _destroyQueue.Clear();
            _timedDestroys.Clear();
            _coroutines.Clear();
            _sceneBuilders.Clear();
            _pendingLoads.Clear();
            _pendingUnloads.Clear();
            loadedScenes.Clear();
            _deferred.Clear();
            _deferDepth = 0;
            _buildingScene = null;
            _fixedAccumulator = 0f;
            _nextBuildIndex = 0;
            quitRequested = false;
            paceToRealTime = false;
            errors.Clear();
            Time.Reset();
            // The random state is seeded with zero on every reset, so runs repeat; Unity seeds it
            // differently at each startup.
            Random.InitState(0);
            DontDestroyOnLoadScene = new SceneData("DontDestroyOnLoad", -1) { isLoaded = true };
            activeScene = new SceneData("Untitled", -1) { isLoaded = true };
            loadedScenes.Add(activeScene);
            onReset?.Invoke();
        }

        static void MarkDestroyed(GameObject go)
        {
            go.destroyed = true;
            foreach (Component c in go.components) c.destroyed = true;
        }

        // ---- Objects ----

        internal static SceneData SceneForNewObjects => _buildingScene ?? activeScene;

        internal static void Register(GameObject go, SceneData scene)
        {
            go.sceneData = scene;
            _objects.Add(go);
            if (_deferDepth > 0) _deferred.Add(go);
        }

        internal static IEnumerable<GameObject> AllGameObjects() => _objects.Where(go => !go.destroyed).ToList();

        internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
        {
            foreach (GameObject go in AllGameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) { yield return go; continue; }
                foreach (Component c in go.components.ToList())
                {
                    if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
                }
            }
        }

        sealed class Deferral : IDisposable
        {
            public void Dispose()
            {
                if (--_deferDepth > 0) return;
                var pending = _deferred.ToList();
                _deferred.Clear();
                foreach (GameObject go in pending) Activate(go);
            }
        }

        /// <summary>While open, new components do not awake; on close every active new object awakes, as a loaded scene or a clone does.</summary>
        internal static IDisposable DeferActivation()
        {
            _deferDepth++;
            return new Deferral();
        }

        internal static Dictionary<GameObject, bool> ActiveStates(GameObject root) =>
            root.SelfAndDescendants().ToDictionary(go => go, go => go.activeInHierarchy);

        internal static void ApplyActivationChanges(Dictionary<GameObject, bool> before)
        {
            foreach (var pair in before)
            {
                bool now = pair.Key.activeInHierarchy;
                if (now == pair.Value) continue;
                if (_deferDepth > 0) { if (now) _deferred.Add(pair.Key); continue; }
                if (now) Activate(pair.Key);
                else Deactivate(pair.Key);
            }
        }

        static void Activate(GameObject go)
        {
            foreach (Component c in go.components.ToList())
            {
                if (!(c is MonoBehaviour mb) || mb.destroyed || !go.activeInHierarchy) continue;
                if (!mb.awoken)
                {
                    mb.awoken = true;
                    Call(mb, "Awake");
                }
                if (mb.enabled && !mb.onEnableCalled && go.activeInHierarchy && !mb.destroyed) Enable(mb);
            }
        }

        static void Enable(MonoBehaviour mb)
        {
            mb.onEnableCalled = true;
            Call(mb, "OnEnable");
            if (!mb.started && !mb.startQueued)
            {
                mb.startQueued = true;
                _startQueue.Add(mb);
            }
        }

        static void Deactivate(GameObject go)
        {
            foreach (Component c in go.components.ToList())
            {
                if (!(c is MonoBehaviour mb)) continue;
                if (mb.onEnableCalled)
                {
                    mb.onEnableCalled = false;
                    Call(mb, "OnDisable");
                }
                StopAllCoroutines(mb);
            }
        }

        internal static void OnComponentAdded(Component component)
        {
            GameObject go = component.gameObject;
            if (!(component is MonoBehaviour) || !go.activeInHierarchy) return;
            if (_deferDepth > 0) { if (!_deferred.Contains(go)) _deferred.Add(go); return; }
            var mb = (MonoBehaviour)component;
            mb.awoken = true;
            Call(mb, "Awake");
            if (mb.enabled && go.activeInHierarchy && !mb.destroyed) Enable(mb);
        }

        internal static void OnEnabledChanged(Behaviour behaviour)
        {
            if (!(behaviour is MonoBehaviour mb) || _deferDepth > 0 || mb.gameObject == null || !mb.gameObject.activeInHierarchy) return;
            if (mb.enabled && !mb.onEnableCalled)
            {
                if (!mb.awoken) { mb.awoken = true; Call(mb, "Awake"); }
                Enable(mb);
            }
            else if (!mb.enabled && mb.onEnableCalled)
            {
                mb.onEnableCalled = false;
                Call(mb, "OnDisable");
            }
        }

        static void RunPendingStarts()
        {
            while (_startQueue.Count > 0)
            {
                var batch = _startQueue.ToList();
                _startQueue.Clear();
                foreach (MonoBehaviour mb in batch)
                {
                    mb.startQueued = false;
                    if (mb.started || mb.destroyed) continue;
                    if (!mb.isActiveAndEnabled) continue;
                    mb.started = true;
                    Call(mb, "Start");
                }
            }
        }

        static void CallOnAll(string message)
        {
            foreach (GameObject go in AllGameObjects())
            {
                foreach (Component c in go.components.ToList())
                {
                    if (c is MonoBehaviour mb && mb.started && !mb.destroyed && mb.isActiveAndEnabled) Call(mb, message);
                }
            }
        }

        // ---- Messages ----

        static readonly Dictionary<(Type, string), MethodInfo> _messageCache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo FindMessage(Type type, string message)
        {
            if (_messageCache.TryGetValue((type, message), out MethodInfo method)) return method;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) break;
            }
            _messageCache[(type, message)] = method;
            return method;
        }

        /// <summary>Calls a script message (Awake, Update, OnApplicationQuit...) if the script has it; an exception is logged, as Unity does.</summary>
        internal static void Call(MonoBehaviour mb, string message)
        {
            MethodInfo method = FindMessage(mb.GetType(), message);
            if (method == null) return;
            try
            {
                object result = method.Invoke(mb, null);
                // Any message that returns an IEnumerator is started as a coroutine while the
                // object is active, Awake and OnEnable included; Unity documents that those two
                // cannot act as coroutines.
                if (result is IEnumerator routine && mb.gameObject.activeInHierarchy) StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        internal static void CallAssetMessage(Object asset, string message)
        {
            MethodInfo method = FindMessage(asset.GetType(), message);
            try
            {
                method?.Invoke(asset, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        /// <summary>Sends a message with arguments (physics callbacks, SendMessage) to every script on the object that has it.</summary>
        internal static void SendMessage(GameObject go, string message, params object[] args)
        {
            Type[] types = args.Select(a => a?.GetType() ?? typeof(object)).ToArray();
            foreach (Component c in go.components.ToList())
            {
                // Disabled scripts are skipped here, while Unity documents that collision and
                // trigger messages are also sent to disabled MonoBehaviours.
                if (!(c is MonoBehaviour mb) || !mb.isActiveAndEnabled) continue;
                for (Type t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    MethodInfo method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, types, null)
                        ?? t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (method == null) continue;
                    try
                    {
                        object result = method.Invoke(mb, method.GetParameters().Length == 0 ? null : args);
                        if (result is IEnumerator routine) StartCoroutine(mb, routine);
                    }
                    catch (TargetInvocationException e)
                    {
                        Debug.LogException(e.InnerException ?? e);
                    }
                    break;
                }
            }
        }

        // ---- Coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner, routine = routine };
            coroutine.stack.Push(routine);
            _coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        internal static void StopCoroutine(Coroutine coroutine) => Finish(coroutine);

        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in _coroutines.Where(c => c.owner == (object)owner && c.routine == routine).ToList()) Finish(c);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in _coroutines.Where(c => c.owner == (object)owner).ToList()) Finish(c);
        }

        static void Finish(Coroutine coroutine)
        {
            coroutine.finished = true;
            _coroutines.Remove(coroutine);
        }

        static void Advance(Coroutine c)
        {
            c.lastStepFrame = Time.frameCount;
            c.wait = Coroutine.Wait.None;
            while (!c.finished)
            {
                IEnumerator top = c.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(c);
                    return;
                }
                if (c.finished) return;
                if (!moved)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) { Finish(c); return; }
                    continue;
                }
                switch (top.Current)
                {
                    case null:
                        c.wait = Coroutine.Wait.NextFrame;
                        return;
                    case WaitForSeconds w:
                        c.wait = Coroutine.Wait.Seconds;
                        c.resumeAt = Time.time + w.seconds;
                        return;
                    case WaitForEndOfFrame _:
                        c.wait = Coroutine.Wait.EndOfFrame;
                        return;
                    case WaitForFixedUpdate _:
                        c.wait = Coroutine.Wait.FixedUpdate;
                        return;
                    case Coroutine other:
                        if (other.finished) continue;
                        c.wait = Coroutine.Wait.Coroutine;
                        c.waitingFor = other;
                        return;
                    case AsyncOperation operation:
                        if (operation.isDone) continue;
                        c.wait = Coroutine.Wait.Async;
                        c.waitingOperation = operation;
                        return;
                    case IEnumerator nested:
                        c.stack.Push(nested);
                        continue;
                    default:
                        c.wait = Coroutine.Wait.NextFrame;
                        return;
                }
            }
        }

        static void ResumeCoroutines(params Coroutine.Wait[] kinds)
        {
            foreach (Coroutine c in _coroutines.ToList())
            {
                if (c.finished || !kinds.Contains(c.wait)) continue;
                if (c.owner == null || !c.owner.gameObject.activeInHierarchy) { Finish(c); continue; }
                bool sameFrame = c.lastStepFrame == Time.frameCount;
                bool ready;
                switch (c.wait)
                {
                    case Coroutine.Wait.NextFrame: ready = !sameFrame; break;
                    case Coroutine.Wait.Seconds: ready = !sameFrame && Time.time >= c.resumeAt; break;
                    case Coroutine.Wait.Coroutine: ready = c.waitingFor.finished; break;
                    case Coroutine.Wait.Async: ready = c.waitingOperation.isDone; break;
                    default: ready = true; break;
                }
                if (ready) Advance(c);
            }
        }

        // ---- Destruction ----

        internal static void RequestDestroy(Object obj, float delay)
        {
            if (delay > 0f) { _timedDestroys.Add((obj, Time.time + delay)); return; }
            if (obj.destroyRequested) return;
            obj.destroyRequested = true;
            _destroyQueue.Add(obj);
        }

        static void ProcessDestroyQueue()
        {
            while (_destroyQueue.Count > 0)
            {
                var batch = _destroyQueue.ToList();
                _destroyQueue.Clear();
                foreach (Object obj in batch) DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    var all = go.SelfAndDescendants().ToList();
                    foreach (GameObject d in all)
                    {
                        if (d.activeInHierarchy) Deactivate(d);
                    }
                    foreach (GameObject d in all)
                    {
                        foreach (Component c in d.components.ToList())
                        {
                            if (c is MonoBehaviour mb)
                            {
                                StopAllCoroutines(mb);
                                if (mb.awoken) Call(mb, "OnDestroy");
                            }
                        }
                    }
                    go.transform.DetachFromParentOnDestroy();
                    foreach (GameObject d in all)
                    {
                        MarkDestroyed(d);
                        _objects.Remove(d);
                    }
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component component:
                    if (component is MonoBehaviour behaviour)
                    {
                        if (behaviour.onEnableCalled)
                        {
                            behaviour.onEnableCalled = false;
                            Call(behaviour, "OnDisable");
                        }
                        StopAllCoroutines(behaviour);
                        if (behaviour.awoken) Call(behaviour, "OnDestroy");
                    }
                    component.gameObject?.components.Remove(component);
                    component.destroyed = true;
                    break;
                default:
                    // Other objects, such as ScriptableObject assets, are only marked destroyed;
                    // Unity also calls a ScriptableObject's OnDisable and OnDestroy when it is
                    // destroyed.
                    obj.destroyed = true;
                    break;
            }
        }

        // ---- Quit ----

        internal static void Quit()
        {
            if (quitRequested) return;
            quitRequested = true;
            // Only OnApplicationQuit is sent and every object stays alive; when Unity quits it
            // then disables and destroys all objects, so their OnDisable and OnDestroy follow.
            foreach (GameObject go in AllGameObjects())
            {
                foreach (Component c in go.components.ToList())
                {
                    if (c is MonoBehaviour mb && mb.awoken) Call(mb, "OnApplicationQuit");
                }
            }
        }

        // ---- Scenes ----

        internal static AsyncOperation LoadScene(string name, LoadSceneMode mode)
        {
            if (!_sceneBuilders.ContainsKey(name))
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            var operation = new AsyncOperation();
            _pendingLoads.Add((name, mode, operation));
            return operation;
        }

        internal static AsyncOperation UnloadScene(SceneData scene)
        {
            // Any loaded scene can be queued for unloading, the last one too, whereas Unity
            // refuses to unload the last loaded scene and logs an error.
            if (scene == null || !scene.isLoaded) return null;
            var operation = new AsyncOperation();
            _pendingUnloads.Add((scene, operation));
            return operation;
        }

        static void ProcessSceneOperations()
        {
            foreach (var unload in _pendingUnloads.ToList())
            {
                _pendingUnloads.Remove(unload);
                UnloadNow(unload.scene);
                unload.operation.Complete();
            }
            foreach (var load in _pendingLoads.ToList())
            {
                if (!load.operation.allowSceneActivation) { load.operation.progress = 0.9f; continue; }
                _pendingLoads.Remove(load);
                if (load.mode == LoadSceneMode.Single)
                {
                    foreach (SceneData scene in loadedScenes.ToList()) UnloadNow(scene);
                }
                // Build indices come from a counter that rises with each load, so reloading a
                // scene gives it a new index; in Unity a scene's build index is its fixed place in
                // the build settings.
                var loaded = new SceneData(load.name, _nextBuildIndex++) { isLoaded = true };
                loadedScenes.Add(loaded);
                if (load.mode == LoadSceneMode.Single || activeScene == null) activeScene = loaded;
                if (load.mode == LoadSceneMode.Single) Time.levelLoadTime = Time.time;
                SceneData previous = _buildingScene;
                _buildingScene = loaded;
                try
                {
                    using (DeferActivation())
                    {
                        _sceneBuilders[load.name](new Scene(loaded));
                    }
                }
                finally
                {
                    _buildingScene = previous;
                }
                SceneManager.RaiseSceneLoaded(new Scene(loaded), load.mode);
                load.operation.Complete();
            }
        }

        static void UnloadNow(SceneData scene)
        {
            foreach (GameObject go in AllGameObjects().Where(g => g.sceneData == scene && g.transform.parent == null).ToList()) DestroyNow(go);
            scene.isLoaded = false;
            loadedScenes.Remove(scene);
            if (activeScene == scene) activeScene = loadedScenes.FirstOrDefault();
            SceneManager.RaiseSceneUnloaded(new Scene(scene));
        }

        internal static IEnumerable<GameObject> RootObjects(SceneData scene) =>
            AllGameObjects().Where(go => go.sceneData == scene && go.transform.parent == null);
    }
}
