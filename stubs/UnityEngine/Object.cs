// Stand-in for UnityEngine.Object: identity, destroyed-equals-null, Instantiate (cloning serialized fields), Destroy, Find.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int _nextInstanceId;
        readonly int _instanceId = ++_nextInstanceId;
        string _name = "";

        internal bool destroyed;
        internal bool destroyRequested;

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _instanceId;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || x.destroyed;
            bool yNull = y is null || y.destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object o) => !(o == null);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => _instanceId;
        public override string ToString() => $"{name} ({GetType().Name})";

        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object =>
            (T)Clone(original, parent, instantiateInWorldSpace, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Clone(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, position, rotation);

        static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceRoot = original is GameObject g ? g : original is Component c ? c.gameObject : null;
            if (sourceRoot == null)
            {
                // An asset (ScriptableObject, material, ...): a copy of its serialized state.
                var map = new Dictionary<Object, Object>();
                Object copy = (Object)Serializer.CreateInstance(original.GetType());
                map[original] = copy;
                Serializer.CopySerializedFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                return copy;
            }

            using (EngineHost.DeferActivation())
            {
                var map = new Dictionary<Object, Object>();
                GameObject cloneRoot = CloneHierarchy(sourceRoot, map);
                foreach (var pair in map.ToList())
                {
                    if (pair.Key is Component && !(pair.Key is Transform))
                        Serializer.CopySerializedFields(pair.Key, pair.Value, map);
                }
                cloneRoot.name = sourceRoot.name + "(Clone)";
                Transform t = cloneRoot.transform;
                if (parent != null) t.SetParent(parent, worldSpace);
                if (position.HasValue) t.position = position.Value;
                if (rotation.HasValue) t.rotation = rotation.Value;
                if (!position.HasValue && parent == null)
                {
                    t.position = sourceRoot.transform.position;
                    t.rotation = sourceRoot.transform.rotation;
                }
                return original is GameObject ? (Object)cloneRoot : map[original];
            }
        }

        static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name, source.transform.GetType() == typeof(Transform) ? Type.EmptyTypes : new[] { source.transform.GetType() });
            map[source] = clone;
            clone.tag = source.tag;
            clone.layer = source.layer;
            clone.SetActiveWithoutNotify(source.activeSelf);
            Transform st = source.transform, ct = clone.transform;
            map[st] = ct;
            ct.CopyLocalState(st);
            Serializer.CopySerializedFields(st, ct, map);
            foreach (Component component in source.GetComponents<Component>())
            {
                if (component is Transform) continue;
                Component copy = clone.AddComponent(component.GetType());
                map[component] = copy;
                if (component is Behaviour b) ((Behaviour)copy).SetEnabledWithoutNotify(b.enabled);
            }
            for (int i = 0; i < st.childCount; i++)
            {
                GameObject child = CloneHierarchy(st.GetChild(i).gameObject, map);
                child.transform.SetParentRaw(ct);
            }
            return clone;
        }

        // ---- Destroy ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            EngineHost.RequestDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is ignored, so assets are destroyed too. Unity refuses to destroy
        /// an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (obj == null) return;
            EngineHost.DestroyNow(obj);
        }

        /// <summary>
        /// A non-root object moves its whole root hierarchy here. Unity only warns for a non-root
        /// GameObject and moves nothing.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target is GameObject g ? g : target is Component c ? c.gameObject : null;
            if (go == null) return;
            go.transform.root.gameObject.MoveToScene(EngineHost.DontDestroyOnLoadScene);
        }

        // ---- Find ----

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object =>
            (T)EngineHost.FindObjects(typeof(T), includeInactive).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => EngineHost.FindObjects(type, false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            EngineHost.FindObjects(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => EngineHost.FindObjects(type, false).ToArray();
    }
}
