// Stand-in for the game's code (Assembly-CSharp), namespace UI.GearPopup: not the real game, only the members this project calls.
using System.Runtime.CompilerServices;
using Characters.Gear;
using Characters.Gear.Items;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Player;
using UnityEngine;

namespace UI.GearPopup
{
    /// <summary>The popup that describes a gear, with the detail cards of an item's inscriptions.</summary>
    public partial class GearPopup : MonoBehaviour
    {
        public GameObject _detailContainer;
        public TMPro.TMP_Text _interactionDescription;
        public GameObject _interactionGuide;
        public TMPro.TMP_Text _name;
        public TMPro.TMP_Text _description;
        public Gear _gear;

        /// <summary>An item is set as an item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Set(Gear gear)
        {
            if (gear is Item item)
            {
                Set(item);
                return;
            }
            Show(gear);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Set(Item item)
        {
            Show(item);
        }

        private void Show(Gear gear)
        {
            _gear = gear;
            if (_name != null) _name.text = gear.displayName;
            if (_description != null) _description.text = gear.description;
            ProcessDetailView();
        }

        /// <summary>A card for each inscription of an item, with its steps' descriptions; none for other gear.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessDetailView()
        {
            if (_detailContainer == null) return;
            Item item = _gear as Item;
            _detailContainer.SetActive(item != null);
            if (item == null) return;
            Inscription.Key[] keys = { item.keyword1, item.keyword2 };
            for (int i = 0; i < keys.Length; i++)
            {
                Transform card = _detailContainer.transform.Find("Card" + (i + 1));
                if (card == null)
                {
                    card = new GameObject("Card" + (i + 1)).AddComponent<RectTransform>();
                    card.SetParent(_detailContainer.transform, false);
                    new GameObject("Text").AddComponent<TMPro.TextMeshProUGUI>().transform.SetParent(card, false);
                }
                card.gameObject.SetActive(keys[i] != Inscription.Key.None);
                // The inscription's name and the description of each of its steps, as the player's synergy holds it.
                Inscription inscription = keys[i] == Inscription.Key.None ? null
                    : Services.Service.Instance?.levelManager?.player?.playerComponents?.inventory?.synergy?.inscriptions[keys[i]];
                string text = Inscription.GetName(keys[i]);
                for (int step = 1; inscription != null && step < inscription.steps.Count; step++) text += "\n" + inscription.GetDescription(step);
                card.GetComponentInChildren<TMPro.TMP_Text>(true).text = text;
            }
        }
    }

    /// <summary>The canvas that holds the gear popup.</summary>
    public partial class GearPopupCanvas : MonoBehaviour
    {
        public GearPopup gearPopup;
        public RectTransform _canvas;
    }

    /// <summary>The menu that swaps a field item for one of the inventory: the arrows select a carried item, the
    /// interaction key swaps it for the field item, Escape leaves.</summary>
    public partial class ItemSelect : Dialogue
    {
        public Item _fieldItem;
        public ItemInventory _itemInventory;
        public GearPopup _fieldGearPopup;
        public int _selected;
        public int _openedFrame;
        /// <summary>The frame Escape left the menu on: that Escape is the menu's, not the pause's.</summary>
        public int _leftFrame = -1;

        public void Open(Item fieldItem)
        {
            _fieldItem = fieldItem;
            _openedFrame = Time.frameCount;
            Open();
            _fieldGearPopup.Set(fieldItem);
            OnItemSelected(0);
        }

        public void Update()
        {
            if (Time.frameCount == _openedFrame) return;
            int count = _itemInventory.items.Count;
            if (Input.GetKeyDown(KeyCode.RightArrow)) OnItemSelected((_selected + 1) % count);
            else if (Input.GetKeyDown(KeyCode.LeftArrow)) OnItemSelected((_selected + count - 1) % count);
            else if (UserInput.KeyMapper.Map.Interaction.WasPressed)
            {
                Item field = _fieldItem;
                _fieldItem = null;
                Close();
                Services.Service.Instance.levelManager.Equip(field, _selected);
            }
            else if (Input.GetKeyDown(KeyCode.Escape))
            {
                _leftFrame = Time.frameCount;
                _fieldItem = null;
                Close();
            }
        }

        /// <summary>Shows the selected carried item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnItemSelected(int index)
        {
            _selected = index;
            Selected.text = index >= 0 && index < _itemInventory.items.Count && _itemInventory.items[index] != null
                ? "Swap for " + _itemInventory.items[index].displayName : "";
        }

        private TMPro.TMP_Text Selected
        {
            get
            {
                Transform selected = transform.Find("Selected");
                if (selected == null)
                {
                    selected = new GameObject("Selected").AddComponent<TMPro.TextMeshProUGUI>().transform;
                    selected.SetParent(transform, false);
                }
                return selected.GetComponent<TMPro.TMP_Text>();
            }
        }
    }
}
