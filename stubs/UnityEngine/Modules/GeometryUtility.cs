// Stand-in for UnityEngine's GeometryUtility (UnityEngine.CoreModule): frustum planes of a
// world-to-clip matrix and the box-against-planes test.

namespace UnityEngine
{
    /// <summary>Frustum helpers.</summary>
    public static class GeometryUtility
    {
        /// <summary>
        /// The six planes (left, right, bottom, top, near, far) of the frustum of
        /// <paramref name="worldToProjectionMatrix"/>, normals pointing inwards.
        /// </summary>
        public static Plane[] CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix)
        {
            Matrix4x4 m = worldToProjectionMatrix;
            Plane[] planes = new Plane[6];
            for (int i = 0; i < 6; i++)
            {
                int row = i / 2;
                float sign = i % 2 == 0 ? 1f : -1f;
                Vector3 n = new Vector3(m[3, 0] + sign * m[row, 0], m[3, 1] + sign * m[row, 1], m[3, 2] + sign * m[row, 2]);
                float d = m[3, 3] + sign * m[row, 3];
                float len = n.magnitude;
                planes[i] = new Plane(n / len, d / len);
            }
            return planes;
        }

        /// <summary>False when the box lies wholly outside one of the planes.</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center;
            Vector3 e = bounds.extents;
            foreach (Plane p in planes)
            {
                Vector3 n = p.normal;
                float reach = Mathf.Abs(n.x) * e.x + Mathf.Abs(n.y) * e.y + Mathf.Abs(n.z) * e.z;
                if (Vector3.Dot(n, c) + p.distance + reach < 0f)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
