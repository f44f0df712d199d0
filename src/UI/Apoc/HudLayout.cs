using System;
using System.Collections.Generic;
using System.IO;
using IxriVia.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxriVia.UI.Apoc
{
    // ---------------------------------------------------------------------------
    // Persisted HUD-element placement. The layout lives in
    // Assets/_Game/Resources/UI/Layouts/<screenId>.json and is read through
    // Resources.Load, cached per screen.
    // ---------------------------------------------------------------------------
    public static class HudLayout
    {
        /// <summary>
        /// One saved placement, keyed by id. Fields left at their defaults mean "leave the built
        /// value alone", so a sparse entry only overrides what it names.
        /// </summary>
        [Serializable]
        public class Entry
        {
            public string id;
            public Vector2 pos;     // anchoredPosition
            public Vector2 size;    // sizeDelta
            public float rot;       // degrees, local Z
            public bool hidden;
            public float fontSize;            // 0 = keep the built label's size
            public bool userAdded;            // saved node is spawned rather than found
            public bool isText;
            public string text = "";          // user-added label content
            public string sprite = "";        // user-added image: sprite name
            public bool isGroup;              // design_* group node (nests children)
            /// <summary>
            /// A zero vector here is read as (1,1,1) by Apply and TryGetPlacement, so an entry
            /// without a usable scale never collapses the element.
            /// </summary>
            public Vector3 scale = Vector3.one;
            public string parent = "";        // element id of the parent node; "" = canvas root
            public int sibling = -1;          // z-order among siblings; -1 = untouched
            public string color = "";         // "#rrggbb"; "" = keep
            public string groupLayout = "";   // group node: which design_X layout fills it; "" = empty
            public string role = "";          // role name; "" = none
            public string font = "";           // UiFonts name;  "" = keep the built label's font
        }
        /// <summary>
        /// Only DiskPath and SavePath read this. Load always reads the Resources copy, whatever the
        /// mode.
        /// </summary>
        public static bool DraftMode;   // when set, DiskPath/SavePath use the draft folder

        [Serializable]
        private class LayoutFile { public List<Entry> entries = new List<Entry>(); }

        /// <summary>
        /// An empty dictionary is cached too, so a screen with no file is not looked up again until
        /// Invalidate drops it.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, Entry>> screens =
            new Dictionary<string, Dictionary<string, Entry>>();

        private static Dictionary<string, Entry> Load(string screenId)
        {
            if (screens.TryGetValue(screenId, out var cached)) return cached;

            var dict = new Dictionary<string, Entry>();
            // The path is relative to a Resources folder and has no extension:
            // "UI/Layouts/live_hud" maps to live_hud.json.
            var asset = Resources.Load<TextAsset>("UI/Layouts/" + screenId);
            if (asset != null && !string.IsNullOrEmpty(asset.text))
            {
                var file = JsonUtility.FromJson<LayoutFile>(asset.text);
                // When an id appears twice, the later entry in the file replaces the earlier one.
                if (file?.entries != null)
                    foreach (var e in file.entries) dict[e.id] = e;
            }
            screens[screenId] = dict;
            return dict;
        }

        /// <summary>
        /// A file that exists but holds no entries counts as absent.
        /// </summary>
        public static bool Exists(string screenId) => Load(screenId).Count > 0;
        public static IEnumerable<Entry> Entries(string screenId) => Load(screenId).Values;

        /// <summary>Every child of <paramref name="root"/> carrying a LayoutTag with this role.</summary>
        public static List<LayoutTag> FindByRole(Transform root, string role)
        {
            var result = new List<LayoutTag>();
            // Includes inactive objects, the root's own tag, and tags of every screen.
            foreach (var tag in root.GetComponentsInChildren<LayoutTag>(true))
                if (tag.role == role) result.Add(tag);
            return result;
        }

        /// <summary>Pure lookup for callers that position their own pieces
        /// rather than applying the whole entry.</summary>
        public static bool TryGetPlacement(string screenId, string elementId, out Vector2 pos, out Vector3 scale, out Vector2 size)
        {
            pos = Vector2.zero;
            scale = Vector3.one;
            size = Vector2.zero;
            // On a miss the outputs stay at zero position, unit scale and zero size.
            if (!Load(screenId).TryGetValue(elementId, out var e)) return false;
            pos = e.pos;
            scale = e.scale == Vector3.zero ? Vector3.one : e.scale;
            size = e.size;
            return true;
        }

        /// <summary>The saved sibling index for an element by id, -1 if absent or untouched.</summary>
        public static int SavedSibling(string screenId, string elementId)
        {
            if (!Load(screenId).TryGetValue(elementId, out var e)) return -1;
            return e.sibling;
        }

        // Where the live layout files live on disk.
        public static string LiveDir =>
            Application.dataPath + "/_Game/Resources/UI/Layouts/";
        public static string DraftDir =>
            Application.dataPath + "/_Game/UI/LayoutDrafts/";   // outside Resources: never in a build
        public static string LivePath(string screenId) => LiveDir + screenId + ".json";
        public static string DraftPath(string screenId) => DraftDir + screenId + ".json";
        public static bool HasDraft(string screenId) => System.IO.File.Exists(DraftPath(screenId));
        /// <summary>
        /// Counts every draft file, not the drafts of one screen; 0 when the folder does not exist.
        /// </summary>
        public static int DraftCount() => Directory.Exists(DraftDir)
            ? Directory.GetFiles(DraftDir, "*.json").Length : 0;

        /// <summary>The file to read from disk: the draft in draft mode when one
        /// exists, else the live file.</summary>
        public static string DiskPath(string screenId)
        {
            // Draft mode without a draft for this screen falls back to the live file, so reads
            // always have a source.
            if (DraftMode && HasDraft(screenId)) return DraftPath(screenId);
            return LivePath(screenId);
        }

        public static string SavePath(string screenId)
        {
            // In draft mode saves always target the draft, even before one exists, so the first
            // save creates it.
            if (DraftMode) return DraftPath(screenId);
            return LivePath(screenId);
        }

        /// <summary>Destroy every child under root. Zero children →
        /// no-op. Their tags are retired first so no lookup finds them.</summary>
        public static void DiscardChildren(Transform root)
        {
            // Walks backwards because detaching a child shifts the indices of the ones after it.
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                var child = root.GetChild(i);
                foreach (var tag in child.GetComponentsInChildren<LayoutTag>(true))
                {
                    tag.screenId = "__discarded";   // stop ApplyStructure tracking it
                    tag.elementId = "";
                }
                // Destroy only takes effect at the end of the frame. Detaching now makes
                // childCount and lookups under root skip the node at once, and deactivating stops
                // it drawing this frame.
                child.SetParent(null, false);
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }

        /// <summary>Re-fill a group node from whatever designs it lists now.</summary>
        public static void RefreshGroup(LayoutTag group)
        {
            if (group == null || !group.isGroup || string.IsNullOrEmpty(group.groupLayout)) return;
            DiscardChildren(group.transform);
            // Drops the cached entries so ApplyStructure loads the design asset again. Order:
            // discard, invalidate, rebuild.
            Invalidate(group.groupLayout);
            ApplyStructure(group.transform, group.groupLayout);
        }

        /// <summary>True when any ancestor is a design_* group node.</summary>
        private static bool InsidePlacedGroup(LayoutTag tag)
        {
            // Starts at the parent, so the tag's own isGroup flag does not count.
            for (var t = tag.transform.parent; t != null; t = t.parent)
            {
                var g = t.GetComponent<LayoutTag>();
                if (g != null && g.isGroup) return true;
            }
            return false;
        }

        /// <summary>design_* JSON asset names — what a group's layout dropdown lists.</summary>
        public static List<string> SavedDesignIds()
        {
            var ids = new List<string>();
            foreach (var a in Resources.LoadAll<TextAsset>("UI/Layouts"))
                if (a.name.StartsWith(DesignPrefix)) ids.Add(a.name);
            // Sorted so the dropdown order does not depend on load order.
            ids.Sort();
            return ids;
        }

        /// <summary>Apply the saved entry for a tagged element, if it has one.</summary>
        public static void Apply(LayoutTag tag)
        {
            if (tag == null || string.IsNullOrEmpty(tag.screenId)) return;
            // Elements with no saved entry keep their built geometry.
            if (!Load(tag.screenId).TryGetValue(tag.elementId, out var e)) return;

            var rt = tag.transform as RectTransform;
            if (rt == null) return;

            rt.anchoredPosition = e.pos;
            // A size shorter than 0.1 (sqrMagnitude 0.01) means "not saved", e.g. (0,0) keeps the
            // built size.
            if (e.size.sqrMagnitude > 0.01f)
                // A group without a design keeps its size when the saved size is
                // just the 200x200 placeholder.
                if (!(tag.isGroup && string.IsNullOrEmpty(tag.groupLayout) &&
                      e.size == new Vector2(200f, 200f)))
                    rt.sizeDelta = e.size;
            // Scale and rotation from the saved entry.
            rt.localScale = e.scale == Vector3.zero ? Vector3.one : e.scale;
            // Euler(0,0,rot) also zeroes any X/Y rotation the element had.
            rt.localRotation = Quaternion.Euler(0f, 0f, e.rot);
            // Apply only ever hides. Showing again goes through ResetToOriginal.
            if (e.hidden)
            {
                tag.hiddenByUser = true;
                tag.gameObject.SetActive(false);
            }

            ApplyText(tag, e);
            ApplyColor(tag, e);
        }

        private static void ApplyText(LayoutTag tag, Entry e)
        {
            // Returns before GetComponent when the entry carries no label override.
            if (e.fontSize <= 0 && string.IsNullOrEmpty(e.text) && string.IsNullOrEmpty(e.font)) return;
            var label = tag.GetComponent<TMP_Text>();
            if (label == null) return;
            if (e.fontSize > 0) label.fontSize = e.fontSize;
            if (!string.IsNullOrEmpty(e.text)) label.text = e.text;
            if (!string.IsNullOrEmpty(e.font))
            {
                var f = UiFonts.Get(e.font);
                if (f != null) label.font = f;
                // The name is recorded even when Get cannot resolve it, so the tag still carries
                // the chosen font name.
                tag.font = e.font;
            }
        }

        private static void ApplyColor(LayoutTag tag, Entry e)
        {
            // An empty or unparseable colour keeps the current one.
            if (string.IsNullOrEmpty(e.color) || !ColorUtility.TryParseHtmlString(e.color, out var c)) return;
            // Graphic covers both Image and TMP_Text, so one entry colours either.
            var g = tag.GetComponent<Graphic>();
            if (g != null) g.color = c;
        }

        /// <summary>Re-apply only the label overrides (size, content, font) to the
        /// tagged labels of this screen under root.</summary>
        public static void ReapplyTextOverrides(Transform root, string screenId)
        {
            var entries = Load(screenId);
            if (entries.Count == 0) return;
            foreach (var tag in root.GetComponentsInChildren<LayoutTag>(true))
            {
                // Tags of other screens under the same root are left alone. Geometry is never
                // touched here.
                if (tag.screenId != screenId) continue;
                if (entries.TryGetValue(tag.elementId, out var e)) ApplyText(tag, e);
            }
        }

        /// <summary>Name prefix of the saved design layouts a group can be filled from.</summary>
        public const string DesignPrefix = "design_";

        /// <summary>Instantiate the structural and text entries a screen otherwise
        /// cannot see — user-added boxes/texts and group nodes — under their
        /// parent, then re-apply the sibling order.</summary>
        public static void ApplyStructure(Transform canvasRoot, string screenId)
        {
            var entries = Load(screenId);
            if (entries.Count == 0) return;

            var byId = new Dictionary<string, LayoutTag>();
            // Existing tags, inactive ones included. If two share an element id, the last one
            // found wins.
            foreach (var t in canvasRoot.GetComponentsInChildren<LayoutTag>(true))
                if (t.screenId == screenId) byId[t.elementId] = t;

            // Parents first: spawn anything whose parent already exists, iterate
            // until stable so a chain resolves regardless of file order.
            var pending = new List<Entry>();
            // Only user-added and group entries are spawned; built elements are matched, not
            // created. Ids already present are skipped, so repeated calls do not duplicate nodes.
            foreach (var e in entries.Values)
                if ((e.userAdded || e.isGroup) && !byId.ContainsKey(e.id)) pending.Add(e);

            // At most 8 passes. A parent listed after its child is picked up on a later pass.
            // Chains deeper than that, or parent cycles, leave entries pending.
            for (int pass = 0; pending.Count > 0 && pass < 8; pass++)
            {
                // Backwards so RemoveAt does not disturb the unvisited indices.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    var e = pending[i];
                    Transform host = canvasRoot;
                    if (!string.IsNullOrEmpty(e.parent))
                    {
                        if (!byId.TryGetValue(e.parent, out var p)) continue;
                        host = p.transform;
                    }
                    var made = SpawnEntry(host, screenId, e);
                    byId[e.id] = made;
                    pending.RemoveAt(i);
                }
            }

            // Anything whose parent never showed up still exists — at the root.
            foreach (var e in pending)
            {
                // Leftovers (missing parent or cycle) are spawned at the canvas root rather than
                // dropped.
                var made = SpawnEntry(canvasRoot, screenId, e);
                byId[e.id] = made;
            }

            // Sibling order last, after everything is in its parent.
            var ordered = new List<Entry>();
            foreach (var e in entries.Values) if (e.sibling >= 0) ordered.Add(e);
            // Ascending order: moving a later entry to a higher index never shifts one already
            // placed lower.
            ordered.Sort((a, b) => a.sibling.CompareTo(b.sibling));
            // Built elements in byId are reordered too. The index is clamped: sibling 9 under a
            // parent with 4 children goes to index 3.
            foreach (var e in ordered)
                if (byId.TryGetValue(e.id, out var t))
                    t.transform.SetSiblingIndex(Mathf.Min(e.sibling, t.transform.parent.childCount - 1));
        }

        /// <summary>
        /// ApplyStructure does not call Apply on what it spawns, so only the fields set here take
        /// effect. Rotation, scale, colour and hidden wait for a later Apply.
        /// </summary>
        public static LayoutTag SpawnEntry(Transform parent, string screenId, Entry e)
        {
            GameObject go;
            if (e.isGroup)
            {
                // SpawnGroup already sets the 200x200 placeholder and fills the design.
                go = SpawnGroup(parent, e.id, e.groupLayout, e.pos);
                var rt = (RectTransform)go.transform;
                // A saved size replaces the placeholder; a size under 0.1 keeps it.
                if (e.size.sqrMagnitude > 0.01f) rt.sizeDelta = e.size;
                // pos is already set by SpawnGroup.
            }
            else if (e.isText)
                go = UiSprites.Label(parent, e.id,
                    string.IsNullOrEmpty(e.text) ? "TEXT" : e.text,
                    e.fontSize > 0 ? e.fontSize : 24f, UiSprites.TerminalGreen,
                    e.pos, e.size.sqrMagnitude > 0.01f ? e.size : new Vector2(220f, 40f)).gameObject;
            else
                go = UiSprites.Img(parent, e.id, e.sprite, e.pos,
                    e.size.sqrMagnitude > 0.01f ? e.size : new Vector2(64f, 64f)).gameObject;

            // Reuses a tag the builder may already have added.
            var tag = go.GetComponent<LayoutTag>();
            if (tag == null) tag = go.AddComponent<LayoutTag>();
            tag.screenId = screenId;
            tag.elementId = e.id;
            tag.userAdded = e.userAdded;
            tag.spriteName = e.sprite;
            tag.isText = e.isText;
            tag.isGroup = e.isGroup;
            tag.groupLayout = e.groupLayout;
            // Null becomes "" so role and font always compare against the "none" value.
            tag.role = e.role ?? "";
            tag.font = e.font ?? "";
            if (!string.IsNullOrEmpty(e.font))
            {
                var lbl = go.GetComponent<TMP_Text>();
                var f = UiFonts.Get(e.font);
                if (lbl != null && f != null) lbl.font = f;
            }
            return tag;
        }

        /// <summary>Build a named group panel at pos, filled from the given design
        /// layout when one is named.</summary>
        public static GameObject SpawnGroup(Transform parent, string groupElementId, string designLayout, Vector2 pos)
        {
            var go = UiSprites.Panel(parent, groupElementId);
            var rt = (RectTransform)go.transform;
            // Centre pivot and anchors, so pos is measured from the parent's centre.
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            // Apply recognises exactly this size as the placeholder of an empty group and leaves
            // it alone.
            rt.sizeDelta = new Vector2(200, 200);
            if (!string.IsNullOrEmpty(designLayout))
                ApplyStructure(go.transform, designLayout);  // fill a recognised design style
            return go;
        }

        /// <summary>
        /// A no-op when the screen was never loaded.
        /// </summary>
        public static void Invalidate(string screenId) => screens.Remove(screenId);

        /// <summary>Saving is editor-only: here it only warns and returns null.</summary>
        public static string Save(string screenId, bool explicitEmpty = false, bool merge = false)
        {
            UnityEngine.Debug.LogWarning("[HudLayout] Save is editor-only.");
            return null;
        }
    }

    /// <summary>Marker component for labels carrying a text override.</summary>
    public class TextOverrideMarker : MonoBehaviour { }

    /// <summary>Applies the saved live HUD layout to the game's own HUD during
    /// gameplay, re-tagging and spawning once a second.</summary>
    public class LiveHudLayout : MonoBehaviour
    {
        /// <summary>
        /// Also the layout asset name: UI/Layouts/live_hud.
        /// </summary>
        public const string ScreenId = "live_hud";
        /// <summary>
        /// Caps both TagChildren depth and the spawn passes in SpawnUserAdded.
        /// </summary>
        private const int MaxDepth = 6;   // runaway guard for the recursion
        /// <summary>
        /// Seconds until the next retag. It starts at 0, so the first gameplay frame runs at once.
        /// </summary>
        private float poll;

        /// <summary>HUD roots by element id and scene path.</summary>
        public static readonly (string id, string path)[] Roots = new (string, string)[]
        {
            ("lives_gauge",   "GirlHotbar/XPBar"),
            ("girl_hotbar",   "GirlHotbar/ActionBar"),
            ("girl_tray",     "Canvas_GirlTray/GirlTray"),
            ("comms_monitor", "Canvas_CommsMonitor/CommsMonitor"),
            ("wave_terminal", "LTS_FirstWaveHint/Box_WaveTerminal"),
            ("counter_plate", "Canvas_CounterPlate/CounterPlate"),
            ("utility_block", "Canvas_UtilityBlock/UtilityBlock"),
            ("button_column", "Canvas_ButtonColumn/ButtonColumn"),
            ("boss_bar",      "Canvas_BossBar/BossBar"),
        };

        /// <summary>Canvas holding the user-added elements of the live layout.</summary>
        public static Transform DecoRoot { get; private set; }

        /// <summary>
        /// Created once, lazily. The render mode is checked on every call because Canvas_HUD may
        /// change or appear later.
        /// </summary>
        private static void EnsureDecoRoot(MonoBehaviour host)
        {
            if (DecoRoot == null)
            {
                var go = new GameObject("Canvas_LiveHudDeco",
                                         typeof(Canvas), typeof(CanvasScaler));
                go.transform.SetParent(host.transform, false);
                var scaler = go.GetComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920, 1080);
                // 0.5 blends width and height matching evenly when the aspect ratio differs from
                // 1920x1080.
                scaler.matchWidthOrHeight = 0.5f;
                DecoRoot = go.transform;
            }
            var canvas = DecoRoot.GetComponent<Canvas>();
            // Ride along with Canvas_HUD's camera when it renders through one, one
            // sorting order below it; otherwise fall back to ScreenOverlay.
            var hud = GameObject.Find("Canvas_HUD");
            var hudCanvas = hud != null ? hud.GetComponent<Canvas>() : null;
            if (hudCanvas != null && hudCanvas.renderMode == RenderMode.ScreenSpaceCamera && hudCanvas.worldCamera != null)
            {
                // Only rewrites when mode or camera differ, so the once-a-second call leaves the
                // settings alone.
                if (canvas.renderMode != RenderMode.ScreenSpaceCamera || canvas.worldCamera != hudCanvas.worldCamera)
                {
                    canvas.renderMode = RenderMode.ScreenSpaceCamera;
                    canvas.worldCamera = hudCanvas.worldCamera;
                    canvas.planeDistance = hudCanvas.planeDistance;
                    canvas.sortingLayerID = hudCanvas.sortingLayerID;
                    // One below the HUD on the same sorting layer, so the deco draws behind it.
                    canvas.sortingOrder = hudCanvas.sortingOrder - 1;
                }
                // Reapplied on every call so newly spawned deco children also get the HUD's layer
                // and stay inside the camera's culling mask.
                SetLayer(DecoRoot, hud.layer);
                return;
            }
            if (canvas.renderMode != RenderMode.ScreenSpaceOverlay || canvas.worldCamera == null)
            {
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Used only in overlay mode.
                canvas.sortingOrder = 1;
            }
        }

        private static void SetLayer(Transform t, int layer)
        {
            if (t.gameObject.layer != layer) t.gameObject.layer = layer;
            foreach (Transform c in t) SetLayer(c, layer);
        }

        /// <summary>Show or hide the deco tree, calling SetActive only on a change.</summary>
        private static void ShowDeco(bool show)
        {
            if (DecoRoot != null && DecoRoot.gameObject.activeSelf != show) DecoRoot.gameObject.SetActive(show);
        }

        /// <summary>Spawn this layout's userAdded entries that are not already live,
        /// under their saved parent or the deco root. Returns how many were spawned.</summary>
        public static int SpawnUserAdded()
        {
            int spawned = 0;
            var existing = new Dictionary<string, LayoutTag>();
            // Two sweeps: tags of other screens go in first (the first found per id is kept), then
            // live_hud tags overwrite them. This screen wins a clash, and saved parent ids can
            // still name nodes of other screens.
            foreach (var t in UnityEngine.Object.FindObjectsByType<LayoutTag>(
                         FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (t.screenId != ScreenId && !existing.ContainsKey(t.elementId))
                    existing[t.elementId] = t;
            foreach (var t in UnityEngine.Object.FindObjectsByType<LayoutTag>(
                         FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (t.screenId == ScreenId) existing[t.elementId] = t;

            var pending = new List<HudLayout.Entry>();
            // Only user-added entries, not bare group nodes as in ApplyStructure.
            foreach (var e in HudLayout.Entries(ScreenId))
                if (e.userAdded && !existing.ContainsKey(e.id)) pending.Add(e);

            // Entries still pending after these passes are not spawned at the root; they are
            // retried on the next poll.
            for (int pass = 0; pending.Count > 0 && pass < MaxDepth; pass++)
            {
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    var e = pending[i];
                    Transform host = DecoRoot;
                    if (!string.IsNullOrEmpty(e.parent))
                    {
                        if (!existing.TryGetValue(e.parent, out var p)) continue;
                        host = p.transform;
                    }
                    // DecoRoot may not exist yet; the entry waits for a later poll.
                    if (host == null) continue;
                    var made = HudLayout.SpawnEntry(host, ScreenId, e);
                    // Applied at once so rotation, scale, colour and hidden take effect on spawn.
                    HudLayout.Apply(made);
                    existing[e.id] = made;
                    pending.RemoveAt(i);
                    spawned++;
                }
            }
            return spawned;
        }

        private void Update()
        {
            var gs = GameSession.Instance;
            bool gameplay = gs != null && gs.Mode == AppMode.Gameplay;

            // Runs every frame, before the poll gate, so hiding happens immediately.
            ShowDeco(gameplay &&
                     !OldHudBarGate.ScreenOpen &&
                     UiKit.Available);

            if (!gameplay) return;

            // Unscaled time keeps polling while timeScale is 0.
            poll -= Time.unscaledDeltaTime;
            if (poll > 0f) return;
            poll = 1f;

            // Order matters. The deco root must exist as a host, and TagAll runs first so parent
            // ids naming built HUD elements resolve.
            EnsureDecoRoot(this);
            TagAll();
            SpawnUserAdded();
        }

        /// <summary>Tag the known roots and their descendants. Returns how many
        /// elements were newly tagged.</summary>
        public static int TagAll()
        {
            int count = 0;
            // Removes tags whose objects have been destroyed.
            RootTags.RemoveAll(t => t == null);

            foreach (var (id, path) in Roots)
            {
                var rt = ExistingHudElements.FindTarget(path);
                if (rt == null) continue;

                var existing = rt.GetComponent<LayoutTag>();
                // An already tagged root is skipped along with its subtree, so children added
                // under it later are not tagged by this call.
                if (existing != null)
                {
                    if (!RootTags.Contains(existing)) RootTags.Add(existing);
                    continue;
                }
                count += TagRoot(rt, id);
            }

            // Design group roots are tracked as roots too.
            foreach (var id in new[] { "advance_button", "speed_x2" })
            {
                var go = HudDesignBinder.GroupOf(id);
                var tag = go != null ? go.GetComponent<LayoutTag>() : null;
                if (tag != null && !RootTags.Contains(tag)) RootTags.Add(tag);
            }
            return count;
        }

        private static int TagRoot(RectTransform root, string id)
        {
            int n = 0;
            // The root is marked as a group so it is handled as a group node.
            var tag = root.gameObject.AddComponent<LayoutTag>();
            tag.screenId = ScreenId;
            tag.elementId = id;
            tag.isGroup = true;
            tag.groupLayout = "";       // unknown — shown, not applied
            // Remember must run before Apply: it captures the built geometry that ResetToOriginal
            // and IsBuiltState rely on, before the saved placement overwrites it.
            Remember(tag);
            HudLayout.Apply(tag);
            n++;
            RootTags.Add(tag);
            // Depth 1 means direct children of the root.
            n += TagChildren(root, id, 1);
            return n;
        }

        private static int TagChildren(Transform parent, string prefix, int depth)
        {
            // Tags at most six levels below a root; a seventh-level node stays untagged.
            if (depth > MaxDepth) return 0;
            int n = 0;
            // Same-named siblings get a numeric suffix: `Image#1` for the second Image.
            var siblings = new Dictionary<string, int>();

            foreach (Transform child in parent)
            {
                if (child as RectTransform == null) continue;

                var existing = child.GetComponent<LayoutTag>();
                // An already tagged child is skipped along with its subtree.
                if (existing != null) continue;

                // Flash and KitCard nodes are never tagged.
                if (child.name == "Flash") continue;
                if (child.name == "KitCard") continue;

                // Children skipped above do not count toward the suffix, so ids depend on child
                // order and on which siblings were already tagged. The first "Image" is Image, the
                // second Image#1, the third Image#2.
                string name = child.name;
                if (siblings.TryGetValue(name, out int sibIdx))
                { siblings[name] = sibIdx + 1; name = name + "#" + (sibIdx + 1); }
                else siblings[name] = 0;

                // e.g. "girl_hotbar/Image#1". Renaming a scene node changes this id and orphans
                // its saved entry.
                string id = prefix + "/" + name;

                var tag = child.gameObject.AddComponent<LayoutTag>();
                tag.screenId = ScreenId;
                tag.elementId = id;
                // Remembered before Apply, for the same reason as in TagRoot.
                Remember(tag);
                HudLayout.Apply(tag);
                n++;
                n += TagChildren(child, id, depth + 1);
            }
            return n;
        }

        public static readonly System.Collections.Generic.Dictionary<string, Original> Originals
            = new System.Collections.Generic.Dictionary<string, Original>();

        public struct Original
        {
            public UnityEngine.Vector2 pos, size;
            public UnityEngine.Vector3 scale;
            public float rot;
        }

        public static readonly System.Collections.Generic.List<LayoutTag> RootTags
            = new System.Collections.Generic.List<LayoutTag>();

        /// <summary>
        /// Keyed by element id; tagging again overwrites the remembered geometry.
        /// </summary>
        private static void Remember(LayoutTag tag)
        {
            var rt = (UnityEngine.RectTransform)tag.transform;
            Originals[tag.elementId] = new Original
            {
                pos = rt.anchoredPosition,
                size = rt.sizeDelta,
                scale = rt.localScale,
                rot = rt.localEulerAngles.z,
            };
        }

        /// <summary>True when the live rect still carries the geometry remembered
        /// when it was tagged.</summary>
        public static bool IsBuiltState(LayoutTag tag)
        {
            // A user-hidden element never counts as built.
            if (tag == null || tag.hiddenByUser) return false;
            if (!Originals.TryGetValue(tag.elementId, out var o)) return false;
            var rt = tag.transform as UnityEngine.RectTransform;
            if (rt == null) return false;
            // Tolerances: 0.1 in position and size, 0.01 in scale, 0.01° in angle. DeltaAngle
            // handles wrap-around, so 359.995° matches 0°.
            return (rt.anchoredPosition - o.pos).sqrMagnitude < 0.01f
                && (rt.sizeDelta - o.size).sqrMagnitude < 0.01f
                && (rt.localScale - o.scale).sqrMagnitude < 0.0001f
                && UnityEngine.Mathf.Abs(UnityEngine.Mathf.DeltaAngle(rt.localEulerAngles.z, o.rot)) < 0.01f;
        }

        public static void ResetToOriginal(LayoutTag tag)
        {
            // Tags never remembered are left untouched.
            if (tag == null || !Originals.TryGetValue(tag.elementId, out var o)) return;
            var rt = (UnityEngine.RectTransform)tag.transform;
            rt.anchoredPosition = o.pos;
            rt.sizeDelta = o.size;
            rt.localScale = o.scale;
            rt.localRotation = UnityEngine.Quaternion.Euler(0f, 0f, o.rot);
            if (tag.hiddenByUser)
            {
                tag.hiddenByUser = false;
                tag.gameObject.SetActive(true);
            }
        }

        public static void Reapply()
        {
            // Both caches are dropped so the next Apply reads the assets again.
            HudLayout.Invalidate(ScreenId);
            HudLayout.Invalidate("hud");
            foreach (var tag in UnityEngine.Object.FindObjectsByType<LayoutTag>(
                         FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // Group nodes of the game's own "hud" layout are reset and reapplied too.
                if (tag.screenId == ScreenId || (tag.screenId == "hud" && tag.isGroup))
                {
                    // Resetting first means a field the entry no longer overrides falls back to
                    // the remembered geometry rather than keeping an earlier override.
                    ResetToOriginal(tag);
                    HudLayout.Apply(tag);
                }
            }
        }
    }
}
