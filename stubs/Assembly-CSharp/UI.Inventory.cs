// Stand-in for the game's code (Assembly-CSharp), namespace UI.Inventory: not the real game, only the members this project calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UI.Inventory
{
    /// <summary>The inventory window: the held gear, each with its description. The inventory key opens and closes it.</summary>
    public partial class Panel : Dialogue
    {
        public override void OnEnable()
        {
            base.OnEnable();
            UpdateGearInfo();
        }

        /// <summary>Redraws the descriptions of the held gear.</summary>
        public void UpdateGearInfo()
        {
            Characters.Player.Inventory inventory = Services.Service.Instance.levelManager.player?.playerComponents.inventory;
            var gear = new List<Characters.Gear.Gear>();
            if (inventory != null)
            {
                gear.AddRange(inventory.weapon.weapons);
                gear.AddRange(inventory.item.items);
                gear.AddRange(inventory.quintessence.items);
            }
            gear.RemoveAll(g => g == null);
            for (int i = 0; i < Math.Max(gear.Count, transform.childCount); i++)
            {
                if (i == transform.childCount) new GameObject("Gear" + (i + 1)).AddComponent<TMPro.TextMeshProUGUI>().transform.SetParent(transform, false);
                TMPro.TMP_Text text = transform.GetChild(i).GetComponent<TMPro.TMP_Text>();
                text.text = i < gear.Count ? gear[i].displayName + "\n" + gear[i].description : "";
                // A skull's skills and a quintessence's active, each with its description.
                if (i < gear.Count && gear[i] is Characters.Gear.Weapons.Weapon skull)
                    foreach (Characters.Gear.Weapons.SkillInfo skill in skull.currentSkills) text.text += "\n" + skill.displayName + ": " + skill.description;
                if (i < gear.Count && gear[i] is Characters.Gear.Quintessences.Quintessence essence) text.text += "\n" + essence.activeDescription;
            }
        }
    }

    /// <summary>One gear slot of the inventory window.</summary>
    public partial class GearElement : MonoBehaviour
    {
        public Action onSelected;
    }
}

namespace UI
{
    public partial class UIManager
    {
        public void Update()
        {
            if (!Input.GetKeyDown(KeyCode.Tab)) return;
            if (inventory.gameObject.activeSelf) inventory.Close();
            else inventory.Open();
        }
    }
}
