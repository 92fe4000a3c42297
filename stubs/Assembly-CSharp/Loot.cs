// Stand-in for the game's code (Assembly-CSharp): the plain play of loot, not the real game. A dead enemy's gold and
// now and then a potion, a cleared room's item from the catalogue, a gear on the ground shown in the gear popup while
// the player stands by it and taken with the interaction key (through the swap menu when the items are full), and
// the run saved as each map is entered and continued with its gear, and a new run's gear.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Characters;
using Characters.Gear.Items;
using Characters.Gear.Quintessences;
using Characters.Gear.Weapons;
using Characters.Player;
using Data;
using GameResources;
using Platforms;
using Scenes;
using Services;
using Singletons;
using UnityEngine;

namespace Services
{
    public partial class GearManager
    {
        /// <summary>Keeps a gear instance made in the run.</summary>
        public void Register(Characters.Gear.Gear gear)
        {
            if (gear is Weapon weapon) _weapons.Add(weapon);
            else if (gear is Item item) _items.Add(item);
            else if (gear is Quintessence essence) _essences.Add(essence);
        }
    }
}

namespace Level
{
    public partial class LevelManager
    {
        /// <summary>How many items the player carries.</summary>
        public const int ItemSlots = 9;

        /// <summary>The game saves the run as each map is entered: where it is and the gear held. Outside a run
        /// (the castle) there is no run to save.</summary>
        public void SaveRun()
        {
            GameData.Save save = GameData.Save.instance;
            Chapter.Type type = currentChapter != null ? currentChapter.type : Chapter.Type.Castle;
            save.hasSave = player != null && type != Chapter.Type.Castle && type != Chapter.Type.HardmodeCastle && type != Chapter.Type.Test && type != Chapter.Type.Tutorial;
            if (save.hasSave)
            {
                save.chapterIndex = (int)type;
                save.stageIndex = currentChapter.stageIndex;
                save.pathIndex = currentChapter.currentStage != null ? currentChapter.currentStage.pathIndex : 0;
                save.nodeIndex = currentChapter.currentStage != null ? (int)currentChapter.currentStage.nodeIndex : 0;
                Inventory inventory = player.playerComponents.inventory;
                save.weaponIndex = inventory.weapon.currentIndex;
                Names(save.weapons, inventory.weapon.weapons);
                Names(save.items, inventory.item.items);
                Names(save.essences, inventory.quintessence.items);
            }
            save.SaveAll();
            PersistentSingleton<PlatformManager>.Instance.SaveDataToFile();
        }

        private static void Names<T>(string[] names, IList<T> gear) where T : Characters.Gear.Gear
        {
            for (int i = 0; i < names.Length; i++) names[i] = i < gear.Count && gear[i] != null ? gear[i].name.Replace("(Clone)", "").Trim() : "";
        }

        /// <summary>The saved run's gear, from the catalogue, in the player's hands, with its skull in hand.</summary>
        public void RestoreGear(GameData.Save save)
        {
            Inventory inventory = player.playerComponents.inventory;
            GearResource catalogue = GearResource.instance;
            // A skull already in hand (the one the player starts with) stays.
            for (int i = 0; i < save.weapons.Length; i++)
                if (inventory.weapon.weapons[i]?.name != save.weapons[i] && Spawn(catalogue.weapons, save.weapons[i]) is Weapon weapon) Equip(weapon, i);
            foreach (string name in save.items)
                if (Spawn(catalogue.items, name) is Item item) Equip(item, inventory.item.items.Count);
            for (int i = 0; i < save.essences.Length; i++)
                if (Spawn(catalogue.essences, save.essences[i]) is Quintessence essence) Equip(essence, i);
            inventory.weapon.ChangeWeapon(inventory.weapon.weapons[save.weaponIndex] != null ? save.weaponIndex : 0);
        }

        private static Characters.Gear.Gear Spawn<T>(List<T> references, string name) where T : GearReference
        {
            T reference = string.IsNullOrEmpty(name) ? null : references.FirstOrDefault(r => r.name == name);
            return reference != null ? Drop(reference.asset, Vector3.zero, true) : null;
        }

        /// <summary>A new run's gear: the skull the player starts with alone, as on the player the game makes anew; the
        /// run before's other gear goes.</summary>
        private void StartingGear()
        {
            Inventory inventory = player.playerComponents.inventory;
            Weapon skull = inventory.weapon.weapons.FirstOrDefault(w => w != null && w.name.Replace("(Clone)", "") == "Skull");
            foreach (Characters.Gear.Gear gear in inventory.weapon.weapons.Concat<Characters.Gear.Gear>(inventory.item.items).Concat(inventory.quintessence.items))
                if (gear != null && gear != skull) Destroy(gear.gameObject);
            inventory.weapon.weapons = new Weapon[2];
            inventory.item.items.Clear();
            inventory.quintessence.items.Clear();
            inventory.UpdateSynergy();
            inventory.weapon.ChangeWeapon(0);
            if (skull != null) inventory.weapon.ForceEquipAt(skull, 0);
            else Equip(Spawn(GearResource.instance.weapons, "Skull"), 0);
        }

        /// <summary>Puts the gear in the player's inventory at the index; what was there is discarded.</summary>
        public void Equip(Characters.Gear.Gear gear, int index)
        {
            Inventory inventory = player.playerComponents.inventory;
            gear.transform.SetParent(inventory.transform, false);
            if (gear.dropped != null) gear.dropped.activated = false;
            switch (gear)
            {
                case Weapon weapon:
                    Weapon old = inventory.weapon.weapons[index];
                    inventory.weapon.ForceEquipAt(weapon, index);
                    if (old != null) old.Discard();
                    break;
                case Item item:
                    while (inventory.item.items.Count <= index) inventory.item.items.Add(null);
                    inventory.item.owner = player;
                    inventory.item.ChangeAt(index, item);
                    inventory.UpdateSynergy();
                    item.GetComponent<StatBonus>()?.Update();
                    break;
                case Quintessence essence:
                    while (inventory.quintessence.items.Count <= index) inventory.quintessence.items.Add(null);
                    inventory.quintessence.owner = player;
                    inventory.quintessence.ChangeAt(index, essence);
                    break;
            }
        }

        /// <summary>A dead enemy's loot: gold and, every other time, a small potion.</summary>
        public void DropLoot(Vector3 position)
        {
            DropGold(30, 3, position);
            if (_lootDrops++ % 2 == 0) DropPotion(CommonResource.instance.smallPotion, position);
        }

        public static int _lootDrops;

        /// <summary>What is dropped lies on the map, where it is, and goes with it.</summary>
        private static void OnMap(Component dropped, Vector3 position)
        {
            if (Map.Instance != null) dropped.transform.SetParent(Map.Instance.transform, false);
            dropped.transform.position = position;
        }

        /// <summary>A cleared room's reward: one item of the catalogue (of a DLC only when owned), beside the player.</summary>
        public Item DropRoomItem()
        {
            List<ItemReference> items = GearResource.instance.items.FindAll(r => r.obtainable && r.dlcPurchased);
            if (items.Count == 0 || player == null) return null;
            ItemReference reference = items[Random.Range(0, items.Count)];
            return DropItem(reference.LoadAsync(), player.transform.position + new Vector3(1f, 0f, 0f));
        }
    }

    public partial class Map
    {
        /// <summary>A map with a reward watches for it from its start.</summary>
        public void Start()
        {
            if (mapReward != null) StartCoroutine(CCheckRewardActivating());
        }
    }

    public partial class MapReward
    {
        /// <summary>Gives the reward beside the player: a room's item, or gold.</summary>
        public void Activate()
        {
            activated = true;
            LevelManager levels = Singleton<Service>.Instance.levelManager;
            if (type == Type.Item) levels.DropRoomItem();
            else if (type == Type.Gold) levels.DropGold(50, 1, levels.player.transform.position);
        }
    }

    public partial class DroppedGear
    {
        public Characters.Gear.Gear gear => GetComponent<Characters.Gear.Gear>();

        /// <summary>The gear popup shows while the player stands by the gear on the ground.</summary>
        public void Update()
        {
            // Held gear is no longer taken from the ground.
            if (gear.state != Characters.Gear.Gear.State.Dropped) activated = false;
            UI.UIManager ui = Scene<GameBase>.instance != null ? Scene<GameBase>.instance.uiManager : null;
            if (ui == null) return;
            UI.GearPopup.GearPopup popup = ui.gearPopupCanvas.gearPopup;
            bool by = activated && gear.state == Characters.Gear.Gear.State.Dropped && InReach(transform);
            if (by && (!popup.gameObject.activeSelf || popup._gear != gear))
            {
                popup.gameObject.SetActive(true);
                popup.Set(gear);
                popup._interactionDescription.text = "F: Take";
                popup._interactionGuide.SetActive(true);
            }
            else if (!by && popup._gear == gear && popup.gameObject.activeSelf)
            {
                popup.gameObject.SetActive(false);
            }
        }

        /// <summary>A gear that goes with its room takes its popup with it.</summary>
        public void OnDestroy()
        {
            UI.UIManager ui = Scene<GameBase>.instance != null ? Scene<GameBase>.instance.uiManager : null;
            if (ui != null && ui.gearPopupCanvas.gearPopup._gear == gear) ui.gearPopupCanvas.gearPopup.gameObject.SetActive(false);
        }

        /// <summary>Whether the player stands within reach of the object.</summary>
        public static bool InReach(Transform target)
        {
            Character player = Singleton<Service>.Instance.levelManager.player;
            return player != null && Mathf.Abs(player.transform.position.x - target.position.x) <= Characters.Controllers.PlayerInput.InteractionReach;
        }

        /// <summary>Takes the gear: into a free place, or through the swap menu when the items are full.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void InteractWith(Character character)
        {
            Characters.Gear.Gear taken = gear;
            if (taken == null || taken.state != Characters.Gear.Gear.State.Dropped) return;
            LevelManager levels = Singleton<Service>.Instance.levelManager;
            Inventory inventory = character.playerComponents.inventory;
            int index = 0;
            if (taken is Weapon)
            {
                index = inventory.weapon.weapons[0] == null ? 0 : inventory.weapon.weapons[1] == null ? 1 : inventory.weapon.currentIndex;
            }
            else if (taken is Item item)
            {
                index = inventory.item.items.IndexOf(null);
                if (index < 0 && inventory.item.items.Count >= LevelManager.ItemSlots)
                {
                    Scene<GameBase>.instance.uiManager.itemSelect.Open(item);
                    return;
                }
                if (index < 0) index = inventory.item.items.Count;
            }
            Scene<GameBase>.instance.uiManager.gearPopupCanvas.gearPopup.gameObject.SetActive(false);
            levels.Equip(taken, index);
        }
    }

    public partial class DropLootOnDie
    {
        public void Start()
        {
            if (_character != null && _character.health != null) _character.health.onDiedTryCatch += OnDie;
        }
    }
}
