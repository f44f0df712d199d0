/*
 * Runs the in-game girl ability hotbar. While the session is in gameplay mode, it builds a
 * screen-space canvas from a Resources prefab when none exists. It maps the map's tower platforms,
 * left to right, to four slots and binds each slot to the girl tower standing on it. Number keys
 * or slot clicks use an ability: instant ones fire at once, and the others move a translucent
 * indicator over a ground plane until a left click confirms. Firing starts a per-girl cooldown in
 * a static dictionary that only ticks while the game is not frozen, and the same loop refreshes
 * the lives, wave, SP and supplies labels.
 */
using System.Collections;
using System.Collections.Generic;
using IxriVia.Audio;
using IxriVia.Core;
using IxriVia.Towers;
using IxriVia.UI;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TDTK;
using UnityEngine.EventSystems;

namespace IxriVia.Abilities
{
    /// Gameplay hotbar built from the HUD_GirlHotbar prefab:
    /// - ActionBar/Item_00..03 show the 4 girl slots (platform[i] -> girl).
    /// - XPBar shows lives, the level label shows the wave, plus SP and supplies.
    public class GirlAbilityBar : MonoBehaviour
    {
        /// <summary>
        /// Ties together the slot array, the Alpha1+i hotkeys and the ActionBar children
        /// Item_00..Item_03, so all three must agree. The "Item_0" + i naming only holds for
        /// indices below 10.
        /// </summary>
        private const int SlotCount = 4;
        /// <summary>
        /// Slot binding and HUD stats are rebuilt every 0.5 s rather than every frame. OnNewTower
        /// zeroes the timer, so a newly built tower is picked up on the next Update.
        /// </summary>
        private const float RefreshInterval = 0.5f;
        /// <summary>
        /// Height of the plane the targeting ray is cast against. It also serves as the Y scale of
        /// the wall indicator cube.
        /// </summary>
        private const float GroundY = 0.1f;

        // HUD stat widgets
        private Slider livesSlider;
        /// <summary>
        /// These widgets are looked up by path in BuildUI and stay null if the prefab lacks that
        /// path. UpdateHudStats skips any that are null.
        /// </summary>
        private TMP_Text livesLabel;
        private TMP_Text waveLabel;
        private TMP_Text spValue;
        private TMP_Text suppliesValue;

        /// <summary>
        /// Entries are created lazily by RefreshSlots or BuildUI, so code reading them checks for
        /// null.
        /// </summary>
        private readonly Slot[] slots = new Slot[SlotCount];
        /// <summary>
        /// Null means no hotbar exists for the current scene. OnSceneLoaded destroys it, and Update
        /// rebuilds it on demand.
        /// </summary>
        private GameObject canvasRoot;
        private float refreshTimer;

        // ---- targeting state ----
        private static GirlAbilityBar targetingInstance;
        /// <summary>
        /// -1 means no slot is waiting for a target point.
        /// </summary>
        private int targetingSlot = -1;
        private GameObject indicator;
        private static Sprite whiteSprite;
        /// <summary>
        /// Frame on which a left click confirmed a target. IsTargeting compares it with
        /// Time.frameCount, so it keeps reporting true for the rest of that frame even though
        /// targetingSlot was already reset to -1.
        /// </summary>
        private int confirmFrame = -1;

        /// <summary>
        /// Reads the instance that last got past all of Update's gates. It is true while that
        /// instance has a slot in targeting mode, or during the frame a target was confirmed.
        /// </summary>
        public static bool IsTargeting =>
            targetingInstance != null && (targetingInstance.targetingSlot >= 0 || targetingInstance.confirmFrame == Time.frameCount);

        private static Sprite WhiteSprite
        {
            get
            {
                if (whiteSprite == null)
                    whiteSprite = Sprite.Create(Texture2D.whiteTexture,
                        new Rect(0, 0, Texture2D.whiteTexture.width, Texture2D.whiteTexture.height),
                        new Vector2(0.5f, 0.5f));
                return whiteSprite;
            }
        }

        // ---- cooldown state (shared across slots) ----
        private static readonly Dictionary<GirlId, float> cooldowns = new Dictionary<GirlId, float>();

        // ---- audio sync:
        // play voice + effect sfx, hold the fire a beat so ability and line land together.
        private const float VoiceSyncDelay = 0.55f;

        /// <summary>
        /// The clip key is built from the lowercased enum name, e.g. "voice_riley_ability". Fire
        /// checks AudioLibrary for this exact key to decide whether to delay the effect, so both
        /// strings must stay identical.
        /// </summary>
        private static void PlayAbilityVoice(GirlId girl)
        {
            AudioManager.DuckWorld(2.5f, 0.1f);
            Sfx.PlayVoice("voice_" + girl.ToString().ToLowerInvariant() + "_ability", 0.8f);
        }

        private static void PlayAbilityEffectSfx(GirlId girl)
        {
            // Each listed girl passes two clip names to PlayUIFirst. Any other girl falls to the
            // default branch, which passes only "ability_<name>".
            switch (girl)
            {
                case GirlId.Riley:
                    Sfx.PlayUIFirst("ability_riley", "turret_riley");
                    break;
                case GirlId.Val:
                    Sfx.PlayUIFirst("ability_val", "ability_val_boom");
                    break;
                case GirlId.Ember:
                    Sfx.PlayUIFirst("ability_ember", "ability_ember_loop");
                    break;
                case GirlId.Misha:
                    Sfx.PlayUIFirst("ability_misha", "turret_misha");
                    break;
                case GirlId.Jade:
                    Sfx.PlayUIFirst("ability_jade", "turret_jade");
                    break;
                case GirlId.Selene:
                    Sfx.PlayUIFirst("ability_selene", "ability_selene_gas_loop");
                    break;
                default:
                    Sfx.PlayUIFirst("ability_" + girl.ToString().ToLowerInvariant());
                    break;
            }
        }

        /// <summary>
        /// Waits VoiceSyncDelay (0.55 s) before firing. If the tower is gone by then, the cooldown
        /// that Fire already set is removed, so the girl is not charged for an ability that never
        /// went off.
        /// </summary>
        private IEnumerator FireDelayed(AbilityDef def, UnitTower tower, GirlId girl, Vector3 point)
        {
            yield return new WaitForSeconds(VoiceSyncDelay);
            if (tower == null || tower.IsDestroyed())
            {
                cooldowns.Remove(girl);
                yield break;
            }
            FireNow(def, tower, girl, point);
        }

        /// <summary>
        /// The fire delegate may be null; the effect sound plays either way. The delegate receives
        /// the tower, the target point and this bar.
        /// </summary>
        private void FireNow(AbilityDef def, UnitTower tower, GirlId girl, Vector3 point)
        {
            def.fire?.Invoke(tower, point, this);
            PlayAbilityEffectSfx(girl);
        }

        // ---- lifecycle ----
        private void OnEnable()
        {
            // Static TryGetSlotState reads slots through this reference, so it follows the most
            // recently enabled bar.
            live = this;
            // Each subscription is undone in OnDisable, so a disabled bar reacts to neither new
            // towers nor scene loads.
            TDTK.TDTK.onNewTowerE += OnNewTower;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDisable()
        {
            TDTK.TDTK.onNewTowerE -= OnNewTower;
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        private void OnNewTower(UnitTower t)
        {
            // Zeroing the timer makes the next Update call RefreshSlots and UpdateHudStats at
            // once.
            refreshTimer = 0f;

            if (t == null) return;
            GirlTowerTag tag = t.GetComponent<GirlTowerTag>();
            if (tag == null) return;

            AbilityDef def = GirlAbilities.Get(tag.Id);
            // A freshly built girl tower starts on a full cooldown. For example, a cooldown of 30
            // means the ability cannot be used for 30 s of unfrozen play.
            if (def != null) cooldowns[tag.Id] = def.cooldown;
        }

        private void OnSceneLoaded(Scene s, LoadSceneMode m)
        {
            // Drops any pending target and its indicator before the old scene's objects go away.
            CancelTargeting();

            // Clearing the canvas makes Update rebuild the hotbar against the new scene's camera
            // and platforms.
            if (canvasRoot != null) Destroy(canvasRoot);
            canvasRoot = null;

            // Cooldowns are static and keyed by girl, so without this they would carry over into
            // the next scene.
            cooldowns.Clear();
        }

        // ---- main loop ----
        private void Update()
        {
            // Outside gameplay, or while OldHudBarGate reports a screen open, the method returns
            // before ticking cooldowns. Cooldowns therefore pause too, and the hotbar is hidden.
            if (GameSession.Instance == null || GameSession.Instance.Mode != AppMode.Gameplay ||
                OldHudBarGate.ScreenOpen)
            {
                CancelTargeting();
                if (canvasRoot != null && canvasRoot.activeSelf) canvasRoot.SetActive(false);
                return;
            }

            // BuildUI returns without a canvas while there is no main camera, so this retries
            // every frame until one exists.
            if (canvasRoot == null) BuildUI();
            if (canvasRoot == null) return;
            if (!canvasRoot.activeSelf) canvasRoot.SetActive(true);

            // cooldown ticks freeze with the game (pause/story)
            bool frozen = Time.timeScale <= 0f || StoryGateFreeze.Active ||
                          (GameControl.instance != null && (GameControl.IsGamePaused() || GameControl.IsGameOver()));

            // Cooldowns only count down while nothing is frozen (time scale, story gate, pause or
            // game over).
            if (!frozen && cooldowns.Count > 0)
            {
                // The keys are copied first, because removing from a dictionary while enumerating
                // it throws.
                List<GirlId> keys = new List<GirlId>(cooldowns.Keys);
                foreach (GirlId k in keys)
                {
                    float next = cooldowns[k] - Time.deltaTime;
                    // For example, 0.3 s remaining with a deltaTime of 0.5 gives -0.2: the entry
                    // is removed and "ability_ready" plays once for that girl.
                    if (next <= 0f)
                    {
                        cooldowns.Remove(k);
                        Sfx.PlayUI("ability_ready");
                    }
                    else cooldowns[k] = next;
                }
            }

            // This timer runs even while frozen, so labels and bindings keep updating during a
            // pause.
            refreshTimer -= Time.deltaTime;
            if (refreshTimer <= 0f)
            {
                refreshTimer = RefreshInterval;
                RefreshSlots();
                UpdateHudStats();
            }

            // Runs every frame so the cooldown fill and countdown move smoothly.
            UpdateSlotVisuals(frozen);

            // While frozen, the visuals above still update, but hotkeys, slot clicks and
            // targeting are ignored and any pending target is dropped.
            if (frozen) { CancelTargeting(); return; }

            // 1-4 keys
            for (int i = 0; i < SlotCount; i++)
            {
                // KeyCode.Alpha1 + i maps the keys 1..4 to slots 0..3.
                if (Input.GetKeyDown(KeyCode.Alpha1 + i)) TryUse(i);
            }

            // F = auto-fire toggle
            if (Input.GetKeyDown(KeyCode.F))
            {
                PlayerTurretController p = PlayerTurretController.Instance;
                // Toggles auto-fire on the player turret when one exists, with a click sound.
                if (p != null) { p.SetAutoFire(!p.AutoFire); Sfx.PlayUI("ui_click"); }
            }

            // targeting for ground/wall abilities
            targetingInstance = this;
            // This runs after the hotkeys, so a slot that just entered targeting gets its
            // indicator placed in the same frame.
            if (targetingSlot >= 0) UpdateTargeting();
        }

        // ---- slot/tower binding ----

        private void RefreshSlots()
        {
            // Slot N -> BuildPlatform Tower* on the map, left→right by x.
            if (slots[0] == null || slots[0].platform == null)
            {
                // Only platforms parented under the playfield's TowerSlots.
                var platforms = new List<BuildPlatform>();
                // The scan only runs when slot 0 has no platform: before the first build, or after
                // a scene change. Unity compares destroyed objects equal to null. Inactive
                // platforms are included so they keep their slot position, and UpdateSlotVisuals
                // fades them.
                foreach (var p in Object.FindObjectsByType<BuildPlatform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    var sc = p.gameObject.scene;
                    if (!sc.IsValid()) continue;
                    if (p.transform.parent == null) continue;
                    if (p.transform.parent.name != "TowerSlots") continue;
                    if (!p.name.StartsWith("Tower")) continue;
                    platforms.Add(p);
                }
                // Sorting by world X puts the leftmost platform in slot 0. For example, platforms
                // at x = 5, -3 and 1 go to slots 0, 1 and 2 as -3, 1 and 5, and slot 3 gets no
                // platform.
                platforms.Sort((a, b) => a.transform.position.x.CompareTo(b.transform.position.x));
                for (int i = 0; i < SlotCount; i++)
                {
                    if (slots[i] == null) slots[i] = new Slot();
                    slots[i].platform = i < platforms.Count ? platforms[i] : null;
                }
            }

            // Tower and girl are cleared before rebinding, so a sold or destroyed tower disappears
            // from its slot on the next refresh.
            foreach (Slot s in slots)
            {
                if (s == null) continue;
                s.tower = null;
                s.girl = null;
            }

            // If the list is null, every slot stays empty until a later refresh.
            List<UnitTower> towers = TowerManager.GetActiveTowerList();
            if (towers == null) return;

            foreach (UnitTower t in towers)
            {
                if (t == null || t.IsDestroyed()) continue;
                if (t.buildPlatform == null) continue;

                GirlTowerTag tag = t.GetComponent<GirlTowerTag>();
                if (tag == null) continue;

                // A tower is matched to a slot by its build platform reference, and towers without
                // a GirlTowerTag are ignored.
                foreach (Slot s in slots)
                {
                    if (s?.platform != null && s.platform == t.buildPlatform)
                    {
                        s.tower = t;
                        s.girl = tag.Id;
                        break;
                    }
                }
            }
        }

        private void TryUse(int slotIdx)
        {
            // Shared by the number keys and the slot buttons.
            Slot s = slots[slotIdx];
            if (s == null || s.tower == null || s.girl == null) return;

            // toggle off if the same slot is targeting
            if (targetingSlot == slotIdx) { CancelTargeting(); return; }

            AbilityDef def = GirlAbilities.Get(s.girl.Value);
            if (def == null) return;
            // Cooldowns are keyed by girl, not by slot, so two slots holding the same girl share
            // one cooldown.
            if (cooldowns.ContainsKey(s.girl.Value)) return; // still cooling down

            // Instant abilities fire at the tower's own position with no targeting step.
            if (def.targeting == AbilityTargeting.Instant)
            {
                // Instant abilities use the tower's position as the target point.
                Fire(slotIdx, s.tower.transform.position);
                return;
            }

            // Any other slot's targeting is cancelled first, so only one indicator exists at a
            // time.
            CancelTargeting();
            targetingSlot = slotIdx;
            indicator = BuildIndicator(def);
        }

        private void UpdateTargeting()
        {
            Slot s = slots[targetingSlot];
            // If the tower vanished while targeting, the pending target is dropped.
            if (s == null || s.tower == null) { CancelTargeting(); return; }

            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1))
            {
                // Records the frame in which Escape was used, so the settings menu can check it
                // against Time.frameCount.
                if (Input.GetKeyDown(KeyCode.Escape)) SettingsMenuController.escapeUsedFrame = Time.frameCount; // ESC consumed for cancel
                CancelTargeting();
                return;
            }

            Camera cam = Camera.main;
            if (cam == null) return;

            Ray ray = cam.ScreenPointToRay(Input.mousePosition);
            // The plane faces up at height GroundY. A ray that misses it leaves the indicator
            // where it was and ignores any click that frame.
            Plane ground = new Plane(Vector3.up, new Vector3(0f, GroundY, 0f));
            if (!ground.Raycast(ray, out float d)) return;

            Vector3 point = ray.GetPoint(d);
            if (indicator != null) indicator.transform.position = point;

            if (Input.GetMouseButtonDown(0))
            {
                // Clicks over a UI element are left to the UI, and targeting continues.
                if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()) return;
                // The slot index is saved because CancelTargeting resets targetingSlot to -1
                // before Fire needs it.
                int idx = targetingSlot;
                confirmFrame = Time.frameCount;
                CancelTargeting();
                Fire(idx, point);
            }
        }

        private void Fire(int slotIdx, Vector3 point)
        {
            Slot s = slots[slotIdx];
            if (s?.tower == null || s.girl == null) return;

            AbilityDef def = GirlAbilities.Get(s.girl.Value);
            if (def == null) return;

            // The cooldown starts here, before any voice delay, so repeated presses during the
            // 0.55 s wait are refused by TryUse.
            cooldowns[s.girl.Value] = def.cooldown;
            // The voice plays whether or not a clip exists. The effect is delayed only when the
            // library holds a clip for that key, so sound and effect start together.
            GirlCommsMonitor.AbilityCast(s.girl.Value);

            // voice plays at fire; when a voice line exists the effect waits for it.
            bool hasVoice = AudioLibrary.GetRandom("voice_" + s.girl.Value.ToString().ToLowerInvariant() + "_ability") != null;
            PlayAbilityVoice(s.girl.Value);
            if (hasVoice) StartCoroutine(FireDelayed(def, s.tower, s.girl.Value, point));
            else FireNow(def, s.tower, s.girl.Value, point);
        }

        // editor/dev: instant ability reuse without waiting cooldown
        public static void DevResetCooldowns()
        {
            cooldowns.Clear();
        }

        /// <summary>
        /// Returns false with all outputs zeroed when there is no live bar, the index is outside
        /// 0..3, the slot has no living girl tower, or the girl has no ability.
        /// </summary>
        public static bool TryGetSlotState(int index, out Vector3 towerPos, out float remain,
                                           out float cooldown, out bool targeting)
        {
            towerPos = Vector3.zero; remain = 0f; cooldown = 0f; targeting = false;
            if (live == null || index < 0 || index >= SlotCount) return false;
            var s = live.slots[index];
            if (s == null || s.tower == null || s.girl == null || s.tower.IsDestroyed()) return false;
            var def = GirlAbilities.Get(s.girl.Value);
            if (def == null) return false;
            towerPos = s.tower.transform.position;
            cooldown = def.cooldown;
            // When the girl is not cooling down, TryGetValue leaves remain at 0.
            cooldowns.TryGetValue(s.girl.Value, out remain);
            targeting = live.targetingSlot == index;
            return true;
        }

        /// <summary>
        /// Can be called at any time. Without an indicator it only resets targetingSlot.
        /// </summary>
        private void CancelTargeting()
        {
            targetingSlot = -1;
            if (indicator != null)
            {
                // The indicator's material was made for it, so it goes with it.
                Destroy(indicator.GetComponent<MeshRenderer>().sharedMaterial);
                Destroy(indicator);
                indicator = null;
            }
        }

        /// <summary>
        /// GroundWall abilities get a box sized from the half extents, e.g. (2, 0.5) gives 4 by
        /// GroundY by 1. Other modes get a flat disc, e.g. radius 3 gives 6 by 0.03 by 6. Both use
        /// the ability colour at alpha 0.35.
        /// </summary>
        private GameObject BuildIndicator(AbilityDef def)
        {
            Color c = def.color;
            c.a = 0.35f;
            GameObject go;
            if (def.targeting == AbilityTargeting.GroundWall)
            {
                go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                go.transform.localScale = new Vector3(def.indicatorHalfExtents.x * 2f, GroundY, def.indicatorHalfExtents.y * 2f);
            }
            else
            {
                go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                go.transform.localScale = new Vector3(def.indicatorRadius * 2f, 0.03f, def.indicatorRadius * 2f);
            }
            // The primitive's collider is removed so the indicator takes no part in physics.
            Destroy(go.GetComponent<Collider>());

            Shader sh = Shader.Find("Sprites/Default");
            // Falls back to UI/Default if Sprites/Default cannot be found.
            if (sh == null) sh = Shader.Find("UI/Default");
            Material mat = new Material(sh) { color = c };
            go.GetComponent<MeshRenderer>().material = mat;
            go.name = "Abl_TargetIndicator";
            return go;
        }

        // ---- UI construction ----

        private void BuildUI()
        {
            // Without a main camera, canvasRoot stays null and Update retries next frame.
            if (Camera.main == null) return;

            var prefab = Resources.Load<GameObject>("UI/HUD_GirlHotbar");
            if (prefab == null)
            {
                Debug.LogWarning("[GirlAbilityBar] UI/HUD_GirlHotbar prefab missing — hotbar disabled.");
                // Disabling stops Update for good and, through OnDisable, removes the event
                // handlers.
                enabled = false;
                return;
            }

            canvasRoot = new GameObject("Canvas_GirlAbilities");
            canvasRoot.transform.SetParent(transform, false);

            Canvas c = canvasRoot.AddComponent<Canvas>();
            // Overlay canvas drawn at sorting order 45, scaled against 1920x1080 with equal weight
            // on width and height.
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 45;
            CanvasScaler scaler = canvasRoot.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            canvasRoot.AddComponent<GraphicRaycaster>();

            GameObject barGO = Object.Instantiate(prefab, canvasRoot.transform);
            barGO.name = "GirlHotbar";
            // anchored to the top-left corner
            var brt = (RectTransform)barGO.transform;
            Vector2 topLeft = new Vector2(0f, 1f);
            brt.anchorMax = topLeft;
            brt.anchorMin = topLeft;
            // Anchored to the screen's top-left with a bottom-left pivot, then shrunk and offset
            // into place.
            brt.pivot = new Vector2(0f, 0f);
            brt.localScale = Vector3.one * 0.52f;
            brt.anchoredPosition = new Vector2(228f, -161f);

            for (int i = 0; i < SlotCount; i++)
            {
                if (slots[i] == null) slots[i] = new Slot();
                // A missing item is logged, and its slot keeps no widgets, which UpdateSlotVisuals
                // then skips.
                BindSlotUI(slots[i], barGO.transform.Find("ActionBar/Item_0" + i), i);
            }

            // --- XPBar = lives; level label = wave; SP + supplies ---
            Transform xpBar = barGO.transform.Find("XPBar/HUD_XPBar");
            livesSlider = xpBar?.Find("Slider_Horizontal")?.GetComponent<Slider>();
            livesLabel = xpBar?.Find("Label_PlayerXP")?.GetComponent<TMP_Text>();
            waveLabel = barGO.transform.Find("HUD_PlayerLevel/Content/Label_PlayerLevel")?.GetComponent<TMP_Text>();
            spValue = barGO.transform.Find("ActionBar/Box_SP/Value")?.GetComponent<TMP_Text>();
            suppliesValue = barGO.transform.Find("ActionBar/Box_Supplies/Value")?.GetComponent<TMP_Text>();

            // Binds and fills everything at once, so the first visible frame is already correct.
            RefreshSlots();
            UpdateHudStats();
        }

        // one ActionBar item: bind frame, icon, letter, cooldown and hotkey widgets and the click handler.
        private void BindSlotUI(Slot s, Transform item, int index)
        {
            if (item == null) { Debug.LogWarning($"[GirlAbilityBar] hotbar Item_0{index} not found"); return; }
            s.root = item.gameObject;
            s.frame = item.Find("SPR_Frame")?.GetComponent<Image>();
            s.icon = item.Find("Item/HUD_ActionBar_Item/Item/Icon")?.GetComponent<Image>();
            s.letter = item.Find("Item/HUD_ActionBar_Item/Item/Letter")?.GetComponent<TMP_Text>();
            Transform cd = item.Find("Item/HUD_ActionBar_Item/Cooldown");
            s.cdRoot = cd != null ? cd.gameObject : null;
            s.cdOverlay = cd?.Find("SPR_Cooldown")?.GetComponent<Image>();
            s.cdText = cd?.Find("Label")?.GetComponent<TMP_Text>();
            s.hotkey = item.Find("Input/Input")?.GetComponent<TMP_Text>();
            // The hotkey label shows index + 1, matching the Alpha1 + i keys in Update.
            if (s.hotkey != null) s.hotkey.text = (index + 1).ToString();

            s.button = item.GetComponent<Button>();
            if (s.button == null) s.button = item.gameObject.AddComponent<Button>();
            // Earlier runtime listeners are removed first, so the click handler is not added
            // twice.
            s.button.onClick.RemoveAllListeners();
            // The closure captures a copy of the index, so each button calls TryUse with its own
            // slot.
            int captured = index;
            s.button.onClick.AddListener(() => TryUse(captured));
        }

        private void UpdateHudStats()
        {
            // Endless mode shows "∞". Otherwise the label shows the zero-based wave index plus
            // one, floored at 1: index -1 before the first wave shows 1, and index 4 shows 5.
            if (waveLabel != null)
                waveLabel.text = EndlessSurvivalController.Running
                    ? "∞"  // Endless Survival — no cap
                    : Mathf.Max(1, SpawnManager.GetCurrentWaveIndex() + 1).ToString();

            // life bar: 0..lifeCap with "life / cap" label
            if (livesSlider != null && GameControl.instance != null)
            {
                int val = GameControl.GetLife();
                // The cap is floored at 1 so the slider never has a zero range. For example, life
                // 7 with cap 20 shows "7 / 20".
                int cap = Mathf.Max(1, GameControl.GetLifeCap());
                livesSlider.minValue = 0f;
                livesSlider.maxValue = cap;
                livesSlider.value = val;
                if (livesLabel != null) livesLabel.text = val + " / " + cap;
            }

            // With no session or save loaded, the SP and supplies labels keep their last text.
            SaveData d = GameSession.Instance != null ? GameSession.Instance.Current : null;
            if (d != null)
            {
                if (spValue != null) spValue.text = BigNumberFormatter.Format(d.survivorPoints);
                if (suppliesValue != null) suppliesValue.text = BigNumberFormatter.Format(d.supplies);
            }
        }

        private void UpdateSlotVisuals(bool frozen)
        {
            for (int i = 0; i < SlotCount; i++)
            {
                Slot s = slots[i];
                if (s?.root == null || s.icon == null) continue;

                // A slot is faded when its platform is missing or inactive, when no girl tower
                // stands on it, or when the girl has no ability. A "+" marks an active but empty
                // platform.
                bool activePlatform = s.platform != null && s.platform.gameObject.activeInHierarchy;
                bool hasTower = s.tower != null && s.girl != null;
                AbilityDef def = hasTower ? GirlAbilities.Get(s.girl.Value) : null;

                if (!activePlatform || !hasTower || def == null)
                {
                    // no tower/ability (or no platform) → faded slot.
                    s.icon.sprite = null;
                    s.icon.color = activePlatform ? new Color(0.25f, 0.25f, 0.28f, 0.9f)
                                                  : new Color(0.15f, 0.15f, 0.17f, 0.85f);
                    if (s.letter != null)
                    {
                        s.letter.text = activePlatform ? "+" : "";
                        s.letter.color = new Color(1f, 1f, 1f, 0.25f);
                    }
                    if (s.cdRoot != null && s.cdRoot.activeSelf) s.cdRoot.SetActive(false);
                    if (s.button != null) s.button.interactable = false;
                    if (s.frame != null) s.frame.color = Color.white;
                    continue;
                }

                // girl face portrait; fallback first letter
                Sprite face = GirlCommsMonitor.Face(s.girl.Value);
                s.icon.sprite = face;
                s.icon.color = face != null ? Color.white : def.color;
                if (s.letter != null)
                {
                    s.letter.text = face != null ? "" : s.girl.Value.ToString().Substring(0, 1);
                    s.letter.color = Color.white;
                }
                // Buttons are disabled while frozen, matching the hotkeys being ignored then.
                s.button.interactable = !frozen;

                bool onCooldown = cooldowns.TryGetValue(s.girl.Value, out float remain);
                if (s.cdRoot != null && s.cdRoot.activeSelf != onCooldown) s.cdRoot.SetActive(onCooldown);
                if (onCooldown)
                {
                    // For example, 7.2 s left of a 12 s cooldown fills 0.6 of the overlay and
                    // shows "8".
                    if (s.cdOverlay != null) s.cdOverlay.fillAmount = Mathf.Clamp01(remain / def.cooldown);
                    if (s.cdText != null) s.cdText.text = Mathf.CeilToInt(remain).ToString();
                }

                // targeting = green frame tint
                if (s.frame != null) s.frame.color = (targetingSlot == i)
                    ? new Color(0.5f, 1f, 0.5f, 1f)
                    : Color.white;
            }
        }

        /// <summary>
        /// Holds the binding data that RefreshSlots rebuilds (platform, tower, girl) and the
        /// widgets that BindSlotUI finds once. A null girl means the slot has no girl tower.
        /// </summary>
        private class Slot
        {
            public BuildPlatform platform;
            public UnitTower tower;
            public GirlId? girl;
            public GameObject root;
            public GameObject cdRoot;
            public Image frame, icon, cdOverlay;
            public TMP_Text letter, cdText, hotkey;
            public Button button;
        }

        // The live instance, used by the static slot lookups.
        private static GirlAbilityBar live;
    }
}
