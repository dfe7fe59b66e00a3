// Stand-in for UnityEngine.Object (names, ids, Unity's "destroyed is null", Destroy, Instantiate, Find) and the script attributes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        internal int engineId = NewId();
        internal bool engineDestroyed, engineDying;
        private string objectName = "";

        internal static int NewId() => ++nextId;

        public virtual string name { get => objectName; set => objectName = value ?? ""; }

        public int GetInstanceID() => engineId;

        internal static bool IsNull(Object o) => o is null || o.engineDestroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object other ? this == other : o is null && engineDestroyed;
        public override int GetHashCode() => engineId;
        public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().FullName})";

        // Destroy takes effect at the end of the frame (or after t seconds of game time).
        public static void Destroy(Object obj) => EngineLoop.QueueDestroy(obj, 0f);
        public static void Destroy(Object obj, float t) => EngineLoop.QueueDestroy(obj, t);
        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // A child, or a component on a child, marks its root here, while Unity acts only on
            // root GameObjects and components on them, and only warns otherwise without keeping
            // the object.
            if (!IsNull(go)) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, null, null, true);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Clone(original, parent, null, null, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, null, position, rotation, true);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Cloner.Clone(original, parent, position, rotation, true);

        // Only objects in the running scene: active GameObjects' components.
        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (T t in EngineLoop.SceneComponents<T>()) return t;
            return null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => new List<T>(EngineLoop.SceneComponents<T>()).ToArray();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
}
