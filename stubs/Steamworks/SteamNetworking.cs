// Stand-in for Steamworks.NET's SteamNetworkingSockets, SteamNetworkingUtils and their types: not the real Steam API,
// only the members this project calls. P2P connections run between processes on this machine over loopback UDP (see
// Machine): a listen socket on a virtual port takes connections, each side hears status changes through
// SteamNetConnectionStatusChangedCallback_t, and a silent connection ends after the TimeoutConnected setting. Every
// message is delivered in order (reliable or not). There are no relays: ping locations and estimates are this machine's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace Steamworks
{
    public enum ESteamNetworkingConnectionState
    {
        k_ESteamNetworkingConnectionState_None = 0,
        k_ESteamNetworkingConnectionState_Connecting = 1,
        k_ESteamNetworkingConnectionState_FindingRoute = 2,
        k_ESteamNetworkingConnectionState_Connected = 3,
        k_ESteamNetworkingConnectionState_ClosedByPeer = 4,
        k_ESteamNetworkingConnectionState_ProblemDetectedLocally = 5
    }

    public enum ESteamNetworkingAvailability
    {
        k_ESteamNetworkingAvailability_CannotTry = -102,
        k_ESteamNetworkingAvailability_Failed = -101,
        k_ESteamNetworkingAvailability_Previously = -100,
        k_ESteamNetworkingAvailability_Retrying = -10,
        k_ESteamNetworkingAvailability_NeverTried = 1,
        k_ESteamNetworkingAvailability_Waiting = 2,
        k_ESteamNetworkingAvailability_Attempting = 3,
        k_ESteamNetworkingAvailability_Current = 100,
        k_ESteamNetworkingAvailability_Unknown = 0
    }

    public enum ESteamNetworkingConfigValue
    {
        k_ESteamNetworkingConfig_TimeoutConnected = 25
    }

    public enum ESteamNetworkingConfigScope
    {
        k_ESteamNetworkingConfig_Global = 1
    }

    public enum ESteamNetworkingConfigDataType
    {
        k_ESteamNetworkingConfig_Int32 = 1
    }

    /// <summary>An option for a socket; none is read here.</summary>
    public struct SteamNetworkingConfigValue_t
    {
    }

    public struct HSteamNetConnection : IEquatable<HSteamNetConnection>
    {
        public uint m_HSteamNetConnection;

        public HSteamNetConnection(uint value)
        {
            m_HSteamNetConnection = value;
        }

        public static readonly HSteamNetConnection Invalid = new HSteamNetConnection(0);

        public static bool operator ==(HSteamNetConnection x, HSteamNetConnection y) => x.m_HSteamNetConnection == y.m_HSteamNetConnection;

        public static bool operator !=(HSteamNetConnection x, HSteamNetConnection y) => !(x == y);

        public bool Equals(HSteamNetConnection other) => this == other;

        public override bool Equals(object obj) => obj is HSteamNetConnection other && this == other;

        public override int GetHashCode() => m_HSteamNetConnection.GetHashCode();
    }

    public struct HSteamListenSocket : IEquatable<HSteamListenSocket>
    {
        public uint m_HSteamListenSocket;

        public HSteamListenSocket(uint value)
        {
            m_HSteamListenSocket = value;
        }

        public static readonly HSteamListenSocket Invalid = new HSteamListenSocket(0);

        public static bool operator ==(HSteamListenSocket x, HSteamListenSocket y) => x.m_HSteamListenSocket == y.m_HSteamListenSocket;

        public static bool operator !=(HSteamListenSocket x, HSteamListenSocket y) => !(x == y);

        public bool Equals(HSteamListenSocket other) => this == other;

        public override bool Equals(object obj) => obj is HSteamListenSocket other && this == other;

        public override int GetHashCode() => m_HSteamListenSocket.GetHashCode();
    }

    /// <summary>Who is at the other end: here always a Steam id.</summary>
    public struct SteamNetworkingIdentity
    {
        private ulong _steamId;

        public void SetSteamID64(ulong steamID) => _steamId = steamID;

        public ulong GetSteamID64() => _steamId;
    }

    public struct SteamNetConnectionInfo_t
    {
        public SteamNetworkingIdentity m_identityRemote;
        /// <summary>The listen socket a connection came in through; Invalid for one this side opened.</summary>
        public HSteamListenSocket m_hListenSocket;
        public ESteamNetworkingConnectionState m_eState;
        public int m_eEndReason;
        public string m_szEndDebug;
    }

    public struct SteamNetConnectionStatusChangedCallback_t
    {
        public HSteamNetConnection m_hConn;
        public SteamNetConnectionInfo_t m_info;
        public ESteamNetworkingConnectionState m_eOldState;
    }

    public struct SteamNetworkingQuickConnectionStatus
    {
        public ESteamNetworkingConnectionState m_eState;
        public int m_nPing;
        /// <summary>The share of packets delivered, 0..1.</summary>
        public float m_flConnectionQualityLocal;
    }

    public struct SteamRelayNetworkStatus_t
    {
        public ESteamNetworkingAvailability m_eAvail;
        public int m_bPingMeasurementInProgress;
        public ESteamNetworkingAvailability m_eAvailNetworkConfig;
        public ESteamNetworkingAvailability m_eAvailAnyRelay;
        public string m_debugMsg;
    }

    /// <summary>Where a machine is on Steam's network; here every process is on this one machine.</summary>
    public struct SteamNetworkPingLocation_t
    {
        internal string Text;
    }

    public static class SteamNetworkingSockets
    {
        private const int EndTimeout = 5003;             // k_ESteamNetConnectionEnd_Misc_Timeout
        private const int EndNoConnection = 5010;        // k_ESteamNetConnectionEnd_Misc_PeerSentNoConnection
        private const int PieceBytes = 60000;            // a message is sent in pieces that fit one datagram
        /// <summary>
        /// The connect limit is fixed here. SetConfigValue cannot change it, unlike the real
        /// library, where it is a setting.
        /// </summary>
        private const double ConnectTimeout = 10.0;      // k_ESteamNetworkingConfig_TimeoutInitial's default
        private const double AliveEvery = 1.0;

        private static readonly Dictionary<uint, Connection> Connections = new Dictionary<uint, Connection>();
        private static readonly Dictionary<uint, int> ListenSockets = new Dictionary<uint, int>();
        // Messages handed to the caller; freed at the next receive (the caller's release goes to the real library).
        private static readonly List<IntPtr> HandedOut = new List<IntPtr>();
        private static uint _lastHandle;
        private static uint _lastMessage;

        /// <summary>Seconds of silence after which a connected connection ends (SetConfigValue TimeoutConnected).</summary>
        internal static double TimeoutConnected = 10.0;

        private sealed class Connection
        {
            public uint Handle;
            public ulong Remote;
            public uint RemoteHandle;
            public IPEndPoint RemoteEnd;
            public uint ListenSocket;
            public int VirtualPort;
            public ESteamNetworkingConnectionState State;
            public double Since;
            public double LastHeard;
            public double LastSent;
            public readonly Queue<byte[]> Inbox = new Queue<byte[]>();
            public MemoryStream Partial;
            public uint PartialNumber;
        }

        /// <summary>
        /// Answers Current at once when Steam is running. It never reports an in-progress state the
        /// way the real call can while it is still getting ready.
        /// </summary>
        public static ESteamNetworkingAvailability InitAuthentication() =>
            SteamAPI.IsSteamRunning() ? ESteamNetworkingAvailability.k_ESteamNetworkingAvailability_Current : ESteamNetworkingAvailability.k_ESteamNetworkingAvailability_CannotTry;

        /// <summary>
        /// nOptions and pOptions are ignored here, unlike the real library, which applies the given
        /// options to the new socket.
        /// </summary>
        public static HSteamListenSocket CreateListenSocketP2P(int nLocalVirtualPort, int nOptions, SteamNetworkingConfigValue_t[] pOptions)
        {
            if (!SteamAPI.IsSteamRunning())
            {
                return HSteamListenSocket.Invalid;
            }
            var handle = ++_lastHandle;
            ListenSockets[handle] = nLocalVirtualPort;
            return new HSteamListenSocket(handle);
        }

        public static bool CloseListenSocket(HSteamListenSocket hSocket)
        {
            if (!ListenSockets.Remove(hSocket.m_HSteamListenSocket))
            {
                return false;
            }
            foreach (var c in new List<Connection>(Connections.Values))
            {
                if (c.ListenSocket == hSocket.m_HSteamListenSocket)
                {
                    CloseConnection(new HSteamNetConnection(c.Handle), 0, "listen socket closed", false);
                }
            }
            return true;
        }

        /// <summary>Starts connecting to the user; the user's process is asked until it answers or the connect times out.</summary>
        public static HSteamNetConnection ConnectP2P(ref SteamNetworkingIdentity identityRemote, int nRemoteVirtualPort, int nOptions, SteamNetworkingConfigValue_t[] pOptions)
        {
            // The options are ignored here, as in CreateListenSocketP2P.
            if (!SteamAPI.IsSteamRunning())
            {
                return HSteamNetConnection.Invalid;
            }
            var c = Add(identityRemote.GetSteamID64(), 0, null, 0, nRemoteVirtualPort);
            SendConnect(c);
            return new HSteamNetConnection(c.Handle);
        }

        public static EResult AcceptConnection(HSteamNetConnection hConn)
        {
            if (!Connections.TryGetValue(hConn.m_HSteamNetConnection, out var c) || c.ListenSocket == 0)
            {
                return EResult.k_EResultInvalidParam;
            }
            if (c.State != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting)
            {
                return EResult.k_EResultInvalidState;
            }
            Send(c, Packet.Accept, w => w.Write(c.Handle));
            SetState(c, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected, 0, null);
            return EResult.k_EResultOK;
        }

        /// <summary>The other side hears ClosedByPeer with the reason and text; this side hears nothing more of it.</summary>
        public static bool CloseConnection(HSteamNetConnection hPeer, int nReason, string pszDebug, bool bEnableLinger)
        {
            // bEnableLinger is ignored, so the close packet goes out at once. The real library,
            // with linger on, first finishes sending reliable messages still queued.
            if (!Connections.Remove(hPeer.m_HSteamNetConnection, out var c))
            {
                return false;
            }
            if (c.RemoteEnd != null && c.RemoteHandle != 0)
            {
                Send(c, Packet.Close, w =>
                {
                    w.Write(nReason);
                    w.Write(pszDebug ?? "");
                });
            }
            return true;
        }

        /// <summary>
        /// nSendFlags is ignored, so the reliable, unreliable and no-delay flags change nothing. A
        /// message of any size is split into pieces and sent, where the real library refuses one
        /// above its maximum send size.
        /// </summary>
        public static EResult SendMessageToConnection(HSteamNetConnection hConn, IntPtr pData, uint cbData, int nSendFlags, out long pOutMessageNumber)
        {
            pOutMessageNumber = 0;
            if (!Connections.TryGetValue(hConn.m_HSteamNetConnection, out var c))
            {
                return EResult.k_EResultInvalidParam;
            }
            if (c.State != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected)
            {
                return EResult.k_EResultInvalidState;
            }
            var data = new byte[cbData];
            if (cbData > 0)
            {
                Marshal.Copy(pData, data, 0, (int)cbData);
            }
            var number = ++_lastMessage;
            var pieces = Math.Max(1, (data.Length + PieceBytes - 1) / PieceBytes);
            for (var i = 0; i < pieces; i++)
            {
                var at = i * PieceBytes;
                var piece = i;
                Send(c, Packet.Data, w =>
                {
                    w.Write(number);
                    w.Write((ushort)piece);
                    w.Write((ushort)pieces);
                    w.Write(data, at, Math.Min(PieceBytes, data.Length - at));
                });
            }
            pOutMessageNumber = number;
            return EResult.k_EResultOK;
        }

        /// <summary>
        /// Takes up to nMaxMessages waiting messages. Each is a SteamNetworkingMessage_t in unmanaged memory: the data pointer
        /// at offset 0, the byte count right after it, then the bytes.
        /// </summary>
        public static int ReceiveMessagesOnConnection(HSteamNetConnection hConn, IntPtr[] ppOutMessages, int nMaxMessages)
        {
            foreach (var old in HandedOut)
            {
                Marshal.FreeHGlobal(old);
            }
            HandedOut.Clear();
            Machine.Pump();
            if (!Connections.TryGetValue(hConn.m_HSteamNetConnection, out var c))
            {
                return -1;
            }
            var n = 0;
            while (n < nMaxMessages && n < ppOutMessages.Length && c.Inbox.Count > 0)
            {
                var data = c.Inbox.Dequeue();
                var header = IntPtr.Size * 2;
                // Only the first two fields of SteamNetworkingMessage_t are written. The
                // connection, sender, message number and other fields that follow them in the real
                // struct are not present in this memory.
                var message = Marshal.AllocHGlobal(header + data.Length);
                Marshal.WriteIntPtr(message, 0, message + header);
                Marshal.WriteInt32(message, IntPtr.Size, data.Length);
                Marshal.Copy(data, 0, message + header, data.Length);
                HandedOut.Add(message);
                ppOutMessages[n++] = message;
            }
            return n;
        }

        public static bool GetQuickConnectionStatus(HSteamNetConnection hConn, out SteamNetworkingQuickConnectionStatus pStats)
        {
            pStats = default;
            if (!Connections.TryGetValue(hConn.m_HSteamNetConnection, out var c))
            {
                return false;
            }
            // Loopback: about a millisecond and nothing lost.
            pStats.m_eState = c.State;
            pStats.m_nPing = 1;
            pStats.m_flConnectionQualityLocal = 1f;
            return true;
        }

        // ---------------- the packets between processes ----------------

        private static Connection Add(ulong remote, uint remoteHandle, IPEndPoint remoteEnd, uint listenSocket, int virtualPort)
        {
            var c = new Connection
            {
                Handle = ++_lastHandle,
                Remote = remote,
                RemoteHandle = remoteHandle,
                RemoteEnd = remoteEnd,
                ListenSocket = listenSocket,
                VirtualPort = virtualPort,
                Since = Machine.Now,
                LastHeard = Machine.Now
            };
            Connections[c.Handle] = c;
            SetState(c, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting, 0, null);
            return c;
        }

        private static void SendConnect(Connection c)
        {
            c.LastSent = Machine.Now;
            c.RemoteEnd = Machine.AddressOf(c.Remote);
            if (c.RemoteEnd == null)
            {
                return;
            }
            var packet = new MemoryStream();
            using (var w = new BinaryWriter(packet))
            {
                w.Write(Packet.Connect);
                w.Write(Machine.OwnId);
                w.Write(c.Handle);
                w.Write(c.VirtualPort);
            }
            Machine.Send(c.RemoteEnd, packet.ToArray());
        }

        // Every packet after Connect names the receiver's connection first.
        private static void Send(Connection c, byte kind, Action<BinaryWriter> body)
        {
            c.LastSent = Machine.Now;
            var packet = new MemoryStream();
            using (var w = new BinaryWriter(packet))
            {
                w.Write(kind);
                w.Write(c.RemoteHandle);
                body(w);
            }
            Machine.Send(c.RemoteEnd, packet.ToArray());
        }

        private static void SetState(Connection c, ESteamNetworkingConnectionState state, int endReason, string endDebug)
        {
            var old = c.State;
            c.State = state;
            var identity = default(SteamNetworkingIdentity);
            identity.SetSteamID64(c.Remote);
            CallbackQueue.Post(new SteamNetConnectionStatusChangedCallback_t
            {
                m_hConn = new HSteamNetConnection(c.Handle),
                m_eOldState = old,
                m_info = new SteamNetConnectionInfo_t
                {
                    m_identityRemote = identity,
                    m_hListenSocket = new HSteamListenSocket(c.ListenSocket),
                    m_eState = state,
                    m_eEndReason = endReason,
                    m_szEndDebug = endDebug ?? ""
                }
            });
        }

        internal static void OnPacket(byte kind, IPEndPoint from, BinaryReader r)
        {
            if (kind == Packet.Connect)
            {
                var remote = r.ReadUInt64();
                var remoteHandle = r.ReadUInt32();
                var port = r.ReadInt32();
                foreach (var known in Connections.Values)
                {
                    if (known.Remote == remote && known.RemoteHandle == remoteHandle)
                    {
                        return;   // a repeated connect
                    }
                }
                uint listen = 0;
                foreach (var socket in ListenSockets)
                {
                    if (socket.Value == port)
                    {
                        listen = socket.Key;
                    }
                }
                if (listen == 0)
                {
                    var refused = new Connection { RemoteHandle = remoteHandle, RemoteEnd = from };
                    Send(refused, Packet.Close, w =>
                    {
                        w.Write(EndNoConnection);
                        w.Write("nobody listens on virtual port " + port);
                    });
                    return;
                }
                Add(remote, remoteHandle, from, listen, port);
                return;
            }

            if (!Connections.TryGetValue(r.ReadUInt32(), out var c) || c.RemoteEnd == null || !c.RemoteEnd.Equals(from))
            {
                return;
            }
            c.LastHeard = Machine.Now;
            switch (kind)
            {
                case Packet.Accept:
                    if (c.State == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting && c.ListenSocket == 0)
                    {
                        c.RemoteHandle = r.ReadUInt32();
                        SetState(c, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected, 0, null);
                    }
                    break;
                case Packet.Data:
                    Receive(c, r);
                    break;
                case Packet.Close:
                    if (c.State == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting
                        || c.State == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected)
                    {
                        SetState(c, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer, r.ReadInt32(), r.ReadString());
                    }
                    break;
            }
        }

        private static void Receive(Connection c, BinaryReader r)
        {
            if (c.State != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected)
            {
                return;
            }
            var number = r.ReadUInt32();
            var piece = r.ReadUInt16();
            var pieces = r.ReadUInt16();
            var bytes = r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position));
            if (pieces == 1)
            {
                c.Inbox.Enqueue(bytes);
                return;
            }
            // Pieces come in order on loopback; a message missing one is dropped.
            if (piece == 0)
            {
                c.Partial = new MemoryStream();
                c.PartialNumber = number;
            }
            else if (c.Partial == null || c.PartialNumber != number)
            {
                return;
            }
            c.Partial.Write(bytes, 0, bytes.Length);
            if (piece == pieces - 1)
            {
                c.Inbox.Enqueue(c.Partial.ToArray());
                c.Partial = null;
            }
        }

        /// <summary>Once a frame from RunCallbacks: repeats connects, keeps connections alive, and ends the silent ones.</summary>
        internal static void Tick()
        {
            var now = Machine.Now;
            foreach (var c in new List<Connection>(Connections.Values))
            {
                if (c.State == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting)
                {
                    if (now - c.Since > ConnectTimeout)
                    {
                        SetState(c, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally, EndTimeout, "timed out connecting");
                    }
                    else if (c.ListenSocket == 0 && now - c.LastSent >= AliveEvery)
                    {
                        SendConnect(c);
                    }
                }
                else if (c.State == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected)
                {
                    if (now - c.LastHeard > TimeoutConnected)
                    {
                        SetState(c, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally, EndTimeout, "timed out");
                    }
                    else if (now - c.LastSent >= AliveEvery)
                    {
                        Send(c, Packet.Alive, w => { });
                    }
                }
            }
        }
    }

    public static class SteamNetworkingUtils
    {
        private const string LocalLocation = "loopback";

        /// <summary>
        /// Always true, and flMaxAgeSeconds is ignored. The real call returns false and starts a
        /// measurement while ping data is missing or older than that age.
        /// </summary>
        public static bool CheckPingDataUpToDate(float flMaxAgeSeconds) => true;

        /// <summary>Only TimeoutConnected (Int32, milliseconds) is taken.</summary>
        public static bool SetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType, IntPtr scopeObj,
            ESteamNetworkingConfigDataType eDataType, IntPtr pArg)
        {
            // The scope and scope object are ignored, so the value always applies to every
            // connection. Every other setting is refused with false, where the real library takes
            // many settings and per-connection scope.
            if (eValue != ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_TimeoutConnected
                || eDataType != ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32 || pArg == IntPtr.Zero)
            {
                return false;
            }
            SteamNetworkingSockets.TimeoutConnected = Marshal.ReadInt32(pArg) / 1000.0;
            return true;
        }

        public static ESteamNetworkingAvailability GetRelayNetworkStatus(out SteamRelayNetworkStatus_t pDetails)
        {
            var availability = SteamAPI.IsSteamRunning()
                ? ESteamNetworkingAvailability.k_ESteamNetworkingAvailability_Current
                : ESteamNetworkingAvailability.k_ESteamNetworkingAvailability_CannotTry;
            // m_bPingMeasurementInProgress stays 0 here: no measurement is ever reported as
            // running.
            pDetails = new SteamRelayNetworkStatus_t
            {
                m_eAvail = availability,
                m_eAvailNetworkConfig = availability,
                m_eAvailAnyRelay = availability,
                m_debugMsg = "loopback only (stand-in)"
            };
            return availability;
        }

        /// <summary>The age of this machine's location in seconds: 0, it is always known.</summary>
        public static float GetLocalPingLocation(out SteamNetworkPingLocation_t result)
        {
            result = new SteamNetworkPingLocation_t { Text = LocalLocation };
            return 0f;
        }

        /// <summary>
        /// cchBufSize is ignored, so the text is never cut to fit that size as the real call does.
        /// </summary>
        public static void ConvertPingLocationToString(ref SteamNetworkPingLocation_t location, out string pszBuf, int cchBufSize)
        {
            pszBuf = location.Text ?? "";
        }

        public static bool ParsePingLocationString(string pszString, out SteamNetworkPingLocation_t result)
        {
            result = new SteamNetworkPingLocation_t { Text = pszString };
            // Only the local location text parses as valid here. The real call accepts any
            // well-formed location string, though result here keeps whatever text was given.
            return pszString == LocalLocation;
        }

        /// <summary>Milliseconds to the location: 1 for this machine, -1 for any other.</summary>
        public static int EstimatePingTimeFromLocalHost(ref SteamNetworkPingLocation_t remoteLocation) =>
            remoteLocation.Text == LocalLocation ? 1 : -1;
    }
}
