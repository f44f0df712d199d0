/*
 * Shows a screen-space health bar for the boss unit during gameplay. Update polls on a short
 * timer: outside gameplay it hides the bar, otherwise it re-finds the boss when the cached one is
 * gone, builds the bar from a Resources prefab the first time it is needed, then writes HP into
 * the slider and labels. The fields filled by BuildUI are the state Update reads afterwards, and a
 * missing prefab disables the component.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using IxriVia.Core;

namespace IxriVia.UI
{
    public class BossHealthBar : MonoBehaviour
    {
        /// <summary>
        /// Seconds between polls, so the boss search and label writes run at most four times per
        /// second instead of every frame.
        /// </summary>
        private const float PollInterval = 0.25f;

        private GameObject canvasRoot, bar;
        private Slider slider;
        private TMP_Text hpLabel, nameLabel;
        private TDTK.Unit boss;
        /// <summary>
        /// Starts at zero, so the first gameplay frame polls at once.
        /// </summary>
        private float timer;

        private void Update()
        {
            if (GameSession.Instance == null || GameSession.Instance.Mode != AppMode.Gameplay)
            {
                if (bar != null && bar.activeSelf) bar.SetActive(false);
                return;
            }

            timer -= Time.deltaTime;
            if (timer > 0) return;
            timer = PollInterval;

            // A cached boss is kept until it is destroyed or deactivated, so a bigger boss
            // spawning later only takes over after that.
            if (boss == null || boss.IsDestroyed() || !boss.gameObject.activeInHierarchy)
                boss = FindBoss();

            if (boss == null)
            {
                if (bar != null && bar.activeSelf) bar.SetActive(false);
                return;
            }

            if (bar == null) BuildUI();
            // Catches BuildUI having failed on a missing prefab.
            if (bar == null) return;
            if (!bar.activeSelf) bar.SetActive(true);

            // Full HP is floored at 1 so the slider range never collapses; HP 1200 on a 1000 bar
            // shows 1000.
            float fullHp = Mathf.Max(1f, boss.GetFullHP());
            float hp = Mathf.Clamp(boss.GetHP(), 0f, fullHp);
            slider.minValue = 0f;
            slider.maxValue = fullHp;
            slider.value = hp;
            // Both values are truncated to long, so 999.7 HP displays as 999.
            if (hpLabel != null)
                hpLabel.text = BigNumberFormatter.Format((long)hp)
                             + " / " + BigNumberFormatter.Format((long)fullHp) + " HP";
            if (nameLabel != null)
                nameLabel.text = CleanName(boss.gameObject.name);
        }

        // --- Helpers -------------------------------------------------------------------
        // The boss is the living unit with a boss prefab id and the highest full HP.
        private static TDTK.Unit FindBoss()
        {
            var list = TDTK.SpawnManager.GetActiveUnitList();
            if (list == null) return null;
            TDTK.Unit best = null;
            for (int i = 0; i < list.Count; i++)
            {
                var u = list[i];
                if (u == null || u.IsDestroyed() || !IxriVia.Core.CreepIds.IsBoss(u.prefabID)) continue;
                // Strict greater-than keeps the earlier unit on ties, so list order decides
                // between equally strong bosses.
                if (best == null || u.GetFullHP() > best.GetFullHP()) best = u;
            }
            return best;
        }

        private static string CleanName(string n)
        {
            // For example "Creep_Stone_Giant(Clone)" becomes "Creep Stone Giant", and the prefix
            // check then leaves "Stone Giant".
            n = n.Replace("(Clone)", "").Replace('_', ' ').Trim();
            if (n.StartsWith("Creep ")) n = n.Substring(6);
            return n;
        }

        // --- UI ------------------------------------------------------------------------
        private void BuildUI()
        {
            var prefab = Resources.Load<GameObject>("UI/HUD_BossBar");
            if (prefab == null) { Debug.LogWarning("[BossHealthBar] UI/HUD_BossBar missing"); enabled = false; return; }

            canvasRoot = new GameObject("Canvas_BossBar");
            // Parented under this object without keeping world position, so the canvas goes away
            // with this component's GameObject.
            canvasRoot.transform.SetParent(transform, false);
            var cv = canvasRoot.AddComponent<Canvas>();
            cv.renderMode = RenderMode.ScreenSpaceOverlay;
            cv.sortingOrder = 46;
            var scaler = canvasRoot.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            bar = Instantiate(prefab, canvasRoot.transform);
            bar.name = "BossBar";
            var r = (RectTransform)bar.transform;
            // Anchored and pivoted at bottom centre, then shrunk to 40% and lifted 26 reference
            // units above the screen edge.
            r.anchorMax = r.anchorMin = new Vector2(0.5f, 0.0f);
            r.pivot = new Vector2(0.5f, 0.0f);
            r.localScale = Vector3.one * 0.4f;
            r.anchoredPosition = new Vector2(0f, 26f);

            // These child paths must match the prefab; a missing label path leaves its field null,
            // which Update skips.
            slider = bar.transform.Find("SliderBox/Slider")?.GetComponent<Slider>();
            hpLabel = bar.transform.Find("SliderBox/Label_HP")?.GetComponent<TMP_Text>();
            nameLabel = bar.transform.Find("Label_BossName")?.GetComponent<TMP_Text>();
            if (slider != null) slider.interactable = false; // pure display
        }
    }
}
