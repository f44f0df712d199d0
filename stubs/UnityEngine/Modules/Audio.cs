// Stand-in for UnityEngine's AudioSource and AudioClip (UnityEngine.AudioModule). No sound is made; a source
// keeps its settings and counts as playing from Play until its clip's length has passed in unscaled time
// (forever when looping) or Stop.

namespace UnityEngine
{
    /// <summary>A sound asset. Placeholder clips last 1 s.</summary>
    public class AudioClip : Object
    {
        [SerializeField] private float m_Length = 1f;

        /// <summary>Duration in seconds.</summary>
        public float length => m_Length;
    }

    /// <summary>Plays AudioClips.</summary>
    public class AudioSource : Behaviour
    {
        [SerializeField] private AudioClip m_Clip;
        [SerializeField] private float m_Volume = 1f;
        [SerializeField] private float m_Pitch = 1f;
        [SerializeField] private bool m_Loop;
        [SerializeField] private bool m_PlayOnAwake = true;
        [SerializeField] private float m_SpatialBlend;
        [SerializeField] private int m_Priority = 128;
        [SerializeField] private bool m_IgnoreListenerPause;

        private bool m_Playing;
        private float m_StartedAt;

        /// <summary>The clip Play plays.</summary>
        public AudioClip clip { get { return m_Clip; } set { m_Clip = value; } }

        /// <summary>Volume, 0 to 1.</summary>
        public float volume { get { return m_Volume; } set { m_Volume = Mathf.Clamp01(value); } }

        /// <summary>Playback speed and pitch factor.</summary>
        public float pitch { get { return m_Pitch; } set { m_Pitch = value; } }

        /// <summary>Start again at the end of the clip.</summary>
        public bool loop { get { return m_Loop; } set { m_Loop = value; } }

        /// <summary>Play when the component awakes.</summary>
        public bool playOnAwake { get { return m_PlayOnAwake; } set { m_PlayOnAwake = value; } }

        /// <summary>0 = 2D, 1 = fully 3D.</summary>
        public float spatialBlend { get { return m_SpatialBlend; } set { m_SpatialBlend = Mathf.Clamp01(value); } }

        /// <summary>0 = most important, 256 = least.</summary>
        public int priority { get { return m_Priority; } set { m_Priority = value; } }

        /// <summary>Keep playing while the listener is paused.</summary>
        public bool ignoreListenerPause { get { return m_IgnoreListenerPause; } set { m_IgnoreListenerPause = value; } }

        /// <summary>True from Play until the clip has run out (never while looping) or Stop.</summary>
        public bool isPlaying
        {
            get
            {
                if (!m_Playing || m_Clip == null)
                {
                    return false;
                }
                if (!m_Loop && Time.unscaledTime - m_StartedAt >= m_Clip.length)
                {
                    m_Playing = false;
                }
                return m_Playing;
            }
        }

        /// <summary>Plays the clip from its start.</summary>
        public void Play()
        {
            if (m_Clip == null || !isActiveAndEnabled)
            {
                return;
            }
            m_Playing = true;
            m_StartedAt = Time.unscaledTime;
        }

        /// <summary>Stops the clip.</summary>
        public void Stop()
        {
            m_Playing = false;
        }

        private void OnEnable()
        {
            if (m_PlayOnAwake)
            {
                Play();
            }
        }

        private void OnDisable()
        {
            m_Playing = false;
        }

        /// <summary>Plays a clip once over whatever is playing (inert: no sound, no state).</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
        }
    }
}
