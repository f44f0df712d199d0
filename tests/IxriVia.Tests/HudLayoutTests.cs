/*
 * Writes throwaway layout JSON files into the shipped Resources/UI/Layouts folder and checks how
 * HudLayout and LiveHudLayout apply them. Each test builds LayoutTag-tagged RectTransforms under a
 * bare canvas. It then checks placement, visibility, text, structure spawning and sibling order
 * against the saved entries. Layout stores one file path per test, and Dispose deletes it. Each
 * test calls Invalidate on its random screen id when it is done.
 */
using System;
using System.IO;
using System.Linq;
using IxriVia.UI.Apoc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxriVia.Tests
{
    /// <summary>Saved HUD layouts (UI/Layouts/*.json) applied to tagged elements and built into structure.</summary>
    public class HudLayoutTests : HudWorld
    {
        /// <summary>
        /// Resolved from the test binary's base directory, so the file lands where HudLayout reads
        /// layouts at run time.
        /// </summary>
        readonly string layoutDir = Path.Combine(AppContext.BaseDirectory, "Resources", "UI", "Layouts");
        /// <summary>
        /// Holds only the last file written, so each test calls Layout once for Dispose to clean
        /// up.
        /// </summary>
        string written;

        /// <summary>Ships a layout file for the test, as the layout editor would have saved it.</summary>
        string Layout(string json)
        {
            // A fresh GUID in "N" form (32 hex digits, no dashes) keeps screen ids unique across
            // tests and runs.
            string id = "test_" + Guid.NewGuid().ToString("N");
            written = Path.Combine(layoutDir, id + ".json");
            File.WriteAllText(written, json);
            return id;
        }

        public override void Dispose()
        {
            // Deletes the file before base teardown. When no layout was written, the null check
            // skips deletion.
            if (written != null) File.Delete(written);
            base.Dispose();
        }

        /// <summary>
        /// Builds an element with a known baseline (position 50,50 and size 30,30), so the test can
        /// tell whether an entry changed or kept each value.
        /// </summary>
        static RectTransform Tagged(Transform parent, string screen, string id, params Type[] comps)
        {
            // The extra component types, such as TextMeshProUGUI, are added alongside the
            // RectTransform when the object is constructed.
            var go = new GameObject(id, new[] { typeof(RectTransform) }.Concat(comps).ToArray());
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchoredPosition = new Vector2(50f, 50f);
            rt.sizeDelta = new Vector2(30f, 30f);
            LayoutTag tag = go.AddComponent<LayoutTag>();
            tag.screenId = screen;
            tag.elementId = id;
            return rt;
        }

        [Fact]
        public void SavedEntriesArePlacedOnTheirTaggedElements()
        {
            // Each entry covers one edge case: full placement, an empty entry, zero scale with a
            // tiny size, hidden, text styling, an unknown font with a bad colour, and a duplicate
            // id where the later entry wins.
            string screen = Layout(@"{""entries"":[
                {""id"":""moved"",""pos"":{""x"":-90,""y"":120},""size"":{""x"":116,""y"":116},""rot"":45,""scale"":{""x"":2,""y"":2,""z"":1}},
                {""id"":""sparse""},
                {""id"":""flat"",""pos"":{""x"":5,""y"":5},""scale"":{""x"":0,""y"":0,""z"":0},""size"":{""x"":0.05,""y"":0}},
                {""id"":""gone"",""hidden"":true},
                {""id"":""label"",""fontSize"":40,""text"":""HELLO"",""font"":""VT323 SDF"",""color"":""#ff0000""},
                {""id"":""odd"",""font"":""NoSuchFont"",""color"":""not-a-colour""},
                {""id"":""twice"",""pos"":{""x"":1,""y"":1}},
                {""id"":""twice"",""pos"":{""x"":2,""y"":2}}]}");
            var root = new GameObject("Canvas_Test", typeof(RectTransform), typeof(Canvas)).transform;
            RectTransform moved = Tagged(root, screen, "moved"), sparse = Tagged(root, screen, "sparse"),
                flat = Tagged(root, screen, "flat"), gone = Tagged(root, screen, "gone"),
                label = Tagged(root, screen, "label", typeof(TextMeshProUGUI)),
                odd = Tagged(root, screen, "odd", typeof(TextMeshProUGUI)), twice = Tagged(root, screen, "twice"),
                other = Tagged(root, "hud", "moved");
            // Blue is set first, so an ignored colour string is visible as blue surviving.
            odd.GetComponent<TMP_Text>().color = Color.blue;
            // Layouts apply on the next frame, not when the tag is added.
            Frames(1);

            Assert.Equal(new Vector2(-90f, 120f), moved.anchoredPosition);
            Assert.Equal(new Vector2(116f, 116f), moved.sizeDelta);
            Assert.Equal(new Vector3(2f, 2f, 1f), moved.localScale);
            // The Z angle is compared to three decimal places, since Euler angles read back as
            // floats.
            Assert.Equal(45f, moved.localEulerAngles.z, 3);
            // A sparse entry still writes its position (zero); its size and scale stay.
            Assert.Equal(Vector2.zero, sparse.anchoredPosition);
            Assert.Equal(new Vector2(30f, 30f), sparse.sizeDelta);
            // A zero scale reads as one, a size under 0.1 keeps the built one.
            Assert.Equal(Vector3.one, flat.localScale);
            Assert.Equal(new Vector2(30f, 30f), flat.sizeDelta);
            Assert.False(gone.gameObject.activeSelf);
            Assert.True(gone.GetComponent<LayoutTag>().hiddenByUser);
            TMP_Text text = label.GetComponent<TMP_Text>();
            Assert.Equal(("HELLO", 40f, "VT323 SDF"), (text.text, text.fontSize, text.font.name));
            // "#ff0000" parses to Color.red.
            Assert.Equal(Color.red, text.color);
            // An unknown font keeps the label's own but is recorded; a bad colour is ignored.
            Assert.Equal("NoSuchFont", odd.GetComponent<LayoutTag>().font);
            Assert.Equal(Color.blue, odd.GetComponent<TMP_Text>().color);
            Assert.Equal(new Vector2(2f, 2f), twice.anchoredPosition);
            // Another screen's element of the same id is left alone.
            Assert.Equal(new Vector2(50f, 50f), other.anchoredPosition);

            Assert.True(HudLayout.TryGetPlacement(screen, "moved", out Vector2 pos, out Vector3 scale, out _));
            Assert.Equal((new Vector2(-90f, 120f), new Vector3(2f, 2f, 1f)), (pos, scale));
            // A missing element returns false and resets the outputs to zero position and unit
            // scale.
            Assert.False(HudLayout.TryGetPlacement(screen, "missing", out pos, out scale, out _));
            Assert.Equal((Vector2.zero, Vector3.one), (pos, scale));
            HudLayout.Invalidate(screen);
        }

        /// <summary>
        /// Checks that user-added nodes are spawned under the right parents, including nodes whose
        /// parent never appears and a group filled from a saved design.
        /// </summary>
        [Fact]
        public void StructureSpawnsUserNodesUnderTheirParentsInSavedOrder()
        {
            // "caption" is listed before its parent "frame", so spawning has to resolve parents
            // regardless of file order.
            string screen = Layout(@"{""entries"":[
                {""id"":""caption"",""userAdded"":true,""isText"":true,""parent"":""frame"",""sibling"":0},
                {""id"":""frame"",""userAdded"":true,""sprite"":""SPR_Apocalypse_Greeble_Bars_01"",""pos"":{""x"":10,""y"":20}},
                {""id"":""stray"",""userAdded"":true,""isText"":true,""text"":""LOST"",""parent"":""nowhere""},
                {""id"":""plate"",""isGroup"":true,""groupLayout"":""design_nameplate"",""role"":""advance.button""},
                {""id"":""built"",""sibling"":9}]}");
            var root = new GameObject("Canvas_Test", typeof(RectTransform), typeof(Canvas)).transform;
            RectTransform built = Tagged(root, screen, "built");
            // "after" gives the root a second built child, so moving "built" to the end can be
            // observed.
            Tagged(root, screen, "after");

            HudLayout.ApplyStructure(root, screen);
            // Calling ApplyStructure a second time checks that repeated calls do not add copies.
            HudLayout.ApplyStructure(root, screen);

            Transform frame = root.Find("frame");
            Assert.Equal("SPR_Apocalypse_Greeble_Bars_01", frame.GetComponent<Image>().sprite.name);
            // No size was saved for "frame", so 64×64 is the default for a spawned sprite node.
            Assert.Equal(new Vector2(64f, 64f), ((RectTransform)frame).sizeDelta);
            TMP_Text caption = frame.Find("caption").GetComponent<TMP_Text>();
            // A text node with no text or font size gets "TEXT" at size 24.
            Assert.Equal(("TEXT", 24f), (caption.text, caption.fontSize));
            Assert.Equal(0, caption.transform.GetSiblingIndex());
            // A node whose parent never shows up is spawned at the root; nothing is spawned twice.
            Assert.Equal("LOST", root.Find("stray").GetComponent<TMP_Text>().text);
            Assert.Equal(1, Enumerable.Range(0, root.childCount).Count(i => root.GetChild(i).name == "stray"));
            // The group is filled from its design and found by its role.
            Assert.Equal("NAMEPLATE", root.Find("plate/nameplate_frame/nameplate_text").GetComponent<TMP_Text>().text);
            Frames(1);
            // The role is looked up only after a frame, once the binder has run.
            Assert.Contains(root.Find("plate").gameObject, HudDesignBinder.ObjectsWithRole("advance.button"));
            Assert.True(UiRoles.IsKnown("advance.button") && !UiRoles.IsKnown("advance") && !UiRoles.IsKnown(null));
            // A sibling index past the end is clamped to the last place.
            Assert.Equal(root.childCount - 1, built.GetSiblingIndex());
            // The group's design id must show up among the saved designs.
            Assert.Contains("design_nameplate", HudLayout.SavedDesignIds());
            HudLayout.Invalidate(screen);
        }

        /// <summary>
        /// Runs the real game HUD to check that LiveHudLayout tags its elements and that Reapply
        /// restores the saved placement.
        /// </summary>
        [Fact]
        public void LiveLayoutTagsTheGameHudAndRestoresItsPlacement()
        {
            Play();
            // Seventy frames let the game HUD come up before its tags are read.
            Frames(70);
            var comms = (RectTransform)GameObject.Find("Canvas_CommsMonitor/CommsMonitor").transform;
            LayoutTag tag = comms.GetComponent<LayoutTag>();
            Assert.Equal(("live_hud", "comms_monitor", true), (tag.screenId, tag.elementId, tag.isGroup));
            // Child tags are named parent id plus "/" plus the child object's name.
            Assert.Equal("comms_monitor/Name", comms.Find("Name").GetComponent<LayoutTag>().elementId);
            Assert.Equal("girl_hotbar/Item_01",
                GameObject.Find("GirlHotbar/ActionBar/Item_01").GetComponent<LayoutTag>().elementId);
            Assert.Equal(new Vector3(0.25f, 0.25f, 0.25f), comms.localScale);

            comms.anchoredPosition = new Vector2(500f, 500f);
            comms.gameObject.SetActive(false);
            tag.hiddenByUser = true;
            LiveHudLayout.Reapply();
            // Reapply puts back the saved position and shows the element again, even though
            // hiddenByUser was set.
            Assert.Equal(new Vector2(232f, 88f), comms.anchoredPosition);
            Assert.True(comms.gameObject.activeSelf);

            // The registry finds a leaf by its parent's name, and reads the measured rects.
            Assert.NotSame(ExistingHudElements.FindTarget("GirlTray/ActionBar"), ExistingHudElements.FindTarget("GirlHotbar/ActionBar"));
            Assert.Null(ExistingHudElements.FindTarget("Nowhere/ActionBar"));
            // utility_block's measured rect is expected to have a centre x of 810.
            Assert.Equal(810f, ExistingHudElements.LoadRect("utility_block").cx);
            Assert.Null(ExistingHudElements.LoadRect("no_such_element"));
        }
    }
}
