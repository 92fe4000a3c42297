// Stand-in for the game's code (Assembly-CSharp), namespace UI.Inventory: not the real game, only the members this project calls.
using System;
using UnityEngine;

namespace UI.Inventory
{
    /// <summary>The inventory window.</summary>
    public partial class Panel : Dialogue
    {
        /// <summary>Redraws the description of the selected gear.</summary>
        public void UpdateGearInfo()
        {
        }
    }

    /// <summary>One gear slot of the inventory window.</summary>
    public partial class GearElement : MonoBehaviour
    {
        public Action onSelected;
    }
}
