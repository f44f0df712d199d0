// Stand-in for UnityEngine's Animator, Light, LightType, QualitySettings (with ShadowQuality, SkinWeights,
// AnisotropicFiltering), Cursor and CursorMode (AnimationModule, CoreModule). Nothing animates, lights or
// changes on screen; the values written are kept and read back.

namespace UnityEngine
{
    /// <summary>Drives animation; only switched on and off here.</summary>
    public class Animator : Behaviour
    {
    }

    /// <summary>Kind of light.</summary>
    public enum LightType
    {
        Directional = 1,
        Point = 2
    }

    /// <summary>A light source.</summary>
    public class Light : Behaviour
    {
        [SerializeField] private LightType m_Type = LightType.Point;

        /// <summary>Kind of light.</summary>
        public LightType type { get { return m_Type; } set { m_Type = value; } }
    }

    /// <summary>Shadow rendering quality.</summary>
    public enum ShadowQuality
    {
        Disable = 0,
        HardOnly = 1,
        All = 2
    }

    /// <summary>Bones per vertex in skinning.</summary>
    public enum SkinWeights
    {
        OneBone = 1,
        FourBones = 4
    }

    /// <summary>Anisotropic texture filtering.</summary>
    public enum AnisotropicFiltering
    {
        Disable = 0,
        Enable = 1
    }

    /// <summary>Graphics quality knobs; values are kept.</summary>
    public static class QualitySettings
    {
        /// <summary>Shadow quality.</summary>
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;

        /// <summary>Distance up to which shadows are drawn.</summary>
        public static float shadowDistance { get; set; } = 150f;

        /// <summary>MSAA sample count (0, 2, 4, 8).</summary>
        public static int antiAliasing { get; set; }

        /// <summary>Anisotropic filtering.</summary>
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;

        /// <summary>Per-pixel lights per object.</summary>
        public static int pixelLightCount { get; set; } = 4;

        /// <summary>Bones per vertex.</summary>
        public static SkinWeights skinWeights { get; set; } = SkinWeights.FourBones;

        /// <summary>Soft particles.</summary>
        public static bool softParticles { get; set; } = true;

        /// <summary>Mip levels skipped on every texture.</summary>
        public static int globalTextureMipmapLimit { get; set; }

        /// <summary>Vertical blanks to wait per frame (0 = V-Sync off).</summary>
        public static int vSyncCount { get; set; } = 1;
    }

    /// <summary>How a cursor image is drawn.</summary>
    public enum CursorMode
    {
        Auto = 0
    }

    /// <summary>The mouse cursor.</summary>
    public static class Cursor
    {
        /// <summary>Sets the cursor image (null = system arrow); nothing is drawn here.</summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
        }
    }
}
