/*
 * Draws a healer's resurrection as two linked per-frame coroutines: a gathering seal while the
 * cast charges, then a rising column of light once the revive fires. ShowReviveCharge registers a
 * ReviveChargeDisplay in reviveChargeDisplays under the actor. When that display's ReleasedAt
 * becomes non-negative, it fades its gathered light for 0.62 s and leaves its root standing.
 * RiseReviveLight, started through PublishReviveEffect or PlayReviveEffect, then reuses that root,
 * seal and floor light, and times itself from the same ReleasedAt. Every loop also stops when
 * CombatStamp changes or combat becomes unavailable, so effects from an earlier combat session end
 * on their own.
 */
using System;
using System.Collections;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// Coroutine for one charge, identified by actor, token and the network time at which the
        /// cast completes. It builds a root on the floor under the cast position, holding a seal, a
        /// floor light and a child holding the ribbons, trails and spiral motes. Each frame it
        /// resizes and tints these from the time left before the deadline. Registering the display
        /// lets other code release it or replace it.
        /// </summary>
        private IEnumerator ShowReviveCharge(int actor, PlayerAvatar healer,
            int token, double deadline)
        {
            // Nothing is built for a charge that has already expired or is not meant to be shown.
            if (Now >= deadline || !ReviveChargeVisible(actor, token, deadline, false))
                yield break;

            // Captured so the loop can notice a change of combat session and stop.
            string stamp = CombatStamp;
            Vector3 center = SupportFloor(
                ReviveCastPosition(actor, healer));
            GameObject root = NewHolyRoot(
                "Gathering resurrection seal", center);
            Transform anchor = root.transform;
            MeshRenderer seal = NewReviveSeal(
                anchor, ReviveChargeRadius, 0.017f);
            MeshRenderer floorLight = HolyDisk(anchor,
                "healer-floor-light", ReviveChargeRadius, .006f, false);
            Quaternion heading = ReviveSealHeading(healer);
            if (seal) seal.transform.localRotation = heading;
            var display = new ReviveChargeDisplay(actor, token, deadline,
                root, seal, floorLight, heading);
            // Overwrites any earlier display for this actor. The earlier coroutine then fails its
            // ReferenceEquals test and exits, and its cleanup leaves this new entry in place.
            reviveChargeDisplays[actor] = display;

            // The gathered light is a child of the seal root, so it follows
            // the caster and keeps the caster's heading.
            GameObject castDetails = NewHolyRoot(
                "Gathering resurrection light", anchor.position, anchor);
            Transform castAnchor = castDetails.transform;
            castAnchor.localRotation = heading;
            AudioSource castSound = PlayReviveCastCue(
                actor, castDetails, deadline);
            // Without the halo material no line renderers are made; arcs and halos stay null and
            // floating stays null, and the loop only touches the arrays when floating exists.
            Material energy = EffectHaloMaterial();
            const int ribbonCount = 3;
            LineRenderer[] arcs = new LineRenderer[ribbonCount];
            LineRenderer[] halos = new LineRenderer[ribbonCount];
            // One shared buffer is refilled by SetReviveArc for each line in turn;
            // UpdateEnergyLine copies from it before the next refill.
            Vector3[] points = new Vector3[49];
            LineRenderer floating = null;
            if (energy)
            {
                var energyCurve = new AnimationCurve(
                    new Keyframe(0f, 0.35f), new Keyframe(0.16f, 0.8f),
                    new Keyframe(0.85f, 1f), new Keyframe(1f, 0.45f));
                for (int i = 0; i < ribbonCount; i++)
                {
                    arcs[i] = NewEnergyLine(castAnchor, energy, 0.018f);
                    halos[i] = NewEnergyLine(castAnchor, energy, 0.065f);
                    SetEnergyGradient(arcs[i], energyCurve,
                        ReviveChargeGold, ReviveChargeIvory);
                    SetEnergyGradient(halos[i], energyCurve,
                        ReviveChargeGold, ReviveChargeIvory);
                    arcs[i].enabled = halos[i].enabled = true;
                }
                floating = NewEnergyLine(castAnchor, energy, 0.012f);
                floating.startColor = floating.endColor = ReviveChargeIvory;
                floating.enabled = true;
            }
            FlowingLight[] trails = NewFlowingLights(
                castAnchor, ReviveChargeGold, 2, false);
            HolyParticles motes = NewHolyParticles(castAnchor, false, 1f);
            SetReviveSpiral(motes.Stars);
            SetReviveSpiral(motes.Dust);
            // Starts the mote clock at the charge's current elapsed time, so a display that begins
            // late does not emit catch-up motes. For example, with 0.4 s left on a cast of C
            // seconds, the first mote waits until elapsed reaches C − 0.4. It is clamped at 0 when
            // the deadline is further away than a full cast.
            float nextMote = Mathf.Max(0f,
                ReviveCastSeconds - (float)(deadline - Now));

            while (root && CombatAvailable && stamp == CombatStamp &&
                   Alive(healer))
            {
                double current = Now;
                // A negative ReleasedAt means the charge has not been released. Once it is set,
                // hold counts unscaled seconds since the release.
                bool holding = display.ReleasedAt >= 0f;
                float hold = holding
                    ? Time.unscaledTime - display.ReleasedAt : 0f;
                // A released display ignores every other test and exits 0.62 s after release. An
                // unreleased one exits when its dictionary entry is gone or replaced, when it is 3
                // s past the deadline, or when ReviveChargeVisible rejects it. That last call is
                // passed AwaitingCompletion, which lets the display linger past the deadline while
                // completion is pending.
                if (hold >= .62f ||
                    (!holding && (!reviveChargeDisplays.TryGetValue(
                            actor, out ReviveChargeDisplay live) ||
                        !ReferenceEquals(live, display) ||
                        current >= deadline + 3.0 ||
                        !ReviveChargeVisible(actor, token, deadline,
                            display.AwaitingCompletion))))
                {
                    break;
                }

                // Elapsed is derived from the shared deadline rather than from a local start, so
                // every client showing the same charge agrees on progress. It is clamped to the
                // range 0 to ReviveCastSeconds.
                float elapsed = Mathf.Clamp(ReviveCastSeconds -
                    (float)(deadline - current), 0f, ReviveCastSeconds);
                float progress = Mathf.SmoothStep(0f, 1f,
                    elapsed / ReviveCastSeconds);
                // The rim fades in and widens over the first 0.23 s of the cast, whatever the cast
                // length.
                float rim = Mathf.SmoothStep(0f, 1f,
                    elapsed / 0.23f);
                // Before release, the field grows from 74% to 100% of ReviveChargeRadius as the
                // rim comes in. After release, it follows the same opening curve that
                // RiseReviveLight and CloseReviveRim use toward ReviveSealRadius, so the
                // handed-over seal does not jump in size.
                float field = holding
                    ? OpeningReviveRimRadius(ReviveSealRadius, hold)
                    : ReviveChargeRadius * Mathf.Lerp(0.74f, 1f, rim);
                // Stays 1 until release, then falls to 0 over 0.22 s; at hold 0.11 it is 0.5.
                float fade = 1f - Mathf.SmoothStep(0f, 1f,
                    hold / .22f);
                // After release, position, size and tint are left alone because RiseReviveLight is
                // driving the same seal and floor light.
                if (!holding)
                {
                    anchor.position = SupportFloor(
                        ReviveCastPosition(actor, healer));
                    SizeHolyDisk(seal, field);
                    SizeHolyDisk(floorLight, field);
                    TintRune(seal, Color.white,
                        rim * (0.32f + 0.3f * progress));
                    TintRune(floorLight, Color.white,
                        rim * (.14f + 0.12f * progress));
                }
                // floating is non-null only when the energy lines were built, so it also guards
                // the arcs and halos below.
                if (floating)
                {
                    floating.enabled = fade > 0f;
                    if (floating.enabled)
                    {
                        // A full closed ring at 43% of the field radius: the 49 points span 2π, so
                        // the last point lands on the first.
                        SetReviveArc(points, field * .43f, 0.12f, 0f,
                            6.2831855f);
                        UpdateEnergyLine(floating, points,
                            fade * rim * (0.36f + progress * 0.12f));
                    }
                    // Three arcs, each spanning a third of the circle minus a gap. At progress 0
                    // the gap is 0.49 rad, so each arc covers about 2.094 − 0.49 ≈ 1.60 rad. At
                    // full progress the gap is 0.015 rad and the arcs almost close into one ring.
                    float step = 6.2831855f / arcs.Length;
                    float gap = Mathf.Lerp(0.49f, 0.015f, progress);
                    for (int i = 0; i < arcs.Length; i++)
                    {
                        arcs[i].enabled = halos[i].enabled =
                            floating.enabled;
                        if (!floating.enabled) continue;
                        // Adding hold keeps the ribbons turning at 0.72 rad/s after release, even
                        // once elapsed has reached its clamp.
                        float start = i * step +
                            (elapsed + hold) * 0.72f;
                        SetReviveArc(points, field * 0.7f, 0.029f,
                            start, step - gap);
                        UpdateEnergyLine(arcs[i], points,
                            fade * rim * (.71f + 0.29f * progress));
                        UpdateEnergyLine(halos[i], points,
                            fade * rim * (0.31f + 0.19f * progress));
                    }
                }
                AnimateFlowingLights(trails,
                    (elapsed + hold) * 1.65f,
                    fade * rim * (0.63f + 0.33f * progress),
                    0.55f, 0.19f, 0.23f);
                // Motes are emitted only while charging and before the deadline. Their interval
                // shrinks from 0.042 s to 0.023 s as progress rises, and the emission angle
                // advances 11 rad per second of elapsed time.
                if (!holding && current < deadline && elapsed >= nextMote)
                {
                    float angle = elapsed * 11f;
                    EmitReviveSpiral(motes.Stars, angle, true);
                    EmitReviveSpiral(motes.Dust, angle + 2.4f, false);
                    nextMote = elapsed + Mathf.Lerp(0.042f, 0.023f,
                        progress);
                }
                yield return null;
            }

            // Removes the entry only if it is still this display, so a newer charge that replaced
            // it keeps its registration.
            if (reviveChargeDisplays.TryGetValue(
                    actor, out ReviveChargeDisplay shown) &&
                ReferenceEquals(shown, display))
            {
                reviveChargeDisplays.Remove(actor);
            }
            // The remote record is cleared only when both token and deadline match this charge,
            // which leaves a newer remote charge for the same actor untouched.
            if (remoteReviveCharges.TryGetValue(
                    actor, out (int Token, double Deadline) remote) &&
                remote.Token == token && remote.Deadline == deadline)
            {
                remoteReviveCharges.Remove(actor);
            }
            // Uses a plain reference test rather than Unity's destroyed-object comparison, so the
            // stop call still runs if the audio source was destroyed along with the root.
            if (castSound is object)
                StopReviveCastCue(actor, castSound);
            // An unfinished charge drops its root; a released one keeps it
            // for the rising revive light and only removes the gathered light.
            if (display.ReleasedAt < 0f) DropHolyRoot(root);
            else if (castDetails) UnityEngine.Object.Destroy(castDetails);
        }

        /// <summary>
        /// Fills every slot with evenly spaced points on a horizontal arc from start to start +
        /// span radians, at the given radius and height. The array needs at least two points,
        /// because the step divides by Length − 1. With 33 points and a span of π/2, neighbouring
        /// points are π/64 apart and the last point sits exactly at start + span.
        /// </summary>
        private static void SetReviveArc(Vector3[] points, float radius,
            float height, float start, float span)
        {
            for (int i = 0; i < points.Length; i++)
            {
                float angle = start + span * i / (points.Length - 1);
                points[i] = new Vector3(
                    Mathf.Cos(angle) * radius, height,
                    Mathf.Sin(angle) * radius);
            }
        }

        /// <summary>
        /// Clears any particles already emitted, then switches the system to local space with an
        /// orbital Y velocity of 7.8. Emitted motes then circle the anchor's vertical axis and move
        /// along with it.
        /// </summary>
        private static void SetReviveSpiral(ParticleSystem particles)
        {
            if (!particles) return;
            particles.Stop(false,
                ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            var motion = particles.velocityOverLifetime;
            motion.enabled = true;
            motion.space = ParticleSystemSimulationSpace.Local;
            motion.orbitalY = 7.8f;
            particles.Play(false);
        }

        /// <summary>
        /// Emits one mote on a ring 0.43 to 0.64 from the centre, at the given angle and 0.05 to
        /// 0.32 above the floor, moving upward at 2.9 to 4.2. Stars take the ivory colour and the
        /// larger size range; dust takes gold and the smaller range. The orbital velocity set by
        /// SetReviveSpiral turns the rising motes into a spiral.
        /// </summary>
        private void EmitReviveSpiral(ParticleSystem particles,
            float angle, bool star)
        {
            if (!particles) return;
            float radius = HolyRange(.43f, 0.64f);
            Vector3 position = new Vector3(
                Mathf.Cos(angle) * radius,
                HolyRange(0.05f, 0.32f),
                Mathf.Sin(angle) * radius);
            Emit(particles, position, Vector3.up * HolyRange(2.9f, 4.2f),
                star ? ReviveChargeIvory : ReviveChargeGold,
                star ? HolyRange(0.031f, 0.062f)
                    : HolyRange(0.014f, 0.032f),
                HolyRange(0.45f, 0.6f));
        }

        // The opening core and released revive share one scale of motion:
        // the rim widens from a central seed over 200 milliseconds after
        // a short delay.
        private static float ReviveRimOpening(float elapsed)
        {
            // Returns 0 until 0.04 s, then eases to 1 at 0.24 s. At 0.14 s the input is 0.5, which
            // gives 0.5.
            return Mathf.SmoothStep(0f, 1f, (elapsed - 0.04f) / 0.19999999f);
        }

        /// <summary>
        /// Moves from the charge radius to the target radius along the opening curve. At elapsed
        /// 0.14 s the result lies halfway between ReviveChargeRadius and radius.
        /// </summary>
        private static float OpeningReviveRimRadius(float radius, float elapsed)
        {
            return Mathf.Lerp(ReviveChargeRadius, radius,
                ReviveRimOpening(elapsed));
        }

        /// <summary>
        /// Reads the healer's fields directly, so healer must not be null; callers use it only
        /// while the healer is alive. Falls back when the visuals or the body-top transform are
        /// missing.
        /// </summary>
        private static Vector3 ReviveTorso(PlayerAvatar healer,
            Vector3 fallback)
        {
            PlayerAvatarVisuals visuals =
                healer.playerAvatarVisuals;
            return visuals && visuals.bodyTopFlatTransform
                ? visuals.bodyTopFlatTransform.position : fallback;
        }

        /// <summary>
        /// Keeps only the yaw, so the seal stays flat on the floor even if the body tilts. An
        /// absent or dead healer gives the identity rotation. playerTransform is preferred, with
        /// the avatar's own transform as the fallback.
        /// </summary>
        private static Quaternion ReviveSealHeading(
            PlayerAvatar healer)
        {
            if (!Alive(healer)) return Quaternion.identity;
            Transform source = healer.playerTransform
                ? healer.playerTransform
                : healer.transform;
            // Keep the seal on the healer's bearing.
            return Quaternion.Euler(0f, source.eulerAngles.y, 0f);
        }

        /// <summary>
        /// Builds the seal disk and sets its render queue to 3001, one past Unity's default
        /// transparent queue. Both settings change the shared material and texture, so they reach
        /// every renderer that uses them.
        /// </summary>
        private MeshRenderer NewReviveSeal(Transform anchor, float radius,
            float lift)
        {
            MeshRenderer seal = HolyDisk(anchor, "healer-revive-seal",
                radius, lift, true);
            if (seal)
            {
                seal.sharedMaterial.renderQueue = 3001;
                // A negative mip bias keeps the seal's fine rosette from
                // visibly shimmering between mips.
                seal.sharedMaterial.mainTexture.mipMapBias = -0.6f;
            }
            return seal;
        }

        /// <summary>
        /// When in a room, sends event 173 reliably to the other clients only. The receiver must
        /// read the payload array in this same order. The effect is then played locally whether or
        /// not a room exists, so the sender never waits on its own event.
        /// </summary>
        private void PublishReviveEffect(Vector3 center, bool chime,
            int healerActor)
        {
            if (room != null)
            {
                PhotonNetwork.RaiseEvent(173, new object[]
                {
                    Protocol, "revive-effect", center, chime,
                    CombatStamp, healerActor
                },
                new RaiseEventOptions {
                    Receivers = ReceiverGroup.Others
                },
                SendOptions.SendReliable);
            }
            PlayReviveEffect(center, chime, healerActor);
        }

        /// <summary>
        /// chime marks the caster's side. It stops the cast cue, plays the resurrection cue and
        /// passes chime on as the caster flag. The current CombatStamp is captured so the rising
        /// light ends if the session changes.
        /// </summary>
        private void PlayReviveEffect(Vector3 center, bool chime,
            int healerActor)
        {
            if (chime)
            {
                // The resurrection cue replaces the cast cue.
                StopReviveCastCue(healerActor, null);
                PlaySacredCue(center, true, healerActor);
            }
            StartCoroutine(RiseReviveLight(center, chime, healerActor,
                CombatStamp));
        }

        /// <summary>
        /// Coroutine that raises the resurrection light for 2.75 s on the caster's side or 2.2 s
        /// elsewhere. The caster version follows the living healer and adds wings, a crest, eight
        /// shafts and the closing rim. The other version stays at center, uses a 0.94 radius and
        /// has five shafts. All renderers sit under one root, and dropping that root ends every
        /// part, including CloseReviveRim.
        /// </summary>
        private IEnumerator RiseReviveLight(Vector3 center, bool caster,
            int healerActor, string stamp)
        {
            // Only the caster side looks up the healer and claims a released charge; otherwise
            // healer stays null and Alive(healer) decides the rest.
            var healer = caster ? FindActor(healerActor) : null;
            // A released local charge lends its root, seal and floor light;
            // otherwise new ones are built.
            ReviveChargeDisplay display = caster
                ? ReleaseReviveCharge(healerActor) : null;
            bool casterAlive = Alive(healer);
            Vector3 plazaFloor = casterAlive
                ? ReviveCastPosition(healerActor, healer) : center;
            Quaternion plazaHeading = display != null
                ? display.Heading : ReviveSealHeading(healer);
            // With a handed-over display the light starts where the charge root already stands,
            // which avoids a jump.
            Vector3 floor = display != null ? display.Root.transform.position
                : SupportFloor(plazaFloor);
            GameObject root = display?.Root
                ?? NewHolyRoot(caster ? "Resurrection invocation"
                : "Resurrection at a fallen ally", floor);
            Transform anchor = root.transform;
            float radius = caster ? ReviveSealRadius : 0.94f;
            MeshRenderer seal = display?.Seal
                ?? NewReviveSeal(anchor, radius, caster ? 0.017f : 0.016f);
            MeshRenderer sheen = HolyDisk(anchor, "healer-ring-flow",
                radius, 0.024f, false);
            if (sheen)
                sheen.sharedMaterial.mainTexture.anisoLevel = 16;
            MeshRenderer bloom = display?.FloorLight
                ?? HolyDisk(anchor, "healer-floor-light", radius * 1.11f,
                    .006f, false);
            MeshRenderer crown = HolyDisk(anchor, "healer-revive-halo",
                caster ? 0.57f : .43f, 0f, true);
            MeshRenderer secondCrown = HolyDisk(anchor, "healer-revive-halo",
                caster ? .82f : 0.53f, 0f, true);
            MeshRenderer glyph = HolyUpright(anchor,
                caster ? "healer-revive-cross" : "healer-rise",
                caster ? 0.55f : 0.47f, caster ? 1.01f : 0.5f, true);
            MeshRenderer crest = caster
                ? HolyUpright(anchor, "healer-revive-cross", 0.29f, 0.48f,
                    true)
                : null;
            HolyParticles particles = NewHolyParticles(anchor, true, 1f);
            Light light = NewHolyLight(
                anchor, caster ? 4.9f : 2.5f);
            light.transform.localPosition = Vector3.up * 0.72f;
            // The first two entries are tall central shafts, 1.15 wide and 3.45 high. The rest
            // cycle through three smaller sizes by i % 3.
            MeshRenderer[] pillars = new MeshRenderer[caster ? 8 : 5];
            for (int i = 0; i < pillars.Length; i++)
            {
                pillars[i] = HolyUpright(anchor, "healer-shaft",
                    i < 2 ? 1.15f : 0.32f + 0.11f * (i % 3),
                    i < 2 ? 3.45f : 1.9f + 0.31f * (i % 3), false);
            }
            Transform wingFrame = caster
                ? NewHolyRoot("Opening golden wings", floor, anchor).transform
                : null;
            MeshRenderer[] wings = new MeshRenderer[2];
            if (wingFrame)
            {
                wings[0] = HolyUpright(wingFrame, "healer-wing",
                    1.72f, 1.2f, true);
                wings[1] = HolyUpright(wingFrame, "healer-wing",
                    1.72f, 1.2f, true);
            }
            // A cast effect arriving after status acceptance shares the
            // same release clock as its charge.
            float start = display != null ? display.ReleasedAt
                : Time.unscaledTime;
            if (caster)
            {
                if (seal) seal.transform.localRotation = plazaHeading;
                StartCoroutine(CloseReviveRim(anchor, plazaHeading, radius,
                    particles, start));
            }
            float nextMote = 0f;
            float nextCross = 0f;
            float duration = caster ? 2.75f : 2.2f;
            // Ends at duration, on a stamp change, when combat becomes unavailable, or if the root
            // has been destroyed elsewhere.
            while (root && CombatAvailable && CombatStamp == stamp)
            {
                float elapsed = Time.unscaledTime - start;
                if (elapsed >= duration) break;
                casterAlive = Alive(healer);
                // While the healer lives, the whole root follows the healer's cast position; after
                // death it stays at the last floor point.
                if (casterAlive) anchor.position = floor = SupportFloor(
                    ReviveCastPosition(healerActor, healer));
                Camera camera = Camera.main;
                Quaternion facing = HolyFacing(floor, camera);
                // Everything eases in over the first 0.43 s.
                float openingProgress = Mathf.SmoothStep(0f, 1f,
                    elapsed / .43f);
                // Fade-out starts at 57% of the duration and reaches 0 at the end. For the caster
                // that is from 1.5675 s to 2.75 s.
                float fade = 1f - Mathf.SmoothStep(0f, 1f,
                    (elapsed - duration * 0.57f) / (duration * .43f));
                float alpha = Mathf.Lerp(caster ? .62f : 0.24f,
                    1f, openingProgress) * fade;
                // A pulse that peaks at 1 at 0.46 s and decays both ways; at 0.26 s or 0.66 s it
                // is exp(−1.1) ≈ 0.33.
                float opening = Mathf.Exp(-Mathf.Abs(elapsed - 0.46f) * 5.5f);
                float rimOpening = caster ? ReviveRimOpening(elapsed) : 1f;
                // The caster ring keeps the shared opening curve from the charge radius. The other
                // version grows from 24% of its radius to full size over the 0.43 s opening.
                float ringRadius = caster
                    ? OpeningReviveRimRadius(radius, elapsed)
                    : Mathf.Lerp(radius * 0.24f, radius,
                        openingProgress);
                float rimAlpha = caster
                    ? Mathf.Lerp(.62f, 1f, rimOpening) * fade : alpha;
                float wash = rimAlpha * (.22f + opening * 0.16f);
                SizeHolyDisk(seal, ringRadius);
                SizeHolyDisk(sheen, ringRadius);
                SizeHolyDisk(bloom, ringRadius * Mathf.Lerp(1f, 1.12f,
                    rimOpening));
                if (sheen) sheen.transform.localRotation =
                    Quaternion.Euler(0f, elapsed * 35f, 0f);
                TintRune(seal, Color.white, rimAlpha);
                TintRune(sheen, Color.white,
                    rimOpening * rimAlpha * (0.49f + opening * 0.35f));
                TintRune(bloom, Color.white, Mathf.Lerp(0.26f * fade,
                    wash, rimOpening));
                light.intensity = alpha * (caster
                    ? 0.74f + opening * 0.89f : 0.34f + opening * 0.47f);

                // Crowns and glyphs appear between 0.12 s and 0.77 s.
                float life = Mathf.SmoothStep(0f, 1f,
                    (elapsed - 0.12f) / .65f);
                float crownHeight = caster
                    ? 1.72f + 0.26f * life : 0.48f + 1.17f * life;
                if (crown) crown.transform.localPosition = Vector3.up * crownHeight;
                if (secondCrown) secondCrown.transform.localPosition =
                    Vector3.up * (caster ? 0.68f + 0.26f * life
                        : 0.24f + 0.85f * life);
                TintRune(crown, Color.white, alpha * life * 0.91f);
                TintRune(secondCrown, Color.white, alpha * life * 0.63f);
                // The caster's glyph climbs once and then stays. The other version's glyph rises
                // from 0.18 to 1.55 over about 1.1 s and then wraps back to the bottom, repeating.
                float glyphClimb = caster
                    ? 1.55f + .71f * life
                    : .18f + 1.37f *
                        Mathf.Repeat(elapsed * 0.91f, 1f);
                AimHolyUpright(glyph, floor + Vector3.up * glyphClimb, facing);
                TintRune(glyph, Color.white, alpha * life * (caster
                    ? 0.98f : 0.79f));
                if (wingFrame)
                {
                    float wingProgress = Mathf.SmoothStep(0f, 1f,
                        (elapsed - 0.16f) / 0.46f);
                    bool showWings = casterAlive;
                    // The wing frame is hidden while the caster is dead; SetActive is only called
                    // when the state actually changes.
                    if (wingFrame.gameObject.activeSelf != showWings)
                        wingFrame.gameObject.SetActive(showWings);
                    Vector3 wingCenter = floor + Vector3.up * 0.88f;
                    Quaternion wingHeading = facing;
                    if (showWings)
                    {
                        wingCenter = ReviveTorso(healer, wingCenter);
                        wingHeading = ReviveSealHeading(healer);
                        // The frame sits 0.28 behind the torso along the healer's
                        // heading.
                        wingFrame.SetPositionAndRotation(
                            wingCenter - wingHeading * Vector3.forward *
                                .28f, wingHeading);
                        // Over 0.16 to 0.62 s the wings spread from 0.46 to 1.71. Each panel also
                        // lengthens from 0.56 to 1.24 and swings from 46° toed out to 7°.
                        float spread = Mathf.Lerp(0.46f, 1.71f,
                            wingProgress);
                        for (int i = 0; i < wings.Length; i++)
                        {
                            if (!wings[i]) continue;
                            float side = i == 0 ? -1f : 1f;
                            Transform panel = wings[i].transform;
                            // The X scale is negated per side, so the left panel is a mirror image
                            // of the right.
                            panel.localScale = new Vector3(-side * spread,
                                1f, Mathf.Lerp(.56f,
                                    1.24f,
                                    wingProgress));
                            panel.localPosition = new Vector3(
                                side * (0.16f + spread * 0.41f),
                                .1f + 0.04f * Mathf.Sin(elapsed * 4f),
                                -0.18f);
                            // One upright leaf per side, toed outward and
                            // banked as it opens.
                            panel.localRotation =
                                Quaternion.Euler(0f,
                                    side * Mathf.Lerp(-46f, -7f,
                                        wingProgress),
                                    side * Mathf.Lerp(16, 2f,
                                        wingProgress)) *
                                Quaternion.Euler(-90f, 0f, 0f);
                            TintRune(wings[i], Color.white,
                                alpha * wingProgress * (0.8f +
                                    .2f * opening));
                        }
                    }
                    // The crest is parented to the anchor rather than the wing frame, so it stays
                    // visible while the wings are hidden. It then sits in front of the fallback
                    // centre, 0.88 above the floor, along the camera-facing rotation.
                    AimHolyUpright(crest, wingCenter + wingHeading *
                        (Vector3.forward * 0.31f), facing);
                    TintRune(crest, Color.white,
                        alpha * wingProgress * 0.91f);
                }
                for (int i = 0; i < pillars.Length; i++)
                {
                    // Successive outer shafts step by about 2.4 rad around the ring, at 70% to 88%
                    // of the ring radius. The two central shafts stay on the axis; the second is
                    // turned 70° so the pair reads as a cross from most views.
                    float angle = i * 2.399963f;
                    Vector3 side = i < 2 ? Vector3.zero : new Vector3(
                        Mathf.Cos(angle), 0f, Mathf.Sin(angle)) *
                        (ringRadius * (0.7f + 0.09f * (i % 3)));
                    AimHolyUpright(pillars[i], floor + side + Vector3.up * (
                        i < 2 ? 1.62f : 0.94f + 0.16f * (i % 3)), facing
                        * Quaternion.Euler(0f, i == 1 ? 70f : 0f, 0f));
                    float shaftAlpha = i < 2
                        ? 0.29f + opening * .2f
                        : .14f +
                            opening * .14f +
                            .06f * Mathf.Sin(elapsed * 8f + i);
                    TintRune(pillars[i], Color.white, alpha * openingProgress
                        * shaftAlpha);
                }
                // A while loop, not an if, so a long frame emits every mote it is owed. Emission
                // stops 0.7 s before the end, and the non-caster interval is 1.55 times longer.
                while (elapsed >= nextMote && nextMote < duration - 0.7f)
                {
                    EmitHolyMotes(particles, floor, ringRadius,
                        HolyRange(0.05f, 1.41f),
                        HolyRange(0.49f, 1.67f), true);
                    nextMote += HolyRange(0.018f, 0.042f)
                        * (caster ? 1f : 1.55f);
                }
                // At most one cross per frame, every 0.1 to 0.21 s, stopping 0.8 s before the end.
                if (elapsed >= nextCross && elapsed < duration - 0.8f)
                {
                    nextCross = elapsed + HolyRange(.1f, 0.21f);
                    EmitHolyCross(particles, floor, radius *
                        HolyRange(0.32f, 0.91f),
                        HolyRange(.06f, 1.08f),
                        HolyRange(0.17f, caster ? 0.39f : 0.29f));
                }
                yield return null;
            }
            // Removes the whole effect, including a handed-over charge root and its CloseReviveRim
            // child.
            DropHolyRoot(root);
        }

        /// <summary>
        /// Coroutine for the caster's rim closing, parented under the revive root and turned to the
        /// healer's heading. At each of four compass points it places a radial glint and a tangent
        /// glint, plus a core line and a glow line, and fires one particle burst. Over 0.92 s from
        /// the shared start, the four arcs lengthen until they meet.
        /// </summary>
        private IEnumerator CloseReviveRim(Transform anchor,
            Quaternion heading, float finalRadius,
            HolyParticles particles, float start)
        {
            // Four directional ribbons enter together at four compass
            // points, completing the boundary of the seal.
            GameObject rim = NewHolyRoot("Four points of the resurrection seal",
                anchor.position, anchor);
            rim.transform.localRotation = heading;
            MeshRenderer[] marks = new MeshRenderer[8];
            LineRenderer[] cores = new LineRenderer[4];
            LineRenderer[] glows = new LineRenderer[4];
            // SetReviveArc needs at least two points.
            Vector3[] points = new Vector3[33];
            Material energy = EffectHaloMaterial();
            // The width tapers to 0 at both ends of each arc, so adjacent arcs blend where they
            // meet rather than overlapping as hard caps.
            var energyCurve = new AnimationCurve(
                new Keyframe(0f, 0f), new Keyframe(0.11f, .95f),
                new Keyframe(0.5f, 1f), new Keyframe(0.89f, .95f),
                new Keyframe(1f, 0f));
            for (int i = 0; i < 4; i++)
            {
                float angle = i * 1.5707964f;
                Vector3 outward = new Vector3(
                    Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                for (int end = 0; end < 2; end++)
                {
                    // Even slots hold the larger radial glint, and odd slots the smaller glint
                    // that runs along the rim's tangent.
                    MeshRenderer mark = marks[i * 2 + end] = NewRunePlane(
                        rim.transform, "healer-field-rim-glint", false);
                    if (mark)
                    {
                        Vector3 along = end == 0
                            ? outward : Vector3.Cross(Vector3.up,
                                outward);
                        mark.transform.localRotation = Quaternion.LookRotation(
                            along, Vector3.up);
                        mark.transform.localScale = end == 0
                            ? new Vector3(.14f, 1f, 0.37f)
                            : new Vector3(0.07f, 1f, 0.19f);
                    }
                }
                if (energy)
                {
                    LineRenderer core = cores[i] = NewEnergyLine(
                        rim.transform, energy, 0.021f);
                    LineRenderer glow = glows[i] = NewEnergyLine(
                        rim.transform, energy, 0.095f);
                    core.widthCurve = glow.widthCurve = energyCurve;
                    core.endColor = new Color(1f, 0.94f, 0.76f);
                    core.startColor = core.endColor;
                    glow.endColor = new Color(1f, 0.67f, 0.24f);
                    glow.startColor = glow.endColor;
                }
                // Each burst is fired once at setup, at the charge radius, where the seal's edge
                // is before it opens.
                EmitReviveRimBurst(particles, anchor.position,
                    heading * outward, ReviveChargeRadius);
            }
            bool joined = false;
            // The rim ends when its parent root is dropped or after 0.92 seconds.
            while (rim && rim.activeInHierarchy)
            {
                float elapsed = Time.unscaledTime - start;
                if (elapsed >= .92f) break;
                float opening = OpeningReviveRimRadius(finalRadius,
                    elapsed);
                // Alpha starts at 0.42, reaches 1 by 0.036 s, then fades to 0 between 0.12 s and
                // 0.92 s, which is when the loop ends anyway.
                float alpha = Mathf.SmoothStep(.42f, 1f,
                    elapsed / 0.036f)
                    * (1f - Mathf.SmoothStep(0f, 1f,
                        (elapsed - 0.12f) / 0.8f));
                // The lines brighten from 0.16 to 1 over 0.083 s and are gone by 0.48 s. After
                // that they are disabled and no longer rebuilt.
                float coreAlpha = Mathf.SmoothStep(0.16f, 1f,
                    elapsed / 0.083f) * (1f - Mathf.SmoothStep(0f, 1f,
                        (elapsed - 0.24f) / 0.24f));
                // Each arc grows from 0.13 rad to π/2 on the opening curve. At 0.24 s the curve
                // reaches 1, so the four quarter arcs centred on the compass points join into a
                // full circle.
                float length = Mathf.Lerp(0.13f, 1.5707964f,
                    ReviveRimOpening(elapsed));
                for (int i = 0; i < 4; i++)
                {
                    float angle = i * 1.5707964f;
                    Vector3 at = new Vector3(
                        Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    for (int end = 0; end < 2; end++)
                    {
                        MeshRenderer mark = marks[i * 2 + end];
                        if (mark)
                        {
                            mark.transform.localPosition = at * opening +
                                Vector3.up * (0.029f + end * 0.002f);
                            TintRune(mark, Color.white,
                                alpha * (end == 0 ? 1f : 0.72f));
                        }
                    }
                    if (cores[i] is LineRenderer core &&
                        glows[i] is LineRenderer glow)
                    {
                        core.enabled = glow.enabled = coreAlpha > 0f;
                        if (core.enabled)
                        {
                            SetReviveArc(points, opening, 0.026f,
                                angle - length * 0.5f, length);
                            UpdateEnergyLine(core, points, coreAlpha, 1.12f);
                            UpdateEnergyLine(glow, points,
                                coreAlpha * .56f);
                        }
                    }
                }
                // Fires once, at 0.24 s, when the arcs have just closed. It puts a small puff of
                // motes at each of the four seams halfway between compass points.
                if (!joined && elapsed >= 0.24f)
                {
                    joined = true;
                    for (int i = 0; i < 4; i++)
                    {
                        float angle = (i + 0.5f) * 1.5707964f;
                        Vector3 at = rim.transform.TransformPoint(
                            new Vector3(Mathf.Cos(angle) * opening,
                                0.05f, Mathf.Sin(angle) * opening));
                        EmitHolyMotes(particles, at, .055f, 0f,
                            1.2f, true);
                    }
                }
                yield return null;
            }
            if (rim) UnityEngine.Object.Destroy(rim);
        }

        /// <summary>
        /// Emits from a point on the rim at the given radius along outward, 0.049 above center.
        /// Five star sparks rise at 2.3 to 3.5 and drift outward with a random tangent spread.
        /// Eight dust motes alternate between the two tangent directions, so the burst splits
        /// evenly along the rim. particles must not be null; only its Stars and Dust members are
        /// tested.
        /// </summary>
        private void EmitReviveRimBurst(HolyParticles particles,
            Vector3 center, Vector3 outward, float radius)
        {
            Vector3 ring = Vector3.Cross(Vector3.up, outward);
            Vector3 at = center + outward * radius + Vector3.up * 0.049f;
            if (particles.Stars)
            {
                for (int i = 0; i < 5; i++)
                {
                    Vector3 origin = at + ring * HolyRange(-0.09f, 0.09f);
                    Vector3 velocity = Vector3.up *
                            HolyRange(2.3f, 3.5f) +
                        outward * HolyRange(0.24f, .95f) +
                        ring * HolyRange(-0.85f, 0.85f);
                    Emit(particles.Stars, origin, velocity,
                        new Color(1f, 0.96f, 0.78f),
                        HolyRange(0.036f, 0.067f),
                        HolyRange(0.38f, 0.66f));
                }
            }
            if (particles.Dust)
            {
                for (int i = 0; i < 8; i++)
                {
                    float side = i % 2 == 0 ? -1f : 1f;
                    Vector3 origin = at + ring * (side *
                        HolyRange(0.02f, 0.17f));
                    Vector3 velocity = ring * (side * HolyRange(0.74f, 1.8f))
                        + outward * HolyRange(.18f, 0.7f)
                        + Vector3.up * HolyRange(0.34f, 1.1f);
                    Emit(particles.Dust, origin, velocity,
                        new Color(1f, 0.76f, 0.4f, 0.85f),
                        HolyRange(0.016f, 0.034f), HolyRange(0.3f, 0.58f));
                }
            }
        }
    }
}
