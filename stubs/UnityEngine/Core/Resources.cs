// Stand-in for UnityEngine.Resources (UnityEngine.CoreModule): assets read from the Resources folder beside the program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    /// <summary>Loads TextAssets, prefabs, ScriptableObjects, placeholder textures and other placeholder assets from AppContext.BaseDirectory/Resources.</summary>
    public static partial class Resources
    {
        internal static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();
        static readonly string[] textExtensions = { ".json", ".txt", ".bytes", ".csv" };
        static readonly string[] imageExtensions = { ".png", ".jpg", ".jpeg" };

        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        /// <summary>Every asset of type T in the folder and its sub-folders, in path order.</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string dir = Path.Combine(Root, path);
            if (!Directory.Exists(dir)) return new T[0];
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".meta"))
                .Select(f => Path.ChangeExtension(Path.GetRelativePath(Root, f), null).Replace('\\', '/'))
                .Distinct().OrderBy(p => p, StringComparer.Ordinal)
                .Select(p => Load(p, typeof(T))).OfType<T>().ToArray();
        }

        /// <summary>Every live object of type T: scene objects (inactive too), DontDestroyOnLoad objects and loaded assets.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => EngineHost.all.OfType<T>().Where(o => !o.destroyed).ToArray();

        internal static Object Load(string path, Type type)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (cache.TryGetValue((path, type), out Object hit) && hit != null) return hit;
            Object result = Read(path, type);
            if (result != null)
            {
                if (!(result is Component)) result.name = Path.GetFileName(path);
                cache[(path, type)] = result;
            }
            return result;
        }

        static string FindFile(string path, string[] extensions)
        {
            string dir = Path.GetDirectoryName(Path.Combine(Root, path));
            string stem = Path.GetFileName(path);
            if (!Directory.Exists(dir)) return null;
            return Directory.GetFiles(dir, stem + ".*").Where(f => Path.GetFileNameWithoutExtension(f) == stem)
                .FirstOrDefault(f => extensions == null || extensions.Contains(Path.GetExtension(f).ToLowerInvariant()));
        }

        static Object Read(string path, Type type)
        {
            if (typeof(Component).IsAssignableFrom(type)) return (Load(path, typeof(GameObject)) as GameObject)?.GetComponent(type);
            if (type == typeof(TextAsset))
            {
                string file = FindFile(path, textExtensions);
                return file == null ? null : new TextAsset(File.ReadAllText(file));
            }
            if (type == typeof(GameObject))
            {
                string file = FindFile(path, new[] { ".prefab" });
                return file == null ? null : PrefabReader.Read(File.ReadAllLines(file));
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                string file = FindFile(path, new[] { ".asset" });
                // If there is no .asset file, any file with this stem, of whatever kind, gives an
                // empty instance of the requested ScriptableObject type, where Unity gives null
                // for an asset of another type.
                if (file == null) return Placeholder(path, type);
                var asset = (Object)Activator.CreateInstance(type, true);
                PrefabReader.ReadInto(asset, JObject.Parse(File.ReadAllText(file)), AssetReference);
                return asset;
            }
            if (type == typeof(Texture2D) || type == typeof(Texture) || type == typeof(Sprite))
            {
                string file = FindFile(path, imageExtensions);
                if (file == null) return null;
                // Pixels are never decoded. The texture is blank, sized from the PNG header, and a
                // JPEG always gets 64×64, unlike Unity, which loads the imported image.
                Texture2D tex = BlankTexture(file);
                if (type != typeof(Sprite)) return tex;
                tex.name = Path.GetFileName(path);
                return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
            return Placeholder(path, type);
        }

        /// <summary>A new T for any file with that stem (placeholder art, audio, video, fonts).</summary>
        static Object Placeholder(string path, Type type)
        {
            // Audio, fonts and similar assets come back as new objects holding no content, unlike
            // Unity, which loads the imported data.
            if (FindFile(path, null) == null || type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null) return null;
            return (Object)Activator.CreateInstance(type);
        }

        /// <summary>A blank texture with the PNG header's size, else 64×64.</summary>
        static Texture2D BlankTexture(string file)
        {
            int w = 64, h = 64;
            byte[] head = new byte[24];
            using (FileStream s = File.OpenRead(file))
            {
                if (s.Read(head, 0, 24) == 24 && head[1] == 'P' && head[2] == 'N' && head[3] == 'G')
                {
                    w = (head[16] << 24) | (head[17] << 16) | (head[18] << 8) | head[19];
                    h = (head[20] << 24) | (head[21] << 16) | (head[22] << 8) | head[23];
                }
            }
            return new Texture2D(w, h);
        }

        /// <summary>In a .asset file an engine-object value is a resource path (a component type takes that component of the prefab).</summary>
        static object AssetReference(string value, Type type)
        {
            return Load(value.StartsWith("res:") ? value.Substring(4) : value, type);
        }
    }
}
