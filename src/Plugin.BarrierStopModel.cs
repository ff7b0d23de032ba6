/*
 * Animates the support and tank class effects each frame and applies the stealth and aggro changes
 * they show. A barrier mesh rises and, once inactive, collapses from the height it had reached. A
 * personal stealth cloak is built on first need, fades out when the cloak ends, and swaps other
 * players' renderer materials for a silhouette. Tank guard arcs and a guard floor circle are
 * coloured from one shared angle-based wave. Materials are cached in fields and shared:
 * stealthLines for every stealth display, and tankGuardCircleMaterial with the shared
 * tankGuardCircleVertices/tankGuardCircleColors arrays for every guard circle.
 */
using System;
using BepInEx;
using Photon.Realtime;
using UnityEngine;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// Returns whether the barrier should still be drawn: true while rising, standing or
        /// collapsing, false once the 0.3 s collapse has finished. When there is no Display or no
        /// mesh data, it passes the caller's active flag straight back.
        /// </summary>
        private bool UpdateBarrierDisplay(SupportBarrierVisual visual, bool active)
        {
            if (!visual.Display) return active;
            float now = Time.unscaledTime;
            // Runs on the first frame after deactivation only, because EndedAt stays at or above
            // zero from then on. It captures the current rise height so a barrier cut off mid-rise
            // collapses from where it was, not from full height.
            if (!active && visual.EndedAt < 0f)
            {
                visual.EndedAt = now;
                visual.ExitStartHeight = BarrierRiseHeight(Mathf.Clamp01((now - visual.ShownAt) / BarrierRiseDuration));
                if (visual.Display && visual.FullVertices != null)
                {
                    visual.Fragments = NewLuminousMotes(visual.Display.transform, true, null);
                    if (visual.Fragments)
                    {
                        // Emits one upward spark per quad, placed 42% of the way along the edge
                        // between each quad's first two vertices.
                        for (int quad = 0; quad < visual.FullVertices.Length; quad += 4)
                        {
                            Vector3 point = visual.Display.transform.TransformPoint(Vector3.Lerp(visual.FullVertices[quad], visual.FullVertices[quad + 1], 0.42f));
                            Emit(visual.Fragments, point, Vector3.up * 0.68f, SupportSparkMint, 0.019f, 0.27f);
                        }
                    }
                }
            }

            // Collapse progress over 0.3 s. For example, EndedAt 10.0 and now 10.15 give exit 0.5,
            // and SmoothStep(0.5) = 0.5, so the height drops to half of ExitStartHeight.
            float exit = visual.EndedAt < 0f ? 0f : Mathf.Clamp01((now - visual.EndedAt) / 0.3f);
            if (exit >= 1f) return false;
            if (!visual.Mesh || visual.FullVertices == null) return active;

            float age = now - visual.ShownAt;
            float rise = Mathf.Clamp01(age / BarrierRiseDuration);
            float riseHeight = BarrierRiseHeight(rise);
            // Vertex and UV uploads are skipped once the barrier has reached full height and is
            // not collapsing. Colours are still rewritten every frame because the wave moves with
            // age.
            bool reshape = !visual.AtFullHeight || visual.EndedAt >= 0f;
            float height = visual.EndedAt < 0f ? riseHeight : visual.ExitStartHeight * (1f - Mathf.SmoothStep(0f, 1f, exit));
            // Opacity saturates early. A height of 0.1 gives alpha 0.4, and any height of 0.25 or
            // more is fully opaque.
            float alpha = Mathf.Clamp01(height * 4f);
            for (int quad = 0; quad < visual.FullVertices.Length; quad += 4)
            {
                if (reshape)
                {
                    // Each quad keeps its first two vertices as the base and grows its other two
                    // toward their full positions by height. The bottom UVs slide from the top UVs
                    // toward their full values, so the texture stays anchored at the top edge as
                    // the quad grows.
                    visual.AnimatedVertices[quad] = visual.FullVertices[quad];
                    visual.AnimatedVertices[quad + 1] = visual.FullVertices[quad + 1];
                    visual.AnimatedVertices[quad + 2] = Vector3.Lerp(visual.FullVertices[quad + 1], visual.FullVertices[quad + 2], height);
                    visual.AnimatedVertices[quad + 3] = Vector3.Lerp(visual.FullVertices[quad], visual.FullVertices[quad + 3], height);
                    visual.AnimatedUv[quad] = Vector2.Lerp(visual.FullUv[quad + 3], visual.FullUv[quad], height);
                    visual.AnimatedUv[quad + 1] = Vector2.Lerp(visual.FullUv[quad + 2], visual.FullUv[quad + 1], height);
                    visual.AnimatedUv[quad + 2] = visual.FullUv[quad + 2];
                    visual.AnimatedUv[quad + 3] = visual.FullUv[quad + 3];
                }
                for (int corner = 0; corner < 4; corner++)
                {
                    Vector3 vertex = visual.AnimatedVertices[quad + corner];
                    // Phase depends on vertex position, so bands of colour travel across the
                    // barrier instead of pulsing uniformly.
                    float wave = 0.5f + 0.5f * Mathf.Sin(0.91f * vertex.x + 1.16f * vertex.y + 0.67f * vertex.z - age * 2.4f);
                    Color color = Color.Lerp(new Color(0.59f, 0.92f, 1f), new Color(1f, 1f, 0.84f), wave);
                    color.a = alpha * (0.9f + 0.1f * wave);
                    visual.Colors[quad + corner] = color;
                }
            }

            if (reshape)
            {
                visual.Mesh.vertices = visual.AnimatedVertices;
                visual.Mesh.uv = visual.AnimatedUv;
                visual.Mesh.RecalculateBounds();
                if (visual.FilmMesh)
                {
                    // The film mesh shares the animated vertices and copies the main mesh's bounds
                    // rather than recalculating its own.
                    visual.FilmMesh.vertices = visual.AnimatedVertices;
                    visual.FilmMesh.bounds = visual.Mesh.bounds;
                }
                // Set only on reshaping frames, so the skip described above begins on the frame
                // after the height reaches 1.
                visual.AtFullHeight = height >= 1f;
            }
            visual.Mesh.colors32 = visual.Colors;
            UpdateBarrierLineMesh(visual, age, alpha, reshape);
            TintRune(visual.Membrane, Color.white, alpha);
            UpdateBarrierArt(visual, age, height, rise, exit, visual.AnimatedVertices);
            UpdateBarrierInterior(visual, age, rise, exit);
            return true;
        }

        /// <summary>
        /// Drives one player's personal stealth effect. It creates the display when a cloak is
        /// first seen and keeps updating it while cloaked or fading. After the cloak ends it fades
        /// the display out over 0.3 s and then tears it down.
        /// </summary>
        private void UpdateStealthDisplay(SupportActorVisual visual, CombatState state)
        {
            PlayerAvatar owner = visual.Owner;
            bool cloaked = state != null && Cloaked(owner);
            if (!cloaked && !visual.Stealth) return;

            // Elapsed time counts from a 30-second window ending at UltimateUntil. For example,
            // 28.5 s remaining gives 1.5 s elapsed. A null state gives 30 s, which is clamped at
            // zero only from below.
            double remaining = state == null ? 0d : state.UltimateUntil - Now;
            float elapsed = Mathf.Max(0f, 30f - (float)remaining);
            if (!visual.Stealth)
            {
                visual.StealthOpening = new VisualOpeningClock(elapsed);
                CreateStealthDisplay(visual, owner);
            }

            float now = Time.unscaledTime;
            // Fade start is recorded once when the cloak drops, and reset to -1 while cloaked, so
            // a re-cloak during the fade snaps back to full strength.
            if (cloaked) visual.StealthFadeAt = -1f;
            else if (visual.StealthFadeAt < 0f) visual.StealthFadeAt = now;
            float fade = cloaked ? 1f : 1f - Mathf.SmoothStep(0f, 1f, (now - visual.StealthFadeAt) / 0.3f);
            if (fade <= 0f)
            {
                ClearStealthDisplay(visual);
                return;
            }
            if (cloaked) elapsed = visual.StealthOpening.Advance(elapsed, 0.58f);

            // The shielded phase is the first 3 s of the window (remaining above 27). It uses
            // denser motes and the visible shield outline.
            bool shielded = cloaked && remaining > 27d;
            Vector3 position = owner.transform.position;
            visual.Stealth.transform.position = position;
            float appear = Mathf.SmoothStep(0f, 1f, elapsed / 0.25f);
            // settle falls from 1 to 0 between 2.45 s and 3.27 s elapsed, easing the threads from
            // 1.24 down to 0.7 strength and the light from 0.99 down to 0.24.
            float settle = 1f - Mathf.SmoothStep(0f, 1f, (elapsed - 2.45f) / 0.82f);
            float threadStrength = Mathf.Lerp(0.7f, 1.24f, settle) * appear * fade;
            AnimateFlowingLights(visual.StealthThreads, elapsed, threadStrength, 1.24f, 0.34f, 0.54f);
            if (visual.StealthLight)
            {
                visual.StealthLight.intensity = fade * appear * (Mathf.Lerp(0.24f, 0.99f, settle) + 0.06f * Mathf.Sin(now * 4.2f));
                visual.StealthLight.transform.localRotation = Quaternion.Euler(70f, now * 38f, 0f);
            }
            // The last argument is dimmer (0.68) when a ward seal is also shown on this visual.
            TintSupportSigil(visual.StealthSeal, fade * appear * (0.86f + settle * 0.12f), visual.WardSeal == null ? 1f : 0.68f);

            if (visual.StealthShield && visual.StealthReleaseMark)
            {
                Camera camera = Camera.main;
                // The direction is flattened to the horizontal so the marks stay upright while
                // turning toward the camera. When the camera is almost straight overhead, the
                // previous rotation is kept.
                Vector3 facing = camera ? camera.transform.position - visual.Stealth.transform.position : owner.transform.forward;
                facing.y = 0f;
                if (facing.sqrMagnitude > 0.01f)
                {
                    Quaternion rotation = Quaternion.LookRotation(facing);
                    visual.StealthShield.transform.rotation = rotation;
                    visual.StealthReleaseMark.transform.rotation = rotation;
                }
                TintSupportLine(visual.StealthShield, SupportStealthJade, shielded ? 0.92f : 0f);
                // The release mark fades out over the first 0.58 s of the cloak's elapsed time,
                // after any adjustment by the opening clock.
                TintSupportLine(visual.StealthReleaseMark, SupportWardMint, cloaked ? 1f - Mathf.Clamp01(elapsed / 0.58f) : 0f);
            }

            // Only other players get the silhouette, and only after the shield phase. While
            // shielded, any silhouette is restored. While fading out, neither branch runs and the
            // silhouette stays until ClearStealthDisplay.
            if (cloaked && !shielded && Actor(owner) != LocalActor) ApplyStealthSilhouette(visual, owner);
            else if (shielded) RestoreStealthSilhouette(visual);

            if (visual.StealthSilhouette)
                visual.StealthSilhouette.color = new Color(0.21f, 0.67f, 0.49f, Mathf.Lerp(0.9f, 0.36f, fade));

            if (cloaked && now >= visual.NextStealthMote)
            {
                // Bursts come every 0.075 s with 5 motes while shielded, otherwise every 0.12 s
                // with 3 motes.
                visual.NextStealthMote = now + (shielded ? 0.075f : 0.12f);
                for (int mote = 0; mote < (shielded ? 5 : 3); mote++)
                {
                    float angle = now * 4.7f + mote * 2.4f;
                    Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    // Only mote 0 can use the crystal system, and only while sin(now*7) is above
                    // -0.2. Otherwise it falls back to the regular motes.
                    bool crystal = mote == 0 && visual.StealthCrystals && Mathf.Sin(now * 7f) > -0.2f;
                    ParticleSystem particles = crystal ? visual.StealthCrystals : visual.StealthMotes;
                    if (!particles) continue;
                    // Mote 0 rides highest at about 0.82. Others step up from 0.48 by 0.19 each,
                    // so mote 2 sits near 0.67, each with a small wobble.
                    float lift = (mote == 0 ? 0.82f : 0.29f + 0.19f * mote) + 0.12f * Mathf.Sin(now * 5.1f + mote * 2.17f);
                    Emit(particles,
                         position + outward * (0.86f + 0.12f * mote) + Vector3.up * lift,
                         Vector3.up * (0.69f + mote * 0.06f) + outward * 0.09f,
                         crystal ? BarrierLimeLight : mote % 3 == 2 ? SupportStealthJade : SupportSparkMint,
                         crystal ? 0.024f : 0.008f + mote * 0.0015f,
                         0.88f + mote * 0.05f);
                }
            }
        }

        /// <summary>
        /// Builds the stealth hierarchy under one root. The shield and release lines are created
        /// only if a line material exists, and UpdateStealthDisplay tints and turns them only when
        /// both exist.
        /// </summary>
        private void CreateStealthDisplay(SupportActorVisual visual, PlayerAvatar avatar)
        {
            visual.Stealth = new GameObject("Support personal stealth");
            Transform root = visual.Stealth.transform;
            root.position = avatar.transform.position;
            visual.StealthSeal = NewSupportSigil(root, "support-stealth-sigil");
            visual.StealthThreads = NewFlowingLights(root, SupportStealthJade, 3, true);
            visual.StealthMotes = NewLuminousMotes(root, false, null);
            visual.StealthCrystals = NewLuminousMotes(root, true, null);
            visual.StealthLight = NewSupportSpot(root, SupportStealthJade, 1.95f);

            // stealthLines is created once and shared by every stealth display. It is also the
            // template for each per-player silhouette material.
            if (!stealthLines)
            {
                Shader shader = RuneAlphaShader();
                if (shader) stealthLines = new Material(shader) { mainTexture = Texture2D.whiteTexture };
            }
            Material lineMaterial = stealthLines ? stealthLines : EffectHaloMaterial();
            if (!lineMaterial) return;

            // A closed six-sided outline. The seventh point repeats the first to close it.
            visual.StealthShield = SupportLine(root, lineMaterial, 0.018f,
                                               new Vector3(0f, 0.27f, 0f),
                                               new Vector3(0.24f, 0.16f, 0f),
                                               new Vector3(0.19f, -0.11f, 0f),
                                               new Vector3(0f, -0.26f, 0f),
                                               new Vector3(-0.19f, -0.11f, 0f),
                                               new Vector3(-0.24f, 0.16f, 0f),
                                               new Vector3(0f, 0.27f, 0f));
            visual.StealthShield.transform.localPosition = Vector3.up * 1.78f;

            Vector3[] release = new Vector3[27];
            // Points 0 to 24 step 15 degrees from -45, so point 24 lands back on point 0 and
            // closes a circle of radius 0.18. The last two points then draw a diagonal stroke
            // through the centre that extends past the circle.
            for (int i = 0; i <= 24; i++)
            {
                float angle = i * Mathf.PI / 12f - Mathf.PI / 4f;
                release[i] = new Vector3(Mathf.Cos(angle) * 0.18f, Mathf.Sin(angle) * 0.18f, 0f);
            }
            release[25] = new Vector3(0.21f, -0.21f, 0f);
            release[26] = new Vector3(-0.21f, 0.21f, 0f);
            visual.StealthReleaseMark = SupportLine(root, lineMaterial, 0.015f, release);
            visual.StealthReleaseMark.transform.localPosition = Vector3.up * 2.19f;
        }

        /// <summary>
        /// Points are in local space, so the line follows its parent root as it moves and rotates.
        /// </summary>
        private LineRenderer SupportLine(Transform parent, Material material, float width, params Vector3[] points)
        {
            LineRenderer line = new GameObject("Stealth line").AddComponent<LineRenderer>();
            line.transform.SetParent(parent, false);
            line.useWorldSpace = false;
            line.sharedMaterial = material;
            line.widthMultiplier = width;
            line.positionCount = points.Length;
            line.SetPositions(points);
            AddEffectHalo(line, points, 4f);
            return line;
        }

        private static void TintSupportLine(LineRenderer line, Color color, float alpha)
        {
            // The alpha argument replaces whatever alpha the colour carried. The halo is tinted at
            // 0.62.
            color.a = alpha;
            line.startColor = line.endColor = color;
            TintEffectHalo(line, color, 0.62f, false);
        }

        /// <summary>
        /// Each visual gets its own copy of stealthLines so its silhouette alpha can be set
        /// independently. Returns null when stealthLines has not been created.
        /// </summary>
        private Material StealthSilhouetteMaterial(SupportActorVisual visual)
        {
            if (!visual.StealthSilhouette && stealthLines)
                visual.StealthSilhouette = new Material(stealthLines) { name = "Personal stealth silhouette" };
            return visual.StealthSilhouette;
        }

        private void ApplyStealthSilhouette(SupportActorVisual visual, PlayerAvatar avatar)
        {
            // Does nothing if a swap is already recorded, so calling it every frame applies the
            // silhouette once.
            if (visual.StealthRenderers.Count > 0 || !avatar.playerAvatarVisuals || !stealthLines) return;
            GameObject meshParent = SupportMeshParent(avatar.playerAvatarVisuals);
            if (!meshParent) return;
            Material silhouette = StealthSilhouetteMaterial(visual);
            if (!silhouette) return;

            // Includes inactive children. Every material slot of each mesh or skinned renderer is
            // replaced, and the original array is recorded for restoration.
            foreach (Renderer renderer in meshParent.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                Material[] originals = renderer.sharedMaterials;
                Material[] replaced = new Material[originals.Length];
                for (int i = 0; i < replaced.Length; i++) replaced[i] = silhouette;
                renderer.sharedMaterials = replaced;
                visual.StealthRenderers.Add((renderer, originals));
            }
        }

        private void RestoreStealthSilhouette(SupportActorVisual visual)
        {
            // Only slots still holding this visual's silhouette are put back, so materials changed
            // by other code in the meantime survive. Destroyed renderers are skipped, and the
            // index is bounded by both arrays in case a slot count changed.
            foreach ((Renderer renderer, Material[] originals) in visual.StealthRenderers)
            {
                if (!renderer) continue;
                Material[] current = renderer.sharedMaterials;
                for (int i = 0; i < current.Length && i < originals.Length; i++)
                {
                    if (current[i] == visual.StealthSilhouette) current[i] = originals[i];
                }
                renderer.sharedMaterials = current;
            }
            visual.StealthRenderers.Clear();
        }

        private void ClearStealthDisplay(SupportActorVisual visual)
        {
            // Materials are restored before the silhouette material is destroyed below, so no
            // renderer is left referencing it.
            RestoreStealthSilhouette(visual);
            if (visual.Stealth)
            {
                // Destroy takes effect at the end of the frame, so the object is deactivated first
                // to hide it immediately.
                visual.Stealth.SetActive(false);
                Destroy(visual.Stealth);
            }
            visual.Stealth = null;
            visual.StealthShield = null;
            visual.StealthReleaseMark = null;
            visual.StealthMotes = null;
            visual.StealthCrystals = null;
            visual.StealthThreads = Array.Empty<FlowingLight>();
            visual.StealthLight = null;
            ReleaseSupportSigil(visual.StealthSeal);
            visual.StealthSeal = null;
            if (visual.StealthSilhouette) Destroy(visual.StealthSilhouette);
            visual.StealthSilhouette = null;
            // Resetting these lets the next cloak start with no fade and emit motes on its first
            // frame.
            visual.StealthFadeAt = -1f;
            visual.NextStealthMote = 0f;
        }

        /// <summary>
        /// Clears stealth displays and then destroys the shared stealthLines material.
        /// </summary>
        private void ReleaseSupportWorldVisuals()
        {
            ClearStealthDisplay();
            if (stealthLines) Destroy(stealthLines);
        }

        private static float TankColorWave(float angle, float phase)
        {
            // Mixes a two-lobed and a three-lobed wave around the circle, then maps the result
            // into 0..1 with saturation at both ends. For example, angle 0 with phase 0 gives
            // 0.76, then 0.5 + 0.524 = 1.024, which clamps to 1 (full cyan).
            float wave = 0.76f * Mathf.Cos(angle * 2f - phase) + 0.24f * Mathf.Sin(angle * 3f + phase * 0.64f);
            return Mathf.SmoothStep(0f, 1f, 0.5f + wave * 0.69f);
        }

        private static Color TankFlowColor(float wave, float highlight = 0f)
        {
            // The wave blends blue to cyan, then highlight pushes the result toward white.
            return Color.Lerp(Color.Lerp(TankEnergyBlue, TankEnergyCyan, wave), TankEnergyWhite, highlight);
        }

        private static Color TankFlowAt(Vector3 point, float phase, float highlight = 0f)
        {
            // The angle is measured around the vertical axis, in the XZ plane.
            return TankFlowColor(TankColorWave(Mathf.Atan2(point.z, point.x), phase), highlight);
        }

        private TankGuardActivation CreateTankGuardActivation(Transform parent)
        {
            Material halo = EffectHaloMaterial();
            Material streak = TankGuardCircleMaterial() ?? TankGuardStreakMaterial();
            if (!streak || !halo) return null;

            Transform root = TankVisualNode(parent, "Guard activation light arcs");
            TankGuardActivation activation = new TankGuardActivation(root);
            // The taper keeps both ends of each four-point arc thin, with the widest part at 72%
            // along.
            AnimationCurve taper = new AnimationCurve(new Keyframe(0f, 0.08f),
                                                      new Keyframe(0.36f, 0.64f),
                                                      new Keyframe(0.72f, 1f),
                                                      new Keyframe(1f, 0.06f));
            for (int i = 0; i < activation.Arcs.Length; i++)
            {
                // Every third arc is drawn thicker.
                float width = i % 3 == 0 ? 0.009f : 0.006f;
                LineRenderer core = NewEnergyLine(root, streak, width);
                LineRenderer glow = NewEnergyLine(root, halo, width * 4.2f);
                core.positionCount = glow.positionCount = 4;
                core.widthCurve = glow.widthCurve = taper;
                activation.Arcs[i] = (core, glow);
            }
            root.gameObject.SetActive(false);
            return activation;
        }

        /// <summary>
        /// Shows the activation arcs only during the first 0.36 s. TankGuardActivationPaths must
        /// supply one path per arc.
        /// </summary>
        private void UpdateTankGuardActivation(TankGuardActivation activation, Transform sustain, float age, float fade)
        {
            if (activation == null) return;
            Transform root = activation.Root;
            bool visible = age < 0.36f && fade > 0.005f;
            if (root.gameObject.activeSelf != visible) root.gameObject.SetActive(visible);
            if (!visible) return;

            // The root sits on top of the sustain shell and scales with it, so the arcs track the
            // shell's size.
            root.localPosition = sustain.localPosition + Vector3.up * (GuardShellHeight * sustain.localScale.y);
            root.localScale = sustain.localScale;
            for (int i = 0; i < activation.Arcs.Length; i++)
            {
                (float yaw, float pitch, float yawSpan, float pitchSpan, float delay) = TankGuardActivationPaths[i];
                (LineRenderer core, LineRenderer glow) = activation.Arcs[i];
                float local = Mathf.Max(0f, age - delay);
                // Each arc fades in over 0.06 s after its delay and fades out from 0.17 s over
                // 0.13 s. For example, delay 0.05 at age 0.2 gives local 0.15, so strength equals
                // fade.
                float strength = Mathf.SmoothStep(0f, 1f, local / 0.06f) * (1f - Mathf.SmoothStep(0f, 1f, (local - 0.17f) / 0.13f)) * fade;
                core.enabled = glow.enabled = strength > 0.005f;
                if (!core.enabled) continue;

                float settle = Mathf.SmoothStep(0f, 1f, local / 0.24f);
                // The head sweeps from 14% to 100% along the path within 0.14 s. The tail trails
                // from 0 to 57% between 0.1 and 0.28 s, so the streak runs forward and shortens.
                float head = Mathf.SmoothStep(0.14f, 1f, local / 0.14f);
                float tail = 0.57f * Mathf.SmoothStep(0f, 1f, (local - 0.1f) / 0.18f);
                // Over 0.24 s the arc closes in from radius 1.03 to the shell radius, swings in
                // from -24 degrees yaw and relaxes 19% of extra pitch.
                float radius = Mathf.Lerp(1.03f, GuardShellRadius, settle);
                yaw += Mathf.Lerp(-24f, 0f, settle);
                pitch *= Mathf.Lerp(1.19f, 1f, settle);
                for (int point = 0; point < 4; point++)
                {
                    float along = Mathf.Lerp(tail, head, point / 3f) - 0.5f;
                    float azimuth = (yaw + yawSpan * along) * Mathf.Deg2Rad;
                    float elevation = (pitch + pitchSpan * along) * Mathf.Deg2Rad;
                    float ring = radius * Mathf.Cos(elevation);
                    // Spherical to Cartesian conversion, with elevation measured from the
                    // horizontal plane.
                    Vector3 position = new Vector3(ring * Mathf.Cos(azimuth), radius * Mathf.Sin(elevation), ring * Mathf.Sin(azimuth));
                    core.SetPosition(point, position);
                    glow.SetPosition(point, position);
                }

                // Tips turn from blue toward near-white once settle passes 0.48.
                float whiten = Mathf.SmoothStep(0f, 1f, (settle - 0.48f) / 0.4f);
                Color tip = Color.Lerp(new Color(0.54f, 0.73f, 1f), new Color(0.85f, 0.94f, 1f), whiten);
                tip.a = strength * 0.93f;
                core.startColor = new Color(0.28f, 0.48f, 0.96f, strength * 0.52f);
                core.endColor = tip;
                glow.startColor = new Color(0.26f, 0.47f, 1f, strength * 0.18f);
                glow.endColor = new Color(0.45f, 0.66f, 1f, strength * 0.35f);
            }
        }

        /// <summary>
        /// Redirects enemies within 8 m (squared distance 64) that are not stunned or frozen toward
        /// the tank.
        /// </summary>
        private static void StealTankGuardAggro(PlayerAvatar tank)
        {
            Vector3 origin = tank.transform.position;
            foreach (Enemy enemy in Monsters())
            {
                if (!SpawnedMonster(enemy)) continue;
                if ((enemy.transform.position - origin).sqrMagnitude > 64f || enemy.IsStunned() || DashCutFrozen(enemy)) continue;

                // Group chase transfer runs for every eligible enemy. The generic handling below
                // runs only when the native transfer does not succeed.
                TransferTankGuardGroupChase(enemy, tank);
                if (TryTransferNativeGuardChase(enemy, tank)) continue;

                PlayerAvatar target = ChaseTarget(enemy);
                // Only enemies already chasing a living player other than the tank are pulled
                // over.
                if (!EnemyUsesChase(enemy) || !Alive(target) || target == tank) continue;
                EnemyState chase = ChaseState(enemy);
                if (chase != EnemyState.ChaseBegin && chase != EnemyState.Chase && chase != EnemyState.ChaseSlow) continue;

                EnemyVision vision = EnemyUsesVision(enemy) ? StealthVision(enemy) : null;
                // The tank is added to the enemy's vision before the target switch, when that
                // enemy uses vision.
                if (vision) vision.PlayerAdded(ViewId(tank));
                SetChase(enemy, tank);
                // The chase state restarts at ChaseBegin so the enemy re-engages the new target.
                ChaseState(enemy) = EnemyState.ChaseBegin;
                // The reaction is marked only if the target switch actually took effect.
                if (ChaseTarget(enemy) == tank) MarkTankAggroReaction(enemy);
            }
        }

        /// <summary>
        /// Created once and cached. Render queue 2999 places it just before Unity's default
        /// transparent queue of 3000.
        /// </summary>
        private Material TankGuardCircleMaterial()
        {
            if (tankGuardCircleMaterial) return tankGuardCircleMaterial;
            Shader shader = RuneAlphaShader();
            if (!shader) return null;
            tankGuardCircleMaterial = new Material(shader)
            {
                name = "Saturated tank guard circle",
                mainTexture = Texture2D.whiteTexture,
                renderQueue = 2999
            };
            return tankGuardCircleMaterial;
        }

        private (MeshRenderer, Mesh) NewGuardCircle(Transform floor, Material glow)
        {
            // The saturated material is optional, and glow fills the first slot when it is
            // missing. Without glow, no circle is built.
            Material saturated = TankGuardCircleMaterial();
            if (!glow) return (null, null);

            MeshRenderer circle = NewRunePlane(floor, glow, "Segmented guard circle");
            // Each circle gets its own mesh copy because its vertex colours are rewritten every
            // frame, and MarkDynamic suits those frequent updates.
            Mesh mesh = Instantiate(TankGuardCircleMesh());
            mesh.MarkDynamic();
            circle.GetComponent<MeshFilter>().sharedMesh = mesh;
            circle.sharedMaterials = new[] { saturated ? saturated : glow, glow };
            circle.transform.localPosition = Vector3.up * 0.012f;
            circle.enabled = false;
            return (circle, mesh);
        }

        private void UpdateGuardCircle(MeshRenderer circle, Mesh mesh, float age, float opacity, float colorPhase)
        {
            // Relies on the shared vertex and colour arrays, which are reused by every circle and
            // uploaded immediately after being filled.
            if (!circle || !mesh || tankGuardCircleColors == null || tankGuardCircleVertices == null) return;
            float grow = Mathf.SmoothStep(0f, 1f, age / 0.28f);
            circle.enabled = opacity * grow > 0.005f;
            if (!circle.enabled) return;

            // Grows over 0.28 s from 52% to 100% of a 0.6 base scale.
            circle.transform.localScale = Vector3.one * (0.6f * Mathf.Lerp(0.52f, 1f, grow));
            // Three rotating directions light the ring: a slow sweep, a glint turning the opposite
            // way from a 2.2 rad start, and a fast ripple compared against each vertex's radial
            // phase.
            float angle = age * 2.6f;
            Vector2 sweep = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            angle = 2.2f - age * 1.72f;
            Vector2 glint = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            angle = age * 8.2f;
            Vector2 ripple = new Vector2(Mathf.Cos(angle), -Mathf.Sin(angle));
            for (int i = 0; i < tankGuardCircleVertices.Length; i++)
            {
                GuardCircleVertex vertex = tankGuardCircleVertices[i];
                float sweepLight = 0.5f + 0.5f * Vector2.Dot(vertex.Direction, sweep);
                float glintLight = Mathf.Max(0f, Vector2.Dot(vertex.Direction, glint));
                // Squaring twice raises the glint to the fourth power, narrowing it to a tight
                // highlight.
                glintLight *= glintLight;
                glintLight *= glintLight;
                float rippleLight = 0.5f + 0.5f * Vector2.Dot(vertex.RadialPhase, ripple);
                // The weights add up to 1, so light stays in 0..1 and scales alpha between 0.75
                // and 1.24. For example, light 0.5 gives about 0.995.
                float light = 0.6f * sweepLight + 0.26f * glintLight + 0.14f * rippleLight;
                Color color = TankFlowColor(TankColorWave(vertex.WaveAngle, colorPhase), 0.33f * vertex.ColorMix * vertex.ColorMix);
                color.a = vertex.Opacity * Mathf.Lerp(0.75f, 1.24f, light) * opacity * grow;
                tankGuardCircleColors[i] = color;
            }
            mesh.SetColors(tankGuardCircleColors);
        }
    }
}
