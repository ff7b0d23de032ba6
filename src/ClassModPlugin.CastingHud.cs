/*
 * Draws the local player's casting HUD for revives and spell charges, and decides which held
 * objects and hurt colliders count as caster weapon attacks. Each frame the HUD is built from a
 * glass backdrop, a progress ring texture, star sprites and text drawn from a glyph atlas. The
 * textures, ring samples and glyph table are built on first use and kept in fields, so later
 * frames only recolour or redraw them. DrawCastingRing returns the dial centre it computed, and
 * callers place icons, sparks and marks around that point. The file also builds a soft halo
 * material for LineRenderer effects, releases those materials, and reports which run phase allows
 * choosing a role.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using PhotonHashtable = ExitGames.Client.Photon.Hashtable;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// Carts and valuables are never weapons. An object with a cart cannon component on itself
        /// or any child, inactive ones included, counts as CartCannon. Any other object counts as
        /// CasterWeapon only if IsCasterWeaponObject accepts it. kind is preset, so it reads
        /// CasterWeapon on every false return.
        /// </summary>
        static bool TryCasterPhysicalWeaponKind(PhysGrabObject item, out AttackKind kind)
        {
            kind = AttackKind.CasterWeapon;
            if (IsCart(item) || item.GetComponent<ValuableObject>()) return false;
            if (item.GetComponentInChildren<ItemCartCannon>(true)
                || item.GetComponentInChildren<ItemCartCannonMain>(true))
            { kind = AttackKind.CartCannon; return true; }
            return IsCasterWeaponObject(item.gameObject);
        }

        static PlayerAvatar CasterPhysicalWeaponUser(PhysGrabObject item)
        {
            // The current holder wins, and the last grabber is the fallback, so a thrown weapon is
            // still credited. The result can be null when neither exists.
            return HeldBy(item) ?? LastGrabber(item);
        }

        static void TagCasterOnlyWeapon(HurtCollider collider, PlayerAvatar player)
        {
            // A collider is tagged only when combat is available, this instance has authority,
            // both objects are live, the player's role is Caster and the collider has no tag yet.
            // An existing tag is never overwritten.
            var mod = Active;
            if (mod == null || !mod.CombatAvailable || !mod.IsAuthority || !collider || !player
                || mod.RoleFor(player) != Role.Caster
                || AttackTags.TryGetValue(collider, out _)) return;
            TagAttack(collider, player, AttackKind.CasterWeapon);
        }

        static void TagUnclassifiedCasterWeaponCollider(HurtCollider collider)
        {
            // Colliders that are already tagged, or that are not on a caster weapon object, are
            // skipped before any user lookup.
            if (AttackTags.TryGetValue(collider, out _)
                || !IsCasterWeaponObject(collider.gameObject)) return;
            // The user is looked up in three places in order: the override, then the collider's
            // damage player, then the shop weapon user. If all three give nothing,
            // TagCasterOnlyWeapon rejects the null player.
            PlayerAvatar user = DamagePlayerOverride(collider);
            if (!user) user = DamagePlayer(collider);
            if (!user) user = ShopWeaponUser(collider.gameObject);
            TagCasterOnlyWeapon(collider, user);
        }

        /// <summary>
        /// Gives 0.96 at screen heights of 940 or more and shrinks in proportion below that. For
        /// example, a height of 470 gives 0.96 * 0.5 = 0.48.
        /// </summary>
        static float CastingHudSize(float height) => 0.96f * Mathf.Min(1f, height / 940f);

        /// <summary>
        /// The dial centre sits 68.8% of the way down the screen at every size.
        /// </summary>
        static float CastingHudCenterY(float height) => height * 0.688f;

        /// <summary>
        /// This is the centre minus the ring's 114-unit half extent, scaled. At height 940 it is
        /// 646.72 - 109.44 = 537.28.
        /// </summary>
        static float CastingHudTop(float height) => CastingHudCenterY(height) - 114f * CastingHudSize(height);

        /// <summary>
        /// The dial is centred horizontally unless the role guide is showing. In that case it moves
        /// left so it stays 126 scaled units clear of the guide's left edge.
        /// </summary>
        Vector2 CastingHudCenter(float width, float height, float size)
        {
            float x = width * 0.5f;
            if (GuideVisible)
            {
                float hudScale = GlassHudScale();
                // Dividing by hudScale turns the guide's screen scale into a ratio relative to the
                // glass HUD scale, and that ratio sizes the guide's width here.
                float guideScale = RoleGuideScreenScale(hudScale) / hudScale;
                float guideLeft = width - (RoleGuideWidth + 40f) * guideScale;
                x = Mathf.Min(x, guideLeft - 126f * size);
            }
            // The lower bound is applied after the guide shift, so it always wins. The ring's left
            // edge stays at least 12 px from the screen edge even when a wide guide on a narrow
            // screen would push it further.
            x = Mathf.Max(114f * size + 12f, x);
            return new Vector2(x, CastingHudCenterY(height));
        }

        void DrawReviveCastHud(float width, float height, double remaining)
        {
            // Progress counts up as remaining falls from 3.5 s, so remaining 1.75 gives 0.5. The
            // timer rounds up to a tenth, so 1.72 shows as 1.8.
            var center = DrawCastingRing(width, height,
                1f - (float)(remaining / 3.5),
                ReviveRingGold, ReviveTimerGold, ReviveTitle,
                FormattableString.Invariant($"{Math.Ceiling(remaining * 10) / 10:0.0}초"));
            DrawCenteredSkillIcon(center, 146 * CastingHudSize(height),
                21, GlassTheme.Healer);
        }

        /// <summary>
        /// The elapsed time is clamped to the charge cap before anything reads it. stage is the
        /// stage reached so far. preview decides the icon and the title, and preview 8 picks the
        /// meteor wording.
        /// </summary>
        void DrawSpellCastHud(float width, float height, float elapsed, bool dark)
        {
            bool villainPose = localUltimatePose;
            float cap = LocalCastChargeCap;
            elapsed = Mathf.Clamp(elapsed, 0f, cap);
            int stage = CastRules.Stage(elapsed, villainPose, localCastSpellStage);
            int preview = SpellCastPreviewStage(localCastSpellStage, villainPose);
            string word = preview == 8 ? (dark ? "다크 메테오" : "메테오 충전")
                : (dark ? "흑마법 충전" : "화염 마법 충전");
            // Elapsed time is cut down to a tenth, so 2.37 prints as 2.3. The cap prints with at
            // most one decimal, so 8 prints as 8 and 7.5 as 7.5.
            string detail = FormattableString.Invariant($"{Mathf.Floor(elapsed * 10f) / 10f:0.0} / {cap:0.#}초");
            var glow = dark ? DarkCastAccent : FireCastAccent;
            var light = dark ? DarkCastLight : FireCastLight;
            var shineTint = dark ? new Color(0.9f, 0.72f, 1f) : new Color(1f, 0.8f, .43f);
            var center = DrawCastingRing(width, height, elapsed / cap, glow, shineTint, word,
                stage == 8 ? "8초 준비" : detail, light, dark);
            float hudSize = CastingHudSize(height) * 0.96f;
            DrawHudGlyph(CastRect(center, hudSize, -72, -72, 144, 144), CasterIcon(preview, dark), false);
            DrawSpellCastSparks(center, hudSize, glow, light);
            // Ready sparks appear only when the reached stage equals the previewed stage. The
            // larger variant is used for stage 8.
            if (stage == preview) DrawSpellReadySparks(center, hudSize, glow, light, stage == 8);
            // The base mark lights up once the cast's own stage or stage 8 has been reached.
            DrawSpellBaseMark(center, hudSize, cap, stage == localCastSpellStage || stage == 8, glow, light);
            DrawSpellMilestones(center, hudSize, stage, dark, glow, light);
        }

        void DrawSpellBaseMark(Vector2 center, float size, float cap, bool reached, Color accent, Color light)
        {
            // The mark sits at the fraction of the ring where the cast's own stage finishes
            // charging. For example, 4 s against an 8 s cap gives turn 0.5, the bottom of the
            // ring. The radius of 86.5 keeps it slightly inside the 91.5 default track.
            float turn = CastRules.ChargeSeconds(localCastSpellStage) / cap;
            var tint = Color.Lerp(accent, light, reached ? 0.76f : 0.46f);
            tint.a = reached ? .92f : 0.68f;
            DrawCastStar(CastRingPoint(center, size, turn, 86.5f), 15f * size, tint, true, true);
        }

        /// <summary>
        /// Passing chargeLight switches to the spell style, which uses a 0.96 smaller size, charge
        /// colours and a moving glow. Layers are drawn back to front: dial glass, ring texture,
        /// head star, caption glass, two caption stars, then title and detail. The return value is
        /// the dial centre.
        /// </summary>
        Vector2 DrawCastingRing(float width, float height, float progress, Color accent, Color timerColor,
            string title, string detail, Color? chargeLight = null, bool darkOrbit = false)
        {
            bool charging = chargeLight.HasValue;
            float size = CastingHudSize(height) * (charging ? 0.96f : 1f);
            var center = CastingHudCenter(width, height, size);
            var spark = chargeLight ?? Color.Lerp(accent, Color.white, .56f);
            var edge = CastGlassEdge(accent, chargeLight);
            DrawCastGlass(center, size, true, edge, charging);
            // Clamping here means out-of-range input draws as an empty or full ring. For example,
            // remaining above 3.5 gives a negative revive progress, which draws as empty.
            progress = Mathf.Clamp01(progress);
            UpdateCastRingTexture(progress, accent, chargeLight, darkOrbit);
            float half = 114f;
            // The 256 px ring texture covers 228 HUD units, so each texel spans 0.890625 units.
            GUI.DrawTexture(CastRect(center, size, -half, -half, 228f, 228f), castRingTexture);
            // The head star is drawn only once progress has started, so an empty ring shows no
            // marker at the top.
            if (progress > 0f)
            {
                var head = CastRingPoint(center, size, progress, CastRingRadius);
                DrawCastStar(head, (charging ? 37f : 40f) * size, spark, false, charging);
            }
            // The caption glass sits 134.5 units below the dial centre, and the title and timer
            // labels are drawn over it.
            DrawCastGlass(center + new Vector2(0f, 134.5f) * size, size, false, edge, charging);
            var starTint = charging ? Color.Lerp(spark, Color.white, 0.36f) : Color.Lerp(accent, Color.white, 0.72f);
            float starSize = (charging ? 37f : 44f) * size;
            DrawCastStar(center + new Vector2(-79f, 134f) * size, starSize, starTint, true, charging);
            DrawCastStar(center + new Vector2(79f, 134f) * size, starSize, starTint, true, charging);
            DrawCastLabel(CastRect(center, size, -64f, 110f, 128f, 28f), title,
                darkOrbit ? new Color(0.94f, 0.88f, 1f) : new Color(1f, 0.97f, 0.88f),
                Mathf.RoundToInt(23f * size));
            DrawCastLabel(CastRect(center, size, -64f, 138f, 128f, 28f), detail, timerColor,
                Mathf.RoundToInt(22 * size));
            return center;
        }

        /// <summary>
        /// Eight sparks loop their phase from 0 to 1 at one of three speeds, 0.55, 0.68 or 0.81
        /// cycles per second by i % 3, each offset by i * 0.37. Each spark drifts outward from 35
        /// units and fades in and out through sin(phase * pi), so it is brightest halfway. Every
        /// third spark is drawn larger.
        /// </summary>
        void DrawSpellCastSparks(Vector2 center, float size, Color accent, Color core)
        {
            float t = Time.unscaledTime;
            for (int i = 0; i < 8; i++)
            {
                float phase = Mathf.Repeat(t * (0.55f + i % 3 * 0.13f) + i * 0.37f, 1f);
                float angle = i * 2.4f + phase * 0.36f;
                float distance = 35f + phase * (16 + i % 3 * 6f);
                Vector2 p = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (distance * size);
                Color tint = Color.Lerp(accent, core, 1f - phase);
                tint.a = Mathf.Sin(phase * Mathf.PI) * 0.88f;
                DrawCastStar(p, (i % 3 == 0 ? 10f : 6f) * size, tint, true, true);
            }
        }

        /// <summary>
        /// With a charge light, the edge blends 30% toward it. Without one, it is pulled 69% toward
        /// a fixed warm grey.
        /// </summary>
        static Color CastGlassEdge(Color accent, Color? light) => light != null
            ? Color.Lerp(accent, light.Value, 0.3f)
            : Color.Lerp(accent, new Color(0.46f, 0.4f, 0.3f), 0.69f);

        /// <summary>
        /// The glass is drawn at its texture's own pixel size times size, centred on the given
        /// point.
        /// </summary>
        void DrawCastGlass(Vector2 center, float size, bool dial, Color edge, bool spell)
        {
            var field = CastGlassTexture(dial, edge, spell);
            float width = field.width, height = field.height;
            GUI.DrawTexture(CastRect(center, size, -width * 0.5f, -height * 0.5f, width, height), field);
        }

        /// <summary>
        /// The cache is keyed by dial, spell and the edge colour as Color32. Edges that differ only
        /// below 8-bit precision share one texture, and each new key adds a texture that stays in
        /// the dictionary.
        /// </summary>
        Texture2D CastGlassTexture(bool dial, Color edge, bool spell)
        {
            // Each side gets 6 px of padding around the 193-unit dial or the caption dimensions.
            int width = (int)(dial ? 193f : CastLabelWidth) + 12;
            int height = (int)(dial ? 193f : CastLabelHeight) + 12;
            var key = (dial, spell, (Color32)edge);
            if (!castGlassTextures.TryGetValue(key, out var texture))
            {
                var block = new Color32[width * height];
                // The shape is a stadium. half is the vertical radius, flat is the radius of the
                // end caps and reach is half the length of the straight middle. For the square
                // dial, reach comes out as 0, which makes a circle.
                float half = height * 0.5f - 6f;
                float flat = dial ? half : 30.5f;
                float reach = width * 0.5f - 6f - flat;
                var field = spell
                    ? Color.Lerp(new Color(0.023f, 0.014f, .027f), edge, 0.09f)
                    : dial ? new Color(0.075f, 0.069f, .06f) : new Color(0.008f, 0.008f, 0.008f);
                var healthy = new Color(0.64f, .62f, 0.57f);
                for (int py = 0; py < height; py++)
                {
                    float dy = py + 0.5f - height * 0.5f;
                    for (int px = 0; px < width; px++)
                    {
                        float dx = px + 0.5f - width * 0.5f;
                        // The distance past the straight section is scaled by half / flat, which
                        // stretches the caps into ellipses that reach the full height. inner is
                        // the depth inside the edge in pixels and is positive inside.
                        float edgeSq = Mathf.Max(0f, Mathf.Abs(dx) - reach) * (half / flat);
                        float inner = half - Mathf.Sqrt(edgeSq * edgeSq + dy * dy);
                        // The body opacity ramps in from about 5 px inside the edge, and a second,
                        // softer ramp starts at 11 px.
                        float ground = Mathf.SmoothStep(0, 0.29f, (inner - 5f) / 6f)
                            + Mathf.SmoothStep(0, .2f, (inner - 11f) / 15f);
                        if (!dial)
                        {
                            // Captions replace that ramp with an elliptical dome shading, still
                            // faded to zero within 4 px of the edge.
                            float tx = dx / 104.04f, ty = dy / 51.59f;
                            float shoulder = Mathf.Clamp01(1f - tx * tx - ty * ty);
                            float facet = 0.07f * shoulder * shoulder * shoulder;
                            ground = .62f * shoulder * Mathf.Lerp(0.7f, 1f, shoulder)
                                + facet;
                            ground *= Mathf.SmoothStep(0, 1, inner / 4f);
                        }
                        float axis = inner - (dial ? 0.5f : 0.15f);
                        if (spell) ground = dial ? 0.88f * Mathf.SmoothStep(0, 1, inner / 16)
                            : 0.76f * Mathf.SmoothStep(0, 1, inner / 5f);
                        // hp is a thin rim highlight, a Gaussian centred just inside the edge. It
                        // is narrower for captions because their divisor is 0.4 against 1.35.
                        float hp = (spell ? 0.88f : dial ? .71f : .62f) * Mathf.Exp(-axis * axis / (dial ? 1.35f : 0.4f));
                        float hz = inner - 8f;
                        // The dial's inner band sits 8 px in from the edge. Its strength runs from
                        // 45% to full along the diagonal given by dy - dx.
                        float band = dial ? 0.31f * Mathf.Exp(-hz * hz / 13f)
                            * Mathf.Lerp(0.45f, 1f, Mathf.Clamp01(0.5f + (dy - dx) / (half * 2f))) : 0f;
                        if (spell)
                        {
                            if (dial)
                            {
                                // The spell dial adds a square outline 49 px out by Chebyshev
                                // distance, built from a soft and a sharp Gaussian, over a broad
                                // central glow.
                                float mer = Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy + 2f)) - 49f;
                                float snap = .42f * Mathf.Exp(-mer * mer / 60f);
                                float tufts = 0.37f * Mathf.Exp(-mer * mer / 1.6f);
                                float bias = Mathf.Lerp(0.38f, 1f, Mathf.Clamp01(0.5f - dy / 98f));
                                band = 0.36f * Mathf.Exp(-(dy * dy + dx * dx) / 2400f) + (snap + tufts) * bias;
                            }
                            else band = 0.34f * Mathf.Exp(-inner * inner / 15f);
                        }
                        // The layers are composited ground, then band over it, then hp over both,
                        // and the combined result is the pixel's alpha. Pixels under 0.002 are
                        // skipped and keep the array's transparent default.
                        float coverage = ground + band * (1f - ground) + hp * (1f - ground) * (1f - band);
                        if (coverage <= 0.002f) continue;
                        // The weighted colour sum is divided by coverage, so the RGB is not
                        // premultiplied and the alpha is applied only once when drawn.
                        var tint = (field * ground * (1f - band) * (1f - hp)
                            + (spell ? edge : healthy) * band * (1f - hp) + edge * hp) / coverage;
                        tint.a = coverage;
                        block[py * width + px] = tint;
                    }
                }
                var next = new Texture2D(width, height, TextureFormat.RGBA32, false)
                {
                    name = dial ? "Casting HUD dial glass" : "Casting HUD caption glass",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                texture = next;
                texture.SetPixels32(block);                         // one batched upload, not one per texel
                // Passing true drops the CPU copy, so these cached textures can't be written again
                // afterwards.
                texture.Apply(false, true);
                castGlassTextures[key] = texture;
            }
            return texture;
        }

        /// <summary>
        /// The offsets and extents are in unscaled HUD units measured from origin. For example,
        /// CastRect(c, 0.5f, -114, -114, 228, 228) spans c - 57 to c + 57.
        /// </summary>
        static Rect CastRect(Vector2 origin, float size, float x, float y, float width, float height)
            => new Rect(origin.x + x * size, origin.y + y * size, width * size, height * size);

        /// <summary>
        /// Turn 0 points up, and the angle grows clockwise on screen, so turn 0.25 lands to the
        /// right of center.
        /// </summary>
        static Vector2 CastRingPoint(Vector2 center, float size, float turn, float radius = 91.5f)
        {
            float angle = turn * Mathf.PI * 2f;
            return center + new Vector2(Mathf.Sin(angle), -Mathf.Cos(angle)) * (radius * size);
        }

        void DrawCastStar(Vector2 center, float size, Color tint, bool fine = false, bool spell = false)
        {
            var texture = CastStarTexture(fine, spell);
            // GUI.color is restored afterwards so the tint does not leak into later GUI draws.
            var oldColor = GUI.color;
            GUI.color = tint;
            GUI.DrawTexture(new Rect(center.x - size * 0.5f, center.y - size * 0.5f, size, size), texture);
            GUI.color = oldColor;
        }

        static float CaptionStarRay(float along, float across)
        {
            // axial falls from 1 at the star centre to 0 where |along| reaches 0.43. The final
            // double square root fades the ray along that same axis.
            float axial = Mathf.Clamp01(1f - Mathf.Abs(along) / .43f);
            // The ray half-width narrows along the axis. The x100 gives an edge about 0.01 wide,
            // and the ray reaches 0 where |along| hits 0.43.
            return Mathf.Clamp01((0.024f * Mathf.Sqrt(axial)
                + 0.07f * axial * axial * axial * axial - Mathf.Abs(across)) * 100f)
                * Mathf.Sqrt(Mathf.Sqrt(axial));
        }

        /// <summary>
        /// The texture and the sample list are built once. Each call after that recolours only the
        /// pixels within 20 units of the ring radius, and every other pixel stays transparent.
        /// </summary>
        void UpdateCastRingTexture(float progress, Color accent, Color? chargeLight, bool darkOrbit)
        {
            if (!castRingTexture)
            {
                castRingTexture = new Texture2D(256, 256, TextureFormat.RGBA32, false)
                {
                    name = "Casting HUD progress ring",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
            }
            if (castRingSamples == null)
            {
                var samples = new List<(int Pixel, int Bin, float Turn, float Along, float Across, float Halo)>();
                for (int py = 0; py < 256; py++)
                {
                    // This maps a pixel centre to HUD units. 256 * 0.890625 = 228, and subtracting
                    // 114 puts the ring centre at the origin.
                    float y = (py + 0.5f) * 0.890625f - 114f;
                    for (int px = 0; px < 256; px++)
                    {
                        float x = (px + 0.5f) * 0.890625f - 114f;
                        float distance = Mathf.Sqrt(x * x + y * y) - CastRingRadius;
                        float proximity = Mathf.Abs(distance);
                        if (proximity >= 20f) continue;
                        // Turn is measured from the top and increases clockwise, which matches
                        // CastRingPoint, so the fill front and the head star line up.
                        float turn = Mathf.Repeat(Mathf.Atan2(x, y) / (Mathf.PI * 2), 1f);
                        // The 256 colour bins quantise the turn, and Min catches a turn just under
                        // 1 that would otherwise index 256.
                        int bin = Mathf.Min(255, (int)(turn * 256));
                        // The core is a line about 2.7 units on each side of the radius, with an
                        // edge about one texel wide.
                        float core = Mathf.Clamp01(0.5f + (2.7f - proximity) / 0.890625f);
                        // The halo is a Gaussian glow that is forced to zero at the 20-unit sample
                        // cutoff.
                        float halo = 0.35f * Mathf.Exp(-proximity * proximity / 86f)
                            * Mathf.Clamp01((20f - proximity) / 6f);
                        samples.Add((py * 256 + px, bin, turn, distance, core, halo));
                    }
                }
                castRingSamples = samples.ToArray();
            }
            if (castRingPixels == null) castRingPixels = new Color32[256 * 256];

            float t = Time.unscaledTime * 0.46f;
            var highlight = accent * 0.98f;
            var shadow = Color.Lerp(accent, Color.white, 0.26f);
            bool charging = chargeLight.HasValue;
            float fill = Mathf.SmoothStep(0f, 1f, progress);
            var chargeAccent = chargeLight.GetValueOrDefault();
            float glowFront = Time.unscaledTime * (darkOrbit ? -0.42f : 0.54f);
            // Sample bins reach 255, so castRingColors and castRingGlow must each hold at least
            // 256 entries. When charging, only the glow array is refreshed, because colours are
            // recomputed per sample below.
            for (int i = 0; i < castRingColors.Length; i++)
            {
                float turn = i / (float)castRingColors.Length;
                if (charging)
                {
                    // A glow band sweeps around the ring, in reverse for the dark orbit. It has a
                    // sharp leading edge 0.014 turn wide and fades out over about 0.19 after a 0.1
                    // lag, and its strength rises with the fill.
                    float ahead = Mathf.Repeat(glowFront - turn, 1f);
                    castRingGlow[i] = Mathf.SmoothStep(0, 1, ahead / 0.014f)
                        * (1 - Mathf.SmoothStep(0, 1, (ahead - .1f) / 0.19f))
                        * (0.76f + 0.24f * fill);
                }
                else
                {
                    // With no charge light, three bright lobes rotate slowly around the ring, and
                    // cubing the phase narrows them.
                    float phase = 0.5f + 0.5f * Mathf.Cos((turn * 3f - t) * Mathf.PI * 2);
                    castRingColors[i] = Color.Lerp(highlight, shadow, phase * phase * phase);
                }
            }
            foreach (var sample in castRingSamples)
            {
                float age = progress - sample.Turn;
                // age is how far the progress front has passed this sample. The fill edge is
                // sharp, reaching full within about 1/570 of a turn, while the halo brightness
                // fades over about 1/55. At progress 1 or more, every sample is full.
                float spread = progress >= 1f ? 1f : Mathf.Clamp01(age * 570f + 0.5f);
                float bright = progress >= 1f ? 1f : Mathf.Clamp01(age * 55f + 0.5f);
                // This factor is zero at progress 0, so an idle ring is fully transparent rather
                // than showing a faint halo.
                float coverage = Mathf.Clamp01(progress * 570f)
                    * Mathf.Max(sample.Across * spread, sample.Halo * bright);
                var color = castRingColors[sample.Bin];
                if (charging)
                {
                    float glow = castRingGlow[sample.Bin];
                    float edge = Mathf.Abs(sample.Along);
                    float under = Mathf.Clamp01(1.05f - edge) * 0.55f;
                    float head = Mathf.Clamp01(1.65f - edge) * spread * .84f;
                    float peak = Mathf.Clamp01(1f + 2.2f * glow - edge) * glow;
                    float halo = sample.Halo * (0.21f + 0.72f * bright + 1.4f * glow);
                    // When charging, the fill rule is replaced by a faint full-track underlay, a
                    // head over the completed part, the glow peak and the halo. The strongest of
                    // these wins, and the colour shifts toward the charge light where the peak is
                    // bright.
                    coverage = Mathf.Max(Mathf.Max(under, head), Mathf.Max(peak, halo));
                    color = Color.Lerp(accent, chargeAccent,
                        Mathf.Clamp01(peak * 1.35f + head * 0.24f));
                }
                color.a = (byte)(255f * coverage);
                castRingPixels[sample.Pixel] = color;
            }
            castRingTexture.SetPixels32(castRingPixels);                // one batched upload, not one per texel
            // The texture stays readable because it is rewritten every frame.
            castRingTexture.Apply(false);
        }

        /// <summary>
        /// Nothing is drawn if the atlas is missing, if any character has no glyph or if the total
        /// advance is zero. The scale is the smaller of size / 64 and what fits the rect width. A
        /// faint offset shadow goes down first, then the tinted text, and both are multiplied by
        /// the current GUI alpha.
        /// </summary>
        void DrawCastLabel(Rect rect, string text, Color tint, int size)
        {
            var type = GlassTexture(GlassArt.CastType, GlassTheme.Support);
            if (!type) return;
            // The glyph table is loaded once, from the first atlas seen, and reused after that.
            castGlyphs ??= LoadCastGlyphs(type);
            float width = 0;
            foreach (char ch in text)
            {
                if (!castGlyphs.TryGetValue(ch, out var glyph)) return;
                width += glyph.Item2;
            }
            if (width <= 0) return;
            float scale = Mathf.Min(size / 64f, rect.width / width);
            float x = rect.center.x - width * scale * 0.5f;
            // This places each 96-unit glyph cell so that its 50-unit point sits on the rect's
            // vertical centre.
            float y = rect.center.y - 50f * scale;
            var oldColor = GUI.color;
            GUI.color = new Color(0.01f, 0.05f, .055f, 0.26f * oldColor.a);   // a thin navy under-ink
            DrawCastGlyphs(type, text, x + .65f, y + 1.35f, scale);
            GUI.color = new Color(tint.r, tint.g, tint.b, tint.a * oldColor.a);
            DrawCastGlyphs(type, text, x, y, scale);
            GUI.color = oldColor;
        }

        /// <summary>
        /// Each non-blank line that does not start with # reads as a character code and an advance.
        /// The nth such line maps to the nth cell in row-major order from the atlas top. For
        /// example, with 8 columns, i = 10 gives column 2, row 1, so u = 2 * step and v = 1 - 2 *
        /// rise. A missing resource yields an empty table, and a repeated code overwrites the
        /// earlier entry but still uses up a cell.
        /// </summary>
        static System.Collections.Generic.Dictionary<char, (Rect uvRect, float advance)> LoadCastGlyphs(Texture2D atlas)
        {
            var glyphs = new System.Collections.Generic.Dictionary<char, (Rect, float)>();
            using var stream = typeof(ClassModPlugin).Assembly.GetManifestResourceStream("RepoClassMod.Assets.HudGlass.CastTypeMetrics.txt");
            if (stream == null) return glyphs;
            using var reader = new StreamReader(stream);
            int columns = atlas.width / CastGlyphCell;
            float step = 96f / atlas.width;
            float rise = 96f / atlas.height;
            int i = 0;
            for (string line; (line = reader.ReadLine()) != null;)
            {
                if (line.Length == 0 || line[0] == '#') continue;
                var fields = line.Split(' ');
                var uv = new Rect(i % columns * step, 1f - (i / columns + 1) * rise, step, rise);
                glyphs[(char)int.Parse(fields[0], CultureInfo.InvariantCulture)]
                    = (uv, float.Parse(fields[1], CultureInfo.InvariantCulture));
                i++;
            }
            return glyphs;
        }

        void DrawCastGlyphs(Texture2D atlas, string text, float x, float y, float scale)
        {
            // Each glyph is drawn in a 96-unit cell shifted 8 units left. A space only advances
            // the pen.
            float cell = 96f * scale;
            foreach (char ch in text)
            {
                // The plain indexer relies on DrawCastLabel having already checked every
                // character.
                var glyph = castGlyphs[ch];
                if (ch != ' ') GUI.DrawTextureWithTexCoords(
                    new Rect(x - 8f * scale, y,
                        cell, cell),
                    atlas, glyph.Item1);
                x += glyph.Item2 * scale;
            }
        }

        Material EffectHaloMaterial()
        {
            // The material is built once. If no supported shader is found, it returns null and
            // tries again on the next call.
            if (effectHaloMaterial) return effectHaloMaterial;
            var shader = Shader.Find("Legacy Shaders/Particles/Additive")
                ?? Shader.Find("Sprites/Default");
            if (!shader || !shader.isSupported) return null;
            effectHaloTexture = new Texture2D(2, 64, TextureFormat.RGBA32, false)
            {
                name = "Soft energy cross section",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            var pixels = new Color32[128];
            for (int i = 0; i < 64; i++)
            {
                // across maps row centres onto the range 0 to 1 from middle to edge. i = 0 gives
                // 63/64, and rows 31 and 32 give 1/64. Alpha is (1 - across^2)^4, so it peaks at
                // the centre line.
                float across = Mathf.Abs((2f * i + 1) / 64 - 1);
                byte alpha = (byte)(255 * Mathf.Pow(Mathf.Max(0, 1 - across * across), 4));
                pixels[2 * i] = pixels[2 * i + 1] = new Color32(255, 255, 255, alpha);
            }
            effectHaloTexture.SetPixels32(pixels);
            effectHaloTexture.Apply(false, true);
            effectHaloMaterial = new Material(shader) { mainTexture = effectHaloTexture };
            return effectHaloMaterial;
        }

        /// <summary>
        /// The halo is a child of core in local space, widened by scale and sharing core's width
        /// curve. It starts fully clear, so it stays invisible until TintEffectHalo colours it. It
        /// returns null when no halo material is available.
        /// </summary>
        LineRenderer AddEffectHalo(LineRenderer core, Vector3[] points, float scale = 4f)
        {
            Material material = EffectHaloMaterial();
            if (!material) return null;
            var halo = new GameObject("Soft energy halo").AddComponent<LineRenderer>();
            halo.transform.SetParent(core.transform, false);
            halo.useWorldSpace = false;
            halo.sharedMaterial = material;
            halo.widthMultiplier = core.widthMultiplier * scale;
            halo.widthCurve = core.widthCurve;
            halo.positionCount = points.Length;
            halo.SetPositions(points);
            halo.startColor = halo.endColor = Color.clear;
            halo.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            halo.receiveShadows = false;
            return halo;
        }

        static void TintEffectHalo(LineRenderer core, Color tint, float gain, bool tapered = false)
        {
            // The halo is expected to be core's first child. If that child has no LineRenderer,
            // nothing happens.
            if (core.transform.childCount == 0) return;
            var halo = core.transform.GetChild(0).GetComponent<LineRenderer>();
            if (!halo) return;
            halo.loop = core.loop;
            halo.widthCurve = core.widthCurve;
            // gain scales only the alpha. A tapered halo ends at 12% of its start alpha.
            tint.a *= gain;
            halo.startColor = tint;
            if (tapered) tint.a *= 0.12f;
            halo.endColor = tint;
        }

        void ReleaseCinematicMaterials()
        {
            // A destroyed Unity object tests false once destruction completes, so
            // EffectHaloMaterial rebuilds the halo material and texture on its next call.
            if (effectHaloMaterial) Destroy(effectHaloMaterial);
            if (effectHaloTexture) Destroy(effectHaloTexture);
            if (darkProjectileRibbonMaterial) Destroy(darkProjectileRibbonMaterial);
            if (darkProjectileRibbonTexture) Destroy(darkProjectileRibbonTexture);
        }

        static bool HasGame => GameManager.instance && RunManager.instance;
        static bool InLobby => HasGame && SemiFunc.RunIsLobby();
        static bool InGame => HasGame && !SemiFunc.MenuLevel();

        /// <summary>
        /// Returns 0 in the multiplayer lobby menu, in the lobby and when choosing in the solo
        /// truck is allowed. In a shop on a change level, it returns the completed level count. In
        /// a solo shop with no room, it returns 0 if the local actor has no role. Everything else
        /// returns -1.
        /// </summary>
        int SelectionWindow
        {
            get
            {
                if (InMultiplayerLobbyMenu || InLobby || CanChooseInSoloTruck) return 0;
                if (!HasGame || !SemiFunc.RunIsShop()) return -1;
                int completed = SemiFunc.RunGetLevelsCompleted();
                if (Roster.IsChangeLevel(completed)) return completed;
                return room == null && !GameManager.Multiplayer() && roster.RoleOf(LocalActor) == null
                    ? 0 : -1;
            }
        }
    }
}
