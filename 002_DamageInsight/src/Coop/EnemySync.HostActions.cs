/*
 * Keeps enemy actions, phases, waves, state and hits in step between the host and the other
 * players. On the host, the On… entry points turn local events into EnemyEvent messages, and
 * SendSnapshot and SampleBossPositions run on timers. On a client, PlayCall, PlayBehaviour and
 * EnterPhase replay those events on the matching local enemy. Each replay is a coroutine stored in
 * _replays, so StopReplay can cancel the previous replay and release the holds its behaviours left
 * on the enemy. _ownMoves marks the actions used by the current replay, with a longer deadline
 * while it runs and a grace deadline once its callback fires.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Characters;
using Characters.AI;
using DamageInsight.Coop.Net;
using DamageInsight.Coop.Sync;
using Plugins.Data;
using UnityEngine;
using UserInput;
using Behaviour = Characters.AI.Behaviours.Behaviour;

namespace DamageInsight.Coop
{
	internal sealed partial class EnemySync
	{
		/// <summary>
		/// ホストが走らせた振る舞いを、その敵の中での名前で送る。
		/// </summary>
		internal void OnHostHelperBehaviour(Behaviour behaviour, AIController controller)
		{
			// Only the host sends calls, and only once a map is bound.
			if (!IsHost || _map == null || behaviour == null)
				return;

			var character = controller != null ? controller.character : null;
			// An enemy with no net id cannot be named to clients, so the call is only traced.
			if (character == null || !_ids.TryGetValue(character, out var id))
			{
				CoopTrace.Write("call-unbound", _room, -1, character != null ? CoopTrace.NameOf(character) : null,
					behaviour.GetType().Name);
				return;
			}

			// The "@" prefix makes PlayCall on the receiver route this to PlayHelperBehaviour
			// instead of the BossSync.Calls table. The path is taken relative to
			// RootOf(character), the same root BehaviourOf uses to look it up.
			var path = "@" + BossSync.PathOf(behaviour, RootOf(character));
			// The receiver stores this number with BossSync.SetSeq before it replays the call.
			var seq = BossSync.NextSeq(character);
			var target = CoopTargeting.TargetOf(character);
			var slot = target != null ? _slotOf(target) : -1;
			CoopTrace.Write("call", _room, id, CoopTrace.NameOf(character),
				$"{behaviour.GetType().Name} {path} #{seq}", targetSlot: slot);
			NoteTarget(id, slot);
			// TargetSlot is one byte, and 255 means "keep the current target". Slot 2 is sent as
			// 2; -1 (no target) or anything from 255 up is sent as 255.
			SendEvent(new EnemyEvent
			{
				Kind = EnemyEventKind.Call,
				NetId = id,
				ActionPath = path,
				Seq = seq,
				TargetSlot = slot >= 0 && slot < 255 ? (byte)slot : (byte)255,
			});
		}

		/// <summary>
		/// ホストが走らせた振る舞いをこの端末の同じ敵で演じる。
		/// </summary>
		/// <remarks>
		/// 演じ始める前に、同じ敵で走っている前の演技を止める（RunHelper）。
		/// </remarks>
		void PlayHelperBehaviour(EnemyEvent e)
		{
			// The host may act with an enemy this client still has inactive. fromMove: true wakes
			// it without the waiting-wave delay.
			var character = EnemyOf(e.NetId);
			if (character != null && !character.health.dead && !character.gameObject.activeInHierarchy)
				ActivateLikeHost(e.NetId, character, fromMove: true);
			// Checked again because ActivateLikeHost can refuse, for example when the host
			// reported this id dead or a door is waiting for its trap.
			if (character == null || !character.gameObject.activeInHierarchy || character.health.dead)
			{
				CoopTrace.Write("call-skipped", _room, e.NetId, CoopTrace.NameOf(character),
					e.ActionPath + (character == null ? " no such enemy" : ""));
				return;
			}

			// Strips the "@" that OnHostHelperBehaviour added, leaving the path that BehaviourOf
			// keys on.
			var behaviour = BehaviourOf(character, e.ActionPath.Substring("@".Length));
			var ai = behaviour != null ? AiFor(character, behaviour) : null;
			// The trace suffix says which lookup failed: none for a missing behaviour, "(no AI)"
			// or "(inactive)".
			if (behaviour == null || ai == null || !behaviour.gameObject.activeInHierarchy)
			{
				CoopTrace.Write("call-not-found", _room, e.NetId, CoopTrace.NameOf(character),
					e.ActionPath + (behaviour == null ? "" : ai == null ? " (no AI)" : " (inactive)"));
				return;
			}

			// 0xFF leaves the local target as it is.
			if (e.TargetSlot != 0xFF)
				CoopTargeting.SetTarget(character, _playerOf(e.TargetSlot));
			// The sequence is set before the coroutine starts, so the replay runs under the host's
			// number.
			BossSync.SetSeq(character, e.Seq);
			// The behaviour is both the coroutine's runner and the helper whose actions are
			// recorded as this enemy's own moves.
			RunHelper(character, behaviour, behaviour.CRun(ai), behaviour);
			CoopTrace.Write("call-played", _room, e.NetId, CoopTrace.NameOf(character),
				$"{behaviour.GetType().Name} {e.ActionPath} #{e.Seq}",
				targetSlot: e.TargetSlot != 0xFF ? e.TargetSlot : -1);
		}

		/// <summary>
		/// 演技を置き、その演技が使う行動を「自分の行動」として期限付きで覚えておく。
		/// </summary>
		void RunHelper(Character enemy, MonoBehaviour runner, IEnumerator routine, Component helper)
		{
			// At most one replay per enemy: the previous one is stopped and its holds are released
			// before the new one is stored.
			StopReplay(enemy);

			// With no helper the set is empty, but the enemy still gets an _ownMoves entry with a
			// deadline.
			var moves = helper != null ? BossSync.ActionsOf(helper) : new HashSet<Characters.Actions.Action>();
			// While the replay runs, its moves count as its own until Now + OwnMovesLongest.
			_ownMoves[enemy] = (moves, Now + OwnMovesLongest);
			routine = new BossSync.Steps(routine, new BossSync.Steps.Shared
			{
				Replaying = true,
			}, () =>
			{
				// The callback passed to Steps shortens the deadline to the grace period. It does
				// so only if the entry still holds this replay's set; a newer RunHelper replaces
				// the set, and its deadline must stay untouched.
				if (_ownMoves.TryGetValue(enemy, out var own) && ReferenceEquals(own.Item1, moves))
					_ownMoves[enemy] = (moves, Now + OwnMovesGrace);
			});
			// The runner is stored with the Coroutine because StopCoroutine has to be called on
			// the same MonoBehaviour that started it.
			_replays[enemy] = (runner, runner.StartCoroutine(routine));
		}

		/// <summary>
		/// ボスの行動をこの端末で演じる（StartCall の同期）。
		/// </summary>
		/// <remarks>
		/// 戻りの無い行動はその素材固有の処理で終わらせる（<see cref="BossSync.CallInfo.Instant"/>）。
		/// </remarks>
		void PlayCall(EnemyEvent e)
		{
			// Dispatch order: "@" behaviour paths first, then boss part paths, then named entries
			// in BossSync.Calls.
			if (e.ActionPath.StartsWith("@", StringComparison.Ordinal))
			{
				PlayHelperBehaviour(e);
				return;
			}

			if (BossParts.Handles(e.ActionPath))
			{
				PlayPartCall(e);
				return;
			}

			var character = EnemyOf(e.NetId);
			// An inactive enemy is woken only for paths listed in Calls, so an unknown path never
			// activates it.
			if (character != null && !character.health.dead && !character.gameObject.activeInHierarchy &&
			    BossSync.Calls.ContainsKey(e.ActionPath))
				ActivateLikeHost(e.NetId, character, fromMove: true);
			if (character == null || !character.gameObject.activeInHierarchy || character.health.dead ||
			    !BossSync.Calls.TryGetValue(e.ActionPath, out var info))
			{
				CoopTrace.Write("call-skipped", _room, e.NetId, CoopTrace.NameOf(character),
					e.ActionPath + (character == null ? " no such enemy" : ""));
				return;
			}

			// 素材の構造と違う端末で動いている敵は素材の AI が全部そろうとは限らない。無いものは使わない。
			AIController ai = null;
			// A client's enemy may lack the AI type the call needs. The first non-null AI of type
			// info.Ai is used.
			if (_aisOf.TryGetValue(character, out var ais))
				ai = ais.FirstOrDefault(a => a != null && info.Ai.IsInstanceOfType(a));
			if (ai == null)
			{
				CoopTrace.Write("call-not-found", _room, e.NetId, CoopTrace.NameOf(character),
					e.ActionPath + " (no " + info.Ai.Name + ")");
				return;
			}

			if (e.TargetSlot != 0xFF)
				CoopTargeting.SetTarget(character, _playerOf(e.TargetSlot));

			// Instant calls run at once. They start no coroutine, leave any running replay and the
			// sequence number alone, and then return.
			if (info.Instant != null)
			{
				info.Instant(ai, e.Extra, e.Speed);
				CoopTrace.Write("call-played", _room, e.NetId, CoopTrace.NameOf(character),
					$"{e.ActionPath} {e.Extra} {e.Speed:0.##} #{e.Seq}",
					targetSlot: e.TargetSlot != 0xFF ? e.TargetSlot : -1);
				return;
			}

			BossSync.SetSeq(character, e.Seq);
			var routine = info.Routine(ai, e.Extra, e.Speed);
			// Without a helper no actions are marked as own: the old replay is stopped and the
			// _ownMoves entry is removed before the new coroutine starts on the AI.
			if (info.Helper != null)
				RunHelper(character, ai, routine, info.Helper(ai));
			else
			{
				StopReplay(character);
				_ownMoves.Remove(character);
				_replays[character] = (ai, ai.StartCoroutine(routine));
			}
			CoopTrace.Write("call-played", _room, e.NetId, CoopTrace.NameOf(character),
				$"{e.ActionPath} {e.Extra} {e.Speed:0.##} #{e.Seq}",
				targetSlot: e.TargetSlot != 0xFF ? e.TargetSlot : -1);
		}

		/// <summary>
		/// ボスが次の形態に移ったことをクライアントへ送る。
		/// </summary>
		internal void OnHostPhase(Character enemy, byte phase)
		{
			// Host only, and only for enemies that have a net id. The phase number travels in
			// Extra.
			if (!IsHost || enemy == null || !_ids.TryGetValue(enemy, out var id))
				return;

			CoopTrace.Write("phase", _room, id, CoopTrace.NameOf(enemy), null, phase);
			SendEvent(new EnemyEvent { Kind = EnemyEventKind.Phase, NetId = id, Extra = phase });
		}

		/// <summary>
		/// 敵の子孫から名前（<see cref="BossSync.PathOf"/>）で振る舞いを引く。
		/// </summary>
		/// <remarks>
		/// 敵ごとに初めて使うときだけ階層を走査して辞書にしておく。
		/// </remarks>
		Behaviour BehaviourOf(Character enemy, string path)
		{
			// The hierarchy is scanned once per enemy, inactive children included. Later lookups
			// use the cached map. When two behaviours share a path, the one scanned last is kept.
			if (!_behavioursOf.TryGetValue(enemy, out var map))
			{
				map = new Dictionary<string, Behaviour>();
				var root = RootOf(enemy);
				foreach (var behaviour in root.GetComponentsInChildren<Behaviour>(true))
				{
					if (behaviour != null)
						map[BossSync.PathOf(behaviour, root)] = behaviour;
				}
				_behavioursOf[enemy] = map;
			}

			return map.TryGetValue(path, out var found) ? found : null;
		}

		/// <summary>
		/// 行動を演じる敵が持つ AI を返す。振る舞いから辿れるものを優先し、無ければ最初のものを返す。
		/// </summary>
		AIController AiFor(Character enemy, Component behaviour)
		{
			if (!_aisOf.TryGetValue(enemy, out var ais) || ais.Count == 0)
				return null;

			// An AI whose transform is the behaviour's own or an ancestor is preferred. Otherwise
			// the first AI in the list is returned.
			foreach (var ai in ais)
			{
				if (ai != null && behaviour.transform.IsChildOf(ai.transform))
					return ai;
			}

			return ais[0];
		}

		/// <summary>
		/// ホストに合わせて敵を起こす。敵から Map までの親を有効にし、死んでいれば生き返らせる。
		/// </summary>
		/// <remarks>
		/// ホストが死んだと言った敵と、罠を待っている扉の敵は起こさない。待機中の波の敵は、初めて
		/// 起こそうとした時刻から少し経つまで起こさない。
		/// </remarks>
		/// <param name="fromMove">行動の演技から起こすとき。待機中の波の猶予を見ない。</param>
		bool ActivateLikeHost(ushort id, Character enemy, bool fromMove, double now = 0)
		{
			if (_map == null)
				return false;

			if (_hostDead.ContainsKey(id))
			{
				// HashSet.Add is true only the first time, so each refused id is traced once.
				if (_deadRefusedTraced.Add(id))
					CoopTrace.Write("activate-refused", _room, id, CoopTrace.NameOf(enemy), "the host said it died");
				return false;
			}

			if (IsDoorWaitingForTrap(id, enemy))
				return false;

			// A waiting wave's enemy is held back for 0.5 s from the first attempt. First try at
			// now=10.0 stores 10.0; a try at 10.3 returns false; a try at 10.5 goes ahead.
			if (!fromMove && _waveOf.TryGetValue(enemy, out var wave) && wave != null &&
			    wave.state == Level.EnemyWave.State.Waiting)
			{
				if (!_shownSince.TryGetValue(id, out var since))
					_shownSince[id] = since = now;
				if (now - since < 0.5)
					return false;
			}

			// Every inactive object from the enemy up to, but not including, the map transform is
			// switched on.
			var transform = _map.transform;
			for (var current = enemy.transform;
			     current != null && current != transform;
			     current = current.parent)
			{
				if (!current.gameObject.activeSelf)
					current.gameObject.SetActive(true);
			}

			if (enemy.health != null && enemy.health.dead)
				enemy.health.Revive();
			// The result is the real activeInHierarchy, which can still be false if the map or
			// anything above it is inactive.
			var active = enemy.gameObject.activeInHierarchy;
			CoopTrace.Write(active ? "activated" : "activate-failed", _room, id, CoopTrace.NameOf(enemy));
			return active;
		}

		void StopReplay(Character enemy)
		{
			// With no entry, a destroyed runner or a null coroutine, nothing is stopped and the
			// entry stays in _replays.
			if (!_replays.TryGetValue(enemy, out var entry) ||
			    entry.Item1 == null || entry.Item2 == null)
				return;

			entry.Item1.StopCoroutine(entry.Item2);
			_replays.Remove(enemy);
			// Holds are released after the stop so the coroutine cannot attach them again.
			ReleaseHolds(enemy, entry.Item1);
		}

		/// <summary>
		/// 演技を走らせていた部品の配下にある振る舞いが敵に置いたままの保持（演出中・無敵・不死・
		/// 止まらない）を外す。
		/// </summary>
		static void ReleaseHolds(Character enemy, MonoBehaviour runner)
		{
			if (enemy == null || runner == null)
				return;

			// HoldKeys is a shared static buffer. It is cleared before filling and after use so no
			// references stay between calls.
			HoldKeys.Clear();
			runner.GetComponentsInChildren<Behaviour>(true, HoldKeys);
			var released = 0;
			// Each behaviour under the runner is tried as a key on all four holds. Only successful
			// detaches are counted for the trace.
			foreach (var key in HoldKeys)
			{
				if (enemy.cinematic.Detach(key))
					released++;
				if (enemy.invulnerable.Detach(key))
					released++;
				if (enemy.health != null && enemy.health.undying.Detach(key))
					released++;
				if (enemy.status != null && enemy.status.unstoppable.Detach(key))
					released++;
			}
			HoldKeys.Clear();
			if (released > 0)
				CoopTrace.Write("holds-released", TraceRoom, TraceIdOf(enemy), CoopTrace.NameOf(enemy),
					runner.GetType().Name, released);
		}

		/// <summary>
		/// ホストが始めた振る舞いをこの端末の同じ敵で演じる。
		/// </summary>
		void PlayBehaviour(EnemyEvent e)
		{
			var character = EnemyOf(e.NetId);
			// Unlike the call paths, this makes no activation attempt. An inactive enemy is
			// skipped.
			if (character == null || !character.gameObject.activeInHierarchy || character.health.dead)
			{
				CoopTrace.Write("behaviour-skipped", _room, e.NetId, CoopTrace.NameOf(character),
					character == null ? "no such enemy" : character.health.dead ? "dead" : "not active");
				return;
			}

			var behaviour = BehaviourOf(character, e.ActionPath);
			var ai = behaviour != null ? AiFor(character, behaviour) : null;
			if (behaviour == null || ai == null || !behaviour.gameObject.activeInHierarchy)
			{
				CoopTrace.Write("behaviour-not-found", _room, e.NetId, CoopTrace.NameOf(character),
					e.ActionPath + (behaviour == null ? "" : ai == null ? " (no AI)" : " (inactive)"));
				return;
			}

			if (e.TargetSlot != 0xFF)
				CoopTargeting.SetTarget(character, _playerOf(e.TargetSlot));
			// The forced value from Extra is applied before the previous replay is stopped and the
			// new coroutine starts.
			BossSync.ForceOnClient(behaviour, e.Extra);
			StopReplay(character);
			// Plain behaviour replays mark no actions as own moves.
			_ownMoves.Remove(character);
			_replays[character] = (behaviour, behaviour.StartCoroutine(behaviour.CRun(ai)));
			CoopTrace.Write("behaviour-played", _room, e.NetId, CoopTrace.NameOf(character),
				$"{behaviour.GetType().Name} {e.ActionPath}", targetSlot: e.TargetSlot != 0xFF ? e.TargetSlot : -1);
		}

		void EnterPhase(EnemyEvent e)
		{
			var enemy = EnemyOf(e.NetId);
			var anyReal = false;
			if (enemy != null && _aisOf.TryGetValue(enemy, out var ais))
			{
				// The phase goes to every AI of the enemy. The trace reports "phase-applied" if
				// any of them accepted it; a missing enemy or AI list gives "phase-missing".
				foreach (var ai in ais)
					anyReal |= BossSync.EnterPhase(ai, e.Extra);
			}

			CoopTrace.Write(anyReal ? "phase-applied" : "phase-missing", _room, e.NetId, CoopTrace.NameOf(enemy),
				null, e.Extra);
		}

		/// <summary>
		/// 波が出たことをクライアントへ送る。波は Map の波の並びの中の番号で指す。
		/// </summary>
		/// <remarks>
		/// 部屋が分からないときは送らない。
		/// </remarks>
		internal void OnHostWave(Level.EnemyWave wave)
		{
			var waves = Level.Map.Instance?.waveContainer?.enemyWaves;
			// The wave is named by its index in the map's wave array, which must match on every
			// player.
			var index = waves != null ? Array.IndexOf(waves, wave) : -1;
			var room = CoopWorld.CurrentRoom();
			// Room 0 means no known room, and the event is sent scoped to the room.
			if (index >= 0 && room != 0)
			{
				CoopTrace.Write("wave", room, index, null);
				SendEvent(new EnemyEvent
				{
					Kind = EnemyEventKind.WaveSpawn,
					Wave = index,
				}, room);
			}
			else
				Plugin.Log.LogWarning($"[Coop] a wave appeared outside a known room (index {index}, room {room:x8})" +
				                      ": not shared");
		}

		/// <summary>
		/// ホストの敵状態を一定の間隔で送る。
		/// </summary>
		void SendSnapshot(double now)
		{
			if (now < _nextSnapshot)
				return;
			// Sends every 0.05 s. The Math.Max keeps a stall from causing a burst: with next=1.00
			// and now=1.30, next becomes 1.30 rather than 1.05, which would make each following
			// frame send until it caught up.
			_nextSnapshot = Math.Max(_nextSnapshot + 0.05, now);

			_states.Clear();
			var origin = (Vector2)_map.transform.position;
			// Ids are list index + 1. Summons carry SummonFlag ORed into the id, and _lifeById
			// entries use their own keys.
			for (var i = 0; i < _byId.Count; i++)
				AddState((ushort)(i + 1), _byId[i], origin);
			foreach (var link in _lifeById)
				AddState(link.Key, link.Value, origin);
			for (var i = 0; i < _summons.Count; i++)
				AddState((ushort)(SummonFlag | (i + 1)), _summons[i], origin);

			_writer.Reset();
			EnemyMessages.WriteSnapshot(_writer, _room, now, _states);
			// Sent unreliably; each snapshot carries the full list of live states.
			_session.Broadcast(MessageType.EnemySnapshot, _writer, Delivery.Unreliable);
			SnapshotsSent++;
		}

		/// <summary>
		/// ボス格の敵の位置を間引いてトレースへ流す。
		/// </summary>
		void SampleBossPositions(double now)
		{
			if (now < _nextBossSample)
				return;
			// Traces positions at most once every 2 s.
			_nextBossSample = now + 2.0;

			var origin = (Vector2)_map.transform.position;
			for (var i = 0; i < _byId.Count; i++)
				SampleBoss((ushort)(i + 1), _byId[i], origin);
			for (var i = 0; i < _summons.Count; i++)
				SampleBoss((ushort)(SummonFlag | (i + 1)), _summons[i], origin);
		}

		void SampleBoss(ushort id, Character c, Vector2 origin)
		{
			// Only live, active Adventurer or Boss characters are sampled.
			if (c == null || (c.type != Character.Type.Adventurer && c.type != Character.Type.Boss) ||
			    !c.gameObject.activeInHierarchy || c.health == null || c.health.dead)
				return;

			var target = CoopTargeting.RawTargetOf(c);
			CoopTrace.Write("enemy-pos", _room, id, CoopTrace.NameOf(c),
				CoopTrace.Spot((Vector2)c.transform.position - origin),
				targetSlot: target != null ? _slotOf(target) : -1);
		}

		void AddState(ushort id, Character enemy, Vector2 origin)
		{
			if (enemy == null || !enemy.gameObject.activeInHierarchy || enemy.health == null || enemy.health.dead)
				return;

			// 生きている状態を送るので、死んだと送った印を外す。
			if (_diedSent.Count > 0)
				_diedSent.Remove(id);

			var p = (Vector2)enemy.transform.position;
			var v = enemy.movement != null ? enemy.movement.velocity : Vector2.zero;
			var ani = enemy.animationController != null ? enemy.animationController.parameter : null;
			var flags = EnemyFlags.None;
			if (ani != null && ani.grounded) flags |= EnemyFlags.Grounded;
			if (ani != null && ani.walk) flags |= EnemyFlags.Walking;
			if (enemy.cinematic.value) flags |= EnemyFlags.Cinematic;
			if (enemy.invulnerable.value) flags |= EnemyFlags.Invulnerable;
			if (enemy.status != null && enemy.status.stuned) flags |= EnemyFlags.Stunned;
			if (enemy.status != null && enemy.status.freezed) flags |= EnemyFlags.Frozen;
			if (enemy.status != null && enemy.status.burning) flags |= EnemyFlags.Burning;
			if (enemy.status != null && enemy.status.poisoned) flags |= EnemyFlags.Poisoned;
			if (enemy.status != null && enemy.status.wounded) flags |= EnemyFlags.Wounded;

			// Position is relative to the map's origin, so players whose maps sit at different
			// world positions agree. Velocity is sent as is.
			_states.Add(new EnemyState
			{
				NetId = id,
				Flags = flags,
				Position = new Vec2(p.x - origin.x, p.y - origin.y),
				Velocity = new Vec2(v.x, v.y),
				FacingRight = enemy.lookingDirection == Character.LookingDirection.Right,
				Health = (float)enemy.health.currentHealth,
			});
		}

		/// <summary>
		/// ホストのプレイヤー側の一撃を他の端末へ送る。
		/// </summary>
		void SendHostHit(ushort id, Character attacker, in Characters.Damage took)
		{
			// Only the host sends, only for real player-side attackers that are not copies, only
			// hits of at least 1, and only when someone else is in the roster.
			if (!IsHost || attacker == null || CoopCopies.BelongsToCopy(attacker) || took.amount < 1 ||
			    _session.Roster.Count < 2 || !CoopCopies.IsPlayerSide(attacker))
				return;

			_hitWriter.Reset();
			var hit = new EnemyHit
			{
				NetId = id,
				Amount = took.amount,
				Critical = took.critical,
				AttackType = (byte)took.attackType,
				MotionType = (byte)took.motionType,
				Attribute = (byte)took.attribute,
			};
			EnemyMessages.WriteHit(_hitWriter, _room, in hit);
			_session.Broadcast(MessageType.EnemyHit, _hitWriter, Delivery.Unreliable);
		}

		/// <summary>
		/// ゲスト側でホストのヒットを再現し、仲間のダメージ数字を出す。
		/// </summary>
		void ShowHostHit(in EnemyHit hit)
		{
			// Only an explicit false turns teammate numbers off. A missing setting still shows
			// them.
			if (Plugin.DamageNumbersTeammates?.Value == false)
				return;

			var target = EnemyOf(hit.NetId);
			if (target == null || !target.gameObject.activeInHierarchy)
				return;

			var at = (Vector2)(target.collider != null
				? target.collider.bounds.center
				: target.transform.position);
			// The damage is rebuilt with the slot-0 avatar as attacker and is placed at the
			// collider's centre when there is one. It is only shown, never applied to health.
			var took = new Characters.Damage(_avatarOf(0), hit.Amount, at, (Damage.Attribute)hit.Attribute, (Damage.AttackType)hit.AttackType, (Damage.MotionType)hit.MotionType, 1.0, 0f, 0.0, 1.0, 1.0, false, false, 0.0, 0.0, 0, null, 1.0)
			{
				critical = hit.Critical
			};
			DamageInsight.Patches.DamageNumberPatch.SpawnTeammate(in took, TeammateTags.ColorOf(0));
		}

		void OnHit(GameMessage message, NetReader payload)
		{
			var hit = EnemyMessages.ReadHit(payload, out var room);
			if (!IsHost)
			{
				// A client shows hits only when they come from slot 0 and name its current room.
				if (message.FromSlot == 0 && room == _room)
					ShowHostHit(in hit);
				return;
			}
			if (room != _room)
				return;
			var target = EnemyOf(hit.NetId);
			if (target == null || target.health == null || target.health.dead ||
			    !target.gameObject.activeInHierarchy)
			{
				CoopTrace.Write("hit-refused", room, hit.NetId, CoopTrace.NameOf(target),
					target == null ? "no such enemy" :
					target.health != null && target.health.dead ? "already dead" :
					"not active", hit.Amount, double.NaN, double.NaN, message.FromSlot);
				return;
			}

			var before = target.health.currentHealth;
			var attacker = _avatarOf(message.FromSlot);
			var anchor = (Vector2)(target.collider != null
				? target.collider.bounds.center
				: target.transform.position);
			var took = new Damage(attacker, hit.Amount, anchor, (Damage.Attribute)hit.Attribute, (Damage.AttackType)hit.AttackType, (Damage.MotionType)hit.MotionType, 1.0, 0f, 0.0, 1.0, 1.0, false, false, 0.0, 0.0, 0, null, 1.0)
			{
				critical = hit.Critical
			};
			// Stopping power is copied onto the damage and the hit is stopped for that long before
			// the damage is taken.
			var stun = hit.StoppingPower;
			if (stun > 0 && target.hit != null)
			{
				took.stoppingPower = stun;
				target.hit.Stop(stun);
			}

			// The host applies the guest's hit to the real health. When TakeDamage returns false
			// for an amount of 1 or more, a teammate number in the sender's colour is spawned
			// here.
			var hurt = target.health.TakeDamage(ref took);
			HitsApplied++;
			if (!hurt && took.amount >= 1)
			{
				if (Plugin.DamageNumbersTeammates?.Value ?? true)
					DamageInsight.Patches.DamageNumberPatch.SpawnTeammate(in took, TeammateTags.ColorOf(message.FromSlot));
			}
			CoopTrace.Write("hit-applied", room, hit.NetId, CoopTrace.NameOf(target),
				hit.Critical ? "crit" : null, hit.Amount, before, target.health.currentHealth, message.FromSlot);
		}

		/// <summary>
		/// ゲスト自身の一撃で状態異常が敵にかかったとき、それをホストへ送る ―― 気絶・凍結・炎上・出血・毒。
		/// </summary>
		/// <remarks>
		/// 送るのはかかった瞬間だけ。
		/// </remarks>
		internal void OnLocalStatus(Character target, Character attacker, CharacterStatus.Kind kind)
		{
			if (!IsClient || target == null || attacker == null ||
			    _lifeOnly.Contains(target) || !_ids.TryGetValue(target, out var id) || (int)kind > (int)CharacterStatus.Kind.Poison)
				return;
			if (CoopCopies.BelongsToCopy(attacker) || !CoopCopies.IsPlayerSide(attacker))
				return;

			// For non-lock kinds the time is recorded in _ownStatusAt under (id, kind).
			if (!IsLock(kind))
				_ownStatusAt[(id, kind)] = Now;
			_writer.Reset();
			EnemyMessages.WriteStatus(_writer, _room, id, (byte)kind);
			// Sent reliably to slot 0, the host.
			_session.Send(0, MessageType.EnemyStatus, _writer, Delivery.Reliable);
			CoopTrace.Write("status-sent", _room, id, CoopTrace.NameOf(target), kind.ToString());
		}

		/// <summary>
		/// 体を止める状態異常（気絶・凍結）か。
		/// </summary>
		static bool IsLock(CharacterStatus.Kind kind) => kind is CharacterStatus.Kind.Stun or CharacterStatus.Kind.Freeze;

		/// <summary>
		/// 状態異常の種類ごとに、作品側のその能力を返す。
		/// </summary>
		static Characters.Abilities.Statuses.CharacterStatusAbility Running(CharacterStatus status, CharacterStatus.Kind kind)
		{
			// Any kind other than the five listed returns null.
			switch (kind)
			{
				case CharacterStatus.Kind.Stun:
					return status.stun;
				case CharacterStatus.Kind.Freeze:
					return status.freeze;
				case CharacterStatus.Kind.Burn:
					return status.burn;
				case CharacterStatus.Kind.Wound:
					return status.wound;
				case CharacterStatus.Kind.Poison:
					return status.poison;
				default:
					return null;
			}
		}

		/// <summary>
		/// 状態異常の種類ごとに、いまかかっているかを読む。
		/// </summary>
		static bool Has(CharacterStatus status, CharacterStatus.Kind kind)
		{
			// Any kind other than the five listed reads as not applied.
			switch (kind)
			{
				case CharacterStatus.Kind.Stun:
					return status.stuned;
				case CharacterStatus.Kind.Freeze:
					return status.freezed;
				case CharacterStatus.Kind.Burn:
					return status.burning;
				case CharacterStatus.Kind.Wound:
					return status.wounded;
				case CharacterStatus.Kind.Poison:
					return status.poisoned;
				default:
					return false;
			}
		}

		/// <summary>
		/// 能力にかけた者がいて、それが分身に属さないか。
		/// </summary>
		static bool IsOwn(Characters.Abilities.Statuses.CharacterStatusAbility running)
			=> running != null && running.attacker != null && !CoopCopies.BelongsToCopy(running.attacker);
	}
}
