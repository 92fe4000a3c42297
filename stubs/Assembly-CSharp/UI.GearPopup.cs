// Stand-in for the game's code (Assembly-CSharp), namespace UI.GearPopup: not the real game, only the members this project calls.
using System.Runtime.CompilerServices;
using Characters.Gear;
using Characters.Gear.Items;
using Characters.Player;
using UnityEngine;

namespace UI.GearPopup
{
    /// <summary>The popup that describes a gear.</summary>
    public partial class GearPopup : MonoBehaviour
    {
        public GameObject _detailContainer;
        public TMPro.TMP_Text _interactionDescription;
        public GameObject _interactionGuide;
        public TMPro.TMP_Text _description;
        public Gear _gear;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Set(Gear gear)
        {
            _gear = gear;
            if (_description != null) _description.text = gear.description;
            ProcessDetailView();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Set(Item item)
        {
            _gear = item;
            if (_description != null) _description.text = item.description;
            ProcessDetailView();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessDetailView()
        {
        }
    }

    /// <summary>The canvas that holds the gear popup.</summary>
    public partial class GearPopupCanvas : MonoBehaviour
    {
        public GearPopup gearPopup;
        public RectTransform _canvas;
    }

    /// <summary>The menu that swaps a field item for one of the inventory.</summary>
    public partial class ItemSelect : Dialogue
    {
        public Item _fieldItem;
        public ItemInventory _itemInventory;
        public GearPopup _fieldGearPopup;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnItemSelected(int index)
        {
        }
    }
}
