// Stand-in for the game's code (Assembly-CSharp, namespaces Characters.Gear.Synergy.*): not the real game, only the members this project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Characters.Gear.Synergy.Inscriptions;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Characters.Gear.Synergy
{
    /// <summary>One value per enum key, kept in key order, as the game's enum arrays.</summary>
    public partial class EnumArray<TEnum, T> : IEnumerable<T> where TEnum : struct, Enum
    {
        public readonly TEnum[] Keys;
        public readonly T[] Array;

        public EnumArray()
        {
            Keys = (TEnum[])Enum.GetValues(typeof(TEnum));
            Array = new T[Keys.Length];
        }

        public int Count => Array.Length;

        public T this[TEnum key]
        {
            get { return Array[System.Array.IndexOf(Keys, key)]; }
            set { Array[System.Array.IndexOf(Keys, key)] = value; }
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Array).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class InscriptionSettings
    {
        public AssetReference reference;
        /// <summary>The item count each step needs, from step 0 on.</summary>
        public string[] steps = new string[0];
    }

    public partial class InscriptionSettingsByKey : EnumArray<Inscription.Key, InscriptionSettings>
    {
    }

    public partial class SynergySettings : ScriptableObject
    {
        public InscriptionSettingsByKey settings = new InscriptionSettingsByKey();
    }

    public partial class Synergy : MonoBehaviour
    {
        public SynergySettings _synergySettings;
        public EnumArray<Inscription.Key, Inscription> inscriptions = new EnumArray<Inscription.Key, Inscription>();

        /// <summary>An inscription for each key of the settings, with its steps.</summary>
        public void Initialize(Character character)
        {
            foreach (Inscription.Key key in Inscription.keys)
            {
                InscriptionSettings settings = key == Inscription.Key.None ? null : _synergySettings?.settings[key];
                if (settings == null) continue;
                Inscription inscription = new Inscription();
                inscription.Initialize(key, settings, character);
                inscription.steps.AddRange(settings.steps);
                inscriptions[key] = inscription;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy()
        {
            foreach (var inscription in inscriptions)
            {
                inscription?.UnloadReference();
            }
        }
    }
}

namespace Characters.Gear.Synergy.Inscriptions
{
    public partial class Inscription
    {
        public enum Key
        {
            None,
            FairyTale,
            ThreeBrave,
            Landfall,
            WarlockLv3,
            RagnarokCounter,
        }

        public static readonly Key[] keys = (Key[])Enum.GetValues(typeof(Key));

        public Key key;
        public InscriptionSettings settings;
        public Character character;
        public AsyncOperationHandle<GameObject> _handle;
        public List<string> steps = new List<string>();
        public int count;
        public int bonusCount;
        public int step;
        public bool isSuper;
        public bool canBeSuperType;

        public string name => key.ToString();
        public bool isMaxStep => steps.Count > 0 && step >= steps.Count - 1;

        public void Initialize(Key key, InscriptionSettings settings, Character character)
        {
            this.key = key;
            this.settings = settings;
            this.character = character;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadReference()
        {
            if (settings == null || settings.reference == null || !settings.reference.RuntimeKeyIsValid())
            {
                return;
            }
            _handle = Addressables.LoadAssetAsync<GameObject>(settings.reference.RuntimeKey);
        }

        public void UnloadReference()
        {
            if (_handle.IsValid())
            {
                Addressables.Release(_handle);
            }
            _handle = default;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetDescription(int step)
        {
            return GameResources.Localization.TryGetLocalizedString("synergy/key/" + key + "/desc/" + step, out string text) ? text : "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetSuperDescription()
        {
            return GetSuperDescription(key);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetSuperDescription(Key key)
        {
            return "";
        }

        public static string GetName(Key key)
        {
            return key.ToString();
        }

        public static Sprite GetActiveIcon(Key key)
        {
            return null;
        }
    }

    public partial class FairyTale : MonoBehaviour
    {
        public Character character;
        public Transform _oberonSlot;
        public AssetReference _oberonReference;
        public AssetReference _darkOberonReference;
        public AssetReference _superLightOberonReference;
        public AssetReference _superDarkOberonReference;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Spawn(AssetReference reference)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Release()
        {
        }
    }
}

namespace Characters.Gear.Synergy.Inscriptions.FairyTaleSummon
{
    public partial class Oberon : MonoBehaviour
    {
        public Character owner;
        public Transform slot;

        public void Initialize(Character owner, Transform slot)
        {
            this.owner = owner;
            this.slot = slot;
        }
    }
}
