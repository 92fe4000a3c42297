// Stand-in for the game's code (Assembly-CSharp), namespace UI.Adventurer: not the real game, only the members this project calls.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace UI.Adventurer
{
    /// <summary>Names an adventurer party from the game's name pool.</summary>
    public partial class AdventurerNamePool : MonoBehaviour
    {
        public TMPro.TMP_Text _text;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable()
        {
        }
    }
}
