using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

namespace RepoClassMod;

public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
{
    /// <summary>
    /// Places and animates one melee buff visual for a frame. The body and grip lights combine a
    /// slow pulse (bodyPulse, 0..1) with an ignition flash, Exp(-age*8.6)*fade: the flash equals
    /// fade at age 0 and is about 0.12*fade by age 0.25. The flash and pulse feed the ignition and
    /// floor helpers, and the orbit ribbons fade in afterwards.
    /// </summary>
    private void DrawMeleeBuff(MeleeBuffVisual visual, Vector3 feet,
        Vector3 forward, Vector3 grip, float height, Camera camera,
        float age, float fade, bool isLocal, bool hasWeapon)
    {
        visual.Body.position = feet;
        // The local player's own body shell is drawn slightly wider: 1.14 against 1.
        var bodyWidth = isLocal ? 1.14f : 1f;
        visual.Body.localScale = new Vector3(bodyWidth, height, bodyWidth);
        var bodyPulse = .5f + .5f * Mathf.Sin(age * 5.7f + .8f);
        var ignition = Mathf.Exp(-age * 8.6f) * fade;
        visual.BodyLight.transform.position = feet + Vector3.up * (height * .52f) + forward * .11f;
        visual.BodyLight.color = Color.Lerp(BuffScarlet, BuffCoral, ignition * .36f);
        // The local player's body light is scaled by .76 so it does not glare in first person,
        // while the ignition term still adds up to 2.1 at the start.
        visual.BodyLight.intensity = (isLocal ? .76f : 1f) *
            (fade * (.5f + .13f * bodyPulse) + 2.1f * ignition);
        visual.GripLight.transform.position = grip;
        visual.GripLight.color = Color.Lerp(BuffScarlet, BuffCoral,
            .08f + ignition * .54f);
        // Without a held weapon the grip glow drops to 47% of its strength.
        visual.GripLight.intensity = (hasWeapon ? 1f : .47f) *
            (fade * (.68f + .12f * bodyPulse) + 1.35f * ignition);
        DrawMeleeIgnition(visual, feet, forward, height, camera,
            age, fade, isLocal);
        DrawMeleeBuffFloor(visual, feet, age, fade, isLocal);

        // Orbits start revealing at 0.22 and reach full strength .31 s later.
        var revealAge = (age - .22f) / .31f;
        // The local copy's orbits reach only 82% strength. SmoothStep clamps, so before age 0.22
        // reveal is 0 and after 0.53 it is fade times the local factor.
        var reveal = Mathf.SmoothStep(0f, 1f, revealAge) * fade *
            (isLocal ? .82f : 1f);
        for (var index = 0;index < visual.Orbits.Count;index++)
        {
            var item = visual.Orbits[index];
            var orbit = item.Transform;
            var ribbon = item.Ribbon;
            // Orbit 1 spins backwards at 74°/s. The others spin at 94 + 8*index °/s, so orbit 0
            // runs at 94 and orbit 2 at 110. A 119° phase per index spreads them around the body.
            var angle = age * (index == 1 ? -74f : 94f + index * 8f) + index * 119f;
            orbit.localRotation = Quaternion.Euler(
                index == 1 ? -15f : 11f, angle, index == 2 ? 13f : -6f);
            var shimmer = .83f + .17f * Mathf.Sin(age * (4.4f + index) + index * 2.05f);
            // Each ribbon's tint is reveal times a per-orbit shimmer of .66 to 1.0, with orbit 2
            // held a little fainter.
            TintBuffRibbon(ribbon, reveal * shimmer *
                (index == 2 ? .8f : .95f));
        }
    }

    private void ClearMeleeBuff(PlayerAvatar avatar)
    {
        // Does nothing when the avatar has no visual, so it can be called for any avatar.
        if (meleeBuffVisuals.Remove(avatar, out var visual))
            ReleaseMeleeBuff(visual);
    }

    private void ClearMeleeBuffs()
    {
        // Releases every visual before clearing, because the dictionary cannot be changed while it
        // is being enumerated.
        foreach (var visual in meleeBuffVisuals.Values) ReleaseMeleeBuff(visual);
        meleeBuffVisuals.Clear();
    }

    private void ReleaseMeleeBuff(MeleeBuffVisual visual)
    {
        // Tears down everything a buff visual owns: its root, the generated sword mesh if one
        // exists, the sustained floor effect, and the buff surfaces on the suit and weapon.
        RemoveMeleeRoot(visual.Root);
        if (visual.SwordMesh) Destroy(visual.SwordMesh);
        ReleaseMeleeBuffFloor(visual.SustainedFloor);
        ClearBuffSurfaces(visual.Suit);
        ClearBuffSurfaces(visual.Weapon);
    }

    private static void ResetMeleeDashAttackSources()
    {
        // Replacing both weak tables drops every thrown-valuable attribution and collider snapshot
        // at once. ConditionalWeakTable entries do not keep their keys alive, so the old tables
        // can simply be abandoned.
        MeleeThrownValuables =
            new ConditionalWeakTable<PhysGrabObject, MeleeThrownValuableSource>();
        MeleeDashAttackSnapshots =
            new ConditionalWeakTable<HurtCollider, MeleeDashAttackDamageSnapshot>();
    }

    private static Enemy MeleeDashAttackEnemy(HurtCollider attack)
    {
        // Finds the enemy behind a hurt collider in a fixed order: a bang barrier blast's source,
        // then a beamer beam's enemy, then AttackEnemy with any trudge hit, and finally any Enemy
        // in the collider's parents.
        if (BangBarrierBlasts.TryGetValue(attack, out var barrierBlast))
            return barrierBlast.Source;
        if (BeamerBeams.TryGetValue(attack, out var beam)) return beam.Enemy;
        TrudgeHits.TryGetValue(attack, out var trudge);
        return AttackEnemy(attack, trudge) ??
            attack.GetComponentInParent<Enemy>();
    }

    // Player-triggered snapshots live on the collider. Matching the enemy here would
    // let a new mine or barrier on the same target consume an unrelated dash.
    private static bool MeleeDashColliderDamageControlled(HurtCollider attack)
    {
        var plugin = Active;
        if (plugin is not { CombatAvailable: true }) return false;
        var now = plugin.Now;
        // The combat stamp and scene handle are stored with a snapshot so that it cannot survive
        // into a new combat session or scene.
        var stamp = CombatStamp;
        var scene = (int)SceneManager.GetActiveScene().handle;
        // Starts from the enemy's current control deadline. A valid snapshot can push it later,
        // but never earlier.
        var until = GetMeleeDashDamageControlUntil(MeleeDashAttackEnemy(attack));
        if (MeleeDashAttackSnapshots.TryGetValue(attack,
            out var snapshot))
        {
            // A stale or expired snapshot is removed, and the collider then falls back to the
            // enemy's deadline alone.
            if (snapshot.Stamp != stamp || snapshot.Scene != scene ||
                snapshot.Until <= now)
            {
                MeleeDashAttackSnapshots.Remove(attack);
                snapshot = null;
            }
            else until = Math.Max(until, snapshot.Until);
        }
        // Example: if the enemy's control ends at 10.0, the snapshot holds 12.0 and now is 11.0,
        // the result is 12.0. The collider stays controlled and the snapshot keeps 12.0.
        if (until <= now) return false;
        if (snapshot != null) snapshot.Until = until;
        else MeleeDashAttackSnapshots.Add(attack,
            new MeleeDashAttackDamageSnapshot(
                until, stamp, scene));
        return true;
    }

    // Keep the dash-control surface to real spawned monsters.
    private static Enemy MeleeDashImpactEnemy(
        PhysGrabObjectImpactDetector detector)
    {
        // The grabbed object behind the impact detector is used as the key into the
        // thrown-valuable table.
        var value = ImpactObject.Invoke(detector);
        if (!value) return null;
        // A thrown valuable credited to an enemy counts for that enemy only in the same combat
        // stamp and scene. Otherwise the entry falls through and is removed, so stale credit is
        // not rechecked.
        if (MeleeThrownValuables.TryGetValue(value, out var source))
        {
            var plugin = Active;
            if (plugin is { CombatAvailable: true } &&
                source.Stamp == CombatStamp)
            {
                if (source.Scene == SceneManager.GetActiveScene().handle)
                    return source.Enemy;
            }
            MeleeThrownValuables.Remove(value);
        }

        // The map-owned controller is the normal Bomb Thrower; the exposed head
        // would otherwise resolve as an ordinary non-lethal monster part.
        var thrower = value.GetComponentInParent<EnemyBombThrowerHead>();
        if (thrower && thrower.controller)
            return MeleeBombThrowerEnemy(thrower.controller);
        // Falls back to an EnemyRigidbody on the object itself, not on its parents, so only a
        // monster's own body resolves here.
        var body = value.GetComponent<EnemyRigidbody>();
        return body && body.enemy ? body.enemy : null;
    }

    // Try the start point first, then sweep each route segment inside the
    // requested range so a monster between two physics samples is not missed.
    private static bool TryMeleeDashContact(DashRoute route, DashBody body,
        float fromFraction, float toFraction, out float fraction,
        out Vector3 position)
    {
        // Same sweep as the overload below, with the contacted enemy discarded.
        return TryMeleeDashContact(route, body, fromFraction, toFraction,
            out fraction, out position, out _);
    }

    private static bool TryMeleeDashContact(DashRoute route, DashBody body,
        float fromFraction, float toFraction, out float fraction,
        out Vector3 position, out Enemy contactEnemy)
    {
        // The out values are reset first, so every early false return leaves a zero fraction, a
        // default position and no enemy.
        fraction = 0f;
        position = default;
        contactEnemy = null;
        // An empty route, non-finite fractions or a radius that is not positive cannot be swept.
        if (route.Points.Length == 0 || !float.IsFinite(fromFraction) ||
            !float.IsFinite(toFraction) || !float.IsFinite(body.Radius) ||
            body.Radius <= 0f) return false;
        fromFraction = Mathf.Clamp01(fromFraction);
        // toFraction is never below fromFraction. A request of .3 to 1.4 becomes .3 to 1, and a
        // request of .6 to .2 collapses to .6 to .6, which only tests the start.
        toFraction = Mathf.Max(fromFraction, Mathf.Clamp01(toFraction));
        var totalDistance = route.Total;
        if (!float.IsFinite(totalDistance) || totalDistance < 0f) return false;

        var start = route.Position(fromFraction);
        // The start point is tested by overlap, which catches a monster the capsule already
        // touches before any travel.
        if (MeleeDashContactAt(start, body, out contactEnemy))
        {
            fraction = fromFraction;
            position = start;
            return true;
        }

        // A zero-length route or range has nothing to sweep beyond the start test.
        if (totalDistance <= 0f || toFraction <= fromFraction) return false;
        var fromDistance = fromFraction * totalDistance;
        var toDistance = toFraction * totalDistance;
        // Travel holds the cumulative route distance at each point. Each segment's travel span is
        // intersected with the requested span. Example: with Travel [0,4,10] and fractions .2 to
        // .7, the range is distances 2..7. Segment 1 sweeps 2..4 and segment 2 sweeps 4..7.
        for (var index = 1; index < route.Points.Length; index++)
        {
            var lower = route.Travel[index - 1];
            var segmentDistance = route.Travel[index] - lower;
            var rangeFrom = Mathf.Max(fromDistance, lower);
            var rangeTo = Mathf.Min(toDistance, route.Travel[index]);
            if (segmentDistance <= 0f || rangeTo <= rangeFrom) continue;
            var delta = route.Points[index] - route.Points[index - 1];
            var fromPoint = route.Points[index - 1] +
                delta * ((rangeFrom - lower) / segmentDistance);
            var segmentTo = route.Points[index - 1] +
                delta * ((rangeTo - lower) / segmentDistance);
            var range = segmentTo - fromPoint;
            var length = range.magnitude;
            if (length <= 0f) continue;
            // When the sweep begins at a route corner rather than at the requested start, the
            // corner is overlap-tested first. The first segment's start was already tested above.
            if (rangeFrom > fromDistance &&
                MeleeDashContactAt(fromPoint, body, out contactEnemy))
            {
                fraction = Mathf.Clamp(rangeFrom / totalDistance, fromFraction, toFraction);
                position = route.Position(fraction);
                return true;
            }
            var travelDir = range / length;
            var closestDistance = float.PositiveInfinity;

            // The sweep uses all layers and ignores triggers. The nearest hit that resolves to a
            // contact monster wins, and hits with an invalid or out-of-range distance are skipped.
            foreach (var hit in Physics.CapsuleCastAll(
                fromPoint + body.First, fromPoint + body.Second, body.Radius,
                travelDir, length, ~0, QueryTriggerInteraction.Ignore))
            {
                if (!float.IsFinite(hit.distance) || hit.distance < 0f ||
                    hit.distance > length || hit.distance >= closestDistance) continue;
                var enemy = MeleeDashContactEnemy(hit.collider);
                if (enemy != null && enemy)
                {
                    closestDistance = hit.distance;
                    contactEnemy = enemy;
                }
            }
            if (!float.IsFinite(closestDistance)) continue;
            // The stop backs off .02 from the hit so the body ends just short of the monster.
            // Example: rangeFrom 4, rangeTo 7, length 3 and a hit at 1.52 give 5.5 of 10, which is
            // fraction .55.
            var satisfied = Mathf.Max(0f, closestDistance - .02f);
            var satisfiedDistance = Mathf.Lerp(rangeFrom, rangeTo, satisfied / length);
            fraction = Mathf.Clamp(satisfiedDistance / totalDistance, fromFraction, toFraction);
            position = route.Position(fraction);
            // Segments are visited in route order, so the earliest contact along the route is the
            // one returned.
            return true;
        }
        return false;
    }

    private static bool MeleeDashContactAt(Vector3 position, DashBody body,
        out Enemy enemy)
    {
        enemy = null;
        // Returns the first collider in the overlap result that resolves to a spawned monster.
        // That result is not ordered by distance.
        foreach (var collider in Physics.OverlapCapsule(position + body.First,
            position + body.Second, body.Radius, ~0,
            QueryTriggerInteraction.Ignore))
        {
            var contact = MeleeDashContactEnemy(collider);
            if (contact == null || !contact) continue;
            enemy = contact;
            return true;
        }
        return false;
    }

    private static bool MeleeDashSolidEnemy(Collider collider)
    {
        // The resolved enemy is converted to bool, so only a found enemy yields true.
        return MeleeDashContactEnemy(collider);
    }

    private static Enemy MeleeDashContactEnemy(Collider collider)
    {
        // Disabled, trigger or inactive colliders never count as contact.
        if (!collider || !collider.enabled || collider.isTrigger ||
            !collider.gameObject.activeInHierarchy) return null;
        // Grabbable props that are not monster bodies never count.
        var propBody = collider.GetComponentInParent<PhysGrabObject>();
        // A grabbable object counts only when it also carries an EnemyRigidbody. Other props are
        // ignored even if a monster is among their parents.
        if (propBody && !propBody.GetComponent<EnemyRigidbody>()) return null;
        var solid = collider.GetComponentInParent<EnemyRigidbody>();
        // Colliders without a monster body are resolved through SpellColliderEnemy instead, and
        // either way the result must be a spawned monster.
        var enemy = solid && solid.enemy ? solid.enemy : SpellColliderEnemy(collider);
        if (!enemy || !SpawnedMonster(enemy)) return null;
        return enemy;
    }

    private bool IsOldMeleeDashRoute(int actor, int castId, double startedAt)
    {
        // A route counts as old when the registered route for the actor has timing and either
        // shares the cast id or started at the same time or later. An actor with no registered
        // timing never has an old route.
        return meleeDashRoutes.TryGetValue(actor, out var route) &&
            route.PullTiming is { } timing &&
            (timing.CastId == castId || startedAt <= timing.StartedAt);
    }

    private void RegisterMeleeDashRoute(int actor, DashRoute route)
    {
        // Registering a different route cancels the previous route's unfinished pull.
        // Re-registering the same route object leaves it running.
        if (meleeDashRoutes.TryGetValue(actor, out var previous) &&
            !ReferenceEquals(previous, route) &&
            previous.PullTiming is { Arrived: false } unfinished)
            unfinished.Cancelled = true;
        meleeDashRoutes[actor] = route;
    }

    private void BeginMeleeDash(int actor, PlayerAvatar player,
        CombatState state, DashRoute route, int mapMask, double now)
    {
        if (meleeDashRuns.TryGetValue(actor, out var previous))
        {
            // Any earlier run for the actor is abandoned: its held object is released without the
            // arrival flag and its pull timing is cancelled.
            ReleaseDashHeldObject(previous, false);
            if (previous.Route.PullTiming != null)
                previous.Route.PullTiming.Cancelled = true;
            meleeDashRuns.Remove(actor);
        }
        var originalHeld = CaptureDashHeldObject(player, route.Points[0]);
        // Cast ids wrap from int.MaxValue back to 1, so an issued id is always positive.
        nextMeleeDashCastId = nextMeleeDashCastId == int.MaxValue
            ? 1 : nextMeleeDashCastId + 1;
        var timing = new MeleePullTiming
        {
            CastId = nextMeleeDashCastId,
            StartedAt = now
        };
        route.PullTiming = timing;
        var start = route.Points[0];
        var surfaceY = start.y;
        DashGround(start, start.y + .2f, mapMask, out surfaceY);
        // The dash body's vertical offset is the start height above the ground that DashGround
        // found, passed as start.y - surfaceY.
        var run = new MeleeDashRun(actor, player, state, route,
            DashBodyFor(player, start, start.y - surfaceY), CombatStamp)
        {
            Held = originalHeld
        };

        // The run must be registered before priming, publishing and the origin check, because
        // FinishMeleeDash removes it by actor.
        meleeDashRuns[actor] = run;
        // The dash origin can already touch a monster; control it before the
        // route is published.
        PrimeMeleeDashControl(run);
        PublishDashRoute(actor, route, true);
        PrepareDashHeldObject(run);
        // The route can begin in contact; check the origin before the first
        // fixed step.
        if (TryMeleeDashContact(route, run.Body, 0f, 0f, out var startFraction,
            out var startPosition, out var startContactEnemy) ||
            route.Total <= .001f)
        {
            // A route shorter than .001 finishes at the origin as well, with no contact enemy
            // recorded. The pull coroutine still starts with the same timing either way.
            if (startContactEnemy != null) timing.ContactEnemy = startContactEnemy;
            FinishMeleeDash(run, 0f, start, false);
        }
        StartCoroutine(ResolveMeleePull(actor, player, state, route,
            mapMask, timing));
    }

    private bool ValidMeleeDashRun(MeleeDashRun run)
    {
        // A run stays valid only while this peer is the authority, combat is available, the scene
        // and stamp are unchanged, the player is alive and still melee, the state object is
        // unchanged, and the pull is neither cancelled nor arrived.
        return IsAuthority && CombatAvailable &&
            run.Scene == SceneManager.GetActiveScene().handle &&
            run.Stamp == CombatStamp && Alive(run.Player) &&
            roster.RoleOf(run.Actor) == Role.Melee &&
            GetState(run.Actor) == run.State && run.Route.PullTiming is
            { Cancelled: false, Arrived: false };
    }

    private void UpdateMeleeDashContacts()
    {
        if (meleeDashRuns.Count == 0) return;
        // Runs are copied to a scratch list because finishing or cancelling a run removes it from
        // meleeDashRuns during the loop.
        meleeDashRunScratch.Clear();
        meleeDashRunScratch.AddRange(meleeDashRuns.Values);
        foreach (var run in meleeDashRunScratch)
        {
            if (!ValidMeleeDashRun(run))
            {
                ReleaseDashHeldObject(run, false);
                if (run.Route.PullTiming != null) run.Route.PullTiming.Cancelled = true;
                meleeDashRuns.Remove(run.Actor);
                continue;
            }
            var timing = run.Route.PullTiming;
            PrimeMeleeDashControl(run);
            // The whole route is covered in 0.16 s of shared clock, whatever its length. After
            // 0.08 s the target is .5. Taking the max with Progress keeps the run from moving
            // backwards.
            var targetFraction = Mathf.Max(run.Progress,
                Mathf.Clamp01((float)((Now - timing.StartedAt) /
                    .16f)));
            if (TryMeleeDashContact(run.Route, run.Body, run.Progress,
                targetFraction, out var fraction, out var position,
                out var barrierEnemy))
            {
                timing.ContactEnemy = barrierEnemy;
                FinishMeleeDash(run, fraction, position, false);
                continue;
            }
            // With no contact, the held object's speed follows the new fraction. Reaching 1
            // finishes at the last route point, passing the route's fatal-fall flag.
            UpdateDashHeldSpeed(run, targetFraction);
            run.Progress = targetFraction;
            if (targetFraction >= 1f)
            {
                FinishMeleeDash(run, 1f,
                    run.Route.Points[^1], run.Route.FatalFall);
            }
        }
        meleeDashRunScratch.Clear();
    }

    private void FinishMeleeDash(MeleeDashRun run, float fraction,
        Vector3 position, bool fatalFall)
    {
        var timing = run.Route.PullTiming;
        // Ends a run only once, because a timing that has arrived or been cancelled is ignored.
        if (timing == null || timing.Arrived || timing.Cancelled) return;
        UpdateDashHeldSpeed(run, fraction);
        ReleaseDashHeldObject(run, true);
        var stoppedAt = Now;
        // Pull targets are prepared only for a normal stop. A fatal fall pulls nothing.
        if (!fatalFall) PrepareMeleePullTargets(run, position, stoppedAt);
        // The stop is applied locally before it is broadcast, and the run is then dropped from
        // meleeDashRuns. A repeated stop for the same timing is rejected by ApplyMeleeDashStop's
        // Arrived check.
        ApplyMeleeDashStop(run.Actor, timing.CastId, position, fraction,
            stoppedAt, fatalFall);
        meleeDashRuns.Remove(run.Actor);
        if (room != null)
        {
            // Every peer moves its local player and the authoritative route
            // together on the shared clock.
            PhotonNetwork.RaiseEvent(173, new object[] {
                Protocol, "melee-dash-stop", run.Actor, timing.CastId, position,
                fraction, stoppedAt, CombatStamp, fatalFall
            }, new RaiseEventOptions { Receivers = ReceiverGroup.Others == ReceiverGroup.Others ? ReceiverGroup.All : ReceiverGroup.All },
                SendOptions.SendReliable);
        }
    }

    private void ReceiveMeleeDashStop(int sender, object[] payload)
    {
        // Only the master client's stop is accepted. The payload must have exactly nine entries
        // (protocol, name and seven typed fields), the stamp must match, and the actor must
        // currently be melee.
        if (!CombatAvailable || sender != room?.MasterClientId ||
            payload.Length != 9 || payload[2] is not int actor ||
            roster.RoleOf(actor) != Role.Melee ||
            payload[3] is not int castId ||
            payload[4] is not Vector3 position ||
            payload[5] is not float fraction ||
            payload[6] is not double stoppedAt ||
            payload[7] is not string stamp || stamp != CombatStamp ||
            payload[8] is not bool fatalFall) return;
        ApplyMeleeDashStop(actor, castId, position, fraction, stoppedAt,
            fatalFall);
    }

    private void ApplyMeleeDashStop(int actor, int castId, Vector3 position,
        float fraction, double stoppedAt, bool fatalFall)
    {
        // The stop is rejected for an unknown or finished timing or a different cast id. It is
        // also rejected for a stop time outside StartedAt..Now+1, or a position more than 0.1 from
        // the route's own point at that fraction. A fatal fall is honored only at the end of a
        // fatal route.
        if (!meleeDashRoutes.TryGetValue(actor, out var route) ||
            route.PullTiming is not { Arrived: false, Cancelled: false } timing ||
            timing.CastId != castId || !float.IsFinite(position.sqrMagnitude) ||
            !float.IsFinite(fraction) || fraction is < 0f or > 1f ||
            !double.IsFinite(stoppedAt) || stoppedAt < timing.StartedAt ||
            stoppedAt > Now + 1d ||
            (route.Position(fraction) - position).sqrMagnitude > .01f ||
            (fatalFall && !(route.FatalFall && fraction >= 1f))) return;

        // The shared stop time becomes local Time.time. Example: Now 100.3 and stoppedAt 100.0
        // give an age of .3, so the local stop is Time.time - .3 and the impact comes .5 s later.
        var localAge = Mathf.Max(0f, (float)(Now - stoppedAt));
        var localStoppedAt = Time.time - localAge;
        timing.Arrived = true;
        // A fatal fall marks the timing both arrived and cancelled.
        timing.Cancelled = fatalFall;
        timing.PullAt = localStoppedAt;
        timing.ImpactAt = localStoppedAt + .5f;
        if (!fatalFall) route.StopAt(fraction, position, localStoppedAt);
        else
        {
            // A fatal fall completes the route motion instead of stopping it.
            route.MotionProgress = 1f;
            route.MotionCompletedAt = localStoppedAt;
        }
        if (actor == LocalActor)
        {
            localMeleeDashUntil = timing.ImpactAt;
            // Only move the local player while this route still owns its movement.
            if (ReferenceEquals(localDashRoute, route) ||
                localDashRoute == null)
            {
                if (PlayerController.instance &&
                Alive(PlayerController.instance.playerAvatarScript) &&
                LocalRole == Role.Melee)
                {
                    var controller = PlayerController.instance;
                    var body = ControllerBody(controller);
                    if (body)
                    {
                        // Velocity is cleared only on a non-kinematic body before the rigidbody,
                        // controller and avatar are all snapped to the stop point.
                        if (!body.isKinematic) body.linearVelocity = Vector3.zero;
                        body.position = position;
                    }
                    controller.transform.position = position;
                    controller.playerAvatarScript.transform.position = position;
                    ResetDashMotion();
                    if (fatalFall) controller.playerAvatarScript.PlayerDeath(-1);
                }
            }
        }
        if (!fatalFall) UpdateMeleePullLanding(route);
    }

    private void ResetMeleeDashRuns()
    {
        // Clears control state first, then releases held objects and held speeds. Every route's
        // timing is cancelled before the maps are emptied, so coroutines that still hold a timing
        // see it cancelled.
        ResetMeleeDashControl();
        foreach (var run in meleeDashRuns.Values)
            ReleaseDashHeldObject(run, false);
        ClearDashHeldSpeeds();
        foreach (var route in meleeDashRoutes.Values)
            if (route.PullTiming != null) route.PullTiming.Cancelled = true;
        meleeDashRuns.Clear();
        meleeDashRoutes.Clear();
        meleeDashRunScratch.Clear();
    }

    private static bool MeleeDashControlled(Enemy enemy)
    {
        return enemy && (Active?.IsMeleeDashControlActive(enemy) ?? false);
    }

    private static bool EnemyOffenseSuppressed(Enemy enemy)
    {
        // An enemy's offense is suppressed while it is frozen by a dash cut or held by melee dash
        // control.
        return DashCutFrozen(enemy) || MeleeDashControlled(enemy);
    }

    private static bool MeleeDashDamageControlled(Enemy enemy)
    {
        var plugin = Active;
        return plugin != null && GetMeleeDashDamageControlUntil(enemy) > plugin.Now;
    }

    private static double GetMeleeDashDamageControlUntil(Enemy enemy)
    {
        // Returns 0 when there is no plugin or the control scope belongs to another scene or
        // stamp. Otherwise it is the latest of the authoritative deadline, a retired deadline and
        // an active local prediction.
        if (!enemy || Active is not { MeleeDashControlScopeValid: true }) return 0;
        var until = 0d;
        Active.meleeDashControlUntil.TryGetValue(enemy, out until);
        if (Active.meleeDashRetiredControlUntil
            .TryGetValue(enemy, out var retired))
            until = Math.Max(until, retired);

        // Include the local prediction while the dash is still travelling.
        if (Active.IsMeleeDashControlActive(enemy) &&
            Active.meleeDashPredictedControl.TryGetValue(enemy,
            out var preview)) until = Math.Max(until, preview.Until);
        return until;
    }

    private bool MeleeDashControlScopeValid =>
        CombatAvailable &&
        meleeDashControlScene == SceneManager.GetActiveScene().handle &&
        meleeDashControlStamp == CombatStamp;

    private void EnsureMeleeDashControlScope()
    {
        // The first use in a new scene or stamp wipes the control state left from the previous
        // one.
        if (meleeDashControlScene == SceneManager.GetActiveScene().handle &&
            meleeDashControlStamp == CombatStamp) return;
        ResetMeleeDashControl();
        meleeDashControlScene = (int)SceneManager.GetActiveScene().handle;
        meleeDashControlStamp = CombatStamp;
    }

    private bool IsMeleeDashControlActive(Enemy enemy)
    {
        if (!MeleeDashControlScopeValid || !SpawnedMonster(enemy)) return false;
        var now = Now;
        // Authoritative control is checked first.
        if (meleeDashControlUntil.TryGetValue(enemy, out var until) &&
            now < until) return true;
        // The local player's own unfinished dash predicts control until the
        // authoritative stop arrives.
        return meleeDashPredictedControl.TryGetValue(enemy, out var preview) &&
            now < preview.Until && ReferenceEquals(localDashRoute, preview.Route) &&
            preview.Route.PullTiming is { Cancelled: false, Arrived: false };
    }

    private bool ApplyMeleeDashControl(Enemy enemy, double until)
    {
        // Only deadlines in the future and at most 3 s ahead are accepted.
        if (!CombatAvailable || !SpawnedMonster(enemy) || !double.IsFinite(until) ||
            until <= Now || until > Now + 3d) return false;
        EnsureMeleeDashControlScope();
        // Control only ever extends. A deadline no later than the stored one returns false, so
        // callers skip their side effects.
        if (meleeDashControlUntil.TryGetValue(enemy, out var current) &&
            current >= until) return false;
        meleeDashControlUntil[enemy] = until;
        // Authoritative control replaces the local prediction.
        meleeDashPredictedControl.Remove(enemy);
        // The reaction time is 2.5 s before the deadline. For a control primed at 50 with a
        // deadline of 52.5, that is the moment it began.
        ShowMonsterReaction(enemy, MonsterReaction.MeleeDash,
            until - .5d - 2d);
        return true;
    }

    private void ControlMeleeDashEnemy(Enemy enemy, double until)
    {
        if (!IsAuthority || !ApplyMeleeDashControl(enemy, until)) return;
        var remaining = Mathf.Max(0f, (float)(until - Now));
        var stun = MonsterStunState(enemy);
        if (stun)
            StartMonsterStun(stun, Mathf.Max(remaining,
                MeleeDashNativeStunTimer(stun)));
        enemy.DisableChase(remaining);
        var agent = MonsterAgent(enemy);
        if (agent) agent.Stop(remaining);
        var body = MonsterBody(enemy);
        if (body)
        {
            body.DisableFollowPosition(remaining, 2f);
            body.DisableFollowRotation(remaining, 2f);
            var impactDetector = MeleePullImpactDetector(body);
            if (impactDetector) impactDetector.ImpactDisable(remaining);
        }
        // Share the control deadline with every peer.
        if (room != null && enemy.TryGetComponent<PhotonView>(out var view) &&
            view.ViewID > 0)
            PublishMeleeDashControl(new[] { view.ViewID }, until);
    }

    private void PublishMeleeDashControl(int[] views, double until,
        int targetActor = 0)
    {
        if (room == null || !IsAuthority || views.Length == 0) return;
        // A positive targetActor sends only to that actor, as snapshots for a single player do.
        // Otherwise everyone is addressed.
        var options = targetActor > 0
            ? new RaiseEventOptions { TargetActors = new[] { targetActor } }
            : new RaiseEventOptions { Receivers = ReceiverGroup.Others == ReceiverGroup.Others ? ReceiverGroup.All : ReceiverGroup.All };
        PhotonNetwork.RaiseEvent(173, new object[] {
            Protocol, "melee-dash-control", views, until, CombatStamp
        }, options, SendOptions.SendReliable);
    }

    private void ReceiveMeleeDashControl(int sender, object[] payload)
    {
        // Accepts only master-client batches of 1 to 64 view ids with a deadline 0 to 3 s ahead
        // and a matching stamp. A single id that is not positive drops the whole batch.
        if (!CombatAvailable || room == null || sender != room.MasterClientId ||
            payload.Length != 5 || payload[2] is not int[] viewIds ||
            viewIds.Length == 0 || viewIds.Length > 64 ||
            payload[3] is not double until || !double.IsFinite(until) ||
            until <= Now || until > Now + 3d ||
            payload[4] is not string stamp || stamp != CombatStamp) return;
        foreach (var viewId in viewIds) if (viewId <= 0) return;
        EnsureMeleeDashControlScope();
        foreach (var viewId in viewIds)
        {
            var view = PhotonView.Find(viewId);
            if (view)
            {
                // A found view without an Enemy is skipped. An enemy that is not yet a spawned
                // monster, or a view not found yet, is kept as pending under its view id with the
                // latest deadline.
                if (!view.TryGetComponent<Enemy>(out var spawnedEnemy)) continue;
                if (SpawnedMonster(spawnedEnemy))
                {
                    ApplyMeleeDashControl(spawnedEnemy, until);
                    continue;
                }
            }
            if (!pendingMeleeDashControl.TryGetValue(viewId, out var known) ||
                until > known)
                pendingMeleeDashControl[viewId] = until;
        }
    }

    private void SendMeleeDashControlSnapshot(int actor)
    {
        if (!IsAuthority || !MeleeDashControlScopeValid) return;
        // Each active control is sent as its own single-view message to the given actor.
        foreach (var pair in meleeDashControlUntil)
            if (pair.Key && SpawnedMonster(pair.Key) && pair.Value > Now &&
                pair.Key.TryGetComponent<PhotonView>(out var view) &&
                view.ViewID > 0) PublishMeleeDashControl(new[] { view.ViewID },
                    pair.Value, actor);
    }

    private void PrimeMeleeDashControl(MeleeDashRun run)
    {
        // Sweeps the rest of the route from the current progress to the end. The first monster
        // ahead is controlled for 2.5 s, and only once per cast, through the timing's
        // PrimedEnemies set.
        if (!TryMeleeDashContact(run.Route, run.Body, run.Progress, 1f,
            out _, out _, out var enemy) || !enemy) return;
        if (run.Route.PullTiming.PrimedEnemies.Add(enemy))
            ControlMeleeDashEnemy(enemy, Now + .5d + 2d);
    }
}
