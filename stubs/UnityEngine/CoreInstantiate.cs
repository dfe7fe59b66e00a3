// Stand-in for Unity's Instantiate: copies a hierarchy and its components' serialized fields, remapping inner references.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    // Field rules: the stand-ins' own types (this assembly) copy all their fields, like the engine's native objects;
    // other scripts copy what Unity serializes (public or [SerializeField], not readonly or [NonSerialized], of a
    // serializable type). Delegates are never copied. References to objects inside the copied hierarchy are remapped.
    internal static class Cloner
    {
        private sealed class RefEq : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        private static readonly Assembly Stubs = typeof(Cloner).Assembly;
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, bool> deepStruct = new Dictionary<Type, bool>();

        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation, bool worldPositionStays)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(new RefEq());
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source is null)
            {
                Object asset = Create(original.GetType());
                CopyFields(original, asset, map);
                asset.name = original.name + "(Clone)";
                return asset;
            }

            GameObject copy = Build(source, map);
            copy.suspended = true;
            foreach (KeyValuePair<object, object> pair in map)
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Object)pair.Value, map);

            Transform src = source.transform, dst = copy.transform;
            if (position.HasValue)
            {
                dst.SetParent(parent, false);
                dst.SetPositionAndRotation(position.Value, rotation.Value);
            }
            else if (!(parent is null))
            {
                dst.SetParent(parent, false);
                if (worldPositionStays)
                {
                    dst.SetPositionAndRotation(src.position, src.rotation);
                    Vector3 ps = parent.lossyScale, s = src.lossyScale;
                    dst.localScale = new Vector3(ps.x == 0f ? 0f : s.x / ps.x, ps.y == 0f ? 0f : s.y / ps.y, ps.z == 0f ? 0f : s.z / ps.z);
                }
            }
            else
            {
                dst.localPosition = src.position;
                dst.localRotation = src.rotation;
            }
            copy.name = source.name + "(Clone)";
            copy.suspended = false;
            EngineLoop.Refresh(copy);
            return (Object)map[original];
        }

        private static GameObject Build(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            go.active = source.active;
            go.suspended = true;
            map[source] = go;
            map[source.transform] = go.transform;
            Transform s = source.transform, d = go.transform;
            d.localPosition = s.localPosition;
            d.localRotation = s.localRotation;
            d.localScale = s.localScale;
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                Component n = go.Attach(c.GetType());
                if (c is Behaviour b) ((Behaviour)n).enabledFlag = b.enabledFlag;
                map[c] = n;
            }
            foreach (Transform child in s.children)
                d.AttachChild(Build(child.gameObject, map).transform);
            go.suspended = false;
            return go;
        }

        private static Object Create(Type t)
        {
            if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return (Object)Activator.CreateInstance(t, true);
            var o = (Object)FormatterServices.GetUninitializedObject(t);
            o.engineId = Object.NewId();
            return o;
        }

        private static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth = 0)
        {
            for (Type t = src.GetType(); t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) &&
                 t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                foreach (FieldInfo f in Fields(t))
                    if (TryClone(f.GetValue(src), map, depth, out object v)) f.SetValue(dst, v);
            }
        }

        private static FieldInfo[] Fields(Type t)
        {
            if (fieldCache.TryGetValue(t, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            bool stubs = t.Assembly == Stubs;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if ((f.Attributes & FieldAttributes.NotSerialized) != 0 || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                if (stubs || ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly && Serializable(f.FieldType, true)))
                    list.Add(f);
            }
            return fieldCache[t] = list.ToArray();
        }

        // What Unity serializes in a script field.
        private static bool Serializable(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && Serializable(t.GetElementType(), false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                return allowCollection && Serializable(t.GetGenericArguments()[0], false);
            if (t.Assembly == typeof(object).Assembly || typeof(Delegate).IsAssignableFrom(t) || t.IsAbstract) return false;
            // A script field whose type is a stub class without [Serializable], such as
            // AnimationCurve or Gradient, is not copied here, while Unity serializes
            // AnimationCurve and Gradient fields.
            return t.IsValueType ? t.Assembly == Stubs || (t.Attributes & TypeAttributes.Serializable) != 0 : (t.Attributes & TypeAttributes.Serializable) != 0;
        }

        private static bool TryClone(object v, Dictionary<object, object> map, int depth, out object result)
        {
            result = v;
            if (v is null) return true;
            if (v is Object o)
            {
                if (map.TryGetValue(o, out object mapped)) result = mapped;
                return true;
            }
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal || v is Type) return true;
            if (v is Delegate || depth > 10) return false;
            if (v is Array array)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                    copy.SetValue(TryClone(array.GetValue(i), map, depth + 1, out object e) ? e : array.GetValue(i), i);
                result = copy;
                return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(t);
                foreach (object item in (IList)v) copy.Add(TryClone(item, map, depth + 1, out object e) ? e : item);
                result = copy;
                return true;
            }
            if (v is IDictionary dict && t.GetConstructor(Type.EmptyTypes) != null)
            {
                var copy = (IDictionary)Activator.CreateInstance(t);
                foreach (DictionaryEntry entry in dict)
                    copy[TryClone(entry.Key, map, depth + 1, out object k) ? k : entry.Key] =
                        TryClone(entry.Value, map, depth + 1, out object e) ? e : entry.Value;
                result = copy;
                return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(HashSet<>))
            {
                result = Activator.CreateInstance(t, v);
                return true;
            }
            if (t.IsValueType)
            {
                if (!DeepStruct(t)) return true;
                object copy = RuntimeHelpers.GetObjectValue(v);
                for (Type k = t; k != null && k != typeof(ValueType); k = k.BaseType)
                    foreach (FieldInfo f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (TryClone(f.GetValue(copy), map, depth + 1, out object e)) f.SetValue(copy, e);
                result = copy;
                return true;
            }
            if ((t.Attributes & TypeAttributes.Serializable) != 0 && t.Assembly != typeof(object).Assembly)
            {
                object copy = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(t, true)
                    : FormatterServices.GetUninitializedObject(t);
                CopyFields(v, copy, map, depth + 1);
                result = copy;
                return true;
            }
            // Any other object is shared by the stand-ins' own fields (scripts never get here: their field types are filtered).
            return true;
        }

        private static bool DeepStruct(Type t)
        {
            if (deepStruct.TryGetValue(t, out bool deep)) return deep;
            deepStruct[t] = false;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                Type ft = f.FieldType;
                if (!(ft.IsPrimitive || ft.IsEnum || (ft.IsValueType && !DeepStruct(ft)))) { deep = true; break; }
            }
            return deepStruct[t] = deep;
        }
    }
}
