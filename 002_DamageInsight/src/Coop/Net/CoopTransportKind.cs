namespace DamageInsight.Coop.Net
{
    /// <summary>
    /// The transport a launcher start option names (--…-transport udp|steam|loopback). None and
    /// Auto are the same value: no transport was chosen, and a co-op role then means UDP.
    /// </summary>
    public enum CoopTransportKind
    {
        None,
        Auto = None,
        Udp,
        Steam,
        Loopback,
    }
}
