using System.Collections.Generic;
using Characters;
using Services;
using Singletons;
using UnityEngine;

namespace DamageInsight.Coop
{
    /// <summary>
    /// 동료 캐릭터를 가시화한다. SpriteEffectStack.LateUpdate 뒤에 건다.
    ///  - 동료: 반투명 + 자기 슬롯 색의 외곽선.
    ///  - 나: 굵은 외곽선. 기본 색은 초록이며 White/Cyan/Yellow/Player(슬롯 색)로 바꿀 수 있고,
    ///    설정으로 끌 수 있다.
    /// 페이드는 렌더러당 한 프레임에 한 번만 쓴다. 베이스 알파를 기억했다가 원하는 불투명도를
    /// 곱해 쓰므로 여러 번 적용해도 알파가 계속 줄어들지 않는다.
    /// </summary>
    internal static class TeammateLook
    {
        /// <summary>
        /// Clamped to 0.2 to 1. With no setting the opacity is 1, which means no fade.
        /// </summary>
        internal static float Opacity =>
            Mathf.Clamp(Plugin.CoopTeammateOpacity?.Value ?? 1f, 0.2f, 1f);
        internal static bool Outline => Plugin.CoopTeammateOutline?.Value ?? true;

        /// <summary>외곽선 색은 슬롯 색의 2배 밝기.</summary>
        public const float OutlineBrightness = 2f;
        /// <summary>굵은 ‘나' 테두리 두께(픽셀). </summary>
        public const float OwnOutlineSize = 2f;

        /// <summary>스택마다 캐릭터를 한 번만 조회한다.</summary>
        private sealed class Look
        {
            public Character Copy;
            public bool IsCopy, Belongs, IsOwn;
            public float NextCheck;
            public SpriteRenderer Renderer;
            public int Slot = -1;
        }

        private static readonly Dictionary<FX.SpriteEffectStack, Look> Stacks =
            new Dictionary<FX.SpriteEffectStack, Look>();

        /// <summary>
        /// 렌더러별 원본 알파와 내가 쓴 알파. 이전 프레임에 내가 쓴 값을 베이스로
        /// 착각하지 않게 Written 과 비교한다.
        /// </summary>
        private sealed class Fade
        {
            public float Base = -1f;
            public float Written = -1f;
            public int Frame = -1;   // 마지막으로 페이드를 적용한 프레임(스택 간 이중 적용 방지)
        }

        private static readonly Dictionary<SpriteRenderer, Fade> Fades =
            new Dictionary<SpriteRenderer, Fade>();

        private static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();

        /// <summary>파괴된 렌더러의 항목을 지운다. 그래도 너무 많으면 전부 비운다.</summary>
        private static void PruneFades()
        {
            List<SpriteRenderer> gone = new List<SpriteRenderer>();
            foreach (KeyValuePair<SpriteRenderer, Fade> kv in Fades)
                if (kv.Key == null) gone.Add(kv.Key);
            foreach (SpriteRenderer r in gone) Fades.Remove(r);
            // Still over 500 after removing destroyed renderers means all entries are dropped, and
            // bases are relearned from current alphas.
            if (Fades.Count > 500) Fades.Clear();
        }

        private static readonly int OutlineEnabled = Shader.PropertyToID("_IsOutlineEnabled");
        private static readonly int OutlineColor = Shader.PropertyToID("_OutlineColor");
        private static readonly int OutlineSize = Shader.PropertyToID("_OutlineSize");
        private static readonly int AlphaThreshold = Shader.PropertyToID("_AlphaThreshold");

        private static void Apply(FX.SpriteEffectStack stack)
        {
            if (!Stacks.TryGetValue(stack, out Look look))
            {
                // Above 2000 cached stacks the whole cache is dropped; entries are rebuilt on the
                // next call.
                if (Stacks.Count > 2000) Stacks.Clear();
                look = new Look { Copy = stack.GetComponentInParent<Character>() };
                Stacks[stack] = look;
            }
            // A stack with no Character parent stays cached with a null Copy and is skipped until
            // the cache is cleared.
            if (look.Copy == null) return;

            float now = Time.unscaledTime;
            // Rechecked at most every 0.5 s. Unscaled time keeps the refresh going while game time
            // is paused or slowed.
            if (now >= look.NextCheck)
            {
                look.NextCheck = now + 0.5f;
                look.IsCopy = CoopCopies.IsCopy(look.Copy);
                look.IsOwn = look.Copy == Singleton<Service>.Instance?.levelManager?.player;

                bool belongs = look.IsCopy || CoopCopies.BelongsToCopy(look.Copy);
                // 원래 캐릭터로 되돌아온 뒤까지 페이드가 남으면 본인이 반투명하게 화면에 걸림 — 놓아 준다
                if (look.Belongs && !belongs) LetGo(look);
                look.Belongs = belongs;
            }

            if (look.IsOwn)
            {
                // The local player only gets the outline and returns before the fade, so they are
                // never drawn see-through.
                OwnOutline(stack.mainRenderer);
                return;
            }
            if (!look.Belongs) return;

            SpriteRenderer r = stack.mainRenderer;
            if (r == null) return;

            // Remembered so LetGo can restore this renderer's alpha after the character no longer
            // belongs to a copy.
            look.Renderer = r;
            // The slot is looked up only while negative; LetGo sets it back to -1 so it is fetched
            // again later.
            if (look.Slot < 0) look.Slot = CoopRuntime.SlotOfCharacter(look.Copy);

            if (look.IsCopy && Outline && look.Slot >= 0)
            {
                r.GetPropertyBlock(Block);
                if (Block.GetFloat(OutlineEnabled) < 0.5f)   // 원본 이펙트가 켜 둔 윤곽을 덮지 않는다
                {
                    Color c = TeammateTags.ColorOf(look.Slot) * OutlineBrightness;
                    c.a = 1f;
                    Block.SetFloat(OutlineEnabled, 1f);
                    Block.SetColor(OutlineColor, c);
                    Block.SetFloat(OutlineSize, 1f);
                    Block.SetFloat(AlphaThreshold, 0.01f);
                    r.SetPropertyBlock(Block);
                }
            }

            // 반투명: 렌더러당 스택이 여럿일 수 있으므로 한 프레임에 한 번만 적용한다.
            if (!Fades.TryGetValue(r, out Fade fade))
            {
                if (Fades.Count > 500) PruneFades();
                Fades[r] = fade = new Fade();
            }

            int frame = Time.frameCount;
            // Several stacks can share one renderer; the frame stamp makes only the first of them
            // apply the fade each frame.
            bool alreadyApplied = fade.Frame == frame;

            if (alreadyApplied) return;
            fade.Frame = frame;

            float opacity = Opacity;
            Color color = r.color;

            // 현재 알파가 직전에 우리가 쓴 값과 다르면 다른 쪽이 쓴 것이므로 새 베이스로 삼는다.
            if (fade.Base < 0f || Mathf.Abs(color.a - fade.Written) > 0.002f)
                fade.Base = color.a;

            // Base 1.0 at opacity 0.5 writes 0.5. Next frame the alpha still equals Written, so
            // Base stays 1.0 and the target stays 0.5 instead of shrinking to 0.25.
            float target = fade.Base * opacity;
            // Writes are skipped when the alpha is already within 0.0005 of the target.
            if (Mathf.Abs(color.a - target) > 0.0005f)
            {
                color.a = target;
                r.color = color;
            }
            fade.Written = target;
        }

        private static void OwnOutline(SpriteRenderer renderer)
        {
            if (renderer == null || Plugin.CoopOwnOutline?.Value == false) return;
            renderer.GetPropertyBlock(Block);
            if (Block.GetFloat(OutlineEnabled) >= 0.5f) return;

            // Unity's Color multiply also scales alpha. Green (0.2, 1, 0.25, 1) times 2 gives
            // (0.4, 2, 0.5, 2), so alpha is set back to 1.
            Color o = OwnColor() * OutlineBrightness;
            o.a = 1f;
            Block.SetFloat(OutlineEnabled, 1f);
            Block.SetColor(OutlineColor, o);
            Block.SetFloat(OutlineSize, OwnOutlineSize);
            Block.SetFloat(AlphaThreshold, 0.01f);
            renderer.SetPropertyBlock(Block);
        }

        /// <summary>내 외곽선 색. 기본=초록.</summary>
        internal static Color OwnColor()
        {
            // A missing or unrecognised value falls back to green.
            switch (Plugin.CoopOwnColor?.Value ?? "Green")
            {
                case "White": return Color.white;
                case "Cyan": return new Color(0.25f, 0.95f, 1f);
                case "Yellow": return new Color(1f, 0.93f, 0.15f);
                // With no runtime instance, slot 0's colour is used.
                case "Player": return TeammateTags.ColorOf(CoopRuntime.Instance?.LocalSlot ?? 0);
                default: return new Color(0.2f, 1f, 0.25f);   // Green
            }
        }

        /// <summary>캐릭터를 놓아 줄 때: 우리가 마지막으로 쓴 값일 때만 원본으로 되돌린다.</summary>
        private static void LetGo(Look look)
        {
            SpriteRenderer r = look.Renderer;
            if (r != null && Fades.TryGetValue(r, out Fade fade))
            {
                // 현재 알파가 우리가 쓴 값일 때만 되돌림
                if (fade.Base >= 0f && Mathf.Abs(r.color.a - fade.Written) <= 0.002f)
                {
                    Color c = r.color;
                    c.a = fade.Base;
                    r.color = c;
                }
                // The entry is removed even when the alpha was not restored, so a later fade
                // starts from a fresh base.
                Fades.Remove(r);
            }
            look.Slot = -1;
        }

        [HarmonyLib.HarmonyPatch(typeof(FX.SpriteEffectStack), "LateUpdate")]
        public static class AfterEffects
        {
            private static void Postfix(FX.SpriteEffectStack __instance)
            {
                if (CoopCopies.Count == 0) return;   // 비-코옵 비용 0
                try { Apply(__instance); }
                catch (System.Exception) { }
            }
        }
    }
}
