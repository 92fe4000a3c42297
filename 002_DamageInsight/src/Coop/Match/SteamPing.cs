namespace DamageInsight.Coop.Match
{
    using System;

    /// <summary>Steam's own measurements: where this machine is, and the estimate to a given location.
    ///
    /// MatchClient takes the estimate as a delegate, so none of this is needed to test anything. A -1 means Steam does not know yet —
    /// the server's 250 ms guess then stands in, as it does for anyone who sends no location at all.</summary>
    internal static class SteamPing
    {
        /// <summary>This machine's ping location string, or "" while Steam has no data yet.</summary>
        public static string LocalLocation()
        {
            try
            {
                // Without a running Steam client there is no location. The empty string leaves the
                // server to its own guess.
                if (!Steamworks.SteamAPI.IsSteamRunning()) return "";
                Steamworks.SteamNetworkPingLocation_t location;
                float age = Steamworks.SteamNetworkingUtils.GetLocalPingLocation(out location);
                // A negative age means no local location has been measured yet.
                if (age < 0)
                {
                    // No data yet — ask for a measurement so a later try has it.
                    Steamworks.SteamNetworkingUtils.CheckPingDataUpToDate(60f);
                    return "";
                }
                // 1024 is the buffer size given for the location string.
                Steamworks.SteamNetworkingUtils.ConvertPingLocationToString(ref location, out string text, 1024);
                return text ?? "";
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[Coop] matchmaking: no Steam ping location (" + e.GetType().Name + ": " + e.Message + ")"); return ""; }
        }

        /// <summary>Start Steam's measurement now rather than at the first join.</summary>
        public static void WarmUp()
        {
            // 60 s is the oldest ping data Steam should treat as current.
            try { if (Steamworks.SteamAPI.IsSteamRunning()) Steamworks.SteamNetworkingUtils.CheckPingDataUpToDate(60f); }
            catch (Exception e) { Plugin.Log?.LogWarning("[Coop] matchmaking: Steam's ping measurement didn't start (" + e.GetType().Name + ")"); }
        }

        /// <summary>Steam's estimated round trip from this machine to the named location, in milliseconds; -1 when there is none.</summary>
        public static int Estimate(string pingLocation)
        {
            if (string.IsNullOrEmpty(pingLocation)) return -1;
            Steamworks.SteamNetworkPingLocation_t location;
            try
            {
                if (!Steamworks.SteamAPI.IsSteamRunning() || !Steamworks.SteamNetworkingUtils.ParsePingLocationString(pingLocation, out location)) return -1;
                int ms = Steamworks.SteamNetworkingUtils.EstimatePingTimeFromLocalHost(ref location);
                // Steam's negative results fold into -1, the single unknown value that MatchClient
                // tests for.
                return ms < 0 ? -1 : ms;
            }
            catch (Exception) { return -1; }
        }
    }
}
