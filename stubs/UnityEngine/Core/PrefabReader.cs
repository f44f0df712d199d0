// Stand-in for Unity's prefab and asset deserialization: reads the stand-ins' plain-text .prefab format and JSON field values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    /// <summary>Builds prefab assets (not in the scene: no messages) and fills objects from JSON.</summary>
    internal static class PrefabReader
    {
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        /// <summary>Lines "indent name [inactive]" (2 spaces per depth) and "indent+2 +TypeName {json}".</summary>
        internal static GameObject Read(string[] lines)
        {
            var stack = new List<GameObject>();
            var fills = new List<(Component, string)>();
            EngineHost.dormantDepth++;
            try
            {
                foreach (string raw in lines)
                {
                    string line = raw.TrimEnd();
                    string content = line.TrimStart();
                    if (content.Length == 0 || content.StartsWith("#")) continue;
                    int depth = (line.Length - content.Length) / 2;
                    if (content.StartsWith("+"))
                    {
                        int space = content.IndexOf(' ');
                        string typeName = space < 0 ? content.Substring(1) : content.Substring(1, space - 1);
                        Type t = FindType(typeName);
                        if (t == null || depth < 1 || depth > stack.Count) throw new InvalidDataException("Prefab: cannot place component '" + content + "'.");
                        Component c = stack[depth - 1].AddComponent(t);
                        if (space >= 0) fills.Add((c, content.Substring(space + 1)));
                        continue;
                    }
                    if (depth > stack.Count || (depth == 0 && stack.Count > 0)) throw new InvalidDataException("Prefab: bad indent at '" + content + "'.");
                    bool inactive = content.EndsWith("[inactive]");
                    var go = new GameObject(inactive ? content.Substring(0, content.Length - 10).TrimEnd() : content);
                    if (inactive) go.SetActive(false);
                    stack.RemoveRange(depth, stack.Count - depth);
                    if (depth > 0)
                    {
                        go.transform.parentT = stack[depth - 1].transform;
                        stack[depth - 1].transform.children.Add(go.transform);
                    }
                    stack.Add(go);
                }
                if (stack.Count == 0) return null;
                GameObject root = stack[0];
                foreach ((Component c, string json) in fills)
                {
                    ReadInto(c, JObject.Parse(json), (s, type) => PrefabReference(root, s, type));
                }
                return root;
            }
            finally
            {
                EngineHost.dormantDepth--;
            }
        }

        static object PrefabReference(GameObject root, string value, Type type)
        {
            // References here are either 'res:' resource paths or '@' child paths under the prefab
            // root, not Unity's fileID and GUID pairs, and any other string resolves to null.
            if (value.StartsWith("res:")) return Resources.Load(value.Substring(4), type);
            if (!value.StartsWith("@")) return null;
            Transform t = root.transform.Find(value.Substring(1));
            if (t == null) return null;
            if (type == typeof(GameObject)) return t.gameObject;
            return typeof(Component).IsAssignableFrom(type) ? t.gameObject.GetComponent(type) : null;
        }

        /// <summary>A Component type by full name, or by a short name unique among the assemblies that use the stand-ins.</summary>
        static Type FindType(string name)
        {
            if (types.TryGetValue(name, out Type hit)) return hit;
            Type[] found = Candidates(name);
            if (found.Length == 0)
            {
                foreach (string dll in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
                {
                    try
                    {
                        Assembly.Load(AssemblyName.GetAssemblyName(dll));
                    }
                    catch (Exception)
                    {
                    }
                }
                found = Candidates(name);
            }
            Type t = found.FirstOrDefault(x => x.FullName == name) ?? (found.Length == 1 ? found[0] : null);
            if (t == null) Debug.LogError("Prefab: component type '" + name + "' " + (found.Length == 0 ? "not found." : "is ambiguous."));
            return types[name] = t;
        }

        static Type[] Candidates(string name)
        {
            Assembly core = typeof(Object).Assembly;
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a == core || a.GetReferencedAssemblies().Any(r => r.Name == core.GetName().Name))
                .SelectMany(a =>
                {
                    try { return a.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { return e.Types.Where(x => x != null).ToArray(); }
                })
                .Where(x => typeof(Component).IsAssignableFrom(x) && (x.FullName == name || x.Name == name)).ToArray();
        }

        /// <summary>Sets fields (any visibility) and settable properties from a JSON object; engine-object values go through resolve.</summary>
        internal static void ReadInto(object target, JObject json, Func<string, Type, object> resolve)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (JProperty p in json.Properties())
            {
                FieldInfo f = null;
                // Unity's serializer fills only public or [SerializeField] fields and never
                // properties, while here a field of any visibility or any settable property is
                // set.
                for (Type t = target.GetType(); f == null && t != null; t = t.BaseType) f = t.GetField(p.Name, flags | BindingFlags.DeclaredOnly);
                PropertyInfo prop = f == null ? target.GetType().GetProperty(p.Name, flags) : null;
                Type type = f?.FieldType ?? (prop != null && prop.CanWrite ? prop.PropertyType : null);
                if (type == null)
                {
                    Debug.LogWarning("No field or settable property '" + p.Name + "' on " + target.GetType().Name + ".");
                    continue;
                }
                object value = Convert(p.Value, type, resolve);
                if (f != null) f.SetValue(target, value);
                else prop.SetValue(target, value);
            }
        }

        static object Convert(JToken token, Type type, Func<string, Type, object> resolve)
        {
            if (token.Type == JTokenType.Null) return null;
            if (typeof(Object).IsAssignableFrom(type)) return token.Type == JTokenType.String ? resolve((string)token, type) : null;
            Type element = type.IsArray ? type.GetElementType()
                : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
            if (element != null && token is JArray array)
            {
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
                foreach (JToken item in array) list.Add(Convert(item, element, resolve));
                if (!type.IsArray) return list;
                Array result = Array.CreateInstance(element, list.Count);
                list.CopyTo(result, 0);
                return result;
            }
            // Unity does not serialize dictionaries, but here a JSON object for an IDictionary
            // type goes to Newtonsoft's ToObject. Any other JSON object fills a new instance even
            // when its class lacks the Serializable attribute that Unity requires.
            if (token is JObject obj && !typeof(IDictionary).IsAssignableFrom(type))
            {
                object instance = Activator.CreateInstance(type, true);
                ReadInto(instance, obj, resolve);
                return instance;
            }
            return token.ToObject(type);
        }
    }
}
