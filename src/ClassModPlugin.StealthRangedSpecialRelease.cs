/*
 * Harmony patches here tie a stealth check into several enemy types. A prefix calls
 * StealthRangedRelease.Refresh before each listed enemy's Update and before the bomb thrower
 * head's Update, FixedUpdate and StateSpawn. A second set of prefixes skips delayed attack
 * callbacks unless the enemy is still in an attacking state. StateSpawn's player roster is
 * narrowed to players not hidden from the owning enemy, and HurtCollider.PlayerHurt is skipped
 * when the active plugin asks for it. StealthSpecialRelease.Release pushes special enemies out of
 * their attack states for one player and publishes that release, while ApplyPeerRelease only
 * clears the matching target fields and effects on this machine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Timers;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using Debug = UnityEngine.Debug;
using OpCodes = System.Reflection.Emit.OpCodes;
using Timer = System.Timers.Timer;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        private static partial class StealthRangedRelease
        {
            /// <summary>
            /// Accessors to private game fields and methods are resolved by name once, when the
            /// class is first initialized, and then shared by every call.
            /// </summary>
            private static readonly AccessTools.FieldRef<EnemyBeamer, PlayerAvatar> BeamerTarget =
                AccessTools.FieldRefAccess<EnemyBeamer, PlayerAvatar>("playerTarget");
            private static readonly AccessTools.FieldRef<EnemyBeamer, PlayerAvatar> BeamerPending =
                AccessTools.FieldRefAccess<EnemyBeamer, PlayerAvatar>("networkTargetPending");
            private static readonly AccessTools.FieldRef<EnemyBeamer, int> BeamerSent =
                AccessTools.FieldRefAccess<EnemyBeamer, int>("networkTargetSentViewID");
            /// <summary>
            /// A null instance makes this an open delegate, so the EnemyBeamer is passed as the
            /// first argument. Calling it runs the game's own UpdateState rather than writing
            /// currentState directly.
            /// </summary>
            private static readonly Action<EnemyBeamer, EnemyBeamer.State> BeamerState =
                AccessTools.MethodDelegate<Action<EnemyBeamer, EnemyBeamer.State>>(
                    AccessTools.Method(typeof(EnemyBeamer), "UpdateState"), null, true);
            private static readonly AccessTools.FieldRef<EnemyBeamer, SemiLaser> Laser =
                AccessTools.FieldRefAccess<EnemyBeamer, SemiLaser>("laser");
            /// <summary>
            /// The laser's active timer, active flag and hurt collider are reached through the
            /// SemiLaser held in the beamer's laser field.
            /// </summary>
            private static readonly AccessTools.FieldRef<SemiLaser, float> LaserTimer =
                AccessTools.FieldRefAccess<SemiLaser, float>("isActiveTimer");
            private static readonly AccessTools.FieldRef<SemiLaser, bool> LaserActive =
                AccessTools.FieldRefAccess<SemiLaser, bool>("isActive");
            private static readonly AccessTools.FieldRef<SemiLaser, HurtCollider> LaserHurt =
                AccessTools.FieldRefAccess<SemiLaser, HurtCollider>("hurtCollider");
            /// <summary>
            /// The hunter's aim is read as a pair: the flag says whether the transform field is
            /// meant to be used.
            /// </summary>
            private static readonly AccessTools.FieldRef<EnemyHunter, bool> HunterHasAim =
                AccessTools.FieldRefAccess<EnemyHunter, bool>("investigatePointHasTransform");
            private static readonly AccessTools.FieldRef<EnemyHunter, Transform> HunterAim =
                AccessTools.FieldRefAccess<EnemyHunter, Transform>("investigatePointTransform");
            private static readonly AccessTools.FieldRef<EnemyBombThrower, Enemy> BombEnemy =
                AccessTools.FieldRefAccess<EnemyBombThrower, Enemy>("enemy");
            private static readonly AccessTools.FieldRef<EnemyBombThrower, PlayerAvatar> BombTarget =
                AccessTools.FieldRefAccess<EnemyBombThrower, PlayerAvatar>("playerTarget");
            /// <summary>
            /// The bomb thrower's state is read through this field, while changes go through the
            /// BombState delegate below.
            /// </summary>
            private static readonly AccessTools.FieldRef<EnemyBombThrower, EnemyBombThrower.State>
                BombCurrentState =
                    AccessTools.FieldRefAccess<EnemyBombThrower, EnemyBombThrower.State>("currentState");
            private static readonly AccessTools.FieldRef<EnemyBombThrower, EnemyBombThrowerHead> BombHead =
                AccessTools.FieldRefAccess<EnemyBombThrower, EnemyBombThrowerHead>("head");
            private static readonly Action<EnemyBombThrower, EnemyBombThrower.State> BombState =
                AccessTools.MethodDelegate<Action<EnemyBombThrower, EnemyBombThrower.State>>(
                    AccessTools.Method(typeof(EnemyBombThrower), "UpdateState"), null, true);
            /// <summary>
            /// UpdatePlayerTarget is called on the thrower and on its head (HeadSetTarget) through
            /// separate delegates, because each object keeps its own playerTarget field.
            /// </summary>
            private static readonly Action<EnemyBombThrower, PlayerAvatar> BombSetTarget =
                AccessTools.MethodDelegate<Action<EnemyBombThrower, PlayerAvatar>>(
                    AccessTools.Method(typeof(EnemyBombThrower), "UpdatePlayerTarget"), null, true);
            private static readonly AccessTools.FieldRef<EnemyBombThrowerHead, PlayerAvatar> HeadTarget =
                AccessTools.FieldRefAccess<EnemyBombThrowerHead, PlayerAvatar>("playerTarget");
            /// <summary>
            /// Links a head back to the EnemyBombThrower that controls it.
            /// </summary>
            private static readonly AccessTools.FieldRef<EnemyBombThrowerHead, EnemyBombThrower> HeadOwner =
                AccessTools.FieldRefAccess<EnemyBombThrowerHead, EnemyBombThrower>("controller");
            private static readonly Action<EnemyBombThrowerHead, PlayerAvatar> HeadSetTarget =
                AccessTools.MethodDelegate<Action<EnemyBombThrowerHead, PlayerAvatar>>(
                    AccessTools.Method(typeof(EnemyBombThrowerHead), "UpdatePlayerTarget"), null, true);
            private static readonly AccessTools.FieldRef<EnemyElsa, PlayerAvatar> ElsaTarget =
                AccessTools.FieldRefAccess<EnemyElsa, PlayerAvatar>("playerTarget");
            private static readonly Action<EnemyElsa, EnemyElsa.State> ElsaState =
                AccessTools.MethodDelegate<Action<EnemyElsa, EnemyElsa.State>>(
                    AccessTools.Method(typeof(EnemyElsa), "UpdateState"), null, true);
            /// <summary>
            /// For Upscream the target field is named targetPlayer, unlike the playerTarget field
            /// the other enemies use.
            /// </summary>
            private static readonly AccessTools.FieldRef<EnemyUpscream, PlayerAvatar> ScreamTarget =
                AccessTools.FieldRefAccess<EnemyUpscream, PlayerAvatar>("targetPlayer");
            private static readonly AccessTools.FieldRef<EnemyUpscream, bool> ScreamImpulse =
                AccessTools.FieldRefAccess<EnemyUpscream, bool>("attackImpulse");
            private static readonly Action<EnemyUpscream, EnemyUpscream.State> ScreamState =
                AccessTools.MethodDelegate<Action<EnemyUpscream, EnemyUpscream.State>>(
                    AccessTools.Method(typeof(EnemyUpscream), "UpdateState"), null, true);
            private static readonly AccessTools.FieldRef<EnemyBowtie, PlayerAvatar> BowtieTarget =
                AccessTools.FieldRefAccess<EnemyBowtie, PlayerAvatar>("playerTarget");
            /// <summary>
            /// Bowtie's Animator and yell particle systems sit on its EnemyBowtieAnim component, so
            /// they are reached in two steps through the anim field.
            /// </summary>
            private static readonly AccessTools.FieldRef<EnemyBowtie, EnemyBowtieAnim> BowtieAnim =
                AccessTools.FieldRefAccess<EnemyBowtie, EnemyBowtieAnim>("anim");
            private static readonly AccessTools.FieldRef<EnemyBowtieAnim, Animator> BowtieAnimator =
                AccessTools.FieldRefAccess<EnemyBowtieAnim, Animator>("animator");
            private static readonly AccessTools.FieldRef<EnemyBowtieAnim, ParticleSystem>
                BowtieParticles =
                    AccessTools.FieldRefAccess<EnemyBowtieAnim, ParticleSystem>("particleYell");
            private static readonly AccessTools.FieldRef<EnemyBowtieAnim, ParticleSystem>
                BowtieSmallParticles =
                    AccessTools.FieldRefAccess<EnemyBowtieAnim, ParticleSystem>("particleYellSmall");
            private static readonly Action<EnemyBowtie, EnemyBowtie.State> BowtieState =
                AccessTools.MethodDelegate<Action<EnemyBowtie, EnemyBowtie.State>>(
                    AccessTools.Method(typeof(EnemyBowtie), "UpdateState"), null, true);
        }

        /// <summary>
        /// With no target in the attribute, Harmony patches every method that TargetMethods yields,
        /// all six enemy Update methods here.
        /// </summary>
        [HarmonyPatch]
        private static class StealthRangedTracking
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(EnemyBeamer), "Update");
                yield return AccessTools.Method(typeof(EnemyHunter), "Update");
                yield return AccessTools.Method(typeof(EnemyBombThrower), "Update");
                yield return AccessTools.Method(typeof(EnemyElsa), "Update");
                yield return AccessTools.Method(typeof(EnemyUpscream), "Update");
                yield return AccessTools.Method(typeof(EnemyBowtie), "Update");
            }
            /// <summary>
            /// ___enemy is filled by Harmony from a private instance field named enemy, so every
            /// patched class must declare that field. Refresh runs before the original Update on
            /// each frame.
            /// </summary>
            private static void Prefix(Enemy ___enemy) =>
                StealthRangedRelease.Refresh(___enemy);
        }

        /// <summary>
        /// A prefix that returns false makes Harmony skip the original method, so a blocked attack
        /// event does nothing.
        /// </summary>
        [HarmonyPatch]
        private static class StealthRangedDelayedAttacks
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(EnemyUpscreamAnim), "AttackImpulse");
                yield return AccessTools.Method(typeof(EnemyBombThrowerAnim), "EventAttack");
                yield return AccessTools.Method(typeof(EnemyBeamer), "MeleeTriggerRPC");
            }

            /// <summary>
            /// __instance is typed as MonoBehaviour so that one prefix can serve the two animation
            /// classes and EnemyBeamer.
            /// </summary>
            private static bool Prefix(
                MonoBehaviour __instance,
                Enemy ___enemy)
            {
                Enemy enemy = ___enemy;
                // With no enemy, the original method runs unchanged.
                if (!enemy) return true;
                // Refresh runs before the state check so that a state changed by Refresh is the
                // one tested.
                StealthRangedRelease.Refresh(enemy);
                // Each patched type has its own test. Upscream must be in Attack, and the bomb
                // thrower must pass BombIsAttacking. A beamer must be in BeamStart or BeamFire, so
                // a beamer in any other state skips MeleeTriggerRPC. Any other instance type falls
                // through to true.
                bool allowed = __instance is EnemyUpscreamAnim
                    ? enemy.GetComponent<EnemyUpscream>().currentState ==
                        EnemyUpscream.State.Attack
                    : __instance is EnemyBombThrowerAnim
                        ? StealthRangedRelease.BombIsAttacking(
                            enemy.GetComponent<EnemyBombThrower>())
                        : !(__instance is EnemyBeamer beamer) ||
                            beamer.currentState == EnemyBeamer.State.BeamStart ||
                            beamer.currentState == EnemyBeamer.State.BeamFire;
                return allowed;
            }
        }

        /// <summary>
        /// Covers the head's own per-frame and spawn methods, where no enemy field is available for
        /// ___enemy injection.
        /// </summary>
        [HarmonyPatch]
        private static class StealthBombHeadTracking
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(EnemyBombThrowerHead), "Update");
                yield return AccessTools.Method(typeof(EnemyBombThrowerHead), "FixedUpdate");
                yield return AccessTools.Method(typeof(EnemyBombThrowerHead), "StateSpawn");
            }
            private static void Prefix(EnemyBombThrowerHead __instance)
            {
                // The owning enemy comes from HeadSource. A head with no resolvable enemy is left
                // alone.
                Enemy enemy = StealthRangedRelease.HeadSource(__instance);
                if (enemy) StealthRangedRelease.Refresh(enemy);
            }
        }

        [HarmonyPatch(
            typeof(EnemyBombThrowerHead),
            "StateSpawn")]
        private static class StealthBombHeadCandidates
        {
            // Only this exact roster is filtered to the owner's visible players.
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions)
            {
                // PlayerGetList takes no arguments, so replacing its call with ldarg.0 plus a call
                // to Candidates(head) leaves the same List<PlayerAvatar> on the stack for the
                // following code.
                MethodInfo roster = AccessTools.Method(typeof(SemiFunc), "PlayerGetList");
                foreach (CodeInstruction instruction in instructions)
                {
                    // Instructions other than the roster call pass through untouched.
                    if (!instruction.Calls(roster)) yield return instruction;
                    else
                    {
                        // Labels and exception blocks move onto the new first instruction so that
                        // branches aimed at the old call still land at the start of the
                        // replacement.
                        yield return new CodeInstruction(
                            OpCodes.Ldarg_0).MoveLabelsFrom(instruction)
                            .MoveBlocksFrom(instruction);
                        yield return CodeInstruction.Call(
                            typeof(StealthBombHeadCandidates), "Candidates");
                    }
                }
            }
            /// <summary>
            /// Called from inside the patched StateSpawn, with the head passed as this.
            /// </summary>
            private static List<PlayerAvatar> Candidates(EnemyBombThrowerHead head)
            {
                Enemy enemy = StealthRangedRelease.HeadSource(head);
                List<PlayerAvatar> roster = SemiFunc.PlayerGetList();
                ClassModPlugin plugin = Active;
                // The full roster is returned when there is no active plugin, combat is
                // unavailable, this machine is not the authority, or no owner enemy is found.
                // Otherwise FindAll builds a new list without the players hidden from the enemy.
                // For example, a roster of three players with one hidden gives a list of two.
                return plugin == null || !plugin.CombatAvailable ||
                    !plugin.IsAuthority || !enemy
                        ? roster
                        : roster.FindAll(player =>
                            !IsHiddenFrom(enemy, player));
            }
        }

        /// <summary>
        /// A mutable holder whose fields are internal, so the enclosing plugin sets and reads them
        /// directly.
        /// </summary>
        private sealed class StealthContactProbe
        {
            internal double Until;
            internal double StartedFixedTime;
            internal PhysGrabObject Item;
            internal bool Pending;
        }

        /// <summary>
        /// The first parameter of PlayerHurt is taken positionally as __0, the player being hurt.
        /// </summary>
        [HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
        private static class StealthRetiredMeleeHit
        {
            /// <summary>
            /// Priority.First runs this prefix before other prefixes on PlayerHurt. The original is
            /// skipped only when StealthBlocksRetiredMeleeHit returns true. A null Active yields
            /// null, which is not true, so the hit goes ahead.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(
                HurtCollider __instance,
                PlayerAvatar __0) =>
                Active?.StealthBlocksRetiredMeleeHit(__instance, __0) != true;
        }

        private static partial class StealthSpecialRelease
        {
            /// <summary>
            /// Each enemy type is checked on its own, so an enemy with several of these components
            /// runs every matching block and may publish the release more than once.
            /// </summary>
            internal static void Release(Enemy enemy, PlayerAvatar player)
            {
                // StealthCanRelease gates every change below.
                if (!StealthCanRelease(enemy, player)) return;
                // The thin man is only affected when it is targeting this player.
                if (enemy.TryGetComponent(out EnemyThinMan thinMan) &&
                    ReferenceEquals(ThinTarget(thinMan), player))
                {
                    // Only the five engaged states are sent to Despawn. A thin man targeting the
                    // player in any other state is left as is, but the release is still published.
                    if (thinMan.currentState == EnemyThinMan.State.Detect ||
                        thinMan.currentState == EnemyThinMan.State.Pause ||
                        thinMan.currentState == EnemyThinMan.State.Attack ||
                        thinMan.currentState == EnemyThinMan.State.MoveToPlayer ||
                        thinMan.currentState == EnemyThinMan.State.Stuck)
                        ThinState(thinMan, EnemyThinMan.State.Despawn);
                    PublishStealthRelease(enemy, player);
                }
                // A shadow matches if the player is its current target or its pending target.
                if (enemy.TryGetComponent(out EnemyShadow shadow) &&
                    (ReferenceEquals(ShadowTarget(shadow), player) ||
                    ReferenceEquals(ShadowPending(shadow), player)))
                {
                    // The state change needs the player to be the current target, not just
                    // pending. The path is reset before the state moves to Normal.
                    if (ReferenceEquals(ShadowTarget(shadow), player) &&
                        (shadow.currentState == EnemyShadow.State.Attack ||
                        shadow.currentState == EnemyShadow.State.Death ||
                        shadow.currentState == EnemyShadow.State.Despawn ||
                        shadow.currentState == EnemyShadow.State.DespawnRPC))
                    { ShadowResetPath(shadow); ShadowState(shadow, EnemyShadow.State.Normal); }
                    PublishStealthRelease(enemy, player);
                }
                if (enemy.TryGetComponent(out EnemyCeilingEye eye) &&
                    ReferenceEquals(EyeTarget(eye), player))
                {
                    // A ceiling eye that is firing at the player goes to EndBeam. In other states
                    // only the release is published.
                    if (eye.currentState == EnemyCeilingEye.State.Beam)
                        EyeState(eye, EnemyCeilingEye.State.EndBeam);
                    PublishStealthRelease(enemy, player);
                }
                // The heart hugger is handled in ReleaseHeart, which does its own matching against
                // gas entries, target and client players.
                if (enemy.TryGetComponent(out EnemyHeartHugger heart))
                    ReleaseHeart(enemy, heart, player);
                if (enemy.TryGetComponent(out EnemyBirthdayBoy birthday))
                {
                    // A match on the animation look target alone publishes the release without any
                    // state change.
                    if (ReferenceEquals(BirthdayTarget(birthday), player) ||
                        birthday.anim && ReferenceEquals(birthday.anim.lookTarget, player))
                    {
                        if (ReferenceEquals(BirthdayTarget(birthday), player))
                        {
                            // Attack and Cooldown lead to Leave, while the peek and trigger-wait
                            // states fall back to Detect.
                            if (birthday.currentState == EnemyBirthdayBoy.State.Attack ||
                                birthday.currentState == EnemyBirthdayBoy.State.Cooldown)
                                BirthdayState(birthday, EnemyBirthdayBoy.State.Leave);
                            else if (birthday.currentState == EnemyBirthdayBoy.State.Peek11 ||
                                birthday.currentState == EnemyBirthdayBoy.State.Peek10 ||
                                birthday.currentState == EnemyBirthdayBoy.State.Peek01 ||
                                birthday.currentState == EnemyBirthdayBoy.State.TriggerWait10 ||
                                birthday.currentState == EnemyBirthdayBoy.State.TriggerWait01 ||
                                birthday.currentState == EnemyBirthdayBoy.State.TriggerWait11)
                                BirthdayState(birthday, EnemyBirthdayBoy.State.Detect);
                        }
                        PublishStealthRelease(enemy, player);
                    }
                }
                if (enemy.TryGetComponent(out EnemyHeadGrabber head) &&
                    ReferenceEquals(HeadTarget(head), player))
                {
                    // Hide, Kill2 and Kill3 fall back to Search, while Kill and IntroStop go to
                    // Peek2. The path is reset first in both cases.
                    if (head.currentState == EnemyHeadGrabber.State.Hide ||
                        head.currentState == EnemyHeadGrabber.State.Kill2 ||
                        head.currentState == EnemyHeadGrabber.State.Kill3)
                    { HeadResetPath(head); HeadState(head, EnemyHeadGrabber.State.Search); }
                    else if (head.currentState == EnemyHeadGrabber.State.Kill ||
                        head.currentState == EnemyHeadGrabber.State.IntroStop)
                    { HeadResetPath(head); HeadState(head, EnemyHeadGrabber.State.Peek2); }
                    PublishStealthRelease(enemy, player);
                }
            }

            /// <summary>
            /// knownGuider lets a caller go ahead with the release even when no gas entry, target
            /// or client list refers to the player.
            /// </summary>
            private static void ReleaseHeart(
                Enemy enemy,
                EnemyHeartHugger heart,
                PlayerAvatar player,
                bool knownGuider = false)
            {
                // The gas entries are read by reflection as a plain IList of objects, and each
                // player is pulled out through HeartGasPlayer.
                IList entries = (IList)HeartGasEntries.GetValue(heart);
                if (!ContainsGasPlayer(entries, player) && !knownGuider &&
                    !ReferenceEquals(HeartTarget(heart), player) &&
                    !HeartClientPlayers(heart).Contains(player)) return;
                // Gas is removed for this player before any guider objects are destroyed.
                HeartRemoveGas(heart, player);
                // FindObjectsByType scans the whole scene without sorting. Only guiders tied to
                // both this heart and this player are destroyed.
                foreach (
                    EnemyHeartHuggerGasGuider guider in
                    UnityEngine.Object.FindObjectsByType<EnemyHeartHuggerGasGuider>(
                        FindObjectsSortMode.None))
                {
                    if (guider && ReferenceEquals(GuiderHeart(guider), heart) &&
                        ReferenceEquals(GuiderPlayer(guider), player))
                        UnityEngine.Object.Destroy(guider.gameObject);
                }
                // The released player is skipped by reference, so the result does not depend on
                // whether HeartRemoveGas has already dropped its entry. For example, entries for A
                // and B while releasing A give true, and the state stays as it is.
                bool hasOtherTarget = false;
                foreach (object gas in entries)
                {
                    PlayerAvatar other = HeartGasPlayer.GetValue(gas) as PlayerAvatar;
                    // The first test catches entries whose player is not a PlayerAvatar, and the
                    // second catches destroyed Unity objects.
                    if (other != null && other &&
                        !ReferenceEquals(other, player)) hasOtherTarget = true;
                }
                // ChargeLost is set only when no one else is gassed, the target is empty or is
                // this player, and the heart is in a charge or attack state.
                if (!hasOtherTarget && (!HeartTarget(heart) ||
                        ReferenceEquals(HeartTarget(heart), player)) &&
                    (heart.currentState == EnemyHeartHugger.State.ChargeEnter ||
                     heart.currentState == EnemyHeartHugger.State.Charge ||
                     heart.currentState == EnemyHeartHugger.State.ChargeAttack ||
                     heart.currentState == EnemyHeartHugger.State.ChargeEnd ||
                     heart.currentState == EnemyHeartHugger.State.Attack ||
                     heart.currentState == EnemyHeartHugger.State.AttackHold))
                    HeartState(heart, EnemyHeartHugger.State.ChargeLost);
                PublishStealthRelease(enemy, player);
            }

            /// <summary>
            /// A linear scan. An entry whose player is missing or not a PlayerAvatar compares as
            /// null, which matches only a null player.
            /// </summary>
            private static bool ContainsGasPlayer(IList entries, PlayerAvatar player)
            {
                foreach (object gas in entries)
                    if (ReferenceEquals(HeartGasPlayer.GetValue(gas) as PlayerAvatar, player))
                        return true;
                return false;
            }

            /// <summary>
            /// This clears target references and effects directly and calls no state methods. A
            /// missing or destroyed enemy or player stops it at once.
            /// </summary>
            internal static void ApplyPeerRelease(Enemy enemy, PlayerAvatar player)
            {
                if (!enemy || !player) return;
                if (enemy.TryGetComponent(out EnemyThinMan thinMan) &&
                    ReferenceEquals(ThinTarget(thinMan), player))
                        ThinTarget(thinMan) = null;
                // The pending target is cleared on its own, so a shadow that only had the player
                // pending keeps its effects.
                if (enemy.TryGetComponent(out EnemyShadow shadow))
                {
                    if (ReferenceEquals(ShadowPending(shadow), player)) ShadowPending(shadow) = null;
                    if (ReferenceEquals(ShadowTarget(shadow), player))
                    {
                        ShadowTarget(shadow) = null;
                        // A cancellation record is created for the shadow on first use. Epoch goes
                        // up by one on each release and Victim holds the released player.
                        ShadowCancellation cancellation = ShadowCancellations.GetValue(
                            shadow, _ => new ShadowCancellation());
                        ++cancellation.Epoch;
                        cancellation.Victim = player;
                        if (ShadowHit(shadow)) ShadowHit(shadow).SetActive(false);
                        if (ShadowWave(shadow)) ShadowWave(shadow).SetActive(false);
                        // The hit and wave objects are turned off and the wave timer goes back to
                        // zero, together with the woosh lines.
                        ShadowWaveTimer(shadow) = 0f;
                        if (shadow.anim) shadow.anim.ToggleWooshLines(false);
                    }
                }
                if (enemy.TryGetComponent(out EnemyCeilingEye eye) &&
                    ReferenceEquals(EyeTarget(eye), player))
                {
                    EyeTarget(eye) = null;
                    // Both eye timers go back to zero along with the target.
                    EyeDamageTimer(eye) = EyeWaitTimer(eye) = 0f;
                }
                if (enemy.TryGetComponent(out EnemyHeartHugger heart))
                {
                    IList gases = (IList)HeartGasEntries.GetValue(heart);
                    // Entries are removed from the end backward so that RemoveAt does not shift
                    // entries not yet visited. For example, [A, B, A] releasing A removes index 2,
                    // then index 0, leaving [B].
                    for (int index = gases.Count - 1; index >= 0; --index)
                        if (ReferenceEquals(HeartGasPlayer.GetValue(gases[index]) as
                            PlayerAvatar, player)) gases.RemoveAt(index);
                    HeartClientPlayers(heart).RemoveAll(other => ReferenceEquals(other, player));
                    if (ReferenceEquals(HeartTarget(heart), player))
                    {
                        // The target, its has-target flag and the network view id (set to -1) are
                        // cleared together.
                        HeartTarget(heart) = null; HeartHasTarget(heart) = false;
                        HeartNetworkView(heart) = -1;
                    }
                    // Clearing the pending player also clears the dirty flag along with it.
                    if (ReferenceEquals(HeartPending(heart), player))
                    { HeartPending(heart) = null; HeartNetworkDirty(heart) = false; }
                    // The bite object is turned off only when no gas entries, client players or
                    // target remain and the heart is in an idle, roaming, lost or ending state.
                    if (gases.Count == 0 && HeartClientPlayers(heart).Count == 0 &&
                        !HeartTarget(heart) &&
                        (heart.currentState == EnemyHeartHugger.State.Idle ||
                         heart.currentState == EnemyHeartHugger.State.Roam ||
                         heart.currentState == EnemyHeartHugger.State.ChargeLost ||
                         heart.currentState == EnemyHeartHugger.State.AttackEnd ||
                         heart.currentState == EnemyHeartHugger.State.Leave) &&
                        HeartBite(heart)) HeartBite(heart).SetActive(false);
                }
                if (enemy.TryGetComponent(out EnemyBirthdayBoy birthday))
                {
                    // Clearing the target also turns off the animator's attack bool.
                    if (ReferenceEquals(BirthdayTarget(birthday), player))
                    {
                        BirthdayTarget(birthday) = null;
                        if (birthday.anim && birthday.anim.animator)
                            birthday.anim.animator.SetBool("attack", false);
                    }
                    // The look target is cleared on its own, even when the player was not the
                    // target.
                    if (birthday.anim && ReferenceEquals(birthday.anim.lookTarget, player))
                        birthday.anim.lookTarget = null;
                }
                if (enemy.TryGetComponent(out EnemyHeadGrabber head) &&
                    ReferenceEquals(HeadTarget(head), player))
                {
                    // The released player is kept as Victim in the head grabber's cancellation
                    // record, which is created on first use.
                    HeadTarget(head) = null;
                    HeadCancellations.GetValue(head, _ => new HeadCancellation()).Victim = player;
                    EnemyHeadGrabberAnim animation = HeadAnimation(head);
                    // Each field in HeadAttackTriggers holds an int animator parameter id, which
                    // is read from the animation component and reset on its Animator.
                    if (animation && HeadAnimator(animation))
                        foreach (FieldInfo trigger in HeadAttackTriggers)
                            HeadAnimator(animation).ResetTrigger(
                                (int)trigger.GetValue(animation));
                }
            }
        }
    }
}
