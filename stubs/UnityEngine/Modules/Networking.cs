// Stand-in for Unity's UnityEngine.Networking (UnityWebRequest and its handlers): not the real engine. Requests are
// real HTTP through HttpClient. A fixed address in the calling code is not changed there: the environment variable
// UNITY_STANDIN_URLS ("from=to;from=to") maps URL prefixes, so that a run reaches local servers.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public abstract class DownloadHandler
    {
        internal byte[] received;

        public byte[] data => received;

        /// <summary>
        /// Unity decodes by the charset named in the response's Content-Type and falls back to
        /// UTF-8. This stub always uses UTF-8.
        /// </summary>
        public string text => received == null ? string.Empty : Encoding.UTF8.GetString(received);
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public abstract class UploadHandler
    {
        internal byte[] payload;

        public byte[] data => payload;
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            payload = data;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequest request;

        // The answer arrives on another thread; the operation finishes (and raises completed) where it is next looked at.
        public override bool isDone
        {
            get
            {
                if (request.isDone)
                {
                    Finish();
                }
                return base.isDone;
            }
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        public const string kHttpVerbPOST = "POST";

        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();

        private volatile bool done;

        private UnityWebRequestAsyncOperation operation;

        private readonly string url;

        private readonly string method;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UploadHandler uploadHandler { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        // Seconds; 0 waits as long as the answer takes.
        public int timeout { get; set; }

        public Result result { get; private set; } = Result.InProgress;

        public string error { get; private set; }

        public long responseCode { get; private set; }

        public bool isDone => done;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public void SetRequestHeader(string name, string value)
        {
            headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be changed");
            }
            operation = new UnityWebRequestAsyncOperation { request = this };
            Task.Run(Send);
            return operation;
        }

        private async Task Send()
        {
            using var cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method), MapUrl(url));
                if (uploadHandler?.data != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.data);
                    message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/octet-stream");
                }
                foreach (var header in headers)
                {
                    if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        if (message.Content != null)
                        {
                            message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(header.Value);
                        }
                    }
                    else
                    {
                        message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                using var response = await Client.SendAsync(message, cancel.Token).ConfigureAwait(false);
                var body = await response.Content.ReadAsByteArrayAsync(cancel.Token).ConfigureAwait(false);
                responseCode = (long)response.StatusCode;
                if (downloadHandler != null)
                {
                    downloadHandler.received = body;
                }
                if (responseCode >= 400)
                {
                    result = Result.ProtocolError;
                    error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                }
                else
                {
                    result = Result.Success;
                }
            }
            catch (OperationCanceledException)
            {
                result = Result.ConnectionError;
                error = "Request timeout";
            }
            catch (Exception)
            {
                result = Result.ConnectionError;
                // Every failure other than a timeout gets this one message, while Unity names the
                // particular cause, such as a host that cannot be resolved.
                error = "Cannot connect to destination host";
            }
            finally
            {
                done = true;
            }
        }

        // The first mapping whose "from" starts the URL replaces that prefix with its "to".
        internal static string MapUrl(string url)
        {
            var map = System.Environment.GetEnvironmentVariable("UNITY_STANDIN_URLS");
            if (string.IsNullOrEmpty(map) || url == null)
            {
                return url;
            }
            foreach (var pair in map.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var at = pair.IndexOf('=');
                if (at > 0 && url.StartsWith(pair.Substring(0, at), StringComparison.OrdinalIgnoreCase))
                {
                    // The index of '=' is also the length of "from", so the rest of the URL after
                    // that prefix is kept. The mapping "ab=xyz" turns "abc" into "xyzc".
                    return pair.Substring(at + 1) + url.Substring(at);
                }
            }
            return url;
        }

        /// <summary>
        /// Unity's Dispose aborts the request and frees its handlers. This one does nothing, so a
        /// request that has been sent runs on to its end.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
