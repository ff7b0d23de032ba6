/*
 * Harmony patches that, on the authoritative peer only, hand players back from several enemy types
 * (thin man, shadow, ceiling eye, heart hugger, birthday boy, head grabber) through Release before
 * those enemies' update and attack code runs. Prefixes on Update/FixedUpdate and on damage states
 * call ReleaseCurrent, which collects every player an enemy holds and releases each one. Per-enemy
 * cancellation records, kept in weak tables and cleared on OnSpawn, let a delayed shadow wave or a
 * head grabber lunge end after its victim is gone. A gas-guider patch stops lingering gas from
 * re-capturing a released player, and BlocksRetiredMeleeHit reports when an enemy is idle-like
 * with no target. Two small holders group the renderers and per-vertex color buffers of barrier
 * rims and support sigils.
 */
using System;
using System.Reflection;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        private static partial class StealthSpecialRelease
        {
            /// <summary>
            /// Weak tables keyed by the enemy controller instance, so an entry never keeps a
            /// destroyed enemy alive; entries are removed on OnSpawn and created on demand by
            /// GuardShadowWave.
            /// </summary>
            private static readonly ConditionalWeakTable<EnemyShadow, ShadowCancellation> ShadowCancellations =
                new ConditionalWeakTable<EnemyShadow, ShadowCancellation>();
            private static readonly ConditionalWeakTable<EnemyHeadGrabber, HeadCancellation> HeadCancellations =
                new ConditionalWeakTable<EnemyHeadGrabber, HeadCancellation>();
            /// <summary>
            /// The accessors below bind private fields and methods by name once, when the class is
            /// first used; a FieldRef reads or writes the field in place and a MethodDelegate calls
            /// the private method directly.
            /// </summary>
            private static readonly AccessTools.FieldRef<EnemyThinMan, PlayerAvatar> ThinTarget =
                AccessTools.FieldRefAccess<EnemyThinMan, PlayerAvatar>("playerTarget");
            private static readonly Action<EnemyThinMan, EnemyThinMan.State> ThinState =
                AccessTools.MethodDelegate<Action<EnemyThinMan, EnemyThinMan.State>>(
                    AccessTools.Method(typeof(EnemyThinMan), "UpdateState"));
            private static readonly AccessTools.FieldRef<EnemyShadow, PlayerAvatar> ShadowTarget =
                AccessTools.FieldRefAccess<EnemyShadow, PlayerAvatar>("playerTarget");
            private static readonly AccessTools.FieldRef<EnemyShadow, PlayerAvatar> ShadowPending =
                AccessTools.FieldRefAccess<EnemyShadow, PlayerAvatar>("actualPlayerTarget");
            private static readonly AccessTools.FieldRef<EnemyShadow, GameObject> ShadowHit =
                AccessTools.FieldRefAccess<EnemyShadow, GameObject>("hurtCollider");
            private static readonly AccessTools.FieldRef<EnemyShadow, GameObject> ShadowWave =
                AccessTools.FieldRefAccess<EnemyShadow, GameObject>("hurtColliderWave");
            private static readonly AccessTools.FieldRef<EnemyShadow, float> ShadowWaveTimer =
                AccessTools.FieldRefAccess<EnemyShadow, float>("waveColliderActiveTime");
            private static readonly Action<EnemyShadow, EnemyShadow.State> ShadowState =
                AccessTools.MethodDelegate<Action<EnemyShadow, EnemyShadow.State>>(
                    AccessTools.Method(typeof(EnemyShadow), "UpdateState"));
            private static readonly Action<EnemyShadow> ShadowResetPath =
                AccessTools.MethodDelegate<Action<EnemyShadow>>(AccessTools.Method(typeof(EnemyShadow), "ResetNavMesh"));
            private static readonly AccessTools.FieldRef<EnemyCeilingEye, PlayerAvatar> EyeTarget =
                AccessTools.FieldRefAccess<EnemyCeilingEye, PlayerAvatar>("targetPlayer");
            private static readonly AccessTools.FieldRef<EnemyCeilingEye, float> EyeDamageTimer =
                AccessTools.FieldRefAccess<EnemyCeilingEye, float>("eyeDamageTimer");
            private static readonly AccessTools.FieldRef<EnemyCeilingEye, float> EyeWaitTimer =
                AccessTools.FieldRefAccess<EnemyCeilingEye, float>("eyeDamageWaitTimer");
            private static readonly Action<EnemyCeilingEye, EnemyCeilingEye.State> EyeState =
                AccessTools.MethodDelegate<Action<EnemyCeilingEye, EnemyCeilingEye.State>>(
                    AccessTools.Method(typeof(EnemyCeilingEye), "UpdateState"));
            private static readonly AccessTools.FieldRef<EnemyHeartHugger, PlayerAvatar> HeartTarget =
                AccessTools.FieldRefAccess<EnemyHeartHugger, PlayerAvatar>("currentTarget");
            private static readonly AccessTools.FieldRef<EnemyHeartHugger, bool> HeartHasTarget =
                AccessTools.FieldRefAccess<EnemyHeartHugger, bool>("hasTarget");
            private static readonly AccessTools.FieldRef<EnemyHeartHugger, PlayerAvatar> HeartPending =
                AccessTools.FieldRefAccess<EnemyHeartHugger, PlayerAvatar>("networkTargetPending");
            private static readonly AccessTools.FieldRef<EnemyHeartHugger, int> HeartNetworkView =
                AccessTools.FieldRefAccess<EnemyHeartHugger, int>("networkTargetViewID");
            private static readonly AccessTools.FieldRef<EnemyHeartHugger, bool> HeartNetworkDirty =
                AccessTools.FieldRefAccess<EnemyHeartHugger, bool>("networkTargetDirty");
            private static readonly AccessTools.FieldRef<EnemyHeartHugger, List<PlayerAvatar>> HeartClientPlayers =
                AccessTools.FieldRefAccess<EnemyHeartHugger, List<PlayerAvatar>>("playersInGasClient");
            /// <summary>
            /// Kept as plain FieldInfo because the list's element type is the nested PlayersInGas
            /// type, so the list is read as a non-generic IList and each entry's avatar through
            /// HeartGasPlayer.
            /// </summary>
            private static readonly FieldInfo HeartGasEntries =
                AccessTools.Field(typeof(EnemyHeartHugger), "playersInGas");
            /// <summary>
            /// The nested type is looked up with both Public and NonPublic flags, so it resolves
            /// whatever its visibility.
            /// </summary>
            private static readonly FieldInfo HeartGasPlayer = AccessTools.Field(
                typeof(EnemyHeartHugger).GetNestedType("PlayersInGas", BindingFlags.Public | BindingFlags.NonPublic),
                "playerAvatar");
            private static readonly AccessTools.FieldRef<EnemyHeartHugger, GameObject> HeartBite =
                AccessTools.FieldRefAccess<EnemyHeartHugger, GameObject>("biteHurtCollider");
            private static readonly Action<EnemyHeartHugger, PlayerAvatar> HeartRemoveGas =
                AccessTools.MethodDelegate<Action<EnemyHeartHugger, PlayerAvatar>>(
                    AccessTools.Method(typeof(EnemyHeartHugger), "RemovePlayerFromGas"));
            private static readonly Action<EnemyHeartHugger, EnemyHeartHugger.State> HeartState =
                AccessTools.MethodDelegate<Action<EnemyHeartHugger, EnemyHeartHugger.State>>(
                    AccessTools.Method(typeof(EnemyHeartHugger), "StateSet"));
            private static readonly AccessTools.FieldRef<EnemyHeartHuggerGasGuider, EnemyHeartHugger> GuiderHeart =
                AccessTools.FieldRefAccess<EnemyHeartHuggerGasGuider, EnemyHeartHugger>("enemyHeartHugger");
            private static readonly AccessTools.FieldRef<EnemyHeartHuggerGasGuider, PlayerAvatar> GuiderPlayer =
                AccessTools.FieldRefAccess<EnemyHeartHuggerGasGuider, PlayerAvatar>("player");
            private static readonly AccessTools.FieldRef<EnemyBirthdayBoy, PlayerAvatar> BirthdayTarget =
                AccessTools.FieldRefAccess<EnemyBirthdayBoy, PlayerAvatar>("playerTarget");
            private static readonly Action<EnemyBirthdayBoy, EnemyBirthdayBoy.State> BirthdayState =
                AccessTools.MethodDelegate<Action<EnemyBirthdayBoy, EnemyBirthdayBoy.State>>(
                    AccessTools.Method(typeof(EnemyBirthdayBoy), "UpdateState"));
            private static readonly AccessTools.FieldRef<EnemyHeadGrabber, PlayerAvatar> HeadTarget =
                AccessTools.FieldRefAccess<EnemyHeadGrabber, PlayerAvatar>("playerTarget");
            private static readonly AccessTools.FieldRef<EnemyHeadGrabber, EnemyHeadGrabberAnim> HeadAnimation =
                AccessTools.FieldRefAccess<EnemyHeadGrabber, EnemyHeadGrabberAnim>("anim");
            private static readonly AccessTools.FieldRef<EnemyHeadGrabberAnim, Animator> HeadAnimator =
                AccessTools.FieldRefAccess<EnemyHeadGrabberAnim, Animator>("animator");
            private static readonly Action<EnemyHeadGrabber, EnemyHeadGrabber.State> HeadState =
                AccessTools.MethodDelegate<Action<EnemyHeadGrabber, EnemyHeadGrabber.State>>(
                    AccessTools.Method(typeof(EnemyHeadGrabber), "UpdateState"));
            private static readonly Action<EnemyHeadGrabber> HeadResetPath =
                AccessTools.MethodDelegate<Action<EnemyHeadGrabber>>(
                    AccessTools.Method(typeof(EnemyHeadGrabber), "ResetAgent"));
            /// <summary>
            /// Reflected handles to the head grabber animation component's three attack trigger
            /// fields, in order 01 to 03.
            /// </summary>
            private static readonly FieldInfo[] HeadAttackTriggers =
            {
                AccessTools.Field(typeof(EnemyHeadGrabberAnim), "animAttack01"),
                AccessTools.Field(typeof(EnemyHeadGrabberAnim), "animAttack02"),
                AccessTools.Field(typeof(EnemyHeadGrabberAnim), "animAttack03"),
            };

            /// <summary>
            /// GuardShadowWave compares Epoch with the value it captured at start, and any change
            /// ends that wave. ShadowAttackEntry reads Victim: a live Victim while the shadow has
            /// no target suppresses HurtColliderLogic.
            /// </summary>
            private sealed class ShadowCancellation
            {
                internal int Epoch;
                internal PlayerAvatar Victim;
            }

            /// <summary>
            /// A live Victim while the head grabber has no target blocks its swipe and dropkick
            /// animation events. HeadAttackRequest and OnSpawn clear it.
            /// </summary>
            private sealed class HeadCancellation
            {
                internal PlayerAvatar Victim;
            }

            /// <summary>
            /// Priority.First puts this prefix ahead of other prefixes on these methods, so
            /// ReleaseCurrent sees targets as they stand before the frame's logic. ___enemy is
            /// injected from each controller's private field named enemy, so every listed type
            /// needs that field for patching to succeed.
            /// </summary>
            [HarmonyPatch]
            private static class Tracking
            {
                [HarmonyPriority(Priority.First)]
                private static void Prefix(MonoBehaviour __instance, Enemy ___enemy)
                    => ReleaseCurrent(___enemy, __instance);

                /// <summary>
                /// Nine methods; shadow, ceiling eye and head grabber are patched on Update only,
                /// the others on both Update and FixedUpdate.
                /// </summary>
                private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
                {
                    yield return AccessTools.Method(typeof(EnemyThinMan), "Update");
                    yield return AccessTools.Method(typeof(EnemyThinMan), "FixedUpdate");
                    yield return AccessTools.Method(typeof(EnemyShadow), "Update");
                    yield return AccessTools.Method(typeof(EnemyCeilingEye), "Update");
                    yield return AccessTools.Method(typeof(EnemyHeartHugger), "Update");
                    yield return AccessTools.Method(typeof(EnemyHeartHugger), "FixedUpdate");
                    yield return AccessTools.Method(typeof(EnemyBirthdayBoy), "Update");
                    yield return AccessTools.Method(typeof(EnemyBirthdayBoy), "FixedUpdate");
                    yield return AccessTools.Method(typeof(EnemyHeadGrabber), "Update");
                }
            }

            /// <summary>
            /// Runs ReleaseCurrent and then lets the damage method run only if the enemy is still
            /// in the matching state afterwards.
            /// </summary>
            [HarmonyPatch]
            private static class DirectVictimEffects
            {
                [HarmonyPriority(Priority.First)]
                private static bool Prefix(MonoBehaviour __instance, Enemy ___enemy)
                {
                    ReleaseCurrent(___enemy, __instance);
                    // Example: a thin man that is no longer in Damage once ReleaseCurrent returns
                    // skips StateDamage and StateDamageFixed for this call.
                    if (__instance is EnemyThinMan thin) return thin.currentState == EnemyThinMan.State.Damage;
                    // A ceiling eye runs StateHasTarget only while still in HasTarget; any other
                    // controller type falls through to true and runs unchanged.
                    return !(__instance is EnemyCeilingEye eye) || eye.currentState == EnemyCeilingEye.State.HasTarget;
                }

                private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
                {
                    yield return AccessTools.Method(typeof(EnemyThinMan), "StateDamage");
                    yield return AccessTools.Method(typeof(EnemyThinMan), "StateDamageFixed");
                    yield return AccessTools.Method(typeof(EnemyCeilingEye), "StateHasTarget");
                }
            }

            /// <summary>
            /// Takes over the gas guider's per-frame methods when its hugger may release the guided
            /// player.
            /// </summary>
            [HarmonyPatch]
            private static class ExistingGasCapture
            {
                [HarmonyPriority(Priority.First)]
                private static bool Prefix(EnemyHeartHuggerGasGuider __instance,
                    EnemyHeartHugger ___enemyHeartHugger, PlayerAvatar ___player)
                {
                    // The Unity bool check treats a destroyed hugger like null, so a guider
                    // without a live hugger keeps its normal behaviour.
                    if (!___enemyHeartHugger
                        || !StealthCanRelease(GasEnemy(___enemyHeartHugger), ___player))
                    {
                        return true;
                    }
                    // The final argument of ReleaseHeart is true here, and the guider's own
                    // original Update/FixedUpdate is then skipped for this call.
                    ReleaseHeart(GasEnemy(___enemyHeartHugger), ___enemyHeartHugger, ___player, true);
                    // This is the concrete pooled object that would re-add the released player next.
                    Destroy(__instance.gameObject);
                    return false;
                }

                private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
                {
                    yield return AccessTools.Method(typeof(EnemyHeartHuggerGasGuider), "Update");
                    yield return AccessTools.Method(typeof(EnemyHeartHuggerGasGuider), "FixedUpdate");
                }
            }

            [HarmonyPatch(typeof(EnemyShadow), "EnableWaveColliderDelayed")]
            private static class ShadowDelayedAttack
            {
                /// <summary>
                /// Replaces the returned enumerator, so whatever consumes the result steps the
                /// guarded wrapper instead of the original routine.
                /// </summary>
                private static void Postfix(EnemyShadow __instance, ref IEnumerator __result)
                    => __result = GuardShadowWave(__instance, __result);
            }

            /// <summary>
            /// Because this is an iterator, its body, including the token lookup and the captured
            /// scene, stamp and epoch, first runs on the first MoveNext, not when
            /// EnableWaveColliderDelayed returns.
            /// </summary>
            private static IEnumerator GuardShadowWave(EnemyShadow shadow, IEnumerator original)
            {
                // GetValue creates a record when the shadow has none, so every wave is tied to
                // some token.
                ShadowCancellation token = ShadowCancellations.GetValue(shadow, _ => new ShadowCancellation());
                int epoch = token.Epoch;
                int scene = SceneManager.GetActiveScene().handle;
                string combatStamp = CombatStamp;
                // The finally block disposes the original whether the loop ends by a failed check,
                // by completion, or by the wrapper itself being disposed, so the original's own
                // finally blocks run.
                try
                {
                    // MoveNext is tested last, so the original advances only after every check
                    // passes. Example: if OnSpawn removes the entry during a wait, TryGetValue
                    // fails and the original's remaining steps never run; a scene change, a new
                    // CombatStamp or a changed Epoch end it the same way.
                    while (shadow && scene == SceneManager.GetActiveScene().handle
                        && combatStamp == CombatStamp && ShadowCancellations.TryGetValue(shadow, out var current)
                        && ReferenceEquals(current, token) && current.Epoch == epoch && original.MoveNext())
                    {
                        yield return original.Current;
                    }
                }
                finally
                {
                    (original as IDisposable)?.Dispose();
                }
            }

            /// <summary>
            /// Releases current targets first, then decides whether the shadow's hurt-collider
            /// logic may run at all.
            /// </summary>
            [HarmonyPatch(typeof(EnemyShadow), "HurtColliderLogic")]
            private static class ShadowAttackEntry
            {
                [HarmonyPriority(Priority.First)]
                private static bool Prefix(EnemyShadow __instance, Enemy ___enemy)
                {
                    // The original is skipped only when the shadow has no target and its record
                    // holds a live Victim; a target, no record or a dead Victim all let it run.
                    ReleaseCurrent(___enemy, __instance);
                    // A player may be acquired between the delayed-wave cancellation and the return call.
                    return ShadowTarget.Invoke(__instance)
                        || !ShadowCancellations.TryGetValue(__instance, out var cancellation)
                        || !cancellation.Victim;
                }
            }

            /// <summary>
            /// Removing the entry also ends any GuardShadowWave from the earlier life, since its
            /// TryGetValue no longer finds the same token.
            /// </summary>
            [HarmonyPatch(typeof(EnemyShadow), "OnSpawn")]
            private static class ShadowNewLife
            {
                // Do not inherit a cancellation that belongs to the released identity's final life.
                private static void Prefix(EnemyShadow __instance) => ShadowCancellations.Remove(__instance);
            }

            /// <summary>
            /// A new head grabber life starts with no lunge block.
            /// </summary>
            [HarmonyPatch(typeof(EnemyHeadGrabber), "OnSpawn")]
            private static class HeadNewLife
            {
                private static void Prefix(EnemyHeadGrabber __instance) => HeadCancellations.Remove(__instance);
            }

            [HarmonyPatch(typeof(EnemyHeadGrabber), "AttackSet")]
            private static class HeadAttackRequest
            {
                [HarmonyPriority(Priority.First)]
                private static bool Prefix(EnemyHeadGrabber __instance, Enemy ___enemy, ref bool __result)
                {
                    // The grabber's chosen target is read before the attack is set up.
                    PlayerAvatar player = HeadTarget.Invoke(__instance);
                    if (player && StealthCanRelease(___enemy, player))
                    {
                        Release(___enemy, player);
                        // Setting __result to false reports to the caller that no attack was set,
                        // and returning false skips the original.
                        __result = false;
                        return false;
                    }
                    if (player)
                    {
                        // A target that cannot be released attacks normally, so any old
                        // cancellation is dropped and HeadPendingLunge no longer blocks its
                        // animation events.
                        HeadCancellations.Remove(__instance);
                    }
                    return true;
                }

            }

            /// <summary>
            /// Guards animation events that can still fire after the target was cleared mid-attack.
            /// </summary>
            [HarmonyPatch]
            private static class HeadPendingLunge
            {
                private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
                {
                    yield return AccessTools.Method(typeof(EnemyHeadGrabberAnim), "EventAttackSwipe");
                    yield return AccessTools.Method(typeof(EnemyHeadGrabberAnim), "EventDropkickStart");
                }

                /// <summary>
                /// ___controller is the animation component's link to its grabber. The event is
                /// blocked only when that grabber is alive, has no target and its record holds a
                /// live Victim; a missing controller lets the event run.
                /// </summary>
                [HarmonyPriority(Priority.First)]
                private static bool Prefix(EnemyHeadGrabber ___controller)
                    => !___controller || HeadTarget.Invoke(___controller)
                        || !HeadCancellations.TryGetValue(___controller, out var cancellation)
                        || !cancellation.Victim;
            }

            /// <summary>
            /// The first enemy controller component found decides the result, checked in the order
            /// shown; an enemy with none of these five types gets false. In each check the "is A or
            /// B" pattern binds as one test, so it reads as no target and a listed state.
            /// </summary>
            internal static bool BlocksRetiredMeleeHit(Enemy enemy)
            {
                if (((Component)enemy).TryGetComponent<EnemyThinMan>(out var thin))
                {
                    return !ThinTarget.Invoke(thin)
                        && thin.currentState is EnemyThinMan.State.Idle
                            or EnemyThinMan.State.Flee or EnemyThinMan.State.Stunned;
                }
                if (((Component)enemy).TryGetComponent<EnemyShadow>(out var shadow))
                {
                    // Example: a shadow with no playerTarget in Attack returns true; the same
                    // shadow with a target returns false.
                    return !ShadowTarget.Invoke(shadow)
                        && shadow.currentState is EnemyShadow.State.Idle or EnemyShadow.State.Attack
                            or EnemyShadow.State.Disappear or EnemyShadow.State.Despawn
                            or EnemyShadow.State.Disappeared;
                }
                if (((Component)enemy).TryGetComponent<EnemyHeartHugger>(out var heart))
                {
                    // The heart hugger also needs an empty playersInGas list, so a player still
                    // held in its gas keeps the hit from being blocked.
                    return !HeartTarget.Invoke(heart) && ((System.Collections.IList)HeartGasEntries.GetValue(heart)).Count == 0
                        && heart.currentState is EnemyHeartHugger.State.Stunned or
                            EnemyHeartHugger.State.Blocked or EnemyHeartHugger.State.ReturningHome or
                            EnemyHeartHugger.State.Despawn or
                            EnemyHeartHugger.State.Despawned;
                }
                if (((Component)enemy).TryGetComponent<EnemyBirthdayBoy>(out var birthday))
                {
                    return !BirthdayTarget.Invoke(birthday)
                        && birthday.currentState is EnemyBirthdayBoy.State.Idle or EnemyBirthdayBoy.State.Walk
                            or EnemyBirthdayBoy.State.Stunned or EnemyBirthdayBoy.State.Despawn
                            or EnemyBirthdayBoy.State.RetreatMove;
                }
                return ((Component)enemy).TryGetComponent<EnemyHeadGrabber>(out var head)
                    && !HeadTarget.Invoke(head) && head.currentState is EnemyHeadGrabber.State.Idle
                        or EnemyHeadGrabber.State.Stunned or EnemyHeadGrabber.State.Leave
                        or EnemyHeadGrabber.State.Despawn;
            }

            /// <summary>
            /// Does nothing unless the active plugin instance exists and is the authority; a null
            /// Active compares as not true.
            /// </summary>
            private static void ReleaseCurrent(Enemy enemy, MonoBehaviour controller)
            {
                if (ClassModPlugin.Active?.IsAuthority != true) return;
                // The thin man is matched in its own if, outside the else-if chain that follows.
                if (controller is EnemyThinMan thin
                    && ThinTarget.Invoke(thin) is PlayerAvatar thinVictim
                    && thinVictim) Release(enemy, thinVictim);

                if (controller is EnemyShadow shadow)
                {
                    PlayerAvatar current = ShadowTarget.Invoke(shadow);
                    if (current) Release(enemy, current);
                    PlayerAvatar pending = ShadowPending.Invoke(shadow);
                    // The pending target is released only when it is a different object, so one
                    // player is not released twice in a single call.
                    if (pending && pending != current) Release(enemy, pending);
                }
                else if (controller is EnemyCeilingEye eye && EyeTarget.Invoke(eye) is PlayerAvatar eyeVictim && eyeVictim)
                {
                    Release(enemy, eyeVictim);
                }
                else if (controller is EnemyHeartHugger heart)
                {
                    // The set merges the client gas list, the server gas entries and the current
                    // target, so each player is released once per call even when listed in several
                    // sources.
                    var victims = new HashSet<PlayerAvatar>(HeartClientPlayers.Invoke(heart));
                    foreach (object entry in (System.Collections.IList)HeartGasEntries.GetValue(heart))
                    {
                        // Entries whose avatar is missing or destroyed are skipped.
                        if (HeartGasPlayer.GetValue(entry) is PlayerAvatar entered && entered) victims.Add(entered);
                    }
                    if (HeartTarget.Invoke(heart)) victims.Add(HeartTarget.Invoke(heart));
                    foreach (PlayerAvatar victim in victims)
                    {
                        // Checked again because players taken from the client list are not
                        // filtered before they enter the set.
                        if (victim) Release(enemy, victim);
                    }
                }
                else if (controller is EnemyBirthdayBoy birthday)
                {
                    PlayerAvatar guest = BirthdayTarget.Invoke(birthday);
                    if (guest) Release(enemy, guest);
                    // The animator's look target is released as well when it is a live player
                    // other than the target.
                    if (birthday.anim && birthday.anim.lookTarget && birthday.anim.lookTarget != guest)
                        Release(enemy, birthday.anim.lookTarget);
                }
                else if (controller is EnemyHeadGrabber head
                    && HeadTarget.Invoke(head) is PlayerAvatar victim
                    && victim) Release(enemy, victim);
            }
        }

        /// <summary>
        /// Three layered line renderers for one rim edge, the two corner indices it joins, and
        /// whether it lies on the floor.
        /// </summary>
        private sealed class BarrierRim
        {
            internal readonly LineRenderer Core;
            internal readonly LineRenderer Glow;
            internal readonly LineRenderer Bloom;
            internal readonly int Left;
            internal readonly int Right;
            internal readonly bool Floor;
            /// <summary>
            /// A two-element position buffer created with the rim; the array reference is fixed but
            /// its elements can be rewritten.
            /// </summary>
            internal readonly Vector3[] Points = new Vector3[2];

            internal BarrierRim(LineRenderer core, LineRenderer glow, LineRenderer bloom,
                int left, int right, bool floor)
            {
                Core = core;
                Glow = glow;
                Bloom = bloom;
                Left = left;
                Right = right;
                Floor = floor;
            }
        }

        /// <summary>
        /// Groups a sigil's renderers and the per-vertex color buffers for its glint mesh and
        /// optional ink mesh.
        /// </summary>
        private sealed class SupportSigil
        {
            internal readonly MeshRenderer Glow;
            internal readonly MeshRenderer Line;
            internal readonly MeshRenderer Halo;
            internal readonly MeshRenderer FloatingElement;
            internal readonly Mesh GlintMesh;
            internal readonly Color32[] GlintColors;
            internal readonly Mesh InkMesh;
            internal readonly Color32[] InkColors;
            internal readonly bool Ward;

            internal SupportSigil(MeshRenderer glow, MeshRenderer line, MeshRenderer halo,
                MeshRenderer floatingElement, Mesh glintMesh, bool ward, Mesh inkMesh = null)
            {
                Glow = glow;
                Line = line;
                Halo = halo;
                FloatingElement = floatingElement;
                GlintMesh = glintMesh;
                // Sized once from the glint mesh, so one color per vertex at construction;
                // glintMesh must be non-null, and a later change in vertex count would leave the
                // array out of step.
                GlintColors = new Color32[glintMesh.vertexCount];
                InkMesh = inkMesh;
                // With no ink mesh, InkColors stays null rather than empty.
                InkColors = inkMesh ? new Color32[inkMesh.vertexCount] : null;
                Ward = ward;
            }
        }
    }
}
