// Stand-in for the game's code (Assembly-CSharp), namespace GameResources: not the real game, only the members this project calls.
// References hold their asset directly; a load request is done at once.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Characters;
using Characters.Gear.Items;
using Characters.Gear.Quintessences;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Gear.Weapons;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace GameResources
{
    /// <summary>The DLC a gear belongs to.</summary>
    public enum Title
    {
        None,
        MythologyPack,
    }

    /// <summary>A gear of the game's catalogue, loaded on demand.</summary>
    public partial class GearReference
    {
        public string name;
        public string guid;
        public string path;
        public Characters.Gear.Gear.Type type;
        public Rarity rarity;
        public Characters.Gear.Gear.Tag gearTag;
        public bool needUnlock;
        public bool obtainable = true;
        public Title dlcTitle;
        public Sprite icon;
        public Sprite thumbnail;
        public string displayNameKey;
        /// <summary>The loaded gear (the stand-in's references hold it directly).</summary>
        public Characters.Gear.Gear asset;

        /// <summary>Gear of no DLC, or of a DLC the user owns (the stand-in's user owns none).</summary>
        public bool dlcPurchased
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => dlcTitle == Title.None || Singletons.PersistentSingleton<Platforms.PlatformManager>.Instance.platform.dlcManager.mythologyPack.owned;
        }

        public GearRequest LoadAsync() => new GearRequest(asset);
    }

    public partial class WeaponReference : GearReference
    {
        public Weapon.Category category;

        public new WeaponRequest LoadAsync() => new WeaponRequest(asset);
    }

    public partial class ItemReference : GearReference
    {
        public Inscription.Key prefabKeyword1;
        public Inscription.Key prefabKeyword2;

        public new ItemRequest LoadAsync() => new ItemRequest(asset);
    }

    public partial class EssenceReference : GearReference
    {
        public new EssenceRequest LoadAsync() => new EssenceRequest(asset);
    }

    /// <summary>A gear being loaded.</summary>
    public partial class GearRequest
    {
        public readonly Characters.Gear.Gear asset;
        /// <summary>The addressable load of the gear's prefab.</summary>
        public AsyncOperationHandle<GameObject> handle;

        public GearRequest(Characters.Gear.Gear asset)
        {
            this.asset = asset;
            handle = Addressables.LoadAssetAsync<GameObject>(asset != null ? asset.name : string.Empty);
        }

        public bool isDone => true;
    }

    public partial class WeaponRequest : GearRequest
    {
        public WeaponRequest(Characters.Gear.Gear asset) : base(asset)
        {
        }
    }

    public partial class ItemRequest : GearRequest
    {
        public ItemRequest(Characters.Gear.Gear asset) : base(asset)
        {
        }
    }

    public partial class EssenceRequest : GearRequest
    {
        public EssenceRequest(Characters.Gear.Gear asset) : base(asset)
        {
        }
    }

    /// <summary>The game's catalogue of gear.</summary>
    public partial class GearResource : ScriptableObject
    {
        public static GearResource instance;

        public List<WeaponReference> weapons = new List<WeaponReference>();
        public List<ItemReference> items = new List<ItemReference>();
        public List<EssenceReference> essences = new List<EssenceReference>();
    }

    /// <summary>Common assets: the healing orbs, the death camera, the player prefab.</summary>
    public partial class CommonResource : ScriptableObject
    {
        public static CommonResource instance;

        public Level.Potion smallPotion;
        public Level.Potion mediumPotion;
        public Level.Potion largePotion;
        public RenderTexture deathCamRenderTexture;
        public Character player;
        public Characters.Player.PlayerDieHeadParts playerDieHeadParts;
        public readonly Dictionary<string, Sprite> _keyIcons = new Dictionary<string, Sprite>();

        /// <summary>The icon of a key or button, if the game has one.</summary>
        public bool TryGetKeyIcon(InControl.BindingSource binding, out Sprite sprite, bool outline)
        {
            sprite = null;
            return binding != null && _keyIcons.TryGetValue(binding.ToString(), out sprite) && sprite != null;
        }
    }

    /// <summary>The game's texts per language.</summary>
    public partial class LocalizationStringResource : ScriptableObject
    {
        public static LocalizationStringResource instance;

        public List<Strings> stringsByLanguage = new List<Strings>();

        public partial class Strings
        {
            public string[] strings;
        }
    }

    /// <summary>A map of the game, loaded on demand.</summary>
    public partial class MapReference
    {
        public AssetReference reference;
        public string path;
        public Level.Map.Type type;
        public Level.SpecialMap.Type specialMapType;
        public bool darkEnemy;

        public MapReference(AssetReference reference)
        {
            this.reference = reference;
        }

        public bool empty => reference == null || string.IsNullOrEmpty(reference.AssetGUID);
    }
}

namespace GameResources
{
    /// <summary>The game's texts by key in the current language: the string table's names, and the catalogue's texts.</summary>
    public static partial class Localization
    {
        public static readonly Dictionary<string, string> _strings = new Dictionary<string, string>();

        public static bool TryGetLocalizedString(string key, out string text)
        {
            text = null;
            return key != null && (StandIn.GameTexts.TryGet(key, out text) || _strings.TryGetValue(key, out text));
        }
    }
}
