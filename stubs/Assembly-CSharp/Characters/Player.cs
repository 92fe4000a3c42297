// Stand-in for the game's code (Assembly-CSharp, namespace Characters.Player: the player's inventories and components): not the real game, only the members this project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Characters.Gear.Items;
using Characters.Gear.Quintessences;
using Characters.Gear.Synergy;
using Characters.Gear.Upgrades;
using Characters.Gear.Weapons;
using Characters.Movements;
using UnityEngine;

namespace Characters.Player
{
    public partial class Inventory : MonoBehaviour
    {
        public WeaponInventory weapon;
        public ItemInventory item;
        public QuintessenceInventory quintessence;
        public UpgradeInventory upgrade;
        public FragmentInventory fragment;
        public Synergy synergy;

        public void UpdateSynergy()
        {
            if (synergy == null || item == null)
            {
                return;
            }
            foreach (var inscription in synergy.inscriptions)
            {
                if (inscription != null)
                {
                    inscription.count = 0;
                }
            }
            foreach (var entry in item.items)
            {
                if (entry == null)
                {
                    continue;
                }
                foreach (var key in new[] { entry.keyword1, entry.keyword2 })
                {
                    var inscription = synergy.inscriptions[key];
                    if (inscription != null)
                    {
                        inscription.count++;
                    }
                }
            }
            // The step: the last whose item count the count and the bonus reach.
            foreach (var inscription in synergy.inscriptions)
            {
                if (inscription == null)
                {
                    continue;
                }
                inscription.step = 0;
                for (var i = 1; i < inscription.steps.Count; i++)
                {
                    if (inscription.count + inscription.bonusCount >= int.Parse(inscription.steps[i]))
                    {
                        inscription.step = i;
                    }
                }
            }
        }
    }

    public partial class WeaponInventory : MonoBehaviour
    {
        public Character owner;
        public Weapon[] weapons = new Weapon[2];
        public int currentIndex;
        public Weapon polymorphWeapon;
        public float _remainCooldown;

        public Weapon current => weapons[currentIndex];
        public Weapon next => weapons[(currentIndex + 1) % weapons.Length];
        public Weapon polymorphOrCurrent => polymorphWeapon != null ? polymorphWeapon : current;

        /// <summary>The swap's cooldown, in seconds at the normal swap cooldown speed.</summary>
        public const float SwapCooldown = 8f;

        /// <summary>Equips the skull at the index: its actions become the owner's, used while it is the current one.</summary>
        public void ForceEquipAt(Weapon weapon, int index)
        {
            weapons[index] = weapon;
            if (weapon != null)
            {
                weapon.owner = owner;
                weapon.state = Characters.Gear.Gear.State.Equipped;
                // Held, it is no longer taken from the ground.
                if (weapon.dropped != null) weapon.dropped.activated = false;
                foreach (var action in weapon.GetComponentsInChildren<Characters.Actions.Action>(true))
                {
                    action.owner = owner;
                    if (!owner.actions.Contains(action)) owner.actions.Add(action);
                }
                weapon.gameObject.SetActive(index == currentIndex);
            }
        }

        public void ChangeWeapon(int index)
        {
            currentIndex = index;
            for (var i = 0; i < weapons.Length; i++)
            {
                if (weapons[i] != null) weapons[i].gameObject.SetActive(i == index);
            }
        }

        /// <summary>Swaps to the other skull, unless the swap is cooling down (and not forced).</summary>
        public bool NextWeapon(bool force)
        {
            var index = (currentIndex + 1) % weapons.Length;
            if (weapons[index] == null || (!force && _remainCooldown > 0))
            {
                return false;
            }
            ChangeWeapon(index);
            _remainCooldown = SwapCooldown;
            return true;
        }

        public void Update()
        {
            _remainCooldown = Mathf.Max(0f, _remainCooldown - Time.deltaTime * (float)owner.stat.GetSwapCooldownSpeed());
        }

        public void Unpolymorph()
        {
            polymorphWeapon = null;
        }
    }

    public partial class ItemInventory : MonoBehaviour
    {
        public Character owner;
        public List<Item> items = new List<Item>();

        /// <summary>Puts new in the place of old.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Change(Item old, Item @new)
        {
            var index = items.IndexOf(old);
            if (index < 0)
            {
                return false;
            }
            ChangeAt(index, @new);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeAt(int index, Item @new)
        {
            var old = items[index];
            items[index] = @new;
            if (@new != null)
            {
                @new.owner = owner;
                @new.state = Characters.Gear.Gear.State.Equipped;
            }
            old?.Discard();
        }

        public void Discard(int index)
        {
            var old = items[index];
            items[index] = null;
            old?.Discard();
        }

        public bool Remove(int index)
        {
            var old = items[index];
            items[index] = null;
            return old != null;
        }

        /// <summary>Moves the held items to the front.</summary>
        public void Trim()
        {
            var held = items.FindAll(entry => entry != null);
            for (var i = 0; i < items.Count; i++)
            {
                items[i] = i < held.Count ? held[i] : null;
            }
        }
    }

    public partial class QuintessenceInventory : MonoBehaviour
    {
        public Character owner;
        public List<Quintessence> items = new List<Quintessence>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Change(Quintessence old, Quintessence @new)
        {
            var index = items.IndexOf(old);
            if (index < 0)
            {
                return false;
            }
            ChangeAt(index, @new);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeAt(int index, Quintessence @new)
        {
            var old = items[index];
            EquipAt(@new, index);
            old?.Discard();
        }

        public void EquipAt(Quintessence quintessence, int index)
        {
            items[index] = quintessence;
            if (quintessence != null)
            {
                quintessence.owner = owner;
                quintessence.state = Characters.Gear.Gear.State.Equipped;
            }
        }

        public void UseAt(int index)
        {
            items[index]?.Use();
        }

        public bool Remove(int index)
        {
            var old = items[index];
            items[index] = null;
            return old != null;
        }
    }

    public partial class FragmentInventory : MonoBehaviour
    {
        public List<Characters.Gear.Gear> fragments = new List<Characters.Gear.Gear>();
    }

    public partial class UpgradeInventory : MonoBehaviour
    {
        public List<UpgradeObject> upgrades = new List<UpgradeObject>();
    }

    /// <summary>The player's death: raised by the player's health when it dies.</summary>
    public partial class HandlePlayerDeath : MonoBehaviour
    {
        public Character _player;

        public void Start()
        {
            if (_player != null && _player.health != null) _player.health.onDiedTryCatch += OnPlayerDied;
        }

        /// <summary>The death camera and, once the body has fallen, the result screen.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPlayerDied()
        {
            StartCoroutine(CShowResult());
        }

        public IEnumerator CShowResult()
        {
            // The death is counted in the save, and the run is over: the save holds it no more.
            Data.GameData.Progress.deaths++;
            Data.GameData.Progress.SaveAll();
            Data.GameData.Save.instance.hasSave = false;
            Data.GameData.Save.instance.SaveAll();
            Singletons.PersistentSingleton<Platforms.PlatformManager>.Instance.SaveDataToFile();
            yield return new WaitForSeconds(1f);
            Scenes.GameBase scene = Scenes.Scene<Scenes.GameBase>.instance;
            scene.camera.GetComponent<PlayerCameraController>().RenderDeathCamera();
            scene.uiManager.gameResult.Show();
        }
    }

    public partial class PlayerCriticalEffect : MonoBehaviour
    {
        public Character _character;
        public Characters.Operations.Fx.Vignette _vignette;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnGaveDamage(ITarget target, in Damage tookDamage)
        {
            if (tookDamage.critical && _vignette != null)
            {
                _vignette.Run(_character);
            }
        }
    }

    public partial class PlayerDieHeadParts : MonoBehaviour
    {
        public DroppedParts parts;
        public Sprite sprite;
    }

    /// <summary>A part thrown from a dead body.</summary>
    public partial class DroppedParts : MonoBehaviour
    {
        public PoolObject poolObject;

        public void Initialize(Push push, float multiplier, bool interpolate)
        {
        }
    }

    /// <summary>Counts the run's play time for its result.</summary>
    public partial class PlayerGameResultDataTracker : MonoBehaviour
    {
        public float _playTime;

        /// <summary>A run's chapter counts on; outside one (the castle), the count starts again.</summary>
        public void Update()
        {
            if (Singletons.Singleton<Services.Service>.Instance.levelManager.currentChapter.currentStage == null)
            {
                _playTime = 0;
                return;
            }
            // A run continued from the save counts on from its saved time.
            _playTime = Mathf.Max(_playTime, Data.GameData.Progress.playTime) + Time.deltaTime;
            Data.GameData.Progress.playTime = (int)_playTime;
        }
    }

    /// <summary>Counts the run's kills by the player for its result.</summary>
    public partial class PlayerKillCounter : MonoBehaviour
    {
        public Character _character;

        public void Start()
        {
            _character.onKilled += OnKilled;
        }

        public void OnKilled(ITarget target, ref Damage damage)
        {
            Data.GameData.Progress.kills++;
            if (target.character.type == Character.Type.Boss) Data.GameData.Progress.bossKills++;
            if (target.character.type == Character.Type.Named || target.character.type == Character.Type.Adventurer) Data.GameData.Progress.eliteKills++;
        }
    }

    public partial class PlayerEasyModeBuff : MonoBehaviour
    {
    }
}
