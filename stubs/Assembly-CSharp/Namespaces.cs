// Stand-in for the game's code (Assembly-CSharp): not the real game. The plugin imports these namespaces
// (`using Runs;`, `using Plugins.Data;`) without naming a type of them, so each
// only has to exist; the one type in each is there for that alone.

namespace Runs
{
    public static partial class RunsNamespace
    {
    }
}

namespace AchievementTrackers
{
    /// <summary>Follows the player's deeds for the game's achievements (a component of the player).</summary>
    public partial class PlayerAchievementTracker : UnityEngine.MonoBehaviour
    {
    }
}

namespace Plugins.Data
{
    public static partial class PluginsDataNamespace
    {
    }
}

namespace Utils
{
    /// <summary>Grabs the characters that touch a trap (one board per trap).</summary>
    public partial class GrabBoard : UnityEngine.MonoBehaviour
    {
        public readonly System.Collections.Generic.List<Characters.Target> _targets = new System.Collections.Generic.List<Characters.Target>();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Add(Characters.Target target)
        {
            if (!_targets.Contains(target)) _targets.Add(target);
        }
    }
}
