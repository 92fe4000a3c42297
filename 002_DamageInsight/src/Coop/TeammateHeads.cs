using System;
using System.Collections.Generic;
using Characters;
using Characters.Actions.Constraints;
using Characters.Operations.Customs;
using Characters.Projectiles;
using HarmonyLib;
using Services;
using Singletons;
using UnityEngine;

namespace DamageInsight.Coop
{
    /// <summary>
    /// 파편(스컬 머리) 규칙.
    ///
    /// 지키려는 불변식은 "나의 파편이 나의 캐릭터에만 돌아온다".
    ///  - 재본(TeleportToSkulHead)이 SkulHeadToTeleport.instance 를 '가장 최근의 활성' 으로
    ///    고른다. 동료가 동시에 던지면 그 사이에 동료가 생겨 머리가 엉뚱한 캐릭터로 돌아간다.
    ///  - 스킬의 "이미 방출 중이면 사용 불가"(SkulHeadConstraint.Pass)는 머리가 하나뿐이라고
    ///    가정한다. 어느 쪽에서든 하나라도 나가 있으면 서로를 막는다.
    /// </summary>
    internal static class TeammateHeads
    {
        /// <summary>활성화된 파편 목록. OnEnable 시각 순(최근이 뒤).</summary>
        private static readonly List<SkulHeadToTeleport> Heads = new List<SkulHeadToTeleport>();

        private static bool InCoop => CoopWorld.Current?.Active == true;

        private static Character LocalPlayer =>
            Singleton<Service>.Instance?.levelManager?.player;

        /// <summary><paramref name="owner"/> 가 던진 파편 중 가장 최근의 활성. 없으면 null.</summary>
        internal static SkulHeadToTeleport NewestOf(Character owner)
        {
            if (owner == null) return null;
            for (int i = Heads.Count - 1; i >= 0; i--)
            {
                SkulHeadToTeleport head = Heads[i];
                // Disabled heads stay in the list until destroyed or pushed out, so inactive ones
                // are skipped here.
                if (head == null || !head.gameObject.activeSelf) continue;
                Projectile p = head.GetComponent<Projectile>();
                if (p != null && p.owner == owner) return head;
            }
            return null;
        }

        [HarmonyPatch(typeof(SkulHeadToTeleport), "OnEnable")]
        public static class Track
        {
            private static void Postfix(SkulHeadToTeleport __instance)
            {
                // 파괴된 파편은 목록에서 먼저 걷어 낸다.
                Heads.RemoveAll(h => h == null);
                // Remove then Add moves a re-enabled head to the end without duplicating it,
                // keeping the list ordered by latest OnEnable.
                Heads.Remove(__instance);
                Heads.Add(__instance);
                // Past 32 entries the oldest is dropped; NewestOf scans from the end, so the
                // newest heads are the ones kept.
                if (Heads.Count > 32) Heads.RemoveAt(0);
            }
        }

        /// <summary>
        /// 재본이 실행한 캐릭터 자신의 파편으로 가게 한다. 그 캐릭터의 파편이 없으면 원본을 건너뛴다.
        /// 실행 뒤에는 instance 를 로컬 플레이어의 가장 최근 파편으로 되돌린다.
        /// </summary>
        [HarmonyPatch(typeof(TeleportToSkulHead), nameof(TeleportToSkulHead.Run),
            new[] { typeof(Character) })]
        public static class OwnHeadForRebone
        {
            private static bool Prefix(Character owner)
            {
                if (!InCoop) return true;
                SkulHeadToTeleport head = NewestOf(owner);
                // When this owner has no active head, returning false skips the original Run, so
                // the rebone does nothing rather than flying to a teammate's head.
                if (head == null) return false;
                SkulHeadToTeleport.instance = head;
                return true;
            }

            // Runs after every Run, skipped or not, and resets instance to the local player's
            // newest head, or null if none, so other readers of instance see the local player's
            // head.
            private static void Postfix()
            {
                if (InCoop)
                    SkulHeadToTeleport.instance = NewestOf(LocalPlayer);
            }
        }

        /// <summary>
        /// 코옵에서는 "파편이 나가 있음" 을 스킬을 가진 캐릭터 자신의 파편으로만 판정한다.
        /// 캐릭터를 찾지 못하면 로컬 플레이어를 기준으로 한다.
        /// </summary>
        [HarmonyPatch(typeof(SkulHeadConstraint), nameof(SkulHeadConstraint.Pass))]
        public static class OwnHeadIsOut
        {
            private static bool Prefix(SkulHeadConstraint __instance, ref bool __result)
            {
                if (!InCoop) return true;
                Character owner = __instance.GetComponentInParent<Character>();
                if (owner == null) owner = LocalPlayer;
                // Only this owner's active head counts; heads thrown by other players never affect
                // the result.
                __result = NewestOf(owner) == null;
                return false;
            }
        }

        /// <summary>
        /// SkulHeadController.LateUpdate 에서 나는 NullReferenceException 을 삼킨다.
        /// 다른 예외는 그대로 전달한다.
        /// </summary>
        [HarmonyPatch(typeof(SkulHeadController), "LateUpdate")]
        public static class QuietHeadSprite
        {
            private static Exception Finalizer(Exception __exception)
            {
                // A Harmony finalizer that returns null suppresses the exception; returning it
                // rethrows.
                return __exception is NullReferenceException ? null : __exception;
            }
        }
    }
}
