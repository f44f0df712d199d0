/*
 * Tests the two-source music player. One of MusicA and MusicB plays a category's track while the
 * other fades in or out, and tracks rotate within a category. Boss waves and story scenes choose
 * their own category, and the saved volume is taken on scene load. Category waits out a crossfade,
 * then reads the word between the clip name's first and second underscore, so a clip named
 * music_build_x gives build; with nothing playing it returns none. Music throws unless exactly one
 * source plays, so it is read only after a fade has ended.
 */
using System.Linq;
using IxriVia.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace IxriVia.Tests
{
    /// <summary>The music controller: category music with crossfade and track rotation, and its volume.</summary>
    public class MusicTests : VnWorld
    {
        static AudioSource[] Sources => new[] { "MusicA", "MusicB" }
            .Select(n => GameObject.Find("Systems/Audio/" + n).GetComponent<AudioSource>()).ToArray();

        /// <summary>The one music source playing now.</summary>
        static AudioSource Music => Sources.Single(s => s.isPlaying);

        /// <summary>The category of the music playing now, waiting out a crossfade first.</summary>
        static string Category()
        {
            // 2.1 s lets a crossfade finish, so at most one source is still playing.
            Seconds(2.1f);
            return Sources.Any(s => s.isPlaying) ? Music.clip.name.Split('_')[1] : "none";
        }

        [Fact]
        public void MenuMusicCrossfadesIntoBuildMusicWhenTheRunStarts()
        {
            Frames(1);
            Assert.StartsWith("music_menu_", Music.clip.name);
            Seconds(2f);
            StartNewGame();
            Seconds(0.5f);
            AudioSource incoming = Sources.Single(s => s.isPlaying && s.clip.name.StartsWith("music_build_"));
            // Half a second into the fade the incoming source is partway up: above 0.01 and below
            // the full 0.385.
            Assert.InRange(incoming.volume, 0.01f, 0.38f);
            Seconds(1.6f);
            Assert.StartsWith("music_build_", Music.clip.name);
            // 0.7 × 0.55 = 0.385.
            Assert.Equal(0.7f * 0.55f, Music.volume, 4);
        }

        [Fact]
        public void TheNextTrackOfTheCategoryFollowsWhenOneEnds()
        {
            StartNewGame();
            Assert.Equal("build", Category());
            // A placeholder track lasts 1 s: another one has been started since.
            Seconds(1.6f);
            Assert.StartsWith("music_build_", Music.clip.name);
            Assert.Equal(0.7f * 0.55f, Music.volume, 4);
        }

        [Fact]
        public void BossWavesAndVnChooseTheirMusic()
        {
            StartNewGame();
            // Wave 9 marked done, so the next advance brings the boss cues checked below.
            Session.Current.lastWaveCompleted = 9;
            Session.SaveToDisk();
            SceneManager.LoadScene(0);
            Frames(5);
            Click("AdvanceWaveButton");
            Assert.NotNull(Sound("wave_boss_incoming"));
            Assert.NotNull(Sound("boss_roar"));
            Assert.Equal("boss", Category());
            PlayStoryScene();
            Assert.Equal("none", Category());
        }

        [Fact]
        public void TheSavedMusicVolumeIsTakenWhenTheSceneLoads()
        {
            StartNewGame();
            Session.Current.musicVolume = 0.2f;
            SceneManager.LoadScene(0);
            Frames(5);
            // 0.2 × 0.55 = 0.11; outside build music the −1 can never match, so the test fails.
            Assert.Equal(0.2f * 0.55f, Category() == "build" ? Music.volume : -1f, 4);
        }
    }
}
