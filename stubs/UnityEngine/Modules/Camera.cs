// Stand-in for UnityEngine's Camera and CameraClearFlags (UnityEngine.CoreModule): lens settings are kept,
// and ScreenPointToRay / WorldToScreenPoint project through the camera's transform with perspective or
// orthographic maths over the whole Screen. Nothing is drawn.

namespace UnityEngine
{
    /// <summary>What a camera clears its view to.</summary>
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2
    }

    /// <summary>A view into the scene, looking along its transform's forward axis.</summary>
    public class Camera : Behaviour
    {
        [SerializeField] private float m_FieldOfView = 60f;
        [SerializeField] private bool m_Orthographic;
        [SerializeField] private float m_OrthographicSize = 5f;
        [SerializeField] private float m_NearClipPlane = 0.3f;
        [SerializeField] private float m_FarClipPlane = 1000f;
        [SerializeField] private Color m_BackgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        [SerializeField] private CameraClearFlags m_ClearFlags = CameraClearFlags.Skybox;

        /// <summary>The first enabled camera on an active scene object tagged "MainCamera"; null when there is none.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (c.isActiveAndEnabled && c.tag == "MainCamera")
                    {
                        return c;
                    }
                }
                return null;
            }
        }

        /// <summary>Vertical field of view in degrees.</summary>
        public float fieldOfView { get { return m_FieldOfView; } set { m_FieldOfView = value; } }

        /// <summary>Orthographic instead of perspective projection.</summary>
        public bool orthographic { get { return m_Orthographic; } set { m_Orthographic = value; } }

        /// <summary>Half the view height in world units when orthographic.</summary>
        public float orthographicSize { get { return m_OrthographicSize; } set { m_OrthographicSize = value; } }

        /// <summary>Near clip distance.</summary>
        public float nearClipPlane { get { return m_NearClipPlane; } set { m_NearClipPlane = value; } }

        /// <summary>Far clip distance.</summary>
        public float farClipPlane { get { return m_FarClipPlane; } set { m_FarClipPlane = value; } }

        /// <summary>Colour of a SolidColor clear.</summary>
        public Color backgroundColor { get { return m_BackgroundColor; } set { m_BackgroundColor = value; } }

        /// <summary>What the camera clears to.</summary>
        public CameraClearFlags clearFlags { get { return m_ClearFlags; } set { m_ClearFlags = value; } }

        /// <summary>Width over height of the view (the screen's).</summary>
        public float aspect => Screen.height > 0 ? Screen.width / (float)Screen.height : 1f;

        /// <summary>
        /// Ray from the near plane through a screen point (pixels, origin bottom-left).
        /// </summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float nx = Screen.width > 0 ? pos.x / Screen.width * 2f - 1f : 0f;
            float ny = Screen.height > 0 ? pos.y / Screen.height * 2f - 1f : 0f;
            Transform t = transform;
            Vector3 origin;
            Vector3 dir;
            if (m_Orthographic)
            {
                origin = new Vector3(nx * m_OrthographicSize * aspect, ny * m_OrthographicSize, m_NearClipPlane);
                dir = new Vector3(0f, 0f, 1f);
            }
            else
            {
                float tan = Mathf.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad);
                dir = new Vector3(nx * tan * aspect, ny * tan, 1f);
                origin = dir * m_NearClipPlane;
            }
            return new Ray(t.position + t.rotation * origin, t.rotation * dir);
        }

        /// <summary>
        /// Screen position (pixels, origin bottom-left) of a world point; z is its distance in front of the
        /// camera along the view axis.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Transform t = transform;
            Quaternion r = t.rotation;
            Quaternion inv = new Quaternion(-r.x, -r.y, -r.z, r.w);
            Vector3 local = inv * (position - t.position);
            float hx;
            float hy;
            if (m_Orthographic)
            {
                hx = m_OrthographicSize * aspect;
                hy = m_OrthographicSize;
            }
            else
            {
                float tan = Mathf.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad);
                hx = local.z * tan * aspect;
                hy = local.z * tan;
            }
            float x = (local.x / hx + 1f) * 0.5f * Screen.width;
            float y = (local.y / hy + 1f) * 0.5f * Screen.height;
            return new Vector3(x, y, local.z);
        }
    }
}
