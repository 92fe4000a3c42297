/*
 * Draws a revive indicator over each downed teammate: a ring that fills while someone holds
 * revive, a heart, beat ripples, an optional key prompt, and a burst animation when the revive
 * lands. Each slot lazily gets a Ring of UI images under the tag layer, and a ReviveRingModel
 * tracks its hold progress and pulse. Hold and Stop feed that model, and Burst starts the landing
 * effect. Tick switches the slot between Hidden, Shown and Burst, places the ring on screen and
 * calls DrawShown or DrawBurst. The textures are generated at runtime into static fields, so every
 * instance shares them.
 */
using System;
using DamageInsight.Coop.Rules;
using DamageInsight.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DamageInsight.Coop
{
    internal sealed class ReviveRing
    {
        /// <summary>
        /// Width of the ring in canvas units, while Tex is its texture width in pixels, so a
        /// texture radius converts to UI units by multiplying by Size / Tex.
        /// </summary>
        private const float Size = 84f;
        private const float Lift = 88f;
        /// <summary>
        /// The ring's centre is clamped to stay at least this far from every canvas edge.
        /// </summary>
        private const float EdgeGap = 50f;
        private const int Tex = 128;            // 圆盘贴图边长
        private const int SparkCount = 12;
        /// <summary>
        /// Centre of the generated texture, 64 px, from which Disc measures each pixel's distance.
        /// </summary>
        private const float Half = Tex / 2f;
        // 主环：有宽度的环带，贴图像素坐标
        private const float BandInner = 45f;
        private const float BandOuter = 60f;
        /// <summary>
        /// Midline of the band in UI units: (45 + 60) / 2 = 52.5 px × 84 / 128 ≈ 34.45, the radius
        /// the progress Tip runs along.
        /// </summary>
        private const float BandRadius = (BandInner + BandOuter) / 2f * Size / Tex;
        /// <summary>
        /// These durations are in seconds and are compared against the double `now` that callers
        /// pass in.
        /// </summary>
        private const double AppearSeconds = 0.22;
        private const double BurstSeconds = 0.65;
        private const double RippleSeconds = 0.5;
        private static readonly Color HeartRed = new Color32(255, 84, 100, 255);
        private static readonly Color Amber = new Color32(255, 200, 90, 255);
        private static readonly Color LifeGreen = new Color32(120, 255, 160, 255);
        /// <summary>
        /// Sparks take these colours in turn, by index i % 3.
        /// </summary>
        private static readonly Color[] SparkColors =
        {
            Color.white,
            LifeGreen,
            new Color32(255, 232, 154, 255),
        };

        /// <summary>
        /// Built once by Sprites and shared across instances; each is rebuilt if it ever compares
        /// equal to null.
        /// </summary>
        private static Sprite _band;
        private static Sprite _outline;
        private static Sprite _wave;
        private static Sprite _soft;
        private static Sprite _dot;
        private static Sprite _heartGrey;
        private readonly TeammateTags _tags;
        private const float KeyHeight = 42f;
        /// <summary>
        /// Indexed by slot; an entry stays null until Get builds it.
        /// </summary>
        private readonly Ring[] _rings = new Ring[PartyState.MaxPlayers];

        /// <summary>
        /// Only the slot equal to this value shows the key prompt. Tick indexes the array before it
        /// gets here, so the default -1 matches no slot.
        /// </summary>
        public int PromptSlot = -1;

        public ReviveRing(TeammateTags tags)
        {
            _tags = tags;
        }

        /// <summary>
        /// Creates the ring if needed, so a hold can arrive before Tick has ever shown the ring.
        /// </summary>
        public void Hold(int slot, int by, int hold, float progress, float holdSeconds, double now)
        {
            if (!PartyState.IsSlot(slot)) return;
            Get(slot).Model.Report(by, hold, progress, holdSeconds, now);
        }

        /// <summary>
        /// Never builds a ring, so a stop for a slot without one does nothing.
        /// </summary>
        public void Stop(int slot, int by, int hold)
        {
            if (!PartyState.IsSlot(slot)) return;
            _rings[slot]?.Model.Stop(by, hold);
        }

        private Ring Get(int slot)
        {
            var ring = _rings[slot];
            // Also rebuilds when Root compares equal to null, which is how Unity reports a
            // destroyed object.
            if (ring == null || ring.Root == null) ring = _rings[slot] = Build(slot);
            return ring;
        }

        public bool Holding(int slot) => PartyState.IsSlot(slot) && (_rings[slot]?.Model.Holding ?? false);

        /// <summary>
        /// Returns 0 outside the Shown phase even if the model still holds progress.
        /// </summary>
        public float Progress(int slot)
            => PartyState.IsSlot(slot) && _rings[slot] is { Phase: Phase.Shown } ring
                ? ring.Model.Progress : 0f;

        /// <summary>
        /// Resets the model so the next Shown phase starts from empty. Tick then plays DrawBurst
        /// until BurstSeconds pass.
        /// </summary>
        public void Burst(int slot, bool strong, double now)
        {
            if (!PartyState.IsSlot(slot)) return;
            var ring = Get(slot);
            ring.Phase = Phase.Burst;
            ring.Since = now;
            ring.Strong = strong;
            ring.Model.Reset();
            ReviveSound.Landed(strong);
        }

        public void Tick(int slot, Characters.Character body, bool down, bool canRevive, double now)
        {
            if (!PartyState.IsSlot(slot)) return;
            var ring = _rings[slot];
            if (ring == null || ring.Root == null)
            {
                // A ring is only built for a downed player, so slots that never go down cost
                // nothing.
                if (!down) return;
                ring = Get(slot);
            }

            // Entering Shown restarts Since, which replays the appear animation. A player still
            // down during a Burst also switches straight back to Shown here.
            if (down && ring.Phase != Phase.Shown)
            {
                ring.Phase = Phase.Shown;
                ring.Since = now;
            }
            else if (!down && ring.Phase == Phase.Shown)
            {
                ring.Phase = Phase.Hidden;
                ring.Model.Reset();
            }

            // After 0.65 s the burst ends and the ring hides.
            if (ring.Phase == Phase.Burst && now - ring.Since >= BurstSeconds) ring.Phase = Phase.Hidden;

            // When the body has no screen spot the ring is hidden for this tick but keeps its
            // phase.
            if (ring.Phase == Phase.Hidden || !TeammateTags.Spot(body, out var spot,
                    out _, out bool material))
            {
                Show(ring, false);
                return;
            }

            Show(ring, true);
            DrawKey(ring, ring.Phase == Phase.Shown && canRevive && slot == PromptSlot);
            var canvas = UiKit.CanvasSize;
            // Clamps to the edge gap, e.g. spot.x = 10 on a 1920-wide canvas becomes 50 and spot.x
            // = 1900 becomes 1870.
            ring.Root.anchoredPosition = new Vector2(
                Mathf.Clamp(spot.x, EdgeGap, canvas.x - EdgeGap),
                Mathf.Clamp(spot.y + Lift, EdgeGap, canvas.y - EdgeGap));

            if (ring.Phase == Phase.Shown) DrawShown(ring, canRevive, now);
            else DrawBurst(ring, now);
        }

        public void Remove(int slot)
        {
            if (!PartyState.IsSlot(slot)) return;
            var ring = _rings[slot];
            _rings[slot] = null;
            if (ring?.Root != null) UnityEngine.Object.Destroy(ring.Root.gameObject);
        }

        public void Destroy()
        {
            for (int i = 0; i < _rings.Length; i++) Remove(i);
        }

        private static void Show(Ring ring, bool on)
        {
            // Caches the active state so SetActive is only called on a change, not every tick.
            if (ring.Active == on) return;
            ring.Active = on;
            ring.Root.gameObject.SetActive(on);
        }

        private enum Phase { Hidden, Shown, Burst }

        private static void DrawShown(Ring ring, bool canRevive, double now)
        {
            // Ramps from 0 to 1 over the first 0.22 s after Since.
            float appear = Mathf.Clamp01((float)((now - ring.Since) / AppearSeconds));
            bool beat = ring.Model.Tick(now, canRevive);
            bool holding = ring.Model.Holding;
            float p = ring.Model.Progress;
            float pulse = ring.Model.Pulse;
            Color fill = FillColor(p);

            if (beat)
            {
                ring.RippleAt[0] = now;
                ring.RippleStrength[0] = holding ? 1f : 0.45f;
                // The second ripple is dated 0.15 s ahead, so its t stays negative and it stays
                // hidden until then.
                ring.RippleAt[1] = now + 0.15f;
                ring.RippleStrength[1] = holding ? 0.6f : 0.25f;
                if (holding) ReviveSound.Beat(p);
            }

            // The ring dims to 70% while no revive is possible.
            ring.Group.alpha = appear * (canRevive ? 1f : 0.7f);
            ring.BodyGroup.alpha = 1f;

            // EaseOutBack overshoots before settling, e.g. x = 0.5 gives 1 − 2.70158 × 0.125 +
            // 1.70158 × 0.25 ≈ 1.088.
            float pop = EaseOutBack(appear) * (1f + (holding ? 0.09f : 0.045f) * pulse);
            ring.Body.localScale = new Vector3(pop, pop, 1f);

            ring.Track.color = new Color(1f, 1f, 1f, canRevive ? 0.22f : 0.12f);
            ring.Fill.fillAmount = p;
            ring.Fill.color = fill;

            // 进度点：沿环带中线标出当前进度所在的位置
            bool tipOn = p > 0.01f && p < 0.995f;
            // The dot is hidden near 0 and near 1, where it would sit on the fill's leading edge
            // or its closed seam.
            ring.Tip.enabled = tipOn;
            if (tipOn)
            {
                // The angle runs clockwise from the top, matching the Radial360 fill: p = 0.25
                // gives a = π/2, so Sin/Cos put the dot at (34.45, 0), on the right.
                float a = p * Mathf.PI * 2f;
                ring.Tip.rectTransform.anchoredPosition =
                    new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * BandRadius;
                float tp = 1f + 0.35f * pulse;
                ring.Tip.rectTransform.localScale = new Vector3(tp, tp, 1f);
            }

            // Shows the grey heart when no revive is possible. The sprite is only reassigned when
            // it changes.
            var heart = canRevive ? PixelIcons.Get("heart") : HeartGrey();
            if (ring.Heart.sprite != heart) ring.Heart.sprite = heart;
            float hp = 1f + (holding ? 0.32f : 0.18f) * pulse;
            ring.Heart.rectTransform.localScale = new Vector3(hp, hp, 1f);
            ring.Heart.color = Color.white;

            float glow = holding ? 0.22f + 0.4f * pulse : (canRevive ? 0.12f * pulse : 0f);
            ring.Glow.color = new Color(fill.r, fill.g, fill.b, glow);

            // 波纹：每拍从中心发散一圈并淡出
            for (int i = 0; i < ring.Ripples.Length; i++)
            {
                // RippleAt starts at negative infinity, which makes t infinite and keeps the
                // ripple disabled until the first beat.
                float t = (float)((now - ring.RippleAt[i]) / RippleSeconds);
                var img = ring.Ripples[i];
                if (t < 0f || t >= 1f) { img.enabled = false; continue; }
                img.enabled = true;
                // Ripples grow from 1× to 1.7× with cubic ease-out.
                float sc = 1f + 0.7f * EaseOut(t);
                img.rectTransform.localScale = new Vector3(sc, sc, 1f);
                var c = holding ? fill : HeartRed;
                // Alpha fades quadratically, e.g. strength 1 at t = 0.5 gives 0.6 × 1 × 0.25 =
                // 0.15.
                img.color = new Color(c.r, c.g, c.b,
                    0.6f * ring.RippleStrength[i] * (1 - t) * (1 - t));
            }

            // 火花/闪光是结算专属的
            ring.Flash.enabled = false;
            foreach (var spark in ring.Sparks) spark.enabled = false;
        }

        private static void DrawBurst(Ring ring, double now)
        {
            // Burst progress runs from 0 to 1 over 0.65 s after Burst set Since.
            float e = Mathf.Clamp01((float)((now - ring.Since) / BurstSeconds));
            // A weak burst scales its sizes and glow to 60%.
            float k = ring.Strong ? 1f : 0.6f;
            ring.Group.alpha = 1f;

            // The body finishes growing and fading at e = 0.6, about 0.39 s. The flash uses the
            // first half, and the rest runs the full 0.65 s.
            float fill = Mathf.Clamp01(e / 0.6f);
            // The body ends at 1.5× for a strong burst and 1.3× for a weak one.
            float bp = 1f + 0.5f * k * EaseOut(fill);
            ring.Body.localScale = new Vector3(bp, bp, 1f);
            ring.BodyGroup.alpha = (1 - fill) * (1 - fill);
            ring.Track.color = new Color(1f, 1f, 1f, 0.22f);
            ring.Fill.fillAmount = 1f;
            ring.Fill.color = Color.Lerp(Color.white, LifeGreen, fill);
            ring.Tip.enabled = false;

            var heart = PixelIcons.Get("heart");
            if (ring.Heart.sprite != heart) ring.Heart.sprite = heart;
            float hp = 1f + 0.6f * EaseOut(fill);
            ring.Heart.rectTransform.localScale = new Vector3(hp, hp, 1f);
            // The glow fades linearly over the whole burst, unlike the body, which fades by e =
            // 0.6.
            ring.Glow.color = new Color(LifeGreen.r, LifeGreen.g, LifeGreen.b, 0.5f * k * (1 - e));

            float flashT = Mathf.Clamp01(e / 0.5f);
            ring.Flash.enabled = true;
            // The flash grows from 0.5 k to 2.7 k while its alpha falls to 0 by flashT = 1.
            float fp = k * (0.5f + 2.2f * EaseOut(flashT));
            ring.Flash.rectTransform.localScale = new Vector3(fp, fp, 1f);
            ring.Flash.color = new Color(1f, 1f, 1f, 0.95f * k * (1 - flashT) * (1 - flashT));

            for (int i = 0; i < ring.Ripples.Length; i++)
            {
                var img = ring.Ripples[i];
                img.enabled = true;
                // The green ripple reaches 2.7× on a strong burst; the white one reaches 2.1×.
                float sc = 1f + (i == 0 ? 1.7f : 1.1f) * k * EaseOut(e);
                img.rectTransform.localScale = new Vector3(sc, sc, 1f);
                Color c = i == 0 ? LifeGreen : Color.white;
                img.color = new Color(c.r, c.g, c.b, (i == 0 ? 0.8f : 0.5f) * (1 - e) * (1 - e));
            }

            for (int i = 0; i < ring.Sparks.Length; i++)
            {
                var s = ring.Sparks[i];
                s.enabled = ring.Strong;   // 非强化结算不放水花
                if (!ring.Strong) continue;
                // Sparks are spaced 30° apart, turned by 0.3 rad. The term (i * 7) % 3 cycles 0,
                // 1, 2, so distances repeat as 56, 73 and 90.
                float ang = i * (2f * Mathf.PI / SparkCount) + 0.3f;
                float dist = 56f + 17f * ((i * 7) % 3);
                var pos = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * (dist * EaseOut(e))
                          + Vector2.up * (24f * e);
                s.rectTransform.anchoredPosition = pos;
                float sp = Mathf.Lerp(1f, 0.3f, e);
                s.rectTransform.localScale = new Vector3(sp, sp, 1f);
                Color c = SparkColors[i % SparkColors.Length];
                // Alpha rises over the first 8% of the burst and then decays toward 0 at e = 1.
                s.color = new Color(c.r, c.g, c.b, Mathf.Clamp01(e / 0.08f) * Mathf.Pow(1f - e, 1.2f));
            }
        }

        /// <summary>
        /// Blends red to amber over 0–0.6 and amber to green over 0.6–1, e.g. p = 0.3 sits halfway
        /// between red and amber and p = 0.8 halfway between amber and green.
        /// </summary>
        private static Color FillColor(float p)
            => p < 0.6f ? Color.Lerp(HeartRed, Amber, p / 0.6f)
                        : Color.Lerp(Amber, LifeGreen, (p - 0.6f) / 0.4f);

        /// <summary>
        /// Cubic ease-out: fast at first, flat at x = 1.
        /// </summary>
        private static float EaseOut(float x) => 1f - (1f - x) * (1f - x) * (1f - x);
        // 带回弹
        private static float EaseOutBack(float x)
        {
            // Uses the usual back-easing overshoot constant; the result is 0 at x = 0 and 1 at x =
            // 1.
            const float t = 1.70158f, u = t + 1f;
            float v = x - 1f;
            return 1f + u * v * v * v + t * v * v;
        }

        // ---------------------------------------------------------------- 搭建

        private Ring Build(int slot)
        {
            // The sprites must exist before the parts below use them.
            Sprites();
            var ring = new Ring { Root = UiKit.Rect("ReviveRing P" + (slot + 1), _tags.Layer) };
            // Anchored to the parent's lower-left corner, so the positions Tick sets are measured
            // from there.
            ring.Root.anchorMin = ring.Root.anchorMax = Vector2.zero;
            ring.Root.pivot = new Vector2(0.5f, 0.5f);
            ring.Root.sizeDelta = new Vector2(Size, Size);
            ring.Group = ring.Root.gameObject.AddComponent<CanvasGroup>();
            // The indicator never takes clicks or blocks input.
            ring.Group.blocksRaycasts = ring.Group.interactable = false;

            // Siblings created later draw on top, so glow and ripples sit behind the body, while
            // flash and sparks are added last and sit in front.
            ring.Glow = Part("Glow", ring.Root, _soft, Size * 2.1f, Color.clear);
            for (int i = 0; i < ring.Ripples.Length; i++)
                ring.Ripples[i] = Part("Wave" + i, ring.Root, _wave, Size, Color.clear);

            // Body is its own node so a burst can scale it and fade it through BodyGroup without
            // touching the ripples, flash or sparks.
            ring.Body = UiKit.Rect("Body", ring.Root);
            Center(ring.Body, Size);
            ring.BodyGroup = ring.Body.gameObject.AddComponent<CanvasGroup>();
            ring.BodyGroup.blocksRaycasts = ring.BodyGroup.interactable = false;

            // 半透黑盘托住心和环
            Part("Shade", ring.Body, _soft, Size * 1.55f, new Color(0f, 0f, 0f, 0.5f));
            Part("Outline", ring.Body, _outline, Size, new Color(0.05f, 0.03f, 0.06f, 0.8f));

            // Track draws the full band faintly, and Fill draws the same band over it, cut
            // radially to the progress.
            ring.Track = Part("Track", ring.Body, _band, Size, new Color(1f, 1f, 1f, 0.22f));
            ring.Fill = Part("Fill", ring.Body, _band, Size, HeartRed);
            ring.Fill.type = Image.Type.Filled;
            ring.Fill.fillMethod = Image.FillMethod.Radial360;
            ring.Fill.fillOrigin = (int)Image.Origin360.Top;   // 从正上方开始走
            ring.Fill.fillClockwise = true;
            ring.Fill.fillAmount = 0f;
            ring.Tip = Part("Tip", ring.Body, _dot, 17f, Color.white);

            ring.Heart = Part("Heart", ring.Body, PixelIcons.Get("heart"), 33f, Color.white);

            // 交互键图标：放在右下角
            ring.Key = Part("Key", ring.Body, null, KeyHeight, Color.white);
            ring.Key.rectTransform.anchoredPosition =
                new Vector2(Size * 0.46f, -Size * 0.46f);
            ring.Key.preserveAspect = true;
            ring.Key.gameObject.SetActive(false);

            ring.Flash = Part("Flash", ring.Root, _soft, Size, Color.clear);
            for (int i = 0; i < ring.Sparks.Length; i++)
                ring.Sparks[i] = Part("Spark" + i, ring.Root, _dot, 11f, Color.clear);

            return ring;
        }

        private static void DrawKey(Ring ring, bool on)
        {
            if (ring.Key == null) return;
            // With no icon found the prompt stays hidden, even when on is true.
            var icon = on ? KeyIcon() : null;
            bool visible = icon != null;
            if (ring.Key.gameObject.activeSelf != visible) ring.Key.gameObject.SetActive(visible);
            if (!visible) return;
            if (ring.Key.sprite != icon)
            {
                ring.Key.sprite = icon;
                var size = icon.rect.size;
                // Keeps the height at 42 and scales the width by aspect ratio, e.g. a 64×32 icon
                // becomes 84×42.
                ring.Key.rectTransform.sizeDelta =
                    new Vector2(size.y > 0f ? size.x / size.y * KeyHeight : KeyHeight, KeyHeight);
            }
            // 按住时缩小，否则轻轻呼吸
            float scale = ring.Model.Holding ? 0.86f : 1f + 0.06f * Mathf.Sin(Time.unscaledTime * 5f);
            ring.Key.rectTransform.localScale = new Vector3(scale, scale, 1f);
        }

        /// <summary>
        /// 交互键的图标：取与最近一次输入设备类型相符的第一条绑定
        /// </summary>
        private static Sprite KeyIcon()
        {
            // KeyIcon is looked up on every call. Any exception gives null, which hides the key.
            try
            {
                var map = UserInput.KeyMapper.Map;
                var action = map?.Interaction;
                var res = GameResources.CommonResource.instance;
                if (action == null || res == null) return null;
                foreach (var binding in action.Bindings)
                {
                    if (UserInput.KeyMap.SimplifyBindingSourceType(binding.BindingSourceType)
                        != map.SimplifiedLastInputType) continue;
                    // Only the first binding that matches the input type is tried; if it has no
                    // icon, null is returned without checking later bindings.
                    return res.TryGetKeyIcon(binding, out var icon, true) ? icon : null;
                }
            }
            catch { }
            return null;
        }

        private static Image Part(string name, Transform parent, Sprite sprite, float size, Color color)
        {
            // Each part is a centred square that ignores raycasts, sized in UI units.
            var img = UiKit.Image(name, parent, color, sprite);
            img.type = Image.Type.Simple;
            img.raycastTarget = false;
            Center(img.rectTransform, size);
            return img;
        }

        private static void Center(RectTransform rect, float size)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(size, size);
        }

        // ---------------------------------------------------------------- 贴图（运行时生成）

        private static void Sprites()
        {
            // Each texture is only generated while its field is null.
            if (_band == null)      // 主环环带
                _band = Disc(d => Band(d, BandInner, BandOuter));
            if (_outline == null)   // 底衬环，比环带两边各宽 3.5
                _outline = Disc(d => Band(d, BandInner - 3.5f, BandOuter + 3.5f));
            if (_wave == null)      // 波纹环
                _wave = Disc(d => Band(d, 55, 61));
            if (_soft == null)      // 径向柔光
                _soft = Disc(d => Mathf.Pow(Mathf.Clamp01(1f - d / Half), 2f));
            if (_dot == null)       // 实心圆
                _dot = Disc(d => Mathf.Clamp01((39.68f - d) / 32f + 0.5f));
        }

        /// <summary>
        /// Anti-aliased ring: alpha is 0.5 exactly on either edge, 1 from 0.75 px inside both
        /// edges, and 0 from 0.75 px outside.
        /// </summary>
        private static float Band(float d, float inner, float outer)
            => Mathf.Clamp01(Mathf.Min(d - inner, outer - d) / 1.5f + 0.5f);

        /// <summary>
        /// Builds a white texture whose alpha depends only on the distance from each pixel centre
        /// to the texture centre; Image.color supplies the tint.
        /// </summary>
        private static Sprite Disc(Func<float, float> alphaAt)
        {
            var tex = new Texture2D(Tex, Tex, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[Tex * Tex];
            for (int y = 0; y < Tex; y++)
            {
                for (int x = 0; x < Tex; x++)
                {
                    float dx = x + 0.5f - Half, dy = y + 0.5f - Half;
                    float a = Mathf.Clamp01(alphaAt(Mathf.Sqrt(dx * dx + dy * dy)));
                    px[y * Tex + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            tex.SetPixels32(px);
            // Passing true as the second argument releases the CPU-side copy, so the texture can
            // no longer be read or edited.
            tex.Apply(false, true);
            return Sprite.Create(tex, new Rect(0, 0, Tex, Tex), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// 心图标的灰度版（偏冷一点），直接生成像素而不靠 Image.color 染色；缓存进静态
        /// </summary>
        private static Sprite HeartGrey()
        {
            if (_heartGrey != null) return _heartGrey;
            var icon = PixelIcons.Pixels("heart");
            int rows = icon.GetLength(0), cols = icon.GetLength(1);
            var tex = new Texture2D(cols, rows, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[cols * rows];
            // Icon row 0 is written to the texture's top row, because Texture2D rows count up from
            // the bottom.
            for (int row = 0; row < rows; row++)
            {
                for (int c = 0; c < cols; c++)
                {
                    var s = icon[row, c];
                    // Weighted grey lifted by 40, with blue raised 12 more for a cool tint, e.g.
                    // pure red (255, 0, 0) becomes (155, 155, 167).
                    byte v = (byte)Mathf.Clamp(Mathf.RoundToInt(0.45f * s.r + 0.4f * s.g + 0.15f * s.b + 40f), 0, 255);
                    px[(rows - 1 - row) * cols + c] = new Color32(v, v, (byte)Mathf.Min(255, v + 12), s.a);
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            _heartGrey = Sprite.Create(tex, new Rect(0, 0, cols, rows), new Vector2(0.5f, 0.5f), 100f);
            return _heartGrey;
        }

        /// <summary>
        /// Holds one slot's UI handles together with its animation state and model.
        /// </summary>
        private sealed class Ring
        {
            public RectTransform Root;
            public RectTransform Body;
            public CanvasGroup Group;
            public CanvasGroup BodyGroup;
            public Image Glow;
            public Image Track;
            public Image Fill;
            public Image Tip;
            public Image Heart;
            public Image Flash;
            public Image Key;
            public Phase Phase;
            /// <summary>
            /// Time the current phase began, in the same clock as the `now` passed to Tick and
            /// Burst.
            /// </summary>
            public double Since;
            public bool Strong;
            public readonly Image[] Ripples = new Image[2];
            public readonly double[] RippleAt = { double.NegativeInfinity, double.NegativeInfinity };
            public readonly float[] RippleStrength = new float[2];
            public readonly Image[] Sparks = new Image[SparkCount];
            public readonly ReviveRingModel Model = new ReviveRingModel();
            /// <summary>
            /// Starts true to match the newly created, active GameObject, so Show's first call
            /// changes it only when hiding.
            /// </summary>
            public bool Active = true;
        }
    }
}
