/*
 * Drives a played combat scene through key presses, clicks, dev GUI buttons and frame or time
 * steps from CombatWorld, then reads the results back from the girl hotbar, the tower ability
 * badges, the target indicator and the towers' and creeps' stats. Hotbar slots count from 0 while
 * number keys and badges count from 1, so Tower1 maps to Slot(0), Alpha1 and Badge1. Most tests
 * press "Reset Ability Cooldowns" first, because a freshly placed girl starts on her full cooldown
 * and her key does nothing until it runs out.
 */
using IxriVia.Core;
using IxriVia.Towers;
using IxriVia.UI;
using TDTK;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace IxriVia.Tests
{
    public class AbilityTests : CombatWorld
    {
        const string Bar = "Canvas_GirlAbilities/GirlHotbar/";

        /// <summary>
        /// Slot(2) gives "Canvas_GirlAbilities/GirlHotbar/ActionBar/Item_02"; the single leading
        /// zero only covers indices 0 to 9.
        /// </summary>
        static string Slot(int i) => Bar + "ActionBar/Item_0" + i;

        /// <summary>The seconds a slot shows on its cooldown, or null while it is ready.</summary>
        static string Cooldown(int i)
        {
            // A slot with no Cooldown object counts as ready, so null stands for ready. A Cooldown
            // object without a Label child carrying TMP_Text would throw here rather than return
            // null.
            GameObject cd = GameObject.Find(Slot(i) + "/Item/HUD_ActionBar_Item/Cooldown");
            return cd == null ? null : cd.transform.Find("Label").GetComponent<TMP_Text>().text;
        }

        /// <summary>
        /// i is the 1-based platform number, so Badge(1) belongs to Tower1 and to slot 0.
        /// </summary>
        static string Badge(int i) => TextOf("Canvas_TowerAbilityBadges/Badge" + i + "/State/Text");

        /// <summary>
        /// Exists only while a ground ability waits for its confirming click, so null means no aim
        /// is in progress.
        /// </summary>
        static GameObject Indicator => GameObject.Find("Abl_TargetIndicator");

        [Fact]
        public void TheHotbarShowsTheGirlsOnThePlatformsLeftToRightAndTheRunStats()
        {
            Play();
            RecruitAll();
            Girl("Tower3", GirlId.Clara);
            Girl("Tower1", GirlId.Riley);
            Frames(30);

            // Slots follow platform order, not placing order: Clara, placed first on Tower3, shows
            // 60 in slot 2, while Riley on Tower1 shows 30 in slot 0. The empty Tower2 slot shows
            // "+" and no cooldown.
            Assert.Equal("30", Cooldown(0));
            Assert.Equal("+", TextOf(Slot(1) + "/Item/HUD_ActionBar_Item/Item/Letter"));
            Assert.Null(Cooldown(1));
            Assert.Equal("60", Cooldown(2));
            Assert.Equal("4", TextOf(Slot(3) + "/Input/Input"));
            Assert.Equal("1", TextOf(Bar + "HUD_PlayerLevel/Content/Label_PlayerLevel"));
            Assert.Equal("20 / 20", TextOf(Bar + "XPBar/HUD_XPBar/Label_PlayerXP"));
            // The SP box is drawn by the live HUD's counter plate; the hotbar still fills its own.
            Transform sp = GameObject.Find(Bar + "ActionBar").transform.Find("Box_SP/Value");
            Assert.Equal(BigNumberFormatter.Format(Session.Current.survivorPoints), sp.GetComponent<TMP_Text>().text);

            // One frame in Barracks mode is enough for the whole hotbar to be gone.
            Session.SetMode(AppMode.Barracks);
            Frames(1);
            Assert.Null(GameObject.Find("Canvas_GirlAbilities/GirlHotbar"));
        }

        [Fact]
        public void AKeyFiresAnInstantAbilityAtOnceAndStartsItsCooldown()
        {
            Play();
            RecruitAll();
            UnitTower riley = Girl("Tower1", GirlId.Riley);
            UnitTower clara = Girl("Tower2", GirlId.Clara);
            Gui("Reset Ability Cooldowns");

            Key(KeyCode.Alpha1);
            Frames(1);
            // An instant ability never raises the target indicator and starts its cooldown on the
            // key press itself.
            Assert.Null(Indicator);
            Assert.Equal("30", Cooldown(0));
            // Her line plays first; the rush lands with it: fire rate ×5 for 5 s.
            Seconds(0.6f);
            // Riley's base cooldown of 0.6 divided by the ×5 rate gives 0.12.
            Assert.Equal(0.6f * 0.2f, riley.GetCooldown(), 4);
            // Pressed again while cooling down: nothing restarts.
            Seconds(0.6f);
            Key(KeyCode.Alpha1);
            Frames(1);
            // About 28.8 s remain after 1.2 s, shown as 29; a second press that restarted the
            // cooldown would show 30 again.
            Assert.Equal("29", Cooldown(0));

            // Overdrive: every tower +50% damage and cooldown ×0.7 for 10 s.
            Click(Slot(1));
            Seconds(0.6f);
            Assert.Equal("60", Cooldown(1));
            Assert.Equal(12f * 1.5f, riley.GetDamageMax(), 3);
            Assert.Equal(6f * 1.5f, clara.GetDamageMax(), 3);
            // Both buffs stack multiplicatively: 0.6 × 0.2 × 0.7 = 0.084.
            Assert.Equal(0.6f * 0.2f * 0.7f, riley.GetCooldown(), 4);
            Seconds(5f);
            // Five seconds on, the rush has ended but overdrive still holds: 0.6 × 0.7 = 0.42.
            Assert.Equal(0.6f * 0.7f, riley.GetCooldown(), 4);
            Seconds(5.5f);
            // After 11.1 s in all, overdrive has ended too, and cooldown and damage return to
            // their bases.
            Assert.Equal(0.6f, riley.GetCooldown(), 4);
            Assert.Equal(12f, riley.GetDamageMax(), 3);
        }

        [Fact]
        public void AGroundAbilityWaitsForAClickOnTheFieldAndStrikesThere()
        {
            Play();
            RecruitAll();
            Click("AdvanceWaveButton");
            Girl("Tower1", GirlId.Misha);
            Gui("Reset Ability Cooldowns");
            UnitCreep inside = CreepAt(new Vector3(3.5f, 0f, -5f));
            UnitCreep outside = CreepAt(new Vector3(-4.5f, 0f, -5f));

            Aim(new Vector3(0f, 0.1f, -5f));
            Key(KeyCode.Alpha1);
            // The aim stays open without a frame step, and the cooldown has not begun: null slot
            // label and an "AIM" badge.
            Assert.NotNull(Indicator);
            Assert.Equal(8f, Indicator.transform.localScale.x);
            Assert.Null(Cooldown(0));
            Assert.Equal("AIM", Badge(1));
            // The confirming click is the ability's, not the turret's.
            Key(KeyCode.Mouse0);
            Frames(1);
            Assert.Null(Indicator);
            // Shots stays 0, so Mouse0 went to the ability and the turret did not fire.
            Assert.Equal(0, Shots);
            Assert.Equal("30", Cooldown(0));
            Seconds(2.2f);

            // The aim point is (0, -5), so the creep 3.5 away is inside the 8-wide marker and the
            // one 4.5 away is outside it.
            Assert.True(inside.IsDestroyed());
            Assert.Equal(0f, Lost(outside));
        }

        [Fact]
        public void InstantAbilitiesStrikeTheirOwnTargets()
        {
            Play();
            RecruitAll();
            Girl("Tower1", GirlId.Val);
            UnitTower nova = Girl("Tower2", GirlId.Nova);
            Girl("Tower3", GirlId.Bambi);
            Girl("Tower4", GirlId.Jade);
            Gui("Reset Ability Cooldowns");

            // Val: six grenades before the wall (turret z + 2.5 / 5.5, x 0 / ±2.8), each a 2.4 blast that stuns.
            UnitCreep underOne = CreepAt(new Vector3(0f, 0f, -13f), 10f);
            UnitCreep clear = CreepAt(new Vector3(0f, 0f, -7f), 10f);
            Key(KeyCode.Alpha1);
            Seconds(3f);
            // Damage is checked against the 14–20 range times 1.5, rounded: 21 to 30.
            Assert.InRange(Lost(underOne), Mathf.Round(14f * 1.5f), Mathf.Round(20f * 1.5f));
            Assert.Equal(0f, Lost(clear));
            Hold(underOne, 0f);
            Hold(clear, 0f);
            Vector3 stunned = underOne.GetPos(), walking = clear.GetPos();
            Seconds(0.5f);
            // The creep under a blast keeps its position after being held, while the untouched
            // creep moves on.
            Assert.Equal(stunned, underOne.GetPos());
            Assert.NotEqual(walking, clear.GetPos());
            Gui("Kill All Enemies");

            // Nova: ten bolts of ×6 on the creeps there are.
            UnitCreep big = CreepAt(new Vector3(0f, 0f, -5f), 100f);
            Key(KeyCode.Alpha2);
            Seconds(3f);
            // Each of the ten bolts falls between min×6 and max×6 of Nova's damage, rounded before
            // the count is multiplied in.
            Assert.InRange(Lost(big), 10 * Mathf.Round(nova.GetDamageMin() * 6f), 10 * Mathf.Round(nova.GetDamageMax() * 6f));
            Gui("Kill All Enemies");

            // Bambi: ten rockets, mostly near a creep, always inside the lanes (x ±4.5).
            UnitCreep lane = CreepAt(new Vector3(0f, 0f, -5f), 100f);
            UnitCreep offLane = CreepAt(new Vector3(12f, 0f, -5f), 100f);
            Key(KeyCode.Alpha3);
            Seconds(3.5f);
            Assert.InRange(Lost(lane), 75f, 1050f);
            // The creep at x = 12 is outside the ±4.5 lanes, so no rocket may reach it.
            Assert.Equal(0f, Lost(offLane));
            Gui("Kill All Enemies");

            // Jade: the three toughest are executed; with a boss there, only the boss is hit, ×3.
            UnitCreep[] field =
            {
                CreepAt(new Vector3(-3f, 0f, -5f), 10f), CreepAt(new Vector3(-1f, 0f, -5f), 8f),
                CreepAt(new Vector3(1f, 0f, -5f), 6f), CreepAt(new Vector3(3f, 0f, -5f), 1f),
            };
            Key(KeyCode.Alpha4);
            Seconds(2f);
            // The three toughest are the ones created with 10, 8 and 6; the 1 creep is spared.
            Assert.True(field[0].IsDestroyed() && field[1].IsDestroyed() && field[2].IsDestroyed());
            Assert.Equal(0f, Lost(field[3]));
            Gui("Reset Ability Cooldowns");
            UnitCreep boss = CreepAt(new Vector3(0f, 0f, -3f), 1f, "Creep_Boss");
            Key(KeyCode.Alpha4);
            Seconds(1f);
            // With a boss present, Jade's hit lands on the boss alone, at 40–60 ×3, and the spared
            // small creep still loses nothing.
            Assert.InRange(Lost(boss), 40f * 3f, 60f * 3f);
            Assert.Equal(0f, Lost(field[3]));
        }

        [Fact]
        public void GroundAbilitiesStrikeTheMarkedArea()
        {
            Play();
            RecruitAll();
            Girl("Tower1", GirlId.Ember);
            Girl("Tower2", GirlId.Yuki);
            Girl("Tower3", GirlId.Selene);
            Gui("Reset Ability Cooldowns");
            // The marker's scale must be read before Mouse0, because the confirming click removes
            // the indicator and Indicator would then be null.
            Vector3 Cast(KeyCode key, Vector3 at)
            {
                Aim(at);
                Key(key);
                Vector3 size = Indicator.transform.localScale;
                Key(KeyCode.Mouse0);
                return size;
            }

            // Ember: a 7 × 2 wall of fire; whoever stands in it burns at 2 × her average damage (2.5) a second.
            UnitCreep inWall = CreepAt(new Vector3(3f, 0f, -5f), 10f);
            UnitCreep behind = CreepAt(new Vector3(0f, 0f, -7.5f), 10f);
            // Aimed at z = -5, the 7 × 2 wall spans x ±3.5 and z ±1, so x = 3 is inside and z =
            // -7.5, 2.5 away, is behind it.
            Assert.Equal(new Vector3(7f, 0.1f, 2f), Cast(KeyCode.Alpha1, new Vector3(0f, 0.1f, -5f)));
            Seconds(2.55f);
            // 2 × 2.5 gives 5 per second; the accepted 9 to 11 brackets two seconds of burn within
            // the 2.55 s wait.
            Assert.InRange(Lost(inWall), 9f, 11f);
            Assert.Equal(0f, Lost(behind));
            Gui("Kill All Enemies");

            // Yuki: one hit (×1) and a 4 s freeze within 3.5.
            UnitCreep frozen = CreepAt(new Vector3(2f, 0f, -4f), 10f);
            UnitCreep free = CreepAt(new Vector3(-4f, 0f, -4f), 10f);
            // Only the marker's width is checked: 7, twice the 3.5 reach, which takes the creep 2
            // away and misses the one 4 away.
            Assert.Equal(7f, Cast(KeyCode.Alpha2, new Vector3(0f, 0.1f, -4f)).x);
            Seconds(2f);
            Assert.InRange(Lost(frozen), 10f, 14f);
            Assert.Equal(0f, Lost(free));
            Hold(frozen, 0f);
            Hold(free, 0f);
            Vector3 still = frozen.GetPos(), moving = free.GetPos();
            Seconds(1f);
            Assert.Equal(still, frozen.GetPos());
            Assert.NotEqual(moving, free.GetPos());
            Gui("Kill All Enemies");

            // Selene: a 3.5 cloud for 8 s, poisoning at 1.5 × her average damage (15) a second.
            UnitCreep gassed = CreepAt(new Vector3(-2f, 0f, -3f), 10f);
            UnitCreep upwind = CreepAt(new Vector3(4f, 0f, -3f), 10f);
            Cast(KeyCode.Alpha3, new Vector3(0f, 0.1f, -3f));
            Seconds(2.65f);
            // 1.5 × 15 gives 22.5 per second, which the accepted 20 to 25 brackets; the creep 4
            // away stays outside the 3.5 cloud.
            Assert.InRange(Lost(gassed), 20f, 25f);
            Assert.Equal(0f, Lost(upwind));
        }

        [Fact]
        public void TargetingCancelsAndCooldownsWaitWhileTheGameIsFrozen()
        {
            Play();
            RecruitAll();
            Girl("Tower1", GirlId.Misha);
            UnitTower riley = Girl("Tower2", GirlId.Riley);
            // A new tower starts cooling down: its key does nothing yet.
            Assert.Equal("30", Cooldown(1));
            Key(KeyCode.Alpha2);
            Seconds(0.6f);
            // Riley's base 0.6 shows that her Alpha2 press, made while still cooling down, had no
            // effect.
            Assert.Equal(0.6f, riley.GetCooldown(), 4);
            Gui("Reset Ability Cooldowns");
            Frames(1);
            Assert.Null(Cooldown(0));
            Assert.Equal("READY", Badge(1));

            Aim(new Vector3(0f, 0.1f, -5f));
            // The same key again, Esc (which then leaves the settings shut) and the right button all cancel.
            Key(KeyCode.Alpha1);
            Frames(1);
            // The second Alpha1 press cancels the aim.
            Key(KeyCode.Alpha1);
            Assert.Null(Indicator);
            Frames(1);
            Key(KeyCode.Alpha1);
            Key(KeyCode.Escape);
            Assert.Null(Indicator);
            // The Escape that cancels the aim leaves timeScale at 1, so the settings did not open
            // over the game.
            Assert.Equal(1f, Time.timeScale);
            Key(KeyCode.Alpha1);
            Key(KeyCode.Mouse1);
            Assert.Null(Indicator);
            Assert.Null(Cooldown(0));

            // A story gate drops the aim, ignores the keys and holds the cooldowns.
            Key(KeyCode.Alpha2);
            Key(KeyCode.Alpha1);
            Assert.NotNull(Indicator);
            Gui("Raise Test Story Gate");
            Frames(1);
            Assert.Null(Indicator);
            Key(KeyCode.Alpha1);
            Assert.Null(Indicator);
            string held = Cooldown(1);
            Seconds(3f);
            // The label shows the same value after 3 s, so the countdown paused under the gate,
            // and the badge shows the same number with "s".
            Assert.Equal(held, Cooldown(1));
            Assert.Equal(held + "s", Badge(2));
            // A ready slot's button takes no click either.
            Gui("Reset Ability Cooldowns");
            Frames(1);
            // HostClick returns false and Riley's slot stays ready, so the gate blocks button
            // clicks as well as keys.
            Assert.False(EventSystem.HostClick(Slot(1)));
            Assert.Null(Cooldown(1));
        }

        [Fact]
        public void AnAbilityCastAsItsTowerIsSoldNeverLands()
        {
            Play();
            RecruitAll();
            UnitTower riley = Girl("Tower1", GirlId.Riley);
            UnitTower clara = Girl("Tower2", GirlId.Clara);
            Gui("Reset Ability Cooldowns");

            Key(KeyCode.Alpha2);
            clara.Sell();
            Seconds(1f);
            // Clara was sold in the same step as her cast, so Riley never receives overdrive's
            // +50% damage or ×0.7 cooldown.
            Assert.Equal(12f, riley.GetDamageMax(), 3);
            Assert.Equal(0.6f, riley.GetCooldown(), 4);
        }

        [Fact]
        public void TheDevButtonMakesEveryAbilityReady()
        {
            Play();
            RecruitAll();
            Girl("Tower1", GirlId.Jade);
            Girl("Tower4", GirlId.Nova);
            // Each girl starts on her own cooldown: Jade 45 in slot 0, Nova 40 in slot 3 on
            // Tower4.
            Assert.Equal("45", Cooldown(0));
            Assert.Equal("40", Cooldown(3));

            Gui("Reset Ability Cooldowns");
            Frames(1);
            Assert.Null(Cooldown(0));
            Assert.Null(Cooldown(3));
        }

        [Fact]
        public void BadgesUnderTheTowersShowKeyAndCountdown()
        {
            Play();
            RecruitAll();
            UnitTower left = Girl("Tower1", GirlId.Riley);
            UnitTower right = Girl("Tower4", GirlId.Yuki);
            Frames(60);

            Assert.Equal("1", TextOf("Canvas_TowerAbilityBadges/Badge1/KeyChip/Key"));
            Assert.Equal("29s", Badge(1));
            Assert.Equal("29s", Badge(4));
            // Tower2 is empty, so it has no badge at all.
            Assert.Null(GameObject.Find("Canvas_TowerAbilityBadges/Badge2"));
            Image fill = GameObject.Find("Canvas_TowerAbilityBadges/Badge1/State/Fill").GetComponent<Image>();
            // The fill range brackets 1/30 ≈ 0.033, in line with about one second of a 30 s
            // cooldown having passed.
            Assert.InRange(fill.fillAmount, 0.02f, 0.05f);
            // Each hangs 34 below its tower's screen point.
            foreach ((string badge, UnitTower tower) in new[] { ("Badge1", left), ("Badge4", right) })
            {
                Vector3 at = GameObject.Find("Canvas_TowerAbilityBadges/" + badge).transform.position;
                Vector3 screen = Camera.main.WorldToScreenPoint(tower.transform.position);
                // Only x and y are compared; a badge may sit within 1 pixel of the point 34 below
                // its tower's screen position.
                Assert.True(Vector2.Distance(new Vector2(at.x, at.y), new Vector2(screen.x, screen.y - 34f)) < 1f);
            }

            Gui("Reset Ability Cooldowns");
            Frames(1);
            Assert.Equal("READY", Badge(1));
            // A ready ability shows a full fill.
            Assert.Equal(1f, fill.fillAmount);
        }

        [Fact]
        public void TheFKeyTogglesAutoFireAndSavesIt()
        {
            Play();
            Key(KeyCode.F);
            Assert.True(PlayerTurretController.Instance.AutoFire);
            // Each toggle writes mcAutoFire straight into save slot 1, which PeekSlot reads back
            // at once.
            Assert.True(SaveSystem.PeekSlot(1).mcAutoFire);
            Frames(1);
            Key(KeyCode.F);
            Assert.False(PlayerTurretController.Instance.AutoFire);
            Assert.False(SaveSystem.PeekSlot(1).mcAutoFire);
        }
    }
}
