namespace DamageInsight.Coop
{
    /// <summary>
    /// How a shared run is started on this machine.
    /// </summary>
    public enum CoopStartKind
    {
        /// <summary>
        /// Zero, so a default value means no shared run is being started.
        /// </summary>
        None,
        Host,
        Join,
    }
}
