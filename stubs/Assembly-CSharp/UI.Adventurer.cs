// Stand-in for the game's code (Assembly-CSharp), namespace UI.Adventurer: not the real game, only the members this project calls.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace UI.Adventurer
{
    /// <summary>Names an adventurer party from the game's name pool.</summary>
    public partial class AdventurerNamePool : MonoBehaviour
    {
        public static readonly string[] _names = { "Aldous", "Brienne", "Corvin" };

        public TMPro.TMP_Text _text;

        /// <summary>The name plate reads a name from the pool.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable()
        {
            if (_text != null) _text.text = _names[Random.Range(0, _names.Length)];
        }
    }
}
