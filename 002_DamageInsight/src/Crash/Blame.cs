namespace DamageInsight.Crash
{
    /// <summary>
    /// Whose code an error or a freeze was in. The numeric order puts the most telling highest:
    /// the verdicts sort by it in descending order, so the mod's own code comes first and an
    /// unclassified error (None, the default of a Classification) last.
    /// </summary>
    public enum Blame
    {
        None = 0,
        Game = 1,
        OtherMod = 2,
        Hooked = 3,
        Mod = 4,
    }
}
