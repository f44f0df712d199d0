using IxriVia.Core;
using UnityEngine;

namespace IxriVia.UI
{
    /// <summary>
    /// A full screen over the run (the gallery, the upgrades): opening it stops the clock, closing
    /// it gives back the speed it stopped, and leaving gameplay closes it.
    /// </summary>
    public abstract class RunScreen : MonoBehaviour
    {
        protected GameObject panelRoot;
        private bool pausedGame;
        private float cachedTimeScale = 1f;

        public bool IsOpen => panelRoot != null && panelRoot.activeSelf;

        protected virtual void OnEnable()
        {
            if (GameSession.Instance != null) GameSession.Instance.OnModeChanged += OnModeChanged;
        }

        private void Start()
        {
            // The session may not have existed at OnEnable; remove-then-add keeps one handler.
            if (GameSession.Instance == null) return;
            GameSession.Instance.OnModeChanged -= OnModeChanged;
            GameSession.Instance.OnModeChanged += OnModeChanged;
        }

        protected virtual void OnDisable()
        {
            if (GameSession.Instance != null) GameSession.Instance.OnModeChanged -= OnModeChanged;
        }

        private void OnModeChanged(AppMode prev, AppMode next)
        {
            if (next != AppMode.Gameplay && IsOpen) Close();
        }

        /// <summary>Stops the clock (once), refreshes the rows and shows the panel.</summary>
        protected void OpenPaused()
        {
            if (!pausedGame)
            {
                // Only a running clock is cached, so Close never restores a stop.
                if (Time.timeScale > 0f) cachedTimeScale = Time.timeScale;
                Time.timeScale = 0f;
                pausedGame = true;
            }
            RebuildRows();
            panelRoot.SetActive(true);
        }

        protected void Close()
        {
            if (panelRoot != null) panelRoot.SetActive(false);
            if (pausedGame)
            {
                Time.timeScale = cachedTimeScale > 0f ? cachedTimeScale : 1f;
                pausedGame = false;
            }
        }

        protected abstract void RebuildRows();
    }
}
