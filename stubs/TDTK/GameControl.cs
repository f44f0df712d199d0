// Stand-in for TDTK's GameControl (TDTK tower-defense toolkit): the scene's life count and life cap, and the
// game's started / paused / over state. Losing the last life ends the game (onGameOverE(false)).

using UnityEngine;

namespace TDTK
{
    /// <summary>Life and game state.</summary>
    public class GameControl : MonoBehaviour
    {
        public static GameControl instance;

        public int life = 20;
        public int lifeCap = 20;
        public bool capLife = true;

        private bool gameStarted;
        private bool gameOver;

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

        /// <summary>Paused while time stands still.</summary>
        public static bool IsGamePaused()
        {
            return Time.timeScale <= 0f;
        }

        public static bool IsGameOver()
        {
            return instance != null && instance.gameOver;
        }

        /// <summary>True once the first wave was started (or play resumed past a wave).</summary>
        public static bool HasGameStarted()
        {
            return instance != null && instance.gameStarted;
        }

        public static int GetLife()
        {
            return instance != null ? instance.life : 0;
        }

        public static int GetLifeCap()
        {
            return instance != null ? instance.lifeCap : 0;
        }

        /// <summary>True when life may not exceed the cap.</summary>
        public static bool CapLife()
        {
            return instance != null && instance.capLife;
        }

        public static void GainLife(int value)
        {
            if (instance == null)
            {
                return;
            }
            instance.life += value;
            if (instance.capLife)
            {
                instance.life = Mathf.Min(instance.life, instance.lifeCap);
            }
            TDTK.OnLifeChanged(instance.life);
        }

        /// <summary>Takes lives; at 0 the game is over and onGameOverE(false) fires.</summary>
        public static void LostLife(int value)
        {
            if (instance == null || instance.gameOver)
            {
                return;
            }
            instance.life = Mathf.Max(0, instance.life - value);
            TDTK.OnLifeChanged(instance.life);
            if (instance.life <= 0)
            {
                instance.gameOver = true;
                TDTK.OnGameOver(false);
            }
        }

        /// <summary>Moves the cap; a capped life above the new cap drops to it.</summary>
        public static void ModifyLifeCap(int value)
        {
            if (instance == null)
            {
                return;
            }
            instance.lifeCap += value;
            if (instance.capLife)
            {
                instance.life = Mathf.Min(instance.life, instance.lifeCap);
            }
            TDTK.OnLifeChanged(instance.life);
        }

        /// <summary>Reports an action that cannot be done: logs it and plays the invalid-action sound.</summary>
        public static void InvalidAction(string msg)
        {
            Debug.Log("[TDTK] " + msg);
            if (AudioManager.instance != null)
            {
                AudioManager.PlayUISound(AudioManager.instance.invalidAction, 1f);
            }
        }

        internal static void StartGame()
        {
            if (instance != null)
            {
                instance.gameStarted = true;
            }
        }
    }
}
