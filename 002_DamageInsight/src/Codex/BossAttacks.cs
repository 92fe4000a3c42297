using System.Collections.Generic;
using System.Linq;
using Characters;

namespace DamageInsight.Codex
{
    /// <summary>A character's attacks: each with its label and its steps (the action and its motions).</summary>
    public sealed class AttackGraph
    {
        public sealed class Attack
        {
            public string Label = "";
            /// <summary>The objects the attack is made of: its action first, then the action's motions.</summary>
            public readonly List<object> Steps = new List<object>();
        }

        public readonly List<Attack> Attacks = new List<Attack>();
    }

    /// <summary>A boss's move list, read from the actions its object holds.</summary>
    public static class BossAttacks
    {
        /// <summary>Every action of the boss (its own and its parts'), one attack each.</summary>
        public static AttackGraph Of(Character boss)
        {
            var graph = new AttackGraph();
            if (boss == null) return graph;
            foreach (Characters.Actions.Action action in boss.GetComponentsInChildren<Characters.Actions.Action>(true))
            {
                if (action == null) continue;
                var attack = new AttackGraph.Attack { Label = OwnerNames.Humanize(action.name) };
                attack.Steps.Add(action);
                attack.Steps.AddRange(action.motions.Where(m => m != null));
                graph.Attacks.Add(attack);
            }
            return graph;
        }

        /// <summary>The attacks a move list shows: those that move (have a motion), each label once.</summary>
        public static IEnumerable<AttackGraph.Attack> Shown(AttackGraph graph) =>
            (graph?.Attacks ?? new List<AttackGraph.Attack>())
                .Where(a => a.Steps.OfType<Characters.Actions.Motion>().Any())
                .GroupBy(a => a.Label).Select(g => g.First());
    }
}
