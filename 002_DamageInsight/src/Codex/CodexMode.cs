using Hardmode;
using Singletons;

namespace DamageInsight.Codex
{
    /// <summary>Which of the game's modes is being played.</summary>
    public static class CodexMode
    {
        /// <summary>True while the Dark Mirror is on.</summary>
        public static bool DarkMirrorNow
        {
            get
            {
                try { return Singleton<HardmodeManager>.Instance?.hardmode ?? false; }
                catch (System.Exception) { return false; }
            }
        }
    }
}
