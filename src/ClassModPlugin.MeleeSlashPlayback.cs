/*
 * Plays the client-side visuals for a melee slash and its hits, and keeps them up to date each
 * frame. PlayMeleeSlash builds a MeleeSlashVisual, adds it to meleeSlashes and marks it as
 * dashCutVisual. UpdateMeleeVisuals then redraws it through an opening sweep phase (the first .4
 * s) and a movement phase along the dash route, and removes it after 1.12 s. PlayDashCut queues
 * hits into the live slash while it lasts, so they burst when the cut reaches them; otherwise it
 * spawns a standalone impact. Shared materials, the mesh and the ember audio clip are created
 * lazily and destroyed in ReleaseMeleeVisuals.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace RepoClassMod;

public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
{
    /// <summary>
    /// Returns null when the material is missing, so callers must check the result. The alpha
    /// gradient depends on gradual: with it, particles fade in from .06 to full at 18% of their
    /// life. Without it, they start almost opaque at .98. In both cases they reach zero at the end
    /// of their life.
    /// </summary>
    private ParticleSystem NewSlashEmitter(Transform parent, string label, Material material, int count, bool gradual = false)
    {
        if (!material) return null;
        var emitter = NewFireEmitter(label, parent.position, material);
        emitter.transform.SetParent(parent, true);
        var main = emitter.main;
        main.maxParticles = count;
        // Scaled time makes these particles slow down and pause with Time.timeScale.
        main.useUnscaledTime = false;
        var fade = emitter.colorOverLifetime;
        var gradient = new Gradient();
        gradient.SetKeys(new[]
        {
            new GradientColorKey(Color.white, 0),
            new GradientColorKey(Color.white, 1),
        }, new[]
        {
            new GradientAlphaKey(gradual ? .06f : .98f, 0),
            new GradientAlphaKey(gradual ? 1f : .95f, .18f),
            new GradientAlphaKey(gradual ? .33f : .48f, .58f),
            new GradientAlphaKey(0, 1),
        });
        fade.color = gradient;
        return emitter;
    }

    /// <summary>
    /// The first burst sits at a fixed point near the blade's leading edge. Sparks fan around the
    /// aim and are split between the fast Streaks emitter and the slower Embers emitter. A missing
    /// emitter just skips its share of sparks.
    /// </summary>
    private void EmitSlashOpeningBurst(MeleeSlashVisual visual)
    {
        ref var slash = ref visual.Particles;
        var sweep = visual.Sweep;
        var center = visual.Route.Points[0];
        // The aim is horizontal and normalized in PlayMeleeSlash, so this cross product is a
        // non-zero sideways vector.
        var sideDirection = Vector3.Cross(Vector3.up, visual.Aim);
        var leadingEdge = sweep.TransformPoint(SlashSweepPoint(.09f, -.15f, .08f));
        EmitSlashPointFlash(slash, leadingEdge, .72f);

        for (var spark = 0; spark < 30; spark++)
        {
            // Sparks 0, 3, ..., 27 are cutters, so 10 of the 30 go to Streaks and 20 go to Embers.
            var cutter = spark % 3 == 0;
            var emitter = cutter ? slash.Streaks : slash.Embers;
            if (!emitter) continue;
            // Each spark's angle advances by a fixed step of about 2.4 radians, so consecutive
            // sparks point in widely different directions around the side/up plane.
            var arc = spark * 2.399963f;
            var direction = sideDirection * Mathf.Cos(arc)
                            + Vector3.up * (Mathf.Sin(arc) * .69f)
                            + visual.Aim * MeleeVisualRange(-.42f, .42f);
            // Sparks 0, 5, ..., 25 are white: six of the thirty.
            var color = spark % 5 == 0 ? SlashWhite : SlashSparkRed;
            var speed = cutter ? MeleeVisualRange(4.4f, 9.3f) : MeleeVisualRange(.8f, 5f);
            Emit(emitter,
                leadingEdge + direction * MeleeVisualRange(.008f, .12f),
                direction * speed,
                color,
                MeleeVisualRange(.024f, cutter ? .055f : .069f),
                MeleeVisualRange(.15f, .28f));
        }

        // Dust is only raised when ground is found within half a metre of the route start, so
        // mid-air slashes throw no dust.
        if (slash.Dust && MeteorTerrain.TryGroundEffectFloor(center, out var floor)
            && Mathf.Abs(center.y - floor.point.y) < .5f)
        {
            var dust = new Color(.57f, .28f, .23f, .37f);
            for (var mote = 0; mote < 11; mote++)
            {
                var offset = sideDirection * MeleeVisualRange(-1.05f, 1.08f)
                             + visual.Aim * MeleeVisualRange(-.76f, .4f);
                Emit(slash.Dust,
                    floor.point + offset + Vector3.up * .065f,
                    offset * MeleeVisualRange(.3f, 1.1f) + Vector3.up * MeleeVisualRange(.14f, .35f),
                    dust,
                    MeleeVisualRange(.38f, .72f),
                    MeleeVisualRange(.27f, .45f));
            }
        }
    }

    /// <summary>
    /// Maps drawProgress in 0..1 onto 24 samples along the sweep curve. OpeningSamples remembers
    /// how many have been emitted, so each sample fires exactly once across frames. For example,
    /// progress .5 gives 12; if 7 were already emitted, samples 8 to 12 emit now.
    /// </summary>
    private void EmitSlashOpeningSweep(MeleeSlashVisual visual, float drawProgress)
    {
        ref var slash = ref visual.Particles;
        var sampleCount = Mathf.FloorToInt(Mathf.Clamp01(drawProgress) * 24f);
        if (!slash.Streaks || sampleCount <= slash.OpeningSamples) return;
        var sweep = visual.Sweep;
        // The dedicated opening emitter is created on the first call that has samples to emit. It
        // reuses the Streaks material and holds up to 180 particles.
        slash.OpeningStreaks ??= NewSlashStreaks(sweep, "Sparks following the opening blade",
            slash.Streaks.GetComponent<ParticleSystemRenderer>().sharedMaterial, 180);
        if (!slash.OpeningStreaks) return;

        while (slash.OpeningSamples < sampleCount)
        {
            var sample = ++slash.OpeningSamples;
            // Sample 1 lands at progress .045 + .93/24 ≈ .084 and sample 24 at .975, which keeps
            // sparks off the exact curve ends.
            var progress = Mathf.Lerp(.045f, .975f, sample / 24f);
            var point = sweep.TransformPoint(SlashSweepPoint(progress));
            // The local tangent is taken toward a point slightly further along the curve.
            var forward = (sweep.TransformPoint(SlashSweepPoint(progress + .021f)) - point).normalized;
            // The sideways direction is horizontal, pointing outward from the sweep origin to this
            // point.
            var side = point - sweep.position;
            side.y = 0;
            side.Normalize();

            for (var spark = 0; spark < 5; spark++)
            {
                var origin = sweep.TransformPoint(SlashSweepPoint(
                    progress,
                    MeleeVisualRange(-.3f, .16f),
                    MeleeVisualRange(-.025f, .13f)));
                var velocity = forward * MeleeVisualRange(2.7f, 8.4f)
                               + side * MeleeVisualRange(.22f, 2.2f)
                               + Vector3.up * MeleeVisualRange(-.5f, 2.6f);
                // Spark 0 is white, spark 1 is coral and sparks 2 to 4 are red.
                var color = spark switch
                {
                    0 => SlashWhite,
                    1 => SlashCoral,
                    _ => SlashSparkRed,
                };
                Emit(slash.OpeningStreaks, origin, velocity, color,
                    MeleeVisualRange(.026f, spark == 0 ? .065f : .055f),
                    MeleeVisualRange(.14f, .25f));
            }

            // Only sample 17, at progress ≈ .70, gets the extra flash and the ring of 14 sparks.
            if (sample != 17) continue;
            EmitSlashPointFlash(slash, point, 1.24f);
            const int fogGrid = 14;
            for (var fog = 0; fog < fogGrid; fog++)
            {
                var arc = fog * 2.399963f;
                // The ring sparks move forward along the blade plus outward around it in the
                // side/up plane.
                var velocity = forward * MeleeVisualRange(2.2f, 5.4f)
                               + (side * Mathf.Cos(arc) + Vector3.up * Mathf.Sin(arc))
                               * MeleeVisualRange(2.3f, 6.3f);
                Emit(slash.OpeningStreaks,
                    point,
                    velocity,
                    fog % 4 == 0 ? SlashWhite : SlashSparkRed,
                    MeleeVisualRange(.031f, .066f),
                    MeleeVisualRange(.14f, .23f));
            }
        }
    }

    /// <summary>
    /// Spreads 18 samples along the route by motion progress; WakeSamples makes each fire once. For
    /// example, progress .5 means samples up to 9 are emitted. Streak sparks fly backward against
    /// the aim. Embers appear every third sample, and dust every second sample when the floor is
    /// within .4 m.
    /// </summary>
    private void EmitSlashWake(MeleeSlashVisual visual, float progress)
    {
        const int targetSampleDensity = 18;
        var shouldSample = Mathf.FloorToInt(progress * targetSampleDensity);
        ref var particles = ref visual.Particles;
        var normal = Vector3.Cross(Vector3.up, visual.Aim);
        while (visual.WakeSamples < shouldSample)
        {
            var sample = ++visual.WakeSamples;
            var sampleProgress = (float)sample / targetSampleDensity;
            var center = visual.Route.Position(sampleProgress);
            var strike = center + Vector3.up * SlashTraceHeight;
            if (particles.Streaks)
            {
                // The later part of the route gets three streaks per sample instead of two.
                var sparkCount = sampleProgress < .42f ? 2 : 3;
                for (var spark = 0; spark < sparkCount; spark++)
                {
                    // The sideways offset spans -.43 to .43 and the vertical offset -.2 to .31.
                    var offset = normal * MeleeVisualRange(-(.26f + .17f), .43f)
                                 + Vector3.up * MeleeVisualRange(-.2f, .31f);
                    var velocity = -visual.Aim * MeleeVisualRange(3.4f, 7.5f)
                                   + normal * MeleeVisualRange(-(.19f + .12f), .31f)
                                   + Vector3.up * MeleeVisualRange(-.12f, .64f);
                    // WakeSamples was already incremented, so it equals sample here: the first
                    // spark of every third sample is white.
                    var color = spark == 0 && visual.WakeSamples % 3 == 0 ? SlashWhite : SlashSparkRed;
                    color.a = MeleeVisualRange(.76f, 1f);
                    Emit(particles.Streaks,
                        strike + offset,
                        velocity,
                        color,
                        MeleeVisualRange(.026f, .052f),
                        MeleeVisualRange(.14f, .22f));
                }
            }

            if (particles.Embers && visual.WakeSamples % 3 == 0)
                Emit(particles.Embers,
                    strike,
                    -visual.Aim * 1.8f + Vector3.up * MeleeVisualRange(-.24f, .18f + .79f),
                    SlashSparkRed,
                    MeleeVisualRange(.045f, .075f),
                    .26f);

            if (particles.Dust && visual.WakeSamples % 2 == 0
                && MeteorTerrain.TryGroundEffectFloor(center, out var floor)
                && Mathf.Abs(floor.point.y - center.y) < .4f)
            {
                // The side value lies in -.68..+.68. Dust drifts outward to that side at .89 times
                // the offset and backward against the aim.
                var side = MeleeVisualRange(-.42f - .26f, .42f + .26f);
                var normalOffset = normal * side;
                var outward = normalOffset * (.42f + .26f + .21f) - visual.Aim * .64f;
                Emit(particles.Dust,
                    floor.point + normalOffset * .56f + Vector3.up * 0.056f,
                    outward + Vector3.up * .16f,
                    new Color(.46f, .34f, .31f, .28f),
                    MeleeVisualRange(.36f, .67f),
                    MeleeVisualRange(.3f, .47f));
            }
        }
    }

    /// <summary>
    /// The particle count scales with strength but never drops below 44. Strength 1 gives 156, .5
    /// gives 78, and .25 would give 39 but is raised to 44. Cutters go to Streaks with higher speed
    /// and the rest go to Embers.
    /// </summary>
    private void EmitSlashImpact(SlashParticles particles, Vector3 center, Vector3 aim, float strength)
    {
        EmitSlashPointFlash(particles, center, strength);
        var normal = Vector3.Cross(Vector3.up, aim);
        var total = Mathf.Max(44, Mathf.RoundToInt(156 * strength));
        for (var spark = 0; spark < total; spark++)
        {
            var cutter = spark % 3 == 0;
            var emitter = cutter ? particles.Streaks : particles.Embers;
            if (!emitter) continue;
            var arc = spark * 2.399963f;
            var direction = aim * Mathf.Cos(arc) + Vector3.up * (.68f * Mathf.Sin(arc))
                            + normal * MeleeVisualRange(-.28f - .07f, .28f + .07f);
            var origin = center + direction * MeleeVisualRange(.006f, .096f);
            var velocity = direction * (cutter
                ? MeleeVisualRange(4.1f, 10f)
                : MeleeVisualRange(.62f, 5f));
            // The check for 7 runs first, so spark 35 is white, not coral.
            var color = spark % 7 == 0 ? SlashWhite : spark % 5 == 0 ? SlashCoral : SlashSparkRed;
            // Weaker impacts are also dimmer: at strength 0 the alpha is scaled by .78.
            color.a = MeleeVisualRange(.79f, 1f) * Mathf.Lerp(.78f, 1f, strength);
            Emit(emitter,
                origin,
                velocity,
                color,
                MeleeVisualRange(.022f, cutter ? .062f : .07f),
                MeleeVisualRange(.15f, cutter ? .32f : .39f));
        }
    }

    /// <summary>
    /// Emits motionless particles at the centre, with size scaled by strength: a red ember core and
    /// a white star. Each one is skipped if its emitter is missing.
    /// </summary>
    private static void EmitSlashPointFlash(SlashParticles particles, Vector3 center, float strength)
    {
        if (particles.Embers)
            Emit(particles.Embers, center, Vector3.zero,
                new Color(1f, .055f, .03f, .87f),
                .41f * strength, .18f);
        if (particles.Stars)
            Emit(particles.Stars, center, Vector3.zero,
                SlashWhite, .185f * strength, .105f);
    }

    /// <summary>
    /// Starts a slash along the route. It aborts when the route is near zero length, when its
    /// horizontal start-to-end direction is zero, or when no material can be made.
    /// </summary>
    private void PlayMeleeSlash(DashRoute route, PlayerAvatar avatar)
    {
        // Cleared first, so an aborted slash leaves PlayDashCut no stale visual to queue hits
        // into.
        dashCutVisual = null;
        var start = route.Points[0];
        var direction = route.Points[^1] - start;
        direction.y = 0;
        if (route.Total <= .001f || !TryNormalize(ref direction) || !EnsureMeleeVisualMaterial()) return;

        var root = new GameObject("Melee slash and follow-through");
        root.transform.position = start;
        // Slashes from the local player get a dimmer light (3.1 vs 4.2) and a .76 flash factor
        // when drawing.
        var local = avatar && Actor(avatar) == LocalActor;
        var visual = new MeleeSlashVisual(root, route, direction, local);
        BuildSlashGeometry(visual);
        BuildSlashBodyTrail(visual);
        visual.Sweep.position = start;
        // Drops or lifts the sweep toward ground found near the start, clamped to -.65..+.12.
        // Ground .3 m below lowers it .3 m; ground 1 m below lowers it only .65 m.
        if (DashGround(start, start.y + 0.2f, DashMapMask(), out var groundY))
            visual.Sweep.position += Vector3.up * Mathf.Clamp(groundY - start.y, -.65f, .12f);
        visual.Particles = NewSlashParticles(root.transform, true);
        visual.Flash = NewBuffLight(root.transform, "Red slash and contact light", local ? 3.1f : 4.2f);

        if (avatar && avatar.playerAvatarVisuals)
            avatar.playerAvatarVisuals.HeadTiltImpulse(-4.5f);
        meleeSlashes.Add(visual);
        dashCutVisual = visual;
        // Drawing at age 0 right away shows the slash before the next update and sets up the first
        // sweep samples.
        DrawMeleeSlash(visual, 0);
        EmitSlashOpeningBurst(visual);
    }

    /// <summary>
    /// Runs every frame through UpdateMeleeVisuals. It walks backward so RemoveAt does not skip
    /// entries. A slash is removed when combat ends, when the active scene changes, or after 1.12
    /// s.
    /// </summary>
    private void UpdateMeleeSlashes()
    {
        if (meleeSlashes.Count == 0) return;
        var combat = CombatAvailable;
        var scene = (int)SceneManager.GetActiveScene().handle;
        for (var index = meleeSlashes.Count - 1; index >= 0; index--)
        {
            var visual = meleeSlashes[index];
            var age = Time.time - visual.Started;
            if (!combat || scene != visual.Scene || age >= .18f + .94f)
            {
                // Clearing this stops PlayDashCut from queuing hits into a slash that has been
                // torn down.
                if (dashCutVisual == visual) dashCutVisual = null;
                ReleaseSlashOpening(visual);
                RemoveMeleeRoot(visual.Root);
                meleeSlashes.RemoveAt(index);
            }
            else DrawMeleeSlash(visual, age);
        }
    }

    /// <summary>
    /// Draws one frame of a slash at the given age. For the first .4 s only the sweep animates.
    /// After that the cut and body trail follow the route, wake particles spawn and queued hits
    /// fire. The light and the fading hit lines update in both phases.
    /// </summary>
    private void DrawMeleeSlash(MeleeSlashVisual visual, float age)
    {
        var opening = age < .4f;
        // Eases from 0 to 1 over .16 s; at age .08, 1 - .5^1.4 ≈ .62.
        var appear = 1 - Mathf.Pow(1 - Mathf.Clamp01(age / .16f), 1.4f);
        // SmoothStep clamps its input, so fade stays at 1 until age .22 and then falls to 0 over
        // SlashBodyTrailRelease.
        var fade = 1 - Mathf.SmoothStep(0, 1, (age - .18f - .04f) / SlashBodyTrailRelease);
        // The activeSelf check means the sweep is hidden and its opening resources released only
        // once, on the first frame after .4 s.
        if (visual.Sweep.gameObject.activeSelf)
        {
            if (!opening)
            {
                visual.Sweep.gameObject.SetActive(false);
                ReleaseSlashOpening(visual);
            }
            else
            {
                visual.Sweep.localRotation = Quaternion.LookRotation(visual.Aim)
                                             * Quaternion.Euler(0, Mathf.Lerp(-7f, 7f, appear), 0);
                visual.Sweep.localScale = Vector3.one * Mathf.Lerp(.97f, 1.07f, appear);
                DrawSlashOpening(visual, appear, fade);
                EmitSlashOpeningSweep(visual, appear);
            }
        }

        var movementAge = Mathf.Max(0, age - .4f);
        // A non-negative MotionProgress from the route wins. Otherwise progress is timed: at age
        // .48, movementAge .08 gives .5.
        var progress = visual.Route.MotionProgress >= 0 ? visual.Route.MotionProgress : Mathf.Clamp01(movementAge / .16f);
        if (!opening)
        {
            var visibleAge = movementAge;
            if (visual.Route.MotionProgress >= 0)
            {
                // With tracked motion, progress is mapped onto the same .16 s timeline (progress
                // .5 gives .08). Time since the motion completed is added once progress reaches 1.
                var completionAge = progress >= 1
                    ? Mathf.Max(0, Time.time - visual.Route.MotionCompletedAt)
                    : 0;
                visibleAge = progress * .16f + completionAge;
            }
            DrawSlashCut(visual, visibleAge, progress);
            DrawSlashBodyTrail(visual, visibleAge, progress);
            if (progress > 0)
            {
                EmitSlashWake(visual, progress);
                // The index only advances past hits that stay queued, because RemoveAt shifts the
                // next hit into the current slot.
                for (var pending = 0; pending < visual.PendingHits.Count;)
                {
                    var (center, aim, hitProgress) = visual.PendingHits[pending];
                    // A hit fires once progress reaches its hitProgress. A hit queued with null
                    // progress has 0, so it fires on the first frame with progress above 0.
                    if (progress < hitProgress) pending++;
                    else
                    {
                        visual.PendingHits.RemoveAt(pending);
                        // The current age becomes the contact age, and the hit-line fade and the
                        // contact light both measure from it.
                        AddSlashContact(visual, center, aim, age);
                    }
                }
            }
        }
        foreach (var (line, contactAge) in visual.HitLines)
            PaintSlashTrace(line, Mathf.Clamp01(1 - ((age - contactAge) / SlashBodyTrailRelease)), false);

        var flash = visual.Flash;
        var power = visual.Local ? 0.76f : 1f;
        if (opening)
        {
            var line = Mathf.Lerp(.07f, .91f, appear);
            flash.transform.position = visual.Sweep.TransformPoint(SlashSweepPoint(line, -0.18f, 0.1f));
            flash.color = Color.Lerp(SlashRed, SlashCoral, .24f);
            // The accent peaks at appear .5, so the light is brightest mid-sweep: 1.8 + 4.1 before
            // the power and fade factors.
            var accent = Mathf.Sin(appear * Mathf.PI);
            flash.intensity = power * fade * (1.8f + 4.1f * accent);
            // Returning here skips the movement-phase light logic during the opening.
            return;
        }

        // The moving glow starts at 3.2 and decays fast: after .1 s it is 3.2·e^-0.9 ≈ 1.3.
        var movingEmber = Mathf.Exp(-movementAge * 9f) * 3.2f;
        // A negative LastContactAge counts as no contact. Otherwise the hold starts at 6.2 and
        // after .05 s is ≈ 2.28.
        var contactHold = visual.LastContactAge < 0
            ? 0
            : Mathf.Exp(-(age - visual.LastContactAge) * 20f) * 6.2f;
        // The light sits on the last contact while its hold outweighs the moving glow, and
        // otherwise rides the route at trace height.
        flash.transform.position = contactHold > movingEmber
            ? visual.LastContact
            : visual.Route.Position(progress) + Vector3.up * SlashTraceHeight;
        // The colour is fully coral-blended once contactHold reaches about 5.56.
        flash.color = Color.Lerp(SlashRed, SlashCoral, Mathf.Clamp01(contactHold * .18f));
        flash.intensity = power * Mathf.Max(movingEmber, contactHold);
    }

    /// <summary>
    /// Non-echo traces fade from white at full opacity to 94% at the end. Echo traces use a
    /// coral-leaning red that ends at 55%. Both get a red halo of matching opacity.
    /// </summary>
    private static void PaintSlashTrace(LineRenderer line, float opacity, bool echo)
    {
        var start = echo ? Color.Lerp(SlashRed, SlashCoral, .76f) : SlashWhite;
        start.a = opacity;
        line.startColor = start;
        line.endColor = new Color(start.r, start.g, start.b, opacity * (echo ? .55f : .94f));
        var halo = SlashRed;
        halo.a = opacity;
        TintEffectHalo(line, halo, echo ? .55f : .94f, echo);
    }

    /// <summary>
    /// Rejects a non-finite origin (its squared length is NaN or infinite), a zero aim, or a
    /// missing material. A live slash from the same scene younger than 1.12 s takes the hit into
    /// its queue. Otherwise a short-lived standalone impact is spawned.
    /// </summary>
    private void PlayDashCut(Vector3 origin, Vector3 aim, float? progress)
    {
        if (!float.IsFinite(origin.sqrMagnitude) || !TryNormalize(ref aim) || !EnsureMeleeVisualMaterial()) return;
        var center = origin + Vector3.up * SlashTraceHeight;
        if (dashCutVisual is { } initiating
            && initiating.Scene == (int)SceneManager.GetActiveScene().handle
            && Time.time - initiating.Started < .18f + .94f)
        {
            initiating.PendingHits.Add((center, aim, progress ?? 0));
            return;
        }
        var root = new GameObject("Melee cut impact");
        root.transform.position = center;
        EmitSlashImpact(NewSlashParticles(root.transform, false), center, aim, 1);
        // The standalone impact root destroys itself after .56 s, which ends its particles too.
        Destroy(root, .56f);
    }

    /// <summary>
    /// Records the contact for the light and bursts particles. It then adds a short tapered line
    /// through the contact along the aim, which fades in DrawMeleeSlash.
    /// </summary>
    private void AddSlashContact(MeleeSlashVisual visual, Vector3 center, Vector3 aim, float age)
    {
        visual.LastContact = center;
        visual.LastContactAge = age;
        // Each extra hit weakens the next: 0 lines gives 1, 1 gives ≈ .85, and 5 gives 1/√3 ≈ .58.
        var strength = 1 / Mathf.Sqrt(1 + visual.HitLines.Count * .4f);
        EmitSlashImpact(visual.Particles, center, aim, strength);
        // MeleeLine works in local space, so the root position is subtracted. The root is only
        // ever positioned, never rotated or scaled, so this offset maps world points exactly. The
        // line runs from .4 m behind the contact to .48 m ahead of it.
        var start = center - aim * .4f - visual.Root.transform.position;
        var end = center + aim * .48f - visual.Root.transform.position;
        var hitPoints = new[] { start, end };
        var hit = MeleeLine(visual.Root.transform, .025f, hitPoints);
        hit.sortingOrder = 4;
        hit.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        hit.receiveShadows = false;
        // The line is thin at both ends and full width in the middle.
        hit.widthCurve = new AnimationCurve(
            new Keyframe(0, .1f),
            new Keyframe(.5f, 1),
            new Keyframe(1, .1f));
        AddEffectHalo(hit, hitPoints, 4.2f);
        PaintSlashTrace(hit, 1, false);
        visual.HitLines.Add((hit, age));
    }

    /// <summary>
    /// Returns a uniform value in [min, max), since NextDouble lies in [0, 1). Swapped bounds still
    /// work because Lerp just runs the other way.
    /// </summary>
    private float MeleeVisualRange(float min, float max) => Mathf.Lerp(min, max, (float)meleeVisualRandom.NextDouble());

    /// <summary>
    /// Clears all buffs and records the scene when combat is off or the scene has changed. Avatars
    /// to drop are gathered in a separate list so the dictionary is not changed while it is
    /// enumerated. Then every live melee owner's buff is refreshed, with SkillUntil set to 0 when
    /// the owner has no state.
    /// </summary>
    private void UpdateMeleeBuffVisuals()
    {
        var scene = (int)SceneManager.GetActiveScene().handle;
        if (!CombatAvailable || scene != meleeVisualScene)
        {
            ClearMeleeBuffs();
            meleeVisualScene = scene;
        }
        if (!CombatAvailable) return;
        foreach (var avatar in meleeBuffVisuals.Keys)
            if (!Alive(avatar) || roster.RoleOf(Actor(avatar)) != Role.Melee || FindActor(Actor(avatar)) != avatar)
                expiredMeleeBuffVisuals.Add(avatar);
        foreach (var avatar in expiredMeleeBuffVisuals) ClearMeleeBuff(avatar);
        expiredMeleeBuffVisuals.Clear();
        foreach (var owner in roster.OwnersOf(Role.Melee))
        {
            var avatar = FindActor(owner);
            if (Alive(avatar)) UpdateMeleeBuff(avatar, GetState(owner)?.SkillUntil ?? 0);
        }
    }

    /// <summary>
    /// Creates the shared line material once, using a second shader if the first is absent. It
    /// returns false when neither shader exists or is supported, and callers then skip drawing.
    /// </summary>
    private bool EnsureMeleeVisualMaterial()
    {
        if (meleeVisualMaterial) return true;
        var shader = Shader.Find("Sprites/Default")
                     ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended");
        if (!shader || !shader.isSupported) return false;
        meleeVisualMaterial = new Material(shader)
        {
            name = "Melee red energy",
            mainTexture = Texture2D.whiteTexture,
        };
        return true;
    }

    /// <summary>
    /// Called once per frame; it updates slashes, then pull dashes, then buffs.
    /// </summary>
    private void UpdateMeleeVisuals()
    {
        UpdateMeleeSlashes();
        UpdateMeleePullDashes();
        UpdateMeleeBuffVisuals();
    }

    /// <summary>
    /// Scatters sparks on a horizontal ring from .08 to radius, lifted .08 to .32 m. Their velocity
    /// is outward and upward, scaled by force. Every fourth spark is hot, other even ones red and
    /// odd ones orange.
    /// </summary>
    private void EmitMeleeSparks(ParticleSystem sparks, Vector3 center, int count, float radius, float force)
    {
        for (var index = 0; index < count; index++)
        {
            var angle = MeleeVisualRange(0, Mathf.PI * 2);
            var direction = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
            var origin = center + direction * MeleeVisualRange(.08f, radius) + Vector3.up * MeleeVisualRange(.08f, .32f);
            var velocity = direction * MeleeVisualRange(.3f, 1f) * force + Vector3.up * MeleeVisualRange(.5f, 1.6f) * force;
            Emit(sparks,
                origin,
                velocity,
                index % 4 == 0 ? MeleeHot : index % 2 == 0 ? MeleeRed : MeleeOrange,
                MeleeVisualRange(.035f, .16f),
                MeleeVisualRange(.18f, .43f));
        }
    }

    /// <summary>
    /// Builds 51 points along a circle in the XZ plane from start to start+sweep degrees, rising
    /// linearly by rise. For example, start 0 and sweep 90 puts point 25 at 45°, halfway up the
    /// rise.
    /// </summary>
    private static Vector3[] MeleeArc(float radius, float y, float start, float sweep, float rise)
    {
        var points = new Vector3[51];
        for (var index = 0; index <= 50; index++)
        {
            var amount = index / 50f;
            var angle = (start + sweep * amount) * Mathf.Deg2Rad;
            points[index] = new Vector3(
                radius * Mathf.Cos(angle),
                y + amount * rise,
                radius * Mathf.Sin(angle));
        }
        return points;
    }

    private static Transform MeleeNode(Transform parent, string name)
    {
        var node = new GameObject(name).transform;
        // Passing false keeps the node's local transform at identity under the parent.
        node.SetParent(parent, false);
        return node;
    }

    /// <summary>
    /// Uses local space and the shared meleeVisualMaterial, so EnsureMeleeVisualMaterial must have
    /// succeeded first.
    /// </summary>
    private LineRenderer MeleeLine(Transform parent, float width, params Vector3[] points)
    {
        var line = MeleeNode(parent, "Energy line").gameObject.AddComponent<LineRenderer>();
        line.sharedMaterial = meleeVisualMaterial;
        line.useWorldSpace = false;
        line.widthMultiplier = width;
        line.positionCount = points.Length;
        line.numCornerVertices = 2;
        line.SetPositions(points);
        return line;
    }

    /// <summary>
    /// The end alpha is 35% of the start alpha. Color is a struct, so the caller's value is
    /// unchanged.
    /// </summary>
    private static void TintMeleeLine(LineRenderer line, Color color, float alpha)
    {
        color.a = alpha;
        line.startColor = color;
        color.a *= .35f;
        line.endColor = color;
    }

    private void RemoveMeleeRoot(GameObject root)
    {
        if (!root) return;
        // Deactivating first hides the root at once, since Destroy only takes effect at the end of
        // the frame.
        root.SetActive(false);
        Destroy(root);
    }

    /// <summary>
    /// Tears down every live effect and resets dashCutVisual, but keeps the shared materials and
    /// mesh for reuse.
    /// </summary>
    private void ClearMeleeVisuals()
    {
        ClearMeleeBuffs();
        ClearMeleePullDashes();
        foreach (var visual in meleeSlashes)
        {
            ReleaseSlashOpening(visual);
            RemoveMeleeRoot(visual.Root);
        }
        meleeSlashes.Clear();
        dashCutVisual = null;
    }

    /// <summary>
    /// After Destroy these fields compare false under Unity's null check, so the lazy creators
    /// build the assets again when next needed.
    /// </summary>
    private void ReleaseMeleeVisuals()
    {
        ClearMeleeVisuals();
        ReleaseMeleeBuffSparkAssets();
        ReleaseMeleeSlashTraceMaterial();
        if (meleeVisualMaterial) Destroy(meleeVisualMaterial);
        if (meleeBuffEmberMaterial) Destroy(meleeBuffEmberMaterial);
        if (meleeSlashMesh) Destroy(meleeSlashMesh);
    }

    private AudioClip MeteorEmberCue()
    {
        // The ember clip is synthesized on first use and cached afterwards.
        if (!meteorEmberSound)
            meteorEmberSound = MakeCastClip("Meteor ember crackle", BuildMeteorEmberSamples());
        return meteorEmberSound;
    }

    /// <summary>
    /// Plays the ember crackle as a 3D sound after .3 s. It is at full volume within 10 m, fades
    /// linearly to silence at 30 m, and has no doppler. The return value is .3 plus the clip
    /// length, the time until playback ends.
    /// </summary>
    private float PlayMeteorEmberSound(GameObject sound, int ownerActor)
    {
        var clip = MeteorEmberCue();
        var audio = sound.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        audio.spatialBlend = 1;
        audio.rolloffMode = AudioRolloffMode.Linear;
        audio.minDistance = 10;
        audio.maxDistance = 30;
        audio.dopplerLevel = 0;
        SetSkillAudioVolume(audio, 0.77f, false, ownerActor);
        audio.clip = clip;
        audio.PlayDelayed(0.3f);
        return 0.3f + clip.length;
    }
}
