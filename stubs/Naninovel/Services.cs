// Stand-in for Naninovel's smaller services and helpers (Naninovel runtime): async helpers, the
// asset registry, audio (volumes and the set of playing sound effects; no sound is made), continue
// input, localization and camera.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Naninovel
{
    /// <summary>Awaitable helpers.</summary>
    public static class Async
    {
        /// <summary>An awaitable that is already complete (a new one on each read).</summary>
        public static Awaitable Completed => Done();

        /// <summary>Completes on the next frame.</summary>
        public static Awaitable NextFrame()
        {
            return Awaitable.NextFrameAsync();
        }

        /// <summary>Lets the awaitable run on its own; an exception it ends with is logged.</summary>
        public static async void Forget(Awaitable awaitable)
        {
            try
            {
                if (awaitable != null) await awaitable;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        static async Awaitable Done()
        {
        }
    }

    /// <summary>A project asset, by its full path (e.g. "Characters/Riley/pose_01").</summary>
    public class Asset
    {
        public Asset(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }
    }

    /// <summary>The registry of project assets.</summary>
    public static class Assets
    {
        static readonly List<string> paths = new List<string>();

        // Host entry point: registers an asset path ("Characters/Riley/pose_01",
        // "Backgrounds/CGVideo/x_p1_a1", "Audio/moan_01" …), as the project's asset list would hold it.
        public static void Register(string fullPath)
        {
            if (!paths.Contains(fullPath)) paths.Add(fullPath);
        }

        public static void CollectWithPrefix(string prefix, ICollection<Asset> into)
        {
            foreach (var path in paths)
                if (path.StartsWith(prefix, StringComparison.Ordinal)) into.Add(new Asset(path));
        }
    }

    /// <summary>Lists the resources of one kind, by path relative to its folder.</summary>
    public interface IResourceLoader
    {
        void CollectPaths(ICollection<string> into, string prefix);
        bool Exists(string path);
    }

    /// <summary>A loader over the registered assets under one folder ("Audio/").</summary>
    public class AssetFolderLoader : IResourceLoader
    {
        readonly string folder;

        public AssetFolderLoader(string folder)
        {
            this.folder = folder;
        }

        public void CollectPaths(ICollection<string> into, string prefix)
        {
            var assets = new List<Asset>();
            Assets.CollectWithPrefix(folder + prefix, assets);
            foreach (var asset in assets) into.Add(asset.FullPath.Substring(folder.Length));
        }

        public bool Exists(string path)
        {
            var assets = new List<Asset>();
            Assets.CollectWithPrefix(folder + path, assets);
            return assets.Exists(a => a.FullPath == folder + path);
        }
    }

    /// <summary>Audio.</summary>
    public interface IAudioManager
    {
        IResourceLoader AudioLoader { get; }
        Awaitable PlaySfx(string path, float volume, float fade, bool loop, string group);
        Awaitable StopSfx(string path, float fade);
        bool IsSfxPlaying(string path);
    }

    /// <summary>
    /// The audio service: volumes (0..1) and the sound effects playing until stopped, or until
    /// their clip (Resources "Audio/&lt;path&gt;") has run out in unscaled time unless looping.
    /// </summary>
    public class AudioManager : IAudioManager
    {
        readonly Dictionary<string, float> playingSfx = new Dictionary<string, float>();

        public float BgmVolume { get; set; } = 1f;
        public float SfxVolume { get; set; } = 1f;
        public float VoiceVolume { get; set; } = 1f;
        public IResourceLoader AudioLoader { get; } = new AssetFolderLoader("Audio/");

        public Awaitable PlaySfx(string path, float volume, float fade, bool loop, string group)
        {
            float length = Resources.Load<AudioClip>("Audio/" + path)?.length ?? 0f;
            playingSfx[path] = loop ? float.PositiveInfinity : Time.unscaledTime + length;
            return Async.Completed;
        }

        public Awaitable StopSfx(string path, float fade)
        {
            playingSfx.Remove(path);
            return Async.Completed;
        }

        public bool IsSfxPlaying(string path)
        {
            return playingSfx.TryGetValue(path, out float end) && Time.unscaledTime < end;
        }
    }

    /// <summary>Player input.</summary>
    public interface IInputManager
    {
        IInputSampler GetContinue();
    }

    /// <summary>One input action.</summary>
    public interface IInputSampler
    {
        event Action OnStart;
    }

    /// <summary>The input service: "continue" starts on Space, Return, or a click that is not over UI.</summary>
    public class InputManager : IInputManager
    {
        readonly InputSampler continueInput = new InputSampler();

        public InputManager()
        {
            EngineHost.FrameStarted += Sample;
        }

        public IInputSampler GetContinue()
        {
            return continueInput;
        }

        internal void Detach()
        {
            EngineHost.FrameStarted -= Sample;
        }

        void Sample()
        {
            bool overUi = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
            if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return) || (Input.GetMouseButtonDown(0) && !overUi))
                continueInput.Start();
        }

        /// <summary>The continue action.</summary>
        internal sealed class InputSampler : IInputSampler
        {
            public event Action OnStart;

            public void Start()
            {
                OnStart?.Invoke();
            }
        }
    }

    /// <summary>Script and UI locales.</summary>
    public interface ILocalizationManager
    {
        string SelectedLocale { get; }
        bool LocaleAvailable(string locale);
        Awaitable SelectLocale(string locale);
    }

    /// <summary>The localization service, with the game's five languages.</summary>
    public class LocalizationManager : ILocalizationManager
    {
        static readonly string[] locales = { "en", "ru", "fr", "es", "pt-BR" };

        public string SelectedLocale { get; private set; } = "en";

        public bool LocaleAvailable(string locale)
        {
            return Array.IndexOf(locales, locale) >= 0;
        }

        public Awaitable SelectLocale(string locale)
        {
            if (LocaleAvailable(locale)) SelectedLocale = locale;
            else Debug.LogWarning($"Locale '{locale}' is not available.");
            return Async.Completed;
        }
    }

    /// <summary>The camera the VN is shown with.</summary>
    public interface ICameraManager
    {
        Camera Camera { get; }
    }

    /// <summary>The camera service.</summary>
    public class CameraManager : ICameraManager
    {
        public CameraManager(Camera camera)
        {
            Camera = camera;
        }

        public Camera Camera { get; }
    }
}
