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

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
        }
    }
}
