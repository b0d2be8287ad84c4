// Stand-in for Zenject's DiContainer: bindings by contract type and id, looked up through parent containers, [Inject] filled by reflection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Zenject
{
    public class DiContainer
    {
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        sealed class Binding
        {
            public Type contract;
            public object id;
            public object instance;
        }

        readonly DiContainer _parent;
        readonly List<Binding> _bindings = new List<Binding>();

        public DiContainer() : this(null) { }

        DiContainer(DiContainer parent)
        {
            _parent = parent;
            // Every container resolves DiContainer to itself, so a sub-container's objects get the sub-container.
            Bind<DiContainer>().FromInstance(this);
        }

        public DiContainer CreateSubContainer() => new DiContainer(this);

        // ---- Bindings ----

        public ConcreteIdBinderGeneric<TContract> Bind<TContract>() => new ConcreteIdBinderGeneric<TContract>(this);

        internal void AddBinding(Type contract, object id, object instance) =>
            _bindings.Add(new Binding { contract = contract, id = id, instance = instance });

        /// <summary>Removes this container's bindings of the contract made without an id.</summary>
        public bool Unbind<TContract>() => UnbindId<TContract>(null);

        public bool UnbindId<TContract>(object identifier) =>
            _bindings.RemoveAll(b => b.contract == typeof(TContract) && Equals(b.id, identifier)) > 0;

        public bool HasBinding<TContract>() => Matches(typeof(TContract), null).Count > 0;

        // ---- Resolving ----

        public TContract Resolve<TContract>() => (TContract)Resolve(typeof(TContract), null, false, null);

        public TContract ResolveId<TContract>(object identifier) => (TContract)Resolve(typeof(TContract), identifier, false, null);

        /// <summary>The nearest container with a binding for the contract and id answers; its bindings must be exactly one.</summary>
        List<Binding> Matches(Type contract, object id)
        {
            for (DiContainer container = this; container != null; container = container._parent)
            {
                var found = container._bindings.Where(b => b.contract == contract && Equals(b.id, id)).ToList();
                if (found.Count > 0) return found;
            }
            return new List<Binding>();
        }

        /// <summary>
        /// Here a List&lt;T&gt; contract is looked up only as that exact type, so a List&lt;T&gt;
        /// member resolves only if a List&lt;T&gt; itself is bound. Zenject instead gathers every
        /// binding of T into the list.
        /// </summary>
        object Resolve(Type contract, object id, bool optional, string target)
        {
            var matches = Matches(contract, id);
            string what = $"'{contract.Name}'" + (id != null ? $" with id '{id}'" : "") + (target != null ? $" while injecting into '{target}'" : "");
            if (matches.Count > 1) throw new ZenjectException($"Found multiple matches when only one was expected for {what}");
            if (matches.Count == 0)
            {
                if (optional) return null;
                throw new ZenjectException($"Unable to resolve {what}");
            }
            return matches[0].instance;
        }

        // ---- Injection ----

        /// <summary>Fills the [Inject] fields and properties of the object's classes, base class first, then calls its [Inject] methods.</summary>
        public void Inject(object injectable)
        {
            var types = new List<Type>();
            for (Type t = injectable.GetType(); t != null && t != typeof(object); t = t.BaseType) types.Insert(0, t);

            foreach (Type type in types)
            {
                foreach (FieldInfo field in type.GetFields(Members))
                {
                    var inject = field.GetCustomAttribute<InjectAttribute>();
                    if (inject == null) continue;
                    object value = Resolve(field.FieldType, inject.Id, inject.Optional, $"{type.Name}.{field.Name}");
                    if (value != null) field.SetValue(injectable, value);
                }
                foreach (PropertyInfo property in type.GetProperties(Members))
                {
                    var inject = property.GetCustomAttribute<InjectAttribute>();
                    if (inject == null) continue;
                    object value = Resolve(property.PropertyType, inject.Id, inject.Optional, $"{type.Name}.{property.Name}");
                    if (value != null) property.SetValue(injectable, value);
                }
            }
            foreach (Type type in types)
            {
                foreach (MethodInfo method in type.GetMethods(Members))
                {
                    var inject = method.GetCustomAttribute<InjectAttribute>();
                    if (inject == null) continue;
                    // Each parameter is resolved without an id and takes its optionality from the
                    // method's [Inject]. Zenject also reads an [Inject] or [InjectOptional] placed
                    // on the parameter itself.
                    object[] arguments = method.GetParameters()
                        .Select(p => Resolve(p.ParameterType, null, inject.Optional, $"{type.Name}.{method.Name}({p.Name})"))
                        .ToArray();
                    method.Invoke(injectable, arguments);
                }
            }
        }

        /// <summary>Injects every MonoBehaviour on the object and below it, inactive ones too; a GameObjectContext takes its object and children for itself.</summary>
        public void InjectGameObject(GameObject gameObject)
        {
            var behaviours = new List<MonoBehaviour>();
            CollectInjectables(gameObject, behaviours);
            foreach (MonoBehaviour behaviour in behaviours) Inject(behaviour);
        }

        internal static void CollectInjectables(GameObject gameObject, List<MonoBehaviour> into)
        {
            var context = gameObject.GetComponent<GameObjectContext>();
            if (context != null)
            {
                into.Add(context);
                return;
            }
            into.AddRange(gameObject.GetComponents<MonoBehaviour>());
            CollectChildren(gameObject, into);
        }

        internal static void CollectChildren(GameObject gameObject, List<MonoBehaviour> into)
        {
            Transform transform = gameObject.transform;
            for (int i = 0; i < transform.childCount; i++) CollectInjectables(transform.GetChild(i).gameObject, into);
        }

        /// <summary>What a context does on start: binds the components its ZenjectBindings list, then injects everything.</summary>
        internal void BindAndInject(List<MonoBehaviour> behaviours)
        {
            foreach (ZenjectBinding binding in behaviours.OfType<ZenjectBinding>()) binding.BindInto(this);
            foreach (MonoBehaviour behaviour in behaviours) Inject(behaviour);
        }

        // ---- Instantiation ----

        public GameObject InstantiatePrefab(Object prefab) => InstantiatePrefab(prefab, null);

        /// <summary>As Zenject: the clone is made inactive, injected, then activated, so [Inject] members are set before Awake.</summary>
        public GameObject InstantiatePrefab(Object prefab, Transform parentTransform)
        {
            GameObject source = prefab is GameObject go ? go : ((Component)prefab).gameObject;
            bool wasActive = source.activeSelf;
            GameObject clone;
            source.SetActiveWithoutNotify(false);
            try
            {
                clone = Object.Instantiate(source, parentTransform);
            }
            finally
            {
                source.SetActiveWithoutNotify(wasActive);
            }
            InjectGameObject(clone);
            if (wasActive) clone.SetActive(true);
            return clone;
        }

        public T InstantiatePrefabForComponent<T>(Object prefab) => InstantiatePrefabForComponent<T>(prefab, null);

        public T InstantiatePrefabForComponent<T>(Object prefab, Transform parentTransform)
        {
            GameObject clone = InstantiatePrefab(prefab, parentTransform);
            T component = clone.GetComponentInChildren<T>(true);
            if (component == null) throw new ZenjectException($"Could not find component '{typeof(T).Name}' on prefab '{prefab.name}'");
            return component;
        }
    }

    /// <summary>The binding chain of Bind&lt;T&gt;(): an optional WithId, then FromInstance.</summary>
    public class ConcreteIdBinderGeneric<TContract>
    {
        readonly DiContainer _container;
        object _identifier;

        internal ConcreteIdBinderGeneric(DiContainer container) => _container = container;

        public ConcreteIdBinderGeneric<TContract> WithId(object identifier)
        {
            _identifier = identifier;
            return this;
        }

        /// <summary>
        /// The binding is recorded only here, so a Bind&lt;T&gt;() chain that never reaches
        /// FromInstance adds nothing. In Zenject a bare Bind&lt;T&gt;() still binds, creating new T
        /// instances on resolve.
        /// </summary>
        public void FromInstance(TContract instance) => _container.AddBinding(typeof(TContract), _identifier, instance);
    }
}
