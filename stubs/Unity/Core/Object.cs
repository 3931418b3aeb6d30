// Stand-in for the Unity engine (UnityEngine.CoreModule): Object with instance ids, fake-null after Destroy,
// deferred Destroy and Instantiate as a deep clone of a GameObject tree.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int _nextId;
        // Every live object, in creation order (Resources.FindObjectsOfTypeAll).
        internal static readonly List<Object> Live = new List<Object>();

        private readonly int _id = ++_nextId;
        [SerializeField] private string m_Name = string.Empty;
        internal bool destroyed;

        protected Object() { Live.Add(this); }

        public virtual string name
        {
            get => m_Name;
            set => m_Name = value ?? string.Empty;
        }

        public int GetInstanceID() => _id;

        public static implicit operator bool(Object exists) => !IsNull(exists);
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x), yNull = IsNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        /// <summary>Destroys the object at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            Engine.PendingDestroy.Add(obj);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // Unity can instantiate any Object, such as a Material or a ScriptableObject; this
            // stub throws for everything that is neither a GameObject nor a Component.
            if (source == null) throw new NotSupportedException("Instantiate supports GameObjects and Components.");
            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneTree(source, map);
            foreach (var pair in map)
            {
                if (pair.Key is Component from) CopySerializedFields(from, (Component)pair.Value, map);
            }
            clone.name = source.name + "(Clone)";
            // The instantiateInWorldSpace flag is handed to SetParentNoActivation, which ignores
            // it, so the clone keeps the source's local values under the new parent; Unity, with
            // the flag set, adjusts them to keep the world pose.
            if (parent != null) clone.transform.SetParentNoActivation(parent, instantiateInWorldSpace);
            Engine.Changed();
            Engine.UpdateActivation(clone);
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source, source.transform.GetType());
            clone.name = source.name;
            map[source] = clone;
            map[source.transform] = clone.transform;
            foreach (var component in source.ComponentsInternal)
            {
                if (component is Transform) continue;
                var copy = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.Attach(copy);
                map[component] = copy;
            }
            for (int i = 0; i < source.transform.childCount; i++)
            {
                var child = CloneTree(source.transform.GetChild(i).gameObject, map);
                child.transform.SetParentNoActivation(clone.transform, false);
            }
            return clone;
        }

        // Copies public and [SerializeField] fields like Unity's serializer: references into the cloned tree point
        // at the clones, UnityEvents start empty (runtime listeners are not serialized).
        private static void CopySerializedFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(field)) continue;
                    if (TryCopyValue(field.GetValue(from), field.FieldType, map, out var value)) field.SetValue(to, value);
                }
            }
        }

        private static bool IsSerialized(FieldInfo field)
        {
            if (field.IsInitOnly || field.IsLiteral || field.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (typeof(Delegate).IsAssignableFrom(field.FieldType)) return false;
            return field.IsPublic || field.IsDefined(typeof(SerializeField), false);
        }

        private static bool TryCopyValue(object value, Type type, Dictionary<Object, Object> map, out object copy)
        {
            copy = value;
            if (value == null || value is string || type.IsPrimitive || type.IsEnum) return true;
            if (value is Object obj)
            {
                copy = map.TryGetValue(obj, out var mapped) ? mapped : obj;
                return true;
            }
            if (value is Events.UnityEventBase)
            {
                // Unity carries persistent listeners of a UnityEvent over to the clone; this stub
                // builds a fresh instance, so the clone's event starts with no listeners of any
                // kind.
                copy = Activator.CreateInstance(value.GetType(), true);
                return true;
            }
            Type actual = value.GetType();
            if (actual.IsArray)
            {
                var source = (Array)value;
                var array = Array.CreateInstance(actual.GetElementType(), source.Length);
                for (int i = 0; i < source.Length; i++)
                {
                    if (TryCopyValue(source.GetValue(i), actual.GetElementType(), map, out var element)) array.SetValue(element, i);
                }
                copy = array;
                return true;
            }
            if (actual.IsGenericType && actual.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(actual);
                Type elementType = actual.GetGenericArguments()[0];
                foreach (var item in (IList)value)
                {
                    TryCopyValue(item, elementType, map, out var element);
                    list.Add(element);
                }
                copy = list;
                return true;
            }
            if (actual.IsValueType)
            {
                object boxed = value;
                CopySerializedFields(value, boxed, map);
                copy = boxed;
                return true;
            }
            if (actual.IsDefined(typeof(SerializableAttribute), false))
            {
                var instance = Activator.CreateInstance(actual, true);
                CopySerializedFields(value, instance, map);
                copy = instance;
                return true;
            }
            return false;
        }
    }
}
