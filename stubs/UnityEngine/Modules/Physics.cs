// Stand-in for UnityEngine's Collider, BoxCollider, CapsuleCollider, MeshCollider, Rigidbody, Physics,
// RaycastHit, LayerMask and the enums QueryTriggerInteraction, CollisionDetectionMode, RigidbodyInterpolation
// (UnityEngine.PhysicsModule). Nothing moves; Physics.Raycast tests the ray against the world bounds of the
// enabled colliders on active objects.

namespace UnityEngine
{
    /// <summary>Whether raycasts hit trigger colliders.</summary>
    public enum QueryTriggerInteraction
    {
        Ignore = 1
    }

    /// <summary>Collision detection of a rigidbody.</summary>
    public enum CollisionDetectionMode
    {
        Discrete = 0
    }

    /// <summary>Interpolation of a rigidbody's pose.</summary>
    public enum RigidbodyInterpolation
    {
        None = 0
    }

    /// <summary>A set of layers as a bit mask.</summary>
    public struct LayerMask
    {
        [SerializeField] private int m_Mask;

        /// <summary>The mask bits.</summary>
        public static implicit operator int(LayerMask mask)
        {
            return mask.m_Mask;
        }

        /// <summary>A mask from bits.</summary>
        public static implicit operator LayerMask(int bits)
        {
            LayerMask m = new LayerMask();
            m.m_Mask = bits;
            return m;
        }
    }

    /// <summary>What a raycast hit.</summary>
    public struct RaycastHit
    {
        /// <summary>World position of the hit.</summary>
        public Vector3 point { get; internal set; }

        /// <summary>Distance from the ray origin.</summary>
        public float distance { get; internal set; }

        /// <summary>The collider hit.</summary>
        public Collider collider { get; internal set; }
    }

    /// <summary>Base of the colliders: a local box under the transform.</summary>
    public abstract class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private bool m_IsTrigger;

        /// <summary>Whether it takes part in physics and raycasts.</summary>
        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }

        /// <summary>A trigger detects overlaps without blocking.</summary>
        public bool isTrigger { get { return m_IsTrigger; } set { m_IsTrigger = value; } }

        /// <summary>World-space box around the collider.</summary>
        public Bounds bounds => Renderer.WorldBox(transform, LocalCenter, LocalSize);

        internal abstract Vector3 LocalCenter { get; }

        internal abstract Vector3 LocalSize { get; }
    }

    /// <summary>A box collider.</summary>
    public class BoxCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private Vector3 m_Size = new Vector3(1f, 1f, 1f);

        internal override Vector3 LocalCenter => m_Center;

        internal override Vector3 LocalSize => m_Size;
    }

    /// <summary>A capsule collider along one local axis (0 = X, 1 = Y, 2 = Z).</summary>
    public class CapsuleCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_Radius = 0.5f;
        [SerializeField] private float m_Height = 2f;
        [SerializeField] private int m_Direction = 1;

        /// <summary>Local centre.</summary>
        public Vector3 center { get { return m_Center; } set { m_Center = value; } }

        /// <summary>Radius.</summary>
        public float radius { get { return m_Radius; } set { m_Radius = value; } }

        /// <summary>Full height including the caps.</summary>
        public float height { get { return m_Height; } set { m_Height = value; } }

        /// <summary>Axis of the height.</summary>
        public int direction { get { return m_Direction; } set { m_Direction = value; } }

        internal override Vector3 LocalCenter => m_Center;

        internal override Vector3 LocalSize
        {
            get
            {
                float d = m_Radius * 2f;
                float h = Mathf.Max(m_Height, d);
                return new Vector3(m_Direction == 0 ? h : d, m_Direction == 1 ? h : d, m_Direction == 2 ? h : d);
            }
        }
    }

    /// <summary>A collider shaped like a mesh (here: the mesh's bounds).</summary>
    public class MeshCollider : Collider
    {
        [SerializeField] internal Mesh m_Mesh;

        internal override Vector3 LocalCenter => m_Mesh != null ? m_Mesh.localBounds.center : Vector3.zero;

        internal override Vector3 LocalSize => m_Mesh != null ? m_Mesh.localBounds.size : Vector3.zero;
    }

    /// <summary>A physics body; its values are kept, but nothing moves it.</summary>
    public class Rigidbody : Component
    {
        [SerializeField] private float m_Mass = 1f;
        [SerializeField] private RigidbodyInterpolation m_Interpolate;
        [SerializeField] private CollisionDetectionMode m_CollisionDetection;
        private Vector3 m_Velocity;
        private Vector3 m_AngularVelocity;

        /// <summary>Mass in kilograms.</summary>
        public float mass { get { return m_Mass; } set { m_Mass = value; } }

        /// <summary>Pose interpolation.</summary>
        public RigidbodyInterpolation interpolation { get { return m_Interpolate; } set { m_Interpolate = value; } }

        /// <summary>Collision detection mode.</summary>
        public CollisionDetectionMode collisionDetectionMode
        {
            get { return m_CollisionDetection; }
            set { m_CollisionDetection = value; }
        }

        /// <summary>Velocity in world units per second.</summary>
        public Vector3 linearVelocity { get { return m_Velocity; } set { m_Velocity = value; } }

        /// <summary>Angular velocity in radians per second.</summary>
        public Vector3 angularVelocity { get { return m_AngularVelocity; } set { m_AngularVelocity = value; } }
    }

    /// <summary>Scene queries.</summary>
    public static class Physics
    {
        /// <summary>
        /// The nearest enabled collider on an active object in <paramref name="layerMask"/> whose world bounds
        /// the ray enters within <paramref name="maxDistance"/>.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = new RaycastHit();
            bool hit = false;
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0)
                {
                    continue;
                }
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)
                {
                    continue;
                }
                float d;
                if (c.bounds.IntersectRay(ray, out d) && d >= 0f && d <= maxDistance && (!hit || d < hitInfo.distance))
                {
                    hit = true;
                    hitInfo.distance = d;
                    hitInfo.point = ray.GetPoint(d);
                    hitInfo.collider = c;
                }
            }
            return hit;
        }
    }
}
