// Stand-in for UnityEngine.AssetBundle and Resources: bundles are our own blank placeholder files, resources come from a resolver.
//
// Bundle file format (UTF-8 JSON, read by the small reader below):
//   { "assets": [
//       { "name": "mdlR6", "type": "GameObject",
//         "components": ["ChildLocator"],                       // optional: component type names (any loaded assembly)
//         "children": ["Model", { "name": "Armature", "children": ["Hips"], "components": ["SkinnedMeshRenderer"] }] },
//       { "name": "matR6Avatar", "type": "Material" },
//       { "name": "texR6Icon", "type": "Texture2D" } ] }
// A TextAsset entry may carry its content: { "name": "cfg", "type": "TextAsset", "text": "..." }.
// A child is a plain string (an empty child object) or an object like an asset entry. "type" defaults to "GameObject".
// GameObject entries and children may set their local pose: "position": [x,y,z], "rotation": [x,y,z] (Euler degrees),
// "scale": [x,y,z] (all optional); "mesh": the name of a Mesh entry of the bundle for their MeshFilter or
// SkinnedMeshRenderer, "bones": names of objects in the same asset for their SkinnedMeshRenderer, and "childLocator":
// names of objects under them that their ChildLocator names (pairs of the name and that object).
// A Mesh entry may carry geometry: "vertices": [[x,y,z], ...], "triangles": [i, ...], "boneWeights": [bone index per
// vertex, weight 1].
// LoadAsset<T>(name) matches the name case-insensitively, also against a path's file name without extension.
// GameObject assets are built once per bundle as prefab assets (outside the scene); asked for a component type, they give
// that component if the object has it, else null. Other assets are a blank instance of the asked type (or of the entry's
// type when that is more derived) carrying the name. A name the bundle lacks gives null, as in the engine. A file that is
// not JSON is treated as a bundle with no entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        static readonly List<AssetBundle> loaded = new List<AssetBundle>();
        readonly List<Dictionary<string, object>> entries = new List<Dictionary<string, object>>();
        readonly Dictionary<string, Object> built = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromFile(string path) => LoadFromFile(path, 0u, 0ul);

        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            // The crc and offset arguments are ignored and the whole file is read as text from its
            // start, whereas the engine starts reading at offset and checks the archive against a
            // nonzero crc.
            var b = FromText(File.ReadAllText(path, Encoding.UTF8));
            b.name = Path.GetFileName(path);
            return b;
        }

        static AssetBundle FromText(string text)
        {
            var b = new AssetBundle();
            try
            {
                if (MiniJson.Parse(text) is Dictionary<string, object> root && root.TryGetValue("assets", out var a) && a is List<object> list)
                {
                    foreach (var e in list.OfType<Dictionary<string, object>>()) b.entries.Add(e);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("AssetBundle: not a placeholder bundle (" + e.Message + ")");
            }
            // Each call adds a new bundle, so one file can be loaded any number of times, whereas
            // the engine refuses to load a bundle that is already loaded and returns null.
            loaded.Add(b);
            return b;
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => loaded.Where(b => !IsNull(b)).ToArray();

        static string Key(string n)
        {
            if (n == null) return "";
            n = n.Replace('\\', '/');
            int s = n.LastIndexOf('/');
            if (s >= 0) n = n.Substring(s + 1);
            int d = n.LastIndexOf('.');
            if (d > 0) n = n.Substring(0, d);
            return n;
        }

        static string EntryName(Dictionary<string, object> e) => e.TryGetValue("name", out var n) ? n as string ?? "" : "";

        static string EntryType(Dictionary<string, object> e) => e.TryGetValue("type", out var t) && t is string s ? s : "GameObject";

        Dictionary<string, object> Find(string name)
        {
            string k = Key(name);
            return entries.FirstOrDefault(e => string.Equals(EntryName(e), name, StringComparison.OrdinalIgnoreCase))
                ?? entries.FirstOrDefault(e => string.Equals(Key(EntryName(e)), k, StringComparison.OrdinalIgnoreCase));
        }

        public bool Contains(string name) => Find(name) != null;

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));

        public Object LoadAsset(string name, Type type)
        {
            var e = Find(name);
            return e == null ? null : Build(e, EntryName(e), type);
        }

        public T[] LoadAllAssets<T>() where T : Object => LoadAllAssets(typeof(T)).Cast<T>().ToArray();

        public Object[] LoadAllAssets(Type type)
        {
            var r = new List<Object>();
            foreach (var e in entries)
            {
                Type et = ResolveType(EntryType(e));
                bool match = type == typeof(Object) || (et != null && type.IsAssignableFrom(et)) || (et == typeof(GameObject) && typeof(Component).IsAssignableFrom(type));
                if (!match) continue;
                var o = Build(e, EntryName(e), type == typeof(Object) ? et ?? typeof(Object) : type);
                if (o != null) r.Add(o);
            }
            return r.ToArray();
        }

        Object Build(Dictionary<string, object> e, string name, Type asked)
        {
            Type et = e != null ? ResolveType(EntryType(e)) : null;
            bool isGo = asked == typeof(GameObject) || typeof(Component).IsAssignableFrom(asked) || (asked == typeof(Object) && (et == null ? e != null : et == typeof(GameObject)));
            if (isGo && (e == null || et == typeof(GameObject) || et == null))
            {
                string key = "go:" + name;
                if (!built.TryGetValue(key, out var o) || IsNull(o))
                {
                    var links = new List<(GameObject, Dictionary<string, object>)>();
                    var go = BuildObject(e, name, links);
                    foreach (var (lg, le) in links) Link(go, lg, le);
                    go.MakePrefabAsset();
                    built[key] = o = go;
                }
                var g = (GameObject)o;
                if (asked == typeof(GameObject) || asked == typeof(Object)) return g;
                return g.GetComponent(asked);
            }
            // An entry whose type does not fit the asked type, such as a Texture2D entry asked for
            // as a Material, still gives a blank of the asked type here, whereas the engine gives
            // null.
            Type t = asked;
            if (et != null && asked.IsAssignableFrom(et) && !et.IsAbstract) t = et;
            if (t.IsAbstract || t == typeof(Object))
            {
                Debug.LogWarning("AssetBundle: cannot make a blank " + t.Name + " for '" + name + "'");
                return null;
            }
            string k2 = t.FullName + ":" + name;
            if (!built.TryGetValue(k2, out var a) || IsNull(a))
            {
                a = e != null && e.TryGetValue("text", out var txt) && txt is string str && typeof(TextAsset).IsAssignableFrom(t) ? new TextAsset(str) { name = name } : CreateBlank(t, name);
                if (a is Mesh mesh && e != null) Geometry(mesh, e);
                if (a != null) built[k2] = a;
            }
            return a;
        }

        // Makes a blank instance of an asset type: parameterless constructor, else the shortest one fed with plain defaults.
        public static Object CreateBlank(Type t, string name)
        {
            Object o = null;
            try
            {
                if (typeof(ScriptableObject).IsAssignableFrom(t)) o = ScriptableObject.CreateInstance(t);
                else if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null) o = (Object)Activator.CreateInstance(t, true);
                else
                {
                    foreach (var c in t.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).OrderBy(c => c.GetParameters().Length))
                    {
                        try
                        {
                            var args = c.GetParameters().Select(p => p.ParameterType == typeof(int) ? 2 : p.ParameterType == typeof(string) ? name : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
                            o = (Object)c.Invoke(args);
                            break;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EngineLoop.LogException(ex);
            }
            if (o != null) o.name = name;
            return o;
        }

        // A Mesh entry's vertices, triangles and one bone per vertex.
        static void Geometry(Mesh mesh, Dictionary<string, object> e)
        {
            if (e.TryGetValue("vertices", out var v) && v is List<object> vl)
                mesh.vertices = vl.OfType<List<object>>().Select(p => new Vector3(F(p[0]), F(p[1]), F(p[2]))).ToArray();
            if (e.TryGetValue("triangles", out var t) && t is List<object> tl) mesh.triangles = tl.Select(i => (int)F(i)).ToArray();
            if (e.TryGetValue("boneWeights", out var w) && w is List<object> wl)
                mesh.boneWeights = wl.Select(i => new BoneWeight { boneIndex0 = (int)F(i), weight0 = 1f }).ToArray();
        }

        // An object's "mesh", "bones" and "childLocator", once the whole asset exists.
        void Link(GameObject root, GameObject go, Dictionary<string, object> e)
        {
            Transform Named(GameObject under, object n) => under.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == n as string);
            var smr = go.GetComponent<SkinnedMeshRenderer>();
            if (e.TryGetValue("mesh", out var m) && m is string meshName)
            {
                var mesh = LoadAsset<Mesh>(meshName);
                if (smr) smr.sharedMesh = mesh;
                var mf = go.GetComponent<MeshFilter>();
                if (mf) mf.sharedMesh = mesh;
            }
            if (smr && e.TryGetValue("bones", out var b) && b is List<object> bl) smr.bones = bl.Select(n => Named(root, n)).ToArray();
            var locatorType = ResolveType("ChildLocator");
            if (locatorType == null || !e.TryGetValue("childLocator", out var c) || !(c is List<object> cl)) return;
            var pairType = locatorType.GetNestedType("NameTransformPair");
            var pairs = Array.CreateInstance(pairType, cl.Count);
            for (int i = 0; i < cl.Count; i++)
            {
                var pair = Activator.CreateInstance(pairType);
                pairType.GetField("name").SetValue(pair, cl[i] as string);
                pairType.GetField("transform").SetValue(pair, Named(go, cl[i]));
                pairs.SetValue(pair, i);
            }
            var locator = go.GetComponent(locatorType) ?? go.AddComponent(locatorType);
            locatorType.GetField("transformPairs").SetValue(locator, pairs);
        }

        static GameObject BuildObject(Dictionary<string, object> e, string name, List<(GameObject, Dictionary<string, object>)> links)
        {
            var go = new GameObject(name);
            if (e == null) return go;
            if (e.ContainsKey("mesh") || e.ContainsKey("bones") || e.ContainsKey("childLocator")) links.Add((go, e));
            if (e.TryGetValue("components", out var comps) && comps is List<object> cl)
            {
                foreach (var cn in cl.OfType<string>())
                {
                    var ct = ResolveType(cn);
                    if (ct != null && typeof(Component).IsAssignableFrom(ct) && !ct.IsAbstract) go.AddComponent(ct);
                    else Debug.LogWarning("AssetBundle: unknown component type " + cn);
                }
            }
            if (e.TryGetValue("position", out var pos) && pos is List<object> pl && pl.Count == 3) go.transform.localPosition = new Vector3(F(pl[0]), F(pl[1]), F(pl[2]));
            if (e.TryGetValue("rotation", out var rot) && rot is List<object> rl && rl.Count == 3) go.transform.localRotation = Quaternion.Euler(F(rl[0]), F(rl[1]), F(rl[2]));
            if (e.TryGetValue("scale", out var scl) && scl is List<object> sl && sl.Count == 3) go.transform.localScale = new Vector3(F(sl[0]), F(sl[1]), F(sl[2]));
            if (e.TryGetValue("children", out var ch) && ch is List<object> children)
            {
                foreach (var c in children)
                {
                    GameObject cg = c is string s ? new GameObject(s) : c is Dictionary<string, object> d ? BuildObject(d, EntryName(d), links) : null;
                    if (cg != null) cg.transform.SetParent(go.transform, false);
                }
            }
            return go;
        }

        static float F(object o) => o is double d ? (float)d : o is long l ? l : o is int i ? i : 0f;

        static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();

        internal static Type ResolveType(string n)
        {
            if (string.IsNullOrEmpty(n)) return null;
            if (typeCache.TryGetValue(n, out var t)) return t;
            t = typeof(Object).Assembly.GetType("UnityEngine." + n) ?? typeof(Object).Assembly.GetType(n);
            var seen = new HashSet<string>();
            var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            while (t == null && queue.Count > 0)
            {
                var asm = queue.Dequeue();
                if (!seen.Add(asm.FullName)) continue;
                Type[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(x => x != null).ToArray();
                }
                catch
                {
                    continue;
                }
                t = types.FirstOrDefault(x => x.FullName == n) ?? types.FirstOrDefault(x => x.Name == n && typeof(Object).IsAssignableFrom(x));
                if (t != null || asm.IsDynamic || asm.GetName().Name.StartsWith("System") || asm.GetName().Name.StartsWith("Microsoft")) continue;
                foreach (var r in asm.GetReferencedAssemblies())
                {
                    if (seen.Contains(r.FullName) || r.Name.StartsWith("System") || r.Name.StartsWith("Microsoft") || r.Name == "netstandard" || r.Name == "mscorlib") continue;
                    try
                    {
                        queue.Enqueue(Assembly.Load(r));
                    }
                    catch
                    {
                    }
                }
            }
            if (t != null) typeCache[n] = t;
            return t;
        }
    }

    public static class Resources
    {
        // Set by the game's stand-in: (path, asked type) -> asset or null.
        public static Func<string, Type, object> resolver;

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfTypeAll<T>();
    }

    // Tiny JSON reader: objects -> Dictionary<string, object>, arrays -> List<object>, numbers -> double.
    static class MiniJson
    {
        public static object Parse(string s)
        {
            int i = 0;
            var v = Value(s, ref i);
            return v;
        }

        static void Ws(string s, ref int i)
        {
            while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == '\uFEFF')) i++;
        }

        static object Value(string s, ref int i)
        {
            Ws(s, ref i);
            if (i >= s.Length) throw new FormatException("unexpected end");
            char c = s[i];
            if (c == '{')
            {
                i++;
                var d = new Dictionary<string, object>();
                Ws(s, ref i);
                if (s[i] == '}')
                {
                    i++;
                    return d;
                }
                while (true)
                {
                    Ws(s, ref i);
                    string k = Str(s, ref i);
                    Ws(s, ref i);
                    if (s[i] != ':') throw new FormatException("':' expected at " + i);
                    i++;
                    d[k] = Value(s, ref i);
                    Ws(s, ref i);
                    if (s[i] == ',')
                    {
                        i++;
                        continue;
                    }
                    if (s[i] == '}')
                    {
                        i++;
                        return d;
                    }
                    throw new FormatException("',' or '}' expected at " + i);
                }
            }
            if (c == '[')
            {
                i++;
                var l = new List<object>();
                Ws(s, ref i);
                if (s[i] == ']')
                {
                    i++;
                    return l;
                }
                while (true)
                {
                    l.Add(Value(s, ref i));
                    Ws(s, ref i);
                    if (s[i] == ',')
                    {
                        i++;
                        continue;
                    }
                    if (s[i] == ']')
                    {
                        i++;
                        return l;
                    }
                    throw new FormatException("',' or ']' expected at " + i);
                }
            }
            if (c == '"') return Str(s, ref i);
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "true", 0, 4) == 0)
            {
                i += 4;
                return true;
            }
            if (s.Length - i >= 5 && string.CompareOrdinal(s, i, "false", 0, 5) == 0)
            {
                i += 5;
                return false;
            }
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "null", 0, 4) == 0)
            {
                i += 4;
                return null;
            }
            int st = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (st == i) throw new FormatException("value expected at " + i);
            return double.Parse(s.Substring(st, i - st), CultureInfo.InvariantCulture);
        }

        static string Str(string s, ref int i)
        {
            if (s[i] != '"') throw new FormatException("string expected at " + i);
            i++;
            var sb = new StringBuilder();
            while (s[i] != '"')
            {
                char c = s[i++];
                if (c == '\\')
                {
                    char e = s[i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                        default: sb.Append(e); break;
                    }
                }
                else sb.Append(c);
            }
            i++;
            return sb.ToString();
        }
    }
}
