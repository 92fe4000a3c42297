// Part of the stand-in for Steamworks.NET, not the real Steam: the signed-in user, and how the Steam users of several
// processes on this machine meet. Each process is one user (id and name from STEAM_STANDIN_ID / STEAM_STANDIN_NAME).
// They share a folder (STEAM_STANDIN_DIR, default <temp>/steam-standin): users/<id>.txt holds a user's name, UDP port
// and rich presence, lobbies/<id>.txt a lobby's owner, members and data, achievements/<id>.txt a user's achievements. Packets (P2P data, invites) go over
// loopback UDP; a reader thread queues them and SteamAPI.RunCallbacks takes them in on the main thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Steamworks
{
    internal static class Machine
    {
        public const ulong DefaultId = 76561198000000001UL;
        public const string DefaultName = "Player";

        private static readonly ConcurrentQueue<(IPEndPoint From, byte[] Data)> Incoming = new ConcurrentQueue<(IPEndPoint, byte[])>();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static UdpClient _udp;

        public static ulong OwnId { get; } = ulong.TryParse(Environment.GetEnvironmentVariable("STEAM_STANDIN_ID"), NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id != 0 ? id : DefaultId;

        public static string OwnName { get; } = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("STEAM_STANDIN_NAME")) ? DefaultName : Environment.GetEnvironmentVariable("STEAM_STANDIN_NAME");

        public static readonly Dictionary<string, string> RichPresence = new Dictionary<string, string>();

        public static double Now => Clock.Elapsed.TotalSeconds;

        private static string Root => Environment.GetEnvironmentVariable("STEAM_STANDIN_DIR") is string dir && dir.Length > 0
            ? dir
            : Path.Combine(Path.GetTempPath(), "steam-standin");

        private static string UserFile(ulong user) => Path.Combine(Root, "users", user.ToString(CultureInfo.InvariantCulture) + ".txt");

        private static string AchievementFile => Path.Combine(Root, "achievements", OwnId.ToString(CultureInfo.InvariantCulture) + ".txt");

        /// <summary>The own user's achievements: name and unlock time.</summary>
        public static Dictionary<string, string> ReadAchievements() => ReadFields(AchievementFile) ?? new Dictionary<string, string>();

        public static void WriteAchievements(Dictionary<string, string> achievements)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AchievementFile));
            WriteFields(AchievementFile, achievements);
        }

        private static string LobbyFile(ulong lobby) => Path.Combine(Root, "lobbies", lobby.ToString(CultureInfo.InvariantCulture) + ".txt");

        public static void Start()
        {
            Directory.CreateDirectory(Path.Combine(Root, "users"));
            Directory.CreateDirectory(Path.Combine(Root, "lobbies"));
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var udp = _udp;
            new Thread(() => Read(udp)) { IsBackground = true, Name = "Steam stand-in UDP" }.Start();
            WriteUser();
            // Lobbies this user owned in an earlier run that ended without leaving them are gone.
            foreach (var file in Directory.GetFiles(Path.Combine(Root, "lobbies"), "*.txt"))
            {
                if (ulong.TryParse(Path.GetFileNameWithoutExtension(file), out var lobby) && ReadLobby(lobby)?.Owner == OwnId)
                {
                    TryDelete(file);
                }
            }
        }

        public static void Stop()
        {
            _udp?.Dispose();
            _udp = null;
            TryDelete(UserFile(OwnId));
        }

        private static void Read(UdpClient udp)
        {
            while (true)
            {
                try
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var data = udp.Receive(ref from);
                    Incoming.Enqueue((from, data));
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    if (udp.Client == null)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>Hands each packet that arrived to the part it is for.</summary>
        public static void Pump()
        {
            while (Incoming.TryDequeue(out var packet))
            {
                try
                {
                    var reader = new BinaryReader(new MemoryStream(packet.Data));
                    var kind = reader.ReadByte();
                    if (kind == Packet.Invite)
                    {
                        var from = reader.ReadUInt64();
                        var lobby = reader.ReadUInt64();
                        CallbackQueue.Post(new GameLobbyJoinRequested_t { m_steamIDLobby = new CSteamID(lobby), m_steamIDFriend = new CSteamID(from) });
                    }
                    else
                    {
                        SteamNetworkingSockets.OnPacket(kind, packet.From, reader);
                    }
                }
                catch (EndOfStreamException)
                {
                    // A cut packet is dropped.
                }
            }
        }

        /// <summary>The UDP address of another user's process, or null when that user is not signed in on this machine.</summary>
        public static IPEndPoint AddressOf(ulong user)
        {
            var fields = ReadFields(UserFile(user));
            return fields != null && fields.TryGetValue("port", out var port) && int.TryParse(port, out var p)
                ? new IPEndPoint(IPAddress.Loopback, p)
                : null;
        }

        /// <summary>The other users signed in on this machine.</summary>
        public static IEnumerable<ulong> OtherUsers()
        {
            foreach (var file in Directory.GetFiles(Path.Combine(Root, "users"), "*.txt"))
            {
                if (ulong.TryParse(Path.GetFileNameWithoutExtension(file), out var user) && user != OwnId)
                {
                    yield return user;
                }
            }
        }

        public static void Send(IPEndPoint to, byte[] packet)
        {
            try
            {
                _udp?.Send(packet, packet.Length, to);
            }
            catch (SocketException)
            {
                // Nobody there: as with a lost packet, the other side's timeout tells.
            }
        }

        /// <summary>Writes this user's file: name, UDP port and rich presence.</summary>
        public static void WriteUser()
        {
            if (_udp == null)
            {
                return;
            }
            var fields = new Dictionary<string, string>
            {
                ["name"] = OwnName,
                ["pid"] = Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
                ["port"] = ((IPEndPoint)_udp.Client.LocalEndPoint).Port.ToString(CultureInfo.InvariantCulture)
            };
            foreach (var kv in RichPresence)
            {
                fields["rp:" + kv.Key] = kv.Value;
            }
            WriteFields(UserFile(OwnId), fields);
        }

        // ---------------- lobbies ----------------

        public sealed class StoredLobby
        {
            public ulong Owner;
            public int Type;
            public int Max;
            public bool Joinable = true;
            public List<ulong> Members = new List<ulong>();
            public Dictionary<string, string> Data = new Dictionary<string, string>();
        }

        /// <summary>Makes a new lobby with a fresh id, owned by this user, who is its only member.</summary>
        public static ulong CreateLobby(int type, int max)
        {
            var random = new Random();
            while (true)
            {
                // A chat-room Steam id: universe 1, account type 7 (chat), instance flag "lobby".
                var lobby = 0x0186000000000000UL | (uint)random.Next(1, int.MaxValue);
                try
                {
                    using (new FileStream(LobbyFile(lobby), FileMode.CreateNew))
                    {
                    }
                }
                catch (IOException)
                {
                    continue;
                }
                UpdateLobby(lobby, l =>
                {
                    l.Owner = OwnId;
                    l.Type = type;
                    l.Max = max;
                    l.Members.Add(OwnId);
                    return true;
                });
                return lobby;
            }
        }

        /// <summary>The lobby as its file holds it, or null when there is no such lobby.</summary>
        public static StoredLobby ReadLobby(ulong lobby)
        {
            var fields = ReadFields(LobbyFile(lobby));
            if (fields == null || !fields.ContainsKey("owner"))
            {
                return null;
            }
            var stored = new StoredLobby
            {
                Owner = ulong.Parse(fields["owner"], CultureInfo.InvariantCulture),
                Type = int.Parse(fields["type"], CultureInfo.InvariantCulture),
                Max = int.Parse(fields["max"], CultureInfo.InvariantCulture),
                Joinable = fields["joinable"] == "1",
                Members = fields["members"].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(m => ulong.Parse(m, CultureInfo.InvariantCulture)).ToList()
            };
            foreach (var kv in fields.Where(kv => kv.Key.StartsWith("data:")))
            {
                stored.Data[kv.Key.Substring(5)] = kv.Value;
            }
            return stored;
        }

        /// <summary>
        /// Changes a lobby under the folder's lock: change gets the lobby (empty for a new one) and returns whether to keep
        /// the change. A lobby left without members is deleted.
        /// </summary>
        public static bool UpdateLobby(ulong lobby, Func<StoredLobby, bool> change)
        {
            using (Lock())
            {
                var file = LobbyFile(lobby);
                if (!File.Exists(file))
                {
                    return false;
                }
                var stored = ReadLobby(lobby) ?? new StoredLobby();
                if (!change(stored))
                {
                    return false;
                }
                if (stored.Members.Count == 0)
                {
                    TryDelete(file);
                    return true;
                }
                var fields = new Dictionary<string, string>
                {
                    ["owner"] = stored.Owner.ToString(CultureInfo.InvariantCulture),
                    ["type"] = stored.Type.ToString(CultureInfo.InvariantCulture),
                    ["max"] = stored.Max.ToString(CultureInfo.InvariantCulture),
                    ["joinable"] = stored.Joinable ? "1" : "0",
                    ["members"] = string.Join(",", stored.Members)
                };
                foreach (var kv in stored.Data)
                {
                    fields["data:" + kv.Key] = kv.Value;
                }
                WriteFields(file, fields);
                return true;
            }
        }

        // One writer at a time across the processes: the lock file is held open, not shared.
        private static IDisposable Lock()
        {
            var path = Path.Combine(Root, "lock");
            for (var tries = 0; ; tries++)
            {
                try
                {
                    return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (tries < 200)
                {
                    Thread.Sleep(5);
                }
            }
        }

        // ---------------- files of key=value lines ----------------

        private static Dictionary<string, string> ReadFields(string path)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
            var fields = new Dictionary<string, string>();
            foreach (var line in lines)
            {
                var eq = line.IndexOf('=');
                if (eq > 0)
                {
                    fields[Uri.UnescapeDataString(line.Substring(0, eq))] = Uri.UnescapeDataString(line.Substring(eq + 1));
                }
            }
            return fields;
        }

        // Written to a side file and moved over the old one, so a reader never sees half a file.
        private static void WriteFields(string path, Dictionary<string, string> fields)
        {
            var temp = path + "." + Environment.ProcessId.ToString(CultureInfo.InvariantCulture) + ".tmp";
            File.WriteAllLines(temp, fields.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? "")));
            File.Move(temp, path, true);
        }

        private static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>The kinds of packet the processes send each other (first byte).</summary>
    internal static class Packet
    {
        public const byte Connect = 1;   // u64 from user, u32 from connection, i32 virtual port
        public const byte Accept = 2;    // u32 to connection, u32 from connection
        public const byte Data = 3;      // u32 to connection, u32 message number, u16 piece, u16 pieces, bytes
        public const byte Close = 4;     // u32 to connection, i32 end reason, string debug text
        public const byte Alive = 5;     // u32 to connection
        public const byte Invite = 6;    // u64 from user, u64 lobby
    }
}
