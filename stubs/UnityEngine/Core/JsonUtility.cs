// Stand-in for UnityEngine.JsonUtility: reads public and [SerializeField] fields (primitives, strings, enums as
// numbers, arrays, List<T>, nested serializable classes/structs, Unity structs like Vector3 by their fields).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            var list = new List<FieldInfo>();
            for (Type c = t; c != null && c != typeof(object) && c != typeof(ValueType) && c != typeof(Object) && c != typeof(MonoBehaviour) && c != typeof(ScriptableObject); c = c.BaseType)
            {
                list.InsertRange(0, c.GetFields(Flags | BindingFlags.DeclaredOnly).Where(f => !f.IsLiteral && !f.IsStatic && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true))).OrderBy(f => f.MetadataToken));
            }
            return list;
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            // For a MonoBehaviour or ScriptableObject type, this still builds an instance by
            // reflection. Unity throws an ArgumentException there and requires FromJsonOverwrite.
            object target = type.IsValueType ? Activator.CreateInstance(type) : Activator.CreateInstance(type, true);
            return Fill(target, MiniJson.Parse(json) as Dictionary<string, object>);
        }

        static object Fill(object target, Dictionary<string, object> d)
        {
            if (d == null) return target;
            foreach (var f in Fields(target.GetType()))
            {
                if (d.TryGetValue(f.Name, out var v)) f.SetValue(target, Convert(v, f.FieldType, f.GetValue(target)));
            }
            return target;
        }

        static object Convert(object v, Type t, object existing)
        {
            if (v == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t == typeof(string)) return v as string ?? System.Convert.ToString(v, CultureInfo.InvariantCulture);
            if (t == typeof(bool)) return v is bool b ? b : System.Convert.ToDouble(v, CultureInfo.InvariantCulture) != 0;
            if (t.IsEnum) return Enum.ToObject(t, v is string es ? (long)(int)Enum.Parse(t, es) : (long)System.Convert.ToDouble(v, CultureInfo.InvariantCulture));
            if (t.IsPrimitive || t == typeof(decimal)) return System.Convert.ChangeType(v is bool bb ? (bb ? 1 : 0) : v, t, CultureInfo.InvariantCulture);
            if (t.IsArray && v is List<object> la)
            {
                var et = t.GetElementType();
                var arr = Array.CreateInstance(et, la.Count);
                for (int i = 0; i < la.Count; i++) arr.SetValue(Convert(la[i], et, null), i);
                return arr;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && v is List<object> ll)
            {
                var et = t.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(t);
                foreach (var item in ll) list.Add(Convert(item, et, null));
                return list;
            }
            if (typeof(Object).IsAssignableFrom(t)) return existing;
            // Any nested class or struct is filled here. Unity leaves fields of a class not marked
            // [Serializable] untouched.
            if (v is Dictionary<string, object> d)
            {
                object o = existing ?? (t.IsValueType ? Activator.CreateInstance(t) : Activator.CreateInstance(t, true));
                return Fill(o, d);
            }
            return existing;
        }
    }
}
