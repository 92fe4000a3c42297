// Stand-in for Steamworks.NET's SteamAPI, ids and callbacks: not the real Steam API, only the members this project calls.
// One signed-in user (STEAM_STANDIN_ID / STEAM_STANDIN_NAME); callbacks and call results are queued and handed out by
// SteamAPI.RunCallbacks, which the game calls once a frame.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamAPI
    {
        private static bool _running;

        /// <summary>Signs the user in and joins this machine's meeting place (see Machine). True when it worked.</summary>
        public static bool Init()
        {
            if (_running)
            {
                return true;
            }
            Machine.Start();
            _running = true;
            AppDomain.CurrentDomain.ProcessExit += (sender, args) => Shutdown();
            return true;
        }

        public static void Shutdown()
        {
            if (!_running)
            {
                return;
            }
            _running = false;
            SteamMatchmaking.LeaveAll();
            Machine.Stop();
        }

        /// <summary>Takes in what other processes sent, then hands out the queued callbacks and call results.</summary>
        public static void RunCallbacks()
        {
            if (!_running)
            {
                return;
            }
            Machine.Pump();
            SteamNetworkingSockets.Tick();
            CallbackQueue.Dispatch();
        }

        public static bool IsSteamRunning() => _running;

        public static HSteamPipe GetHSteamPipe() => (HSteamPipe)(_running ? 1 : 0);
    }

    public struct HSteamPipe : IEquatable<HSteamPipe>
    {
        public int m_HSteamPipe;

        public HSteamPipe(int value)
        {
            m_HSteamPipe = value;
        }

        public static explicit operator HSteamPipe(int value) => new HSteamPipe(value);

        public static bool operator ==(HSteamPipe x, HSteamPipe y) => x.m_HSteamPipe == y.m_HSteamPipe;

        public static bool operator !=(HSteamPipe x, HSteamPipe y) => !(x == y);

        public bool Equals(HSteamPipe other) => this == other;

        public override bool Equals(object obj) => obj is HSteamPipe other && this == other;

        public override int GetHashCode() => m_HSteamPipe;
    }

    /// <summary>A Steam id: a user or a lobby.</summary>
    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;

        public CSteamID(ulong ulSteamID)
        {
            m_SteamID = ulSteamID;
        }

        public static readonly CSteamID Nil = new CSteamID();

        public static bool operator ==(CSteamID x, CSteamID y) => x.m_SteamID == y.m_SteamID;

        public static bool operator !=(CSteamID x, CSteamID y) => !(x == y);

        public bool Equals(CSteamID other) => this == other;

        public override bool Equals(object obj) => obj is CSteamID other && this == other;

        public override int GetHashCode() => m_SteamID.GetHashCode();

        public override string ToString() => m_SteamID.ToString();
    }

    /// <summary>The handle of an asynchronous call; its result goes to the CallResult set on it.</summary>
    public struct SteamAPICall_t : IEquatable<SteamAPICall_t>
    {
        public ulong m_SteamAPICall;

        public SteamAPICall_t(ulong value)
        {
            m_SteamAPICall = value;
        }

        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0);

        public static bool operator ==(SteamAPICall_t x, SteamAPICall_t y) => x.m_SteamAPICall == y.m_SteamAPICall;

        public static bool operator !=(SteamAPICall_t x, SteamAPICall_t y) => !(x == y);

        public bool Equals(SteamAPICall_t other) => this == other;

        public override bool Equals(object obj) => obj is SteamAPICall_t other && this == other;

        public override int GetHashCode() => m_SteamAPICall.GetHashCode();
    }

    public enum EResult
    {
        k_EResultNone = 0,
        k_EResultOK = 1,
        k_EResultFail = 2,
        k_EResultNoConnection = 3,
        k_EResultInvalidParam = 8,
        k_EResultInvalidState = 11,
        k_EResultAccessDenied = 15
    }

    /// <summary>A handler for every callback of type T that Steam posts.</summary>
    public sealed class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);

        private DispatchDelegate _func;

        private Callback(DispatchDelegate func)
        {
            _func = func;
        }

        public static Callback<T> Create(DispatchDelegate func)
        {
            var callback = new Callback<T>(func);
            CallbackQueue.Register(typeof(T), callback);
            return callback;
        }

        internal void Invoke(T param) => _func?.Invoke(param);

        public void Dispose()
        {
            CallbackQueue.Unregister(typeof(T), this);
            _func = null;
        }
    }

    /// <summary>A handler for the result of one asynchronous call, set with Set.</summary>
    public sealed class CallResult<T> : IDisposable
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private APIDispatchDelegate _func;

        private CallResult(APIDispatchDelegate func)
        {
            _func = func;
        }

        public static CallResult<T> Create(APIDispatchDelegate func = null) => new CallResult<T>(func);

        /// <summary>Waits for the call's result; a call set before is no longer waited for.</summary>
        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null)
            {
                _func = func;
            }
            CallbackQueue.Await(hAPICall, this);
        }

        internal void Invoke(T param, bool ioFailure) => _func?.Invoke(param, ioFailure);

        public void Dispose()
        {
            CallbackQueue.Forget(this);
            _func = null;
        }
    }

    /// <summary>The queue of posted callbacks and call results, handed out by SteamAPI.RunCallbacks.</summary>
    internal static class CallbackQueue
    {
        private static readonly Dictionary<Type, List<object>> Handlers = new Dictionary<Type, List<object>>();
        private static readonly Dictionary<ulong, object> Waiting = new Dictionary<ulong, object>();
        private static readonly List<Action> Posted = new List<Action>();
        private static ulong _lastCall;

        public static void Register(Type type, object handler)
        {
            if (!Handlers.TryGetValue(type, out var list))
            {
                Handlers[type] = list = new List<object>();
            }
            list.Add(handler);
        }

        public static void Unregister(Type type, object handler)
        {
            if (Handlers.TryGetValue(type, out var list))
            {
                list.Remove(handler);
            }
        }

        public static void Await(SteamAPICall_t call, object handler)
        {
            Forget(handler);
            Waiting[call.m_SteamAPICall] = handler;
        }

        public static void Forget(object handler)
        {
            foreach (var key in new List<ulong>(Waiting.Keys))
            {
                if (Waiting[key] == handler)
                {
                    Waiting.Remove(key);
                }
            }
        }

        public static SteamAPICall_t NewCall() => new SteamAPICall_t(++_lastCall);

        /// <summary>Queues a callback for every Callback&lt;T&gt; registered when it is handed out.</summary>
        public static void Post<T>(T param)
        {
            Posted.Add(() =>
            {
                if (Handlers.TryGetValue(typeof(T), out var list))
                {
                    foreach (Callback<T> handler in list.ToArray())
                    {
                        handler.Invoke(param);
                    }
                }
            });
        }

        /// <summary>Queues the result of a call for the CallResult&lt;T&gt; set on it.</summary>
        public static void PostResult<T>(SteamAPICall_t call, T param)
        {
            Posted.Add(() =>
            {
                if (Waiting.TryGetValue(call.m_SteamAPICall, out var handler) && handler is CallResult<T> result)
                {
                    Waiting.Remove(call.m_SteamAPICall);
                    result.Invoke(param, false);
                }
            });
        }

        public static void Dispatch()
        {
            var now = Posted.ToArray();
            Posted.Clear();
            foreach (var deliver in now)
            {
                deliver();
            }
        }
    }
}
