/*
 * Builds and draws the glass-style class HUD with Unity IMGUI. Embedded PNG artwork is read from
 * the assembly's manifest resources, hue-shifted toward a per-theme accent color where needed, and
 * cached per (art, theme) pair in glassTextures until ReleaseGlassHud destroys it. DrawGlass and
 * the badge, combat-frame, key and crest helpers layer these textures with rounded fills and
 * two-layer shadowed labels, falling back to a plain framed rectangle when artwork is missing. The
 * role guide helpers assemble per-role key, title, body and icon rows, measure their heights, and
 * pick the scale the guide is drawn at.
 */
#nullable disable
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// Support and any theme without a case fall back to GlassMint. The accent feeds recoloring
        /// hue, fallback frames, dividers and label ink, so changing one value recolors all of them
        /// together.
        /// </summary>
        private static Color GlassAccent(GlassTheme theme)
        {
            switch (theme)
            {
                case GlassTheme.Healer: return HealerTitleGold;
                case GlassTheme.Tank: return new Color(.77f, 0.91f, 1f);
                case GlassTheme.Melee: return MeleeHudAccent;
                case GlassTheme.Fire: return new Color(1f, 0.74f, 0.45f);
                case GlassTheme.Dark: return new Color(0.85f, 0.67f, 1f);
                default: return GlassMint;
            }
        }

        /// <summary>
        /// Healer and Melee use fixed colors; other themes lighten the accent 35% toward white, so
        /// the Tank accent (0.77, 0.91, 1) becomes about (0.85, 0.94, 1).
        /// </summary>
        private static Color GlassKeyColor(GlassTheme theme)
        {
            switch (theme)
            {
                case GlassTheme.Healer: return HealerTitleGold;
                case GlassTheme.Melee: return MeleeHudKey;
                default: return Color.Lerp(GlassAccent(theme), Color.white, 0.35f);
            }
        }

        /// <summary>
        /// Art drawn in the healer palette: for these the recolor treats 0.105 as the source hue,
        /// and the Melee theme first looks for a separate melee- prefixed resource.
        /// </summary>
        private static bool UsesHealerPalette(GlassArt art)
        {
            switch (art)
            {
                case GlassArt.HealerBadge:
                case GlassArt.HealerPanel:
                case GlassArt.HealerHint:
                case GlassArt.HealerKey:
                case GlassArt.HealerDivider:
                case GlassArt.HealerCrest:
                case GlassArt.RoleAssignment:
                case GlassArt.PenaltyFrame:
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// Returns the cached texture for an art and theme pair, loading it on first use. A failed
        /// load caches null, so TryGetValue succeeds on later calls and the resource is not
        /// searched again.
        /// </summary>
        private Texture2D GlassTexture(GlassArt art, GlassTheme theme = GlassTheme.Support)
        {
            (GlassArt, GlassTheme) cacheKey = (art, theme);
            if (glassTextures.TryGetValue(cacheKey, out Texture2D cached)) return cached;
            // Art without an explicit entry falls back to its enum name in lower case as the
            // resource file name.
            string file = art == GlassArt.BarrierIcon ? "barrier-icon" : art == GlassArt.StealthIcon ? "stealth-icon" :
                art == GlassArt.TankBadgeTitle ? "tank-badge-title" : art == GlassArt.HealerBadge ? "healer-badge" :
                art == GlassArt.HealerPanel ? "healer-panel" : art == GlassArt.HealerHint ? "healer-hint" :
                art == GlassArt.HealerKey ? "healer-key" : art == GlassArt.HealerDivider ? "healer-divider" :
                art == GlassArt.HealerCrest ? "healer-crest" : art == GlassArt.HealerAssignment ? "healer-assignment" :
                art == GlassArt.RoleAssignment ? "role-assignment" :
                art == GlassArt.HealerWarning ? "healer-warning" : art == GlassArt.CastType ? "cast-type" :
                art == GlassArt.PenaltyFrame ? "penalty-frame" : art.ToString().ToLowerInvariant();
            var assembly = typeof(ClassModPlugin).Assembly;
            bool healerPalette = UsesHealerPalette(art);
            // Melee has its own pre-colored bitmap for the healer-palette art; that bitmap is not recolored.
            Stream meleeStream = theme == GlassTheme.Melee && healerPalette
                ? assembly.GetManifestResourceStream("RepoClassMod.Assets.HudGlass.melee-" + file + ".png")
                : null;
            Stream stream = meleeStream ?? assembly.GetManifestResourceStream("RepoClassMod.Assets.HudGlass." + file + ".png");
            // A using block accepts a null stream, so a missing resource still reaches the
            // null-caching path below.
            using (stream)
            {
                if (stream != null)
                {
                    using MemoryStream output = new MemoryStream();
                    stream.CopyTo(output);
                    // LoadImage replaces these dimensions with the PNG's own; requesting mipmaps
                    // here gives trilinear filtering levels to blend.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    texture.name = "Class HUD " + file;
                    texture.filterMode = FilterMode.Trilinear;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    // Repaint the same artwork for each class: color lightness is preserved while the hue
                    // is moved toward the class accent.
                    bool recolorToAccent = meleeStream == null && (healerPalette
                        ? theme != GlassTheme.Healer
                        : theme is GlassTheme.Tank or GlassTheme.Melee or GlassTheme.Fire or GlassTheme.Dark);
                    bool abilityIcon = art == GlassArt.BarrierIcon || art == GlassArt.StealthIcon;
                    // The second argument makes the texture non-readable after decoding, so it
                    // stays false for textures that still need their pixels read for recoloring or
                    // icon bounds.
                    if (texture.LoadImage(output.ToArray(), !recolorToAccent && !abilityIcon))
                    {
                        // Bounds are read before any recolor, while the pixels are still readable.
                        if (abilityIcon) CacheAbilityIconBounds(texture);
                        if (recolorToAccent)
                            RecolorGlassTexture(texture, theme, healerPalette ? 0.105f : 0.48f,
                                art == GlassArt.PenaltyFrame);
                        else if (abilityIcon) texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                        // A negative mip bias picks sharper mip levels when detailed art is drawn
                        // small; ability icons get a stronger bias below.
                        if (healerPalette || art == GlassArt.TankBadgeTitle || art == GlassArt.HealerWarning)
                            texture.mipMapBias = -0.42f;
                        if (abilityIcon) texture.mipMapBias = -0.52f;
                        return glassTextures[cacheKey] = texture;
                    }
                    // When decoding fails, the texture is destroyed and null is cached below.
                    Destroy(texture);
                }
                return glassTextures[cacheKey] = null;
            }
        }

        /// <summary>
        /// Offsets from sourceHue are compressed to 35%, so a pixel 0.1 above the source hue ends
        /// up 0.035 above the accent hue; saturation and value are kept except for Tank.
        /// </summary>
        private static void RecolorGlassTexture(Texture2D texture, GlassTheme theme, float sourceHue, bool preserveWarningInset)
        {
            Color.RGBToHSV(GlassAccent(theme), out float targetHue, out _, out _);
            Color32[] colors = texture.GetPixels32();
            for (int i = 0; i < colors.Length; i++)
            {
                Color32 source = colors[i];
                // Transparent and pure gray pixels (equal R, G and B) have no defined hue, so they
                // keep their original color.
                if (source.a == 0 || (source.r == source.g && source.g == source.b)) continue;
                Color.RGBToHSV(source, out float hue, out float saturation, out float value);
                // For the penalty frame, pixels with hue between 0.72 and 0.96 are skipped so that
                // inset keeps its original color.
                if (preserveWarningInset && hue is > 0.72f and < 0.96f) continue;
                // Repeat wraps into 0..1: a target of 0.95, hue 0.3 and source 0.105 gives 0.95 +
                // 0.068 = 1.018, which wraps to about 0.018.
                float mappedHue = Mathf.Repeat(targetHue + (hue - sourceHue) * 0.35f, 1f);
                if (theme == GlassTheme.Tank)
                {
                    // For Tank, dark pixels drop to 73% of their value with saturation ×1.14. This
                    // eases to the unchanged value and 0.84 saturation at value
                    // 0.72 and above.
                    float brightness = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.18f, 0.72f, value));
                    // At value 0.45 the ramp input is (0.45 - 0.18) / 0.54 = 0.5, the smoothstep
                    // gives 0.5, value becomes 0.45 × 0.865 ≈ 0.389 and saturation is scaled by
                    // 0.99.
                    value *= Mathf.Lerp(0.73f, 1f, brightness);
                    saturation = Mathf.Clamp01(saturation * Mathf.Lerp(1.14f, .84f, brightness));
                }
                // HSVToRGB returns an opaque color, so the source alpha is written back afterward.
                Color32 recolored = (Color32)Color.HSVToRGB(mappedHue, saturation, value);
                recolored.a = source.a;
                colors[i] = recolored;
            }
            texture.SetPixels32(colors);
            // Mipmaps are rebuilt from the recolored base level and the CPU copy is released, so
            // this texture cannot be recolored a second time.
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        }

        /// <summary>
        /// Tints the art by the current GUI.color times gain and restores GUI.color afterward, so
        /// later widgets are not affected by the tint.
        /// </summary>
        private void DrawGlass(Rect rect, GlassArt art, float gain = 1f, GlassTheme theme = GlassTheme.Support)
        {
            // Layout and input passes, and empty rects, return before any texture is loaded.
            if (Event.current.type != EventType.Repaint || rect.width <= 0f || rect.height <= 0f) return;
            Texture2D texture = GlassTexture(art, theme);
            if (!texture)
            {
                DrawFramedHud(rect, GlassAccent(theme));
                return;
            }
            Color original = GUI.color;
            bool combatPanel = art is GlassArt.HealerHint or GlassArt.HealerDivider or GlassArt.HealerAssignment or GlassArt.RoleAssignment;
            // Combat panels always draw at full alpha. Other art fades with the opacity setting,
            // clamped to 0..1, down to 0.92 at zero.
            float artAlpha = combatPanel ? 1f : Mathf.Lerp(.92f, 1f, Mathf.Clamp01(opacity.Value));
            // With opacity 0.5, non-combat art uses 0.96 alpha, multiplied by gain and the
            // existing GUI alpha.
            GUI.color = new Color(original.r, original.g, original.b, original.a * gain * artAlpha);
            // The penalty frame is stretched exactly to rect, title and warning art keep their
            // aspect ratio inside it, and all other art grows outward by a rim.
            if (art == GlassArt.PenaltyFrame)
                GUI.DrawTexture(rect, texture, ScaleMode.StretchToFill, true);
            else if (art is GlassArt.TankBadgeTitle or GlassArt.HealerWarning)
                GUI.DrawTexture(rect, texture, ScaleMode.ScaleToFit, true);
            else
            {
                // Texture size is divided by 3, and 24 units on each side count as rim. A 720 px
                // wide texture gives 240 units and 192 of content, so a 228 px rect gets rimX =
                // 228 × 24 / 192 = 28.5 px on each side.
                float sourceScale = 3f;
                float inset = 24f;
                float rimX = rect.width * inset / (texture.width / sourceScale - 2f * inset);
                float rimY = rect.height * inset / (texture.height / sourceScale - 2f * inset);
                Rect drawRect = Rect.MinMaxRect(rect.xMin - rimX, rect.yMin - rimY, rect.xMax + rimX, rect.yMax + rimY);
                // Panel and hint art are tall frames, so their caps are kept unstretched through
                // DrawGuideFrame.
                if (art is GlassArt.HealerPanel or GlassArt.HealerHint)
                    DrawGuideFrame(rect, drawRect, texture);
                else
                    GUI.DrawTexture(drawRect, texture, ScaleMode.StretchToFill, true);
            }
            GUI.color = original;
        }

        /// <summary>Draw text in two layers: a dark shadow, then the colored text.</summary>
        private void GlassLabel(Rect rect, string text, Color color, int size, TextAnchor align, bool italic = true, bool bold = false, float tracking = 0f, float slant = 0.15f)
        {
            // Italic or bold text is offered to DrawGlassDisplayType first, with the slant applied
            // only when italic; if it reports success, the IMGUI fallback is skipped.
            if ((italic || bold) && DrawGlassDisplayType(rect, text, color, size, align, italic ? slant : 0f, tracking))
                return;
            // One shared style is created lazily; size, style, alignment and color are reset on
            // every call because the instance keeps the previous caller's values.
            if (glassLabel == null)
                glassLabel = new GUIStyle(guideTitle) { font = supportGuideBody.font, wordWrap = false, richText = false, clipping = TextClipping.Clip, padding = new RectOffset() };
            glassLabel.fontSize = size;
            // Italic maps to BoldAndItalic, so italic text in this fallback is also bold.
            glassLabel.fontStyle = italic ? FontStyle.BoldAndItalic : bold ? FontStyle.Bold : FontStyle.Normal;
            glassLabel.alignment = align;
            GUIContent content = new GUIContent(text);
            float width = glassLabel.CalcSize(content).x;
            // Text wider than rect shrinks proportionally, with a floor of 9: size 24, 300 px of
            // text and a 200 px rect give floor(24 × 200 / 301) = 15.
            if (width > rect.width && width > 0f)
                glassLabel.fontSize = Mathf.Max(9, Mathf.FloorToInt(size * rect.width / (width + 1f)));
            // The shadow pass uses near-black translucent ink offset by (0.65, 1.35) px; the
            // colored pass then draws over it in rect.
            glassLabel.normal.textColor = new Color(0.01f, 0.05f, .055f, 0.69f);
            GUI.Label(new Rect(rect.x + .65f, rect.y + 1.35f, rect.width, rect.height), content, glassLabel);
            glassLabel.normal.textColor = color;
            GUI.Label(rect, content, glassLabel);
        }

        /// <summary>Keep the top and bottom caps of the frame whole and stretch only its center.</summary>
        private static void DrawGuideFrame(Rect rect, Rect image, Texture2D texture)
        {
            // Each cap covers 144 texels of texture height, so for a 432 px texture each cap is a
            // third in UV and the middle third stretches. UV y runs upward, so 1 - scale..1 is the
            // top cap.
            const float source = 144f;
            float scale = source / texture.height;
            float cap = 48f;
            // Caps begin 24 px above rect and end 24 px below it. With a 100 px rect the middle
            // band is (y + 76) - (y - 24) - 48 = 52 px, and 48 + 52 + 48 = 148 = 100 + 48.
            // Horizontal extent comes from image, vertical extent from rect.
            float top = rect.yMin - 24f;
            float bottom = rect.yMax + 24f - cap;
            GUI.DrawTextureWithTexCoords(new Rect(image.x, top, image.width, cap), texture, new Rect(0f, 1f - scale, 1f, scale));
            GUI.DrawTextureWithTexCoords(new Rect(image.x, top + cap, image.width, bottom - top - cap), texture, new Rect(0f, scale, 1f, 1f - scale * 2f));
            GUI.DrawTextureWithTexCoords(new Rect(image.x, bottom, image.width, cap), texture, new Rect(0f, 0f, 1f, scale));
        }

        private Texture2D SupportGlassIcon(int icon)
        {
            // Only icon ids 17 and 18 have glass artwork; every other id yields null.
            return icon switch { 17 => GlassTexture(GlassArt.BarrierIcon), 18 => GlassTexture(GlassArt.StealthIcon), _ => null };
        }

        private void ReleaseGlassHud()
        {
            // Unity's implicit bool skips the null entries cached for failed loads; clearing
            // afterward makes the next draw reload the textures.
            foreach (Texture2D texture in glassTextures.Values) if (texture) Destroy(texture);
            glassTextures.Clear();
        }


        private static float GuideWidthFor(Role role)
        {
            // Tank and any role without a case use 518.09.
            return role switch
            {
                Role.Healer => 538.65f,
                Role.RangedSupport => 528.15f,
                Role.Melee => 546.93f,
                Role.Caster => 580.65f,
                _ => 518.09f
            };
        }

        /// <summary>
        /// With no local role the guide is sized as Tank. The body width subtracts 122, the same
        /// inset RoleGuideSectionHeight uses when measuring section text.
        /// </summary>
        private float RoleGuideWidth => GuideWidthFor(LocalRole ?? Role.Tank);
        private float RoleGuideBodyWidth => RoleGuideWidth - 122f;

        private void DrawRoleBadge(float x, float y, Role role, GlassTheme theme)
        {
            // The 228×70 badge: glass background, role glyph, an accent divider at x + 81, the
            // role name, and the guide key beside a fixed label.
            DrawGlass(new Rect(x, y, 228f, 70f), GlassArt.HealerBadge, theme: theme);
            DrawBadgeGlyph(x, y, role);
            Color accent = GlassAccent(theme);
            Color titleInk = accent;
            // Only Melee draws the key in its own key color; other themes reuse the accent.
            Color keyInk = theme == GlassTheme.Melee ? MeleeHudKey : accent;
            FillRounded(new Rect(x + 81f, y + 18, 1.25f, 35f), new Color(accent.r, accent.g, accent.b, 0.68f));
            DrawBadgeRoleName(new Rect(x + 103f, y + 8f, 110f, 34f), role, titleInk);
            GlassLabel(new Rect(x + 106, y + 43, 28f, 20f), guideKey.Value.ToString(), keyInk, 15, TextAnchor.MiddleCenter, slant: .1f);
            GlassLabel(new Rect(x + 143f, y + 40f, 43, 25f), "안내", GlassTextWhite, 14, TextAnchor.MiddleLeft, italic: false);
        }

        private void DrawBadgeRoleName(Rect rect, Role role, Color title, int size = 24, TextAnchor align = TextAnchor.MiddleLeft)
        {
            GlassLabel(rect, RoleName(role), title, size, align, slant: RoleNameSlant);
        }

        /// <summary>
        /// A soft glow is filled 2 px outside rect with radius + 2, then the frame texture is drawn
        /// with a 1.1 px border; active frames use 0.94 edge and 0.14 glow alpha, idle ones 0.08
        /// glow alpha.
        /// </summary>
        private void DrawCombatFrame(Rect rect, float radius, bool active, GlassTheme theme, float? idleAlpha = null)
        {
            bool healerTheme = theme == GlassTheme.Healer;
            bool meleeTheme = theme == GlassTheme.Melee;
            Color accent = healerTheme ? HealerCombatGold : meleeTheme ? MeleeHudEdge : GlassAccent(theme);
            // For idle frames an explicit idleAlpha wins, otherwise Melee uses its fixed value and
            // the others use HealerCombatGold's alpha.
            accent.a = active ? 0.94f : idleAlpha ?? (meleeTheme ? 0.69411767f : HealerCombatGold.a);
            // Non-healer ink is HudInk tinted 3.5% toward the accent; both branches end at 0.79
            // alpha.
            Color hueInk = healerTheme ? new Color(0.08f, 0.072f, .055f, 0.79f) : Color.Lerp(HudInk, accent, 0.035f);
            hueInk.a = 0.79f;
            FillRounded(new Rect(rect.x - 2f, rect.y - 2f, rect.width + 4f, rect.height + 4f), new Color(accent.r, accent.g, accent.b, active ? .14f : 0.08f), radius + 2f);
            GUI.DrawTexture(rect, HudFrameTexture(rect, 1.1f, radius, hueInk, accent));
        }

        private void DrawCombatKey(Rect rect, string key, GlassTheme theme)
        {
            // Key frames always draw idle; Melee passes its own idle alpha.
            DrawCombatFrame(rect, 5f, false, theme, theme == GlassTheme.Melee ? 0.61960787f : null);
            GlassLabel(rect, key, GlassKeyColor(theme), 14, TextAnchor.MiddleCenter, italic: false);
        }

        private void DrawCenteredSkillIcon(Vector2 center, float size, int icon, GlassTheme theme)
        {
            // The tracking artwork is drawn slightly wider and centered on its own.
            if (icon == TankTrackingIcon)
            {
                // Size 40 gives a glyph 41.2 px wide starting 21.0 px left of center and 19.3 px
                // above it.
                float glyph = size * 1.03f;
                GUI.DrawTexture(new Rect(center.x - glyph * 0.51f, center.y - size * 0.482f, glyph, size), HudIcon(icon), ScaleMode.StretchToFill, true);
                return;
            }
            // Shift the sprites whose visible bounds sit off center.
            Vector2 visualCenter = icon switch { 19 => new Vector2(0.505f, 0.499f), 20 => new Vector2(0.504f, 0.515f), 21 => new Vector2(0.503f, 0.529f), 8 => new Vector2(0.517f, 0.5f), _ => new Vector2(0.5f, 0.5f) };
            // Subtracting the visual-center fraction times size places that point at center: icon
            // 21 at size 40 starts 21.2 px above center instead of 20.
            Vector2 topLeft = center - visualCenter * size;
            DrawHudGlyph(new Rect(topLeft.x, topLeft.y, size, size), icon, theme == GlassTheme.Support);
        }

        /// <summary>
        /// Edits a readable texture in place on a 1536-unit canvas scaled by its width. Inside a
        /// ring of radius 440–620 units on the negative canvas-Y side, it lowers alpha away from a
        /// vertical gap, draws a gold halo at radius 502 and copies the gold parts of four
        /// ornaments onto that ring.
        /// </summary>
        private static void RestoreReviveGoldRim(Texture2D texture)
        {
            int width = texture.width, height = texture.height;
            // A 768×768 texture gives unit 0.5 and a center at (386.5, 359.5) px.
            float cx = width * (773f / 1536f);
            float cy = height * (719f / 1536f);
            float unit = width / 1536f;
            Vector2[] origins = { new Vector2(-423f, -349f), new Vector2(418f, -351f),
                new Vector2(-237f, -446f), new Vector2(236f, -443f) };
            Vector2[] centers = new Vector2[origins.Length];
            // Each ornament is sampled around its origin but drawn at the point 502 units out
            // along the same direction, on the halo line.
            for (int path = 0; path < origins.Length; path++) centers[path] = origins[path].normalized * 502f;
            Color32[] pixels = texture.GetPixels32();
            // Only rows from at most 620 units below cy up to cy are scanned, clamped at row 0, so
            // canvasY is always negative.
            for (int y = Mathf.Max(0, Mathf.FloorToInt(cy - 620f * unit)); y < cy; y++)
            {
                float canvasY = (y - cy) / unit;
                // gate is 0 until canvasY passes -110 and reaches 1 at -210; canvasY -160 gives
                // smoothstep of 0.5, which is 0.5.
                float gate = Mathf.SmoothStep(0f, 1f, (-canvasY - 110f) / 100f);
                if (gate <= 0f) continue;
                for (int x = Mathf.Max(0, Mathf.FloorToInt(cx - 620f * unit)); x < Mathf.Min(width, Mathf.CeilToInt(cx + 620f * unit)); x++)
                {
                    float canvasX = (x - cx) / unit;
                    float radius = Mathf.Sqrt(canvasX * canvasX + canvasY * canvasY);
                    // Pixels outside the ring or within 38 units of the vertical center line are
                    // left untouched.
                    if (radius <= 440f || radius >= 620f || Mathf.Abs(canvasX) <= 38f) continue;
                    int index = y * width + x;
                    Color existing = pixels[index];
                    // puncture rises from 0 at 38 units from the center line to 1 at 76.
                    float puncture = Mathf.SmoothStep(0f, 1f, (Mathf.Abs(canvasX) - 38f) / 38f);
                    float cavity = gate * puncture;
                    // shadow ramps in over radius 440–479 and out over 572–620, so alpha drops
                    // most in the middle of the ring.
                    float shadow = Mathf.SmoothStep(0f, 1f, (radius - 440f) / 39f) * Mathf.SmoothStep(0f, 1f, (620f - radius) / 48f);
                    existing.a *= 1f - shadow * cavity;
                    // Redraw a thin gold halo line on the ring with a soft glow around it.
                    float haloOffset = radius - 502f;
                    // haloCore is 1 within 4 units of radius 502 and fades to 0 at 6.5; haloMask
                    // is a wider glow peaking at 0.34.
                    float haloCore = Mathf.Clamp01(1f - (Mathf.Abs(haloOffset) - 4f) / 2.5f);
                    float haloMask = 0.34f * Mathf.Exp(-(haloOffset * haloOffset) / 235f);
                    Color haloColor = Color.Lerp(
                        new Color(0.98f, 0.64f, 0.17f), new Color(1f, 0.89f, 0.58f), haloCore);
                    haloColor.a = cavity * Mathf.Max(haloMask, haloCore * 0.9f);
                    existing = CompositeRimPixel(existing, haloColor);
                    Vector2 p = new Vector2(canvasX, canvasY);
                    for (int path = 0; path < origins.Length; path++)
                    {
                        Vector2 delta = p - centers[path];
                        // Only points within 53 units of an ornament's new center are affected by
                        // it.
                        if (delta.sqrMagnitude >= 53f * 53f) continue;
                        Vector2 source = origins[path] + delta;
                        // GetPixelBilinear reads the texture's stored data, not the pixels array,
                        // so writes made earlier in this loop are not visible until SetPixels32.
                        Color ornament = texture.GetPixelBilinear((cx + source.x * unit + 0.5f) / width,
                            (cy + source.y * unit + 0.5f) / height);
                        // Copy only the gold parts of each ornament, fading out toward its edge.
                        float blueDelta = ornament.b - 0.36f;
                        // The weight rises from 0 at blue 0.36 to 1 at blue 0.74, and tieGate
                        // fades it from full strength inside 38 units to 0 at 53.
                        float gold = Mathf.SmoothStep(0f, 1f, blueDelta / 0.38f);
                        float tieGate = Mathf.SmoothStep(0f, 1f, (53f - delta.magnitude) / 15f);
                        ornament.a *= gold * tieGate;
                        existing = CompositeRimPixel(existing, ornament);
                    }
                    pixels[index] = existing;
                }
            }
            texture.SetPixels32(pixels);
            // Mipmaps are rebuilt while the texture stays readable.
            texture.Apply(updateMipmaps: true);
        }

        /// <summary>One ornament must not erase its intersection with another less-bright path.</summary>
        private static Color CompositeRimPixel(Color background, Color foreground)
        {
            // Source-over blend of non-premultiplied colors: a 0.5 background under a 0.5
            // foreground gives 0.25 + 0.5 = 0.75 alpha, with the foreground weighted 2:1. A zero
            // total returns clear, avoiding a division by zero.
            float backgroundAlpha = background.a * (1f - foreground.a);
            float alpha = backgroundAlpha + foreground.a;
            if (alpha <= 0f) return Color.clear;
            Color blended = (background * backgroundAlpha + foreground * foreground.a) / alpha;
            blended.a = alpha;
            return blended;
        }

        /// <summary>
        /// Draws the crest art, the role glyph overhanging 25 px above it when a role is given, the
        /// heading in key color, and a 0.9 px rule at 66% accent alpha.
        /// </summary>
        private void DrawCrestGuideHeader(float x, float y, float width, Role? role, GlassTheme theme, string heading)
        {
            Color accent = GlassAccent(theme);
            accent.a = 0.66f;
            DrawGlass(new Rect(x + 24f, y + 5f, 96f, 48f), GlassArt.HealerCrest, theme: theme);
            if (role.HasValue)
            {
                Role drawnRole = role.Value;
                DrawHudGlyph(new Rect(x + 37f, y - 25f, 70f, 70f), HudRoleGlyph(drawnRole), theme == GlassTheme.Support);
            }
            GlassLabel(new Rect(x + 130f, y + 2f, width - 150f, 36f), heading, GlassKeyColor(theme), 24, TextAnchor.MiddleLeft);
            FillRounded(new Rect(x + 29f, y + RoleGuideHeaderRuleY, width - 52, 0.9f), accent);
        }

        private void DrawCrestGuideKey(Rect rect, string key, float size, GlassTheme theme)
        {
            DrawGlass(rect, GlassArt.HealerKey, theme: theme);
            // A 22.5 px keycap scales its text inset down to five sixths.
            float scale = rect.height == 22.5f ? 0.8333333f : 1f;
            Rect text = new Rect(rect.x + 4f * scale, rect.y + 1f * scale, rect.width - 8f * scale, rect.height - 2f * scale);
            Matrix4x4 matrix = GUI.matrix;
            // Scaling by 0.5 around the text rect's top-left lets the label be laid out at double
            // width, height and font size and then shown at normal size; the saved matrix is
            // restored so later GUI calls are not scaled.
            GUIUtility.ScaleAroundPivot(new Vector2(0.5f, 0.5f), text.position);
            GlassLabel(new Rect(text.x, text.y, text.width * 2f, text.height * 2f), key, GlassKeyColor(theme), Mathf.RoundToInt(size * 2f), TextAnchor.MiddleCenter);
            GUI.matrix = matrix;
        }

        /// <summary>
        /// Builds the ordered guide rows as (key text, title, body, icon). Items 2–6 of copy supply
        /// the passive and ultimate titles and bodies and the cost text; Item1 is not read here.
        /// Healer, Tank and Melee add an extra row first, Caster adds a combined-key row third, and
        /// costs is always last.
        /// </summary>
        private (string key, string title, string guide, int icon)[] RoleGuideSections(Role role, bool dark, (string, string, string, string, string, string) copy)
        {
            // The healer's passive key text gets an extra suffix appended to the skill key.
            var passive = (role == Role.Healer ? skillKey.Value + " 길게" : skillKey.Value.ToString(), copy.Item2, copy.Item3, SkillHudIcon(role, false, dark));
            var ultimate = (ultimateKey.Value.ToString(), copy.Item4, copy.Item5, SkillHudIcon(role, true, dark));
            // The cost row has an empty key and icon -1.
            var costs = ("", "패널티와 비용", copy.Item6, -1);
            return role switch
            {
                Role.Caster => new[] { passive, ultimate,
                    (skillKey.Value + " / " + ultimateKey.Value, CasterSpellName(8, dark), CasterMeteorGuide(dark), CasterIcon(8, dark)), costs },
                Role.Healer => new[] { ("좌+우", SingleHealTitle, SingleHealGuide, HealerSingleIcon),
                    passive, ultimate, costs },
                Role.Tank => new[] { (trackingKey.Value.ToString(), "추적", TankTrackingGuide, TankTrackingIcon), passive, ultimate, costs },
                Role.Melee => new[] { (meleeDashKey.Value.ToString(), "돌진", MeleeDashGuide, MeleeDashIcon),
                    passive, ultimate, costs },
                _ => new[] { passive, ultimate, costs },
            };
        }

        private float RoleGuideSectionHeight(string body, float width)
        {
            // An empty body adds no height; otherwise a row is 50 units plus its body measured at
            // width - 122.
            return body.Length == 0 ? 0f : 50f + MeasureGuideText(body, width - 122f);
        }

        private float RoleGuideContentHeight(string intro, (string key, string title, string guide, int icon)[] sections, float width)
        {
            // The intro is measured 54 units narrower than the panel, with 35 fixed units added;
            // each section adds its own height and 4 units close the panel.
            float height = MeasureGuideText(intro, width - 54f) + 25f + 8f + 2f;
            foreach (var section in sections) height += RoleGuideSectionHeight(section.guide, width);
            return height + 4f;
        }

        private static float RoleGuideScreenBottom(float hudScale)
        {
            // Lowest y the guide may reach, keeping AbilityGuideClearance scaled by the HUD scale
            // above the screen bottom.
            return Screen.height - AbilityGuideClearance * hudScale;
        }

        /// <summary>Scale the guide to a 1080p screen height, narrowed so it fits the screen width.</summary>
        private float RoleGuideScreenScale(float hudScale,
            Role? measuredRole = null, bool? measuredDark = null)
        {
            // Styles must exist before any guide text is measured.
            EnsureGuideStyles();
            Role role = measuredRole ?? LocalRole ?? Role.Tank;
            measuredDark ??= role == Role.Caster && CurrentCasterVisualDark();
            // Takes the smaller of the height ratio to 1080 and the width ratio with 80 units of
            // margin: 1920×1080 with the 580.65 Caster guide gives min(1, 1920 / 660.65 ≈ 2.91) =
            // 1.
            return Mathf.Min(Screen.height / 1080f, Screen.width / (GuideWidthFor(role) + 80f));
        }

    }
}
