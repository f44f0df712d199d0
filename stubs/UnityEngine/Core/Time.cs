// Stand-in for UnityEngine.Time (UnityEngine.CoreModule): a clock advanced only by EngineHost.Frame, 1/60 s per frame.
namespace UnityEngine
{
    /// <summary>Frame clock: scaled and unscaled time, frame count, time scale.</summary>
    public static partial class Time
    {
        static float scale = 1f;
        static float delta;
        static float levelLoadTime;
        internal static float fixedTime;
        internal static bool inFixedStep;

        public static float time { get; private set; }

        public static float deltaTime => inFixedStep ? fixedDeltaTime : delta;

        public static float unscaledTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        /// <summary>
        /// This equals the frame-stepped unscaled clock rather than real wall-clock time as in
        /// Unity, so it does not change within a frame.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;

        public static int frameCount { get; private set; }

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float timeSinceLevelLoad => time - levelLoadTime;

        public static float timeScale
        {
            get { return scale; }
            set { scale = value < 0f ? 0f : value; }
        }

        internal static void Advance()
        {
            frameCount++;
            unscaledDeltaTime = EngineHost.FrameTime;
            unscaledTime += unscaledDeltaTime;
            delta = unscaledDeltaTime * scale;
            time += delta;
        }

        internal static void LevelLoaded() => levelLoadTime = time;

        internal static void Clear()
        {
            scale = 1f;
            delta = 0f;
            levelLoadTime = 0f;
            fixedTime = 0f;
            inFixedStep = false;
            time = unscaledTime = unscaledDeltaTime = 0f;
            frameCount = 0;
            fixedDeltaTime = 0.02f;
        }
    }
}
