/*
 * Drives the shared, already started game with key, click and frame scripts to check that hits
 * reach the combat log and damage table, that gear descriptions and the pick-up popup carry damage
 * numbers, and that the skill icon counts down its cooldown. It then calls the pure helpers behind
 * those views directly: JSON parsing and quoting, section sorting, share and table arithmetic, and
 * range and cooldown formatting. Every test in the "Program" collection drives the same running
 * game, so each test that moves the player, opens a window, attaches stats or changes a setting
 * undoes it in finally. Test gear is built from bare GameObjects whose nested components carry the
 * hit data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Characters;
using Characters.Gear.Items;
using Characters.Gear.Weapons;
using DamageInsight.Describe;
using DamageInsight.Patches;
using DamageInsight.Recording;
using DamageInsight.UI;
using Services;
using Singletons;
using UnityEngine;
using Xunit;

namespace DamageInsight.Tests
{
    /// <summary>
    /// The hit record and its combat log, the numbers in the descriptions and the pick-up preview, through the started
    /// program; then the rules they rest on.
    /// </summary>
    [Collection("Program")]
    public class DamageTests
    {
        /// <summary>A hit as a gear's prefab sets it up; the analyser reads its fields by name. Unset ones are left out.</summary>
        public sealed class TestHitInfo
        {
            public Damage.Attribute _attribute;
            /// <summary>
            /// Both are nullable so a hit can set just one of them: the weapon test sets only the
            /// multiplier, the ground item only the fixed damage.
            /// </summary>
            public float? _damageMultiplier;
            public float? _fixedDamage;
        }

        /// <summary>A part of a gear that deals a hit.</summary>
        public sealed class TestAttack : MonoBehaviour
        {
            public TestHitInfo _hitInfo;
        }

        /// <summary>A part of an item that gives its owner stats.</summary>
        public sealed class TestStatBonus : MonoBehaviour
        {
            public Stat.Values _stat;
        }

        /// <summary>
        /// This is the collection's single running game, so state one test leaves behind is seen by
        /// the next.
        /// </summary>
        private readonly StartedProgram _program;

        public DamageTests(StartedProgram program)
        {
            _program = program;
        }

        /// <summary>
        /// This is read again on every use rather than cached, so it follows whichever level is
        /// loaded now.
        /// </summary>
        private static Character Player => Singleton<Service>.Instance.levelManager.player;

        /// <summary>
        /// A new GUID's first eight hex digits are appended, so "Skull" becomes "Skull" plus eight
        /// characters and gear from repeated tests never shares a name.
        /// </summary>
        private static string Unique(string name) => name + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// The hit goes on a named child rather than on the gear itself, because the part's name
        /// decides which section it lands in (see WeaponPartsAreSortedIntoSectionsByTheirNames);
        /// passing false keeps the child's local transform.
        /// </summary>
        private static void AddHit(GameObject gear, string child, TestHitInfo hit)
        {
            var part = new GameObject(child);
            part.transform.SetParent(gear.transform, false);
            part.AddComponent<TestAttack>()._hitInfo = hit;
        }

        /// <summary>
        /// With a null hit the item gives only its stat bonus, as the carried item in the pick-up
        /// test does.
        /// </summary>
        private static Item TestItem(string name, double physical, TestHitInfo hit)
        {
            var item = new GameObject(Unique(name)).AddComponent<Item>();
            item.gameObject.AddComponent<TestStatBonus>()._stat = new Stat.Values(new Stat.Value(Stat.Category.Constant, Stat.Kind.PhysicalAttackDamage, physical));
            if (hit != null) AddHit(item.gameObject, "Effect", hit);
            return item;
        }

        [Fact]
        public void TheRoomsEnemyHitByTheSkullItsSkillThePoisonAndTheSummonShowsEachSourceInTheCombatLogAndItsDeathOpensTheDoor()
        {
            // This is the counter taken before the fight, so the check afterwards counts only
            // numbers this fight started.
            long numbers = DamageNumberPatch.Started;
            try
            {
                // Out of the castle to the room's enemy: the skill (a poisoning shot and a summon), the poison's and the
                // summon's first hits a second later, then the skull's attack eight times; the summon finishes it.
                _program.Play(StartedProgram.ToTheFirstEnemy);
                Level.Map room = Level.Map.Instance;
                Assert.Equal("Room 1", room.name);
                Assert.False(room._gate1.activated);
                // After the skill there are 70 idle frames for the poison's and summon's first
                // hits, then eight attack frames, then 90 idle frames for the summon to finish the
                // enemy and the room to clear.
                _program.Play(new[] { "A" }.Concat(StartedProgram.Repeat(70)).Concat(StartedProgram.Repeat(8, "X")).Concat(StartedProgram.Repeat(90)).ToArray());
                Assert.Equal(Level.EnemyWaveContainer.State.Cleared, room.waveContainer.state);
                Assert.True(room._gate1.activated);
                // The check is "at least four", one per source asserted below (basic attack,
                // skill, poison, summon), because further hits may add more.
                Assert.True(DamageNumberPatch.Started >= numbers + 4);

                // Pressing L opens the log and the frame returns the screen text; each row is rich
                // text with the attacker at 16%, the target at 40%, the amount before "</color>"
                // and the source at 72%, and only rows hitting the Soldier are kept.
                string[] rows = _program.Frames(1, "L").Split('\n').Where(l => l.Contains("<pos=40%>Soldier<")).ToArray();
                Assert.True(CombatLogWindow.IsOpen);
                // The pattern accepts 10, 11 or 12 rather than one fixed amount.
                Assert.Contains(rows, r => r.Contains("<pos=16%>You<") && Regex.IsMatch(r, ">1[0-2]</color><pos=72%>Basic attack · Skull"));
                Assert.Contains(rows, r => r.Contains("<pos=16%>You<") && Regex.IsMatch(r, ">1[0-2]</color><pos=72%>Skills · Skull"));
                Assert.Contains(rows, r => r.Contains("<pos=16%>You<") && r.Contains(">2</color><pos=72%>Poison"));
                // The summon is credited under its own name as attacker, not as "You".
                Assert.Contains(rows, r => r.Contains("<pos=16%>Archer<") && r.Contains(">5</color>"));
                Assert.Matches("\n   Skull: Skills<pos=52%>1[0-2]<", _program.Frames(1, "click Damage table"));
                // The pattern lets any number of other source rows come before the Skills row.
                Assert.Matches("<b>Damage dealt by source</b>\n(   .*\n)*   Skills<pos=52%>", _program.Frames(1, "click Shares"));
                // Pressing L a second time closes the log.
                _program.Frames(1, "L");
                Assert.False(CombatLogWindow.IsOpen);

                // The cleared room's door, three steps back, leads on.
                _program.Play(StartedProgram.Repeat(3, "LeftArrow").Concat(new[] { "F", "" }).ToArray());
                Assert.Equal("Room 2", Level.Map.Instance.name);
            }
            finally
            {
                // If an assertion failed while the log was open it is closed here first; the game
                // then goes back to the castle, where the other tests expect to start.
                if (CombatLogWindow.IsOpen) _program.Frames(1, "L");
                _program.BackToTheCastle();
            }
        }

        [Fact]
        public void TheCombatLogOpensWhereWindowRectSaysAndDraggingItsTitleOrCornerWritesItsNewPlace()
        {
            // The saved value is written back in finally, so the setting outlives this test
            // unchanged.
            string saved = Plugin.WindowRect.Value;
            try
            {
                // The value reads as x, y, width, height; y counts downward, so the panel's
                // anchored y comes out as -50.
                Plugin.WindowRect.Value = "100, 50, 700, 400";
                _program.Frames(1, "L");
                var panel = (RectTransform)UnityEngine.Object.FindObjectsOfType<Canvas>().Single(c => c.name == "Combat log").transform.Find("Panel");
                Assert.Equal((new Vector2(100, -50), new Vector2(700, 400)), (panel.anchoredPosition, panel.sizeDelta));

                // Dragging the title 30 right and 20 down moves x from 100 to 130 and y from 50 to
                // 70, and leaves the size alone.
                _program.Frames(1, "drag Combat log 30 -20");
                Assert.Equal("130, 70, 700, 400", Plugin.WindowRect.Value);
                // Dragging the corner 50 right and 40 down grows the width from 700 to 750 and the
                // height from 400 to 440, and leaves the position alone.
                _program.Frames(1, "drag ◢ 50 -40");
                Assert.Equal("130, 70, 750, 440", Plugin.WindowRect.Value);
                Assert.Equal((new Vector2(130, -70), new Vector2(750, 440)), (panel.anchoredPosition, panel.sizeDelta));
            }
            finally
            {
                if (CombatLogWindow.IsOpen) _program.Frames(1, "L");
                Plugin.WindowRect.Value = saved;
            }
        }

        [Fact]
        public void WeaponDescriptionCarriesItsNumbersOnlyWhileTheHoldKeyIsDown()
        {
            // The weapon rolls 10 to 12 and its hit has a multiplier of 1.5, so the expected range
            // is 15–18.
            var weapon = new GameObject(Unique("Skull")).AddComponent<Weapon>();
            var attack = weapon.gameObject.AddComponent<AttackDamage>();
            attack.minAttackDamage = 10;
            attack.maxAttackDamage = 12;
            AddHit(weapon.gameObject, "Attack", new TestHitInfo { _attribute = Damage.Attribute.Physical, _damageMultiplier = 1.5f });
            bool hold = Plugin.DescriptionsHoldToShow.Value;
            // Hold-to-show is turned on, so the numbers should appear only while a key is held.
            Plugin.DescriptionsHoldToShow.Value = true;
            try
            {
                // One frame with no key held, so the description is read in its plain state.
                _program.Frames(1);
                string plain = weapon.description;
                // LeftShift is held for a frame, and the description read next should carry the
                // numbers.
                _program.Frames(1, "LeftShift");
                string held = weapon.description;

                Assert.DoesNotContain("15–18", plain);
                Assert.Contains("Hold Shift for damage numbers", plain);
                Assert.Contains("Basic attack:", held);
                Assert.Contains("15–18 physical", held);
            }
            finally
            {
                // The setting is restored and a frame is stepped before the weapon is destroyed,
                // so no frame still reads the test weapon's description with the setting changed.
                Plugin.DescriptionsHoldToShow.Value = hold;
                _program.Frames(1);
                UnityEngine.Object.Destroy(weapon.gameObject);
            }
        }

        [Fact]
        public void GroundItemIsShownAsIfTakenAndInTheSwapMenuAsIfItReplacedTheSelectedOne()
        {
            global::UI.UIManager ui = Scenes.Scene<Scenes.GameBase>.instance.uiManager;
            List<Item> items = Player.playerComponents.inventory.item.items;
            // The asserted numbers fit 100 fixed damage scaled by one plus the counted bonuses: 1
            // + 0.5 + 0.2 gives 170 with both items, 1 + 0.2 gives 120 when the ground item
            // replaces the carried one, and 1 + 0.5 gives 150 with only the carried one.
            Item carried = TestItem("Carried", 0.5, null);
            Item ground = TestItem("Ground", 0.2, new TestHitInfo { _attribute = Damage.Attribute.Physical, _fixedDamage = 100 });
            Stat.Values carriedStat = carried.GetComponent<TestStatBonus>()._stat;
            items.Add(carried);
            // The carried item's stats are attached by hand, as taking it would do, so the
            // player's stats count its 0.5.
            Player.stat.AttachValues(carriedStat);
            // The stats are read once a frame: the next frame sees the carried item's.
            _program.Frames(1);
            global::UI.GearPopup.ItemSelect select = ui.itemSelect;
            // Both popups below write these values, so they are saved here and put back in
            // finally.
            Characters.Gear.Gear popupLast = ExtraInfo.PopupGear.Last;
            int selectedLast = ExtraInfo.SwapMenuSelection.Last;
            try
            {
                global::UI.GearPopup.GearPopup popup = ui.gearPopupCanvas.gearPopup;
                // A carried item's popup begins no preview; its end must not spoil the next one.
                popup.Set(carried);
                popup.Set(ground);
                Assert.Contains("170 physical", popup._description.text);

                // This acts as if the swap menu were open over the ground item; selecting the
                // carried item's slot previews the ground item taking its place.
                select._fieldItem = ground;
                select.OnItemSelected(items.IndexOf(carried));
                Assert.Contains("120 physical", select._fieldGearPopup._description.text);

                // Once the popups are done no preview is left active, so the ground item's own
                // description counts only the carried item's bonus.
                Assert.False(PickupPreview.Active);
                Assert.Contains("150 physical", ground.description);
            }
            finally
            {
                // Cleanup undoes the setup in reverse: the menu's field first, then the saved
                // values, the attached stats, the inventory entry and last the objects.
                select._fieldItem = null;
                ExtraInfo.PopupGear.Last = popupLast;
                ExtraInfo.SwapMenuSelection.Last = selectedLast;
                Player.stat.DetachValues(carriedStat);
                items.Remove(carried);
                UnityEngine.Object.Destroy(carried.gameObject);
                UnityEngine.Object.Destroy(ground.gameObject);
            }
        }

        [Fact]
        public void SkillIconShowsTheRealSecondsLeftWhileItCoolsDown()
        {
            // The skill used once it is ready (another test may have used it), a second later four of its five seconds
            // are left; then none.
            string screen = _program.Play(StartedProgram.Repeat(300).Concat(new[] { "A" }).Concat(StartedProgram.Repeat(60)).ToArray());
            // This is the first skill slot on the head-up display, the skill the script used.
            global::UI.IconWithCooldown icon = Scenes.Scene<Scenes.GameBase>.instance.uiManager.headupDisplay._skills[0];
            TMPro.TMP_Text label = icon._cooldownMask.transform.Find("DamageInsight Cooldown").GetComponent<TMPro.TMP_Text>();
            // After one second of the five-second cooldown the label shows 4, and the returned
            // screen has it on a line of its own.
            Assert.Equal("4", label.text);
            Assert.Contains("\n4\n", screen);

            // After 300 more frames the cooldown has run out and the label is empty, matching the
            // formatter's empty text at zero.
            _program.Play(StartedProgram.Repeat(300));
            Assert.Equal("", label.text);
        }

        [Theory]
        [InlineData("{\"a\":1,}")]
        [InlineData("{\"a\":1} x")]
        [InlineData("{\"a\":\"\\u12\"}")]
        [InlineData("[1,2")]
        [InlineData("{\"a\":tru}")]
        [InlineData(null)]
        public void MalformedJsonIsRefusedWithAFormatError(string json)
        {
            Assert.Throws<FormatException>(() => GearDoc.ParseNode(json));
        }

        [Fact]
        public void QuotedTextReadsBackAsItWas()
        {
            // The text mixes a quote, a backslash, a newline, a tab, a control character and a
            // non-ASCII letter, so every escape path is exercised on the way out and back.
            const string text = "a \"b\" \\ c\n\t\u0001 é";

            Assert.Equal(text, GearDoc.ParseRaw(LogJson.Quote(text)));
        }

        [Theory]
        [InlineData("SwapAttack", "Swap")]
        [InlineData("JumpAttack", "Jump")]
        [InlineData("Dash_Skill", "Dash")]
        [InlineData("Combo 2", "Basic")]
        [InlineData("Aura", "Passive")]
        public void WeaponPartsAreSortedIntoSectionsByTheirNames(string part, string kind)
        {
            // This is the smallest weapon document: a root with one child part named by the case,
            // holding one TestAttack with a physical hit at multiplier 1 and "$type" naming the
            // component.
            string doc = "{\"category\":\"weapons\",\"name\":\"W\",\"root\":{\"name\":\"W\",\"path\":\"W\",\"components\":[],\"children\":["
                + "{\"name\":" + LogJson.Quote(part) + ",\"components\":[{\"$type\":\"TestAttack\",\"_hitInfo\":{\"_attribute\":\"Physical\",\"_damageMultiplier\":1}}],\"children\":[]}]}}";

            Breakdown b = GearAnalyzer.Analyze(GearDoc.Parse(doc));

            // Only one section holds the hit; "Dash_Skill" shows the Dash prefix wins over Skill,
            // and "Aura", which matches no name, falls to Passive.
            Assert.Equal(kind, b.Sections.Single(s => s.HasHits).Kind);
        }

        [Fact]
        public void SharesAreOfTheWholeTotalLargestFirstWithoutEmptyEntries()
        {
            // The total is 40: b's 30 is 75% and a's 10 is 25%; c, with nothing, is dropped, and
            // a's second zero merges into its row.
            var records = new[] { ("a", 10.0), ("b", 30.0), ("c", 0.0), ("a", 0.0) }
                .Select(r => new DamageRecord { Attacker = r.Item1, Amount = r.Item2 });

            var shares = DamageStats.Shares(records, r => r.Attacker);

            Assert.Equal(new[] { ("b", 30.0, 75.0), ("a", 10.0, 25.0) }, shares.Select(s => (s.Key, s.Value, s.Percent)));
        }

        [Theory]
        [InlineData("Skull1", "Skull", EntityKind.Player, DamageSource.Dash, GearGroup.Skulls, "Skull1: Dash attack")]
        [InlineData("Wolf", "", EntityKind.PlayerMinion, DamageSource.Other, GearGroup.Summons, "Wolf")]
        [InlineData("", "", EntityKind.PlayerMinion, DamageSource.Basic, GearGroup.Summons, "Minion")]
        [InlineData("", "", EntityKind.Player, DamageSource.Item, GearGroup.Items, "Item (unknown which)")]
        [InlineData("", "", EntityKind.Player, DamageSource.Ember, GearGroup.Statuses, "Ember")]
        public void HitsAreCreditedToTheirGroupAndRow(string origin, string kind, EntityKind attacker, DamageSource source, GearGroup group, string name)
        {
            // A trace is set only when the case gives an origin; otherwise the key must come from
            // the attacker kind and the source alone.
            var record = new DamageRecord
            {
                ByPlayer = true,
                Amount = 1,
                Source = source,
                AttackerKind = attacker,
                Attacker = "Minion",
                Trace = origin.Length > 0 ? new DamageTrace { Origin = origin, OriginKind = kind } : null,
            };

            // A skull origin names its row "origin: source", a minion with an origin takes the
            // origin's name, a minion with no trace falls back to its attacker name, and an item
            // with no trace gets the unknown row.
            Assert.Equal((group, name), GearTable.KeyOf(in record));
        }

        [Fact]
        public void DamageTableListsGroupsInTheirOrderWithSubtotalsAndRowsByDamage()
        {
            var totals = new Dictionary<(GearGroup, string), GearTotal>();
            foreach (var (source, amount) in new[] { (DamageSource.Burn, 100.0), (DamageSource.Basic, 50.0), (DamageSource.Dash, 250.0), (DamageSource.Basic, 100.0) })
            {
                var record = new DamageRecord { ByPlayer = true, Amount = amount, Source = source, AttackerKind = EntityKind.Player };
                // Add sums records by key, so the two basic hits of 50 and 100 end up in one row.
                GearTable.Add(totals, in record);
            }

            string[] lines = GearTable.Text(totals).Split('\n');

            int skulls = Array.FindIndex(lines, l => l.StartsWith("<b>Skulls</b>"));
            int statuses = Array.FindIndex(lines, l => l.StartsWith("<b>Statuses</b>"));
            // A Skulls index above zero means some line comes before it, and Statuses must follow
            // Skulls.
            Assert.True(skulls > 0 && statuses > skulls);
            // The Skulls subtotal is 250 + 150 = 400, which is 80.0% of the 500 total, over 3
            // hits; Burn's 100 goes to Statuses.
            Assert.Equal("<b>Skulls</b><pos=52%><b>400</b><pos=68%><b>80.0%</b><pos=78%>3", lines[skulls]);
            Assert.StartsWith("   Dash attack<pos=52%>250", lines[skulls + 1]);
            // Basic is 150 = 30.0% of 500 over 2 hits, and its last column, 100, is the larger of
            // those two hits (50 and 100).
            Assert.Equal("   Basic attack<pos=52%>150<pos=68%>30.0%<pos=78%>2<pos=88%>100", lines[skulls + 2]);
        }

        [Theory]
        [InlineData(29.5, 36.49, "30–36")]
        [InlineData(11.6, 12.4, "12")]
        [InlineData(1234.5, 12345.6, "1,234–12,346")]
        public void DamageRangesAreWholeNumbersAndOneWhenBothEndsMeet(double min, double max, string text)
        {
            // 29.5 gives 30 but 1234.5 gives 1,234, so halves go to the even neighbour; 11.6 and
            // 12.4 both round to 12, so a single number is shown; thousands get comma separators.
            Assert.Equal(text, DescriptionFormatter.Range(min, max));
        }

        [Theory]
        [InlineData(3.00002, true, "3s")]
        [InlineData(2.1, false, "3")]
        [InlineData(120, true, "2m")]
        [InlineData(130, true, "2m+")]
        [InlineData(0, true, "")]
        [InlineData(double.NaN, true, "")]
        public void CooldownsAreWholeSecondsRoundedUpAndMinutesFromAHundred(double seconds, bool unit, string text)
        {
            // 3.00002 still shows 3s, so a tiny excess is not rounded up; 2.1 rounds up to 3 and
            // shows without a unit; 130 shows 2m+ because it is above whole minutes; 0 and NaN
            // give empty text.
            Assert.Equal(text, CooldownFormat.Format(seconds, unit));
        }
    }
}
