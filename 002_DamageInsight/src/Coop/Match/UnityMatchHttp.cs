namespace DamageInsight.Coop.Match
{
    using System;
    using System.Collections;
    using System.Text;
    using UnityEngine;
    using UnityEngine.Networking;

    /// <summary>MatchClient's carrier: a coroutine on the game's own MonoBehaviour, and the answer back through Guard.Run.
    /// Every failure inside a coroutine would otherwise surface from Unity's message loop instead.</summary>
    internal sealed class UnityMatchHttp : IMatchHttp
    {
        readonly MonoBehaviour _host;
        readonly Func<string> _server;

        public UnityMatchHttp(MonoBehaviour host, Func<string> server)
        {
            _host = host;
            _server = server;
        }

        public void Send(string method, string path, string body, int timeoutSeconds, Action<long, string> done)
        {
            // With no host the request is not sent, and done is never called.
            if (_host == null) return;
            // Trailing slashes are trimmed from the server base because every path begins with
            // one.
            _host.StartCoroutine(Run(method, (_server() ?? "").TrimEnd('/') + path, body, timeoutSeconds, done));
        }

        static IEnumerator Run(string method, string url, string body, int timeout, Action<long, string> done)
        {
            using (var request = new UnityWebRequest(url, method))
            {
                request.downloadHandler = new DownloadHandlerBuffer();
                if (body != null)
                {
                    request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                    request.SetRequestHeader("Content-Type", "application/json");
                }
                request.timeout = timeout;
                request.SetRequestHeader("User-Agent", "SkulInsight/" + MyPluginInfo.PLUGIN_VERSION);
                yield return request.SendWebRequest();
                // Only a completed exchange carries a status code. Connection and data-processing
                // errors report 0, which MatchClient reads as offline at join and as a retry while
                // polling.
                long code = request.result == UnityWebRequest.Result.Success
                    || request.result == UnityWebRequest.Result.ProtocolError
                    ? request.responseCode : 0;
                // The body is read for error codes too, because refusal details are carried in it.
                string text = request.downloadHandler?.text ?? "";
                // Inside a coroutine: a throw here surfaces from Unity's message loop rather than at our caller, so it is guarded at the answer itself.
                Guard.Run("Co-op matchmaking (answer)", () => done(code, text));
            }
        }
    }
}
