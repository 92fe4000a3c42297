/*
 * Drives the running game through the shared program's input frames (keys, clicks, empty waits)
 * and checks the screen text each frame returns. The tests cover loot, the gear popup, swapping
 * items, potions, hit numbers, the Codex's Arsenal, menu sounds and save-slot switching.
 * ClearFirstRoom, ToItemRoom and BackToCastle are shared with other test classes: ClearFirstRoom
 * must come before ToItemRoom, and BackToCastle undoes both. Each test saves the plugin settings
 * it changes and restores them in its finally block, and it returns to the castle there, because
 * every test in the "Program" collection plays on the same game.
 */
using System;
using System.Linq;
using Characters.Gear.Items;
using Characters.Operations;
using DamageInsight.SaveSlots;
using GameResources;
using Level;
using Scenes;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace DamageInsight.Tests
{
    /// <summary>The game's plain play that the mod's jobs rest on, from the start's input: loot, the gear popup, taking
    /// and swapping, the Codex's Arsenal, the title, the sounds.</summary>
    [Collection("Program")]
    public class PlayTests
    {
        /// <summary>
        /// Given by the "Program" collection, so each test here drives one game that is already
        /// running and must leave it as it found it.
        /// </summary>
        readonly StartedProgram _program;

        public PlayTests(StartedProgram program)
        {
            _program = program;
        }

        /// <summary>
        /// Looked up again on each read, so after a scene or slot change it is the current level
        /// manager.
        /// </summary>
        static LevelManager Levels => Singletons.Singleton<Services.Service>.Instance.levelManager;

        /// <summary>
        /// Reads through Levels.player, which is null at the title, so read it only while a player
        /// exists.
        /// </summary>
        static Characters.Player.Inventory Inventory => Levels.player.playerComponents.inventory;

        /// <summary>From the castle: out through its exit into chapter 1's first room, on to its enemy, attacked until
        /// the wave is cleared.</summary>
        internal static void ClearFirstRoom(StartedProgram program)
        {
            // A window another test left open would hold the keys.
            foreach (global::UI.Dialogue window in global::UI.Dialogue.opened.ToList()) window.Close();
            // From the castle, the fixed input path walks out through the exit and on to chapter
            // 1's first enemy.
            program.BackToTheCastle();
            program.Play(StartedProgram.ToTheFirstEnemy);
            // Guards against the path having gone wrong before the attack loop starts.
            Assert.Equal(Chapter.Type.Chapter1, Levels.currentChapter.type);
            // Presses X for up to 20 rounds of three frames and stops as soon as the wave reads
            // Cleared.
            for (int i = 0; i < 20 && Map.Instance.waveContainer.state != EnemyWaveContainer.State.Cleared; i++)
                program.Frames(3, "X");
            // Fails the helper if the enemy outlived all twenty rounds.
            Assert.Equal(EnemyWaveContainer.State.Cleared, Map.Instance.waveContainer.state);
        }

        /// <summary>Through the cleared first room's items door into the room whose reward is an item.</summary>
        internal static string ToItemRoom(StartedProgram program) => program.Frames(6, StartedProgram.Repeat(3, "LeftArrow").Append("F").ToArray());

        /// <summary>Back in the castle with no items, as the program started.</summary>
        internal static void BackToCastle(StartedProgram program)
        {
            // An open swap menu would take the next keys, so Escape leaves it first.
            if (Scene<GameBase>.instance.uiManager.itemSelect.gameObject.activeSelf) program.Frames(1, "Escape");
            // Destroys only the held items' objects, skipping empty slots, before the list drops
            // its references.
            foreach (Item item in Inventory.item.items.Where(i => i != null)) Object.Destroy(item.gameObject);
            Inventory.item.items.Clear();
            program.BackToTheCastle();
        }

        /// <summary>
        /// The expected damage is hit × (1 + 0.5 per crown + the item's own bonus). With hit 10 and
        /// bonus 0.3, taking it beside nine crowns gives 10 × 5.8 = 58, and swapping out one crown
        /// gives 10 × 5.3 = 53.
        /// </summary>
        [Fact]
        public void ARoomsItemShowsItsPopupWithNumbersWhileShiftIsHeldAsIfTakenAndInTheSwapMenuAsIfItReplacedTheSelectedOne()
        {
            // The three settings are saved here and put back in the finally block.
            bool hold = Plugin.DescriptionsHoldToShow.Value;
            var rewards = (Plugin.RewardsEnabled.Value, Plugin.RewardsCoins.Value);
            // Numbers then stay hidden until Shift is held, which the asserts rely on.
            Plugin.DescriptionsHoldToShow.Value = true;
            (Plugin.RewardsEnabled.Value, Plugin.RewardsCoins.Value) = (true, true);
            // Read before the run, so the later assert counts only the coin that the discarded
            // crown pays.
            int coins = Rewards.RewardStore.Coins("item:OldCrown");
            try
            {
                // The items are full: nine crowns (legendary), physical attack +50% each.
                Item crown = (Item)GearResource.instance.items.Single(r => r.name == "OldCrown").asset;
                // Filling every item slot means taking the ground item must go through the swap
                // menu.
                for (int i = 0; i < LevelManager.ItemSlots; i++) Levels.Equip(Object.Instantiate(crown), i);
                ClearFirstRoom(_program);

                string screen = ToItemRoom(_program);
                // Single fails the test unless the room holds exactly one item.
                Item ground = Map.Instance.GetComponentsInChildren<Item>().Single();
                // The hit and the bonus come from the ground item itself, so the expected numbers
                // follow whatever item the room gives.
                double hit = ground.GetComponentInChildren<FixedHit>()._fixedDamage;
                double bonus = ground.GetComponent<StatBonus>()._stat.values[0].value;
                Assert.Contains(ground.displayName, screen);
                Assert.Contains("F: Take", screen);
                Assert.Contains("Hold Shift for damage numbers", screen);
                // Without Shift, no coloured physical number may show.
                Assert.DoesNotContain(" physical</color>", screen);
                // Held Shift: as if taken, beside the nine.
                Assert.Contains(Physical(hit * (1 + 9 * 0.5 + bonus)), _program.Frames(1, "LeftShift"));

                // F: the swap menu; the second item selected, the ground item's numbers as if it replaced it.
                _program.Frames(1, "F");
                // Both keys in one frame: the second slot is selected while Shift is held.
                screen = _program.Frames(1, "LeftShift RightArrow");
                Assert.Contains("Swap for Old Crown", screen);
                // Replacing one crown leaves eight in the count.
                Assert.Contains(Physical(hit * (1 + 8 * 0.5 + bonus)), screen);
                // Escape only leaves the menu: the next F opens it again, no pause menu takes it.
                _program.Frames(1, "Escape");
                // A second F reopens the menu, and the pause panel must stay closed.
                Assert.Contains("Swap for Old Crown", _program.Frames(2, "F", "RightArrow"));
                Assert.False(Scene<GameBase>.instance.uiManager._pause.gameObject.activeSelf);

                // F swaps them: the crown thrown away is paid a coin, as a discarded legendary is.
                Item replaced = Inventory.item.items[1];
                // Two frames are given so the swap can finish before the slot is read.
                _program.Frames(2, "F");
                Assert.Same(ground, Inventory.item.items[1]);
                // Unity's == reports a destroyed object as null, which Assert.Null would not see.
                Assert.True(replaced == null);
                Assert.Equal(Characters.Gear.Gear.State.Equipped, ground.state);
                Assert.DoesNotContain("F: Take", _program.Frames(1));
                Assert.Equal(coins + 1, Rewards.RewardStore.Coins("item:OldCrown"));

                // Tab: the inventory with the held gear's descriptions, their numbers while Shift is held.
                screen = _program.Frames(1, "Tab");
                // The description is matched by its first line only.
                Assert.Contains(ground.description.Split('\n')[0], screen);
                Assert.DoesNotContain(Physical(hit * (1 + 8 * 0.5 + bonus)), screen);
                Assert.Contains(Physical(hit * (1 + 8 * 0.5 + bonus)), _program.Frames(1, "LeftShift"));
                // Tab again closes the inventory.
                _program.Frames(1, "Tab");
            }
            finally
            {
                Plugin.DescriptionsHoldToShow.Value = hold;
                (Plugin.RewardsEnabled.Value, Plugin.RewardsCoins.Value) = rewards;
                // Runs even on failure, so the crowns and the ground item never reach the next
                // test.
                BackToCastle(_program);
            }
        }

        /// <summary>
        /// Math.Round sends halves to the even number, so 52.5 gives "&gt;52 physical&lt;" and 57.6
        /// gives "&gt;58 physical&lt;". The angle brackets match the text between the colour tags.
        /// </summary>
        static string Physical(double amount) => ">" + Math.Round(amount) + " physical<";

        [Fact]
        public void ARoomsItemShowsItsInscriptionsStepsWithTheLastStepsNumbersWhileShiftIsHeld()
        {
            bool hold = Plugin.DescriptionsHoldToShow.Value;
            Plugin.DescriptionsHoldToShow.Value = true;
            try
            {
                // Same room path as the item test, but with the inventory as the program started,
                // so the item is not scaled by crowns.
                ClearFirstRoom(_program);
                string screen = ToItemRoom(_program);
                // The steps show as plain text, with no tagged number, until Shift is held.
                Assert.Contains("FairyTale\nCount 1: a blessing.\nCount 2: a spirit strikes for 35 magic damage.", screen);
                Assert.DoesNotContain(">35 magic<", screen);
                Assert.Contains(">35 magic<", _program.Frames(1, "LeftShift"));
            }
            finally
            {
                Plugin.DescriptionsHoldToShow.Value = hold;
                BackToCastle(_program);
            }
        }

        [Fact]
        public void AnEnemysGoldIsTakenAndItsPotionShowsWithTheChosenLookAndIsTakenWithF()
        {
            string look = Plugin.HealOrbLookSetting.Value;
            // "Plus" selects the look whose picture sprite the assert below names.
            Plugin.HealOrbLookSetting.Value = "Plus";
            LevelManager._lootDrops = 0;
            int gold = Data.GameData.Currency.gold.balance;
            try
            {
                ClearFirstRoom(_program);
                // Clearing the room's one enemy adds 30 gold.
                Assert.Equal(gold + 30, Data.GameData.Currency.gold.balance);
                Potion potion = Map.Instance.GetComponentsInChildren<Potion>().Single();
                Assert.Equal("pix:heal", potion.transform.Find("SkulInsight heal look/Picture").GetComponent<SpriteRenderer>().sprite.name);
                // The game's own potion sprite is hidden, so only the mod's look shows.
                Assert.False(potion.GetComponent<SpriteRenderer>().enabled);

                // Set below full so the heal can be measured: 50 becomes 65, a 15-point heal.
                Levels.player.health.currentHealth = 50;
                _program.Frames(2, "F");
                // Unity's null check: the potion taken is destroyed.
                Assert.True(potion == null);
                Assert.Equal(65, Levels.player.health.currentHealth);
            }
            finally
            {
                Plugin.HealOrbLookSetting.Value = look;
                BackToCastle(_program);
            }
        }

        [Fact]
        public void TheHitNumbersShowAndAHurtPlayerIsRemindedOfTheHealingOrbLeftInTheClearedRoom()
        {
            LevelManager._lootDrops = 0;
            try
            {
                // Resets first, because this test plays the path itself and does not use
                // ClearFirstRoom.
                BackToCastle(_program);
                _program.Play(StartedProgram.ToTheFirstEnemy);
                // A floating-text block whose number is 10, 11 or 12. Carriage returns are
                // stripped so the pattern holds on Windows line endings.
                Assert.Matches("--- FloatingText\n1[0-2]\n", _program.Frames(1, "X").Replace("\r", ""));
                // The enemy hits back while the player waits, then it dies and leaves its potion.
                _program.Frames(130);
                Assert.True(Levels.player.health.currentHealth < Levels.player.health.maximumHealth);
                for (int i = 0; i < 20 && Map.Instance.waveContainer.state != EnemyWaveContainer.State.Cleared; i++)
                    _program.Frames(3, "X");
                // The reminder shows only because the player is below full health and the potion
                // is still on the ground.
                Assert.Contains("1 healing orb left!", _program.Frames(100));
            }
            finally
            {
                BackToCastle(_program);
            }
        }

        [Fact]
        public void TheArsenalListsTheCataloguesGearAndShiftShowsAPagesRunStats()
        {
            try
            {
                // K opens the Codex.
                string screen = _program.Frames(3, "K", "click Arsenal");
                Assert.Contains("Skulls", screen);
                // Matches any count met out of three skulls.
                Assert.Matches(@"\d of 3 met", screen);
                screen = _program.Frames(2, "click Skull");
                Assert.Contains("A plain skull.", screen);
                Assert.Contains("10–12 physical", screen);
                Assert.Contains("At neutral stats", screen);
                Assert.Contains("With your run's stats (Shift held)", _program.Frames(1, "LeftShift"));
            }
            finally
            {
                // K toggles the Codex shut if an assert left it open.
                if (Codex.CodexWindow.IsOpen) _program.Frames(1, "K");
            }
        }

        [Fact]
        public void TabShowsTheStartingSkullWithItsNumbersAndTheCodexsSkullPageKeepsItsAttacksAfterIt()
        {
            try
            {
                string screen = _program.Frames(1, "Tab");
                Assert.Contains("A plain skull.", screen);
                Assert.Contains("10–12 physical", screen);
                // Closes the inventory before the Codex is opened.
                _program.Frames(1, "Tab");
                screen = _program.Frames(4, "K", "click Arsenal", "click Skull");
                Assert.Contains("Attacks", screen);
                Assert.Contains("10–12 physical", screen);
            }
            finally
            {
                if (Codex.CodexWindow.IsOpen) _program.Frames(1, "K");
            }
        }

        [Fact]
        public void ASecondSkullTakenIsSwappedWithItsCooldownOnTheHudAndTheInventoryDescribesItAndTheQuintessence()
        {
            // Kept outside try so the finally block can reset it whatever fails.
            var weapon = Inventory.weapon;
            try
            {
                // Through the coins room's door: a skull of the catalogue two steps in, a quintessence four, each taken with F.
                ClearFirstRoom(_program);
                // Walks two steps left and through the coins room's door with F.
                _program.Frames(32, "LeftArrow", "LeftArrow", "F");
                // Each step takes two steps right and F, then an empty frame so the pickup
                // settles.
                _program.Frames(4, "RightArrow", "RightArrow", "F", "");
                _program.Frames(4, "RightArrow", "RightArrow", "F", "");
                var skull = weapon.weapons[1];
                var essence = Inventory.quintessence.items.Single();
                // The catalogue skull must differ from the starting one.
                Assert.NotEqual("Skull", skull.name);

                // The swap key: the second skull is held, the swap's cooldown counts down on the HUD's swap icon.
                string screen = _program.Frames(2, "Space");
                Assert.Same(skull, weapon.current);
                // The cooldown's digit stands on its own line of the screen text.
                Assert.Contains("\n8\n", screen);
                // Sixty frames later the count has fallen by one.
                Assert.Contains("\n7\n", _program.Frames(60));

                // Tab: the inventory describes both skulls and the quintessence's active with their numbers.
                screen = _program.Frames(1, "Tab");
                Assert.Contains(skull.description.Split('\n')[0], screen);
                Assert.Contains(essence.activeDescription.Split('\n')[0], screen);
                Assert.Contains(" magic</color>", screen);
                // Split returns one more piece than there are matches, so 3 means "Basic attack:"
                // appears twice, once for each skull.
                Assert.Equal(3, screen.Split("Basic attack:").Length);
                _program.Frames(1, "Tab");
            }
            finally
            {
                // Back to the first skull before the second is destroyed, with the swap cooldown
                // cleared so the next test's swap is not blocked.
                weapon.ChangeWeapon(0);
                if (weapon.weapons[1] != null) Object.Destroy(weapon.weapons[1].gameObject);
                weapon.weapons[1] = null;
                weapon._remainCooldown = 0;
                foreach (var essence in Inventory.quintessence.items.Where(e => e != null)) Object.Destroy(essence.gameObject);
                Inventory.quintessence.items.Clear();
                BackToCastle(_program);
            }
        }

        [Fact]
        public void AMenuClickLogsItsSound()
        {
            // Counts earlier "Sound: Close" lines the same way, so the difference isolates this
            // click.
            int before = _program.Log.Split("Sound: Close").Length;
            // Opens the mod's page from the pause menu, closes it with its X, then leaves the
            // pause menu.
            _program.Frames(4, "Escape", "click SkulInsight QoL", "click X", "Escape");
            Assert.Equal(before + 1, _program.Log.Split("Sound: Close").Length);
        }

        /// <summary>The pause menu's settings page plays the slot picked; the title is up after it.</summary>
        internal static string PlaySlot(StartedProgram program, int slot)
        {
            // Set before the clicks so that Play loads this slot.
            Plugin.SaveSlotSelected.Value = slot;
            return program.Frames(8, "Escape", "click SkulInsight QoL", "click Save slots", "click Play");
        }

        /// <summary>Back at the title after a slot switch, the player starts the game with a key.</summary>
        internal static void StartFromTitle(StartedProgram program)
        {
            // Waits until the title scene exists.
            Assert.True(DailyTests.Until(program, () => Scene<Main>.instance != null));
            // An empty frame, then Space as the starting key.
            program.Frames(3, "", "Space");
        }

        [Fact]
        public void ASwitchedSlotsTitleStartsTheGameOnAKey()
        {
            int own = SlotStore.Active, picked = Plugin.SaveSlotSelected.Value;
            try
            {
                // Picks a slot other than the active one: 3 if slot 2 is active, otherwise 2.
                string screen = PlaySlot(_program, own == 2 ? 3 : 2);
                Assert.Contains("Press any key", screen);
                // No player exists at the title.
                Assert.Null(Levels.player);
                // The title waits five idle frames, so only a key starts the game.
                Assert.Contains("Press any key", _program.Frames(5));

                screen = _program.Frames(2, "Space");
                Assert.Null(Scene<Main>.instance);
                Assert.DoesNotContain("Press any key", screen);
                Assert.Equal(Chapter.Type.Castle, Levels.currentChapter.type);
                Assert.NotNull(Levels.player);
            }
            finally
            {
                // Switches back only if the slot changed, then starts the game if it stopped at
                // the title, and finally restores the setting.
                if (SlotStore.Active != own) PlaySlot(_program, own);
                if (Scene<Main>.instance != null) StartFromTitle(_program);
                Plugin.SaveSlotSelected.Value = picked;
            }
        }
    }
}
