// Stand-in for UnityEngine.JsonUtility: reads/writes public and [SerializeField] fields (primitives, strings, enums as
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
            object target = type.IsValueType ? Activator.CreateInstance(type) : Activator.CreateInstance(type, true);
            return Fill(target, MiniJson.Parse(json) as Dictionary<string, object>);
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite) => Fill(objectToOverwrite, MiniJson.Parse(json) as Dictionary<string, object>);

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
            if (v is Dictionary<string, object> d)
            {
                object o = existing ?? (t.IsValueType ? Activator.CreateInstance(t) : Activator.CreateInstance(t, true));
                return Fill(o, d);
            }
            return existing;
        }

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            Write(sb, obj, prettyPrint, 0);
            return sb.ToString();
        }

        static void Write(StringBuilder sb, object v, bool pretty, int depth)
        {
            string nl = pretty ? "\n" + new string(' ', 4 * (depth + 1)) : "";
            string end = pretty ? "\n" + new string(' ', 4 * depth) : "";
            switch (v)
            {
                case null: sb.Append("null"); return;
                case string s: WriteString(sb, s); return;
                case bool b: sb.Append(b ? "true" : "false"); return;
                case Enum e: sb.Append(System.Convert.ToInt64(e).ToString(CultureInfo.InvariantCulture)); return;
                case float f: sb.Append(f.ToString("R", CultureInfo.InvariantCulture)); return;
                case double dd: sb.Append(dd.ToString("R", CultureInfo.InvariantCulture)); return;
                case Object uo: sb.Append("{\"instanceID\":").Append(uo.GetInstanceID()).Append('}'); return;
            }
            var t = v.GetType();
            if (t.IsPrimitive || v is decimal)
            {
                sb.Append(System.Convert.ToString(v, CultureInfo.InvariantCulture));
                return;
            }
            if (v is IList list)
            {
                sb.Append('[');
                for (int i = 0; i < list.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(nl);
                    Write(sb, list[i], pretty, depth + 1);
                }
                if (list.Count > 0) sb.Append(end);
                sb.Append(']');
                return;
            }
            sb.Append('{');
            bool first = true;
            foreach (var f in Fields(t))
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(nl);
                WriteString(sb, f.Name);
                sb.Append(pretty ? ": " : ":");
                Write(sb, f.GetValue(v), pretty, depth + 1);
            }
            if (!first) sb.Append(end);
            sb.Append('}');
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
