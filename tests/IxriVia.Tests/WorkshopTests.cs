/*
 * Boots the HUD design workshop instead of the game scene and drives its top-bar preview through
 * dev overlay presses and EventSystem clicks, checking the dial and plate texts. Placing the
 * nameplate design twice must leave a single copy on the bar.
 */
using IxriVia.Example;
using IxriVia.UI.Apoc;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace IxriVia.Tests
{
    /// <summary>The HUD design workshop scene, booted as the example boots it with `workshop`.</summary>
    public class WorkshopTests : World
    {
        public WorkshopTests()
        {
            // The builder must be set before Boot, so that booting builds the workshop scene.
            EngineHost.SceneBuilder = WorkshopScene.Build;
            EngineHost.Boot(0);
            // Two frames let the booted scene finish setting up before any test reads it.
            EngineHost.Frames(2);
        }

        /// <summary>
        /// Throws a NullReferenceException if no object is found at the path.
        /// </summary>
        static string Text(string path) => GameObject.Find(path).GetComponent<TMP_Text>().text;

        static void Press(string label)
        {
            GUI.HostPress(label);
            // One frame after the press lets the preview update its texts.
            EngineHost.Frame();
        }

        [Fact]
        public void WorkshopPreviewsTheTopBarAndPlacesSavedDesigns()
        {
            // The workshop runs without starting Naninovel.
            Assert.False(Naninovel.Engine.Initialized);
            Assert.NotNull(GameObject.Find("WorkshopCamera"));
            Assert.Equal("Auto Wave", Text("Workshop/Canvas_ApocTopBar/dial_autowave/Text"));
            Assert.True(HudLayout.DraftMode);
            Assert.EndsWith("UI/LayoutDrafts/hud.json", HudLayout.SavePath("hud"));
            Assert.Null(HudLayout.Save("hud"));

            Press("Auto Wave on/off");
            Assert.Equal("17", Text("dial_autowave/Text"));
            Assert.NotNull(GameObject.Find("dial_autowave/Light0/Glow"));
            Press("Speed X2 on/off");
            Assert.Equal("ON", Text("dial_speed/Text"));
            Press("Endless (red) on/off");
            Assert.Equal("ENDLESS", Text("plate_advance/Text"));
            // The menu buttons do nothing in preview; the advance plate flips the end-of-content look.
            EventSystem.HostClick("btn_settings");
            EventSystem.HostClick("plate_advance");
            EngineHost.Frame();
            Assert.Equal("Advance Wave", Text("plate_advance/Text"));

            Press("Place ▸ nameplate");
            Press("Place ▸ nameplate");
            Transform bar = GameObject.Find("Workshop/Canvas_ApocTopBar").transform;
            Assert.Equal("NAMEPLATE", Text("design_nameplate/nameplate_frame/nameplate_text"));
            int placed = 0;
            // Counts direct children of the bar by name, so a second placement that added a copy
            // would give 2.
            for (int i = 0; i < bar.childCount; i++) if (bar.GetChild(i).name == "design_nameplate") placed++;
            Assert.Equal(1, placed);
        }
    }
}
