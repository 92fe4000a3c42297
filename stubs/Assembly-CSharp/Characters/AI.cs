// Stand-in for the game's code (Assembly-CSharp, namespaces Characters.AI.*): not the real game, only the members this project calls.
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Characters.AI
{
    public partial class AIController : MonoBehaviour
    {
        public Character character;
        public Character target { get; set; }
    }
}
