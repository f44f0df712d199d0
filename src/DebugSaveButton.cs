using UnityEngine;
using IxriVia.Core;

// In-game dev overlay. Shown in editor AND debug/dev builds, but compiled out
// of release builds entirely (NOT "enabled" — the class isn't in the build).
// Re-enable per-build with IXRIVIA_SHOW_DEBUG. Top-right Show/Hide button +
// collapsible panel. Toggle key: F8 (F9 is the tower-stats overlay).
#if !UNITY_EDITOR && !DEVELOPMENT_BUILD && !IXRIVIA_SHOW_DEBUG
public static class _DebugSaveButtonCompiledOut { }
#else
public class _DebugSaveButton : MonoBehaviour
{
    [SerializeField] private bool show = true;
    [Tooltip("Optional keyboard toggle (F8 by default; F9 is the tower-stats overlay). None to disable.")]
    [SerializeField] private KeyCode toggleKey = KeyCode.F8;
    [Tooltip("While on, tops the TDTK resource list and the perk currency up to 999,999,999 every frame.")]
    [SerializeField] private bool infiniteResources;

    private void Awake()
    {
        // Defensive: self-destruct outside the editor and debug builds, also
        // in case this is instantiated at runtime; a build with IXRIVIA_SHOW_DEBUG keeps it.
#if !IXRIVIA_SHOW_DEBUG
        if (!Application.isEditor && !Debug.isDebugBuild)
        {
            Destroy(this);
        }
#endif
    }

    private void Update()
    {
        if (toggleKey != KeyCode.None && Input.GetKeyDown(toggleKey))
        {
            show = !show;
        }

        if (infiniteResources)
        {
            TopUpResources();
        }
    }

    private void OnGUI()
    {
        // Show/Hide toggle pinned to the top-right (always visible).
        if (GUI.Button(new Rect(Screen.width - 96, 6, 90, 24), show ? "Hide Dev" : "Show Dev"))
        {
            show = !show;
        }

        if (!show)
        {
            return;
        }

        GUILayout.BeginArea(new Rect(10, 10, 240, 180));
        GUILayout.Label($"Mode: {GameSession.Instance?.Mode}");
        GUILayout.Label($"Has Save: {GameSession.Instance?.HasSave()}");
        if (GUILayout.Button("Force Save"))
        {
            GameSession.Instance?.SaveToDisk();
        }
        if (GUILayout.Button("Force Reload"))
        {
            GameSession.Instance?.LoadFromDisk();
        }
        if (GUILayout.Button("Delete Save"))
        {
            GameSession.Instance?.DeleteSave();
        }
        GUILayout.EndArea();

        SaveData d = GameSession.Instance?.Current;
        if (d != null)
        {
            GUILayout.BeginArea(new Rect(10, 200, 240, 130));
            GUILayout.Label($"Wave: {d.lastWaveCompleted}");
            GUILayout.Label($"SP: {d.survivorPoints}");
            GUILayout.Label($"Supplies: {d.supplies}");
            GUILayout.Label($"Schema: v{d.schemaVersion}");
            GUILayout.Label($"Build: {d.buildVersionLastPlayed}");
            GUILayout.EndArea();
        }

        GUILayout.BeginArea(new Rect(10, 340, 240, 110));
        GUILayout.Label("--- Mode Switch ---");
        if (GameSession.Instance != null)
        {
            if (GUILayout.Button("→ MainMenu"))
            {
                GameSession.Instance.SetMode(AppMode.MainMenu);
            }
            if (GUILayout.Button("→ Gameplay"))
            {
                GameSession.Instance.SetMode(AppMode.Gameplay);
            }
        }
        GUILayout.EndArea();

        GUILayout.BeginArea(new Rect(260, 10, 240, Screen.height - 20));
        GUILayout.Label("--- Story Gate ---");
        if (StoryUnlockController.Instance != null)
        {
            if (GUILayout.Button("Raise Test Story Gate"))
            {
                StoryUnlockController.Instance.RaiseTestGate(
                    "Scene_1_1", "Prologue");
            }
            if (GUILayout.Button("Clear Story Gate"))
            {
                StoryUnlockController.Instance.ClearGate();
            }
        }
        else
        {
            GUILayout.Label("(StoryUnlockController missing)");
        }
        GUILayout.Space(10);

        GUILayout.Label("--- Waves ---");
        if (WaveController.Instance != null)
        {
            GUILayout.Label(
                $"Wave: {WaveController.Instance.CurrentWave}  " +
                $"Kills: {WaveController.Instance.KillsThisWave}/" +
                $"{WaveController.Instance.KillsRequiredForSurge}  " +
                $"CanAdvance: {WaveController.Instance.CanAdvance}");
            if (GUILayout.Button("Advance Wave (summon next)"))
            {
                WaveController.Instance.TryAdvanceWave();
            }
        }
        GUILayout.Space(10);

        GUILayout.Label("--- End of Content ---");
        if (EndOfContentController.Instance != null)
        {
            if (GUILayout.Button("Raise Test EOC"))
            {
                EndOfContentController.Instance.RaiseTestEOC();
            }
            if (GUILayout.Button("Clear EOC"))
            {
                EndOfContentController.Instance.ClearTestEOC();
            }
        }
        else
        {
            GUILayout.Label("(EndOfContentController missing)");
        }
        GUILayout.Space(10);

        GUILayout.Label("--- Cheats ---");
        infiniteResources = GUILayout.Toggle(infiniteResources, " Infinite Resources");
        if (GUILayout.Button("Kill All Enemies"))
        {
            KillAllEnemies();
        }
        if (GUILayout.Button("Unlock All Turrets + Slots"))
        {
            UnlockAllTurretsAndSlots();
        }
        if (GUILayout.Button("Reset Ability Cooldowns"))
        {
            IxriVia.Abilities.GirlAbilityBar.DevResetCooldowns();
        }
        if (GUILayout.Button("Max Trust + Unlock All Scenes"))
        {
            MaxTrustUnlockAll();
        }
        GUILayout.Space(10);

        GUILayout.Label("--- Stress Test ---");
        if (GUILayout.Button("Max MC Perk Tree (free)"))
        {
            BuyAllPerks();
        }
        if (GUILayout.Button("Max Upgrades (chars L30, general L10)"))
        {
            MaxUpgrades();
        }
        GUILayout.BeginHorizontal();
        foreach (int lvl in new[] { 50, 75, 100 })
        {
            if (GUILayout.Button("Chars L" + lvl)) SetCharLevels(lvl);
        }
        if (GUILayout.Button("+10")) SetCharLevels(-10); // sentinel: relative
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("+100K money")) AddMoney(100000);
        if (GUILayout.Button("+10M money")) AddMoney(10000000);
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        foreach (int total in new[] { 300, 600, 1200 })
        {
            if (GUILayout.Button("Wave " + total)) SpawnStressWave(total);
        }
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Horde x5")) SpawnHordeWave(5);
        if (GUILayout.Button("Horde x10")) SpawnHordeWave(10);
        GUILayout.EndHorizontal();
        GUILayout.Space(10);

        GUILayout.Label($"--- Checkpoint Jump (cap {WAVE_JUMP_CAP}) ---");
        System.Collections.Generic.List<int> jumpWaves = JumpWaves();
        for (int i = 0; i < jumpWaves.Count; i += 4)
        {
            GUILayout.BeginHorizontal();
            for (int j = i; j < i + 4 && j < jumpWaves.Count; j++)
            {
                if (GUILayout.Button("W" + jumpWaves[j]))
                {
                    JumpToWave(jumpWaves[j]);
                }
            }
            GUILayout.EndHorizontal();
        }
        GUILayout.EndArea();

        GUILayout.BeginArea(new Rect(510, 10, 250, Screen.height - 20));
        GUILayout.Label("--- Play VN Scene ---");
        sceneScroll = GUILayout.BeginScrollView(sceneScroll);
        foreach (var scene in SceneList())
        {
            if (GUILayout.Button(scene.Item2))
            {
                PlayScene(scene.Item1);
            }
        }
        GUILayout.EndScrollView();
        GUILayout.EndArea();
    }

    // One (scene id, label) entry per story scene in the wave-unlock list,
    // labelled with its unlock wave and localized name. Cached once filled.
    private static System.Collections.Generic.List<System.ValueTuple<
        string, string>> SceneList()
    {
        StoryUnlockController sc = StoryUnlockController.Instance;
        if (sc == null)
        {
            return new System.Collections.Generic.List<System.ValueTuple<
                string, string>>();
        }
        if (sceneCache != null && sceneCache.Count > 0)
        {
            return sceneCache;
        }

        var list = new System.Collections.Generic.List<System.ValueTuple<
            string, string>>();
        foreach (StoryUnlockController.WaveUnlock wu in sc.WaveUnlocks)
        {
            if (wu == null || string.IsNullOrEmpty(wu.storySceneId))
            {
                continue;
            }
            string name = IxriVia.UI.Localization.LocalizationTable
                .Get("story.name." + wu.storySceneId);
            if (string.IsNullOrEmpty(name) || name.StartsWith(
                "story.name."))
            {
                name = wu.storySceneId; // fallback
            }
            list.Add((wu.storySceneId, $"W{wu.wave}  {name}"));
        }

        sceneCache = list;
        return list;
    }

    // Wave 5, every multiple of 10 and the wave before each story unlock,
    // capped at WAVE_JUMP_CAP. Cached once the story controller exists.
    private static System.Collections.Generic.List<int> JumpWaves()
    {
        StoryUnlockController sc = StoryUnlockController.Instance;
        const int cap = WAVE_JUMP_CAP;
        if (jumpCache != null && cachedCap == cap && sc != null)
        {
            return jumpCache;
        }
        var set = new System.Collections.Generic.SortedSet<int> { 5 };
        for (int w = 10; w <= cap; w += 10)
        {
            set.Add(w);
        }
        if (sc != null)
        {
            foreach (StoryUnlockController.WaveUnlock wu in sc.WaveUnlocks)
            {
                if (wu != null && !string.IsNullOrEmpty(wu.storySceneId)
                    && wu.wave > 1 && wu.wave - 1 <= cap)
                {
                    set.Add(wu.wave - 1);
                }
            }
        }

        var result = new System.Collections.Generic
            .List<int>(set);
        if (sc != null)
        {
            jumpCache = result;
            cachedCap = cap;
        }
        return result;
    }
    // Every perk the MC can still buy, added straight through her PerkManager
    // (the same _PurchasePerk call the tree buttons use) — no currency spent.
    private static void BuyAllPerks()
    {
        TDTK.PerkManager pm = Object.FindFirstObjectByType<TDTK.PerkManager>();
        System.Collections.Generic.List<TDTK.Perk> list =
            TDTK.PerkManager.GetPerkList();
        if (pm == null || list == null)
        {
            Debug.LogWarning("[_DebugSaveButton] PerkManager unavailable.");
            return;
        }
        int bought = 0;
        for (int i = 0; i < list.Count; i++)
        {
            TDTK.Perk perk = list[i];
            if (perk == null || perk.hideInInspector || perk.prefabID >= 9000)
            {
                continue;
            }
            if (perk.repeatable)
            {
                for (int n = perk.purchasedCount; n < 10; n++)
                {
                    pm._PurchasePerk(i, false); // index overload, no currency
                    bought++;
                }
            }
            else if (!perk.IsPurchased())
            {
                pm._PurchasePerk(i, false);
                bought++;
            }
        }
        Debug.Log($"[_DebugSaveButton] Bought {bought} MC perk stack(s).");
    }

    // Drives BOTH axes to their caps (chars L30, general L10).
    private static void MaxUpgrades()
    {
        SaveData save = GameSession.Instance?.Current;
        if (save == null)
        {
            Debug.LogWarning("[_DebugSaveButton] No session/save to modify.");
            return;
        }
        IxriVia.Core.UpgradeSystem.DevSetAllLevels(save, 30, 10);
        Debug.Log("[_DebugSaveButton] Max upgrades: characters L30, general L10 (saved on the next auto-save).");
    }
    // Sets every char target to `level`; a negative value is a relative +N
    // off MC's current level (so +10 repeats from progress).
    private static void SetCharLevels(int level)
    {
        SaveData save = GameSession.Instance?.Current;
        if (save == null)
        {
            Debug.LogWarning("[_DebugSaveButton] No session/save to modify.");
            return;
        }
        if (level < 0)
        {
            level = IxriVia.Core.UpgradeSystem.GetCharLevel(save,
                "MC") - level; // negative => +abs
        }
        int genMax = 0;
        foreach (IxriVia.Core.UpgradeSystem.GeneralCol g in System.Enum
            .GetValues(typeof(IxriVia.Core.UpgradeSystem.GeneralCol)))
        {
            genMax = Mathf.Max(genMax, IxriVia.Core.UpgradeSystem
                .GetGeneralLevel(save, g));
        }
        IxriVia.Core.UpgradeSystem.DevSetAllLevels(save, level,
            Mathf.Max(genMax, 10));
        Debug.Log($"[_DebugSaveButton] Characters set to L{level} (saved on the next auto-save).");
    }
    // Adds to BOTH currencies: every respawn-floor resource (RscManager) and
    // the perk currency.
    private static void AddMoney(int amount)
    {
        if (Object.FindAnyObjectByType<TDTK.RscManager>() != null)
        {
            System.Collections.Generic.List<int> res =
                TDTK.RscManager.GetResourceList();
            for (int i = 0; i < res.Count; i++)
            {
                res[i] = (int)System.Math.Min(res[i] + (long)amount,
                    1000000000L);
            }
            TDTK.TDTK.OnRscChanged(res);
        }
        TDTK.PerkManager pm =
            Object.FindAnyObjectByType<TDTK.PerkManager>();
        if (pm != null)
        {
            pm.rsc = (int)System.Math.Min(pm.rsc + (long)amount,
                1000000000L);
            TDTK.TDTK.OnPerkRscChanged(pm.rsc);
        }
        Debug.Log($"[_DebugSaveButton] +{amount} to every resource.");
    }
    // Dev stress wave: clone the current generator default, scale every
    // subwave to ~totalZombies, tighten spacing and delay, put it in the
    // next wave's slot, then spawn it.
    private static void SpawnStressWave(int totalZombies)
    {
        TDTK.SpawnManager sm =
            Object.FindFirstObjectByType<TDTK.SpawnManager>();
        if (sm == null || sm.generator == null)
        {
            Debug.LogWarning("[_DebugSaveButton] SpawnManager/generator missing.");
            return;
        }
        int nextWaveIdx = TDTK.SpawnManager.GetCurrentWaveIndex() + 1;

        TDTK.Wave w = sm.generator.Generate(50);
        w.waveIdx = nextWaveIdx;
        int baseTotal = 0;
        foreach (TDTK.SubWave sub in w.subWaveList)
        {
            baseTotal += sub.spawnCount;
        }
        float scale = Mathf.Max(1f, (float)totalZombies
            / Mathf.Max(1, baseTotal));
        foreach (TDTK.SubWave sub in w.subWaveList)
        {
            sub.spawnCount = Mathf.CeilToInt(sub.spawnCount * scale);
            sub.spacing = 0.15f;
            sub.delay = Mathf.Min(sub.delay, 1.5f);
        }
        int dIdx = sm.waveList.FindIndex(x => x != null
            && x.waveIdx == nextWaveIdx);
        if (dIdx < 0 && nextWaveIdx < sm.waveList.Count)
        {
            dIdx = nextWaveIdx;
        }
        if (dIdx >= 0 && dIdx < sm.waveList.Count)
        {
            sm.waveList[dIdx] = w;
        }
        else
        {
            sm.waveList.Add(w);
        }
        TDTK.SpawnManager.SpawnNext();
        int spawned = 0;
        foreach (TDTK.SubWave sub in w.subWaveList)
        {
            spawned += sub.spawnCount;
        }
        Debug.Log($"[_DebugSaveButton] STRESS WAVE: ~{spawned} creeps " +
            $"spawning as wave {nextWaveIdx + 1}.");
    }

    // Packed-horde stress wave: 8 squads of the Creep_HordeN prefab from
    // Resources/Creeps as the single subwave of the next wave.
    private static void SpawnHordeWave(int members)
    {
        TDTK.SpawnManager sm =
            Object.FindFirstObjectByType<TDTK.SpawnManager>();
        if (sm == null || sm.generator == null)
        {
            Debug.LogWarning("[_DebugSaveButton] SpawnManager/generator missing.");
            return;
        }
        GameObject hordeGo = Resources.Load
            <GameObject>("Creeps/Creep_Horde" + members);
        TDTK.UnitCreep horde = hordeGo != null
            ? hordeGo.GetComponent<TDTK.UnitCreep>() : null;
        if (horde == null)
        {
            Debug.LogWarning($"[_DebugSaveButton] Creep_Horde{members} not " +
                "found in Resources/Creeps.");
            return;
        }
        int nextWaveIdx = TDTK.SpawnManager.GetCurrentWaveIndex() + 1;
        TDTK.Wave w = sm.generator.Generate(50);
        w.waveIdx = nextWaveIdx;
        TDTK.SubWave sub = w.subWaveList[0];
        sub.prefab = horde;
        sub.spawnCount = 8;
        sub.spacing = 1.2f;
        sub.delay = 0.5f;
        sub.HP = -1f;
        sub.speed = -1f;
        w.subWaveList = new System.Collections.Generic.List<
            TDTK.SubWave> { sub };
        int dIdx = sm.waveList.FindIndex(x => x != null
            && x.waveIdx == nextWaveIdx);
        if (dIdx < 0 && nextWaveIdx < sm.waveList.Count)
        {
            dIdx = nextWaveIdx;
        }
        if (dIdx >= 0 && dIdx < sm.waveList.Count)
        {
            sm.waveList[dIdx] = w;
        }
        else
        {
            sm.waveList.Add(w);
        }
        TDTK.SpawnManager.SpawnNext();
        Debug.Log($"[_DebugSaveButton] HORDE WAVE: 8 squads x {members} " +
            $"members (= {8 * members} visible zombies, 8 entities).");
    }

    // Dev convenience: push every girl to 60+ credits, mark all Intimate1..5
    // scenes unlocked, and save.
    private static void MaxTrustUnlockAll()
    {
        GameSession gs = GameSession.Instance;
        if (gs == null || gs.Current == null)
        {
            Debug.LogWarning("[_DebugSaveButton] No session/save to modify.");
            return;
        }
        SaveData save = gs.Current;

        foreach (IxriVia.Towers.GirlId girl
            in System.Enum.GetValues(typeof(IxriVia.Towers.GirlId)))
        {
            string id = girl.ToString();
            for (int credit = 0; credit < 60; credit++)
            {
                save.CreditWave(id, 2000000 + credit); // distinct wave keys
            }
            for (int i = 1; i <= 5; i++)
            {
                save.UnlockIntimate($"CG_{id}_{i}");
            }
        }

        gs.SaveToDisk();
        Debug.Log("[_DebugSaveButton] Max trust: all girls at 60+ credits, all intimate scenes unlocked (saved).");
    }

    // Dev checkpoint jump: sets the last completed wave and unlocks every
    // story scene at/below the target, saves, then reloads the active scene
    // in gameplay mode.
    private static void JumpToWave(int wave)
    {
        GameSession gs = GameSession.Instance;
        if (gs == null || gs.Current == null)
        {
            Debug.LogWarning("[_DebugSaveButton] No session/save to jump.");
            return;
        }
        SaveData save = gs.Current;
        wave = System.Math.Min(wave, WAVE_JUMP_CAP);

        save.lastWaveCompleted = wave;
        // Checkpoint = the multiple of 10 at or below the target.
        save.checkpointWave = (wave / 10) * 10;
        // At least 2000 SP per wave.
        save.survivorPoints = System.Math.Max(save.survivorPoints,
            2000L * wave);
        StoryUnlockController sc = StoryUnlockController.Instance;
        if (sc != null)
        {
            foreach (StoryUnlockController.WaveUnlock wu in sc.WaveUnlocks)
            {
                if (wu != null && wu.wave <= wave
                    && !string.IsNullOrEmpty(wu.storySceneId))
                {
                    save.UnlockScene(wu.storySceneId);
                }
            }
        }
        gs.SaveToDisk();

        Debug.Log($"[_DebugSaveButton] Checkpoint jump → wave {wave} (SP " +
            $"{save.survivorPoints}, checkpoint {save.checkpointWave}). " +
            "Reloading.");
        gs.SetMode(AppMode.Gameplay);
        UnityEngine.SceneManagement.Scene s = UnityEngine.SceneManagement
            .SceneManager.GetActiveScene();
        UnityEngine.SceneManagement.SceneManager.LoadScene(s.buildIndex);
    }

    // Tops up BOTH currency pools: TDTK's respawn-floor resource list and the
    // perk currency, well below the float-overflow ceiling.
    private static void TopUpResources()
    {
        if (Object.FindAnyObjectByType<TDTK.RscManager>() != null)
        {
            System.Collections.Generic.List<int> res =
                TDTK.RscManager.GetResourceList();
            bool changed = false;
            for (int i = 0; i < res.Count; i++)
            {
                if (res[i] < 900000000)
                {
                    res[i] = 999999999;
                    changed = true;
                }
            }
            if (changed)
            {
                TDTK.TDTK.OnRscChanged(res);
            }
        }
        TDTK.PerkManager pm =
            Object.FindAnyObjectByType<TDTK.PerkManager>();
        if (pm != null && pm.rsc < 900000000)
        {
            pm.rsc = 999999999;
            TDTK.TDTK.OnPerkRscChanged(pm.rsc);
        }
    }

    // Destroys every live creep through UnitCreep.Destroyed, repeating for up
    // to 10 passes while any remain.
    private static void KillAllEnemies()
    {
        int killed = 0;
        for (int pass = 0; pass < 10; pass++)
        {
            TDTK.UnitCreep[] all =
                Object.FindObjectsByType<TDTK.UnitCreep>(
                    FindObjectsSortMode.None);
            bool any = false;
            foreach (TDTK.UnitCreep c in all)
            {
                if (c == null || c.IsDestroyed())
                {
                    continue;
                }
                c.Destroyed(true, true);
                killed++;
                any = true;
            }
            if (!any)
            {
                break;
            }
        }
        Debug.Log($"[_DebugSaveButton] Kill All Enemies — destroyed {killed} creep(s).");
    }

    // Dev convenience: unlock every girl tower, reactivate every inactive
    // BuildPlatform, add missing girl towers to TowerManager's buildable list
    // and lift the perk-tree gates for the session.
    private static void UnlockAllTurretsAndSlots()
    {
        // 1) Every girl tower via the run unlocker.
        IxriVia.Towers.GirlTowerUnlocker unlocker =
            Object.FindAnyObjectByType<IxriVia.Towers.GirlTowerUnlocker>(
                FindObjectsInactive.Include);
        if (unlocker != null)
        {
            foreach (IxriVia.Towers.GirlId id
                in System.Enum.GetValues(typeof(IxriVia.Towers.GirlId)))
            {
                unlocker.UnlockByGirl(id);
            }
        }

        // 2) Inactive BuildPlatforms (activeSelf off). Inactive objects can't
        // be enumerated via FindObjectsByType, so scan every loaded
        // BuildPlatform via Resources, keeping real scene objects.
        int activated = 0;
        foreach (TDTK.BuildPlatform p in Resources
            .FindObjectsOfTypeAll<TDTK.BuildPlatform>())
        {
            if (!p.gameObject.scene.IsValid())
            {
                continue;
            }
            if (p.gameObject.activeSelf)
            {
                continue;
            }
            p.gameObject.SetActive(true);
            activated++;
        }

        // 3) Girl-tower prefabIDs not yet in TowerManager's buildable list.
        int unlockedTowers = 0;
        if (Object.FindAnyObjectByType<TDTK.TowerManager>() != null)
        {
            System.Collections.Generic.List<TDTK.UnitTower> buildable =
                TDTK.TowerManager.GetBuildableList();
            foreach (System.Collections.Generic.KeyValuePair<string, int> kv
                in IxriVia.Core.GirlChainLevels.GirlTowerPid)
            {
                bool has = false;
                foreach (TDTK.UnitTower ut in buildable)
                {
                    if (ut != null && ut.prefabID == kv.Value)
                    {
                        has = true;
                        break;
                    }
                }
                if (!has)
                {
                    TDTK.TowerManager.AddBuildable(kv.Value, -1);
                    unlockedTowers++;
                }
            }
        }

        // 4) Perk trees are a separate gate — lift it for the session.
        IxriVia.Core.PerkTreeGater.DevUnlockAll = true;
        Object.FindAnyObjectByType<IxriVia.Core.PerkTreeGater>()
            ?.ScheduleApply();

        Debug.Log($"[_DebugSaveButton] Unlock All — {unlockedTowers} tower(s) added to build bar, {activated} platform(s) activated, perk gates lifted.");
    }

    // Cache-fed by SceneList()/JumpWaves().
    private const int WAVE_JUMP_CAP = 180;
    private static Vector2 sceneScroll;
    private static System.Collections.Generic.List<int> jumpCache;
    private static System.Collections.Generic.List<System.ValueTuple<
        string, string>> sceneCache;
    private static int cachedCap = -1;

    // Switches to VN mode and plays the given Naninovel script on the main
    // track.
    private static void PlayScene(string scriptId)
    {
        if (!Naninovel.Engine.Initialized)
        {
            Debug.LogWarning("[_DebugSaveButton] Naninovel Engine not initialized; can't play " +
                scriptId + ".");
            return;
        }
        Naninovel.IScriptPlayer player =
            Naninovel.Engine.GetService<Naninovel.IScriptPlayer>();
        if (player == null)
        {
            Debug.LogWarning("[_DebugSaveButton] IScriptPlayer service unavailable.");
            return;
        }
        GameSession.Instance?.SetMode(IxriVia.Core.AppMode.VN);
        Debug.Log("[_DebugSaveButton] Playing VN scene: " + scriptId);
        player.MainTrack.LoadAndPlay(scriptId);
    }
}
#endif
