// Stand-in for TDTK's scene components (TDTK tower-defense toolkit): Path, BuildPlatform, CameraControl,
// ShootObject and AudioManager. Audio output is inert; the played clips, their sources and the volume are kept.

using System.Collections.Generic;
using UnityEngine;

namespace TDTK
{
    /// <summary>A creep path: creeps start at the first waypoint and walk to the last.</summary>
    public class Path : MonoBehaviour
    {
        private static List<Path> startingPaths;

        public List<Transform> waypointTList = new List<Transform>();

        /// <summary>Where creeps appear: the first waypoint (throws when there is none).</summary>
        public Vector3 GetSpawnPoint()
        {
            return waypointTList[0].position;
        }

        /// <summary>The scene's paths that have waypoints.</summary>
        public static List<Path> GetAllStartingPath()
        {
            if (startingPaths == null || startingPaths.Exists(p => p == null))
            {
                Init();
            }
            return startingPaths;
        }

        /// <summary>Reads the scene's paths again.</summary>
        public static void Init()
        {
            startingPaths = new List<Path>(FindObjectsByType<Path>(FindObjectsSortMode.None));
            startingPaths.RemoveAll(p => p.waypointTList == null || p.waypointTList.Count == 0);
        }
    }

    /// <summary>A place where one tower can be built.</summary>
    public class BuildPlatform : MonoBehaviour
    {
        public List<int> unavailablePrefabIDList = new List<int>();
    }

    /// <summary>The camera rig's pan and zoom limits.</summary>
    public class CameraControl : MonoBehaviour
    {
        public static CameraControl instance;

        public float minPosX = -10f;
        public float maxPosX = 10f;
        public float minPosZ = -10f;
        public float maxPosZ = 10f;
        public float minZoomDistance = 8f;
        public float maxZoomDistance = 30f;
        public float limitExtX_ZOut;
        public float limitExtZ_ZOut;
        public bool linkPanLimitToZoom;
        public bool enableRotate;

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }
    }

    /// <summary>A projectile object (marks projectile visuals).</summary>
    public class ShootObject : MonoBehaviour
    {
    }

    /// <summary>TDTK's sound player: clips go on the manager's sources (no sound is made); the SFX volume and world ducking are kept.</summary>
    public class AudioManager : MonoBehaviour
    {
        internal static AudioManager instance;
        private static float volumeSFX = 1f;
        private static float duckLevel = 1f;
        private static float duckUntil;

        private readonly List<AudioSource> sources = new List<AudioSource>();

        public AudioClip invalidAction;
        public AudioClip perkPurchased;
        public AudioClip towerSold;

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        /// <summary>Plays a world sound: the clip goes on a free source of the manager at pos (no sound is made).</summary>
        public static void PlaySound(AudioClip clip, Vector3 pos, float volume, float delay)
        {
            AudioSource source = FreeSource(clip);
            if (source == null)
            {
                return;
            }
            source.transform.position = pos;
            source.volume = volume * volumeSFX;
            source.Play();
        }

        /// <summary>Plays a UI sound on a free source of the manager (no sound is made).</summary>
        public static void PlayUISound(AudioClip clip, float volume)
        {
            AudioSource source = FreeSource(clip);
            if (source == null)
            {
                return;
            }
            source.volume = volume * volumeSFX;
            source.Play();
        }

        /// <summary>A source of the manager that is not playing, holding the clip; null without a clip or a manager.</summary>
        private static AudioSource FreeSource(AudioClip clip)
        {
            if (clip == null || instance == null)
            {
                return null;
            }
            AudioSource source = instance.sources.Find(s => s != null && !s.isPlaying);
            if (source == null)
            {
                source = new GameObject("AudioSource").AddComponent<AudioSource>();
                source.transform.SetParent(instance.transform, false);
                source.playOnAwake = false;
                instance.sources.Add(source);
            }
            source.clip = clip;
            return source;
        }

        public static float GetVolumeSFX()
        {
            return volumeSFX;
        }

        public static void SetVolumeSFX(float value)
        {
            volumeSFX = Mathf.Clamp01(value);
        }

        /// <summary>Lowers world sounds to level for duration seconds (real time).</summary>
        public static void DuckWorld(float duration, float level)
        {
            duckLevel = level;
            duckUntil = Time.unscaledTime + duration;
        }
    }
}
