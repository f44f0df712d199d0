// Stand-in for UnityEngine's ParticleSystem with its MainModule, EmissionModule, ShapeModule,
// ColorOverLifetimeModule, SizeOverLifetimeModule, MinMaxCurve and MinMaxGradient, the ParticleSystem* enums,
// Gradient, GradientColorKey, GradientAlphaKey and AnimationCurve (UnityEngine.ParticleSystemModule,
// CoreModule). No particle is simulated; settings are kept, and a system plays from Play until Stop, or for a
// non-looping one until its duration plus the longest start lifetime has passed in game time.

namespace UnityEngine
{
    /// <summary>Space particles move in.</summary>
    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1
    }

    /// <summary>What Stop does with live particles.</summary>
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0
    }

    /// <summary>Which transform scale applies to a system.</summary>
    public enum ParticleSystemScalingMode
    {
        Hierarchy = 0,
        Local = 1
    }

    /// <summary>Shape particles are emitted from.</summary>
    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Cone = 4
    }

    /// <summary>Colour key of a Gradient.</summary>
    public struct GradientColorKey
    {
        /// <summary>Key colour.</summary>
        public Color color;

        /// <summary>Key time, 0 to 1.</summary>
        public float time;

        /// <summary>A colour key.</summary>
        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    /// <summary>Alpha key of a Gradient.</summary>
    public struct GradientAlphaKey
    {
        /// <summary>Key alpha.</summary>
        public float alpha;

        /// <summary>Key time, 0 to 1.</summary>
        public float time;

        /// <summary>An alpha key.</summary>
        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    /// <summary>Colour and alpha keys over 0..1.</summary>
    public class Gradient
    {
        private GradientColorKey[] m_ColorKeys = new GradientColorKey[0];
        private GradientAlphaKey[] m_AlphaKeys = new GradientAlphaKey[0];

        /// <summary>Replaces the keys.</summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_ColorKeys = colorKeys;
            m_AlphaKeys = alphaKeys;
        }
    }

    /// <summary>A curve through keys.</summary>
    public class AnimationCurve
    {
        private readonly float[] m_Times;
        private readonly float[] m_Values;

        private AnimationCurve(float[] times, float[] values)
        {
            m_Times = times;
            m_Values = values;
        }

        /// <summary>A straight curve from (timeStart, valueStart) to (timeEnd, valueEnd).</summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            return new AnimationCurve(new[] { timeStart, timeEnd }, new[] { valueStart, valueEnd });
        }
    }

    /// <summary>A particle system; particles themselves are not simulated.</summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        [SerializeField] private bool m_Loop = true;
        [SerializeField] private bool m_PlayOnAwake = true;
        [SerializeField] private float m_Duration = 5f;
        [SerializeField] private MinMaxCurve m_StartLifetime = 5f;
        [SerializeField] private MinMaxCurve m_StartSpeed = 5f;
        [SerializeField] private MinMaxCurve m_StartSize = 1f;
        [SerializeField] private MinMaxGradient m_StartColor = new MinMaxGradient(Color.white, Color.white);
        [SerializeField] private ParticleSystemSimulationSpace m_SimulationSpace = ParticleSystemSimulationSpace.Local;
        [SerializeField] private int m_MaxParticles = 1000;
        [SerializeField] private MinMaxCurve m_GravityModifier = 0f;
        [SerializeField] private ParticleSystemScalingMode m_ScalingMode = ParticleSystemScalingMode.Local;
        [SerializeField] private bool m_EmissionEnabled = true;
        [SerializeField] private float m_RateOverTime = 10f;
        [SerializeField] private bool m_ShapeEnabled = true;
        [SerializeField] private ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        [SerializeField] private float m_ShapeRadius = 1f;
        [SerializeField] private bool m_ColorOverLifetimeEnabled;
        [SerializeField] private MinMaxGradient m_ColorOverLifetime = new MinMaxGradient(Color.white, Color.white);
        [SerializeField] private bool m_SizeOverLifetimeEnabled;
        [SerializeField] private MinMaxCurve m_SizeOverLifetime = 1f;

        private bool m_Controlled;
        private bool m_Playing;
        private float m_PlayedAt;

        /// <summary>Main settings.</summary>
        public MainModule main => new MainModule(this);

        /// <summary>Emission settings.</summary>
        public EmissionModule emission => new EmissionModule(this);

        /// <summary>Emitter shape settings.</summary>
        public ShapeModule shape => new ShapeModule(this);

        /// <summary>Colour over each particle's life.</summary>
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        /// <summary>Size over each particle's life.</summary>
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        /// <summary>
        /// True from Play until Stop; a non-looping system ends after duration plus lifetime. A play-on-awake
        /// system that nothing has started or stopped yet starts the first time this is read while it is active.
        /// </summary>
        public bool isPlaying
        {
            get
            {
                if (!m_Controlled && m_PlayOnAwake && gameObject.activeInHierarchy)
                {
                    Begin();
                }
                if (m_Playing && !m_Loop && Time.time - m_PlayedAt >= m_Duration + m_StartLifetime.max)
                {
                    m_Playing = false;
                }
                return m_Playing;
            }
        }

        /// <summary>Starts the system (and its child systems) unless already playing.</summary>
        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                if (!ps.isPlaying)
                {
                    ps.Begin();
                }
            }
        }

        /// <summary>Stops the system (and its child systems).</summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                ps.m_Controlled = true;
                ps.m_Playing = false;
            }
        }

        /// <summary>Removes live particles (there are none to remove here).</summary>
        public void Clear(bool withChildren)
        {
        }

        /// <summary>Fast-forwards by <paramref name="t"/> seconds and leaves the system paused.</summary>
        public void Simulate(float t, bool withChildren, bool restart)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                ps.m_Controlled = true;
                ps.m_Playing = false;
            }
        }

        /// <summary>Emits particles at once (none are simulated here).</summary>
        public void Emit(int count)
        {
        }

        private void Begin()
        {
            m_Controlled = true;
            m_Playing = true;
            m_PlayedAt = Time.time;
        }

        private ParticleSystem[] Family(bool withChildren)
        {
            return withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this };
        }

        /// <summary>A constant, a random range or a curve with a multiplier.</summary>
        public struct MinMaxCurve
        {
            private readonly float m_Min;
            private readonly float m_Max;
            private readonly AnimationCurve m_Curve;

            /// <summary>A random value between <paramref name="min"/> and <paramref name="max"/>.</summary>
            public MinMaxCurve(float min, float max)
            {
                m_Min = min;
                m_Max = max;
                m_Curve = null;
            }

            /// <summary>A curve scaled by <paramref name="multiplier"/>.</summary>
            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                m_Min = multiplier;
                m_Max = multiplier;
                m_Curve = curve;
            }

            internal float max => m_Max;

            /// <summary>A constant.</summary>
            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant, constant);
            }
        }

        /// <summary>A random colour between two, or a gradient.</summary>
        public struct MinMaxGradient
        {
            private readonly Color m_Min;
            private readonly Color m_Max;
            private readonly Gradient m_Gradient;

            /// <summary>A random colour between <paramref name="min"/> and <paramref name="max"/>.</summary>
            public MinMaxGradient(Color min, Color max)
            {
                m_Min = min;
                m_Max = max;
                m_Gradient = null;
            }

            private MinMaxGradient(Gradient gradient)
            {
                m_Min = Color.white;
                m_Max = Color.white;
                m_Gradient = gradient;
            }

            /// <summary>A gradient.</summary>
            public static implicit operator MinMaxGradient(Gradient gradient)
            {
                return new MinMaxGradient(gradient);
            }
        }

        /// <summary>Main settings, written through to the system.</summary>
        public struct MainModule
        {
            private readonly ParticleSystem m_System;

            internal MainModule(ParticleSystem system)
            {
                m_System = system;
            }

            /// <summary>Emit again after the duration.</summary>
            public bool loop { get { return m_System.m_Loop; } set { m_System.m_Loop = value; } }

            /// <summary>Start when the object becomes active.</summary>
            public bool playOnAwake { get { return m_System.m_PlayOnAwake; } set { m_System.m_PlayOnAwake = value; } }

            /// <summary>Particle life in seconds.</summary>
            public MinMaxCurve startLifetime { get { return m_System.m_StartLifetime; } set { m_System.m_StartLifetime = value; } }

            /// <summary>Initial speed.</summary>
            public MinMaxCurve startSpeed { get { return m_System.m_StartSpeed; } set { m_System.m_StartSpeed = value; } }

            /// <summary>Initial size.</summary>
            public MinMaxCurve startSize { get { return m_System.m_StartSize; } set { m_System.m_StartSize = value; } }

            /// <summary>Initial colour.</summary>
            public MinMaxGradient startColor { get { return m_System.m_StartColor; } set { m_System.m_StartColor = value; } }

            /// <summary>Space particles move in.</summary>
            public ParticleSystemSimulationSpace simulationSpace
            {
                get { return m_System.m_SimulationSpace; }
                set { m_System.m_SimulationSpace = value; }
            }

            /// <summary>Cap on live particles.</summary>
            public int maxParticles { get { return m_System.m_MaxParticles; } set { m_System.m_MaxParticles = value; } }

            /// <summary>Share of gravity applied.</summary>
            public MinMaxCurve gravityModifier { get { return m_System.m_GravityModifier; } set { m_System.m_GravityModifier = value; } }

            /// <summary>Which transform scale applies.</summary>
            public ParticleSystemScalingMode scalingMode
            {
                get { return m_System.m_ScalingMode; }
                set { m_System.m_ScalingMode = value; }
            }
        }

        /// <summary>Emission settings, written through to the system.</summary>
        public struct EmissionModule
        {
            private readonly ParticleSystem m_System;

            internal EmissionModule(ParticleSystem system)
            {
                m_System = system;
            }

            /// <summary>Whether the system emits by itself.</summary>
            public bool enabled { get { return m_System.m_EmissionEnabled; } set { m_System.m_EmissionEnabled = value; } }

            /// <summary>Particles per second.</summary>
            public float rateOverTimeMultiplier { get { return m_System.m_RateOverTime; } set { m_System.m_RateOverTime = value; } }
        }

        /// <summary>Emitter shape settings, written through to the system.</summary>
        public struct ShapeModule
        {
            private readonly ParticleSystem m_System;

            internal ShapeModule(ParticleSystem system)
            {
                m_System = system;
            }

            /// <summary>Whether the shape is used.</summary>
            public bool enabled { get { return m_System.m_ShapeEnabled; } set { m_System.m_ShapeEnabled = value; } }

            /// <summary>The shape.</summary>
            public ParticleSystemShapeType shapeType { get { return m_System.m_ShapeType; } set { m_System.m_ShapeType = value; } }

            /// <summary>Shape radius.</summary>
            public float radius { get { return m_System.m_ShapeRadius; } set { m_System.m_ShapeRadius = value; } }
        }

        /// <summary>Colour over life, written through to the system.</summary>
        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_System;

            internal ColorOverLifetimeModule(ParticleSystem system)
            {
                m_System = system;
            }

            /// <summary>Whether the module is used.</summary>
            public bool enabled
            {
                get { return m_System.m_ColorOverLifetimeEnabled; }
                set { m_System.m_ColorOverLifetimeEnabled = value; }
            }

            /// <summary>Colour multiplier over life.</summary>
            public MinMaxGradient color { get { return m_System.m_ColorOverLifetime; } set { m_System.m_ColorOverLifetime = value; } }
        }

        /// <summary>Size over life, written through to the system.</summary>
        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem m_System;

            internal SizeOverLifetimeModule(ParticleSystem system)
            {
                m_System = system;
            }

            /// <summary>Whether the module is used.</summary>
            public bool enabled
            {
                get { return m_System.m_SizeOverLifetimeEnabled; }
                set { m_System.m_SizeOverLifetimeEnabled = value; }
            }

            /// <summary>Size multiplier over life.</summary>
            public MinMaxCurve size { get { return m_System.m_SizeOverLifetime; } set { m_System.m_SizeOverLifetime = value; } }
        }
    }
}
