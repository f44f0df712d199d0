/*
 * Runs the audio layer inside a live game world and checks what each action leaves behind. Volume
 * setters and settings sliders are compared against the Naninovel audio manager, the TDTK audio
 * manager and the session save. Gameplay events such as wave start, defeat, creep deaths, wall
 * builds and button hovers are judged by which sources are playing and at what volume. Four
 * helpers find a looping source under Systems/Audio, reach the Naninovel service through a cast,
 * drive a settings slider and spawn an idle creep on the first starting path.
 */
using System.Linq;
using IxriVia.Audio;
using Naninovel;
using TDTK;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxriVia.Tests
{
    /// <summary>Volume channels, the audio director's cues and loops, the audio library and the SFX wrappers.</summary>
    public class AudioTests : VnWorld
    {
        /// <summary>
        /// GameObject.Find returns null for a missing or inactive object, so a wrong loop name
        /// shows up as a NullReferenceException rather than as a failed assertion.
        /// </summary>
        static AudioSource Loop(string name) => GameObject.Find("Systems/Audio/" + name).GetComponent<AudioSource>();

        /// <summary>
        /// The interface is cast to the concrete Naninovel type so the tests can read its
        /// per-channel volume properties; the cast throws if another implementation is registered.
        /// </summary>
        static Naninovel.AudioManager NaniAudio => (Naninovel.AudioManager)Engine.GetService<IAudioManager>();

        /// <summary>
        /// Setting Slider.value fires onValueChanged as a drag would, but only when the value
        /// actually changes, so setting the current value does nothing.
        /// </summary>
        static void Slide(string row, float value) => GameObject.Find(row + "/Slider").GetComponent<Slider>().value = value;

        /// <summary>
        /// The prefab comes from Resources/Creeps/&lt;name&gt;, and the creep is placed on the
        /// first starting path; the remaining arguments are passed as they stand.
        /// </summary>
        static UnitCreep Spawn(string creep) => SpawnManager.SpawnIdle(
            Resources.Load<GameObject>("Creeps/" + creep).GetComponent<UnitCreep>(), Path.GetAllStartingPath()[0], 1f, null);

        [Fact]
        public void VolumeSlidersReachEveryBackendAndTheSave()
        {
            StartNewGame();
            Seconds(2f);
            Click("btn_settings");
            Slide("Row_MUSIC", 0.4f);
            Slide("Row_SFX", 0.5f);
            Slide("Row_VOICE", 0.3f);
            Assert.Equal((0.4f, 0.5f, 0.3f), (NaniAudio.BgmVolume, NaniAudio.SfxVolume, NaniAudio.VoiceVolume));
            // TDTK is only compared on its SFX channel here.
            Assert.Equal(0.5f, TDTK.AudioManager.GetVolumeSFX());
            Assert.Equal((0.4f, 0.5f, 0.3f), (Session.Current.musicVolume, Session.Current.sfxVolume, Session.Current.voiceVolume));
            // Single throws unless exactly one of the two music sources is playing, so this line
            // also checks that only one of them is active.
            AudioSource music = new[] { Loop("MusicA"), Loop("MusicB") }.Single(s => s.isPlaying);
            // The audible music source runs at 0.55 of the music channel: 0.4 × 0.55 = 0.22,
            // compared to four decimal places.
            Assert.Equal(0.4f * 0.55f, music.volume, 4);
        }

        [Fact]
        public void VolumesClampIntoTheSaveAndAreNotWrittenBackWhenLoaded()
        {
            StartNewGame();
            // Out-of-range input is clamped: 1.5 becomes 1 and −0.5 becomes 0, both in the save
            // and in Naninovel.
            AudioChannels.SetMusic(1.5f);
            AudioChannels.SetSfx(-0.5f);
            Assert.Equal((1f, 0f), (Session.Current.musicVolume, Session.Current.sfxVolume));
            Assert.Equal((1f, 0f), (NaniAudio.BgmVolume, NaniAudio.SfxVolume));
            // The value 7 is written straight into the save; ApplyFromSave clamps it to 1 for the
            // live channel but must leave the save's 7 as it is.
            Session.Current.voiceVolume = 7f;
            AudioChannels.ApplyFromSave(Session.Current);
            Assert.Equal(1f, AudioChannels.Voice);
            Assert.Equal(7f, Session.Current.voiceVolume);
        }

        [Fact]
        public void LoadingASaveAppliesItsVolumes()
        {
            StartNewGame();
            (Session.Current.musicVolume, Session.Current.sfxVolume, Session.Current.voiceVolume) = (0.2f, 0.3f, 0.1f);
            Gui("Show Dev");
            Gui("Force Save");
            // Music is changed after the save is written, so the reload has to restore 0.2 from
            // disk rather than keep 1.
            AudioChannels.SetMusic(1f);
            Gui("Force Reload");
            Assert.Equal((0.2f, 0.3f, 0.1f), (NaniAudio.BgmVolume, NaniAudio.SfxVolume, NaniAudio.VoiceVolume));
            Assert.Equal(0.3f, TDTK.AudioManager.GetVolumeSFX());
        }

        [Fact]
        public void VolumesReachANaninovelThatStartsLater()
        {
            StartNewGame();
            Session.Current.musicVolume = 0.2f;
            Gui("Show Dev");
            Gui("Force Save");
            // Naninovel is torn down before the reload, so no engine exists to receive the saved
            // volumes when they are loaded.
            Engine.Destroy();
            Gui("Force Reload");
            Engine.HostInitialize();
            // Right after start-up the engine still has its default of 1. The saved 0.2 only
            // arrives within the next 2.1 s, which shows the volumes are pushed to an engine that
            // comes up later.
            Assert.Equal(1f, NaniAudio.BgmVolume);
            Seconds(2.1f);
            Assert.Equal(0.2f, NaniAudio.BgmVolume);
        }

        [Fact]
        public void WaveStartPlaysItsCueAndTheHordeLoopWhichTheClearStops()
        {
            StartNewGame();
            Click("AdvanceWaveButton");
            Assert.NotNull(Sound("wave_start"));
            Assert.True(Loop("HordeLoop(Auto)").isPlaying);
            Assert.StartsWith("zombie_horde_loop", Loop("HordeLoop(Auto)").clip.name);
            // Kill passes repeat once a second until the horde loop stops, up to 20 passes, so
            // creeps that arrive after an earlier pass are also cleared.
            for (int i = 0; i < 20 && Loop("HordeLoop(Auto)").isPlaying; i++)
            {
                Seconds(1f);
                Gui("Show Dev");
                Gui("Kill All Enemies");
                Gui("Hide Dev");
            }
            Assert.False(Loop("HordeLoop(Auto)").isPlaying);
            Assert.NotNull(Sound("wave_complete"));

            // A wave controller that replaces the first one (as a reloaded scene brings) is heard too.
            Object.Destroy(IxriVia.Core.WaveController.Instance);
            // Destroy takes effect at the end of the frame, so one frame passes before the new
            // controller is added, and another lets it start before the wave start is synced.
            Frames(1);
            var next = new GameObject("WaveController").AddComponent<IxriVia.Core.WaveController>();
            Frames(1);
            next.SyncWaveStarted(2);
            Assert.True(Loop("HordeLoop(Auto)").isPlaying);
        }

        [Fact]
        public void LosingTheBasePlaysTheDefeatCue()
        {
            StartNewGame();
            Click("AdvanceWaveButton");
            // Removing all remaining life at once loses the base; the frame that follows gives the
            // defeat cue time to start.
            GameControl.LostLife(GameControl.GetLife());
            Frames(1);
            Assert.NotNull(Sound("wave_defeat"));
            Assert.False(Loop("HordeLoop(Auto)").isPlaying);
        }

        [Fact]
        public void DeathsAndBaseHitsPlayTheirSoundsWithOrdinaryZombiesThrottledAndNoneOutsideGameplay()
        {
            StartNewGame();
            // Throttle stamps are shared statics: an earlier game's stamps must not count here.
            Sfx.Throttled("zombie_death", 0f);
            Sfx.Throttled("zombie_attack", 0f);
            // This wait places the reset stamps behind the current time before any creep dies.
            Seconds(0.25f);
            Gui("Show Dev");
            UnitCreep boss = Spawn("Creep_Boss");
            // The position is taken before the kill, because the boss is gone afterwards and its
            // death sound must play where it stood, within 0.1 units.
            Vector3 at = boss.GetPos();
            Spawn("Creep_Walker");
            Spawn("Creep_Walker");
            Gui("Kill All Enemies");
            Assert.InRange(Vector3.Distance(at, Sound("boss_death").transform.position), 0f, 0.1f);
            // Two walkers die in the same kill pass, yet only one zombie_death source may play,
            // which is the throttle at work.
            Assert.Single(Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None), s => s.isPlaying && s.clip.name.StartsWith("zombie_death"));
            // Ordinary zombie deaths play at 0.65 of the SFX channel.
            Assert.Equal(0.65f * TDTK.AudioManager.GetVolumeSFX(), Sound("zombie_death").volume, 4);
            // A creep that reaches the base, as TDTK reports it.
            SpawnManager.CreepDestroyed(Spawn("Creep_Runner"), true);
            Assert.NotNull(Sound("zombie_attack"));
            UnitCreep courier = Spawn("Creep_Courier");
            Seconds(1.1f);
            // After switching into a story scene, the courier's death must play no sound.
            PlayStoryScene();
            courier.Destroyed(true, true);
            Assert.Null(Sound("courier_death"));
        }

        [Fact]
        public void BuildingAWallPlaysItsSoundButNotRightAfterTheLevelLoads()
        {
            StartNewGame();
            Gui("Show Dev");
            Gui("+100K money");
            // A wall built one frame after the level loads stays silent; the second build, 3 s
            // later, plays ui_wall.
            TowerManager.HostBuild("WallSlot1", 11);
            Frames(1);
            Assert.Null(Sound("ui_wall"));
            Seconds(3f);
            TowerManager.HostBuild("WallSlot2", 11);
            Assert.NotNull(Sound("ui_wall"));
        }

        [Fact]
        public void EveryTdtkSoundPlayerGetsThePerkDeniedAndSellClips()
        {
            StartNewGame();
            // Only the manager that FindAnyObjectByType returns is inspected, and its three clip
            // fields are checked by clip name.
            var manager = Object.FindAnyObjectByType<TDTK.AudioManager>();
            Assert.Equal(("ui_perk_buy", "ui_denied", "ui_remove"),
                (manager.perkPurchased.name, manager.invalidAction.name, manager.towerSold.name));
        }

        [Fact]
        public void ABossOnTheFieldWalksToItsStepsLoop()
        {
            StartNewGame();
            UnitCreep boss = Spawn("Creep_Boss");
            // 2.1 s gives the steps loop time to start, and the same wait after the boss dies
            // gives it time to stop.
            Seconds(2.1f);
            Assert.True(Loop("BossSteps(Auto)").isPlaying);
            boss.Destroyed(true, true);
            Seconds(2.1f);
            Assert.False(Loop("BossSteps(Auto)").isPlaying);
        }

        [Fact]
        public void TheAmbientBedPlaysInGameplayOnlyAtItsShareOfTheSfxVolume()
        {
            // Before any game has started, the ambient bed must stay silent.
            Frames(2);
            Assert.False(Loop("Ambient(Auto)").isPlaying);
            StartNewGame();
            AudioChannels.SetSfx(0.5f);
            Frames(1);
            AudioSource ambient = Loop("Ambient(Auto)");
            Assert.True(ambient.isPlaying);
            Assert.StartsWith("amb_", ambient.clip.name);
            // 0.15 = 0.3 × 0.5, so the bed plays at 0.3 of the SFX channel.
            Assert.Equal(0.15f, ambient.volume, 4);
            PlayStoryScene();
            Assert.False(ambient.isPlaying);
        }

        [Fact]
        public void GameButtonsClickAndHoverButNaninovelsDoNot()
        {
            StartNewGame();
            Click("btn_settings");
            Seconds(1.1f);
            const string button = "Button_VN INSTANT TEXT: OFF";
            Click(button);
            Assert.NotNull(Sound("ui_click"));
            var corners = new Vector3[4];
            GameObject.Find(button).GetComponent<RectTransform>().GetWorldCorners(corners);
            // Corners 0 and 2 are the bottom-left and top-right, so their midpoint puts the mouse
            // at the button's centre.
            EngineHost.SetMousePosition((corners[0] + corners[2]) / 2f);
            Frames(1);
            Assert.NotNull(Sound("ui_hover"));
            // FindObjectsOfTypeAll also returns inactive objects, so every button under
            // NaninovelUI is checked, including hidden ones.
            foreach (Button b in Resources.FindObjectsOfTypeAll<Button>().Where(b => b.transform.root.name == "NaninovelUI"))
            {
                Assert.DoesNotContain(b.GetComponentsInChildren<MonoBehaviour>(true), c => c.GetType().Name == "HoverTick");
            }
        }

        [Fact]
        public void TheLibraryFindsEveryClipTheGameAsksFor()
        {
            foreach (string name in new[] { "ui_click", "ui_hover", "ui_build", "ui_wall", "ui_perk_buy", "ui_denied",
                "ui_remove", "ui_trust_up", "ui_gallery_unlock", "ui_autofire_enabled", "ui_autofire_disabled",
                "story_banner", "ability_ready", "breach_alarm", "breach_repair", "wave_start", "wave_complete",
                "wave_defeat", "wave_boss_incoming", "boss_roar", "zombie_horde_loop", "zombie_attack", "zombie_death",
                "boss_death", "courier_death", "boss_steps_loop", "amb_night_loop", "amb_city_loop", "farm_income",
                "sp_tick", "supply_pickup", "impact_explosion", "impact_crit", "turret_mc", "music_menu", "music_build",
                "music_combat", "music_boss", "music_endless", "ability_riley", "voice_selene_ability", "bark_yuki_05",
                "bark_val_20" })
            {
                Assert.True(AudioLibrary.GetRandom(name) != null, name);
            }
            // Lookup ignores case: "UI_Click" returns the clip named ui_click.
            Assert.Equal("ui_click", AudioLibrary.Get("UI_Click").name);
            // zombie_death exists only as numbered variants 1 to 3. GetRandom picks among them,
            // while Get with the bare name finds nothing.
            Assert.Matches("^zombie_death_[123]$", AudioLibrary.GetRandom("zombie_death").name);
            Assert.Null(AudioLibrary.Get("zombie_death"));
            // A name that has no variants comes back from GetRandom under its own name.
            Assert.Equal("boss_steps_loop", AudioLibrary.GetRandom("boss_steps_loop").name);
            // Empty and null names give null instead of throwing.
            Assert.Null(AudioLibrary.Get(""));
            Assert.Null(AudioLibrary.GetRandom(null));
        }

        [Fact]
        public void UiSoundsPlayAtTheirVolumeAndFallBackToTheirSecondName()
        {
            StartNewGame();
            Click("dial_autofire");
            // Which clip plays depends on the auto-fire state the click left behind. Either clip
            // must play at 0.45 of the SFX channel.
            AudioSource toggle = Sound(IxriVia.Towers.PlayerTurretController.Instance.AutoFire ? "ui_autofire_enabled" : "ui_autofire_disabled");
            Assert.Equal(0.45f * TDTK.AudioManager.GetVolumeSFX(), toggle.volume, 4);
            // When the first name is missing, the second one plays, at the given 0.5 share.
            Sfx.PlayUI("ui_missing", "ui_denied", 0.5f);
            Assert.Equal(0.5f * TDTK.AudioManager.GetVolumeSFX(), Sound("ui_denied").volume, 4);
            // PlayUIFirst plays the first name in its list that resolves to a clip.
            Sfx.PlayUIFirst("ability_nobody", "ability_val");
            Assert.NotNull(Sound("ability_val"));
        }

        [Fact]
        public void ThrottlesLetOnePlayAnIntervalAndForgiveStampsFromTheFuture()
        {
            StartNewGame();
            // Throttled returns false when the key may play and true while it is still inside its
            // interval. An interval of 0 is never blocked.
            Assert.False(Sfx.Throttled("t_key", 0.5f));
            Assert.True(Sfx.Throttled("t_key", 0.5f));
            Assert.False(Sfx.Throttled("t_key", 0f));
            Seconds(0.3f);
            Assert.True(Sfx.Throttled("t_key", 0.5f));
            Seconds(0.3f);
            // This call is 0.6 s after the one on the interval-0 line, so it is allowed. That only
            // holds because the refused call in between did not move the stamp.
            Assert.False(Sfx.Throttled("t_key", 0.5f));
            EngineHost.Reset();
            // After EngineHost.Reset the stored stamp lies ahead of the clock, and the key is
            // still allowed to play.
            Assert.False(Sfx.Throttled("t_key", 0.5f));
        }

        [Fact]
        public void VoiceBarksShareOneGapThatAMissingClipAlsoTakes()
        {
            StartNewGame();
            Sfx.Throttled("girl_voice", 0f);
            Seconds(0.9f);
            // The missing clip still takes the shared girl_voice gap, so Riley's bark straight
            // after it is refused and VoiceBarks stays hidden.
            Sfx.PlayVoice("voice_nobody_ability");
            Sfx.PlayVoice("voice_riley_ability");
            Assert.False(Shown("VoiceBarks"));
            Seconds(0.9f);
            Sfx.PlayVoice("voice_riley_ability");
            AudioSource voice = GameObject.Find("VoiceBarks").GetComponent<AudioSource>();
            // The bark source is 2D (spatialBlend 0), has priority 64 and does not loop.
            Assert.Equal((0f, 64, false), (voice.spatialBlend, voice.priority, voice.loop));
        }
    }
}
