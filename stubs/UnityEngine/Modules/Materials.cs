// Stand-in for UnityEngine's Material, Shader, RenderTexture, RenderTextureFormat, RenderTextureReadWrite and
// Graphics (UnityEngine.CoreModule). A material is a dictionary of named properties; shaders are found by
// any name; render textures hold no pixels; Graphics draws nothing.

using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>A shader, known by name.</summary>
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();

        /// <summary>Whether this platform can run it.</summary>
        public bool isSupported => true;

        /// <summary>The shader called <paramref name="name"/>, the same object on every call.</summary>
        public static Shader Find(string name)
        {
            Shader s;
            if (!s_Found.TryGetValue(name, out s) || s == null)
            {
                s = new Shader { name = name };
                s_Found[name] = s;
            }
            return s;
        }

        /// <summary>A stable id for a property name.</summary>
        public static int PropertyToID(string name)
        {
            int id;
            if (!s_Ids.TryGetValue(name, out id))
            {
                id = s_Ids.Count + 1;
                s_Ids[name] = id;
            }
            return id;
        }
    }

    /// <summary>Shader plus property values.</summary>
    public class Material : Object
    {
        private const string MainTex = "_MainTex";
        private readonly Dictionary<string, object> m_Props = new Dictionary<string, object>();

        /// <summary>A material using <paramref name="shader"/> with no properties set.</summary>
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        /// <summary>A copy of <paramref name="source"/>: shader, properties, queue and name.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            enableInstancing = source.enableInstancing;
            foreach (KeyValuePair<string, object> kv in source.m_Props)
            {
                m_Props[kv.Key] = kv.Value;
            }
        }

        /// <summary>The shader.</summary>
        public Shader shader { get; set; }

        /// <summary>Draw order; below 3000 is opaque geometry.</summary>
        public int renderQueue { get; set; } = 2000;

        /// <summary>GPU instancing switch.</summary>
        public bool enableInstancing { get; set; }

        /// <summary>"_Color" (white until set).</summary>
        public Color color
        {
            get
            {
                object v;
                return m_Props.TryGetValue("_Color", out v) ? (Color)v : Color.white;
            }
            set { m_Props["_Color"] = value; }
        }

        /// <summary>"_MainTex".</summary>
        public Texture mainTexture { get { return GetTexture(MainTex); } set { m_Props[MainTex] = value; } }

        /// <summary>Tiling of "_MainTex".</summary>
        public Vector2 mainTextureScale
        {
            get { return GetTextureScale(MainTex); }
            set
            {
                Vector2 o = GetTextureOffset(MainTex);
                m_Props[MainTex + "_ST"] = new Vector4(value.x, value.y, o.x, o.y);
            }
        }

        /// <summary>Offset of "_MainTex".</summary>
        public Vector2 mainTextureOffset
        {
            get { return GetTextureOffset(MainTex); }
            set
            {
                Vector2 s = GetTextureScale(MainTex);
                m_Props[MainTex + "_ST"] = new Vector4(s.x, s.y, value.x, value.y);
            }
        }

        /// <summary>True when the property has a value.</summary>
        public bool HasProperty(string name)
        {
            return m_Props.ContainsKey(name);
        }

        /// <summary>A float property (0 when unset).</summary>
        public float GetFloat(string name)
        {
            object v;
            return m_Props.TryGetValue(name, out v) && v is float ? (float)v : 0f;
        }

        /// <summary>A texture property (null when unset).</summary>
        public Texture GetTexture(string name)
        {
            object v;
            return m_Props.TryGetValue(name, out v) ? v as Texture : null;
        }

        /// <summary>Tiling of a texture property ((1, 1) when unset).</summary>
        public Vector2 GetTextureScale(string name)
        {
            object v;
            if (m_Props.TryGetValue(name + "_ST", out v))
            {
                Vector4 st = (Vector4)v;
                return new Vector2(st.x, st.y);
            }
            return new Vector2(1f, 1f);
        }

        /// <summary>Offset of a texture property ((0, 0) when unset).</summary>
        public Vector2 GetTextureOffset(string name)
        {
            object v;
            if (m_Props.TryGetValue(name + "_ST", out v))
            {
                Vector4 st = (Vector4)v;
                return new Vector2(st.z, st.w);
            }
            return Vector2.zero;
        }

        /// <summary>Whether a shader keyword is on; keywords come only from EnableKeyword, which src never calls.</summary>
        public bool IsKeywordEnabled(string keyword)
        {
            return false;
        }

        /// <summary>A shader tag value; the stand-in shaders carry no tags, so this is "".</summary>
        public string GetTag(string tag, bool searchFallbacks)
        {
            return "";
        }
    }

    /// <summary>Pixel format of a render texture.</summary>
    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    /// <summary>Colour space conversion of a render texture.</summary>
    public enum RenderTextureReadWrite
    {
        Linear = 1
    }

    /// <summary>A texture the GPU renders into; it holds no pixels here.</summary>
    public class RenderTexture : Texture
    {
        /// <summary>The target that ReadPixels reads from.</summary>
        public static RenderTexture active { get; set; }

        /// <summary>A render texture of the given size and depth-buffer bits.</summary>
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>A render texture from the temporary pool.</summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format,
            RenderTextureReadWrite readWrite, int antiAliasing)
        {
            return new RenderTexture(width, height, depthBuffer);
        }

        /// <summary>Returns a temporary render texture to the pool.</summary>
        public static void ReleaseTemporary(RenderTexture temp)
        {
        }

        /// <summary>Frees the GPU side.</summary>
        public void Release()
        {
        }
    }

    /// <summary>Immediate-mode drawing; inert.</summary>
    public static class Graphics
    {
        /// <summary>Runs a command buffer (draws nothing).</summary>
        public static void ExecuteCommandBuffer(CommandBuffer buffer)
        {
        }
    }
}
