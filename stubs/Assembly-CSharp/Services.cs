// Stand-in for the game's code (Assembly-CSharp), namespace Services: not the real game, only the members this project calls.
using Characters;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.Generic;
using Level;
using Singletons;
using UnityEngine;
using UnityEngine.UI;

namespace Services
{
    /// <summary>The game's service object: holds the level manager and the other run-wide managers.</summary>
    public partial class Service : Singleton<Service>
    {
        /// <summary>Set while the application quits.</summary>
        public static bool quitting;

        public LevelManager levelManager;
        public GearManager gearManager;
        public FadeInOut fadeInOut;
        public FloatingTextSpawner floatingTextSpawner;

        public void OnApplicationQuit()
        {
            quitting = true;
        }
    }

    /// <summary>Keeps the gear instances of the run.</summary>
    public partial class GearManager : MonoBehaviour
    {
        public readonly List<Characters.Gear.Weapons.Weapon> _weapons = new List<Characters.Gear.Weapons.Weapon>();
        public readonly List<Characters.Gear.Items.Item> _items = new List<Characters.Gear.Items.Item>();
        public readonly List<Characters.Gear.Quintessences.Quintessence> _essences = new List<Characters.Gear.Quintessences.Quintessence>();

        public void UnregisterWeaponInstance(Characters.Gear.Weapons.Weapon weapon) => _weapons.Remove(weapon);

        public void UnregisterItemInstance(Characters.Gear.Items.Item item) => _items.Remove(item);

        public void UnregisterEssenceInstance(Characters.Gear.Quintessences.Quintessence essence) => _essences.Remove(essence);
    }

    /// <summary>The black screen between maps.</summary>
    public partial class FadeInOut : MonoBehaviour
    {
        public Image _fadeBackground;
        public LoadingScreen _loadingScreen;

        public IEnumerator CFadeOut()
        {
            FadeOutImmediately();
            yield break;
        }

        public IEnumerator CFadeIn()
        {
            if (_fadeBackground != null) _fadeBackground.color = new Color(0f, 0f, 0f, 0f);
            yield break;
        }

        public void FadeOutImmediately()
        {
            if (_fadeBackground != null) _fadeBackground.color = new Color(0f, 0f, 0f, 1f);
        }
    }

    /// <summary>The loading screen shown over the fade.</summary>
    public partial class LoadingScreen : MonoBehaviour
    {
    }

    /// <summary>Spawns the floating texts over characters: each on the spawner's canvas for a second.</summary>
    public partial class FloatingTextSpawner : MonoBehaviour
    {
        public Canvas _canvas;

        public void SpawnBuff(string text, Vector3 position, string colorValue)
        {
            if (_canvas == null)
            {
                _canvas = new GameObject("FloatingText").AddComponent<Canvas>();
                _canvas.transform.SetParent(transform, false);
            }
            TMPro.TextMeshProUGUI floating = new GameObject("Text").AddComponent<TMPro.TextMeshProUGUI>();
            floating.transform.SetParent(_canvas.transform, false);
            floating.transform.position = position;
            floating.text = text;
            Destroy(floating.gameObject, 1f);
        }

        /// <summary>The number of a hit, where it landed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnDamage(Damage damage)
        {
            SpawnBuff(System.Math.Ceiling(damage.amount).ToString(System.Globalization.CultureInfo.InvariantCulture), (Vector3)damage.hitPoint, "#FFFFFF");
        }
    }
}
