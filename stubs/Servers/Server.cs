// A small local replacement of the mod's own server and of the mod catalogue, on 127.0.0.1: not the real servers.
// It keeps what it is sent and answers from it. Each area (daily runs, reports, co-op matchmaking, the catalogue)
// adds its routes in its own file through Route().
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Servers
{
    /// <summary>One request as a route sees it.</summary>
    public sealed class Req
    {
        public string Method;
        public string Path;
        public Dictionary<string, string> Query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = Array.Empty<byte>();
        public string Text => Encoding.UTF8.GetString(Body);
        public string Q(string key) => Query.TryGetValue(key, out var v) ? v : null;
    }

    /// <summary>What a route answers.</summary>
    public sealed class Answer
    {
        public int Status = 200;
        public string ContentType = "application/json";
        public byte[] Body = Array.Empty<byte>();

        public static Answer Json(string json, int status = 200) => new Answer { Status = status, Body = Encoding.UTF8.GetBytes(json) };
        public static Answer Bytes(byte[] body, string type) => new Answer { Body = body, ContentType = type };
        public static Answer Error(int status, string message) => Json("{\"error\":" + System.Text.Json.JsonSerializer.Serialize(message) + "}", status);
    }

    public static partial class Server
    {
        static readonly Dictionary<string, Func<Req, Answer>> Routes = new Dictionary<string, Func<Req, Answer>>();
        static readonly object Gate = new object();

        /// <summary>The folder of catalogue packages the server is given (--packages).</summary>
        public static string PackagesFolder;

        /// <summary>Adds a route: method and path, e.g. ("GET", "/api/daily").</summary>
        public static void Route(string method, string path, Func<Req, Answer> handler)
        {
            Routes[method.ToUpperInvariant() + " " + path] = handler;
        }

        static partial void MapDaily();
        static partial void MapReports();
        static partial void MapMatch();
        static partial void MapCatalogue();

        /// <summary>Starts listening on the prefix (e.g. http://127.0.0.1:5077/) and answers in the background.</summary>
        public static HttpListener Start(string prefix)
        {
            lock (Gate)
            {
                if (Routes.Count == 0)
                {
                    MapDaily();
                    MapReports();
                    MapMatch();
                    MapCatalogue();
                }
            }
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { break; }
                    _ = Task.Run(() => Serve(context));
                }
            });
            return listener;
        }

        /// <summary>Answers one request (public so that a route can be called without a socket).</summary>
        public static Answer Handle(Req req)
        {
            Func<Req, Answer> handler;
            if (!Routes.TryGetValue(req.Method + " " + req.Path, out handler))
            {
                // A route may end in '*' to take every path below it.
                handler = Routes.Where(r => r.Key.EndsWith("*") && (req.Method + " " + req.Path).StartsWith(r.Key.TrimEnd('*')))
                    .OrderByDescending(r => r.Key.Length).Select(r => r.Value).FirstOrDefault();
            }
            if (handler == null)
                return Answer.Error(404, "no route " + req.Method + " " + req.Path);
            try
            {
                // Long polls wait outside the lock; a route takes the lock for its own state.
                return handler(req);
            }
            catch (Exception e)
            {
                return Answer.Error(400, e.Message);
            }
        }

        /// <summary>The lock every route holds while it reads or changes the kept state.</summary>
        public static object State => Gate;

        static void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var req = new Req { Method = request.HttpMethod.ToUpperInvariant(), Path = request.Url.AbsolutePath };
            foreach (string key in request.QueryString.Keys)
            {
                if (key != null)
                    req.Query[key] = request.QueryString[key];
            }
            foreach (string key in request.Headers.Keys)
                req.Headers[key] = request.Headers[key];
            using (var body = new MemoryStream())
            {
                request.InputStream.CopyTo(body);
                req.Body = body.ToArray();
            }
            var answer = Handle(req);
            try
            {
                context.Response.StatusCode = answer.Status;
                context.Response.ContentType = answer.ContentType;
                context.Response.ContentLength64 = answer.Body.Length;
                context.Response.OutputStream.Write(answer.Body, 0, answer.Body.Length);
                context.Response.Close();
            }
            catch (Exception) { }
        }

        public static int Main(string[] args)
        {
            var port = 5077;
            for (var i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--port")
                    port = int.Parse(args[i + 1]);
                else if (args[i] == "--packages")
                    PackagesFolder = args[i + 1];
            }
            var prefix = "http://127.0.0.1:" + port + "/";
            Start(prefix);
            Console.WriteLine("Servers: listening on " + prefix + " (routes: " + Routes.Count + "); Ctrl+C stops it.");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            return 0;
        }
    }
}
