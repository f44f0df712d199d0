// Stand-in for Naninovel's Engine (Naninovel runtime): the static service locator that the
// project asks for services and configuration, plus the host entry point that starts it.
using System.Collections.Generic;
using UnityEngine;

namespace Naninovel
{
    /// <summary>Holds the engine services while the engine is initialized.</summary>
    public static class Engine
    {
        static readonly List<object> services = new List<object>();
        static readonly List<object> configurations = new List<object>();
        static GameObject uiRoot;
        static bool initialized;

        /// <summary>True from <see cref="HostInitialize"/> until <see cref="Destroy"/> (or until its UI objects are destroyed).</summary>
        public static bool Initialized => initialized && uiRoot != null;

        /// <summary>The first service that is a <typeparamref name="T"/>, or null.</summary>
        public static T GetService<T>() where T : class
        {
            foreach (var service in services)
                if (service is T found) return found;
            return null;
        }

        public static bool TryGetService<T>(out T service) where T : class
        {
            service = GetService<T>();
            return service != null;
        }

        /// <summary>The configuration object of type <typeparamref name="T"/>, or null.</summary>
        public static T GetConfiguration<T>() where T : class
        {
            foreach (var configuration in configurations)
                if (configuration is T found) return found;
            return null;
        }

        /// <summary>Stops the engine: services are dropped and the UI objects destroyed.</summary>
        public static void Destroy()
        {
            foreach (var service in services)
                if (service is InputManager input) input.Detach();
            services.Clear();
            configurations.Clear();
            if (uiRoot != null) Object.Destroy(uiRoot);
            uiRoot = null;
            initialized = false;
        }

        // Host entry point: creates the services and the UI objects (under a Canvas kept with
        // DontDestroyOnLoad) and sets Initialized. Does nothing while the engine is up; after
        // Destroy or EngineHost.Reset it builds everything afresh.
        public static void HostInitialize()
        {
            if (Initialized) return;
            Destroy();
            var printersConfig = new TextPrintersConfiguration();
            configurations.Add(printersConfig);
            configurations.Add(new ChoiceHandlersConfiguration());

            uiRoot = new GameObject("NaninovelUI", typeof(RectTransform));
            uiRoot.AddComponent<Canvas>();
            uiRoot.AddComponent<UnityEngine.UI.GraphicRaycaster>();
            Object.DontDestroyOnLoad(uiRoot);
            var ui = new UIManager(uiRoot.transform);
            var printers = new TextPrinterManager(printersConfig);
            printers.AddActor(new UITextPrinter(printersConfig.DefaultPrinterId, ui.PrinterPanel));
            var choices = new ChoiceHandlerManager();
            choices.AddActor(new ChoiceHandler("ButtonList", ui.ChoicePanel));
            var cameraObject = new GameObject("NaninovelCamera");
            cameraObject.transform.SetParent(uiRoot.transform, false);

            services.Add(new ScriptPlayer());
            services.Add(new StateManager());
            services.Add(printers);
            services.Add(new CharacterManager());
            services.Add(new BackgroundManager());
            services.Add(choices);
            services.Add(new AudioManager());
            services.Add(new CustomVariableManager());
            services.Add(new InputManager());
            services.Add(new LocalizationManager());
            services.Add(ui);
            // Naninovel's camera configuration defaults to an orthographic camera.
            var camera = cameraObject.AddComponent<Camera>();
            camera.orthographic = true;
            services.Add(new CameraManager(camera));
            initialized = true;
        }
    }

    /// <summary>Text printer settings.</summary>
    public class TextPrintersConfiguration
    {
        public string DefaultPrinterId = "Dialogue";
        public float DefaultBaseRevealSpeed = 0.5f;
    }

    /// <summary>Choice handler settings (used as a type argument only).</summary>
    public class ChoiceHandlersConfiguration
    {
    }
}
