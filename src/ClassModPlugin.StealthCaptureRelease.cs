/*
 * Keeps enemies from holding or re-capturing players, using Harmony patches on the Hidden, Tick,
 * Floater, SlowMouth and Snatcher enemies and their attack helpers. Before their Update,
 * FixedUpdate and attack-state methods, CheckEnemy runs on the authority, collects each player an
 * enemy targets or carries, and passes each one to Release. Capture entry points such as
 * PlayerTumble, TonguePlayerContact, SetStateGrabNow and SpawnPlayerJaw are skipped when
 * StealthBlocksCapture returns true for that player. ApplyPeerRelease clears one enemy's
 * references to one player field by field and records SlowMouth releases in MouthReleases;
 * RetiredMouthVictim reads that table so the patches can keep a mouth in its Despawn or Search
 * state from attaching to or affecting that player. Private game fields and methods are reached
 * through Harmony field refs and delegates bound once in static fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        private static partial class StealthCaptureRelease
        {
            /// <summary>
            /// Harmony field refs return the private field by reference, so one ref both reads and
            /// assigns it, as in HiddenTarget(hidden) = null below. These refs and the method
            /// delegates are resolved once, when this class is first used, rather than by
            /// reflection on every call.
            /// </summary>
            private static readonly AccessTools.FieldRef<EnemyHidden, PlayerAvatar> HiddenTarget =
                AccessTools.FieldRefAccess<EnemyHidden, PlayerAvatar>("playerTarget");
            /// <summary>
            /// MethodDelegate turns the private instance method into an open delegate whose first
            /// argument is the instance, so HiddenState(hidden, state) calls
            /// hidden.UpdateState(state).
            /// </summary>
            private static readonly Action<EnemyHidden, EnemyHidden.State> HiddenState =
                AccessTools.MethodDelegate<Action<EnemyHidden, EnemyHidden.State>>(
                    AccessTools.Method(typeof(EnemyHidden), "UpdateState"));
            private static readonly AccessTools.FieldRef<EnemyTick, PlayerAvatar> TickTarget =
                AccessTools.FieldRefAccess<EnemyTick, PlayerAvatar>("playerTarget");
            private static readonly AccessTools.FieldRef<EnemyTick, PlayerAvatar> TickPending =
                AccessTools.FieldRefAccess<EnemyTick, PlayerAvatar>("networkTargetPending");
            /// <summary>
            /// Holds a view ID rather than an avatar, so ApplyPeerRelease cannot compare it with
            /// the player. Instead it zeroes it whenever the tick's target or pending target
            /// matched.
            /// </summary>
            private static readonly AccessTools.FieldRef<EnemyTick, int> TickSentView =
                AccessTools.FieldRefAccess<EnemyTick, int>("networkTargetSentViewID");
            /// <summary>
            /// Cleared together with a matching tick target in ApplyPeerRelease, never on its own.
            /// </summary>
            private static readonly AccessTools.FieldRef<EnemyTick, bool> TickInstantSuck =
                AccessTools.FieldRefAccess<EnemyTick, bool>("instantSuck");
            private static readonly Action<EnemyTick, EnemyTick.State> TickState =
                AccessTools.MethodDelegate<Action<EnemyTick, EnemyTick.State>>(
                    AccessTools.Method(typeof(EnemyTick), "UpdateState"));
            private static readonly AccessTools.FieldRef<EnemyFloater, PlayerAvatar> FloaterTarget =
                AccessTools.FieldRefAccess<EnemyFloater, PlayerAvatar>("targetPlayer");
            /// <summary>
            /// The floater's captured players, bodies and lines sit three levels down:
            /// EnemyFloater, then its animator, then the animator's attack logic. These refs walk
            /// that chain.
            /// </summary>
            private static readonly AccessTools.FieldRef<EnemyFloater, EnemyFloaterAnim> FloaterAnimator =
                AccessTools.FieldRefAccess<EnemyFloater, EnemyFloaterAnim>("animator");
            private static readonly AccessTools.FieldRef<EnemyFloaterAnim, FloaterAttackLogic> FloaterAttack =
                AccessTools.FieldRefAccess<EnemyFloaterAnim, FloaterAttackLogic>("attackLogic");
            private static readonly AccessTools.FieldRef<FloaterAttackLogic, List<PlayerAvatar>> LiftPlayers =
                AccessTools.FieldRefAccess<FloaterAttackLogic, List<PlayerAvatar>>(
                    "capturedPlayerAvatars");
            private static readonly AccessTools.FieldRef<FloaterAttackLogic, List<PhysGrabObject>> LiftObjects =
                AccessTools.FieldRefAccess<FloaterAttackLogic, List<PhysGrabObject>>(
                    "capturedPhysGrabObjects");
            private static readonly AccessTools.FieldRef<FloaterAttackLogic, List<FloaterLine>> LiftLines =
                AccessTools.FieldRefAccess<FloaterAttackLogic, List<FloaterLine>>("floaterLines");
            private static readonly AccessTools.FieldRef<FloaterLine, Transform> LiftLineTarget =
                AccessTools.FieldRefAccess<FloaterLine, Transform>("lineTarget");
            private static readonly AccessTools.FieldRef<FloaterLine, PhysGrabObject> LiftLineBody =
                AccessTools.FieldRefAccess<FloaterLine, PhysGrabObject>("physGrabObject");
            /// <summary>
            /// RemoveLiftVictim sets this flag from inside its RemoveAll predicate, just before the
            /// line is dropped from LiftLines.
            /// </summary>
            private static readonly AccessTools.FieldRef<FloaterLine, bool> LiftLineOutro =
                AccessTools.FieldRefAccess<FloaterLine, bool>("outro");
            private static readonly Action<EnemyFloater, EnemyFloater.State> FloaterState =
                AccessTools.MethodDelegate<Action<EnemyFloater, EnemyFloater.State>>(
                    AccessTools.Method(typeof(EnemyFloater), "UpdateState"));
            private static readonly AccessTools.FieldRef<EnemySlowMouth, PlayerAvatar> MouthTarget =
                AccessTools.FieldRefAccess<EnemySlowMouth, PlayerAvatar>("playerTarget");
            private static readonly AccessTools.FieldRef<EnemySlowMouth, Transform> MouthTargetTransform =
                AccessTools.FieldRefAccess<EnemySlowMouth, Transform>("currentTarget");
            private static readonly AccessTools.FieldRef<EnemySlowMouth, EnemySlowMouthAttaching> MouthAttaching =
                AccessTools.FieldRefAccess<EnemySlowMouth, EnemySlowMouthAttaching>(
                    "enemySlowMouthAttaching");
            private static readonly AccessTools.FieldRef<EnemySlowMouthAttaching, EnemySlowMouth> AttachingOwner =
                AccessTools.FieldRefAccess<EnemySlowMouthAttaching, EnemySlowMouth>("enemySlowMouth");
            private static readonly AccessTools.FieldRef<EnemySlowMouthAttaching, PlayerAvatar> AttachingVictim =
                AccessTools.FieldRefAccess<EnemySlowMouthAttaching, PlayerAvatar>(
                    "targetPlayerAvatar");
            private static readonly AccessTools.FieldRef<EnemySlowMouthAttaching, bool> AttachingActive =
                AccessTools.FieldRefAccess<EnemySlowMouthAttaching, bool>("isActive");
            /// <summary>
            /// ApplyPeerRelease calls this with false to end a jaw attack on a released player.
            /// </summary>
            private static readonly Action<EnemySlowMouthAttaching, bool> FinishAttaching =
                AccessTools.MethodDelegate<Action<EnemySlowMouthAttaching, bool>>(
                    AccessTools.Method(typeof(EnemySlowMouthAttaching), "FinishAttack"));
            private static readonly Action<EnemySlowMouth, EnemySlowMouth.State> MouthState =
                AccessTools.MethodDelegate<Action<EnemySlowMouth, EnemySlowMouth.State>>(
                    AccessTools.Method(typeof(EnemySlowMouth), "UpdateState"));
            private static readonly AccessTools.FieldRef<EnemySlowMouth, Enemy> MouthEnemy =
                AccessTools.FieldRefAccess<EnemySlowMouth, Enemy>("enemy");
            /// <summary>
            /// Per-mouth record of the released player and of the attaching object already finished
            /// for them. The weak table holds no strong reference to the mouth, so an entry
            /// disappears once its mouth is collected. ApplyPeerRelease writes it and
            /// RetiredMouthVictim reads it.
            /// </summary>
            private static readonly ConditionalWeakTable<EnemySlowMouth, MouthRelease> MouthReleases =
                new ConditionalWeakTable<EnemySlowMouth, MouthRelease>();
            private sealed class MouthRelease
            {
                /// <summary>
                /// Player most recently released from this mouth; RetiredMouthVictim compares
                /// against it.
                /// </summary>
                internal PlayerAvatar Player;
                /// <summary>
                /// The attaching object on which FinishAttack was already called, so a repeated
                /// release that sees the same attach does not call it again.
                /// </summary>
                internal EnemySlowMouthAttaching Attaching;
            }
            private static readonly AccessTools.FieldRef<EnemySnatcher, PlayerAvatar> SnatcherTarget =
                AccessTools.FieldRefAccess<EnemySnatcher, PlayerAvatar>("playerTarget");
            private static readonly AccessTools.FieldRef<EnemySnatcher, int> TongueView =
                AccessTools.FieldRefAccess<EnemySnatcher, int>("tongueTargetViewID");
            /// <summary>
            /// TongueType and TongueCommand are kept as FieldInfo and SendTongue as MethodInfo
            /// rather than as typed refs or delegates, so they can only be used through reflection
            /// calls.
            /// </summary>
            private static readonly FieldInfo TongueType =
                AccessTools.Field(typeof(EnemySnatcher), "tongueTargetType");
            private static readonly FieldInfo TongueCommand =
                AccessTools.Field(typeof(EnemySnatcher), "tongueCommandState");
            private static readonly MethodInfo SendTongue =
                AccessTools.Method(typeof(EnemySnatcher), "TongueCommandSend");
            /// <summary>
            /// Boxed value, with underlying number 0, of the enum that TongueCommandSend takes as
            /// its first parameter. The enum type is read from the method's signature, so this code
            /// never names it.
            /// </summary>
            private static readonly object NoTongueTarget =
                Enum.ToObject(SendTongue.GetParameters()[0].ParameterType, 0);
            private static readonly AccessTools.FieldRef<EnemySnatcher, SemiMounting> SnatcherMount =
                AccessTools.FieldRefAccess<EnemySnatcher, SemiMounting>("mounting");
            private static readonly AccessTools.FieldRef<EnemySnatcher, PlayerAvatar> SnatcherEject =
                AccessTools.FieldRefAccess<EnemySnatcher, PlayerAvatar>("riderEjectPlayer");
            /// <summary>
            /// Each of these is an Action taking only the snatcher, obtained from NativeAction by
            /// method name.
            /// </summary>
            private static readonly Action<EnemySnatcher> StopHold =
                NativeAction<EnemySnatcher>("ReleaseGrabbedPlayer");
            private static readonly Action<EnemySnatcher> StopFlingRotation =
                NativeAction<EnemySnatcher>("TongueFlingRotationReset");
            private static readonly Action<EnemySnatcher> StopFlingWave =
                NativeAction<EnemySnatcher>("TongueFlingWaveReset");
            private static readonly Action<EnemySnatcher> StopEject =
                NativeAction<EnemySnatcher>("RiderEjectReset");
            private static readonly Action<EnemySnatcher, bool> Dismount =
                AccessTools.MethodDelegate<Action<EnemySnatcher, bool>>(
                    AccessTools.Method(typeof(EnemySnatcher), "RiderDismount"));
            private static readonly Action<EnemySnatcher, EnemySnatcher.State> SnatcherState =
                AccessTools.MethodDelegate<Action<EnemySnatcher, EnemySnatcher.State>>(
                    AccessTools.Method(typeof(EnemySnatcher), "UpdateState"));
            private static readonly Action<EnemySnatcher, PlayerAvatar> SetSnatcherTarget =
                AccessTools.MethodDelegate<Action<EnemySnatcher, PlayerAvatar>>(
                    AccessTools.Method(typeof(EnemySnatcher), "SetPlayerTarget"));
            /// <summary>
            /// ApplyPeerRelease clears the snatcher's target through this assign method, with null.
            /// </summary>
            private static readonly Action<EnemySnatcher, PlayerAvatar> AssignSnatcherTarget =
                AccessTools.MethodDelegate<Action<EnemySnatcher, PlayerAvatar>>(
                    AccessTools.Method(typeof(EnemySnatcher), "PlayerTargetAssign"));
            /// <summary>
            /// Clears the references that the enemy's Hidden, Tick, Floater, SlowMouth and Snatcher
            /// components hold to one player, as checked below, and leaves references to other
            /// players in place. Each component is handled independently, so an enemy carrying
            /// several of them is cleaned in each.
            /// </summary>
            internal static void ApplyPeerRelease(Enemy enemy, PlayerAvatar player)
            {
                if (enemy.TryGetComponent(out EnemyHidden hidden) &&
                    HiddenTarget(hidden) == player)
                {
                    HiddenTarget(hidden) = null;
                }
                if (enemy.TryGetComponent(out EnemyTick tick))
                {
                    // byID is taken before either field is cleared, because afterwards both
                    // comparisons would be false and the view ID would never be reset. Example:
                    // target == player and pending == another player gives byID true; only the
                    // target is cleared, and the view ID becomes 0.
                    bool byID = TickTarget(tick) == player || TickPending(tick) == player;
                    if (TickTarget(tick) == player)
                    {
                        TickTarget(tick) = null;
                        TickInstantSuck(tick) = false;
                    }
                    if (TickPending(tick) == player)
                    {
                        TickPending(tick) = null;
                    }
                    if (byID)
                    {
                        TickSentView(tick) = 0;
                    }
                }
                if (enemy.TryGetComponent(out EnemyFloater floater))
                {
                    if (FloaterTarget(floater) == player)
                    {
                        FloaterTarget(floater) = null;
                    }
                    // The Unity bool check skips the removal when no live attack logic comes back.
                    var lift = LiftFor(floater);
                    if (lift)
                    {
                        RemoveLiftVictim(lift, player);
                    }
                }
                if (enemy.TryGetComponent(out EnemySlowMouth mouth))
                {
                    var currentAttach = MouthAttaching(mouth);
                    // Either link qualifies: the mouth's own target, or the victim of its current
                    // attaching object.
                    if (MouthTarget(mouth) == player || (currentAttach &&
                        AttachingVictim(currentAttach) == player))
                    {
                        // Creates the record on the first release and reuses it afterwards; Player
                        // is overwritten with the latest released player.
                        MouthRelease release = MouthReleases.GetValue(mouth,
                            _ => new MouthRelease());
                        release.Player = player;
                        // FinishAttack runs at most once per recorded attaching object. A second
                        // release that sees the same attach skips it, and only a different
                        // attaching object runs it again.
                        if (currentAttach && AttachingVictim(currentAttach) == player &&
                            release.Attaching != currentAttach)
                        {
                            release.Attaching = currentAttach;
                            FinishAttaching(currentAttach, false);
                        }
                        // While MouthCaptureState reports true for the current state, the target
                        // stays set, and the release record above is what RetiredMouthVictim later
                        // checks.
                        if (!MouthCaptureState(mouth.currentState) &&
                            MouthTarget(mouth) == player)
                        {
                            MouthTarget(mouth) = null;
                            MouthTargetTransform(mouth) = null;
                        }
                    }
                }
                if (enemy.TryGetComponent(out EnemySnatcher snatcher))
                {
                    // The target is cleared only when nothing ties the snatcher to a different
                    // player: the tongue victim, mount driver and eject player must each be absent
                    // or this same player. Example: target A with driver B leaves everything as
                    // is. Target A with no victim, no driver and eject A stops the hold and both
                    // fling motions, then assigns a null target.
                    PlayerAvatar victim = TongueVictim(snatcher);
                    var mounting = SnatcherMount(snatcher);
                    var rider = mounting ? mounting.Driver() : null;
                    var eject = SnatcherEject(snatcher);
                    if (SnatcherTarget(snatcher) == player && (!victim || victim == player) &&
                        (!rider || rider == player) && (!eject || eject == player))
                    {
                        StopHold(snatcher);
                        StopFlingRotation(snatcher);
                        StopFlingWave(snatcher);
                        AssignSnatcherTarget(snatcher, null);
                    }
                    // Checked apart from the block above, so an eject on this player is reset even
                    // when the target belongs to someone else. The field is read again here, after
                    // the calls above have run.
                    if (SnatcherEject(snatcher) == player)
                    {
                        StopEject(snatcher);
                    }
                }
            }
            /// <summary>
            /// Strips one player from the three capture lists of a floater attack. Players are
            /// matched by reference and bodies by SameBody; lines match when their target transform
            /// is the player's vision transform or when their body matches.
            /// </summary>
            private static void RemoveLiftVictim(FloaterAttackLogic lift, PlayerAvatar player)
            {
                LiftPlayers(lift).RemoveAll(other => other == player);
                LiftObjects(lift).RemoveAll(item => SameBody(item, player));
                // With no PlayerVisionTarget, vision stays null and lines can match only through
                // their body.
                Transform vision = player.PlayerVisionTarget
                    ? player.PlayerVisionTarget.VisionTransform : null;
                // Precedence groups this as line && ((vision && target == vision) || SameBody) &&
                // (outro = true). The assignment evaluates to true, so it marks outro only on
                // lines that already matched, and those lines are then removed. Null or destroyed
                // lines are kept.
                LiftLines(lift).RemoveAll(line =>
                    line && (vision && LiftLineTarget(line) == vision ||
                             SameBody(LiftLineBody(line), player)) &&
                    (LiftLineOutro(line) = true));
            }
            /// <summary>
            /// Runs only where Active reports IsAuthority; a null Active also returns, since null
            /// != true. Gathers each player the enemy's components target, hold or carry, and calls
            /// Release once for each of them.
            /// </summary>
            private static void CheckEnemy(Enemy enemy)
            {
                if (Active?.IsAuthority != true)
                {
                    return;
                }
                // A set, so a player found through several fields, such as both the tick target
                // and the pending target, is released once. Add drops null and destroyed avatars.
                var players = new HashSet<PlayerAvatar>();
                if (enemy.TryGetComponent(out EnemyHidden hidden))
                {
                    Add(HiddenTarget(hidden), players);
                }
                if (enemy.TryGetComponent(out EnemyTick tick))
                {
                    Add(TickTarget(tick), players);
                    Add(TickPending(tick), players);
                }
                if (enemy.TryGetComponent(out EnemyFloater floater))
                {
                    Add(FloaterTarget(floater), players);
                    var lift = LiftFor(floater);
                    if (lift)
                    {
                        AddLiftVictims(lift, players);
                    }
                }
                if (enemy.TryGetComponent(out EnemySlowMouth mouth))
                {
                    Add(MouthVictim(mouth), players);
                }
                if (enemy.TryGetComponent(out EnemySnatcher snatcher))
                {
                    Add(TongueVictim(snatcher), players);
                    var mounting = SnatcherMount(snatcher);
                    Add(mounting ? mounting.Driver() : null, players);
                    Add(SnatcherEject(snatcher), players);
                    // The snatcher's plain target is collected along with its tongue victim,
                    // driver and eject player.
                    Add(SnatcherTarget(snatcher), players);
                }
                foreach (PlayerAvatar victim in players)
                {
                    Release(enemy, victim);
                }
            }
            /// <summary>
            /// Adds the lift's captured players and, for each captured body that has a PlayerTumble
            /// with a live TumblePlayer result, that player. Destroyed entries are skipped by
            /// Unity's bool conversion.
            /// </summary>
            private static void AddLiftVictims(FloaterAttackLogic lift,
                HashSet<PlayerAvatar> players)
            {
                foreach (var player in LiftPlayers(lift))
                {
                    if (player)
                    {
                        players.Add(player);
                    }
                }
                foreach (var body in LiftObjects(lift))
                {
                    if (body && body.TryGetComponent(out PlayerTumble tumble) &&
                        TumblePlayer(tumble))
                    {
                        players.Add(TumblePlayer(tumble));
                    }
                }
            }
            private static void Add(PlayerAvatar player, HashSet<PlayerAvatar> set)
            {
                if (player)
                {
                    set.Add(player);
                }
            }
            /// <summary>
            /// Victims are copied into a separate set first because RemoveLiftVictim calls
            /// RemoveAll on the same lists; removing while enumerating those lists directly would
            /// throw. Without a controller there is no enemy to pass to StealthHasReleasedVictim,
            /// so nothing is removed.
            /// </summary>
            private static void RemoveApprovedLiftVictims(FloaterAttackLogic lift)
            {
                if (!lift.controller)
                {
                    return;
                }
                var players = new HashSet<PlayerAvatar>();
                AddLiftVictims(lift, players);
                foreach (var player in players)
                {
                    if (StealthHasReleasedVictim(lift.controller.enemy, player))
                    {
                        RemoveLiftVictim(lift, player);
                    }
                }
            }
            /// <summary>
            /// True only when the player is set, the mouth has a release record naming this player,
            /// and the mouth is in Despawn or Search. In any other state the recorded player is not
            /// blocked.
            /// </summary>
            private static bool RetiredMouthVictim(EnemySlowMouth mouth, PlayerAvatar player) =>
                player && MouthReleases.TryGetValue(mouth, out MouthRelease release) &&
                release.Player == player && (mouth.currentState ==
                    EnemySlowMouth.State.Despawn || mouth.currentState ==
                        EnemySlowMouth.State.Search);
            /// <summary>
            /// The first of the listed components found on the enemy decides the answer, checked in
            /// the order Oogly, Hidden, Tick, Floater, SlowMouth, Snatcher; an enemy with none of
            /// them returns false. Oogly alone is written as an exclusion: every state except
            /// Enable, Idle and Despawn returns true. The casts match further states by number
            /// alongside the named ones.
            /// </summary>
            internal static bool BlocksRetiredMeleeHit(Enemy enemy)
            {
                if (enemy.TryGetComponent(out EnemyOogly oogly))
                {
                    return oogly.currentState is not
                        (EnemyOogly.State.Enable or EnemyOogly.State.Idle or
                         EnemyOogly.State.Despawn);
                }
                if (enemy.TryGetComponent(out EnemyHidden hidden))
                {
                    return hidden.currentState is
                        (EnemyHidden.State.Spotted or
                         (EnemyHidden.State)9 or (EnemyHidden.State)10 or
                         (EnemyHidden.State)11 or (EnemyHidden.State)12);
                }
                if (enemy.TryGetComponent(out EnemyTick tick))
                {
                    return tick.currentState is
                        (EnemyTick.State.Bite or (EnemyTick.State)8 or
                         (EnemyTick.State)9 or (EnemyTick.State)10 or
                         (EnemyTick.State)11 or (EnemyTick.State)12);
                }
                if (enemy.TryGetComponent(out EnemyFloater floater))
                {
                    return floater.currentState is
                        (EnemyFloater.State.Attack or
                         (EnemyFloater.State)10 or (EnemyFloater.State)11);
                }
                if (enemy.TryGetComponent(out EnemySlowMouth mouth))
                {
                    return mouth.currentState is
                        (EnemySlowMouth.State.Spawn or
                         (EnemySlowMouth.State)5 or EnemySlowMouth.State.Despawn or
                         EnemySlowMouth.State.Search);
                }
                return enemy.TryGetComponent(out EnemySnatcher snatcher) &&
                    snatcher.currentState is
                        (EnemySnatcher.State.TongueGrab or
                         (EnemySnatcher.State)11 or
                         (EnemySnatcher.State)13 or (EnemySnatcher.State)14 or
                         (EnemySnatcher.State)27 or
                         (EnemySnatcher.State)33 or
                         (EnemySnatcher.State)(33 + 1));
            }
            /// <summary>
            /// Prefix on each listed Update and FixedUpdate, so CheckEnemy runs before that enemy's
            /// own logic on every frame or physics step. Harmony fills ___enemy from the patched
            /// component's private field named enemy.
            /// </summary>
            [HarmonyPatch]
            private static class ControllerTracking
            {
                private static IEnumerable<MethodBase> TargetMethods()
                {
                    yield return AccessTools.Method(typeof(EnemyHidden), "Update");
                    yield return AccessTools.Method(typeof(EnemyHidden), "FixedUpdate");
                    yield return AccessTools.Method(typeof(EnemyTick), "Update");
                    yield return AccessTools.Method(typeof(EnemyFloater), "Update");
                    yield return AccessTools.Method(typeof(EnemySlowMouth), "Update");
                    yield return AccessTools.Method(typeof(EnemySlowMouth), "FixedUpdate");
                    yield return AccessTools.Method(typeof(EnemySnatcher), "Update");
                    yield return AccessTools.Method(typeof(EnemySnatcher), "FixedUpdate");
                }

                private static void Prefix(Enemy ___enemy)
                {
                    CheckEnemy(___enemy);
                }
            }

            /// <summary>
            /// Before each levitate, stop and smash handler, the enemy is checked and released
            /// victims are stripped, so the lists the handler then reads no longer hold them.
            /// </summary>
            [HarmonyPatch]
            private static class LiftBeforeEffects
            {
                private static IEnumerable<MethodBase> TargetMethods()
                {
                    yield return AccessTools.Method(typeof(FloaterAttackLogic), "StateLevitate");
                    yield return AccessTools.Method(typeof(FloaterAttackLogic), "StateLevitateFixed");
                    yield return AccessTools.Method(typeof(FloaterAttackLogic), "StateStop");
                    yield return AccessTools.Method(typeof(FloaterAttackLogic), "StateStopFixed");
                    yield return AccessTools.Method(typeof(FloaterAttackLogic), "StateSmash");
                }
                private static void Prefix(FloaterAttackLogic __instance)
                {
                    if (__instance.controller)
                    {
                        CheckEnemy(__instance.controller.enemy);
                    }
                    RemoveApprovedLiftVictims(__instance);
                }
            }

            /// <summary>
            /// Postfix: runs after GetAllWithinRange has filled the capture lists and removes any
            /// released players it just added.
            /// </summary>
            [HarmonyPatch(typeof(FloaterAttackLogic), "GetAllWithinRange")]
            private static class LiftAfterCapture
            {
                private static void Postfix(FloaterAttackLogic __instance)
                {
                    if (__instance.controller)
                    {
                        CheckEnemy(__instance.controller.enemy);
                    }
                    RemoveApprovedLiftVictims(__instance);
                }
            }

            /// <summary>
            /// __0 is the first argument of PlayerTumble. Returning false skips the original, so a
            /// blocked player is not tumbled; a lift without a controller always runs it.
            /// </summary>
            [HarmonyPatch(typeof(FloaterAttackLogic), "PlayerTumble")]
            private static class LiftNewCapture
            {
                private static bool Prefix(FloaterAttackLogic __instance,
                    PlayerAvatar __0) => !__instance.controller ||
                    !StealthBlocksCapture(__instance.controller.enemy, __0);
            }
            /// <summary>
            /// Skips Suck when the tick's current target, read from its private playerTarget field,
            /// is a released victim.
            /// </summary>
            [HarmonyPatch(typeof(EnemyTick), "Suck")]
            private static class TickPendingSuck
            {
                private static bool Prefix(Enemy ___enemy, PlayerAvatar ___playerTarget) =>
                    !StealthHasReleasedVictim(___enemy, ___playerTarget);
            }

            /// <summary>
            /// Runs the release check before the tumble and bite state handlers.
            /// </summary>
            [HarmonyPatch]
            private static class TickCaptureStates
            {
                private static IEnumerable<MethodBase> TargetMethods()
                {
                    yield return AccessTools.Method(typeof(EnemyTick), "StateTumble");
                    yield return AccessTools.Method(typeof(EnemyTick), "StateBite");
                    yield return AccessTools.Method(typeof(EnemyTick), "StateTumbleEnd");
                }
                private static bool Prefix(EnemyTick __instance, Enemy ___enemy)
                {
                    CheckEnemy(___enemy);
                    // The original method runs only while the state is Tumble, TumbleFall,
                    // TumbleEnd or Bite. In every other state it is skipped, after the release
                    // check has run.
                    return __instance.currentState is
                        (EnemyTick.State.Tumble or EnemyTick.State.TumbleFall or
                         EnemyTick.State.TumbleEnd or EnemyTick.State.Bite);
                }
            }

            /// <summary>
            /// TonguePlayerContact is skipped entirely for a blocked player, the first argument.
            /// </summary>
            [HarmonyPatch(typeof(EnemySnatcher), "TonguePlayerContact")]
            private static class TongueNewContact
            {
                private static bool Prefix(Enemy ___enemy, PlayerAvatar __0) =>
                    !StealthBlocksCapture(___enemy, __0);
            }

            /// <summary>
            /// The player is the second argument (__1). When blocked, __result is set to false and
            /// the original is skipped, so the caller receives false and the original body does not
            /// run.
            /// </summary>
            [HarmonyPatch(typeof(EnemySnatcher), "SetStateGrabNow")]
            private static class TongueNewGrab
            {
                private static bool Prefix(Enemy ___enemy, PlayerAvatar __1,
                    ref bool __result)
                {
                    if (!StealthBlocksCapture(___enemy, __1))
                    {
                        return true;
                    }
                    __result = false;
                    return false;
                }
            }

            /// <summary>
            /// Same as TongueNewGrab, except the player is the first argument.
            /// </summary>
            [HarmonyPatch(typeof(EnemySnatcher), "SetStateTonguePlayerNow")]
            private static class TongueNewPlayerState
            {
                private static bool Prefix(Enemy ___enemy, PlayerAvatar __0, ref bool __result)
                {
                    if (!StealthBlocksCapture(___enemy, __0))
                    {
                        return true;
                    }
                    __result = false;
                    return false;
                }
            }

            /// <summary>
            /// The jaw is not spawned when the player passed as first argument is blocked.
            /// </summary>
            [HarmonyPatch(typeof(EnemySlowMouth), "SpawnPlayerJaw")]
            private static class MouthNewJaw
            {
                private static bool Prefix(Enemy ___enemy, PlayerAvatar __0) =>
                    !StealthBlocksCapture(___enemy, __0);
            }

            /// <summary>
            /// Guards both entry points of an attaching object. Without an owner mouth it runs
            /// unchanged. Otherwise the owner's enemy is checked first, and the call is then
            /// skipped while the attached player is that mouth's retired victim.
            /// </summary>
            [HarmonyPatch]
            private static class AttachingTracking
            {
                private static IEnumerable<MethodBase> TargetMethods()
                {
                    yield return AccessTools.Method(typeof(EnemySlowMouthAttaching), "GoTime");
                    yield return AccessTools.Method(typeof(EnemySlowMouthAttaching), "Update");
                }
                private static bool Prefix(EnemySlowMouthAttaching __instance)
                {
                    EnemySlowMouth mouth = AttachingOwner(__instance);
                    if (!mouth)
                    {
                        return true;
                    }
                    CheckEnemy(MouthEnemy(mouth));
                    return !RetiredMouthVictim(mouth, AttachingVictim(__instance));
                }
            }

            /// <summary>
            /// Skips the mouth's player effects while its target is the retired victim recorded in
            /// MouthReleases.
            /// </summary>
            [HarmonyPatch(typeof(EnemySlowMouth), "PlayerEffects")]
            private static class RetiredMouthEffects
            {
                private static bool Prefix(EnemySlowMouth __instance) =>
                    !RetiredMouthVictim(__instance, MouthTarget(__instance));
            }
        }

    }
}
