// Stand-in for the game's code (Assembly-CSharp), namespace UI.Hud: not the real game, only the members this project calls.
using System.Runtime.CompilerServices;
using Characters;
using Characters.Player;
using UnityEngine;

namespace UI.Hud
{
    /// <summary>The head-up display: health, skills, swap cooldown, boss bars.</summary>
    public partial class HeadupDisplay : MonoBehaviour
    {
        public bool visible = true;
        public UnityEngine.UI.Image _changeWeaponCooldown;
        public WeaponInventory _weaponInventory;
        public Character _character;
        public ActionIcon[] _skills = new ActionIcon[0];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
        }
    }
}
