/*
 * Harmony patches and helper state for a melee dash feature. Most patches are VeryHigh-priority
 * prefixes on enemy attack, grab and capture methods: they skip the original, or neutralise its
 * inputs, while MeleeDashControlled reports the enemy as controlled. Master-authorised death,
 * despawn and spawn RPCs clear per-enemy tracking so later entities start clean. DashCutFreeze
 * snapshots an enemy hierarchy, pins it each time HoldPose is called and restores the saved values
 * on Release, while a generated patch suppresses the Update-family methods of behaviours in
 * frozenDashCutBehaviours. DashHeldState and the FixedUpdate postfixes carry the per-object state
 * used when a held object is moved during a dash.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace RepoClassMod;

public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
{
    /// <summary>
    /// One dash in progress: the acting player and their actor number, combat state, route, body
    /// and stamp are fixed at creation, while Progress and Held change as the dash advances.
    /// </summary>
    private sealed class MeleeDashRun
    {
        internal readonly int Actor;
        internal readonly int Scene;
        internal readonly PlayerAvatar Player;
        internal readonly CombatState State;
        internal readonly DashRoute Route;
        internal readonly DashBody Body;
        internal readonly string Stamp;
        internal float Progress;
        /// <summary>
        /// Not set by the constructor, so it stays null until something assigns the held-object
        /// state for this run.
        /// </summary>
        internal DashHeldState Held;
        internal MeleeDashRun(int actor, PlayerAvatar player, CombatState state, DashRoute route, DashBody body, string stamp)
        {
            Actor = actor;
            Player = player;
            State = state;
            Route = route;
            Body = body;
            Stamp = stamp;
            // Taken from whichever scene is active when the run is constructed rather than passed
            // in, so it records the scene the dash began in.
            Scene = (int)SceneManager.GetActiveScene().handle;
        }
    }

    /// <summary>
    /// Runs after a grab is registered; once at least one player is grabbing the object, it is
    /// dropped from MeleeThrownValuables so it no longer counts as a dash-thrown valuable.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabObject), "GrabPlayerAddRPC")]
    private static class MeleeDashClearThrownOwnerOnNetworkGrab
    {
        private static void Postfix(PhysGrabObject __instance, PhotonMessageInfo __1)
        {
            // __1 is the RPC's PhotonMessageInfo (its second parameter); MasterOnlyRPC filters out
            // calls not sent by the master, so only authorised grabs clear the entry.
            if (SemiFunc.MasterOnlyRPC(__1) && __instance.playerGrabbing.Count > 0) MeleeThrownValuables.Remove(__instance);
        }
    }

    /// <summary>
    /// Disabling an impact detector drops its object from MeleeThrownValuables, so a
    /// disabled-then-reused object does not carry an old thrown entry.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "OnDisable")]
    private static class MeleeDashClearPooledThrownOwner
    {
        private static void Prefix(PhysGrabObjectImpactDetector __instance)
        {
            var valuable = ImpactObject(__instance);
            // Unity's bool conversion skips both a null result and a destroyed object.
            if (valuable) MeleeThrownValuables.Remove(valuable);
        }
    }

    /// <summary>
    /// DeathRPC takes its PhotonMessageInfo as the second parameter (__1) and stores the enemy in a
    /// private field named enemy; Harmony injects both by these exact names and indexes.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "DeathRPC")]
    private static class MeleeDashControlDeath
    {
        private static void Prefix(Enemy ___enemy, PhotonMessageInfo __1)
        {
            // Both cleanups run only for a master-sent death; the true argument is passed here and
            // on despawn, whereas spawn passes false.
            if (___enemy && SemiFunc.MasterOnlyRPC(__1)) { Active?.ForgetMeleeDashControl(___enemy); Active?.ForgetMonsterReaction(___enemy, true); }
        }
    }

    /// <summary>
    /// EnemyParent names its field Enemy and DespawnRPC takes the message info first, hence
    /// ___Enemy and __0 rather than the DeathRPC spellings.
    /// </summary>
    [HarmonyPatch(typeof(EnemyParent), "DespawnRPC")]
    private static class MeleeDashControlDespawn
    {
        private static void Prefix(Enemy ___Enemy, PhotonMessageInfo __0)
        {
            if (___Enemy && SemiFunc.MasterOnlyRPC(__0)) { Active?.ForgetMeleeDashControl(___Enemy); Active?.ForgetMonsterReaction(___Enemy, true); }
        }
    }

    /// <summary>
    /// On a master-sent spawn, removes every per-enemy control timer and prediction so a respawned
    /// enemy does not inherit state from its previous life.
    /// </summary>
    [HarmonyPatch(typeof(EnemyParent), "SpawnRPC")]
    private static class MeleeDashControlSpawn
    {
        private static void Prefix(Enemy ___Enemy, PhotonMessageInfo __0)
        {
            // The property pattern both null-checks Active and binds it once, so the three
            // removals below use the same plugin instance.
            if (!___Enemy || !SemiFunc.MasterOnlyRPC(__0) || Active is not { } plugin) return;
            plugin.ForgetMonsterReaction(___Enemy, false);
            plugin.meleeDashControlUntil.Remove(___Enemy);
            plugin.meleeDashPredictedControl.Remove(___Enemy);
            plugin.meleeDashRetiredControlUntil.Remove(___Enemy);
        }
    }

    /// <summary>
    /// Stops a frozen enemy's hurt collider from damaging players: returning false skips PlayerHurt
    /// entirely, and VeryHigh priority lets this decide before lower-priority prefixes.
    /// </summary>
    [HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
    private static class DashCutAttackInterrupt
    {
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(HurtCollider __instance)
        {
            var plugin = Active;
            // Fast path: with no freezes recorded, nothing can be frozen, so the original always
            // runs.
            if (plugin == null || plugin.dashCutFreezes.Count == 0) return true;
            // A missing TrudgeHits entry leaves hit at its default, and AttackEnemy is still asked
            // to resolve the enemy from the collider alone.
            TrudgeHits.TryGetValue(__instance, out var hit);
            return !DashCutFrozen(AttackEnemy(__instance, hit));
        }
    }

    /// <summary>
    /// A second prefix on the same DeathRPC as MeleeDashControlDeath; Harmony runs both, so the
    /// freeze is released in addition to the control cleanup.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "DeathRPC")]
    private static class ReleaseDashCutOnDeath
    {
        private static void Prefix(Enemy ___enemy, PhotonMessageInfo __1)
        {
            if (___enemy && SemiFunc.MasterOnlyRPC(__1)) Active?.EndDashCutFreeze(___enemy);
        }
    }

    [HarmonyPatch(typeof(EnemyParent), "DespawnRPC")]
    private static class ReleaseDashCutOnDespawn
    {
        private static void Prefix(Enemy ___Enemy, PhotonMessageInfo __0)
        {
            if (___Enemy && SemiFunc.MasterOnlyRPC(__0)) Active?.EndDashCutFreeze(___Enemy);
        }
    }

    /// <summary>
    /// Patches Update, FixedUpdate and LateUpdate across the game assembly for every MonoBehaviour
    /// type that DashCutBehaviour accepts.
    /// </summary>
    [HarmonyPatch]
    private static class DashCutEnemyUpdates
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Enemy).Assembly))
            {
                if (!typeof(MonoBehaviour).IsAssignableFrom(type) || !DashCutBehaviour(type)) continue;
                foreach (var method in AccessTools.GetDeclaredMethods(type))
                    if ((method.Name is "Update" or "FixedUpdate" or "LateUpdate") && !method.IsStatic && method.ReturnType == typeof(void) && method.GetParameters().Length == 0 && method.GetMethodBody() != null) yield return method;
            }
        }
        /// <summary>
        /// If Active is null, the expression is null, and null != true holds, so the update runs
        /// normally; it is skipped only for a behaviour currently in frozenDashCutBehaviours.
        /// </summary>
        private static bool Prefix(MonoBehaviour __instance) => Active?.frozenDashCutBehaviours.Contains(__instance) != true;
    }

    /// <summary>
    /// Snapshot of an enemy hierarchy taken at construction, used to pin the enemy in place while a
    /// dash cut holds it. HoldPose re-imposes the pose and stills physics; Release puts animators,
    /// bodies and agents back to their saved values.
    /// </summary>
    private sealed class DashCutFreeze
    {
        private readonly Transform root;
        private readonly Vector3 position;
        private readonly Quaternion rotation;
        private readonly (Transform Node, Vector3 Position, Quaternion Rotation, Vector3 Scale)[] pose;
        private readonly (Animator Animator, float Speed)[] animators;
        private readonly (Rigidbody Body, bool Kinematic, RigidbodyConstraints Constraints, RigidbodyInterpolation Interpolation, Vector3 Linear, Vector3 Angular)[] bodies;
        private readonly (NavMeshAgent Agent, bool Position, bool Rotation, bool Active, bool Stopped)[] agents;
        internal readonly List<MonoBehaviour> Behaviours = new();
        internal DashCutFreeze(Transform root)
        {
            this.root = root;
            (position, rotation) = (root.position, root.rotation);
            // The true flag includes inactive children, and GetComponentsInChildren returns the
            // root itself, so the root's local values are captured as well.
            pose = Array.ConvertAll(root.GetComponentsInChildren<Transform>(true), node => (node, node.localPosition, node.localRotation, node.localScale));
            animators = Array.ConvertAll(root.GetComponentsInChildren<Animator>(true), animator => (animator, animator.speed));
            bodies = Array.ConvertAll(root.GetComponentsInChildren<Rigidbody>(true), body => (body, body.isKinematic, body.constraints, body.interpolation, body.linearVelocity, body.angularVelocity));
            agents = Array.ConvertAll(root.GetComponentsInChildren<NavMeshAgent>(true), agent =>
            {
                // isStopped may only be touched on an active agent placed on a NavMesh, so an
                // agent failing this test records Stopped as false and is never stopped or
                // restarted.
                var active = agent.isActiveAndEnabled && agent.isOnNavMesh;
                return (agent, agent.updatePosition, agent.updateRotation, active, active && agent.isStopped);
            });
            // Behaviours collects the components whose update methods DashCutEnemyUpdates can
            // suppress; inactive ones are included because of the true flag.
            foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour && DashCutBehaviour(behaviour.GetType())) Behaviours.Add(behaviour);
            // Agents are halted immediately at capture and their transform syncing is turned off,
            // so the NavMesh agent cannot move the root between HoldPose calls.
            foreach (var entry in agents)
            {
                var agent = entry.Agent;
                if (entry.Active) agent.isStopped = true;
                agent.updatePosition = false;
                agent.updateRotation = false;
            }
        }
        /// <summary>
        /// Meant to be called repeatedly; it does nothing once the root is destroyed, and each
        /// property is written only when it differs from the frozen value.
        /// </summary>
        internal void HoldPose()
        {
            if (!root) return;
            foreach (var entry in animators) if (entry.Animator && entry.Animator.speed != 0f) entry.Animator.speed = 0f;
            foreach (var entry in bodies)
            {
                var body = entry.Body;
                if (!body) continue;
                // Velocity is zeroed only on non-kinematic bodies, since kinematic bodies are not
                // driven by velocity.
                if (!body.isKinematic) { if (body.linearVelocity != Vector3.zero) body.linearVelocity = Vector3.zero; if (body.angularVelocity != Vector3.zero) body.angularVelocity = Vector3.zero; }
                if (body.constraints != RigidbodyConstraints.FreezeAll) body.constraints = RigidbodyConstraints.FreezeAll;
                if (body.interpolation != RigidbodyInterpolation.None) body.interpolation = RigidbodyInterpolation.None;
            }
            // The root is restored in world space first; the loop below then restores every child
            // in local space relative to it.
            root.SetPositionAndRotation(position, rotation);
            foreach (var entry in pose)
            {
                var node = entry.Node;
                if (!node) continue;
                // The root is excluded here because its position and rotation were just set in
                // world space; its local scale is still reset.
                if (node != root) node.SetLocalPositionAndRotation(entry.Position, entry.Rotation);
                node.localScale = entry.Scale;
            }
        }
        /// <summary>
        /// Restores saved animator speeds, rigidbody constraints, interpolation and velocities, and
        /// agent flags. It does not move transforms, so the enemy resumes from the last held pose.
        /// </summary>
        internal void Release()
        {
            foreach (var entry in animators) if (entry.Animator) entry.Animator.speed = entry.Speed;
            foreach (var entry in bodies)
            {
                var body = entry.Body;
                if (!body) continue;
                body.constraints = entry.Constraints;
                body.interpolation = entry.Interpolation;
                // Velocity is restored only if the body was non-kinematic when captured and still
                // is now; a body that became kinematic meanwhile keeps its current state.
                if (!entry.Kinematic && !body.isKinematic) { body.linearVelocity = entry.Linear; body.angularVelocity = entry.Angular; }
            }
            foreach (var entry in agents)
            {
                var agent = entry.Agent;
                if (!agent) continue;
                // Agents that were inactive at capture, or are not on a NavMesh now, keep their
                // current isStopped, but their update flags are always restored.
                if (entry.Active && agent.isActiveAndEnabled && agent.isOnNavMesh) agent.isStopped = entry.Stopped;
                agent.updatePosition = entry.Position;
                agent.updateRotation = entry.Rotation;
            }
        }
    }

    /// <summary>
    /// Skips these direct player-attack methods on three enemy types while the enemy is
    /// dash-controlled; each type keeps its Enemy in a private field named enemy.
    /// </summary>
    [HarmonyPatch]
    private static class MeleeDashDirectPlayerAttacks
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(EnemyCeilingEye), "StateHasTarget");
            yield return AccessTools.Method(typeof(EnemyThinMan), "StateDamageFixed");
            yield return AccessTools.Method(typeof(EnemyTick), "Suck");
        }
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(Enemy ___enemy) => !MeleeDashControlled(___enemy);
    }

    /// <summary>
    /// This animation class exposes enemy as a public field, so it is read through __instance
    /// rather than injected.
    /// </summary>
    [HarmonyPatch(typeof(EnemyUpscreamAnim), "AttackImpulse")]
    private static class MeleeDashScreamImpulse
    {
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(EnemyUpscreamAnim __instance) => !MeleeDashControlled(__instance.enemy);
    }

    /// <summary>
    /// Skips both EnemySpinny methods that act on the player lock point and the player camera aim
    /// while the enemy is controlled.
    /// </summary>
    [HarmonyPatch]
    private static class MeleeDashRoulettePlayerLock
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(EnemySpinny), "MovePlayerLockPoint");
            yield return AccessTools.Method(typeof(EnemySpinny), "OverrideTargetPlayerCameraAim");
        }
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(Enemy ___enemy) => !MeleeDashControlled(___enemy);
    }

    /// <summary>
    /// Unlike the skipping prefixes, this lets RiderDismount run but forces its first bool argument
    /// to false while the enemy is controlled.
    /// </summary>
    [HarmonyPatch(typeof(EnemySnatcher), "RiderDismount")]
    private static class MeleeDashGentleRiderDismount
    {
        [HarmonyPriority(Priority.VeryHigh)]
        private static void Prefix(Enemy ___enemy, ref bool __0)
        {
            if (MeleeDashControlled(___enemy)) __0 = false;
        }
    }

    [HarmonyPatch]
    private static class MeleeDashRiderEjectCancel
    {
        /// <summary>
        /// Built once when the class loads, binding the private RiderEjectReset method to a
        /// callable delegate so the prefix can invoke it cheaply.
        /// </summary>
        private static readonly Action<EnemySnatcher> ResetEject = AccessTools.MethodDelegate<Action<EnemySnatcher>>(AccessTools.Method(typeof(EnemySnatcher), "RiderEjectReset"));
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(EnemySnatcher), "RiderEjectKick");
            yield return AccessTools.Method(typeof(EnemySnatcher), "RiderEjectLaunch");
        }
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(EnemySnatcher __instance, Enemy ___enemy)
        {
            // When controlled, the eject reset runs in place of the kick or launch, and the
            // original is skipped.
            if (!MeleeDashControlled(___enemy)) return true;
            ResetEject(__instance);
            return false;
        }
    }

    [HarmonyPatch]
    private static class MeleeDashFloaterCapture
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(FloaterAttackLogic), "GetAllWithinRange");
            yield return AccessTools.Method(typeof(FloaterAttackLogic), "PlayerTumble");
        }
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(FloaterAttackLogic __instance) => !__instance.controller || !MeleeDashControlled(__instance.controller.enemy);
    }

    /// <summary>
    /// Lets the floater states run but first empties the capture lists and flags every line for its
    /// outro, so a controlled floater holds nothing when the original executes.
    /// </summary>
    [HarmonyPatch]
    private static class MeleeDashFloaterRelease
    {
        /// <summary>
        /// FieldRefAccess returns a writable reference to FloaterLine's private outro field, which
        /// makes the assignment in the prefix possible.
        /// </summary>
        private static readonly AccessTools.FieldRef<FloaterLine, bool> LineOutro = AccessTools.FieldRefAccess<FloaterLine, bool>("outro");
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(FloaterAttackLogic), "StateLevitate");
            yield return AccessTools.Method(typeof(FloaterAttackLogic), "StateLevitateFixed");
            yield return AccessTools.Method(typeof(FloaterAttackLogic), "StateStop");
            yield return AccessTools.Method(typeof(FloaterAttackLogic), "StateStopFixed");
            yield return AccessTools.Method(typeof(FloaterAttackLogic), "StateSmash");
        }
        [HarmonyPriority(Priority.VeryHigh)]
        private static void Prefix(FloaterAttackLogic __instance, List<PlayerAvatar> ___capturedPlayerAvatars, List<PhysGrabObject> ___capturedPhysGrabObjects, List<FloaterLine> ___floaterLines)
        {
            if (!__instance.controller || !MeleeDashControlled(__instance.controller.enemy)) return;
            ___capturedPlayerAvatars.Clear();
            ___capturedPhysGrabObjects.Clear();
            foreach (var line in ___floaterLines) if (line) LineOutro(line) = true;
        }
    }
    /// <summary>
    /// State for one object held by a player during a dash, including the collider pairs whose
    /// collisions are ignored and the contact relays attached. Progress, Stopped, Ending and
    /// Cleared track how far the dash has carried the object and whether it has been torn down.
    /// </summary>
    private sealed class DashHeldState
    {
        internal readonly PlayerAvatar Player;
        internal readonly PhysGrabber Grabber;
        internal readonly PhysGrabObject Object;
        internal readonly Rigidbody Body;
        internal readonly Collider[] Colliders;
        internal readonly PhysGrabObjectImpactDetector Impact;
        internal readonly DashCartMotion CartMotion;
        internal readonly int Revision;
        internal readonly int Token;
        internal readonly List<(Collider Held, Collider Cart)> Ignored = new();
        internal readonly List<DashHeldContactRelay> Relays = new();
        internal CollisionDetectionMode OriginalCollisionMode;
        internal Vector3 LastPlayerPosition;
        internal Vector3 TransportVelocity;
        internal Vector3 AppliedTransport;
        internal float Progress;
        internal float LastStepAt;
        internal bool Stopped;
        internal bool Ending;
        internal bool Cleared;
        internal bool CollisionModeChanged;
        internal DashHeldState(PlayerAvatar player, PhysGrabber grabber, PhysGrabObject held, Collider[] colliders, Vector3 start, int token)
        {
            Player = player;
            Grabber = grabber;
            Object = held;
            Body = held.rb;
            Colliders = colliders;
            Impact = held.GetComponentInChildren<PhysGrabObjectImpactDetector>();
            // Cart motion is created only for objects that IsCart accepts; for anything else
            // CartMotion stays null.
            CartMotion = IsCart(held) ? new DashCartMotion(Body, start) : null;
            // Grip revision of the grabber at the moment the state is created, kept so later code
            // can compare it with the grabber's current revision.
            Revision = GripRevision(grabber);
            Token = token;
            // The body's collision mode is saved here; CollisionModeChanged records whether it was
            // altered and needs putting back.
            OriginalCollisionMode = Body.collisionDetectionMode;
            LastPlayerPosition = start;
            // Uses fixed-step time, matching the FixedUpdate postfixes that drive the held object.
            LastStepAt = Time.fixedTime;
        }
    }

    /// <summary>
    /// Runs after the object's own FixedUpdate, so dash speed is applied after the game's physics
    /// handling for that object.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabObject), "FixedUpdate")]
    private static class DashHeldObjectSpeedPatch
    {
        private static void Postfix(PhysGrabObject __instance) => Active?.ApplyDashHeldSpeed(__instance);
    }

    [HarmonyPatch(typeof(PhysGrabCart), "FixedUpdate")]
    private static class DashHeldCartSpeedPatch
    {
        private static void Postfix(PhysGrabCart __instance)
        {
            // Looks for the PhysGrabObject on the cart itself first, then on its parents; the bool
            // check skips carts where neither has one.
            var cartValuable = __instance.GetComponent<PhysGrabObject>() ?? __instance.GetComponentInParent<PhysGrabObject>();
            if (cartValuable) Active?.ApplyDashHeldSpeed(cartValuable);
        }
    }
    [HarmonyPatch(typeof(EnemyShadow), "EnableWaveColliderDelayed")]
    private static class MeleeDashShadowDelayedWave
    {
        /// <summary>
        /// The original returns a coroutine, so instead of skipping it the postfix replaces the
        /// returned enumerator with the one from GuardMeleeDashShadowWave.
        /// </summary>
        private static void Postfix(EnemyShadow __instance, ref IEnumerator __result) => __result = GuardMeleeDashShadowWave(__instance, __result);
    }

    [HarmonyPatch(typeof(EnemyShadow), "HurtColliderLogic")]
    private static class MeleeDashShadowAttackEmission
    {
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(Enemy ___enemy) => !MeleeDashControlled(___enemy);
    }

    [HarmonyPatch]
    private static class MeleeDashSpinnyInterruptionBlast
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(EnemySpinny), "InterruptExplosion");
            yield return AccessTools.Method(typeof(EnemySpinny), "InterruptExplosionRPC");
        }
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(Enemy ___enemy) => !MeleeDashControlled(___enemy);
    }

    /// <summary>
    /// As an RPC prefix, this runs on each client receiving the shot, and skips it wherever
    /// MeleeDashControlled reports the enemy as controlled.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHunter), "ShootRPC")]
    private static class MeleeDashHunterPendingShot
    {
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(Enemy ___enemy) => !MeleeDashControlled(___enemy);
    }

    [HarmonyPatch(typeof(EnemyBeamer), "MeleeTriggerRPC")]
    private static class MeleeDashBeamerPendingMelee
    {
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(Enemy ___enemy) => !MeleeDashControlled(___enemy);
    }

    /// <summary>
    /// Besides skipping the bite trigger, clears the trigger attack's requested flag so no bite
    /// request is left set while the enemy is controlled.
    /// </summary>
    [HarmonyPatch]
    private static class MeleeDashHeadPendingBite
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(EnemyHeadAnimationSystem), "ChaseBiteTrigger");
            yield return AccessTools.Method(typeof(EnemyHeadAnimationSystem), "ChaseBiteTriggerRPC");
        }
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(Enemy ___Enemy, EnemyTriggerAttack ___EnemyTriggerAttack)
        {
            if (!MeleeDashControlled(___Enemy)) return true;
            if (___EnemyTriggerAttack) MeleeDashHeadAttackRequested(___EnemyTriggerAttack) = false;
            return false;
        }
    }

    [HarmonyPatch]
    private static class MeleeDashHeadIdleBiteRequest
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(EnemyHeadAnimationSystem), "IdleBite");
            yield return AccessTools.Method(typeof(EnemyHeadAnimationSystem), "IdleBiteRPC");
        }
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(Enemy ___Enemy, ref bool ___IdleBiteTrigger)
        {
            // ___IdleBiteTrigger is taken by ref, so clearing it writes the component's private
            // field before the original is skipped.
            if (!MeleeDashControlled(___Enemy)) return true;
            ___IdleBiteTrigger = false;
            return false;
        }
    }

    [HarmonyPatch]
    private static class MeleeDashHeadAttackEvents
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(EnemyHeadAnimationSystem), "PlayChaseBiteImpact");
            yield return AccessTools.Method(typeof(EnemyHeadAnimationSystem), "IdleBiteImpact");
        }
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(Enemy ___Enemy) => !MeleeDashControlled(___Enemy);
    }

    [HarmonyPatch]
    private static class MeleeDashHeadGrabberAttackEvents
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(EnemyHeadGrabberAnim), "EventAttackSwipe");
            yield return AccessTools.Method(typeof(EnemyHeadGrabberAnim), "EventDropkickStart");
        }
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(Enemy ___enemy) => !MeleeDashControlled(___enemy);
    }

    /// <summary>
    /// Timing and targets for one pull cast. PullAt and ImpactAt start at positive infinity, so a
    /// check such as Time.time &gt;= PullAt is false (for example 12.5 &gt;= infinity) until a real
    /// time is assigned.
    /// </summary>
    private sealed class MeleePullTiming
    {
        internal bool Cancelled;
        internal int CastId;
        internal double StartedAt;
        internal bool Arrived;
        internal bool TargetsPrepared;
        internal float PullAt = float.PositiveInfinity;
        internal float ImpactAt = float.PositiveInfinity;
        internal Enemy ContactEnemy;
        /// <summary>
        /// A set, so each enemy is primed at most once per cast even if it is found repeatedly.
        /// </summary>
        internal readonly HashSet<Enemy> PrimedEnemies = new();
        internal readonly List<(Enemy Enemy, Rigidbody Body)> Targets = new();
    }

    private sealed partial class MeleePullDashImpact
    {
        /// <summary>
        /// Visual state for one pull-dash impact: a mesh with its vertex and colour buffers, its
        /// sectors and renderer, three particle systems and a light. Fired marks whether the effect
        /// has been triggered.
        /// </summary>
        internal readonly Mesh Mesh;
        internal readonly Vector3[] Vertices;
        internal readonly Color32[] Colors;
        internal readonly PullWaveSector[] Sectors;
        internal MeshRenderer Renderer;
        internal ParticleSystem Sparks;
        internal ParticleSystem Flare;
        internal ParticleSystem Dust;
        internal Light Flash;
        internal bool Fired;
    }
}
