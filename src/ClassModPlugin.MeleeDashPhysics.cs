/*
 * Implements ultimate activation for each role, the host's throttled world tick, procedurally
 * synthesized dark-spell and meteor audio, and the physics helpers behind the melee dash. The host
 * tick runs at most every 0.1 s. It reapplies strength to remote players, ends expired toggles,
 * picks one taunting tank per room and advances healer casts. Audio cues are built as 22050 Hz
 * float sample arrays from fixed-seed noise, so a given cue and stage always produce the same
 * clip. Dash helpers trace a capsule through the map with casts and downward rays, lift the body
 * over steps of up to 0.3 m, and steer a held cart toward a route-offset target. While the dash
 * runs, collisions between the dasher and the object it holds are ignored.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoClassMod;

public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks {
    /// <summary>
    /// Returns a user-facing refusal string when the ultimate cannot fire, and null otherwise.
    /// Melee hands off entirely to Dash, so the sync, effect and notification after the switch run
    /// only for Tank and RangedSupport.
    /// </summary>
    private string UseUltimate(int actor, PlayerAvatar player, CombatState state, double now, float energy, Vector3 aim) {
        // The cooldown is checked before the role, so every role is gated by the same
        // UltimateReady timestamp.
        if (now < state.UltimateReady) return "궁극기 재사용 대기 중";
        switch (state.Role) {
        case Role.Tank: {
            var own = RoomAt(player.transform.position);
            // Fails when the tank stands in no room volume, or when no other living player shares
            // that room volume.
            if (!own || !SemiFunc.PlayerGetList().Exists(other => other && other != player && Alive(other) && RoomAt(other.transform.position) == own)) return "같은 방에 살아 있는 동료가 있을 시 발동 가능";
            // Activation lasts 15 s and the 240 s cooldown counts from activation. UpdateHostWorld
            // keeps re-taunting while UltimateUntil is in the future.
            state.UltimateUntil = now + 15.0; state.UltimateReady = now + 240.0; Taunt(player); break;
        }
        case Role.RangedSupport:
            // The stealth-broken flag is only reset when the caster is this client's own actor.
            if (actor == LocalActor) localStealthBroken = false;
            // Lasts 30 s with a 180 s cooldown. Enemies currently targeting the player are cleared
            // at activation.
            state.UltimateUntil = now + 30.0; state.UltimateReady = now + 180.0; ClearEnemyTargets(player); break;
        case Role.Melee: return Dash(actor, player, state, now, energy, aim);
        default: return null;
        }
        // State is synced before the effect is published and the hint is sent.
        SyncState(actor, state);
        PublishClassEffect(state.Role == Role.Tank ? ClassEffect.Taunt : ClassEffect.Stealth, player.transform.position, ownerActor: actor);
        NotifyAbility(actor, AbilityHint.Ultimate); return null;
    }

    /// <summary>
    /// Host-side periodic update, throttled to 10 Hz by nextWorldTick.
    /// </summary>
    private void UpdateHostWorld(double now) {
        if (now < nextWorldTick) return;
        // The next tick is scheduled from now rather than from the previous tick, so a late frame
        // delays later ticks instead of triggering catch-up ticks.
        nextWorldTick = now + 0.1;
        if (HasActiveBarrier()) RefreshBarrierMonsters();
        // Strength is reapplied to every non-local player from their current role on each tick,
        // but only while room is set.
        if (room != null) foreach (var player in SemiFunc.PlayerGetList()) if (player && Actor(player) != LocalActor) ApplyStrength(player, RoleFor(player));
        // Allocated lazily and only when some tank taunt is active. It maps each room to the one
        // tank whose taunt is applied there.
        Dictionary<RoomVolume, (PlayerAvatar Tank, double End, int Actor)> tauntTargets = null;
        foreach (var item in combat) {
            var state = item.Value;
            // Skips combat entries whose stored role no longer matches the roster, so stale state
            // after a role change does nothing.
            if (roster.RoleOf(item.Key) != state.Role) continue;
            var player = FindActor(item.Key);
            // A toggle ends when its lease runs out or its owner is no longer alive or found.
            if (state.Toggle && (now >= state.Lease || !Alive(player))) StopToggle(item.Key, state, now, false);
            if (state.Role == Role.Tank && now < state.UltimateUntil && Alive(player)) {
                var room = RoomAt(player.transform.position);
                if (room) {
                    tauntTargets ??= new();
                    // The later-ending taunt wins, and on an exact tie the lower actor number
                    // wins. Example: tanks 3 and 5 both ending at 120.0 in one room give actor 3;
                    // if actor 5 ends at 121.0, actor 5 wins.
                    if (!tauntTargets.TryGetValue(room, out var current) || state.UltimateUntil > current.End || (state.UltimateUntil == current.End && item.Key < current.Actor)) tauntTargets[room] = (player, state.UltimateUntil, item.Key);
                }
            }
            if (state.Role == Role.Healer) {
                UpdateReviveCast(item.Key, player, state, now);
                // Healing-field contact is only checked while the skill window is open and the
                // healer is alive.
                if (now < state.SkillUntil && Alive(player)) CheckHealingFieldContact(player);
            }
        }
        // Taunts are applied after the loop, once per room, so overlapping tanks in one room never
        // taunt against each other.
        if (tauntTargets != null)
            foreach (var target in tauntTargets.Values) Taunt(target.Tank);
        UpdateSpellAggro(now);
    }

    #region Stage-matched native dark spell
    /// <summary>
    /// Durations: Charge 2 s; Release 1.25 s at stage 4, 0.76 s at stage 2, otherwise 2.3 s;
    /// Descent 2.55 s; other cues 0.78 s at stage 2, otherwise 1.62 s. For example, 1.62 s gives
    /// 35721 samples.
    /// </summary>
    private static AudioClip MakeDarkCue(DarkCue cue, int stage) {
        var seconds = cue == DarkCue.Charge ? 2f : cue == DarkCue.Release ? (stage == 4 ? 1.25f : stage == 2 ? 0.76f : 2.3f) : cue == DarkCue.Descent ? 2.55f : stage == 2 ? 0.78f : 1.62f;
        var samples = new float[(int)(22050f * seconds)];
        // The seed depends only on the cue, so the noise is identical across stages of the same
        // cue.
        var seed = 5616556u + (uint)cue;
        float diffusion = 0, roughness = 0, phase = 0;
        for (var i = 0; i < samples.Length; i++) {
            var time = i / 22050f;
            var normalized = time / seconds;
            // Charge is a pure sum of sine tones with no noise and no envelope.
            if (cue == DarkCue.Charge) {
                samples[i] = 0.29f * Tone(47f, time) + .14f * Tone(71.5f, time) + 0.11f * Tone(99f, time) * (0.65f + 0.35f * Tone(1.5f, time)) + 0.09f * Tone(142.5f, time);
            } else {
                var raw = SpellNoise(ref seed);
                // Two one-pole low-pass filters on the same noise; diffusion follows more slowly
                // (0.018) than roughness (0.075).
                diffusion += (raw - diffusion) * 0.018f; roughness += (raw - roughness) * 0.075f;
                // Mathf.Lerp clamps t, so Impact finishes its downward sweep in the first third of
                // the clip and then holds 37 Hz. Descent rises from 35 to 70 Hz quadratically.
                // Other cues fall from 122 to 59 Hz, or from 67 to 38 Hz at stage 8.
                var frequency = cue == DarkCue.Impact ? Mathf.Lerp(stage == 2 ? 76f : 62f, 37f, normalized * 3f) :
                    cue == DarkCue.Descent ? Mathf.Lerp(35f, 70f, normalized * normalized) :
                    Mathf.Lerp(stage == 8 ? 67f : 122f, stage == 8 ? 38f : 59f, normalized);
                // Phase is accumulated per sample, so the changing frequency never makes the
                // waveform jump.
                phase += Mathf.PI * 2f * frequency / 22050f;
                var modulation = .43f * Mathf.Sin(phase) + 0.22f * Mathf.Sin(phase * 1.47f + roughness) + 0.12f * Mathf.Sin(phase * 2.09f + diffusion * 2f);
                // Stays at 1 until 60% of the clip, then eases to 0 at the end; SmoothStep clamps
                // out-of-range input.
                var decay = 1f - Mathf.SmoothStep(0f, 1f, (normalized - 0.6f) / 0.4f);
                // Impact reaches full level in about 1/160 s and then decays exponentially, faster
                // at stage 2. Descent fades in over the first fifth and cuts out over the last 2%.
                // Other cues fade in over 0.11 s.
                var envelope = cue == DarkCue.Impact ? Mathf.Clamp01(time * 160f) * Mathf.Exp(-time * (stage == 2 ? 4.1f : 1.75f)) * decay :
                    cue == DarkCue.Descent ? Mathf.SmoothStep(0f, 1f, normalized * 5f) * (1f - Mathf.SmoothStep(0f, 1f, (normalized - 0.98f) / 0.02f)) :
                    Mathf.SmoothStep(0f, 1f, time / 0.11f) * decay;
                samples[i] = (modulation * (0.82f + 0.18f * Tone(7f, time)) + diffusion * 1.36f + roughness * 0.33f) * envelope;
            }
        }
        return MakeCastClip($"Dark spell {cue} {stage}", samples);
    }

    /// <summary>
    /// Builds a 6.3 s clip of six staggered strikes over a swelling low pressure bed; the dark
    /// variant is lower and has an extra pulsing layer.
    /// </summary>
    private static AudioClip MakeMeteorImpactCue(bool dark) {
        var samples = new float[(int)(22050f * 6.3f)];
        // Start times in seconds for each strike, paired by index with the gains below.
        var offsets = new[] { 0f, 0.18f, 0.46f, 0.78f, 1.12f, 1.42f };
        var weights = new[] { 1f, 0.44f, 0.86f, 0.64f, 0.83f, 0.48f };
        var seed = (uint)(dark ? 1863449 : 4638963);
        float diffusion = 0, roughness = 0;
        for (var i = 0; i < samples.Length; i++) {
            var time = i / 22050f;
            var raw = SpellNoise(ref seed);
            diffusion += (raw - diffusion) * 0.024f; roughness += (raw - roughness) * 0.085f;
            float strike = 0;
            for (var orb = 0; orb < offsets.Length; orb++) {
                var age = time - offsets[orb];
                if (age <= 0) continue;
                // The first strike attacks in 14 ms and decays at rate 2.5; later strikes attack
                // in 45 ms and decay at rate 4.1.
                var hit = Mathf.SmoothStep(0, 1, age / (orb == 0 ? 0.014f : 0.045f)) * Mathf.Exp(-age * (orb == 0 ? 2.5f : 4.1f));
                // This value is used directly as a phase in cycles, so its rate of change is the
                // pitch. For the dark cue that is 39 + 45·e^(−5·age), starting near 84 Hz and
                // settling at 39 Hz.
                var frequency = (dark ? 39f : 46f) * age + (dark ? 9f : 12f) * (1f - Mathf.Exp(-age * 5f));
                var body = 0.52f * Mathf.Sin(Mathf.PI * 2f * frequency + diffusion * 1.9f) + 0.24f * Mathf.Sin(Mathf.PI * 2f * frequency * 1.83f + roughness * 1.8f);
                var grit = roughness * 1.1f + diffusion * 1.8f + 0.1f * Tone(dark ? 161f : 186f, age) * Mathf.Exp(-age * 12f);
                strike += (body + grit) * hit * weights[orb];
            }
            // The swell starts at 0.4 s, reaches full level about 0.82 s later, and decays
            // exponentially after 1.25 s.
            var continuing = Mathf.SmoothStep(0, 1, (time - 0.4f) / 0.82f) * Mathf.Exp(-0.72f * Mathf.Max(0f, time - 1.25f));
            var pressure = (diffusion * 2.4f + roughness * 0.48f + 0.11f * Tone(dark ? 37f : 43f, time)) * continuing;
            if (dark) pressure += (0.1f * Tone(57f, time) + 0.08f * Tone(91f, time)) * continuing * (0.7f + 0.3f * Tone(4f, time));
            // A master fade runs from 4.8 s to 6.3 s, so the clip ends at silence.
            samples[i] = (strike + pressure) * (1f - Mathf.SmoothStep(0, 1, (time - 4.8f) / 1.5f));
        }
        return MakeCastClip(dark ? "Dark meteor pressure wave" : "Meteor pressure wave", samples);
    }

    private static float Tone(float hz, float seconds) => Mathf.Sin(Mathf.PI * 2f * hz * seconds);
    /// <summary>
    /// Linear congruential step. The upper 16 bits (0 to 65535) map to roughly −1 to 1.
    /// </summary>
    private static float SpellNoise(ref uint seed) { seed = seed * 1664525u + 1013904223u; return (seed >> 16) / 32767.5f - 1f; }

    /// <summary>
    /// Spawns a temporary 3D source at the launch point, audible from 4 m out to 23 m, and destroys
    /// it 0.1 s after the clip ends. Stage 4 plays lower-pitched and louder than other stages.
    /// </summary>
    private void PlayDarkLaunch(Vector3 origin, int stage, int ownerActor) {
        var clip = CastStageCue(stage, true);
        var source = new GameObject("Dark projectile release").AddComponent<AudioSource>();
        source.transform.position = origin; source.spatialBlend = 1f; source.minDistance = 4f; source.maxDistance = 23f;
        source.pitch = stage == 4 ? 1.31f : 1.47f;
        SetSkillAudioVolume(source, 1f, false, ownerActor); source.PlayOneShot(clip, stage == 4 ? 0.4f : 0.25f); Destroy(source.gameObject, clip.length + 0.1f);
    }

    /// <summary>
    /// Destroys the synthesized dark audio clips; entries that are already destroyed test false and
    /// are skipped.
    /// </summary>
    private void ReleaseDarkAudio() {
        if (darkChargeHum) Destroy(darkChargeHum);
        if (darkMeteorDescent) Destroy(darkMeteorDescent);
        foreach (var clip in darkStageCues) if (clip) Destroy(clip);
        foreach (var clip in darkImpactCues) if (clip) Destroy(clip);
    }
    #endregion

    #region Dash pull physics
    /// <summary>
    /// True only when the held object is a cart and the collider belongs to a loose object that the
    /// game currently counts as riding in that same cart.
    /// </summary>
    private static bool DashHeldCartCargo(DashHeldState held, Collider collider) {
        var cart = held.Object.GetComponent<PhysGrabCart>(); if (!cart) return false;
        // Excludes the cart itself, dead objects, players, tumbling players and enemies.
        var cargo = collider.GetComponentInParent<PhysGrabObject>(); if (!cargo || cargo == held.Object || cargo.dead || cargo.GetComponentInParent<PlayerAvatar>() || cargo.GetComponent<PlayerTumble>() || cargo.GetComponentInParent<Enemy>() || cargo.GetComponent<EnemyRigidbody>()) return false;
        // Anything a player is actively grabbing is not treated as cargo.
        foreach (var grabber in cargo.playerGrabbing) if (grabber && grabber.grabbed) return false;
        var detector = cargo.GetComponentInChildren<PhysGrabObjectImpactDetector>();
        // The object's impact detector must point back to the object, name this cart, and have a
        // positive cart timer.
        if (!detector || DashCargoImpactObject(detector) != cargo || DashCargoCurrentCart(detector) != cart || DashCargoCartTimer(detector) <= 0f) return false;
        // Final check: an active trigger tagged Cart on this cart must overlap the collider's
        // bounding box.
        foreach (var trigger in cart.GetComponentsInChildren<Collider>())
            if (trigger && trigger.enabled && trigger.isTrigger && trigger.gameObject.activeInHierarchy && trigger.CompareTag("Cart") && trigger.GetComponentInParent<PhysGrabCart>() == cart && trigger.bounds.Intersects(collider.bounds)) return true;
        return false;
    }

    /// <summary>
    /// Checks run in order and the first failure is reported. The last string is the fallback when
    /// every listed check passes.
    /// </summary>
    private static string DashHeldInvalidReason(PhysGrabObject held, PhysGrabber owner) {
        if (!held || !held.rb) return "missing-body";
        if (held.dead) return "dead-object";
        if (held.rb.isKinematic) return "kinematic";
        if (DashHeldIsFrozen(held)) return "frozen";
        if (!held.gameObject.activeInHierarchy || !held.rb.gameObject.activeInHierarchy) return "inactive-object";
        if (!SoleDashGrabber(held, owner)) return "co-grab-or-missing-owner";
        return "invalid-grip-or-collider";
    }
    /// <summary>
    /// Both loggers stay silent for anything that is not a cart.
    /// </summary>
    private void LogDashCartCaptureRejected(PhysGrabObject held, string reason) { if (held && IsCart(held)) Logger.LogInfo("[MeleeDashCart] capture-rejected reason=" + reason + " object=" + held.name); }
    private void LogDashCartStopped(PhysGrabObject held, string reason) { if (held && IsCart(held)) Logger.LogInfo("[MeleeDashCart] stopped reason=" + reason + " object=" + held.name); }

    /// <summary>
    /// Turns interpolation off so the per-step target chasing is not smoothed. If interpolation is
    /// already None, InterpolationChanged stays unset, and the restore step leaves the setting
    /// alone.
    /// </summary>
    private static void PrepareDashCartMotion(DashHeldState held) {
        var motion = held.CartMotion; if (motion == null || held.Body.interpolation == RigidbodyInterpolation.None) return;
        held.Body.interpolation = RigidbodyInterpolation.None;
        motion.InterpolationChanged = true;
    }

    /// <summary>
    /// Target = starting body position + route displacement, which keeps the cart's initial offset
    /// from the route. TargetReady latches true once the route has moved more than 1 mm and never
    /// resets here.
    /// </summary>
    private static void SetDashCartTarget(DashHeldState held, Vector3 routePosition) {
        var motion = held.CartMotion; var offset = routePosition - motion.InitialRoutePosition;
        motion.TargetPosition = motion.InitialBodyPosition + offset;
        motion.TargetReady |= offset.sqrMagnitude > 0.000001f;
    }

    private static void SetDashHeldTransportVelocity(DashHeldState held, Vector3 velocity) {
        held.TransportVelocity = velocity;
        // When transport drops to zero after some was applied, the applied share is removed from
        // the body's velocity so the object does not keep drifting.
        if (velocity.sqrMagnitude <= 0.000001f && held.AppliedTransport.sqrMagnitude > 0.000001f) {
            GuardDashHeldAcceleration(held);
            held.Body.linearVelocity = DashHeldSpeedMath.WithoutTransport(held.Body.linearVelocity, held.AppliedTransport);
            held.AppliedTransport = Vector3.zero;
        }
    }

    /// <summary>
    /// Sets transport to the velocity DashHeldSpeedMath computes to reach the target over one fixed
    /// step. Once the target is reached, the body is stopped outright.
    /// </summary>
    private static void RecalculateDashCartVelocity(DashHeldState held) {
        var motion = held.CartMotion; if (motion == null) return;
        SetDashHeldTransportVelocity(held, motion.TargetReady
            ? DashHeldSpeedMath.Velocity(held.Body.position, motion.TargetPosition, Time.fixedDeltaTime) : Vector3.zero);
        if (motion.TargetReady && held.TransportVelocity.sqrMagnitude <= 0.000001f) {
            GuardDashHeldAcceleration(held);
            held.Body.linearVelocity = Vector3.zero;
            held.AppliedTransport = Vector3.zero;
        }
    }

    /// <summary>
    /// Opens a single 0.12 s settling window; repeated calls do not extend it.
    /// </summary>
    private static void BeginDashCartFinish(DashHeldState held) {
        var motion = held.CartMotion; if (motion == null || motion.FinishStarted) return;
        motion.FinishStarted = true; motion.FinishDeadline = Time.fixedTime + 0.12f;
    }

    /// <summary>
    /// Never ends within the same fixed step as the last dash step. Without cart motion it ends as
    /// soon as Ending is set. A cart ends at its deadline, when it is within 2 cm of the target, or
    /// when the error is not finite.
    /// </summary>
    private static bool DashHeldMotionEnded(DashHeldState held) {
        if (!held.Ending || Time.fixedTime <= held.LastStepAt + 0.0001f) return false;
        var motion = held.CartMotion; if (motion == null) return true;
        if (!held.Body || !motion.TargetReady || !motion.FinishStarted || Time.fixedTime >= motion.FinishDeadline) return true;
        var error = motion.TargetPosition - held.Body.position;
        return !float.IsFinite(error.sqrMagnitude) || error.sqrMagnitude <= 0.0004f;
    }

    /// <summary>
    /// Interpolation is restored only if no other dash record shares this body and it is still
    /// None. This avoids undoing a setting another dash still needs.
    /// </summary>
    private void RestoreDashCartMotion(DashHeldState held) {
        var motion = held.CartMotion; if (motion == null) return;
        bool sharedBody = false;
        foreach (var other in dashHeldSpeeds.Values)
            if (!ReferenceEquals(other, held) && other.Body == held.Body) sharedBody = true;
        if (held.Body && !sharedBody && motion.InterpolationChanged && held.Body.interpolation == RigidbodyInterpolation.None)
            held.Body.interpolation = motion.OriginalInterpolation;
        motion.InterpolationChanged = false;
        if (held.Body && motion.TargetReady) Logger.LogInfo(string.Format("[MeleeDashCart] finished body-error={0:0.000}m ", (held.Body.position - motion.TargetPosition).magnitude) +
            string.Format("transform-error={0:0.000}m", (held.Body.transform.position - motion.TargetPosition).magnitude));
    }

    /// <summary>
    /// Previous ignore pairs are restored first so they cannot accumulate. Grab forces are
    /// suspended for 0.2 s.
    /// </summary>
    private void PrepareDashCollisions(PlayerController controller) {
        RestoreDashCollisions();
        var player = controller.playerAvatarScript; var teammate = HeldObject(player);
        if (!teammate || !player.physGrabber) return;
        player.physGrabber.OverridePhysGrabForcesDisable(0.2f);
        var body = ControllerBody(controller);
        if (!body) return;
        var bodyColliders = body.GetComponentsInChildren<Collider>();
        var objectColliders = teammate.GetComponentsInChildren<Collider>();
        foreach (var bodyCollider in bodyColliders) {
            if (bodyCollider.attachedRigidbody != body || bodyCollider.isTrigger || !bodyCollider.enabled) continue;
            foreach (var objectCollider in objectColliders) {
                // Pairs that were already ignored are skipped and not recorded, so restoring never
                // re-enables collisions ignored elsewhere.
                if (objectCollider.isTrigger || !objectCollider.enabled || bodyCollider == objectCollider || Physics.GetIgnoreCollision(bodyCollider, objectCollider)) continue;
                Physics.IgnoreCollision(bodyCollider, objectCollider, true);
                dashIgnoredCollisions.Add((bodyCollider, objectCollider));
            }
        }
    }

    private void RestoreDashCollisions() {
        foreach (var pair in dashIgnoredCollisions) if (pair.Item1 && pair.Item2) Physics.IgnoreCollision(pair.Item1, pair.Item2, false);
        dashIgnoredCollisions.Clear();
    }

    /// <summary>
    /// Casts from 0.34 m above the surface down to WorldFallLimit, accepting only walkable hits
    /// (normal.y ≥ 0.57, about 55°). When nothing qualifies, floor falls back to surface.
    /// </summary>
    private static bool DashGround(Vector3 point, float surface, int mask, out float floor) {
        const float maxStep = 0.3f, probe = 0.04f;
        var origin = new Vector3(point.x, surface + maxStep + probe, point.z);
        if (Physics.Raycast(origin, Vector3.down, out var hit, origin.y - WorldFallLimit, mask, QueryTriggerInteraction.Ignore) && hit.normal.y >= 0.57f) {
            floor = hit.point.y; return true;
        }
        floor = surface; return false;
    }

    private static bool DashFallsIntoVoid(Vector3 edge, float surface, int mask) {
        const float maxStep = 0.3f, probe = 0.04f;
        var origin = new Vector3(edge.x, surface + maxStep + probe, edge.z);
        // A map-ending ledge has no scenery beyond its rim.
        return origin.y > WorldFallLimit &&
            !Physics.Raycast(origin, Vector3.down, origin.y - WorldFallLimit, mask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Returns capsule endpoints relative to start, shrinking the radius by 0.02 m as a skin.
    /// Direction 0 is x, 1 is y, 2 is z. Example: height 1.8, radius 0.3 and unit scale give
    /// endpoints 0.6 m either side of the center with radius 0.28.
    /// </summary>
    private static DashBody DashBodyFor(PlayerAvatar player, Vector3 start, float footOffset) {
        var collision = player ? player.GetComponent<PlayerAvatarCollision>() : null;
        var collider = collision ? collision.Collider : null;
        if (collider) {
            var tr = collider.transform; var scale = tr.lossyScale;
            scale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            var axis = collider.direction == 0 ? Vector3.right : collider.direction == 2 ? Vector3.forward : Vector3.up;
            var axisScale = collider.direction == 0 ? scale.x : collider.direction == 2 ? scale.z : scale.y;
            var radiusScale = collider.direction == 2 ? Mathf.Max(scale.x, scale.y) : collider.direction == 0 ? Mathf.Max(scale.y, scale.z) : Mathf.Max(scale.x, scale.z);
            var radius = collider.radius * radiusScale;
            if (radius > 0.02f) {
                var center = tr.TransformPoint(collider.center) - start;
                var half = tr.TransformDirection(axis) * Mathf.Max(0f, collider.height * axisScale * 0.5f - radius);
                return new DashBody(center - half, center + half, radius - 0.02f);
            }
        }
        // Fallback is an upright 0.25 m capsule running from just above the feet to the vision
        // target's height.
        var floor = 0.29f - footOffset;
        var tracking = player && player.PlayerVisionTarget ? player.PlayerVisionTarget.VisionTransform : null;
        var ceiling = tracking ? tracking.position.y - start.y : 1.2f - footOffset;
        return new DashBody(Vector3.up * floor, Vector3.up * Mathf.Max(floor, ceiling), 0.25f);
    }

    private static bool DashBlocked(Vector3 start, Vector3 aim, float distance, int mask, DashBody body, out float clear, out RaycastHit hit) {
        // Stops 0.04 m short of the hit, clamped to the range 0 to distance.
        if (distance > 0f && Physics.CapsuleCast(start + body.First, start + body.Second, body.Radius, aim, out hit, distance, mask, QueryTriggerInteraction.Ignore)) {
            clear = Mathf.Clamp(hit.distance - 0.04f, 0f, distance); return true;
        }
        hit = default; clear = distance; return false;
    }

    private static bool DashPoseClear(Vector3 position, int mask, DashBody body) =>
        !Physics.CheckCapsule(position + body.First, position + body.Second, body.Radius, mask, QueryTriggerInteraction.Ignore);

    /// <summary>
    /// Heights within DashHeightEpsilon always succeed. Otherwise both the upward sweep and the
    /// lifted pose must be clear. lifted is set even when the lift fails.
    /// </summary>
    private static bool DashLift(Vector3 current, float height, int mask, DashBody body, out Vector3 lifted) {
        lifted = current + Vector3.up * Mathf.Max(0f, height);
        return height <= DashHeightEpsilon ||
            (!DashBlocked(current, Vector3.up, height, mask, body, out _, out _) && DashPoseClear(lifted, mask, body));
    }

    /// <summary>
    /// Tries to climb a ledge in front of an obstacle hit. Example: with 2 m remaining, 0.5 m
    /// requested and the obstacle 0.3 m ahead, the trial is max(0.5, 0.34) = 0.5 m.
    /// </summary>
    private static bool TryDashStep(Vector3 current, Vector3 aim, float surface, float footOffset, float remaining, float requested, RaycastHit obstacle, int mask, DashBody body, out Vector3 lifted, out Vector3 next, out float travel, out float floor, out float supportTravel) {
        lifted = next = current; travel = supportTravel = 0f; floor = surface;
        const float maxStep = 0.3f, probe = 0.04f;
        var obstacleDistance = Vector3.Dot(obstacle.point - current, aim);
        var trial = Mathf.Min(remaining, Mathf.Max(requested, obstacleDistance + probe));
        if (trial <= DashHeightEpsilon) return false;

        var ahead = current + aim * trial;
        var stepSurface = Mathf.Max(surface, current.y - footOffset);
        // Probe below the already-aligned lifted foot, not above the original snapped waist.
        if (!Physics.Raycast(new Vector3(ahead.x, stepSurface + maxStep + probe, ahead.z), Vector3.down, out var over,
            0.38f, mask, QueryTriggerInteraction.Ignore) || over.normal.y < 0.57f) return false;
        // The rise must be positive and at most 0.3 m before the body is lifted onto it.
        var rise = over.point.y - stepSurface;
        if (rise <= DashHeightEpsilon || rise > maxStep + 0.0001f ||
            !DashLift(current, over.point.y + footOffset - current.y, mask, body, out lifted)) return false;
        travel = trial;
        // The horizontal move from the lifted pose is cut to the available clearance.
        if (DashBlocked(lifted, aim, travel, mask, body, out var clear, out _)) travel = clear;
        if (travel <= DashHeightEpsilon) return false;

        next = lifted + aim * travel;
        // The landing must be clear, have walkable ground, sit no more than 0.3 m above the step
        // surface, and drop no more than 0.36 m below the original surface.
        if (!DashPoseClear(next, mask, body) || !DashGround(next, stepSurface, mask, out floor) ||
            floor - stepSurface > maxStep + 0.0001f || surface - floor > maxStep + 0.06f) return false;
        // Reports the full trial distance even when travel was shortened.
        supportTravel = trial;
        return true;
    }

    /// <summary>
    /// Vision-obstructing layers minus players and all grabbable-object layers, so dash casts
    /// ignore those.
    /// </summary>
    private static int DashMapMask() => SemiFunc.LayerMaskGetVisionObstruct() & ~LayerMask.GetMask("Player", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge");
    #endregion
}
