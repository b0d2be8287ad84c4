// Part of the engine stand-in: copies serialized fields as Unity's serializer would, for Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    internal static class Serializer
    {
        const int MaxDepth = 10;

        internal static object CreateInstance(Type type)
        {
            object instance = Activator.CreateInstance(type, true);
            FillDefaults(instance, 0);
            return instance;
        }

        /// <summary>
        /// As Unity's serializer does for a new script: serialized fields left null become "" for strings, empty arrays
        /// and lists, and new instances of [Serializable] classes (UnityEvents among them). Object references stay null.
        /// </summary>
        static void FillDefaults(object instance, int depth)
        {
            if (depth > MaxDepth) return;
            foreach (FieldInfo f in SerializedFields(instance.GetType()))
            {
                bool standIn = f.DeclaringType.Assembly == typeof(Object).Assembly;
                if (standIn && !typeof(UnityEventBase).IsAssignableFrom(f.FieldType)) continue;
                if (f.GetValue(instance) != null || f.IsDefined(typeof(SerializeReference), false) || !IsSerializable(f.FieldType, f)) continue;
                Type type = f.FieldType;
                if (type == typeof(string)) f.SetValue(instance, "");
                else if (type.IsArray) f.SetValue(instance, Array.CreateInstance(type.GetElementType(), 0));
                else if (!type.IsValueType && !type.IsAbstract && !typeof(Object).IsAssignableFrom(type))
                {
                    object value = Activator.CreateInstance(type, true);
                    FillDefaults(value, depth + 1);
                    f.SetValue(instance, value);
                }
            }
        }

        static readonly Dictionary<Type, FieldInfo[]> _fieldCache = new Dictionary<Type, FieldInfo[]>();

        /// <summary>
        /// The fields Unity serializes: public or [SerializeField]/[SerializeReference], not static, readonly or [NonSerialized].
        /// The stand-ins' own components keep their state in plain fields, so all of theirs count (but Transform's hierarchy links).
        /// </summary>
        internal static FieldInfo[] SerializedFields(Type type)
        {
            if (_fieldCache.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(Transform); t = t.BaseType)
            {
                bool standIn = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
                    if (standIn || f.IsPublic || f.IsDefined(typeof(SerializeField), false) || f.IsDefined(typeof(SerializeReference), false)) list.Add(f);
                }
            }
            fields = list.ToArray();
            _fieldCache[type] = fields;
            return fields;
        }

        internal static void CopySerializedFields(object source, object target, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in SerializedFields(source.GetType()))
            {
                if (IsSerializable(f.FieldType, f)) f.SetValue(target, CopyValue(f.GetValue(source), map, 0));
            }
        }

        static bool IsSerializable(Type type, FieldInfo field)
        {
            if (field != null && field.IsDefined(typeof(SerializeReference), false)) return true;
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type)) return true;
            if (typeof(Delegate).IsAssignableFrom(type)) return false;
            if (type.IsArray) return type.GetArrayRank() == 1 && IsSerializable(type.GetElementType(), null);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializable(type.GetGenericArguments()[0], null);
            if (type.IsGenericType && !typeof(UnityEventBase).IsAssignableFrom(type)) return false;
            return type.IsDefined(typeof(SerializableAttribute), false) || typeof(UnityEventBase).IsAssignableFrom(type);
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null:
                    // A null field stays null in the copy here, unlike Unity's Instantiate, which
                    // gives a null string an empty string, a null array or list an empty one, and
                    // a null [Serializable] class field a new instance.
                    return null;
                case Object unityObject:
                    return map.TryGetValue(unityObject, out Object mapped) ? mapped : unityObject;
                case string _:
                    return value;
                case UnityEventBase unityEvent:
                    return unityEvent.CloneFor(map);
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum) return value;
            if (depth > MaxDepth) return null;
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list) copy.Add(CopyValue(item, map, depth + 1));
                return copy;
            }
            if (type.Assembly == typeof(Object).Assembly && type.IsValueType) return value;
            // The copy is made from the value's runtime type, so a derived instance in a plain
            // [Serializable] field stays derived; Unity copies such a field as its declared type.
            // An instance reached through two [SerializeReference] fields becomes two separate
            // copies here, where Unity keeps one shared copy.
            object clone = CreateInstance(type);
            foreach (FieldInfo f in SerializedFields(type))
            {
                if (IsSerializable(f.FieldType, f)) f.SetValue(clone, CopyValue(f.GetValue(value), map, depth + 1));
            }
            return clone;
        }

        /// <summary>A delegate whose target is inside the cloned hierarchy is re-pointed at the clone, as a persistent listener is.</summary>
        internal static Delegate Retarget(Delegate listener, Dictionary<Object, Object> map)
        {
            if (listener.Target is Object target && map.TryGetValue(target, out Object clone))
                return Delegate.CreateDelegate(listener.GetType(), clone, listener.Method);
            // A lambda stands for a persistent call with its own arguments: the objects it names inside the clone are their copies.
            if (listener.Target != null && listener.Target.GetType().IsDefined(typeof(CompilerGeneratedAttribute), false))
            {
                object closure = RuntimeHelpers.GetUninitializedObject(listener.Target.GetType());
                foreach (FieldInfo f in listener.Target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    object value = f.GetValue(listener.Target);
                    f.SetValue(closure, value is Object o && map.TryGetValue(o, out Object copy) ? copy : value);
                }
                return Delegate.CreateDelegate(listener.GetType(), closure, listener.Method);
            }
            return listener;
        }
    }
}
