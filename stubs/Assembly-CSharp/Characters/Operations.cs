// Stand-in for the game's code (Assembly-CSharp, namespaces Characters.Operations.*): not the real game, only the members this project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Characters.Operations
{
    public partial class HitInfo
    {
    }

    public abstract partial class CharacterOperation : MonoBehaviour
    {
        public virtual void Run(Character owner)
        {
        }

        public virtual void Stop()
        {
        }
    }
}

namespace Characters.Operations.Fx
{
    public partial class Vignette : Characters.Operations.CharacterOperation
    {
    }
}
