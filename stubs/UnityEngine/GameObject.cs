// Stand-in for UnityEngine.GameObject: components, activation (Awake/OnEnable/OnDisable in Unity's order), tags, layers, scenes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Each object keeps its Transform at index 0 of its component list, and other components
    /// follow it; adding a Transform type replaces the one at index 0. Objects made while the host
    /// is building a prefab are not registered with it and never count as active in the hierarchy.
    /// SetActive takes the host's record of active states before the change and hands it back so
    /// the host can apply what changed.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool _activeSelf = true;
        internal SceneData sceneData;
        internal bool isPrefabAsset;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            isPrefabAsset = EngineHost.BuildingPrefab;
            Type transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            var transform = (Transform)Serializer.CreateInstance(transformType);
            transform.Attach(this);
            this.components.Add(transform);
            if (!isPrefabAsset) EngineHost.Register(this, EngineHost.SceneForNewObjects);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
            }
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted here, unlike Unity, which throws when the tag is not defined in
        /// the Tag Manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any int is accepted, while Unity rejects layers outside 0 to 31 with an error.
        /// </summary>
        public int layer { get; set; }
        public Scene scene => new Scene(sceneData);

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (isPrefabAsset || destroyed) return false;
                for (Transform t = transform; t != null; t = t.parent)
                {
                    if (!t.gameObject._activeSelf) return false;
                }
                return true;
            }
        }

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            var before = EngineHost.ActiveStates(this);
            _activeSelf = value;
            EngineHost.ApplyActivationChanges(before);
        }

        internal void SetActiveWithoutNotify(bool value) => _activeSelf = value;

        internal void MoveToScene(SceneData scene)
        {
            foreach (GameObject go in SelfAndDescendants()) go.sceneData = scene;
        }

        internal IEnumerable<GameObject> SelfAndDescendants()
        {
            yield return this;
            Transform t = transform;
            for (int i = 0; i < t.childCount; i++)
            {
                foreach (GameObject go in t.GetChild(i).gameObject.SelfAndDescendants()) yield return go;
            }
        }

        // ---- Components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                // As Unity: a RectTransform takes the place of the Transform.
                if (componentType == transform.GetType()) return null;
                var replacement = (Transform)Serializer.CreateInstance(componentType);
                replacement.Attach(this);
                replacement.TakeOver(transform);
                components[0] = replacement;
                return replacement;
            }
            var component = (Component)Serializer.CreateInstance(componentType);
            component.Attach(this);
            components.Add(component);
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type needed in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                {
                    if (needed != null && GetComponent(needed) == null) AddComponent(needed);
                }
            }
            EngineHost.OnComponentAdded(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) =>
            components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive) =>
            ComponentsInChildren(type, includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            ComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        IEnumerable<Component> ComponentsInChildren(Type type, bool includeInactive)
        {
            foreach (GameObject go in SelfAndDescendants())
            {
                if (!includeInactive && !go.ActiveInOwnHierarchy()) continue;
                foreach (Component c in go.components)
                {
                    if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
                }
            }
        }

        bool ActiveInOwnHierarchy()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject._activeSelf) return false;
            }
            return true;
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var found = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
            {
                GameObject go = t.gameObject;
                if (!includeInactive && !go.ActiveInOwnHierarchy()) continue;
                found.AddRange(go.GetComponents<T>());
            }
            return found.ToArray();
        }

        // ---- Find ----

        public static GameObject Find(string name)
        {
            foreach (GameObject go in EngineHost.AllGameObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (name.Contains("/"))
                {
                    string path = name.TrimStart('/');
                    string[] parts = path.Split('/');
                    if (go.name != parts[0] || (name.StartsWith("/") && go.transform.parent != null)) continue;
                    Transform found = parts.Length == 1 ? go.transform : go.transform.Find(string.Join("/", parts.Skip(1)));
                    if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
                }
                else if (go.name == name)
                {
                    return go;
                }
            }
            return null;
        }

        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);

        /// <summary>
        /// An undefined tag gives null in this stub, unlike Unity, which throws for a tag that is
        /// not defined.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) =>
            EngineHost.AllGameObjects().FirstOrDefault(go => go.activeInHierarchy && go.tag == tag);

        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            EngineHost.AllGameObjects().Where(go => go.activeInHierarchy && go.tag == tag).ToArray();
    }
}
