using Characters;
using Characters.Abilities;
using Characters.Movements;
using GameResources;
using UnityEngine;
using DamageInsight.Crash;
using DamageInsight.Recording;

namespace DamageInsight.Coop
{
    /// <summary>
    /// What to do about a teammate whose snapshots fell behind.
    /// </summary>
    public enum CatchUpStep
    {
        /// <summary>
        /// InStep is zero, so a default CatchUpStep asks for nothing to be done.
        /// </summary>
        InStep,
        Wait,
        Jump,
        GiveUp,
        WaitInCastle,
    }
}
