/*
 * Synthesizes and plays short skill sounds, and draws the local player's combat HUD with Unity's
 * immediate-mode GUI. DrawCombatHud scales GUI.matrix so layout works in virtual units, then draws
 * the role badge, per-role ability tiles, penalty rows, cast bars and a status line, and finally
 * restores the matrix and color it saved. Skill icons are sized from alpha bounds that
 * CacheAbilityIconBounds stores in abilityIconBounds and DrawFittedSkillIcon reads. Audio cues
 * come from sample-by-sample synthesis, play on throwaway AudioSource objects, and the cached
 * clips are destroyed together by ReleaseClassEffects.
 */
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// Builds a mono 24 kHz clip from code: impact gives a 0.27 s thud (6480 samples),
        /// otherwise a 0.5 s whoosh (12000 samples). Each variant uses a fixed seed, so the same
        /// variant produces the same noise on every call.
        /// </summary>
        private static AudioClip MakeMeleePullCue(bool impact)
        {
            float duration = impact ? .27f : .5f;
            float[] samples = new float[Mathf.RoundToInt(duration * 24000f)];
            Random noise = new Random(impact ? 441 : 518);
            // bright and low are one-pole low-pass filters over the same white noise; bright's
            // coefficient rises from .08 to .32 across the clip so it gets brighter, while low's
            // fixed .035 keeps only rumble.
            float bright = 0f, low = 0f, phase = 0f;
            for (int n = 0; n < samples.Length; n++)
            {
                float time = n / 24000f, progress = time / duration;
                float white = (float)noise.NextDouble() * 2f - 1f;
                bright = Mathf.Lerp(bright, white, Mathf.Lerp(.08f, .32f, progress));
                low = Mathf.Lerp(low, white, .035f);
                if (impact)
                {
                    // Phase is accumulated rather than computed as sin(2πft) so the pitch glide
                    // from 112 Hz down to 48 Hz stays continuous; the square root makes most of
                    // the drop happen early.
                    phase += 2f * Mathf.PI * Mathf.Lerp(112f, 48f, Mathf.Sqrt(progress)) / 24000f;
                    // attack ramps from 0 to 1 over the first 1/380 s (about 63 samples) to avoid
                    // a click; the tonal body decays at rate 19, grit twice as fast, and (1 -
                    // progress) forces silence at the last sample.
                    float attack = Mathf.Clamp01(time * 380f);
                    float body = .54f * Mathf.Sin(phase) * Mathf.Exp(-19f * time);
                    float grit = (.26f * low + .11f * white) * Mathf.Exp(-38f * time);
                    samples[n] = (body + grit) * attack * (1f - progress);
                }
                else
                {
                    // Fades in over the first 52% of the clip and out over the last 35%;
                    // SmoothStep clamps its input, so each factor is 1 outside its ramp. At
                    // progress .3 the fade-in is about .62 and the fade-out factor is 1.
                    float envelope = Mathf.SmoothStep(0f, 1f, progress / .52f)
                        * (1f - Mathf.SmoothStep(0f, 1f, (progress - .65f) / .35f));
                    // bright minus low removes the rumble, leaving a mid-to-high band of hiss; a
                    // little raw bright is added back.
                    samples[n] = (1.1f * (bright - low) + .18f * bright) * envelope;
                }
            }
            // The clip is not streamed, so SetData can fill every sample in one call.
            AudioClip clip = AudioClip.Create(impact ? "Melee knockdown thud" : "Inward dash wind",
                samples.Length, 1, 24000, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>
        /// Plays one cue on a new GameObject at origin and returns silently when ClassCue has no
        /// clip. Positional cues are fully 3D with linear rolloff from 3.5 to 24 units;
        /// non-positional ones play in 2D at a lower one-shot scale (.58 rather than .85).
        /// </summary>
        private void PlayClassCue(ClassEffect effect, Vector3 origin, bool positional = true, int ownerActor = 0)
        {
            AudioClip clip = ClassCue(effect);
            if (clip == null) return;
            GameObject holder = new GameObject("Class skill audio");
            holder.transform.position = origin;
            AudioSource source = holder.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = positional ? 1f : 0f;
            source.minDistance = 3.5f;
            source.maxDistance = 24f;
            source.rolloffMode = AudioRolloffMode.Linear;
            // PlayOneShot's volume scale is applied on top of the volume the source holds at that
            // point, so this call must come before playback.
            SetSkillAudioVolume(source, 1f, IsMeleeDashAudio(effect), ownerActor);
            source.PlayOneShot(clip, positional ? .85f : .58f);
            // The holder outlives the clip by 0.2 s so the one-shot is not cut off when the object
            // is removed.
            Destroy(holder, clip.length + .2f);
        }

        /// <summary>
        /// Returns one sample of a metallic hit at age seconds: three inharmonic partials decaying
        /// at rate 18, plus a scrape of grit noise and a high partial decaying at rate 94. At age
        /// .01 the ring keeps about 84% of its level and the scrape about 39%. A non-positive age
        /// returns 0, so callers can pass offsets for hits that have not started yet.
        /// </summary>
        private static float BladeClang(float age, float pitch, float grit)
        {
            if (age <= 0f) return 0f;
            float phase = 2f * Mathf.PI * age * pitch;
            float ring = (.42f * Mathf.Sin(phase * 1130f) + .24f * Mathf.Sin(phase * 1747f)
                + .14f * Mathf.Sin(phase * 2527f)) * Mathf.Exp(-age * 18f);
            float scrape = (.19f * grit + .18f * Mathf.Sin(phase * 3950f)) * Mathf.Exp(-age * 94f);
            // Ramps in over the first 1/1400 s to avoid a click at onset.
            return Mathf.Clamp01(age * 1400f) * (ring + scrape);
        }

        /// <summary>
        /// Destroys every cached clip that still exists, then empties the cache so no destroyed
        /// clip stays in it.
        /// </summary>
        private void ReleaseClassEffects()
        {
            foreach (AudioClip clip in classCues.Values)
                if (clip) Destroy(clip);
            classCues.Clear();
        }

        /// <summary>
        /// Clamps offsetY so the panel stays on screen and, in game, not above the top 20%. The Min
        /// keeps the lower bound from passing the upper bound when the panel is very tall. With a
        /// 1080-pixel screen and a 300-pixel panel, the range is 216 to 780, so an offset of 100
        /// becomes 216.
        /// </summary>
        private float HudPanelTop(float panelHeight)
        {
            float minTop = InGame ? Screen.height * .2f : 0f;
            float maxTop = Mathf.Max(0f, Screen.height - panelHeight);
            return Mathf.Clamp(offsetY.Value, Mathf.Min(minTop, maxTop), maxTop);
        }

        private void DrawCombatHud(Role role, bool showStatus)
        {
            // Only the Repaint pass draws; the layout and input passes of OnGUI return here, since
            // nothing below handles input.
            if (Event.current.type != EventType.Repaint) return;
            EnsureGuideStyles();

            bool toEgg = role == Role.RangedSupport, healer = role == Role.Healer, casterHud = role == Role.Caster;
            // w and h are the screen size in virtual units; everything below is laid out in those
            // units and GUI.matrix scales it by s. The incoming matrix and color are saved so they
            // can be restored at the end.
            float s = GlassHudScale(), w = Screen.width / s, h = Screen.height / s;
            Matrix4x4 initialMatrix = GUI.matrix;
            Color initialColor = GUI.color;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            GUI.color = Color.white;
            bool darkness = casterHud && CurrentCasterVisualDark();
            GlassTheme theme = RoleGlassTheme(role, darkness);
            CombatState st = GetState(LocalActor);
            double now = Now;

            // The default offsets act as markers: an X of 16 becomes 25 units and a Y of 205
            // becomes 20.5% of virtual height; any other value is read as screen pixels and
            // divided by s. X keeps a 228-unit-wide badge on screen, and Y stays between 19% of
            // height and 75 units above the bottom.
            float x = Mathf.Clamp(Mathf.Approximately(offsetX.Value, 16f) ? 25f : offsetX.Value / s,
                0f, w - 228f);
            float y = Mathf.Clamp(Mathf.Approximately(offsetY.Value, 205f)
                ? h * 0.205f : offsetY.Value / s, h * 0.19f, h - 70f - 5f);
            if (showRolePanel.Value) DrawRoleBadge(x, y, role, theme);

            // Ability tiles, the barrier tip, the revive bar and the cast bar need a living local
            // actor; penalty rows need only combat state, and the status line needs only
            // showStatus.
            bool showPlayerHud = Alive(FindActor(LocalActor));
            bool revivingHealer = showPlayerHud && healer && now < localReviveCastUntil;
            bool castingSpell = showPlayerHud && casterHud && localCastStarted >= 0d;
            if (showPlayerHud)
            {
                // && binds tighter than ||, so the skill counts as active while toggled on or
                // while its timed window lasts.
                bool skillActive = st != null && st.Toggle || st != null && now < st.SkillUntil;
                // The ranged support ultimate stops counting as active once stealth is broken,
                // even if its timer is still running.
                bool ultimateActive = st != null && now < st.UltimateUntil && (role != Role.RangedSupport || !localStealthBroken);
                // The sub-label is chosen in order: ranged support barrier HP, then the skill's
                // remaining duration for any role but healer, then the cooldown while the skill is
                // not active, else empty. Caster and healer tiles discard it below.
                string skillSubLabel = toEgg && st != null && st.HasBarrierHp ? Mathf.CeilToInt(st.BarrierHp) + " 체력"
                    : role != Role.Healer && st != null && now < st.SkillUntil ? HudTime(st.SkillUntil - now)
                    : !skillActive && st != null && now < st.SkillReady ? HudTime(st.SkillReady - now) : "";
                string ultimateSubLabel = ultimateActive ? HudTime(st.UltimateUntil - now)
                    : st != null && now < st.UltimateReady ? HudTime(st.UltimateReady - now) : "";
                // Tiles run right to left: ultimate at hudRight, skill one step left, and a
                // role-specific extra tile two steps left.
                float hudRight = w - AbilityTileRightInset - AbilityTileWidth;
                float abilityTop = h - AbilityTileTopInset;
                if (healer)
                    DrawAbilityTile(hudRight - 2f * AbilityTileStep, abilityTop,
                        HealerSingleIcon, "좌+우", "", localSingleHealUntil > now, theme);
                if (role == Role.Melee)
                    DrawAbilityTile(hudRight - 2f * AbilityTileStep, abilityTop, MeleeDashIcon, meleeDashKey.Value.ToString(),
                        "", Time.time < localMeleeDashUntil, theme);
                if (role == Role.Tank)
                {
                    // Tracking timers are kept in unscaled time, so they are compared against
                    // Time.unscaledTime rather than now.
                    float unscaled = Time.unscaledTime;
                    bool tracking = unscaled < trackingUntil;
                    string trackingSub = tracking ? HudTime(trackingUntil - unscaled)
                        : unscaled < trackingReady ? HudTime(trackingReady - unscaled) : "";
                    float left = hudRight - 2f * AbilityTileStep;
                    DrawAbilityTile(left, abilityTop, TankTrackingIcon, trackingKey.Value.ToString(), trackingSub, tracking, theme);
                    // The name banner appears only inside its own shorter window and only while
                    // the target reference is still valid.
                    if (tracking && unscaled < trackingNameUntil && trackingTarget)
                    {
                        string whoHas = SemiFunc.PlayerGetName(trackingTarget);
                        Rect targetRect = new Rect(w * .25f, h * .61f - 15f, w * .5f, 30f);
                        GlassLabel(targetRect, "추적 중 · " + whoHas, GlassKeyColor(theme), 20,
                            TextAnchor.MiddleCenter, false, true, 0f, .15f);
                    }
                }

                // Caster tiles light up by spell stage, stage 2 for the skill and stage 4 for the
                // ultimate, and only while a cast is under way. The healer's ultimate tile never
                // lights up.
                DrawAbilityTile(hudRight - AbilityTileStep, abilityTop,
                    SkillHudIcon(role, false, darkness), skillKey.Value.ToString(),
                    casterHud || healer ? "" : skillSubLabel, casterHud ? castingSpell && localCastSpellStage == 2 : skillActive, theme);
                DrawAbilityTile(hudRight, abilityTop, SkillHudIcon(role, true, darkness),
                    ultimateKey.Value.ToString(), casterHud || healer ? "" : ultimateSubLabel,
                    casterHud ? castingSpell && localCastSpellStage == 4 : !healer && ultimateActive, theme);

                // Above the skill tile, the ranged support tip shows a barrier hit in preference
                // to monster contact; only a hit uses the active frame.
                bool reflecting = Time.unscaledTime < localBarrierHitUntil;
                if (toEgg && (reflecting || Time.unscaledTime < localBarrierContactUntil))
                {
                    Rect tip = new Rect(hudRight - AbilityTileStep - 12f, abilityTop - 36f,
                        114f, 28f);
                    DrawCombatFrame(tip, 5f, reflecting, theme, default);
                    GlassLabel(tip, reflecting ? "방어막 피격" : "몬스터 접촉",
                        GlassAccent(theme), 17, TextAnchor.MiddleCenter, true, false, 0f, .15f);
                }
            }
            // Remaining times are passed as differences from now; DrawPenaltyHud ignores values
            // that are not positive.
            if (st != null) DrawPenaltyHud(w, h, s, role, theme,
                st.PenaltyUntil - now, st.CurseUntil - now);
            if (revivingHealer)
                DrawReviveCastHud(w, h, localReviveCastUntil - now);
            if (castingSpell)
                DrawSpellCastHud(w, h, (float)(now - localCastStarted), darkness);

            if (showStatus)
            {
                Rect statusRect = new Rect(w * .15f, h * .70f - 17, w * .7f, 34f);
                GlassLabel(statusRect, status, GlassTextWhite, 23, TextAnchor.MiddleCenter, true, false, 0f, .15f);
            }
            // Restoring both values keeps later GUI code from inheriting this scale or tint.
            GUI.matrix = initialMatrix;
            GUI.color = initialColor;
        }

        /// <summary>
        /// Maps a role and slot to an icon index. Casters go through CasterIcon with the dark flag,
        /// and any role not named here, ranged support included, falls through to 17 or
        /// SupportStealthIcon.
        /// </summary>
        private static int SkillHudIcon(Role role, bool ultimate, bool dark = false) { return role == Role.Tank ? ultimate ? 8 : 7 : role == Role.Healer ? ultimate ? 21 : HealerAreaIcon : role == Role.Melee ? ultimate ? 10 : 9 : role == Role.Caster ? CasterIcon(ultimate ? 4 : 2, dark) : ultimate ? SupportStealthIcon : 17; }

        /// <summary>
        /// Places a 67-unit glyph so that the art point (.497, .483) lands on badge point (x +
        /// 40.5, y + 35); the fixed terms work out to a top-left corner at about (x + 7.2, y +
        /// 0.5).
        /// </summary>
        private void DrawBadgeGlyph(float x, float y, Role role)
        {
            Vector2 zero = new Vector2(.494f, .498f);
            Vector2 center = new Vector2(x + 40.5f, y + 35f) +
                (new Vector2(.497f, .483f) - Vector2.one * .5f) * 68f - zero * 67f;
            DrawHudGlyph(new Rect(center.x, center.y, 67f, 67f), HudRoleGlyph(role));
        }

        /// <summary>
        /// Draws the tile frame, the icon in the space above the key badge, a 50-unit key badge
        /// centered at the bottom, and a detail line under the tile only when detail is non-empty.
        /// The Melee theme passes a fixed 158/255 value for the key badge frame.
        /// </summary>
        private void DrawAbilityTile(float x, float y, int icon, string key,
                                     string detail, bool active, GlassTheme theme)
        {
            Rect body = new Rect(x, y, AbilityTileWidth, AbilityTileHeight);
            DrawCombatFrame(body, 15f, active, theme);
            float keyY = body.yMax - 3f - AbilityTileKeyHeight;
            DrawFittedSkillIcon(new Rect(x + 4f, y + 1f, 82, keyY - y - 2f),
                50f, icon, theme);
            Rect keyBadge = new Rect(body.center.x - 25f, keyY, 50f, AbilityTileKeyHeight);
            DrawCombatFrame(keyBadge, 6f, false, theme, theme == GlassTheme.Melee ? (float?)(158f / 255f) : null);
            GlassLabel(keyBadge, key, GlassKeyColor(theme), 14, TextAnchor.MiddleCenter, false, false, 0f, .15f);
            if (detail.Length > 0)
                GlassLabel(new Rect(body.x, body.yMax + 2f, body.width, AbilityTileKeyHeight), detail,
                    GlassKeyColor(theme), 14, TextAnchor.MiddleCenter, false, false, 0f, .15f);
        }

        /// <summary>
        /// Scales the whole texture so its opaque region, taken from cached bounds or the full rect
        /// if none are cached, is opticalSize tall (or wide with fitWidth), capped so that region
        /// fits the area width less 8. It then offsets the texture so the opaque center meets the
        /// area center. For a 512-pixel texture whose bounds span .5 by .6, the scale is
        /// min(50/307.2, 74/256), about .163.
        /// </summary>
        private void DrawFittedSkillIcon(Rect area, float opticalSize, int icon, GlassTheme theme,
                                         bool fitWidth = false, float topPadding = 0f)
        {
            Texture2D glyph = theme == GlassTheme.Support ? SupportGlassIcon(icon) : null;
            Texture2D texture = glyph ? glyph : HudIcon(icon);
            if (!abilityIconBounds.TryGetValue(texture, out Rect uv)) uv = new Rect(0f, 0f, 1f, 1f);
            Vector2 textureSize = new Vector2(texture.width, texture.height);
            Vector2 visibleSize = Vector2.Scale(textureSize, uv.size);
            float scale = Mathf.Min(opticalSize / (fitWidth ? visibleSize.x : visibleSize.y),
                (area.width - 8f) / visibleSize.x);
            Vector2 drawSize = textureSize * scale;
            Vector2 drawPoint = area.size * .5f - Vector2.Scale(drawSize, uv.center);
            // With fitWidth, the opaque top is pinned at topPadding instead of centered; this
            // works because cached bounds are stored top-down.
            if (fitWidth) drawPoint.y = topPadding - uv.yMin * drawSize.y;
            // Inside the group the coordinates are relative to area, and transparent margins that
            // overflow it are clipped.
            GUI.BeginGroup(area);
            GUI.DrawTexture(new Rect(drawPoint, drawSize), texture,
                ScaleMode.StretchToFill, true);
            GUI.EndGroup();
        }

        /// <summary>
        /// Scans the first mip level whose longest side is at most 256 (or the last mip) for pixels
        /// with alpha of at least 110. A 1024-pixel texture is scanned at level 2. GetPixels32
        /// needs a CPU-readable texture.
        /// </summary>
        private void CacheAbilityIconBounds(Texture2D texture)
        {
            int level = 0;
            while (level + 1 < texture.mipmapCount &&
                Mathf.Max(texture.width, texture.height) >> level > 256) level++;
            int width = Mathf.Max(1, texture.width >> level);
            int height = Mathf.Max(1, texture.height >> level);
            Color32[] pixels = texture.GetPixels32(level);
            int left = width, right = -1, bottom = height, top = -1;
            for (int yy = 0; yy < height; yy++) for (int xx = 0; xx < width; xx++)
                if (pixels[yy * width + xx].a >= 110)
                {
                    left = Mathf.Min(left, xx); right = Mathf.Max(right, xx);
                    bottom = Mathf.Min(bottom, yy); top = Mathf.Max(top, yy);
                }
            // A texture with no such pixel gets no entry. Adding 1 to right and top includes the
            // last opaque pixel, and y is flipped because pixel rows start at the bottom while GUI
            // y runs down.
            if (right >= left && top >= bottom)
                abilityIconBounds[texture] = Rect.MinMaxRect((float)left / width,
                    1f - (top + 1f) / height, (right + 1f) / width, 1f - (float)bottom / height);
        }

        /// <summary>
        /// Draws up to two rows near the top center, one for the slow and one for the curse. When
        /// the range preview is visible, the rows move down to at least 80 screen pixels and the
        /// right bound shrinks to clear the guide or hint panel. rowScale never exceeds 1 and
        /// shrinks the rows to fit the width limit and the remaining height; at 0 nothing is drawn.
        /// </summary>
        private void DrawPenaltyHud(float width, float height, float hudScale, Role role,
                                    GlassTheme theme, double penalty, double curse)
        {
            bool slowed = penalty > 0d, cursed = curse > 0d;
            if (!slowed && !cursed) return;
            float centerY = height * .035f, rowLimit = width * .37f;
            float rightBound = width - 8f;
            if (RangePreviewVisible)
            {
                centerY = Mathf.Max(centerY, 80f / hudScale);
                bool hintVisible = showAbilityHints.Value && currentHint.HasValue
                    && Time.unscaledTime < hintUntil;
                if (GuideVisible || hintVisible)
                {
                    float guideScale = RoleGuideScreenScale(hudScale) / hudScale;
                    float visibleScale = hintVisible ? RoleGuideHintHudRatio : guideScale;
                    float guideOccupied = (RoleGuideWidth + 24f) * visibleScale + 40f * guideScale;
                    rightBound = Mathf.Min(rightBound, width - guideOccupied - 8f);
                }
            }
            rowLimit = Mathf.Min(rowLimit, Mathf.Max(0f, rightBound - 8f));

            float bodyHeight = 34f + (slowed && cursed ? 40f : 0f);
            float rowScale = Mathf.Min(1f, rowLimit / PenaltyBodyWidth,
                Mathf.Max(0f, height - centerY - 8f) / bodyHeight);
            if (rowScale <= 0f) return;
            float halfWidth = PenaltyBodyWidth * rowScale * .5f;
            // The Max keeps the clamp range from inverting when rightBound is narrow, so the rows
            // then stay 8 units from the left edge.
            float centerX = Mathf.Clamp(width * .5f, 8f + halfWidth, Mathf.Max(8f + halfWidth, rightBound - halfWidth));
            Matrix4x4 hudMatrix = GUI.matrix;
            // Rows are drawn in local units around the origin, and this transform moves them to
            // (centerX, centerY) and applies rowScale.
            GUI.matrix = hudMatrix * Matrix4x4.TRS(new Vector3(centerX, centerY, 0f),
                Quaternion.identity, new Vector3(rowScale, rowScale, 1f));
            // The slow label depends on role; the curse row always uses the Dark theme and sits 40
            // units lower when both rows are shown.
            if (slowed) DrawPenalty(0f, role == Role.Melee ? MeleeCutRecoveryLabel
                : role == Role.RangedSupport ? "이동속도 0.8배" : "스테미나 회복 0.4배", penalty, theme);
            if (cursed) DrawPenalty(slowed ? 40f : 0f, "저주 · 받는 피해 1.5배",
                curse, GlassTheme.Dark);
            GUI.matrix = hudMatrix;
        }

        /// <summary>
        /// x values are relative to the row center: frame from -132, mark at -114, text from -98 to
        /// 66, and the right-aligned timer from 72 to 122.
        /// </summary>
        private void DrawPenalty(float y, string text, double seconds, GlassTheme theme)
        {
            GUI.DrawTexture(new Rect(-132f, y, PenaltyBodyWidth, 34f),
                CompactPenaltyFrame(theme), ScaleMode.StretchToFill, true);
            Color accent = CompactPenaltyAccent(theme);
            DrawCompactPenaltyMark(new Vector2(-114f, y + 17f), theme, accent);
            GlassLabel(new Rect(-98f, y, 164f, 34f), text,
                new Color32(222, 225, 226, 230), 16, TextAnchor.MiddleLeft, true, false, 0f, .1f);
            GlassLabel(new Rect(72f, y, 50f, 34f),
                HudTime(seconds), accent, 17, TextAnchor.MiddleRight, true, false, 0f, .1f);
        }

        /// <summary>
        /// Fire and Dark themes have fixed colors; other themes blend their accent 25% toward grey.
        /// Alpha is set to 210/255 in every case.
        /// </summary>
        private static Color CompactPenaltyAccent(GlassTheme theme)
        {
            Color accent = theme == GlassTheme.Fire
                ? (Color)new Color32(213, 173, 107, 210)
                : theme == GlassTheme.Dark
                    ? (Color)new Color32(177, 151, 212, 210)
                    : Color.Lerp(GlassAccent(theme), new Color(.50f, .52f, .55f), .25f);
            accent.a = 210f / 255f;
            return accent;
        }

        /// <summary>
        /// The border takes the same color choices at alpha 84/255 over a dark translucent fill
        /// with 7-unit corners.
        /// </summary>
        private Texture2D CompactPenaltyFrame(GlassTheme theme)
        {
            Color accent = theme == GlassTheme.Fire
                ? (Color)new Color32(189, 150, 94, 84)
                : theme == GlassTheme.Dark
                    ? (Color)new Color32(157, 132, 193, 84)
                    : CompactPenaltyAccent(theme) * .88f;
            accent.a = 84f / 255f;
            return HudFrameTexture(new Rect(0f, 0f, PenaltyBodyWidth, 34f), 1f, 7f,
                new Color32(14, 17, 21, 115), accent);
        }

        /// <summary>
        /// A transparent square with an accent border and nearly sharp corners, which
        /// DrawCompactPenaltyMark turns into a diamond.
        /// </summary>
        private Texture2D CompactPenaltyDiamond(GlassTheme theme)
        {
            return HudFrameTexture(new Rect(0f, 0f, PenaltyDiamondSide, PenaltyDiamondSide), 1.1f, .25f,
                Color.clear, CompactPenaltyAccent(theme));
        }

        private void DrawCompactPenaltyMark(Vector2 center, GlassTheme theme, Color accent)
        {
            Matrix4x4 matrix = GUI.matrix;
            // Rotating 45 degrees about the mark's center draws the square as a diamond; the
            // matrix is restored before the bar and dot so they stay upright.
            GUI.matrix = matrix * Matrix4x4.TRS(new Vector3(center.x, center.y, 0f),
                Quaternion.Euler(0f, 0f, 45f), Vector3.one);
            GUI.DrawTexture(new Rect(-PenaltyDiamondSide * .5f, -PenaltyDiamondSide * .5f, PenaltyDiamondSide, PenaltyDiamondSide),
                CompactPenaltyDiamond(theme), ScaleMode.StretchToFill, true);
            GUI.matrix = matrix;
            FillRounded(new Rect(center.x - .675f, center.y - 4f, 1.35f, 5f), accent, .6f);
            FillRounded(new Rect(center.x - .7f, center.y + 3f, 1.4f, 1.4f), accent, .7f);
        }

        /// <summary>
        /// Rounds up to whole seconds, clamps at zero and formats as mm:ss: 61.2 gives "01:02" and
        /// any negative value gives "00:00". Past 99 minutes the minutes field grows beyond two
        /// digits.
        /// </summary>
        private static string HudTime(double seconds)
        {
            int total = Mathf.Max(0, Mathf.CeilToInt((float)seconds));
            return (total / 60).ToString("00") + ":" + (total % 60).ToString("00");
        }

        private void HudText(Rect rect, string text, Color color, int size,
                             TextAnchor anchor, bool shadow = true)
        {
            // Sizes of 15 and up first try DrawHudDisplayText and stop if it reports success;
            // everything else uses the shared fallback style.
            if (size >= 15 && DrawHudDisplayText(rect, text, color, size, anchor, shadow)) return;
            // The fallback style is built lazily from guideTitle, so the guide styles must exist
            // first, as EnsureGuideStyles ensures in DrawCombatHud. Font size and alignment are
            // overwritten on each call.
            if (hudLabel == null)
                hudLabel = new GUIStyle(guideTitle)
                { wordWrap = false, richText = false };
            hudLabel.fontSize = size; hudLabel.alignment = anchor;
            // The shadow is drawn first, offset by (1, 2) in HudInk, so the main text lands on top
            // of it.
            if (shadow)
            {
                hudLabel.normal.textColor = HudInk;
                GUI.Label(new Rect(rect.x + 1f, rect.y + 2f, rect.width, rect.height), text, hudLabel);
            }
            hudLabel.normal.textColor = color;
            GUI.Label(rect, text, hudLabel);
        }

        private void DrawFramedHud(Rect rect, Color accent, float border = 2f, float radius = 10f)
        {
            if (Event.current.type != EventType.Repaint || rect.width <= 0f || rect.height <= 0f) return;
            // Opacity maps to a fill alpha of .5 + .43 × opacity, clamped to .5–.9; an opacity of
            // .5 gives .715.
            float fillAlpha = Mathf.Clamp(.5f + opacity.Value * .43f, .5f, .90f);
            // A drop shadow offset by (2, 4) at 70% of the fill alpha goes down before the frame.
            FillRounded(new Rect(rect.x + 2f, rect.y + 4f, rect.width, rect.height),
                new Color(.012f, .017f, .026f, fillAlpha * .7f), radius);
            Color glass = Color.Lerp(HudInk, accent, .075f);
            glass.a = fillAlpha;
            Color edge = new Color(accent.r, accent.g, accent.b, .86f);
            GUI.DrawTexture(rect, HudFrameTexture(rect, border, radius, glass, edge),
                ScaleMode.StretchToFill, true);
        }

        /// <summary>
        /// Tints the white texture with fill by using the DrawTexture overload that takes a color,
        /// a border width of 0 and a corner radius.
        /// </summary>
        private static void FillRounded(Rect rect, Color fill, float radius = 0f) { GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, fill, 0f, radius); }

        private static void DrawHudInset(Rect rect, Color accent, float radius) { FillRounded(rect, new Color(accent.r, accent.g, accent.b, .095f), radius); }

        private void DrawHudGlyph(Rect rect, int icon, bool supportPalette = false)
        {
            Texture2D palette = supportPalette ? SupportGlassIcon(icon) : null;
            Texture2D texture = palette ? palette : HudIcon(icon);
            // Role glyphs (index 22 and up, within RevealIconAssets) are refit so their opaque
            // bounds match those of the caster glyph, which gives all role icons the same visual
            // size; if either bounds entry is missing the rect is used as given.
            if (icon >= 22 && icon < 22 + RevealIconAssets.Length &&
                roleIconBounds.TryGetValue(texture, out Rect uv))
            {
                Texture2D reference = HudIcon(HudRoleGlyph(Role.Caster));
                if (roleIconBounds.TryGetValue(reference, out Rect referenceUv))
                    rect = RoleIconGeometry.Fit(rect, new Vector2(texture.width, texture.height), uv,
                        new Vector2(reference.width, reference.height), referenceUv);
            }
            GUI.DrawTexture(rect, texture, ScaleMode.ScaleToFit, true);
        }

        /// <summary>
        /// Role glyph indices are 22 plus the enum value, which is the range DrawHudGlyph checks.
        /// </summary>
        private static int HudRoleGlyph(Role role) { return 22 + (int)role; }

        private static Color HudRoleTint(Role role, bool dark = false)
        {
            // Only the caster tint has a dark variant; healer and any unlisted role use the
            // default warm yellow.
            switch (role)
            {
                case Role.Tank: return new Color(.42f, .81f, 1f);
                case Role.Melee: return MeleeHudAccent;
                case Role.Caster: return dark ? new Color(.80f, .53f, 1f) : new Color(1f, .63f, .34f);
                case Role.RangedSupport: return new Color(.70f, .96f, .40f);
                default: return new Color(1f, .83f, .44f);
            }
        }
    }
}
