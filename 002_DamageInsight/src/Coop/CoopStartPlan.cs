using DamageInsight.Coop.Net;
using DamageInsight.Coop.Testing;

namespace DamageInsight.Coop;

/// <summary>What CoopStartPilot should do with one launch options line, decided once.</summary>
public sealed class CoopStartPlan
{
    public string Reason = "";
    public CoopStartKind Kind;
    public CoopTransportKind Transport;
    public int Port;
    public LagSettings Lag;
    public Outage Drop;
    public bool NeedsSaveIsolation;

    public bool Starts => Kind != CoopStartKind.None;

    public static CoopStartPlan From(CoopLaunch launch)
    {
        // Transport and port are copied before the role check, so an off plan still reports them.
        var plan = new CoopStartPlan { Transport = launch.Transport, Port = launch.Port, NeedsSaveIsolation = launch.IsTestCopy };
        if (launch.Role == CoopRole.None) return plan.Off("no co-op start option");
        switch (launch.Transport)
        {
            // A role without a transport is treated as UDP: goto case runs the Udp branch with the
            // transport already switched.
            case CoopTransportKind.None:   // co-op implies UDP so a bare role switch works
                plan.Transport = CoopTransportKind.Udp;
                goto case CoopTransportKind.Udp;
            case CoopTransportKind.Steam:  // Steam co-op starts from an invite
                return plan.Off("Steam co-op starts from an invite, not from start options");
            // default is reached only when no case matches, whatever its position in the switch.
            // That covers loopback and any other kind.
            default:   // the loopback transport only works in one process
                return plan.Off("the loopback transport only works inside one game (tests)");
            case CoopTransportKind.Udp:
                plan.Kind = launch.Role == CoopRole.Host ? CoopStartKind.Host : CoopStartKind.Join;
                // Lag stays null unless simulation is asked for; ToString relies on that null.
                if (launch.SimulatesLag)
                    plan.Lag = new LagSettings
                        { DelayMs = launch.LagMs, JitterMs = launch.JitterMs, LossPercent = launch.LossPercent };
                plan.Drop = launch.Drop;
                return plan;
        }
    }

    /// <summary>
    /// Returns this so From can return an off plan in one step.
    /// </summary>
    private CoopStartPlan Off(string reason) { Kind = CoopStartKind.None; Reason = reason; return this; }

    public override string ToString()
    {
        if (!Starts) return "off (" + Reason + ")";
        // For example: "host over udp :7777, simulated lag 120 ms +-30 ms, 2.5% loss". Loss 3.0
        // prints as "3".
        return $"{Kind.ToString().ToLowerInvariant()} over {Transport.ToString().ToLowerInvariant()} :{Port}" +
               (Lag == null ? "" : $", simulated lag {Lag.DelayMs:0} ms +-{Lag.JitterMs:0} ms, {Lag.LossPercent:0.#}% loss") +
               (Drop == null ? "" : ", " + Drop);
    }
}
