// Stand-in for UnityEngine's GameObject.CreatePrimitive and PrimitiveType (UnityEngine.CoreModule): a new
// GameObject with a MeshFilter holding the shared built-in mesh, a MeshRenderer with the default material and
// the matching collider (box for Cube, capsule for Cylinder, mesh for Quad).

namespace UnityEngine
{
    /// <summary>Built-in primitive shapes.</summary>
    public enum PrimitiveType
    {
        Cylinder = 2,
        Cube = 3,
        Quad = 5
    }

    public partial class GameObject
    {
        private static readonly Mesh[] s_PrimitiveMeshes = new Mesh[6];
        private static Material s_DefaultMaterial;

        /// <summary>A new GameObject named after <paramref name="type"/> with mesh, renderer and collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            Mesh mesh = s_PrimitiveMeshes[(int)type];
            if (mesh == null)
            {
                Vector3 size = type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f)
                    : type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f) : Vector3.one;
                mesh = new Mesh { name = type.ToString(), localBounds = new Bounds(Vector3.zero, size) };
                s_PrimitiveMeshes[(int)type] = mesh;
            }
            if (s_DefaultMaterial == null)
            {
                s_DefaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            }
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = s_DefaultMaterial;
            if (type == PrimitiveType.Cube)
            {
                go.AddComponent<BoxCollider>();
            }
            else if (type == PrimitiveType.Cylinder)
            {
                go.AddComponent<CapsuleCollider>();
            }
            else
            {
                go.AddComponent<MeshCollider>().m_Mesh = mesh;
            }
            return go;
        }
    }
}
