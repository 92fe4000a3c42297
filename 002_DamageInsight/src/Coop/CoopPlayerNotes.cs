using Characters;
using DamageInsight.Coop.Net;
using DamageInsight.Coop.Rules;
using Data;

namespace DamageInsight.Coop
{
    /// <summary>
    /// Keeps this player's note up to date (level reached, and the host's enemy health if asked)
    /// and broadcasts it; the host relays every note on, so everyone sees everyone.
    /// </summary>
    internal sealed class CoopPlayerNotes
    {
        public const double CheckSeconds = 1.0;
        public const double ResendSeconds = 15.0;

        private readonly CoopSession _session;
        private readonly CoopHostRules _rules;
        public PartyNotes Notes { get; } = new PartyNotes();
        public static CoopPlayerNotes Current { get; private set; }

        private readonly NetWriter _writer = new NetWriter(16);
        private bool _dirty = true;
        private double _nextCheck;
        private double _nextSend;

        public CoopPlayerNotes(CoopSession session, CoopHostRules rules)
        {
            _session = session;
            _rules = rules;
            Current = this;
            session.RegisterHandler(MessageType.PlayerNote, OnMessage);
            // The host passes every player's note on to the others.
            session.SetRelay(MessageType.PlayerNote, true);
            session.PlayerJoined += OnJoined;
            session.PlayerLeft += OnLeft;
            // Fills the note before the first send. _dirty starts true, so the first Tick sends
            // it.
            Check();
        }

        public void Dispose()
        {
            _session.PlayerJoined -= OnJoined;
            _session.PlayerLeft -= OnLeft;
            if (Current == this) Current = null;
        }

        /// <summary>
        /// The host's value for a party of two and normal enemies stands for its enemy health.
        /// </summary>
        public float HostValue => _rules.Balance.Get(2, EnemyCategory.Normal);

        public CoopSession Session => _session;

        /// <summary>Puts a request about the host's enemy health into this player's note and sends it soon.</summary>
        public void Ask(HealthRequest request)
        {
            // Refreshes progress and host value so the request is stored against current figures.
            Check();
            Notes.Ask(request);
            SendSoon();
            CoopTrace.Write("health-request", 0, -1, null, request + " at " + Notes.HostValue);
        }

        /// <summary>Toggles "enough health" in this player's note and sends it soon.</summary>
        public void ToggleOk()
        {
            Check();
            Notes.ToggleOk();
            SendSoon();
            CoopTrace.Write("health-ok", 0, -1, null, (Notes.Own.Ok ? "on" : "off") + " at " + Notes.HostValue);
        }

        private void SendSoon()
        {
            _dirty = true;
            // Zero makes the next Tick check at once, and being dirty, send.
            _nextCheck = 0;
        }

        /// <summary>
        /// Marking dirty sends this player's note to the newcomer on the next Tick.
        /// </summary>
        private void OnJoined(RosterEntry player) { _dirty = true; }
        private void OnLeft(RosterEntry player, LeaveReason why) { Notes.Forget(player.Slot); }

        /// <summary>Rechecks this player's progress and resends when something changed (or every so often).</summary>
        public void Tick(double now)
        {
            if (now >= _nextCheck)
            {
                _nextCheck = now + CheckSeconds;
                Check();
            }
            // Sends on a change or once ResendSeconds have passed. At now = 100 with nothing
            // changed, the next send is at 115.
            if (!_dirty && now < _nextSend) return;
            _dirty = false;
            _nextSend = now + ResendSeconds;
            _writer.Reset();
            Notes.Own.Write(_writer);
            _session.Broadcast(MessageType.PlayerNote, _writer, Delivery.Reliable);
        }

        private void Check()
        {
            if (Notes.SetProgress(OwnClearedLevel())) _dirty = true;
            if (Notes.SetHostValue(BalanceSettings.Hundredths(HostValue))) _dirty = true;
        }

        private static int OwnClearedLevel()
        {
            // Clamped to -1..10, while -2 means the progress could not be read.
            try { return System.Math.Max(-1, System.Math.Min(10, GameData.HardmodeProgress.clearedLevel)); }
            catch (System.Exception) { return -2; }
        }

        private void OnMessage(GameMessage message, NetReader payload)
        {
            if (!PlayerNote.TryRead(payload, out var note)) return;
            // Unreadable notes are dropped, and readable ones are filed by sender slot.
            Notes.Heard(message.FromSlot, note);
        }
    }
}
