// Stand-in for UnityEngine.SceneManagement: scenes are built by builders that the host registered (EngineHost.RegisterScene).
using System;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData data;

        internal Scene(SceneData data) => this.data = data;

        public string name => data?.name;
        public int buildIndex => data?.buildIndex ?? -1;
        public bool isLoaded => data != null && data.isLoaded;
        public bool IsValid() => data != null;
        public int rootCount => data == null ? 0 : EngineHost.RootObjects(data).Count();
        /// <summary>
        /// For an invalid scene this stub returns an empty array, unlike Unity, which throws an
        /// ArgumentException when asked for the roots of a scene that is not loaded.
        /// </summary>
        public GameObject[] GetRootGameObjects() => data == null ? new GameObject[0] : EngineHost.RootObjects(data).ToArray();

        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
        public bool Equals(Scene other) => data == other.data;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => data?.GetHashCode() ?? 0;
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        public static int sceneCount => EngineHost.loadedScenes.Count;

        public static Scene GetActiveScene() => new Scene(EngineHost.activeScene);

        public static bool SetActiveScene(Scene scene)
        {
            if (scene.data == null || !scene.data.isLoaded) return false;
            EngineHost.activeScene = scene.data;
            return true;
        }

        public static Scene GetSceneByName(string name) => new Scene(EngineHost.loadedScenes.FirstOrDefault(s => s.name == name));

        public static Scene GetSceneAt(int index) => new Scene(EngineHost.loadedScenes[index]);

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => EngineHost.LoadScene(sceneName, mode);

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => EngineHost.LoadScene(sceneName, mode);

        public static AsyncOperation UnloadSceneAsync(Scene scene) => EngineHost.UnloadScene(scene.data);

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));

        internal static void RaiseSceneLoaded(Scene scene, LoadSceneMode mode) => sceneLoaded?.Invoke(scene, mode);
        internal static void RaiseSceneUnloaded(Scene scene) => sceneUnloaded?.Invoke(scene);
    }
}

namespace UnityEngine
{
    internal sealed class SceneData
    {
        public readonly string name;
        public readonly int buildIndex;
        public bool isLoaded;

        public SceneData(string name, int buildIndex)
        {
            this.name = name;
            this.buildIndex = buildIndex;
        }
    }
}
