/*
 * Controls enemies and a carried physics object during a melee dash. On the enemy side, a
 * non-authority client predicts control of the enemy its dash touches, and each dash prepares its
 * pull targets once. UpdateMeleeDashControl prunes the active, retired, predicted and pending
 * control maps and applies pending control once the enemy's view resolves. A dash cut freezes an
 * enemy's pose until a deadline shared with other clients, and a coroutine ends the freeze and, on
 * the authority, kills the enemy. For the held object, the code captures and validates the grip,
 * prepares collision ignores, continuous detection and contact relays, drives a swept transport
 * velocity each step, and finally undoes each change, with capture, prepare, update or apply, and
 * release or clear running in that order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoClassMod {
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks {
        /// <summary>
        /// Runs only on a non-authority client for its own route, while the pull timing is live and
        /// within 0.51 of StartedAt. The lease ends at the earlier of Now plus the lease and
        /// StartedAt plus 0.16 plus the lease. With StartedAt 10 and Now 10.3, it ends at 10.16
        /// plus the lease, so late contacts don't stretch it. UpdateMeleeDashControl drops the
        /// entry once the route stops being the local one or the timing ends.
        /// </summary>
        private void PredictMeleeDashControl(DashRoute route) {
            if (!IsAuthority && route == localDashRoute) {
                MeleePullTiming timing = route.PullTiming;
                if (timing != null && !timing.Cancelled && !timing.Arrived && Now - timing.StartedAt <= 0.51f && TryMeleeDashContact(route, localDashBody, Mathf.Clamp01(route.MotionProgress), 1, out _, out _, out Enemy enemy) && enemy) {
                    EnsureMeleeDashControlScope();
                    meleeDashPredictedControl[enemy] = (route, Math.Min(Now + MeleeDashPredictionLease, timing.StartedAt + 0.16f + MeleeDashPredictionLease));
                }
            }
        }

        /// <summary>
        /// Runs once per pull timing, because TargetsPrepared is set before the loop. Every
        /// accepted enemy is held under control until stoppedAt plus 2.5. Only enemies that also
        /// resolve to a Rigidbody are added to Targets, which pull motion uses.
        /// </summary>
        private void PrepareMeleePullTargets(MeleeDashRun run, Vector3 center, double stoppedAt) {
            MeleePullTiming timing = run.Route.PullTiming;
            if (timing.TargetsPrepared) return;
            timing.TargetsPrepared = true;
            double until = stoppedAt + 0.5 + 2.0;
            int blockers = DashMapMask();
            Vector3 hitPoint = center + Vector3.up * 0.25f;
            foreach (Enemy scheduled in Monsters()) {
                bool primaryTarget = scheduled == timing.ContactEnemy;
                // The primary contact enemy skips both the distance test and the path test, but it
                // must still be spawned. Any other enemy must lie within 3 units (squared distance
                // 9) and have an unblocked spell path from a point 0.25 above the center.
                if (!SpawnedMonster(scheduled) || !primaryTarget && ((scheduled.transform.position - center).sqrMagnitude > 9f || SpellPathBlocked(hitPoint, SpellTargetPoint(scheduled), blockers, run.Player, null, scheduled))) continue;
                ControlMeleeDashEnemy(scheduled, until);
                EnemyRigidbody scheduledBody = MonsterBody(scheduled);
                if (scheduledBody && MonsterRigidbody(scheduledBody) is Rigidbody body && body) timing.Targets.Add((scheduled, body));
            }
        }

        /// <summary>
        /// Prunes each control map in its own pass. Keys are collected into a scratch list first
        /// because a Dictionary can't be changed while it is being enumerated. The pending view IDs
        /// use a second scratch list because they are ints, not enemies.
        /// </summary>
        private void UpdateMeleeDashControl() {
            if (!CombatAvailable) { ResetMeleeDashControl(); return; }
            EnsureMeleeDashControlScope();
            double now = Now;
            meleeDashControlScratch.Clear();
            // Expired or despawned active control goes through ForgetMeleeDashControl rather than
            // a plain Remove, so any unexpired time moves to the retired map.
            foreach (KeyValuePair<Enemy, double> entry in meleeDashControlUntil) if (!entry.Key || !SpawnedMonster(entry.Key) || entry.Value <= now) meleeDashControlScratch.Add(entry.Key);
            foreach (Enemy enemy in meleeDashControlScratch) ForgetMeleeDashControl(enemy);
            meleeDashControlScratch.Clear();
            // Retired entries are dropped only when the enemy is destroyed or the time has passed,
            // not when the enemy despawns.
            foreach (KeyValuePair<Enemy, double> entry in meleeDashRetiredControlUntil) if (!entry.Key || entry.Value <= now) meleeDashControlScratch.Add(entry.Key);
            foreach (Enemy enemy in meleeDashControlScratch) meleeDashRetiredControlUntil.Remove(enemy);
            meleeDashControlScratch.Clear();
            foreach (KeyValuePair<Enemy, (DashRoute Route, double Until)> entry in meleeDashPredictedControl) if (!entry.Key || !SpawnedMonster(entry.Key) || entry.Value.Until <= now || entry.Value.Route != localDashRoute || !(entry.Value.Route.PullTiming is MeleePullTiming timing) || timing.Cancelled || timing.Arrived) meleeDashControlScratch.Add(entry.Key);
            foreach (Enemy enemy in meleeDashControlScratch) meleeDashPredictedControl.Remove(enemy);
            meleeDashControlScratch.Clear();
            meleeDashControlViewScratch.Clear();
            // A pending entry is resolved when its view is found. A view with no Enemy component
            // is discarded, and a spawned enemy gets its control applied. A found but unspawned
            // enemy, or a view that isn't found yet, is kept until its deadline passes.
            foreach (KeyValuePair<int, double> item in pendingMeleeDashControl) {
                PhotonView view = PhotonView.Find(item.Key);
                bool resolved = false;
                if (view) {
                    if (!view.TryGetComponent<Enemy>(out var enemy)) resolved = true;
                    else if (SpawnedMonster(enemy)) { ApplyMeleeDashControl(enemy, item.Value); resolved = true; }
                }
                if (resolved || item.Value <= now) meleeDashControlViewScratch.Add(item.Key);
            }
            foreach (int viewId in meleeDashControlViewScratch) pendingMeleeDashControl.Remove(viewId);
            meleeDashControlViewScratch.Clear();
        }

        /// <summary>
        /// Time that is still left is retired, keeping the later deadline. For example, if control
        /// runs until 12 and the retired entry holds 11, the retired entry becomes 12. The
        /// predicted and pending records for the enemy are removed as well.
        /// </summary>
        private void ForgetMeleeDashControl(Enemy enemy) {
            if (meleeDashControlUntil.TryGetValue(enemy, out double until) && until > Now) meleeDashRetiredControlUntil[enemy] = Math.Max(meleeDashRetiredControlUntil.GetValueOrDefault(enemy), until);
            meleeDashControlUntil.Remove(enemy);
            meleeDashPredictedControl.Remove(enemy);
            if (enemy && enemy.TryGetComponent<PhotonView>(out var view)) pendingMeleeDashControl.Remove(view.ViewID);
        }

        /// <summary>
        /// Empties every control map and both scratch lists, and returns the scene and stamp
        /// markers to their reset values.
        /// </summary>
        private void ResetMeleeDashControl() {
            ResetMeleeDashAttackSources();
            meleeDashControlUntil.Clear();
            meleeDashRetiredControlUntil.Clear();
            meleeDashPredictedControl.Clear();
            pendingMeleeDashControl.Clear();
            meleeDashControlScratch.Clear();
            meleeDashControlViewScratch.Clear();
            meleeDashControlScene = -1;
            meleeDashControlStamp = "";
        }

        /// <summary>
        /// Uses Unity time when there is no room and Now inside one. Both the freeze deadline and
        /// the FinishDashCut check read this value, so they share one clock.
        /// </summary>
        private double DashCutTime => room is null ? Time.timeAsDouble : Now;

        /// <summary>
        /// The freeze lasts 2.0 past DashCutTime. If the enemy is already frozen or not spawned,
        /// the method returns false and sends no event. The event goes out only in a room and for a
        /// positive view ID. It is sent reliably to the other clients with the absolute deadline,
        /// so they release at the same moment.
        /// </summary>
        private bool QueueDashCut(Enemy enemy, EnemyHealth health, Vector3 aim) {
            double until = DashCutTime + 2.0;
            if (!BeginDashCutFreeze(enemy, until, health, aim)) return false;
            if (room is not null && enemy.TryGetComponent<PhotonView>(out var view) && view.ViewID > 0) PhotonNetwork.RaiseEvent(173, new object[] { Protocol, "dash-cut-lock", view.ViewID, until, CombatStamp }, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            return true;
        }

        /// <summary>
        /// Rejects a deadline that is not finite or has already passed, and rejects views that
        /// don't resolve to an Enemy. The freeze starts without an execution target, so a receiving
        /// client never kills the enemy.
        /// </summary>
        private void ReceiveDashCutInterrupt(int viewId, double until) {
            if (!double.IsFinite(until) || until <= Now || !(PhotonView.Find(viewId) is PhotonView view) || !view || !view.TryGetComponent<Enemy>(out var enemy)) return;
            BeginDashCutFreeze(enemy, until);
        }

        /// <summary>
        /// Keeps at most one freeze per enemy. The frozen behaviours are recorded in the shared
        /// set, and the pose is held at once, before the coroutine runs its first check.
        /// </summary>
        private bool BeginDashCutFreeze(Enemy enemy, double until, EnemyHealth execution = null, Vector3 aim = default) {
            if (dashCutFreezes.ContainsKey(enemy) || !SpawnedMonster(enemy)) return false;
            DashCutFreeze freeze = new(HearingEnemyParent(enemy).transform);
            dashCutFreezes.Add(enemy, freeze);
            foreach (MonoBehaviour behaviour in freeze.Behaviours) frozenDashCutBehaviours.Add(behaviour);
            freeze.HoldPose();
            StartCoroutine(FinishDashCut(enemy, freeze, until, execution, aim));
            return true;
        }

        /// <summary>
        /// Does nothing if the enemy isn't frozen. The behaviours are removed from the shared set
        /// before release.
        /// </summary>
        private void EndDashCutFreeze(Enemy enemy) {
            if (!dashCutFreezes.Remove(enemy, out DashCutFreeze freeze)) return;
            foreach (MonoBehaviour behaviour in freeze.Behaviours) frozenDashCutBehaviours.Remove(behaviour);
            freeze.Release();
        }

        /// <summary>
        /// Releases every freeze. Each coroutine then finds no map entry and exits without killing
        /// its enemy.
        /// </summary>
        private void ClearDashCutInterrupts() {
            foreach (DashCutFreeze freeze in dashCutFreezes.Values) freeze.Release();
            dashCutFreezes.Clear();
            frozenDashCutBehaviours.Clear();
        }

        private void UpdateDashCutPoses() {
            foreach (DashCutFreeze freeze in dashCutFreezes.Values) freeze.HoldPose();
        }

        /// <summary>
        /// The loop checks the freeze object by identity, so a newer freeze of the same enemy ends
        /// this coroutine silently. The freeze ends on timeout or when the enemy or combat becomes
        /// invalid. The kill happens only after a timeout with the enemy still valid, on the
        /// authority, with an execution target that has HP left.
        /// </summary>
        private IEnumerator FinishDashCut(Enemy enemy, DashCutFreeze freeze, double until, EnemyHealth execution, Vector3 aim) {
            while (dashCutFreezes.TryGetValue(enemy, out DashCutFreeze entry) && entry == freeze) {
                bool valid = CombatAvailable && SpawnedMonster(enemy);
                if (!valid || DashCutTime >= until) {
                    EndDashCutFreeze(enemy);
                    if (valid && IsAuthority && execution && MonsterHp(execution) > 0) KillMonsterWithRole(execution, aim);
                    yield break;
                }
                yield return null;
            }
        }

        /// <summary>
        /// Reached through the active plugin instance, so it returns false when no instance is
        /// active.
        /// </summary>
        private static bool DashCutFrozen(Enemy enemy) => enemy && Active is ClassModPlugin plugin && plugin.dashCutFreezes.ContainsKey(enemy);

        /// <summary>
        /// Picks types from the Enemy assembly whose names start with "Enemy", leaving out
        /// EnemyParent, EnemyHealth and EnemyDirector.
        /// </summary>
        private static bool DashCutBehaviour(Type type) => type.Assembly == typeof(Enemy).Assembly && type.Name.StartsWith("Enemy", StringComparison.Ordinal) && type != typeof(EnemyParent) && type != typeof(EnemyHealth) && type != typeof(EnemyDirector);

        /// <summary>
        /// True only while the player, grabber, object and body all still match the capture. A
        /// different grip revision counts as a lost grip even when the same object is held.
        /// </summary>
        private static bool HeldByCapturedGrip(DashHeldState held) => held.Player && held.Grabber && held.Object && held.Body && !held.Object.dead && held.Player.physGrabber == held.Grabber && held.Grabber.grabbed && HeldObject(held.Player) == held.Object && GripRevision(held.Grabber) == held.Revision;

        /// <summary>
        /// Fails if any other active grabber is holding the object. It also fails when the owner
        /// isn't actively grabbing, so an empty list returns false.
        /// </summary>
        private static bool SoleDashGrabber(PhysGrabObject held, PhysGrabber owner) {
            bool ownerGrabbed = false;
            foreach (PhysGrabber grabber in held.playerGrabbing) {
                if (!grabber || !grabber.grabbed) continue;
                if (grabber != owner) return false;
                ownerGrabbed = true;
            }
            return ownerGrabbed;
        }

        /// <summary>
        /// Accepts box, sphere and capsule colliders, plus a mesh collider only when it is convex.
        /// </summary>
        private static bool SweepableDashCollider(Collider collider) => collider is BoxCollider or SphereCollider or CapsuleCollider || collider is MeshCollider mesh && mesh.convex;

        private static bool DashHeldIsFrozen(PhysGrabObject held) => DashHeldFrozen(held) || DashHeldFrozenTimer(held) > 0;

        /// <summary>
        /// Authority only. Any older state for the same object is cleared first. The object is
        /// rejected if it is kinematic, dead, frozen, inactive, part of a player or enemy, or
        /// grabbed by someone else. A non-cart object is also rejected if it has joints or more
        /// than one Rigidbody. Each rejection is logged with its reason.
        /// </summary>
        private DashHeldState CaptureDashHeldObject(PlayerAvatar player, Vector3 start) {
            if (!IsAuthority || !player || !player.physGrabber || !player.physGrabber.grabbed) return null;
            PhysGrabObject obj = HeldObject(player);
            if (!obj) return null;
            if (dashHeldSpeeds.TryGetValue(obj, out DashHeldState previous)) ClearDashHeldSpeed(previous);
            Rigidbody body = obj.rb;
            bool cartMotion = IsCart(obj);
            if (!body || body.isKinematic || obj.dead || DashHeldIsFrozen(obj) || !obj.gameObject.activeInHierarchy || !body.gameObject.activeInHierarchy || obj.GetComponentInParent<PlayerAvatar>() || obj.GetComponent<PlayerTumble>() || obj.GetComponentInParent<Enemy>() || obj.GetComponent<EnemyRigidbody>() || !cartMotion && (obj.GetComponentsInChildren<Joint>(true).Length != 0 || obj.GetComponentsInChildren<Rigidbody>(true).Length != 1) || !SoleDashGrabber(obj, player.physGrabber)) { LogDashCartCaptureRejected(obj, DashHeldInvalidReason(obj, player.physGrabber)); return null; }
            List<Collider> colliders = new();
            // Collects the enabled, active, non-trigger colliders attached to the main body. One
            // unsupported shape rejects the whole object.
            foreach (Collider collider in obj.GetComponentsInChildren<Collider>(true)) {
                if (!collider.enabled || !collider.gameObject.activeInHierarchy || collider.isTrigger || collider.attachedRigidbody != body) continue;
                if (!SweepableDashCollider(collider)) { LogDashCartCaptureRejected(obj, "unsupported-shape"); return null; } else colliders.Add(collider);
            }
            if (colliders.Count == 0) { LogDashCartCaptureRejected(obj, "no-body-collider"); return null; }
            // The token wraps from int.MaxValue back to 1, so it stays positive.
            nextDashHeldToken = nextDashHeldToken == int.MaxValue ? 1 : nextDashHeldToken + 1;
            DashHeldState captured = new(player, player.physGrabber, obj, colliders.ToArray(), start, nextDashHeldToken);
            // If this body still has a deferred restore from an earlier dash, the new state takes
            // over that dash's recorded original mode. The old record is cancelled so the mode is
            // restored only once.
            if (dashHeldCollisionRestores.TryGetValue(body, out DashHeldState restore)) {
                captured.OriginalCollisionMode = restore.OriginalCollisionMode;
                captured.CollisionModeChanged = restore.CollisionModeChanged;
                restore.CollisionModeChanged = false;
                dashHeldCollisionRestores.Remove(body);
            }
            return captured;
        }

        /// <summary>
        /// Uses Max, so an existing longer disable is never shortened.
        /// </summary>
        private static void PauseDashGrabForces(DashHeldState held, float duration) => held.Grabber.OverridePhysGrabForcesDisable(Mathf.Max(held.Grabber.physGrabForcesDisabledTimer, duration));

        private static void GuardDashHeldAcceleration(DashHeldState held) {
            if (held.Impact) held.Impact.ImpactDisable(Mathf.Max(DashHeldImpactTimer(held.Impact), .06f));
        }

        /// <summary>
        /// Turns off collision between each enabled, solid player collider and each held collider.
        /// Only pairs that were not already ignored are recorded, so clearing re-enables just those
        /// pairs. The local controller's colliders are included when the dash actor is the local
        /// player.
        /// </summary>
        private void PrepareDashHeldObject(MeleeDashRun run) {
            if (!IsAuthority || run.Held is not DashHeldState held || !HeldByCapturedGrip(held)) return;
            List<Collider> playerColliders = new(run.Player.GetComponentsInChildren<Collider>(true));
            if (run.Actor == LocalActor && PlayerController.instance) playerColliders.AddRange(PlayerController.instance.GetComponentsInChildren<Collider>(true));
            foreach (Collider playerCollider in playerColliders) {
                if (!playerCollider.enabled || playerCollider.isTrigger) continue;
                foreach (Collider heldCollider in held.Colliders) {
                    if (playerCollider == heldCollider || Physics.GetIgnoreCollision(playerCollider, heldCollider)) continue;
                    Physics.IgnoreCollision(playerCollider, heldCollider, true);
                    held.Ignored.Add((playerCollider, heldCollider));
                }
            }
            // Any primitive collider switches the body to ContinuousDynamic. CollisionModeChanged
            // marks the change so RestoreDashHeldCollisionMode can undo it.
            bool fastProjectile = false;
            foreach (Collider collider in held.Colliders) fastProjectile |= collider is BoxCollider or SphereCollider or CapsuleCollider;
            if (fastProjectile && held.Body.collisionDetectionMode != CollisionDetectionMode.ContinuousDynamic) {
                held.Body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                held.CollisionModeChanged = true;
            }
            // Adds a relay to every child Rigidbody. The token lets ObserveDashHeldContact ignore
            // callbacks from relays of an older capture.
            foreach (Rigidbody body in held.Object.GetComponentsInChildren<Rigidbody>()) {
                DashHeldContactRelay relay = body.gameObject.AddComponent<DashHeldContactRelay>();
                relay.Owner = this;
                relay.Held = held.Object;
                relay.Token = held.Token;
                held.Relays.Add(relay);
            }
            dashHeldSpeeds[held.Object] = held;
            PrepareDashCartMotion(held);
            PauseDashGrabForces(held, .06f);
        }

        /// <summary>
        /// Skips progress that moves backward, and skips a repeat of the same progress within the
        /// same fixed step. A non-cart object gets the velocity that carries it from the last route
        /// point to the new one over one fixed step. A cart gets a target position instead.
        /// </summary>
        private void UpdateDashHeldSpeed(MeleeDashRun run, float progress) {
            if (!IsAuthority || run.Held is not DashHeldState held || held.Cleared || held.Stopped) return;
            if (!DashHeldSpeedValid(held)) { StopDashHeldSpeed(held, DashHeldInvalidReason(held.Object, held.Grabber)); return; }
            if (progress < held.Progress || progress == held.Progress && Time.fixedTime <= held.LastStepAt + .0001f) return;
            Vector3 position = run.Route.Position(progress);
            if (held.CartMotion is not null) SetDashCartTarget(held, position);
            else SetDashHeldTransportVelocity(held, DashHeldSpeedMath.Velocity(held.LastPlayerPosition, position, Time.fixedDeltaTime));
            held.LastPlayerPosition = position;
            held.Progress = progress;
            held.LastStepAt = Time.fixedTime;
            ApplyDashHeldSpeed(held.Object);
        }

        /// <summary>
        /// Repeats the capture checks and checks every stored collider again. A collider that is
        /// destroyed, disabled, made a trigger, or moved to another body makes the state invalid.
        /// </summary>
        private static bool DashHeldSpeedValid(DashHeldState held) {
            if (!HeldByCapturedGrip(held) || held.Body.isKinematic || held.Object.rb != held.Body || DashHeldIsFrozen(held.Object) || !held.Object.gameObject.activeInHierarchy || !held.Body.gameObject.activeInHierarchy || !SoleDashGrabber(held.Object, held.Grabber)) return false;
            foreach (Collider collider in held.Colliders) if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy || collider.isTrigger || collider.attachedRigidbody != held.Body || !SweepableDashCollider(collider)) return false;
            return true;
        }

        /// <summary>
        /// Counts as its own collider: the held body, anything under the object or the player, and
        /// the local controller when the dashing player is the local one.
        /// </summary>
        private static bool DashHeldOwnCollider(DashHeldState held, Collider collider) {
            PlayerController local = PlayerController.instance;
            return collider.attachedRigidbody == held.Body || collider.transform.IsChildOf(held.Object.transform) || collider.transform.IsChildOf(held.Player.transform) || local && held.Player == local.playerAvatarScript && collider.transform.IsChildOf(local.transform);
        }

        /// <summary>
        /// True if any live held collider can hit the target, with neither the layer matrix nor a
        /// pair ignore blocking it.
        /// </summary>
        private static bool DashHeldCanCollide(DashHeldState held, Collider target) {
            foreach (Collider collider in held.Colliders) if (collider && collider.enabled && collider.gameObject.activeInHierarchy && !collider.isTrigger && !Physics.GetIgnoreLayerCollision(collider.gameObject.layer, target.gameObject.layer) && !Physics.GetIgnoreCollision(collider, target)) return true;
            return false;
        }

        /// <summary>
        /// Sweeps the body one fixed step ahead plus a 0.04 margin and shortens the move to stop
        /// before an opposing surface. At speed 10 and step 0.02, the move is 0.2 and the sweep
        /// 0.24. An opposing hit at 0.14 leaves 0.10, so the speed becomes 5. A hit at 0.03 clamps
        /// to 0, and the caller treats that as blocked.
        /// </summary>
        private static Vector3 LimitDashHeldVelocity(DashHeldState held) {
            float dt = Time.fixedDeltaTime;
            Vector3 desired = held.TransportVelocity;
            float desiredSpeed = desired.magnitude;
            if (!float.IsFinite(dt) || dt <= 0 || !float.IsFinite(desiredSpeed) || desiredSpeed <= .0001f) return Vector3.zero;
            float desiredDistance = desiredSpeed * dt;
            float distance = desiredDistance;
            Vector3 direction = desired / desiredSpeed;
            const float ConvexMargin = 0.04f;
            const int MaximumSweepHits = 128;
            RaycastHit[] hits = held.Body.SweepTestAll(direction, desiredDistance + ConvexMargin, QueryTriggerInteraction.Ignore);
            // A full hit buffer, or a non-finite hit distance below, is treated as blocked and
            // returns zero.
            if (hits.Length >= MaximumSweepHits) return Vector3.zero;
            foreach (RaycastHit hit in hits) {
                Collider collider = hit.collider;
                if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy || collider.isTrigger || DashHeldOwnCollider(held, collider) || DashHeldCartCargo(held, collider) || !DashHeldCanCollide(held, collider)) continue;
                if (!float.IsFinite(hit.distance)) return Vector3.zero;
                // A hit counts as blocking when its normal is degenerate or faces against the
                // motion. Surfaces the body is moving away from are ignored.
                if (!(hit.normal.sqrMagnitude > .5f) || !(Vector3.Dot(direction, hit.normal) >= -1e-4f)) distance = Mathf.Min(distance, Mathf.Clamp(hit.distance - ConvexMargin, 0, desiredDistance));
            }
            return direction * (distance / dt);
        }

        /// <summary>
        /// Clears the state when authority, combat, the grip or the motion is lost. The
        /// "invalid-grip" reason is logged only for a lost grip while authority and combat hold.
        /// Each applied step overwrites the body's velocity and records it in AppliedTransport, so
        /// stopping can later remove exactly that part.
        /// </summary>
        private void ApplyDashHeldSpeed(PhysGrabObject obj) {
            if (!obj || !dashHeldSpeeds.TryGetValue(obj, out DashHeldState held)) return;
            if (!IsAuthority || !CombatAvailable || !HeldByCapturedGrip(held) || DashHeldMotionEnded(held)) { ClearDashHeldSpeed(held, IsAuthority && CombatAvailable && !HeldByCapturedGrip(held) ? "invalid-grip" : null); return; }
            if (!DashHeldSpeedValid(held)) StopDashHeldSpeed(held, DashHeldInvalidReason(held.Object, held.Grabber));
            if (held.Stopped) { if (held.Ending && held.CartMotion is not null) ClearDashHeldSpeed(held); return; }
            RecalculateDashCartVelocity(held);
            PauseDashGrabForces(held, .06f);
            if (held.TransportVelocity.sqrMagnitude <= 1e-6f) return;
            Vector3 velocity = LimitDashHeldVelocity(held);
            if (velocity.sqrMagnitude <= 1e-6f) { StopDashHeldSpeed(held, "sweep-block"); if (held.Ending && held.CartMotion is not null) ClearDashHeldSpeed(held); return; }
            GuardDashHeldAcceleration(held);
            held.Body.linearVelocity = velocity;
            held.AppliedTransport = velocity;
            held.Object.NetworkTrackerOverride(.1f);
        }

        /// <summary>
        /// Can run more than once with no extra effect. The transport part is subtracted only while
        /// the object is still validly held and this state is current, and any other velocity is
        /// kept. Relays and ignored pairs stay in place until ClearDashHeldSpeed runs.
        /// </summary>
        private void StopDashHeldSpeed(DashHeldState held, string reason = null) {
            if (held.Stopped) return; if (reason is not null) LogDashCartStopped(held.Object, reason);
            if (IsAuthority && HeldByCapturedGrip(held) && held.Object.rb == held.Body && !held.Body.isKinematic && !DashHeldIsFrozen(held.Object) && dashHeldSpeeds.TryGetValue(held.Object, out DashHeldState current) && current == held) {
                GuardDashHeldAcceleration(held);
                held.Body.linearVelocity = DashHeldSpeedMath.WithoutTransport(held.Body.linearVelocity, held.AppliedTransport);
            }
            held.AppliedTransport = held.TransportVelocity = Vector3.zero; held.Stopped = true;
        }

        /// <summary>
        /// A token mismatch drops callbacks from older captures. Contacts with cargo, the object
        /// itself or the player are ignored. Any contact normal that opposes the transport velocity
        /// by more than 0.001 stops the motion.
        /// </summary>
        internal void ObserveDashHeldContact(PhysGrabObject obj, int token, Collision collision) {
            if (!IsAuthority || !obj || !dashHeldSpeeds.TryGetValue(obj, out DashHeldState held) || held.Token != token || held.Stopped) return;
            if (!HeldByCapturedGrip(held)) { ClearDashHeldSpeed(held, "invalid-grip"); return; }
            Collider other = collision.collider;
            PlayerController local = PlayerController.instance;
            if (!other || DashHeldCartCargo(held, other) || other.transform.IsChildOf(held.Object.transform) || other.transform.IsChildOf(held.Player.transform) || local && held.Player == local.playerAvatarScript && other.transform.IsChildOf(local.transform)) return;
            for (int i = 0; i < collision.contactCount; i++) if (Vector3.Dot(held.TransportVelocity, collision.GetContact(i).normal) < -1e-3f) { StopDashHeldSpeed(held, "contact-block"); if (held.Ending && held.CartMotion is not null) ClearDashHeldSpeed(held); return; }
        }

        /// <summary>
        /// Can run more than once with no extra effect. It stops the motion, then re-enables the
        /// ignored pairs that still exist. Relays lose their Owner before they are destroyed. Cart
        /// motion and collision mode are restored, and the map entry is removed only if it still
        /// belongs to this state.
        /// </summary>
        private void ClearDashHeldSpeed(DashHeldState held, string reason = null) {
            if (held.Cleared) return; held.Cleared = true; StopDashHeldSpeed(held, reason);
            foreach ((Collider a, Collider b) in held.Ignored) if (a && b) Physics.IgnoreCollision(a, b, false);
            held.Ignored.Clear();
            foreach (DashHeldContactRelay relay in held.Relays) if (relay) { relay.Owner = null; Destroy(relay); }
            held.Relays.Clear();
            RestoreDashCartMotion(held);
            RestoreDashHeldCollisionMode(held);
            if (dashHeldSpeeds.TryGetValue(held.Object, out DashHeldState current) && current == held) dashHeldSpeeds.Remove(held.Object);
        }

        /// <summary>
        /// Detaches the state from the run first. With finishStep, a still-moving held object
        /// enters the ending phase and applies one more step instead of clearing. Later Apply or
        /// Observe calls clear it.
        /// </summary>
        private void ReleaseDashHeldObject(MeleeDashRun run, bool finishStep = false) {
            DashHeldState held = run.Held;
            if (held is null) return; run.Held = null;
            if (held.Cleared) return;
            if (finishStep && IsAuthority && !held.Stopped && HeldByCapturedGrip(held) && held.TransportVelocity.sqrMagnitude > 1e-6f) {
                held.Ending = true;
                BeginDashCartFinish(held);
                ApplyDashHeldSpeed(held.Object);
                return;
            }
            ClearDashHeldSpeed(held);
        }

        /// <summary>
        /// Iterates over copies, because clearing and applying change the dictionaries. Deferred
        /// collision restores are retried on every call.
        /// </summary>
        private void UpdateDashHeldSpeeds() {
            dashHeldSpeedScratch.Clear();
            dashHeldSpeedScratch.AddRange(dashHeldSpeeds.Values);
            foreach (DashHeldState held in dashHeldSpeedScratch) if (!held.Object || !held.Body) ClearDashHeldSpeed(held); else ApplyDashHeldSpeed(held.Object);
            dashHeldSpeedScratch.Clear();
            dashHeldCollisionScratch.Clear();
            dashHeldCollisionScratch.AddRange(dashHeldCollisionRestores.Values);
            foreach (DashHeldState held in dashHeldCollisionScratch) RestoreDashHeldCollisionMode(held);
            dashHeldCollisionScratch.Clear();
        }

        /// <summary>
        /// When another state now owns the object, this record is dropped and the body is left
        /// unchanged. It is also dropped when the body is gone or the mode is no longer the one set
        /// here. Unless forced, a body that was originally Discrete and is moving faster than 5
        /// (squared speed 25) keeps ContinuousDynamic and waits in the restore map.
        /// </summary>
        private void RestoreDashHeldCollisionMode(DashHeldState held, bool force = false) {
            if (held.Object && dashHeldSpeeds.TryGetValue(held.Object, out DashHeldState current) && current != held) { ForgetDashHeldCollisionRestore(held); held.CollisionModeChanged = false; return; }
            if (!held.Body || !held.CollisionModeChanged || held.Body.collisionDetectionMode != CollisionDetectionMode.ContinuousDynamic) { ForgetDashHeldCollisionRestore(held); held.CollisionModeChanged = false; return; }
            if (!force && held.OriginalCollisionMode == CollisionDetectionMode.Discrete && !held.Body.isKinematic && held.Body.linearVelocity.sqrMagnitude > 25f) { dashHeldCollisionRestores[held.Body] = held; return; }
            held.Body.collisionDetectionMode = held.OriginalCollisionMode;
            held.CollisionModeChanged = false;
            ForgetDashHeldCollisionRestore(held);
        }
    }
}
