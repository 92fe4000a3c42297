using System;

namespace DamageInsight.Coop.Match
{
    /// <summary>
    /// Sends requests to the match server. One call, one answer:
    /// <paramref name="done"/> gets the status code and the body.
    /// </summary>
    public interface IMatchHttp
    {
        /// <summary>
        /// Send itself returns nothing; done is the only way the result comes back.
        /// </summary>
        void Send(string method, string path, string body, int timeoutSeconds, System.Action<long, string> done);
    }
}
