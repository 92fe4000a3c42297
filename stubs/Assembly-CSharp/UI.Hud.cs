// Stand-in for the game's code (Assembly-CSharp), namespace UI.Hud: not the real game, only the members this project calls.
using System.Runtime.CompilerServices;
using Characters;
using System.Collections.Generic;
using Characters.Player;
using UnityEngine;

namespace UI.Hud
{
    /// <summary>The health bars of the dark enemies in the room.</summary>
    public partial class DarkEnemyHealthbarController : MonoBehaviour
    {
        public List<Character> attached = new List<Character>();
    }

    /// <summary>The head-up display: health, skills, swap cooldown, boss bars.</summary>
    public partial class HeadupDisplay : MonoBehaviour
    {
        public bool visible = true;
        public UnityEngine.UI.Image _changeWeaponCooldown;
        public WeaponInventory _weaponInventory;
        public Character _character;
        public ActionIcon[] _skills = new ActionIcon[0];
        public BossHealthbarController bossHealthBar;
        public DarkEnemyHealthbarController darkEnemyHealthBar;

        /// <summary>The skill icon shows the cooldown of the skill of the skull in hand.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (_skills.Length > 0 && _weaponInventory != null)
                _skills[0].cooldown = _weaponInventory.current != null && _weaponInventory.current.currentSkills.Count > 0 ? _weaponInventory.current.currentSkills[0].action.cooldown : null;
        }
    }
}
