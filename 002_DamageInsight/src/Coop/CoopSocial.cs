using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using DamageInsight.Coop.Net;
using DamageInsight.Coop.Social;
using DamageInsight.Coop.Testing;
using DamageInsight.Lang;
using DamageInsight.UI;
using UnityEngine;

namespace DamageInsight.Coop;

/// <summary>
/// The social layer over a coop session: stickers, free-text chat, per-player mute and block, hearts, and
/// Steam friend offers. It raises events for the UI and touches no game code.
/// </summary>
internal sealed class CoopSocial
{
    /// <summary>
    /// Set by the constructor, so the most recently built instance wins. Dispose clears it only
    /// while it still points at that instance.
    /// </summary>
    public static CoopSocial Current { get; private set; }

    /// <summary>A line arrived from a roster player.</summary>
    public static event Action<int, string, string> ChatHeard;
    public static event Action<int, int> StickerHeard;
    public static event Action<int, int> HeartHeard;

    private readonly CoopSession _session;
    public bool MatchSession { get; }   // a matchmade session: hearts go through the matchmaker
    public bool SteamSession { get; }   // a Steam-transport session: friend buttons use SteamSocial
    public string MatchId { get; }
    public CoopSession Session => _session;
    public FriendConsent Friends { get; } = new();

    /// <summary>
    /// One writer is shared by every send, so each send resets it first. Chat text is capped at
    /// 240, which leaves room inside the 248.
    /// </summary>
    private readonly NetWriter _writer = new(248);
    private readonly RateGate _chatGate = new(SocialRules.ChatGapSeconds);
    private readonly RateGate _stickerGate = new(SocialRules.StickerGapSeconds);
    /// <summary>
    /// Keyed by slot, not player id, and held per instance: one heart per seat for the life of this
    /// object.
    /// </summary>
    private readonly HashSet<int> _heartsGiven = new();   // session-local

    public CoopSocial(CoopSession session, bool matchSession, bool steamSession, string matchId)
    {
        _session = session;
        MatchSession = matchSession;
        SteamSession = steamSession;
        MatchId = matchId ?? "";
        Current = this;
        foreach (var type in new[] { MessageType.Sticker, MessageType.PlayerHeart, MessageType.ChatLine,
                                     MessageType.FriendOffer })
        {
            // Without relay, a client's line would reach only the host.
            session.SetRelay(type, true);   // the host bounces social traffic to the other players too
            session.RegisterHandler(type, OnMessage);
        }
        session.PlayerJoined += OnJoined;
        session.PlayerLeft += OnLeft;
        // Players already seated when this is built go through the same path as later joiners; the
        // local slot is skipped there.
        foreach (var player in session.Roster) OnJoined(player);
        CoopTrace.Write("social", 0, -1, detail: (matchSession ? "match" : steamSession ? "steam-lobby" : "test") + " session");
    }

    public void Dispose()
    {
        _session.PlayerJoined -= OnJoined;
        _session.PlayerLeft -= OnLeft;
        if (ReferenceEquals(Current, this)) Current = null;
    }

    /// <summary>
    /// Real time, not game time, so the rate gates keep counting while the game is paused or
    /// slowed.
    /// </summary>
    private static double Now => Time.realtimeSinceStartupAsDouble;

    /// <summary>A player joined: in a Steam lobby they are recorded as played with; in a matchmade session the
    /// matchmaker is asked for hearts between the two. A pending friend offer to them is sent again.</summary>
    private void OnJoined(RosterEntry player)
    {
        if (player.Slot == _session.LocalSlot) return;
        if (SteamSession && !MatchSession)
            if (Plugin.CoopSteamFriendButtons?.Value ?? true) SteamSocial.PlayedWith(player.PlayerId);
        if (MatchSession)
            if (Plugin.CoopHearts?.Value ?? true)
                CoopRuntime.Instance?.Matchmaking?.WantHearts(new[] { player.PlayerId, OwnId });
        // A friend offer made while this one was away is sent again on arrival.
        foreach (var slot in Friends.MyOffers.ToList())
            if (slot == player.Slot) SendOffer(slot, on: true);
    }

    private void OnLeft(RosterEntry player, LeaveReason why)
    {
        // A drop keeps the offer state so it survives a reconnect; any other way of leaving clears
        // it.
        if (!LeaveReasons.IsDrop(why)) Friends.Forget(player.Slot);
    }

    /// <summary>The friend button for one player: hidden, an offer, waiting for the other side, or Add.</summary>
    public FriendChip FriendChipOf(RosterEntry player)
    {
        // Null config counts as on; only an explicit false hides the button.
        if (player == null || player.Slot == _session.LocalSlot || Plugin.CoopSteamFriendButtons?.Value == false)
            return FriendChip.Hidden;
        if (SteamSession && SteamSocial.IsFriend(player.PlayerId)) return FriendChip.Hidden;
        if (!MatchSession) return FriendChip.Add;   // Steam-transport session: a plain Add button every time
        // In a matchmade session, Add appears only after both sides have offered.
        if (Friends.Agreed(player.Slot)) return FriendChip.Add;
        return Friends.Offered(player.Slot) ? FriendChip.Waiting : FriendChip.Offer;
    }

    /// <returns>Null, or an error line for the roster to show.</returns>
    public string PressFriend(RosterEntry player)
    {
        var chip = FriendChipOf(player);
        // Pressing while Waiting toggles the offer off, which takes it back.
        if (chip is FriendChip.Offer or FriendChip.Waiting)
        {
            var wanted = Friends.Toggle(player.Slot);
            SendOffer(player.Slot, wanted);
            Plugin.Log.LogInfo($"[Coop] Steam friend: offer to slot {player.Slot}" + (wanted ? " sent" : " taken back")
                + (Friends.Agreed(player.Slot) ? " (both agreed)" : ""));
            CoopTrace.Write("friend-offer", 0, -1, detail: wanted ? "on" : "off", other: player.Slot);
            return null;
        }

        if (chip != FriendChip.Add) return null;   // Hidden
        // A test session can show Add but has no Steam overlay, so the press does nothing.
        if (!SteamSession) return null;
        // Steam may decline to open the overlay: then the click says so instead of doing nothing.
        var opened = SteamSocial.AddFriend(player.PlayerId);
        Plugin.Log.LogInfo($"[Coop] Steam friend: add dialog for slot {player.Slot}" + (opened ? " opened" : " failed"));
        CoopTrace.Write("friend-add", 0, -1, detail: opened ? "opened" : "failed", other: player.Slot);
        return opened ? null : Loc.T("The Steam overlay did not open: switch it on in Steam (Settings, In game).");
    }

    /// <summary>The offer travels to everyone and is only acted on by the seat it names.</summary>
    private void SendOffer(int otherSlot, bool on)
    {
        _writer.Reset();
        // Slot byte, then bool. The reader in OnMessage takes them in this order.
        _writer.WriteByte((byte)otherSlot);
        _writer.WriteBool(on);
        _session.Broadcast(MessageType.FriendOffer, _writer, Delivery.Reliable);
    }

    /// <summary>Hearts go to another player of a matchmade session, when hearts are switched on.</summary>
    public bool CanHeart(RosterEntry player) =>
        player != null && player.Slot != _session.LocalSlot && MatchSession && (Plugin.CoopHearts?.Value ?? true);

    public bool HeartGiven(int slot) => _heartsGiven.Contains(slot);

    /// <returns>True when a heart actually went out.</returns>
    public bool GiveHeart(RosterEntry player)
    {
        // CanHeart runs first, so a refused heart never marks the slot. Add returns false on a
        // repeat, which blocks a second heart.
        if (!CanHeart(player) || !_heartsGiven.Add(player.Slot)) return false;
        _writer.Reset();
        _writer.WriteByte((byte)player.Slot);
        _session.Broadcast(MessageType.PlayerHeart, _writer, Delivery.Reliable);
        HeartHeard?.Invoke(_session.LocalSlot, player.Slot);   // the sender sees their own heart
        CoopRuntime.Instance?.Matchmaking?.GiveHeart(MatchId, OwnId, player.PlayerId);
        Plugin.Log.LogInfo($"[Coop] hearts: gave slot {player.Slot} a heart");
        CoopTrace.Write("heart", 0, -1, detail: "given", other: player.Slot);
        return true;
    }

    /// <summary>
    /// 0 when the local slot has no roster entry.
    /// </summary>
    private ulong OwnId => _session.PlayerAt(_session.LocalSlot)?.PlayerId ?? 0;

    public bool SendSticker(int sticker)
    {
        // The uint cast also rejects negatives: -1 becomes 4294967295. The gate is consumed only
        // after the index and config checks pass.
        if ((uint)sticker >= SocialRules.Stickers.Length || Plugin.CoopStickers?.Value == false
            || !_stickerGate.TryPass(Now)) return false;
        _writer.Reset();
        _writer.WriteByte((byte)sticker);
        _session.Broadcast(MessageType.Sticker, _writer, Delivery.Reliable);
        StickerHeard?.Invoke(_session.LocalSlot, sticker);
        Plugin.Log.LogInfo($"[Coop] stickers: sent {SocialRules.Stickers[sticker]}");
        CoopTrace.Write("sticker", 0, -1, detail: SocialRules.Stickers[sticker], other: _session.LocalSlot);
        return true;
    }

    /// <summary>Sends the line; the error text (for the chat window) when it did not leave: empty, or too fast.</summary>
    public string SendChat(string text)
    {
        var line = SocialRules.CleanChat(text);
        // "" means nothing to send and nothing to show, while null means sent. An empty line does
        // not use up the rate gate.
        if (line.Length == 0) return "";
        if (!_chatGate.TryPass(Now)) return Loc.T("Slow down: one line per second.");
        _writer.Reset();
        // The receiver reads with the same 240 cap.
        _writer.WriteString(line, SocialRules.MaxChatBytes);
        var peers = _session.Broadcast(MessageType.ChatLine, _writer, Delivery.Reliable);
        // The sender echoes its own line here because OnMessage drops its relayed reflection.
        ChatHeard?.Invoke(_session.LocalSlot, NameOf(_session.LocalSlot), line);   // listen-echo to self
        Plugin.Log.LogInfo($"[Coop] chat: sent a line ({line.Length} chars, to {peers})");
        CoopTrace.Write("chat", 0, -1, detail: "sent", value: line.Length, other: _session.LocalSlot);
        return null;
    }

    // ----- mute and block ------------------------------------------------------------------------------

    /// <remarks>Muted players' chat and stickers are dropped here. Blocked players are muted as well.</remarks>
    private static readonly HashSet<ulong> Muted = new();

    public bool IsMuted(int slot)
    {
        var remote = _session.PlayerAt(slot);
        return remote != null && (Muted.Contains(remote.PlayerId) || BlockList.Contains(SocialRules.PlayerKey(remote.PlayerId)));
    }

    public void ToggleMute(RosterEntry player)
    {
        if (player == null || player.Slot == _session.LocalSlot) return;
        // Add succeeds means now muted. Otherwise Remove returns true and on becomes false.
        var on = Muted.Add(player.PlayerId) || !Muted.Remove(player.PlayerId);
        Plugin.Log.LogInfo($"[Coop] mute: slot {player.Slot}" + (on ? " muted" : " unmuted"));
        CoopTrace.Write("mute", 0, -1, detail: on ? "on" : "off", other: player.Slot);
    }

    /// <returns>True when the player is now blocked.</returns>
    public bool ToggleBlock(RosterEntry player)
    {
        // Blocking is offered only in matchmade sessions; muting works in any session.
        if (player == null || player.Slot == _session.LocalSlot || !MatchSession) return false;
        var key = SocialRules.PlayerKey(player.PlayerId);
        var on = !BlockList.Contains(key);
        if (on) BlockList.Add(key, player.Name); else BlockList.Remove(key);
        Plugin.Log.LogInfo($"[Coop] block: slot {player.Slot}" + (on ? " blocked" : " unblocked") + $" ({BlockList.Count} on the list)");
        CoopTrace.Write("block", 0, -1, detail: on ? "on" : "off", other: player.Slot);
        return on;
    }

    public bool IsBlocked(RosterEntry player) =>
        player != null && BlockList.Contains(SocialRules.PlayerKey(player.PlayerId));

    /// <summary>
    /// Slots are zero-based: slot 0 falls back to "Player 1".
    /// </summary>
    private string NameOf(int slot) => _session.PlayerAt(slot)?.Name ?? string.Format(CultureInfo.InvariantCulture, "Player {0}", slot + 1);

    // ----- inbound -------------------------------------------------------------------------------------

    private void OnMessage(GameMessage message, NetReader payload)
    {
        var fromSlot = message.FromSlot;
        if (fromSlot == _session.LocalSlot) return;   // never renders its own relayed reflection
        try
        {
        switch (message.Type)
        {
            case MessageType.ChatLine:
            {
                // Cleaned again on arrival rather than relying on the sender's cleaning.
                var line = SocialRules.CleanChat(payload.ReadString(SocialRules.MaxChatBytes));
                var show = line.Length > 0 && !IsMuted(fromSlot) && (Plugin.CoopChat?.Value ?? true);
                if (show)
                {
                    ChatFonts.Ensure(line);   // register the glyphs before the first one renders
                    ChatHeard?.Invoke(fromSlot, NameOf(fromSlot), line);
                }
                Plugin.Log.LogInfo($"[Coop] chat: got a line from slot {fromSlot} ({line.Length} chars, {(show ? "shown" : "hidden")})");
                CoopTrace.Write("chat", 0, -1, detail: show ? "got" : "hidden", value: line.Length, other: fromSlot);
                break;
            }
            case MessageType.Sticker:
            {
                // A byte can reach 255, so it is checked against the sticker count. An
                // out-of-range value is only logged, as "#n".
                var sticker = payload.ReadByte();
                var show = sticker < SocialRules.Stickers.Length && !IsMuted(fromSlot) && (Plugin.CoopShowStickers?.Value ?? true);
                if (show) StickerHeard?.Invoke(fromSlot, sticker);
                Plugin.Log.LogInfo($"[Coop] stickers: got {(sticker < SocialRules.Stickers.Length ? SocialRules.Stickers[sticker] : "#" + sticker)} from slot {fromSlot}{(show ? "" : " (hidden)")}");
                CoopTrace.Write("sticker", 0, -1, detail: show ? "got" : "hidden", other: fromSlot);
                break;
            }
            // Hearts are not filtered by mute or block.
            case MessageType.PlayerHeart:
            {
                var to = payload.ReadByte();
                HeartHeard?.Invoke(fromSlot, to);
                Plugin.Log.LogInfo($"[Coop] hearts: slot {fromSlot} gave slot {to} a heart");
                CoopTrace.Write("heart", 0, -1, detail: "to " + to.ToString(CultureInfo.InvariantCulture), other: fromSlot);
                break;
            }
            case MessageType.FriendOffer:
            {
                var toSlot = payload.ReadByte();
                var on = payload.ReadBool();
                // Mutual consent only: a friend is added when both ticked, whichever ticked last. Only an
                // offer addressed to this seat counts.
                if (toSlot == _session.LocalSlot && Friends.Heard(fromSlot, on))
                {
                    Plugin.Log.LogInfo($"[Coop] Steam friend: slot {fromSlot}" + (on ? " offers" : " took the offer back")
                        + (Friends.Agreed(fromSlot) ? " (both agreed)" : ""));
                    CoopTrace.Write("friend-offer", 0, -1, detail: on ? "heard on" : "heard off", other: fromSlot);
                }
                break;
            }
        }
        }
        catch (NetReadException ex)   // a broken payload never takes the pump
        {
            Plugin.Log.LogWarning($"[Coop] social: a broken {message.Type} from slot {fromSlot} ({ex.Message})");
        }
    }

    /// <summary>What the roster shows as the friend button for one player.</summary>
    public enum FriendChip { Hidden, Offer, Waiting, Add }
}
