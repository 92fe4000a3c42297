using System;
using DamageInsight.Recording;
using UnityEngine;

namespace DamageInsight.History
{
    // Hooks for resolving encyclopedia entries to perishable game data.
    // Each hook returns an empty result until it is replaced.
    public sealed class RunLookup
    {
        /// <summary>
        /// Each hook is a public field, so the game side swaps in a resolver by plain assignment.
        /// </summary>
        public Func<string, string> Name = _ => null; // stat ref -> current display name
        public Func<string, bool> HasPage = _ => false; // actor ref -> wiki data exists
        public Func<string, (GearGroup group, string name)?> Origin = _ => null; // stat ref -> backpack origin
        public Func<string, string> StatName = _ => null; // stat ref -> lowercase stat name (localization fallback)
        /// <summary>
        /// Title defaults to an empty string rather than null like the other string hooks, so
        /// callers can use it directly without a null check.
        /// </summary>
        public Func<string, string> Title = _ => "";
    }
}
