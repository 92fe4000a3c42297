using System;
using System.Collections.Generic;
using DamageInsight.Coop.Net;
using HarmonyLib;
using Runnables;
using UnityEngine;

namespace DamageInsight.Coop
{
    /// <summary>
    /// The events and cut scenes of a room that belong to the whole party. A shared event (the
    /// sanctuary's "Event Start") starts on the host: a guest's own start is asked of the host, the
    /// host runs it and tells everyone, and each guest then runs the same runnable. The host's cut
    /// scenes wait on <see cref="CoopDoors.HoldScene"/> while a teammate still has the room's reward
    /// to take.
    /// </summary>
    internal sealed class SharedScenes
    {
        private const double WaitSeconds = 10;   // how long a start for a room still loading here is kept
        private const int MaxKeyBytes = 512;

        private readonly CoopSession _session;
        private readonly NetWriter _writer = new NetWriter(64);
        private readonly HashSet<string> _started = new HashSet<string>();   // the keys started in _startedRoom
        private uint _startedRoom;
        private uint _pendingRoom;                                          // the host's start, not yet run here
        private string _pendingKey;
        private double _pendingSince;
        private bool _replaying;                                            // our own run of the host's start

        public SharedScenes(CoopSession session)
        {
            _session = session;
            session.RegisterHandler(MessageType.CutScene, OnMessage);
            Current = this;
        }

        internal static SharedScenes Current { get; private set; }

        /// <summary>This player's own NPC talk was open since the letterbox last came up: the scene is
        /// nobody else's, so it is not taken down for want of the host's.</summary>
        internal static bool LastTalkPersonal { get; private set; }

        public void Dispose()
        {
            _session.UnregisterHandler(MessageType.CutScene);
            LastTalkPersonal = false;
            if (ReferenceEquals(Current, this)) Current = null;
        }

        public void Tick()
        {
            global::UI.UIManager ui = Scenes.Scene<Scenes.GameBase>.instance?.uiManager;
            if (ui?.letterBox == null || !ui.letterBox.visible) LastTalkPersonal = false;
            else if (ui.npcConversation != null && ui.npcConversation.gameObject.activeInHierarchy && ui.npcConversation.visible)
                LastTalkPersonal = true;
            if (_pendingKey == null) return;
            if (Time.realtimeSinceStartupAsDouble - _pendingSince > WaitSeconds)
            {
                CoopTrace.Write("scene-missed", _pendingRoom, -1, null, _pendingKey);
                _pendingKey = null;
                return;
            }
            if (_pendingRoom != CoopWorld.CurrentRoom() || CoopWorld.Current?.RoomLoaded != true) return;
            string key = _pendingKey;
            _pendingKey = null;
            Replay(_pendingRoom, key);
        }

        /// <summary>A shared runnable is about to start here. False: it must not, the host starts it for everyone.</summary>
        internal bool RunnableStarting(Runnable run)
        {
            if (_replaying) return true;
            string key = KeyOf(run);
            if (key == null) return true;
            uint room = CoopWorld.CurrentRoom();
            Write(room, key);
            if (!_session.IsHost)
            {
                _session.Send(0, MessageType.CutScene, _writer, Delivery.Reliable);
                CoopTrace.Write("scene-ask", room, -1, null, key);
                return false;
            }
            Started(room, key);
            _session.Broadcast(MessageType.CutScene, _writer, Delivery.Reliable);
            CoopTrace.Write("scene-start", room, -1, null, key);
            return true;
        }

        private void OnMessage(GameMessage message, NetReader payload)
        {
            uint room = payload.ReadUInt32();
            string key = payload.ReadString(MaxKeyBytes);
            if (_session.IsHost)
            {
                // A guest's ask: started once, here, which tells everyone through RunnableStarting.
                if (message.FromSlot == _session.LocalSlot || room != CoopWorld.CurrentRoom() || IsStarted(room, key)) return;
                Find(key)?.Run();
            }
            else if (message.FromSlot == 0)
            {
                _pendingRoom = room;
                _pendingKey = key;
                _pendingSince = Time.realtimeSinceStartupAsDouble;
                Tick();
            }
        }

        private void Replay(uint room, string key)
        {
            if (IsStarted(room, key)) return;
            Runnable run = Find(key);
            if (run == null)
            {
                CoopTrace.Write("scene-missed", room, -1, null, key);
                return;
            }
            Started(room, key);
            _replaying = true;
            try { run.Run(); } finally { _replaying = false; }
        }

        private bool IsStarted(uint room, string key) => _startedRoom == room && _started.Contains(key);

        private void Started(uint room, string key)
        {
            if (_startedRoom != room) { _started.Clear(); _startedRoom = room; }
            _started.Add(key);
        }

        private void Write(uint room, string key)
        {
            _writer.Reset();
            _writer.WriteUInt32(room);
            _writer.WriteString(key, MaxKeyBytes);
        }

        /// <summary>The runnable's path below its map, the same on every machine in the same room.</summary>
        private static string KeyOf(Runnable run)
        {
            Level.Map map = run != null ? run.GetComponentInParent<Level.Map>() : null;
            if (map == null) return null;
            string path = run.name;
            for (Transform t = run.transform.parent; t != null && t != map.transform; t = t.parent) path = t.name + "/" + path;
            return path;
        }

        private static Runnable Find(string key)
        {
            Level.Map map = Level.Map.Instance;
            return map != null ? map.transform.Find(key)?.GetComponent<Runnable>() : null;
        }

        /// <summary>The host's cut scene is held while a teammate still has the room's reward to take; the hold runs it later.</summary>
        [HarmonyPatch(typeof(ACutScene), nameof(ACutScene.Run))]
        internal static class HoldCutScene
        {
            private static bool Prefix(ACutScene __instance)
            {
                try
                {
                    if (CoopWorld.Current?.Active != true || Current == null) return true;
                    return CoopDoors.Current?.HoldScene(CoopWorld.CurrentRoom(), KeyOf(__instance) ?? __instance.name, __instance) != true;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[Coop] cut scene hold: " + e.Message);
                    return true;
                }
            }
        }
    }
}
