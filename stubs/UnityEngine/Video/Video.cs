// Stand-in for UnityEngine.Video (UnityEngine.VideoModule): VideoPlayer, VideoClip, VideoRenderMode and
// VideoAudioOutputMode. No picture or sound is decoded; a playing player's time advances with the frames
// (unscaled), and at the clip's end it raises loopPointReached and loops or stops.

namespace UnityEngine.Video
{
    /// <summary>Where a video player sends its picture.</summary>
    public enum VideoRenderMode
    {
        CameraFarPlane = 0,
        RenderTexture = 2
    }

    /// <summary>Where a video player sends its sound.</summary>
    public enum VideoAudioOutputMode
    {
        None = 0,
        Direct = 2
    }

    /// <summary>A video asset. Placeholder clips are 5 s of 1920×1080.</summary>
    public class VideoClip : Object
    {
        [SerializeField] private double m_Length = 5.0;
        [SerializeField] private uint m_Width = 1920;
        [SerializeField] private uint m_Height = 1080;

        /// <summary>Duration in seconds.</summary>
        public double length => m_Length;

        /// <summary>Picture width in pixels.</summary>
        public uint width => m_Width;

        /// <summary>Picture height in pixels.</summary>
        public uint height => m_Height;
    }

    /// <summary>Plays a VideoClip; the playback clock runs on the frame loop.</summary>
    public class VideoPlayer : Behaviour
    {
        /// <summary>Handler of the player's events.</summary>
        public delegate void EventHandler(VideoPlayer source);

        [SerializeField] private VideoClip m_Clip;
        [SerializeField] private bool m_IsLooping;
        [SerializeField] private bool m_PlayOnAwake = true;
        [SerializeField] private bool m_SkipOnDrop = true;
        [SerializeField] private VideoRenderMode m_RenderMode;
        [SerializeField] private RenderTexture m_TargetTexture;
        [SerializeField] private VideoAudioOutputMode m_AudioOutputMode = VideoAudioOutputMode.Direct;

        private bool m_Playing;
        private bool m_Prepared;
        private bool m_Ticking;
        private double m_Time;

        /// <summary>Raised when playback reaches the end of the clip.</summary>
        public event EventHandler loopPointReached;

        /// <summary>The clip to play. A different clip stops playback.</summary>
        public VideoClip clip
        {
            get { return m_Clip; }
            set
            {
                if (value != m_Clip)
                {
                    Stop();
                }
                m_Clip = value;
            }
        }

        /// <summary>Start again from the beginning at the end of the clip.</summary>
        public bool isLooping { get { return m_IsLooping; } set { m_IsLooping = value; } }

        /// <summary>Start playing when the component awakes.</summary>
        public bool playOnAwake { get { return m_PlayOnAwake; } set { m_PlayOnAwake = value; } }

        /// <summary>Skip frames to keep up with the clock.</summary>
        public bool skipOnDrop { get { return m_SkipOnDrop; } set { m_SkipOnDrop = value; } }

        /// <summary>Where the picture goes.</summary>
        public VideoRenderMode renderMode { get { return m_RenderMode; } set { m_RenderMode = value; } }

        /// <summary>Texture the picture is drawn into in RenderTexture mode.</summary>
        public RenderTexture targetTexture { get { return m_TargetTexture; } set { m_TargetTexture = value; } }

        /// <summary>Where the sound goes.</summary>
        public VideoAudioOutputMode audioOutputMode { get { return m_AudioOutputMode; } set { m_AudioOutputMode = value; } }

        /// <summary>True once Play has readied the clip, until Stop.</summary>
        public bool isPrepared => m_Prepared;

        /// <summary>True while the clock runs.</summary>
        public bool isPlaying => m_Playing;

        /// <summary>Clip length in seconds (0 without a clip).</summary>
        public double length => m_Clip != null ? m_Clip.length : 0.0;

        /// <summary>Playback position in seconds.</summary>
        public double time { get { return m_Time; } set { m_Time = value < 0.0 ? 0.0 : value; } }

        /// <summary>Starts or resumes playback of the clip.</summary>
        public void Play()
        {
            if (m_Clip == null)
            {
                return;
            }
            m_Prepared = true;
            m_Playing = true;
            if (!m_Ticking)
            {
                m_Ticking = true;
                EngineHost.FrameStarted += Advance;
            }
        }

        /// <summary>Stops playback and rewinds.</summary>
        public void Stop()
        {
            m_Playing = false;
            m_Prepared = false;
            m_Time = 0.0;
            Untick();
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
            Stop();
        }

        private void Untick()
        {
            if (m_Ticking)
            {
                m_Ticking = false;
                EngineHost.FrameStarted -= Advance;
            }
        }

        private void Advance()
        {
            if (!m_Playing)
            {
                Untick();
                return;
            }
            m_Time += Time.unscaledDeltaTime;
            double end = length;
            if (m_Time < end)
            {
                return;
            }
            if (m_IsLooping)
            {
                m_Time = end > 0.0 ? m_Time % end : 0.0;
            }
            else
            {
                m_Time = end;
                m_Playing = false;
                Untick();
            }
            loopPointReached?.Invoke(this);
        }
    }
}
