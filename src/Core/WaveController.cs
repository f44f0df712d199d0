using System;
using System.Collections;
using UnityEngine;

namespace IxriVia.Core
{
    /// <summary>
    /// Tracks wave progression, handles the kill-count-to-surge gate,
    /// and routes phase changes through <see cref="GameStateMachine"/>.
    ///
    /// Kill count resets per wave ("Wave clear → count resets to 0").
    /// </summary>
    public class WaveController : MonoBehaviour
    {
        public static WaveController Instance { get; private set; }

        [SerializeField] private int currentWave = 1;
        [SerializeField] private int killsThisWave = 0;

        public int CurrentWave => currentWave;
        public int KillsThisWave => killsThisWave;

        /// <summary>Wave 1 begins at 10 kills. Each wave adds 5, capped
        /// at 50, derived from the live wave so checkpoint jumps
        /// (SpawnManager.FastForwardToWave) recompute with no extra hook.
        /// </summary>
        public int KillsRequiredForSurge => Mathf.Min(10 + (currentWave - 1) * 5, 50);

        /// <summary>
        /// Without a state machine only the Advance gate decides.
        /// </summary>
        public bool CanAdvance => readyToAdvance &&
            (GameStateMachine.Instance == null ||
             GameStateMachine.Instance.CurrentPhase == GamePhase.Flow);

        public event Action<int> OnWaveStarted;
        public event Action<int> OnWaveCompleted;
        /// <summary>Fires after a checkpoint/quit-restart resume: surviving
        /// stages restore a mid-progression baseline instead of cold WAVE 1.</summary>
        public event Action<int> OnWaveResumed;
        public event Action<int, int> OnKillCountChanged; // current, required
        public event Action OnAdvanceRequested;

        // Boss waves every 10; mini surges every 5 that are not boss waves.
        public bool IsBossWave(int wave) => wave % 10 == 0;

        public bool IsMiniSurgeWave(int wave) => wave % 5 == 0 && wave % 10 != 0;

        void Awake()
        {
            if (Instance != null && Instance != this)
            {
                // The whole duplicate GameObject is destroyed, not just this component.
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        /// <summary>
        /// Called by the combat layer when a zombie dies.
        /// Updates the running count; does NOT auto-advance — the player
        /// explicitly taps Advance to kick off the next wave.
        /// </summary>
        public void RegisterKill()
        {
            // Kills past the requirement keep counting. Nothing caps or advances here.
            killsThisWave++;
            // Lifetime count for achievements; not reset per wave.
            var data = GameSession.Instance != null ? GameSession.Instance.Current : null;
            if (data != null) data.totalKills++;
            OnKillCountChanged?.Invoke(killsThisWave, KillsRequiredForSurge);
        }

        /// <summary>
        /// Player tapped Advance. Only valid in <see cref="GamePhase.Flow"/>
        /// and while the Advance gate is armed. Raises OnAdvanceRequested;
        /// the actual spawn is synced back via SyncWaveStarted.
        /// </summary>
        public void TryAdvanceWave()
        {
            if (!CanAdvance) return;
            // Disarmed before invoking so a re-entrant tap from a handler is rejected.
            readyToAdvance = false;
            OnAdvanceRequested?.Invoke();

            // Arm the watchdog AFTER the event: everything subscribed to the
            // handler has then run synchronously, and a SyncWaveStarted
            // already delivered inside the handler above is the expected happy
            // path (readyToAdvance re-checked below), not a failed advance.
            if (advanceWatchdog != null) StopCoroutine(advanceWatchdog);
            advanceWatchdog = StartCoroutine(AdvanceWatchdog());
        }

        /// <summary>
        /// Re-arms the Advance gate if the request never reached a wave
        /// within 2 seconds (realtime) while still in the Build phase.
        /// Only one watchdog runs at a time.
        /// </summary>
        Coroutine advanceWatchdog;

        IEnumerator AdvanceWatchdog()
        {
            yield return new WaitForSecondsRealtime(2f);
            // Only re-arms in Build. In any other phase the gate stays shut until a clear or
            // resume.
            if (!readyToAdvance &&
                GameStateMachine.Instance != null &&
                GameStateMachine.Instance.CurrentPhase == GamePhase.Build)
            {
                Debug.LogWarning("[WaveController] Advance requested but no wave started " +
                    "within 2s — re-arming the Advance button.");
                readyToAdvance = true;
            }
            advanceWatchdog = null;
        }

        // Set when a wave clears (or play resumes); cleared once Advance
        // is tapped or a wave starts.
        bool readyToAdvance = true;

        // ----------------------------------------------------------------
        // State sync API used by WaveBridge / core flow glue.
        // Keeps GamePhase + event fanout in one place.
        // ----------------------------------------------------------------

        public void SyncWaveStarted(int wave)
        {
            // Stop the advance watchdog: the real wave start won the race.
            if (advanceWatchdog != null) { StopCoroutine(advanceWatchdog); advanceWatchdog = null; }
            // The gate stays shut while the wave runs, however it was started.
            readyToAdvance = false;
            currentWave = wave;
            killsThisWave = 0;
            // Boss waves enter Boss rather than Flow.
            GameStateMachine.Instance?.SetPhase(IsBossWave(wave) ? GamePhase.Boss : GamePhase.Flow);
            OnWaveStarted?.Invoke(wave);
            // The requirement is recomputed from the new wave number.
            OnKillCountChanged?.Invoke(killsThisWave, KillsRequiredForSurge);
        }

        public void SyncWaveCleared(int wave)
        {
            // A clear with zero lives means the base fell: the game-over
            // handling owns the defeat, and a Flow phase flip here would
            // leave Advance hot on the respawn. Also stop once
            // WaveCheckpointController has decided to respawn.
            if (WaveCheckpointController.DefeatPending ||
                (TDTK.GameControl.instance != null && TDTK.GameControl.GetLife() <= 0))
            {
                Debug.Log($"[WaveController] Wave {wave} clear ignored: the base has fallen.");
                return;
            }
            GameStateMachine.Instance?.SetPhase(GamePhase.Flow);
            readyToAdvance = true;  // clear complete, Advance available
            // The save's progress marker, read by the story gates, map stages and the respawn.
            var data = GameSession.Instance != null ? GameSession.Instance.Current : null;
            if (data != null) data.lastWaveCompleted = wave;
            OnWaveCompleted?.Invoke(wave);
        }

        /// <summary>
        /// Resume after a base defeat or quit-restart at the given last
        /// completed wave.
        /// </summary>
        public void ResumeAtWave(int lastCompleted)
        {
            currentWave = lastCompleted;
            killsThisWave = 0;
            // A resume always leaves Advance armed in Flow, whatever was pending before the
            // reload.
            readyToAdvance = true;
            GameStateMachine.Instance?.SetPhase(GamePhase.Flow);
            OnKillCountChanged?.Invoke(killsThisWave, KillsRequiredForSurge);
            // The wave counter jumps, so the resumed baseline is emitted
            // explicitly for surviving stages.
            OnWaveResumed?.Invoke(lastCompleted);
        }

        /// <summary>
        /// Ends a surge. On failure the kill count resets, play returns
        /// to Flow and the base is restored.
        /// </summary>
        public void CompleteSurge(bool success)
        {
            // A successful surge changes nothing here.
            if (!success)
            {
                killsThisWave = 0;
                GameStateMachine.Instance?.SetPhase(GamePhase.Flow);
                readyToAdvance = true;
                BaseHealth.Instance?.RestoreFull();
                OnKillCountChanged?.Invoke(killsThisWave, KillsRequiredForSurge);
            }
        }

        /// <summary>
        /// Build-phase escape hatch. Returns the game to Flow without
        /// spawning anything.
        /// </summary>
        public void FinishBuildPhase()
        {
            if (GameStateMachine.Instance != null &&
                GameStateMachine.Instance.CurrentPhase == GamePhase.Build)
            {
                GameStateMachine.Instance.SetPhase(GamePhase.Flow);
            }
        }
    }
}
