// Stand-in for UnityEngine.Random (UnityEngine.CoreModule): pseudo-random numbers with Unity's ranges.
namespace UnityEngine
{
    /// <summary>Pseudo-random numbers.</summary>
    public static partial class Random
    {
        static readonly System.Random rng = new System.Random();

        /// <summary>A float in [0, 1] (both ends included).</summary>
        public static float value => (float)(rng.Next(0, 16777217) / 16777216.0);

        /// <summary>An int in [min, max) (max excluded; min when max &lt;= min).</summary>
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);

        /// <summary>A float in [min, max] (both ends included).</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * 2f * Mathf.PI, r = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r);
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f), angle = value * 2f * Mathf.PI, r = Mathf.Sqrt(1f - z * z);
                return new Vector3(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r, z);
            }
        }

    }
}
