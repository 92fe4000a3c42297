using Mono.Cecil;
using Mono.Cecil.Cil;

namespace DamageInsight.Preloader
{
    /// <summary>
    /// Which player a read of the player means.
    /// </summary>
    public enum PlayerReadKind
    {
        Local,
        Owner,
        Target,
        World,
    }

    /// <summary>
    /// One read of the player in the game's code: where it is written and how it was classified.
    /// </summary>
    public sealed class PlayerReadSite
    {
        /// <summary>Local when no rule decided.</summary>
        public PlayerReadKind Kind { get; set; }

        /// <summary>False when no rule of PlayerReadRules decided the kind.</summary>
        public bool Classified { get; set; }

        /// <summary>"Namespace.Type::Method", with "#2", "#3", ... for the later reads of the same method.</summary>
        public string Key { get; set; }

        /// <summary>The class the read was written in, out of closures and coroutines.</summary>
        public TypeDefinition ClassType { get; set; }

        /// <summary>The method the read was written in, out of lambdas and coroutines.</summary>
        public string SourceMethod { get; set; }

        /// <summary>The instruction that loads the player.</summary>
        public Instruction Instruction { get; set; }
    }
}
