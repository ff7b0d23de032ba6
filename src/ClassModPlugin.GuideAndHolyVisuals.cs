/*
 * Draws the on-screen role guide panel, the ability hint card and the role reveal banner, and
 * builds the world-space gold healer effects. DrawRoleGuideCard measures the guide text and picks
 * a GUI scale. It draws the panel, with a scroll view when the content is too tall, then the hint
 * card below it, and finally restores the GUI matrix and color before any reveal banner. On the 3D
 * side, NewHolyAura assembles disks, upright planes and particle emitters under a root.
 * UpdateHolyAura then repositions, tints and feeds particles to those objects each frame, drawing
 * its randomness from holyRandom. Roots created without a parent are tracked in healerGlyphs, so
 * that ClearHealerGlyphs and ReleaseHealerGlyphs can destroy them together.
 */
using System.Collections.Generic;
using System.Runtime;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// Works in two coordinate spaces: pixel values such as top and bottomInset are divided by
        /// scale (or hintScale) to get GUI units, and multiplied back to compare against screen
        /// limits. Either the guide panel or the hint card can be turned off independently.
        /// </summary>
        private void DrawRoleGuideCard(Role role, bool guide, bool hint)
        {
            // The dark caster variant changes the guide text, the section list, the glass theme
            // and the skill icons, so it is resolved once and passed to each of them.
            bool caster = role == Role.Caster, casterDark = caster && CurrentCasterVisualDark();
            GlassTheme tone = RoleGlassTheme(role, casterDark);
            var text = GuideFor(role, casterDark);
            var sections = RoleGuideSections(role, casterDark, text);
            // Each tuple is (key label, title, body, icon), the order DrawRoleGuideSection takes.
            // Only the single heal uses a fixed key label; the others show the configured key
            // bindings.
            var single = ("좌+우", SingleHealTitle, SingleHealGuide, HealerSingleIcon);
            var tracking = (trackingKey.Value.ToString(), "추적", TankTrackingGuide, TankTrackingIcon);
            var melee = (meleeDashKey.Value.ToString(), "돌진", MeleeDashGuide, MeleeDashIcon);
            var skill = (skillKey.Value.ToString(), text.Item2, text.Item3,
                SkillHudIcon(role, false, casterDark));
            var ultimate = (ultimateKey.Value.ToString(), text.Item4, text.Item5,
                SkillHudIcon(role, true, casterDark));
            float width = GuideWidthFor(role);
            // The 122 units left over hold the icon column and the side margins of each section.
            float bodyWidth = width - 122f;
            float uiScale = GlassHudScale();
            float top = Screen.height * RoleGuideTopFraction;
            float bottomInset = RoleGuideScreenBottom(uiScale);
            float scale = RoleGuideScreenScale(uiScale, role, casterDark);
            float mainHeight = MeasureGuideText(text.Item1, width - 54f);
            float contentHeight = RoleGuideContentHeight(text.Item1, sections, width);
            int separatorCount = 0;
            foreach (var part in sections)
                if (part.Item3.Length > 0) separatorCount++;
            // Shrinks the layout by 2% of its estimated total height, shared between the main text
            // and each divided section. For example, if RoleGuideIntroTop plus contentHeight is
            // 448 with 3 sections, the result is (448+50+2+12)×0.02/4 = 2.56 per block, and
            // contentHeight drops by 10.24.
            float reducedCharacters = (RoleGuideIntroTop + contentHeight + 50f + 2f + separatorCount * 4f)
                * 0.02f / (separatorCount + 1);
            contentHeight -= reducedCharacters * (separatorCount + 1);
            // Caps the panel so it ends at bottomInset; the difference is in pixels, so it is
            // divided by scale. When the guide is hidden the height is 0.
            float guideHeight = guide
                ? Mathf.Min(RoleGuideIntroTop + contentHeight + 50f, (bottomInset - top) / scale)
                : 0f;
            // The panel is right-aligned, with its right edge 40 units in from the screen edge in
            // scaled space.
            float left = Screen.width / scale - 40f;
            float guideLeft = left - width;
            float hintTop = top / scale;
            Color oldColor = GUI.color;
            Matrix4x4 oldMatrix = GUI.matrix;
            // From here on every rect is in unscaled units; the previous matrix and color are
            // restored after the hint card.
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            GUI.color = Color.white;
            if (guide)
            {
                // Scroll position is reset whenever the role or dark variant changes, so a new
                // guide opens at its top.
                if (scrolledGuideRole != role || scrolledGuideDark != casterDark)
                {
                    roleGuideScroll = Vector2.zero;
                    scrolledGuideRole = role;
                    scrolledGuideDark = casterDark;
                }
                DrawGlass(new Rect(guideLeft, hintTop, width, guideHeight), GlassArt.HealerPanel, 1f, tone);
                DrawCrestGuideHeader(guideLeft, hintTop, width, role, tone, $"직업 배정  /  {RoleName(role)}");
                var viewport = new Rect(guideLeft, hintTop + RoleGuideIntroTop,
                    width, guideHeight - RoleGuideIntroTop - 50f);
                // The 0.5 tolerance keeps a scroll bar from appearing over rounding differences.
                bool scroll = contentHeight > viewport.height + 0.5f;
                if (scroll)
                {
                    // Inside the scroll view, rects are relative to the viewport origin, which is
                    // why contentLeft and contentTop become 0 below.
                    roleGuideScroll = GUI.BeginScrollView(viewport, roleGuideScroll,
                        new Rect(0f, 0f, width - 20f, contentHeight), false, false);
                }
                else roleGuideScroll = Vector2.zero;
                float contentLeft = scroll ? 0f : viewport.x;
                float contentTop = scroll ? 0f : viewport.y;
                DrawGuideText(new Rect(contentLeft + 27f, contentTop, width - 54f,
                    mainHeight + 25f), text.Item1, TextAnchor.MiddleCenter);
                // The first section starts 8 units below the main text and receives the same
                // per-block shrink as each later section.
                float y = mainHeight + 25f + 8f - reducedCharacters;
                foreach (var part in sections)
                    if (part.Item3.Length > 0)
                    {
                        // Places the divider 12 units above the section's top edge, in the gap
                        // left by the previous block.
                        DrawGlass(new Rect(contentLeft + 24f, contentTop + y - 8f - 6f + 2f,
                            width - 49f, RoleGuideDividerHeight),
                            GlassArt.HealerDivider, 1f, tone);
                        // DrawRoleGuideSection returns the block height, body plus 50; the shrink
                        // is subtracted to match the reduced contentHeight.
                        y += DrawRoleGuideSection(contentLeft, contentLeft + RoleGuideSectionInset,
                            contentTop + y + 1f, bodyWidth, part.Item1, part.Item2, part.Item3,
                            part.Item4, tone) - reducedCharacters;
                    }
                // EndScrollView is called only when BeginScrollView was opened above; unpaired
                // calls would unbalance the GUI layout.
                if (scroll) GUI.EndScrollView();
                // The footer sits outside the scroll view, pinned 45 units above the panel's
                // bottom, so it stays put while the content scrolls.
                float footerTop = hintTop + guideHeight - 45f;
                Color guideKeyColor = tone == GlassTheme.Healer ? HealerFooterGold : GlassKeyColor(tone);
                Color footerFill = tone == GlassTheme.Healer
                    ? new Color(0.12f, 0.105f, 0.073f)
                    : Color.Lerp(HudInk, GlassAccent(tone), 0.045f);
                footerFill.a = 0.7f;
                FillRounded(new Rect(guideLeft + 30, footerTop, width - 56f, 31f), footerFill, 5f);
                var keyArea = new Rect(guideLeft + 52, footerTop + 6f,
                    32f, 20f);
                DrawCrestGuideKey(keyArea, guideKey.Value.ToString(), 15f, tone);
                GlassLabel(new Rect(guideLeft + 93f, footerTop + 3f, 150f, 24f), "안내 열기 / 닫기",
                    guideKeyColor, 17, TextAnchor.MiddleLeft, false, false, 0f, 0.15f);
                FillRounded(new Rect(guideLeft + 251f, footerTop + 9f, 1f, 13f), GlassAccent(tone), 0f);
                GlassLabel(new Rect(guideLeft + 269f, footerTop + 3f, width - 298f, 24f), "발동·재사용 시간은 스킬 칸에 표시", guideKeyColor, 17, TextAnchor.MiddleLeft, false, false, 0f, 0.15f);
                // Converts the panel height plus a 21-unit gap back to pixels, so the hint card
                // starts below the panel.
                top += (guideHeight + 21f) * scale;
            }
            if (hint)
            {
                // With no current hint, or one not listed, the card shows the regular skill.
                var active = currentHint.HasValue
                    ? (currentHint.Value switch { AbilityHint.SingleHeal => single,
                        AbilityHint.Ultimate => ultimate, AbilityHint.Tracking => tracking,
                        AbilityHint.MeleeDash => melee, _ => skill })
                    : skill;
                GlassTheme activeTone = tone;
                if (caster)
                {
                    // For casters the hint is rebuilt from CasterGuideHint: Meteor maps to level
                    // 8, FireBurst to 4 and anything else to 2. The empty key label means no key
                    // badge is drawn, and the theme follows the last local spell's dark state
                    // rather than the current one.
                    int level = currentHint.GetValueOrDefault() == AbilityHint.Meteor ? 8
                        : (currentHint.GetValueOrDefault() == AbilityHint.FireBurst ? 4 : 2);
                    var detail = CasterGuideHint(level, lastLocalSpellDark);
                    active = ("", detail.Item1, detail.Item2, detail.Item3);
                    activeTone = RoleGlassTheme(role, lastLocalSpellDark);
                }
                float hintScale = uiScale * RoleGuideHintHudRatio;
                float hintHeight = 58f + MeasureGuideText(active.Item3, 399f);
                // left×scale is the panel's right edge in pixels; dividing by hintScale
                // re-expresses it in hint units, so the card lines up with the same right edge.
                float hintX = left * scale / hintScale - RoleGuideHintWidth;
                float hintY = top / hintScale;
                // If the card would run past bottomInset, it moves to the left side and is
                // bottom-aligned instead. While a caster is casting or a healer's revive cast is
                // running, it stops 12 units above the casting HUD.
                if ((hintY + hintHeight) * hintScale > bottomInset)
                {
                    hintX = 28.57143f;
                    float limit = bottomInset;
                    if ((caster && localCastStarted >= 0d)
                        || (role == Role.Healer && Now < localReviveCastUntil))
                        limit = Mathf.Min(limit, (CastingHudTop(Screen.height / uiScale)
                            - 12f) * uiScale);
                    hintY = limit / hintScale - hintHeight;
                }
                GUI.matrix = Matrix4x4.Scale(new Vector3(hintScale, hintScale, 1f));
                DrawGlass(new Rect(hintX, hintY, RoleGuideHintWidth, hintHeight),
                    GlassArt.HealerHint, 1f, activeTone);
                // x equals panelLeft here, so the icon column spans the full 73 units before the
                // key badge.
                DrawRoleGuideSection(hintX, hintX, hintY + 13f, 399f, active.Item1, active.Item2,
                    active.Item3, active.Item4, activeTone);
            }
            GUI.matrix = oldMatrix;
            GUI.color = oldColor;
            // The reveal is drawn after the restore because it sets its own matrix. The panel's
            // left edge is passed in pixels so the banner can stay clear of it.
            if (RevealingRole)
                DrawRoleReveal(role, tone, guide ? guideLeft * scale : (float?)null);
        }

        /// <summary>
        /// Lays out one guide block: an icon column, an optional key badge, then the title and
        /// wrapped body text. It returns the vertical space used, body height plus 50, which covers
        /// the 34-unit body offset and the spacing after it.
        /// </summary>
        private float DrawRoleGuideSection(float panelLeft, float x, float y, float bodyWidth,
            string key, string title, string body, int icon, GlassTheme theme)
        {
            const float iconWidth = 72f + 6f;
            float bodyLeft = x + iconWidth, bodyEdge = bodyLeft - 5f;
            DrawGuideAlignedIcon(new Rect(panelLeft, y, bodyEdge - panelLeft,
                62f), icon, theme);
            var heading = new Rect(bodyLeft, y + 2.416667f, bodyWidth, 24.166668f);
            var titleAlign = TextAnchor.MiddleLeft;
            if (key.Length > 0)
            {
                // The badge width grows with the key label. For example, "Q" gives
                // clamp(40,40,145)=40, then ×25/30 ≈ 33.3; a five-letter key gives 80×25/30 ≈ 66.7
                // and also drops to the 12.5 font size.
                float keyWidth = Mathf.Clamp(30f + key.Length * 10f, 40f, 145f)
                    * 25f / 30f;
                DrawCrestGuideKey(new Rect(bodyEdge, y + 3.25f, keyWidth, 22.5f), key,
                    key.Length > 4 ? 12.5f : 15f, theme);
                // Shifts the title to the right of the badge with a small gap, so longer key
                // labels push the title further over.
                heading.xMin += keyWidth * 1.15f + 5.833333f;
            }
            // A negative icon marks a warning block: the title uses the penalty color and the two
            // style flags swap.
            GlassLabel(heading, title, icon < 0 ? GlassPenalty : GlassKeyColor(theme), 20,
                titleAlign, icon >= 0, icon < 0, 0f, 0.15f);
            float bodyHeight = MeasureGuideText(body, bodyWidth);
            DrawGuideText(new Rect(bodyLeft, y + 34f, bodyWidth, bodyHeight), body, TextAnchor.UpperLeft);
            return bodyHeight + 50f;
        }

        /// <summary>
        /// Fits an icon so its visible part is 50 units wide and centered in area. Negative icons
        /// show a fixed warning glyph instead.
        /// </summary>
        private void DrawGuideAlignedIcon(Rect area, int icon, GlassTheme theme)
        {
            if (icon < 0)
            {
                DrawGlass(new Rect(area.center.x - 25f, area.center.y - 25f, 50f, 50f),
                    GlassArt.HealerWarning, 1f, GlassTheme.Support);
                return;
            }
            var supportGlass = theme == GlassTheme.Support && icon >= 0
                ? SupportGlassIcon(icon) : null;
            var texture = supportGlass ? supportGlass : HudIcon(icon);
            if (!texture) return;
            // Visible-pixel bounds are cached per texture; only readable textures can be measured.
            // Otherwise the whole texture, (0,0,1,1), is used.
            if (!abilityIconBounds.TryGetValue(texture, out Rect bounds))
            {
                if (texture.isReadable) CacheAbilityIconBounds(texture);
                if (!abilityIconBounds.TryGetValue(texture, out bounds))
                    bounds = new Rect(0f, 0f, 1f, 1f);
            }
            // For example, a 256-pixel texture whose bounds are half its width gives 50/128 ≈
            // 0.39. A square texture is then drawn at 100×100, offset so the bounds' center lands
            // on the area's center.
            float scale = 50f / Mathf.Max(1f, texture.width * bounds.width);
            var size = new Vector2(texture.width, texture.height) * scale;
            GUI.DrawTexture(new Rect(area.center - Vector2.Scale(size, bounds.center), size),
                texture, ScaleMode.StretchToFill, true);
        }

        private void DrawRoleReveal(Role role, GlassTheme theme, float? guideLeft)
        {
            float age = Time.unscaledTime - revealStarted;
            // Eases from 0 to 1 over the first 0.24 s. The banner grows from 0.95 to
            // full size as it does.
            float release = Mathf.SmoothStep(0f, 1f, age / 0.24f);
            float scale = GlassHudScale() * Mathf.Lerp(.95f, 1f, release);
            float centerX = Screen.width * 0.5f;
            if (guideLeft.HasValue)
                centerX = Mathf.Max(212f * scale, Mathf.Min(centerX, guideLeft.Value - 212f * scale));
            var oldMatrix = GUI.matrix;
            var oldColor = GUI.color;
            // The origin moves to the banner center at 48% of screen height, so the rects below
            // use negative coordinates around it.
            GUI.matrix = Matrix4x4.TRS(new Vector3(centerX, Screen.height * 0.48f, 0f),
                Quaternion.identity, new Vector3(scale, scale, 1f));
            // Alpha rises with the entry ease and fades over the last 0.34 s before
            // RevealDuration. For example, 0.17 s before the end it is 0.5.
            GUI.color = new Color(1f, 1f, 1f, release * Mathf.Clamp01((RevealDuration - age) / 0.34f));
            bool healer = role == Role.Healer;
            DrawGlass(new Rect(-195f, -73f, 390f, 124),
                healer ? GlassArt.HealerAssignment : GlassArt.RoleAssignment, 1f, theme);
            var roleColor = healer ? new Color(1f, 0.979f, 0.911f) : GlassKeyColor(theme);
            DrawHudGlyph(new Rect(-107f, -33f, 70f, 70f), HudRoleGlyph(role),
                theme == GlassTheme.Support);
            // The healer banner art has no role-name label.
            if (!healer)
                GlassLabel(new Rect(0f, -39f, 155f, 53f), RoleName(role), roleColor, 38,
                    TextAnchor.MiddleLeft, true, false, 0f, RoleNameSlant);
            GlassLabel(new Rect(-25f, 17, 31f, 18), guideKey.Value.ToString(),
                roleColor, 14, TextAnchor.MiddleCenter, true, false, 0f, 0.15f);
            GlassLabel(new Rect(13f, 15f, 97f, 22), "직업 안내", roleColor, 16, TextAnchor.MiddleLeft, false, false, 0f, 0.15f);
            GUI.matrix = oldMatrix;
            GUI.color = oldColor;
        }

        /// <summary>
        /// A parented root is destroyed along with its parent. Unparented roots go into
        /// healerGlyphs so the clear methods can find them. The position is set after SetParent and
        /// is a world position.
        /// </summary>
        private GameObject NewHolyRoot(string name, Vector3 position, Transform parent = null)
        {
            var root = new GameObject(name);
            if (parent) root.transform.SetParent(parent, false); else healerGlyphs.Add(root);
            root.transform.position = position;
            return root;
        }

        /// <summary>
        /// The root is deactivated first because Destroy is deferred to the end of the frame; this
        /// hides it at once.
        /// </summary>
        private void DropHolyRoot(GameObject root)
        {
            healerGlyphs.Remove(root);
            if (root) { root.SetActive(false); Destroy(root); }
        }

        /// <summary>
        /// Creates a flat rune plane lifted slightly above its parent and sized to the given
        /// radius. It starts fully transparent, so the caller fades it in. If NewRunePlane yields
        /// nothing, that missing renderer is returned unchanged.
        /// </summary>
        private MeshRenderer HolyDisk(Transform parent, string asset, float radius,
            float lift, bool alphaBlend = false)
        {
            var disk = NewRunePlane(parent, asset, alphaBlend);
            if (!disk) return disk;
            disk.transform.localPosition = Vector3.up * lift;
            SizeHolyDisk(disk, radius);
            TintRune(disk, Color.white, 0f);
            return disk;
        }

        /// <summary>
        /// Maps the ring drawn in the texture to the world radius. For example, radius 0.84 over a
        /// texture ring radius of 0.42 gives scale 2.
        /// </summary>
        private static void SizeHolyDisk(MeshRenderer disk, float radius)
        {
            if (disk)
                disk.transform.localScale = Vector3.one * (radius / HolyRingRadiusInTexture);
        }

        /// <summary>
        /// Creates a plane stood upright by a -90° X tilt, with width and height set on the plane's
        /// local X and Z axes. It starts transparent.
        /// </summary>
        private MeshRenderer HolyUpright(Transform parent, string asset, float width,
            float height, bool alphaBlend = false)
        {
            var plane = NewRunePlane(parent, asset, alphaBlend);
            if (!plane) return plane;
            plane.transform.localScale = new Vector3(width, 1f, height);
            plane.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            TintRune(plane, Color.white, 0f);
            return plane;
        }

        /// <summary>
        /// Sets the world pose, replacing HolyUpright's local rotation. The same -90° tilt is
        /// reapplied on top of the facing so the plane stays upright.
        /// </summary>
        private static void AimHolyUpright(MeshRenderer plane, Vector3 point, Quaternion facing)
        {
            if (plane)
                plane.transform.SetPositionAndRotation(point, facing * Quaternion.Euler(-90f, 0f, 0f));
        }

        /// <summary>
        /// Returns a yaw-only rotation toward the camera. When the camera is straight above the
        /// point, the horizontal offset vanishes, so the reversed camera forward flattened onto the
        /// ground is used. Identity is the last resort when even that is degenerate.
        /// </summary>
        private static Quaternion HolyFacing(Vector3 point, Camera camera)
        {
            Vector3 toward = camera ? camera.transform.position - point : Vector3.forward;
            toward.y = 0f;
            if (toward.sqrMagnitude < 0.001f)
                toward = camera
                    ? Vector3.ProjectOnPlane(-camera.transform.forward, Vector3.up)
                    : Vector3.forward;
            return toward.sqrMagnitude > 0.001f
                ? Quaternion.LookRotation(toward) : Quaternion.identity;
        }

        /// <summary>
        /// Prefers the neck grab collider, then the grab's follow transform. Without either, it
        /// uses a point 1.05 above the avatar root.
        /// </summary>
        private static Vector3 HolyNeck(PlayerAvatar target)
        {
            if (target.healthGrab)
            {
                var grab = NeckGrab(target.healthGrab);
                if (grab && grab.colliderTransform) return grab.colliderTransform.position;
                if (target.healthGrab.followTransform) return target.healthGrab.followTransform.position;
            }
            return target.transform.position + Vector3.up * 1.05f;
        }

        /// <summary>
        /// Creates a shadowless warm point light at zero intensity; the caller raises it.
        /// </summary>
        private static Light NewHolyLight(Transform parent, float range)
        {
            var light = new GameObject("Gold light on the environment").AddComponent<Light>();
            light.transform.SetParent(parent, false);
            light.type = LightType.Point;
            light.color = new Color(1f, 0.75f, 0.38f);
            light.shadows = LightShadows.None;
            light.range = range;
            light.intensity = 0f;
            return light;
        }

        /// <summary>
        /// Stars and dust share one glint material and are only created when it loads. Crosses are
        /// optional and capped at 48 particles.
        /// </summary>
        private HolyParticles NewHolyParticles(Transform parent, bool crosses,
            float sparkleOpacity = 1f)
        {
            var particles = new HolyParticles(sparkleOpacity);
            var material = AuthoredVfxMaterial("healer-glint-ramp", false);
            if (material)
            {
                particles.Stars = NewLuminousMotes(parent, true, material);
                particles.Dust = NewLuminousMotes(parent, false, material);
            }
            var crossMaterial = crosses ? AuthoredVfxMaterial("healer-cross", false) : null;
            if (crossMaterial)
            {
                particles.Crosses = NewFireEmitter("Rising healing crosses", parent.position, crossMaterial);
                // The emitter is created at the parent's position, so keeping the world position
                // while parenting leaves it on the parent.
                particles.Crosses.transform.SetParent(parent, true);
                var crossMain = particles.Crosses.main;
                crossMain.maxParticles = 48;
            }
            return particles;
        }

        private float HolyRange(float minimum, float maximum)
        {
            // NextDouble lies in [0,1), so the result ranges from minimum up to, but not
            // including, maximum.
            return Mathf.Lerp(minimum, maximum, (float)holyRandom.NextDouble());
        }

        private void EmitHolyMotes(HolyParticles particles, Vector3 origin,
            float radius, float height, float lift, bool bright)
        {
            float angle = HolyRange(0f, Mathf.PI * 2f);
            var flat = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            // Taking the square root of a uniform value spreads points evenly over the disk's
            // area. The 0.02 floor keeps them at least about 0.14×radius from the center.
            var point = origin + flat * (radius * Mathf.Sqrt(HolyRange(0.02f, 1f))) + Vector3.up * height;
            // Stars are only emitted on bright calls. Dust starts 0.14 inward, drifts toward the
            // center and rises at 76% of the star lift.
            if (particles.Stars && bright)
                Emit(particles.Stars, point, Vector3.up * lift + flat * HolyRange(0.02f, 0.11f),
                    new Color(1f, 1f, 0.98f, particles.SparkleOpacity * HolyRange(0.78f, 1f)),
                    HolyRange(0.038f, 0.079f), HolyRange(0.49f, 0.96f));
            if (particles.Dust)
                Emit(particles.Dust, point - flat * .14f, Vector3.up * (lift * 0.76f)
                    - flat * HolyRange(0.01f, 0.13f), new Color(
                    1f, 0.87f, 0.62f, particles.SparkleOpacity * HolyRange(0.59f, 0.96f)),
                    HolyRange(0.012f, 0.033f), HolyRange(0.49f, 1.1f));
        }

        /// <summary>
        /// Crosses spawn on the circle at exactly radius, not inside it, and drift mostly upward.
        /// </summary>
        private void EmitHolyCross(HolyParticles particles, Vector3 origin,
            float radius, float height, float size)
        {
            if (!particles.Crosses) return;
            float angle = HolyRange(0f, Mathf.PI * 2f);
            var flat = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            Emit(particles.Crosses, origin + flat * radius + Vector3.up * height,
                    Vector3.up * HolyRange(0.48f, 0.9f) + flat * 0.07f,
                    new Color(1f, 1f, 1f, particles.SparkleOpacity * HolyRange(0.72f, 0.94f)),
                    size, HolyRange(0.75f, 1.15f));
        }

        /// <summary>
        /// Ground layers get separate lifts of 0.013 and 0.005 so the disks do not z-fight. Each
        /// extra shaft is wider and taller: shaft 0 is 0.35×1.65 and shaft 1 is 0.45×1.93. Every
        /// part starts transparent until the first update.
        /// </summary>
        private HolyAura NewHolyAura(Transform parent, Vector3 position, float radius,
            bool halo, int shafts = 2, bool ground = true,
            float crossSize = 0.62f, float goldGlow = 1f)
        {
            var aura = new HolyAura { Root = NewHolyRoot("Gold healing on an ally", position, parent),
                Began = Time.unscaledTime, GoldGlow = goldGlow };
            var t = aura.Root.transform;
            if (ground)
            {
                // 층간 간격을 넓혀 시야각 변화에도 링·십자·원형광의 교차를 방지함.
                aura.Seal = HolyDisk(t, "healer-aura", radius, 0.013f);
                aura.Bloom = HolyDisk(t, "healer-floor-light", radius * 1.1f, 0.005f);
            }
            aura.Cross = HolyUpright(t, "healer-cross", crossSize, crossSize);
            if (halo) aura.Halo = HolyDisk(t, "healer-halo", .42f, 0f);
            aura.Shafts = new MeshRenderer[shafts];
            for (int i = 0; i < shafts; i++)
                aura.Shafts[i] = HolyUpright(t, "healer-shaft", 0.35f + i * 0.1f, 1.65f + i * .28f);
            return aura;
        }

        private void UpdateHolyAura(HolyAura aura, PlayerAvatar target,
            HolyParticles particles, Camera camera, float now, float opacity,
            bool castFocus = false)
        {
            // Uses the avatar's neck height to decide how high the cross and halo sit.
            UpdateHolyAura(aura, target.transform.position, HolyNeck(target).y,
                particles, camera, now, opacity, castFocus);
        }

        private void UpdateHolyAura(HolyAura aura, Vector3 body, float neckY,
            HolyParticles particles, Camera camera, float now, float opacity,
            bool castFocus = false)
        {
            // The root is snapped to the floor under the body each frame, and all parts are placed
            // relative to that ground point.
            Vector3 ground = SupportFloor(body);
            aura.Root.transform.position = ground;
            float age = now - aura.Began;
            // Fades in over 0.22 s from Began, scaled by the caller's opacity.
            float enter = opacity
                * Mathf.SmoothStep(0f, 1f, age / .22f);
            // For example, a neck 1.3 above the ground gives 1.75. A neck at 1.5 would give 1.95,
            // which is clamped to 1.78, so the cross never rises too far.
            float top = Mathf.Clamp(neckY - ground.y + 0.45f, 0.80f, 1.78f);
            var facing = HolyFacing(ground, camera);
            AimHolyUpright(aura.Cross, ground
                    + Vector3.up * (top + 0.24f + 0.047f * Mathf.Sin(age * 3.2f)), facing);
            if (aura.Halo) aura.Halo.transform.localPosition = Vector3.up * (top - 0.06f);
            TintRune(aura.Seal, Color.white, enter * (0.81f + 0.12f * Mathf.Sin(age * 4.1f)));
            TintRune(aura.Bloom, Color.white,
                enter * aura.GoldGlow * 0.76f);
            TintRune(aura.Cross, Color.white, enter * 0.97f);
            TintRune(aura.Halo, Color.white, enter * 0.93f);
            for (int i = 0; i < aura.Shafts.Length; i++)
            {
                // Shafts circle the center at radius 0.31, each 2.39 radians out of phase, and
                // their brightness pulses independently.
                float swing = age * 0.58f + i * 2.39f;
                var rise = new Vector3(Mathf.Cos(swing) * 0.31f, 0.82f + i * 0.14f,
                    Mathf.Sin(swing) * 0.31f);
                AimHolyUpright(aura.Shafts[i], ground + rise, facing);
                TintRune(aura.Shafts[i], Color.white, enter * aura.GoldGlow
                    * (0.3f + 0.15f * Mathf.Sin(age * 3.4f + i * 2f)));
            }
            // A faint aura or a cast focus still updates its visuals but spawns no particles. The
            // non-short-circuit | evaluates both flags.
            if (opacity < 0.25f | castFocus) return;
            if (now >= aura.NextMote)
            {
                // Motes arrive every 0.038–0.088 s, and about 75% of them are bright enough to
                // include a star.
                aura.NextMote = now + HolyRange(0.038f, 0.088f);
                EmitHolyMotes(particles, ground, 0.68f, HolyRange(0.05f, 0.94f),
                    HolyRange(0.55f, 1.2f), HolyRange(0f, 1f) > 0.25f);
            }
            if (now >= aura.NextCross)
            {
                // Crosses are rarer, every 0.25–0.55 s, spawning on rings 0.27–0.56 out.
                aura.NextCross = now + HolyRange(0.25f, 0.55f);
                EmitHolyCross(particles, ground, HolyRange(0.27f, 0.56f), HolyRange(0.16f, 0.91f),
                    HolyRange(0.19f, 0.27f));
            }
        }

        /// <summary>
        /// Stops revive cues and healing fields before destroying the tracked roots. The
        /// bookkeeping lists are emptied too, so nothing keeps references to destroyed objects.
        /// Parented roots are not in healerGlyphs and go with their parents.
        /// </summary>
        private void ClearHealerGlyphs()
        {
            StopReviveCastCues();
            ClearHealingFields();
            foreach (var g in healerGlyphs)
                if (g) { g.SetActive(false); Destroy(g); }
            healerGlyphs.Clear();
            reviveChargeDisplays.Clear();
            remoteReviveCharges.Clear();
            singleHealing.Clear();
        }

        private void ReleaseHealerGlyphs()
        {
            ClearHealerGlyphs();
            // Also destroys the shared seal tint mesh, and nulls the field so a second call does
            // not destroy it again.
            if (healingSealTint != null) Destroy(healingSealTint.Mesh);
            healingSealTint = null;
        }
    }
}
