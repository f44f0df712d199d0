// Stand-in for UnityEngine's Renderer, MeshRenderer, ParticleSystemRenderer, LineRenderer, TrailRenderer,
// MeshFilter, Mesh, MaterialPropertyBlock and LODGroup (UnityEngine.CoreModule, ParticleSystemModule).
// Nothing is drawn; every setting is kept, and bounds come from the mesh and the transform.

using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Geometry asset. Only its local bounds matter here.</summary>
    public class Mesh : Object
    {
        /// <summary>Local-space bounds of the vertices.</summary>
        internal Bounds localBounds;
    }

    /// <summary>Holds the mesh a MeshRenderer draws.</summary>
    public class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;

        /// <summary>The mesh asset, shared with other filters.</summary>
        public Mesh sharedMesh { get { return m_Mesh; } set { m_Mesh = value; } }
    }

    /// <summary>Per-renderer shader values that override the material's.</summary>
    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        /// <summary>Sets a colour property.</summary>
        public void SetColor(string name, Color value)
        {
            colors[name] = value;
        }
    }

    /// <summary>Base of everything that draws.</summary>
    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = new Material[0];
        [SerializeField] private ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        [SerializeField] private bool m_ReceiveShadows = true;
        [SerializeField] private LightProbeUsage m_LightProbeUsage = LightProbeUsage.BlendProbes;
        [SerializeField] private ReflectionProbeUsage m_ReflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        private MaterialPropertyBlock m_Block;

        /// <summary>Whether it draws.</summary>
        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }

        /// <summary>First material slot.</summary>
        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set
            {
                if (m_Materials.Length == 0)
                {
                    m_Materials = new Material[1];
                }
                m_Materials[0] = value;
            }
        }

        /// <summary>This renderer's material (first slot).</summary>
        public Material material { get { return sharedMaterial; } set { sharedMaterial = value; } }

        /// <summary>Copy of all material slots; setting replaces them.</summary>
        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        /// <summary>How it casts shadows.</summary>
        public ShadowCastingMode shadowCastingMode { get { return m_CastShadows; } set { m_CastShadows = value; } }

        /// <summary>Whether shadows fall on it.</summary>
        public bool receiveShadows { get { return m_ReceiveShadows; } set { m_ReceiveShadows = value; } }

        /// <summary>Light probe sampling.</summary>
        public LightProbeUsage lightProbeUsage { get { return m_LightProbeUsage; } set { m_LightProbeUsage = value; } }

        /// <summary>Reflection probe sampling.</summary>
        public ReflectionProbeUsage reflectionProbeUsage
        {
            get { return m_ReflectionProbeUsage; }
            set { m_ReflectionProbeUsage = value; }
        }

        /// <summary>World-space box around what it draws (a point at the transform unless overridden).</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        /// <summary>Copies this renderer's property block into <paramref name="properties"/>.</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.colors.Clear();
            if (m_Block != null)
            {
                foreach (KeyValuePair<string, Color> kv in m_Block.colors)
                {
                    properties.colors[kv.Key] = kv.Value;
                }
            }
        }

        /// <summary>Stores a copy of <paramref name="properties"/> as this renderer's property block.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_Block = new MaterialPropertyBlock();
            foreach (KeyValuePair<string, Color> kv in properties.colors)
            {
                m_Block.colors[kv.Key] = kv.Value;
            }
        }

        /// <summary>World-space box around a local box under a transform.</summary>
        internal static Bounds WorldBox(Transform t, Vector3 center, Vector3 size)
        {
            Vector3 p = t.position;
            Quaternion r = t.rotation;
            Vector3 s = t.lossyScale;
            Bounds b = new Bounds(p, Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 c = new Vector3(
                    center.x + ((i & 1) == 0 ? -0.5f : 0.5f) * size.x,
                    center.y + ((i & 2) == 0 ? -0.5f : 0.5f) * size.y,
                    center.z + ((i & 4) == 0 ? -0.5f : 0.5f) * size.z);
                Vector3 w = p + r * new Vector3(c.x * s.x, c.y * s.y, c.z * s.z);
                if (i == 0)
                {
                    b = new Bounds(w, Vector3.zero);
                }
                else
                {
                    b.Encapsulate(w);
                }
            }
            return b;
        }
    }

    /// <summary>Draws the mesh of the MeshFilter beside it.</summary>
    public class MeshRenderer : Renderer
    {
        /// <summary>World-space box of the filter's mesh.</summary>
        public override Bounds bounds
        {
            get
            {
                MeshFilter mf = GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null)
                {
                    return base.bounds;
                }
                return WorldBox(transform, mf.sharedMesh.localBounds.center, mf.sharedMesh.localBounds.size);
            }
        }
    }

    /// <summary>Draws a ParticleSystem's particles.</summary>
    public class ParticleSystemRenderer : Renderer
    {
        [SerializeField] private float m_SortingFudge;

        /// <summary>Sorting bias against other transparent objects.</summary>
        public float sortingFudge { get { return m_SortingFudge; } set { m_SortingFudge = value; } }
    }

    /// <summary>Draws a line through a list of points.</summary>
    public class LineRenderer : Renderer
    {
        [SerializeField] private bool m_UseWorldSpace = true;
        [SerializeField] private bool m_Loop;
        [SerializeField] private Vector3[] m_Positions = new Vector3[0];

        /// <summary>Points are world positions (else local to the transform).</summary>
        public bool useWorldSpace { get { return m_UseWorldSpace; } set { m_UseWorldSpace = value; } }

        /// <summary>Joins the last point back to the first.</summary>
        public bool loop { get { return m_Loop; } set { m_Loop = value; } }

        /// <summary>Number of points.</summary>
        public int positionCount
        {
            get { return m_Positions.Length; }
            set { System.Array.Resize(ref m_Positions, Mathf.Max(0, value)); }
        }

        /// <summary>Sets one point.</summary>
        public void SetPosition(int index, Vector3 position)
        {
            m_Positions[index] = position;
        }
    }

    /// <summary>Draws a fading trail behind a moving object.</summary>
    public class TrailRenderer : Renderer
    {
        [SerializeField] private Color m_StartColor = Color.white;
        [SerializeField] private Color m_EndColor = Color.white;

        /// <summary>Colour at the head.</summary>
        public Color startColor { get { return m_StartColor; } set { m_StartColor = value; } }

        /// <summary>Colour at the tail.</summary>
        public Color endColor { get { return m_EndColor; } set { m_EndColor = value; } }

        /// <summary>Drops the trail drawn so far.</summary>
        public void Clear()
        {
        }
    }

    /// <summary>Switches between levels of detail; only its presence matters here.</summary>
    public class LODGroup : Component
    {
    }
}
