/*
 * Keeps enemies from seeing, blocking on, reacting to or staying locked onto players for whom
 * IsStealthTarget holds. Two transpilers reroute specific reads in game methods (the tricycle's
 * blocker existence test and every balloon popper load) through stealth-aware helpers. Prefixes
 * and postfixes clear private target fields through cached field refs and move enemies out of
 * chase or attack states. Stealth balloon pops are marked in AnonymousBalloonPops, which is shared
 * by the pop postfix, the popper helper and the reaction postfix, so the reaction time stays
 * zeroed after popper is nulled. StealthRangedRelease clears ranged enemies' targets and publishes
 * the change, and ApplyPeerRelease applies a matching field-level cleanup without changing states.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RepoClassMod;

public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
{
    static partial class StealthBellaBlockers
    {
        /// <summary>
        /// Finds the first call to OnNavmesh(Vector3, float, bool), then the nearest
        /// UnityEngine.Object implicit bool conversion before it, and swaps that call's target for
        /// IsVisibleBlocker. Both methods take one object reference and return bool, so the stack
        /// stays balanced as long as the tested value is a PlayerAvatar. If either call is missing,
        /// the instructions come back unchanged.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var onNavmesh = AccessTools.Method(typeof(EnemyNavMeshAgent), nameof(EnemyNavMeshAgent.OnNavmesh),
                new[] { typeof(Vector3), typeof(float), typeof(bool) });
            var exists = AccessTools.Method(typeof(UnityEngine.Object), "op_Implicit");
            int call = code.FindIndex(instruction => instruction.Calls(onNavmesh));
            // FindLastIndex with a start index searches backward from the navmesh call toward
            // index 0, so it picks the existence test closest before that call.
            int check = call < 0 ? -1 : code.FindLastIndex(call, instruction => instruction.Calls(exists));
            if (check >= 0)
            {
                code[check].operand = AccessTools.Method(typeof(ClassModPlugin.StealthBellaBlockers), nameof(ClassModPlugin.StealthBellaBlockers.IsVisibleBlocker));
            }
            return code;
        }

        /// <summary>
        /// Returns false for a missing or destroyed player and for a stealth player, so the patched
        /// method treats a stealth player as if no one were blocking.
        /// </summary>
        static bool IsVisibleBlocker(PlayerAvatar player)
        {
            return player && !IsStealthTarget(player);
        }
    }

    static class StealthBellaTargets
    {
        static readonly AccessTools.FieldRef<EnemyTricycle, PlayerAvatar> Blocker =
            AccessTools.FieldRefAccess<EnemyTricycle, PlayerAvatar>("isBlockedByPlayerAvatar");
        static readonly AccessTools.FieldRef<EnemyTricycle, PlayerAvatar> Target =
            AccessTools.FieldRefAccess<EnemyTricycle, PlayerAvatar>("playerTarget");
        static readonly AccessTools.FieldRef<EnemyTricycle, bool> Blocked =
            AccessTools.FieldRefAccess<EnemyTricycle, bool>("isBlockedByPlayer");
        static readonly AccessTools.FieldRef<EnemyTricycle, float> LastBlockCheck =
            AccessTools.FieldRefAccess<EnemyTricycle, float>("isBlockedByPlayerCheckLast");
        static readonly AccessTools.FieldRef<EnemyTricycle, bool> RetryDestination =
            AccessTools.FieldRefAccess<EnemyTricycle, bool>("shouldRetryDestination");
        static readonly Action<EnemyTricycle, EnemyTricycle.State> ChangeState =
            AccessTools.MethodDelegate<Action<EnemyTricycle, EnemyTricycle.State>>(
                AccessTools.Method(typeof(EnemyTricycle), "SetState"));

        /// <summary>
        /// Clears the player from the blocker fields and from the target independently. Only when
        /// the player was the blocker, no target remains, and the tricycle is in a chase state does
        /// it set the retry flag and switch to MoveToPlayer. Example: in Chase with the stealth
        /// player as both blocker and target, both are cleared and the state becomes MoveToPlayer
        /// with a retry.
        /// </summary>
        internal static void DropTarget(EnemyTricycle bella, PlayerAvatar player)
        {
            // Captured before ClearBlocker runs, because the state check below must know whether
            // the player was the blocker before any reset.
            bool wasBlocker = Blocker(bella) == player;
            if (wasBlocker)
            {
                StealthBellaBlockers.ClearBlocker(ref Blocker(bella), ref Blocked(bella), ref LastBlockCheck(bella));
            }
            if (Target(bella) == player)
            {
                Target(bella) = null;
            }
            if (wasBlocker && !Target(bella) &&
                bella.currentState is EnemyTricycle.State.Sozin or EnemyTricycle.State.Chase or
                    EnemyTricycle.State.RunChase or EnemyTricycle.State.ChaseLoop)
            {
                RetryDestination(bella) = true;
                ChangeState(bella, EnemyTricycle.State.MoveToPlayer);
            }
        }

        /// <summary>
        /// The target is read only after the blocker has been handled, because DropTarget can clear
        /// the target while handling the blocker.
        /// </summary>
        static bool Prefix(EnemyTricycle __instance)
        {
            PlayerAvatar blocker = Blocker(__instance);
            if (IsStealthTarget(blocker)) DropTarget(__instance, blocker);
            PlayerAvatar target = Target(__instance);
            if (IsStealthTarget(target)) DropTarget(__instance, target);
            // A false return makes Harmony skip the original method, so it runs only while the
            // tricycle is in Sozin.
            return __instance.currentState == EnemyTricycle.State.Sozin;
        }
    }

    [HarmonyPatch(typeof(EnemyRobe), "OnVision")]
    static class StealthRobeVision
    {
        /// <summary>
        /// With no vision component the original runs. Otherwise it is skipped when the enemy is
        /// hidden from the player that vision reports.
        /// </summary>
        static bool Prefix(Enemy ___enemy)
        {
            EnemyVision vision = StealthVision(___enemy);
            return !vision || !IsHiddenFrom(___enemy, StealthVisionPlayer(vision));
        }
    }

    [HarmonyPatch(typeof(EnemyRobe), "OnGrabbed")]
    static class StealthRobeGrab
    {
        static readonly AccessTools.FieldRef<Enemy, EnemyRigidbody> Body =
            AccessTools.FieldRefAccess<Enemy, EnemyRigidbody>("Rigidbody");
        static readonly AccessTools.FieldRef<EnemyRigidbody, PlayerAvatar> Grabber =
            AccessTools.FieldRefAccess<EnemyRigidbody, PlayerAvatar>("onGrabbedPlayerAvatar");

        /// <summary>
        /// Reads the private Rigidbody field. The original grab handler runs when there is no body
        /// or when the grabbing player is not a stealth target.
        /// </summary>
        static bool Prefix(Enemy ___enemy)
        {
            EnemyRigidbody body = Body(___enemy);
            return !body || !IsStealthTarget(Grabber(body));
        }
    }

    static class StealthRobeTracking
    {
        static readonly AccessTools.FieldRef<EnemyRobe, PlayerAvatar> Target =
            AccessTools.FieldRefAccess<EnemyRobe, PlayerAvatar>("targetPlayer");
        static readonly AccessTools.FieldRef<EnemyRobe, float> ChaseTimer =
            AccessTools.FieldRefAccess<EnemyRobe, float>("chaseTimer");
        static readonly AccessTools.FieldRef<EnemyRobe, bool> OnScreen =
            AccessTools.FieldRefAccess<EnemyRobe, bool>("isOnScreen");
        static readonly Action<EnemyRobe, EnemyRobe.State> ChangeState =
            AccessTools.MethodDelegate<Action<EnemyRobe, EnemyRobe.State>>(
                AccessTools.Method(typeof(EnemyRobe), "UpdateState"));

        /// <summary>
        /// Returns early unless the player is the current target, so a chase on another player is
        /// never reset. A null Active counts as not authority, so only the authority instance moves
        /// a hunting or observing robe to Investigate. Other instances only clear the target, the
        /// chase timer and the on-screen flag.
        /// </summary>
        internal static void DropTarget(EnemyRobe robe, PlayerAvatar player)
        {
            if (Target(robe) != player) return;
            Target(robe) = null;
            ChaseTimer(robe) = 0f;
            OnScreen(robe) = false;
            if (Active?.IsAuthority == true && robe.currentState is
                    EnemyRobe.State.Hunt or EnemyRobe.State.HuntDelay or EnemyRobe.State.HuntPrep or
                    EnemyRobe.State.HuntAttack or EnemyRobe.State.HuntDelayAttack or
                    EnemyRobe.State.Observe or EnemyRobe.State.LostPlayer or
                    EnemyRobe.State.ObserveSpotted)
            {
                ChangeState(robe, EnemyRobe.State.Investigate);
            }
        }

        /// <summary>
        /// The target is kept while HasHeldObjectAggro reports aggro from a held object, even for a
        /// stealth player.
        /// </summary>
        static void Prefix(EnemyRobe __instance, Enemy ___enemy)
        {
            PlayerAvatar target = Target(__instance);
            if (IsStealthTarget(target) && !HasHeldObjectAggro(___enemy, target)) DropTarget(__instance, target);
        }
    }

    [HarmonyPatch(typeof(BirthdayBoyBalloon), "OnTriggerEnter")]
    static class StealthBalloonPop
    {
        /// <summary>
        /// Runs after the trigger handler has settled whether the balloon popped. The popper is
        /// marked as anonymous before it is nulled, because the popper reference is gone
        /// afterwards.
        /// </summary>
        static void Postfix(BirthdayBoyBalloon __instance)
        {
            if (!__instance.popped || !IsStealthTarget(__instance.popper)) return;
            // GetValue adds a marker for this balloon only if none exists yet, so repeated pops do
            // not create duplicate entries.
            AnonymousBalloonPops.GetValue(__instance, _ => new AnonymousBalloonPop());
            __instance.popper = null;
        }
    }

    [HarmonyPatch(typeof(EnemyBirthdayBoy), "CheckForPoppedBalloons")]
    static class StealthBalloonPopper
    {
        /// <summary>
        /// Replaces every load of the popper field with a call to VisiblePopper. The balloon
        /// reference already on the stack becomes the argument, so the stack shape is unchanged.
        /// Labels and exception blocks move to the call so branches into the old load still land on
        /// it.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo popper = AccessTools.Field(typeof(BirthdayBoyBalloon), nameof(BirthdayBoyBalloon.popper));
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction.LoadsField(popper)
                    ? CodeInstruction.Call(typeof(ClassModPlugin.StealthBalloonPopper), nameof(ClassModPlugin.StealthBalloonPopper.VisiblePopper),
                        new[] { typeof(BirthdayBoyBalloon) })
                        .MoveLabelsFrom(instruction).MoveBlocksFrom(instruction)
                    : instruction;
            }
        }

        /// <summary>
        /// Reading the popper through this helper also has a side effect: a stealth popper is
        /// recorded as anonymous and cleared, so the method sees null.
        /// </summary>
        static PlayerAvatar VisiblePopper(BirthdayBoyBalloon balloon)
        {
            if (IsStealthTarget(balloon.popper))
            {
                AnonymousBalloonPops.GetValue(balloon, _ => new AnonymousBalloonPop());
                balloon.popper = null;
            }
            return balloon.popper;
        }
    }

    [HarmonyPatch(typeof(EnemyBirthdayBoy), "CheckIfPlayersNearbyPop")]
    static class StealthBalloonReaction
    {
        /// <summary>
        /// __0 is the first argument, the position used as a key into the private balloons map. The
        /// result is forced to 0 when the balloon at that position carries an anonymous marker or
        /// still holds a stealth popper. A missing or destroyed balloon leaves the result
        /// untouched.
        /// </summary>
        static void Postfix(Vector3 __0, Dictionary<Vector3, GameObject> ___balloons, ref float __result)
        {
            if (!___balloons.TryGetValue(__0, out GameObject balloon) || !balloon) return;
            BirthdayBoyBalloon popped = balloon.GetComponentInChildren<BirthdayBoyBalloon>();
            // The marker check matters because the popper may already be null by the time this
            // runs.
            if (popped is not null && (AnonymousBalloonPops.TryGetValue(popped, out _) || IsStealthTarget(popped.popper)))
                __result = 0f;
        }
    }

    /// <summary>
    /// Empty marker value; only its presence in AnonymousBalloonPops carries meaning.
    /// </summary>
    sealed class AnonymousBalloonPop { }

    static class StealthBirthdayTracking
    {
        static readonly AccessTools.FieldRef<EnemyBirthdayBoy, PlayerAvatar> Target =
            AccessTools.FieldRefAccess<EnemyBirthdayBoy, PlayerAvatar>("playerTarget");

        /// <summary>
        /// The target and the animation look target are cleared separately, because either can
        /// point at the player without the other.
        /// </summary>
        internal static void DropTarget(EnemyBirthdayBoy boy, PlayerAvatar player)
        {
            if (Target(boy) == player) Target(boy) = null;
            if (boy.anim && boy.anim.lookTarget == player) boy.anim.lookTarget = null;
        }

        /// <summary>
        /// The look target is checked on its own, since the animation may face a stealth player who
        /// is not the current target.
        /// </summary>
        static void Prefix(EnemyBirthdayBoy __instance, Enemy ___enemy)
        {
            PlayerAvatar target = Target(__instance);
            if (IsStealthTarget(target) && !HasHeldObjectAggro(___enemy, target)) DropTarget(__instance, target);
            PlayerAvatar look = __instance.anim ? __instance.anim.lookTarget : null;
            if (IsStealthTarget(look) && !HasHeldObjectAggro(___enemy, look)) __instance.anim.lookTarget = null;
        }
    }

    static partial class StealthRangedRelease
    {
        /// <summary>
        /// Does nothing unless StealthCanRelease allows it. For each enemy kind present whose
        /// target is the player, it exits attack states and clears the target. It publishes once at
        /// the end, and only if something was cleared. Example: a beamer in Beam aimed at the
        /// player moves to ReturnToSupport, and its target and matching pending target are cleared.
        /// </summary>
        internal static void Release(Enemy enemy, PlayerAvatar player)
        {
            if (!StealthCanRelease(enemy, player)) return;
            bool changed = false;
            if (enemy.TryGetComponent(out EnemyBeamer beamer) && BeamerTarget(beamer) == player)
            {
                if (beamer.currentState is EnemyBeamer.State.Precharge or EnemyBeamer.State.Beam)
                    BeamerState(beamer, EnemyBeamer.State.ReturnToSupport);
                else if (beamer.currentState is EnemyBeamer.State.Activate or EnemyBeamer.State.Follow or
                    EnemyBeamer.State.Push)
                    BeamerState(beamer, EnemyBeamer.State.Idle);
                BeamerTarget(beamer) = null;
                if (BeamerPending(beamer) == player) BeamerPending(beamer) = null;
                BeamerSent(beamer) = -1;
                changed = true;
            }
            // Hunters are matched by their aim transform rather than by a player reference.
            if (enemy.TryGetComponent(out EnemyHunter hunter) && MatchesHunterAim(hunter, player))
            {
                StealthHunterTracking.DropTarget(hunter, player);
                changed = true;
            }
            // The bomber's own target and its head's target are checked separately, so either one
            // or both can be cleared in one call.
            if (enemy.TryGetComponent(out EnemyBombThrower bomber))
            {
                if (BombTarget(bomber) == player)
                {
                    if (BombCurrentState(bomber) is EnemyBombThrower.State.Follow or
                        EnemyBombThrower.State.ChasePlayer or EnemyBombThrower.State.SeekPlayer or
                        EnemyBombThrower.State.Surprised or EnemyBombThrower.State.Attack or
                        EnemyBombThrower.State.Melee)
                        BombState(bomber, EnemyBombThrower.State.Idle);
                    BombSetTarget(bomber, null);
                    changed = true;
                }
                EnemyBombThrowerHead head = BombHead(bomber);
                if (head && HeadTarget(head) == player)
                {
                    HeadSetTarget(head, null);
                    changed = true;
                }
            }
            if (enemy.TryGetComponent(out EnemyElsa elsa) && ElsaTarget(elsa) == player)
            {
                // Attack states map to Idle and the Loose family maps to IdleLoose. In any other
                // state the target is cleared without a state change.
                var elsaState = elsa.currentState;
                if (elsaState is EnemyElsa.State.Chase or EnemyElsa.State.PounceStart or EnemyElsa.State.Pounce or
                    EnemyElsa.State.NetAttack or EnemyElsa.State.SpellFogGrid)
                    ElsaState(elsa, EnemyElsa.State.Idle);
                else if (elsaState is EnemyElsa.State.ChaseLoose or EnemyElsa.State.PounceLoose or
                    EnemyElsa.State.NetAttackLoose or EnemyElsa.State.SpellGridLoose or
                    EnemyElsa.State.SpellTeleportLoose or EnemyElsa.State.SpellGreenGrid or
                    EnemyElsa.State.SpellExplodeGreenGrid)
                    ElsaState(elsa, EnemyElsa.State.IdleLoose);
                ElsaTarget(elsa) = null;
                changed = true;
            }
            if (enemy.TryGetComponent(out EnemyUpscream scream) && ScreamTarget(scream) == player)
            {
                if (scream.currentState is EnemyUpscream.State.Screaming or EnemyUpscream.State.Pounce
                    or EnemyUpscream.State.ExitAfterPounce)
                    ScreamState(scream, EnemyUpscream.State.Idle);
                ScreamTarget(scream) = null;
                ScreamImpulse(scream) = false;
                changed = true;
            }
            if (enemy.TryGetComponent(out EnemyBowtie bowtie) && BowtieTarget(bowtie) == player)
            {
                if (bowtie.currentState == EnemyBowtie.State.Scream)
                    BowtieState(bowtie, EnemyBowtie.State.Idle);
                else if (bowtie.currentState == EnemyBowtie.State.YellStart)
                    BowtieState(bowtie, EnemyBowtie.State.ScreamDelayStart);
                BowtieTarget(bowtie) = null;
                changed = true;
            }
            if (changed) PublishStealthRelease(enemy, player);
        }

        /// <summary>
        /// True only when the hunter has an aim and that aim is the player's vision transform. Each
        /// link in the chain is checked for existence first.
        /// </summary>
        static bool MatchesHunterAim(EnemyHunter hunter, PlayerAvatar player)
        {
            return HunterHasAim(hunter) && player.PlayerVisionTarget &&
                player.PlayerVisionTarget.VisionTransform &&
                HunterAim(hunter) == player.PlayerVisionTarget.VisionTransform;
        }

        /// <summary>
        /// Returns null when the head has no owning bomber.
        /// </summary>
        internal static Enemy HeadSource(EnemyBombThrowerHead head)
        {
            EnemyBombThrower bomber = HeadOwner(head);
            return bomber ? BombEnemy(bomber) : null;
        }

        internal static bool BombIsAttacking(EnemyBombThrower bomber)
        {
            return BombCurrentState(bomber) == EnemyBombThrower.State.Attack;
        }

        /// <summary>
        /// The first component found decides, checked in this order: beamer, bomber, Elsa,
        /// Upscream, Bowtie. Each returns true except in its listed attack states, and an enemy
        /// with none of them returns false. Example: an Upscream in Screaming gives false, and in
        /// Idle it gives true.
        /// </summary>
        internal static bool BlocksRetiredMeleeHit(Enemy enemy)
        {
            if (enemy.TryGetComponent(out EnemyBeamer beamer))
                return beamer.currentState is not EnemyBeamer.State.Beam and not EnemyBeamer.State.Push;
            if (enemy.TryGetComponent(out EnemyBombThrower bomber))
                return BombCurrentState(bomber) != EnemyBombThrower.State.Melee;
            if (enemy.TryGetComponent(out EnemyElsa elsa))
                return elsa.currentState is not EnemyElsa.State.PounceLoose and
                    not EnemyElsa.State.NetAttackLoose and not EnemyElsa.State.SpellTeleport and
                    not EnemyElsa.State.SpellTeleportPounce and not EnemyElsa.State.SpellTeleportAttack;
            if (enemy.TryGetComponent(out EnemyUpscream scream))
                return scream.currentState != EnemyUpscream.State.Screaming;
            if (enemy.TryGetComponent(out EnemyBowtie bowtie))
                return bowtie.currentState is not EnemyBowtie.State.YellStart and
                    not EnemyBowtie.State.Yell;
            return false;
        }

        /// <summary>
        /// Unlike Release, this method never changes states and has no authority or
        /// StealthCanRelease gate. It clears targets that match the player or are already empty,
        /// then shuts down the beamer's laser and hurt collider and the Bowtie's yell animation and
        /// particles.
        /// </summary>
        internal static void ApplyPeerRelease(Enemy enemy, PlayerAvatar player)
        {
            if (enemy.TryGetComponent(out EnemyBeamer beamer))
            {
                // An empty target still goes through the cleanup, so a laser left running after
                // its target was cleared is stopped.
                if (!BeamerTarget(beamer) || BeamerTarget(beamer) == player)
                {
                    BeamerTarget(beamer) = null;
                    if (BeamerPending(beamer) == player) BeamerPending(beamer) = null;
                    BeamerSent(beamer) = -1;
                    SemiLaser laser = Laser(beamer);
                    if (laser)
                    {
                        LaserTimer(laser) = 0f;
                        LaserActive(laser) = false;
                        HurtCollider hurt = LaserHurt(laser);
                        if (hurt) hurt.gameObject.SetActive(false);
                    }
                }
            }
            if (enemy.TryGetComponent(out EnemyHunter hunter) && MatchesHunterAim(hunter, player))
            {
                HunterHasAim(hunter) = false;
                HunterAim(hunter) = null;
            }
            if (enemy.TryGetComponent(out EnemyBombThrower bomber))
            {
                // Writes the field directly, whereas Release goes through BombSetTarget.
                if (!BombTarget(bomber) || BombTarget(bomber) == player) BombTarget(bomber) = null;
                EnemyBombThrowerHead head = BombHead(bomber);
                if (head && HeadTarget(head) == player) HeadTarget(head) = null;
            }
            if (enemy.TryGetComponent(out EnemyElsa elsa) &&
                (!ElsaTarget(elsa) || ElsaTarget(elsa) == player)) ElsaTarget(elsa) = null;
            if (enemy.TryGetComponent(out EnemyUpscream scream) &&
                (!ScreamTarget(scream) || ScreamTarget(scream) == player))
            {
                ScreamTarget(scream) = null;
                ScreamImpulse(scream) = false;
            }
            if (enemy.TryGetComponent(out EnemyBowtie bowtie) &&
                (!BowtieTarget(bowtie) || BowtieTarget(bowtie) == player))
            {
                BowtieTarget(bowtie) = null;
                EnemyBowtieAnim animator = BowtieAnim(bowtie);
                if (animator)
                {
                    Animator anim = BowtieAnimator(animator);
                    if (anim) anim.SetBool("yell", false);
                    ParticleSystem particles = BowtieParticles(animator);
                    if (particles) particles.Stop();
                    particles = BowtieSmallParticles(animator);
                    if (particles) particles.Stop();
                }
            }
        }

        /// <summary>
        /// Only runs when an active plugin exists, combat is available and this instance is the
        /// authority. It then tries a release for every live player; StealthCanRelease inside
        /// Release still filters each pair.
        /// </summary>
        internal static void Refresh(Enemy enemy)
        {
            ClassModPlugin active = Active;
            if (active is null || !active.CombatAvailable || !active.IsAuthority) return;
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
                if (player) Release(enemy, player);
        }
    }
}
