/*
 * Harmony patches on several monster types stop players that the stealth checks flag from being
 * chosen, kept, grabbed or hit as targets. Prefixes either skip target-setting methods or replace
 * their player argument with null. Transpilers rewrite IL so that field loads, list reads and
 * physics queries pass through filters in this class. Tracking prefixes run on the authority only,
 * where Active reports it. They drop targets the monster already holds and move it to a search or
 * idle state through private members bound once as delegates and field refs. StealthMeleeRelease
 * splits its work: Release picks state changes and publishes, and ApplyPeerRelease clears target
 * fields, timers and animator flags.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        private static partial class StealthSnatcherProximity
        {
            /// <summary>
            /// Rewrites every read of PlayerAvatar.isDisabled in the patched method into a call to
            /// SkipForEnemy. Every check that skipped disabled players then also skips players that
            /// IsHiddenFrom reports for this snatcher's enemy. All other instructions pass through
            /// unchanged.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                FieldInfo disabled = AccessTools.Field(typeof(PlayerAvatar), nameof(PlayerAvatar.isDisabled));
                FieldInfo enemy = AccessTools.Field(typeof(EnemySnatcher), "enemy");
                foreach (CodeInstruction instruction in instructions)
                {
                    if (!instruction.LoadsField(disabled))
                    {
                        yield return instruction;
                        continue;
                    }

                    // The player whose field was being read is already on the stack. Ldarg_0
                    // pushes the snatcher, ldfld turns it into its Enemy, and the call consumes
                    // (player, enemy) and leaves a bool where the field value was. Labels and
                    // exception blocks move to the first new instruction, so jumps that targeted
                    // the removed load still land here.
                    yield return new CodeInstruction(OpCodes.Ldarg_0)
                        .MoveLabelsFrom(instruction)
                        .MoveBlocksFrom(instruction);
                    yield return new CodeInstruction(OpCodes.Ldfld, enemy);
                    yield return CodeInstruction.Call(typeof(StealthSnatcherProximity), nameof(SkipForEnemy));
                }
            }

            /// <summary>
            /// True when StealthPlayerDisabled holds or the player is hidden from this particular
            /// enemy. The patched code treats either case exactly like a disabled player.
            /// </summary>
            private static bool SkipForEnemy(PlayerAvatar player, Enemy enemy)
            {
                return StealthPlayerDisabled(player) || IsHiddenFrom(enemy, player);
            }
        }

        [HarmonyPatch(typeof(EnemyShadow), "StateChooseTarget")]
        private static class StealthShadowCandidates
        {
            /// <summary>
            /// Decides whether the original target choice runs at all. It returns true as soon as
            /// any player that is not a stealth target passes Alive, even when that player comes
            /// after stealth players in the list. Stealth players are never given the Alive check.
            /// </summary>
            private static bool Prefix()
            {
                bool stealthExists = false;
                foreach (PlayerAvatar candidate in SemiFunc.PlayerGetList())
                {
                    if (IsStealthTarget(candidate))
                    {
                        stealthExists = true;
                    }
                    else if (Alive(candidate))
                    {
                        return true;
                    }
                }
                // Reached only when no non-stealth player is alive. With no stealth players
                // present the original runs; otherwise it is skipped. Example: [stealth A, dead B]
                // sets stealthExists and returns false, so the shadow picks no one.
                return !stealthExists;
            }

            /// <summary>
            /// Every List&lt;PlayerAvatar&gt; indexer call in the method becomes a static call to
            /// ChooseTarget. The list and index already on the stack become its two arguments, so
            /// no surrounding instruction needs to change.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                MethodInfo getItem = AccessTools.PropertyGetter(typeof(List<PlayerAvatar>), "Item");
                foreach (CodeInstruction instruction in instructions)
                {
                    if (instruction.Calls(getItem))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = AccessTools.Method(typeof(StealthShadowCandidates), nameof(ChooseTarget));
                    }
                    yield return instruction;
                }
            }

            /// <summary>
            /// Starts at the requested index and walks forward with wraparound until it finds a
            /// player that is not a stealth target. Example: with Count 3 and selected 2, it checks
            /// indices 2, 0 and 1 in that order.
            /// </summary>
            private static PlayerAvatar ChooseTarget(List<PlayerAvatar> players, int selected)
            {
                for (int offset = 0; offset < players.Count; offset++)
                {
                    PlayerAvatar candidate = players[(selected + offset) % players.Count];
                    if (!IsStealthTarget(candidate))
                    {
                        return candidate;
                    }
                }
                // Also reached when the list is empty, where the loop never runs. The caller gets
                // null where the plain indexer would have thrown.
                return null;
            }
        }

        [HarmonyPatch]
        private static class StealthSpecialTargets
        {
            /// <summary>
            /// Each of these methods takes the player as its first argument, bound here as __0.
            /// Each declaring type must have an instance field named enemy for Harmony to inject
            /// ___enemy.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(EnemyOogly), "SetTarget");
                yield return AccessTools.Method(typeof(EnemyShadow), nameof(EnemyShadow.GetAnnoyed));
                yield return AccessTools.Method(typeof(EnemyThinMan), "SetTarget");
                yield return AccessTools.Method(typeof(EnemySnatcher), nameof(EnemySnatcher.SetPlayerTarget));
            }

            /// <summary>
            /// Returning false skips the original entirely. A hidden player is never assigned as
            /// the target, and whatever target the monster had before stays in place.
            /// </summary>
            private static bool Prefix(Enemy ___enemy, PlayerAvatar __0)
            {
                return !IsHiddenFrom(___enemy, __0);
            }
        }

        [HarmonyPatch(typeof(EnemyShadow), "UpdatePlayerTarget")]
        private static class StealthShadowTarget
        {
            /// <summary>
            /// Unlike the skipping prefixes, this lets UpdatePlayerTarget run but with null. The
            /// shadow's target is therefore actively cleared rather than left unchanged.
            /// </summary>
            private static void Prefix(Enemy ___enemy, ref PlayerAvatar __0)
            {
                if (IsHiddenFrom(___enemy, __0))
                {
                    __0 = null;
                }
            }
        }

        private static class StealthShadowTracking
        {
            /// <summary>
            /// These private EnemyShadow members are looked up once, when this class is
            /// initialized, and reused on every call.
            /// </summary>
            private static readonly Action<EnemyShadow, PlayerAvatar> SetTarget =
                AccessTools.MethodDelegate<Action<EnemyShadow, PlayerAvatar>>(AccessTools.Method(typeof(EnemyShadow), "UpdatePlayerTarget"));
            private static readonly Action<EnemyShadow, EnemyShadow.State> ChangeState =
                AccessTools.MethodDelegate<Action<EnemyShadow, EnemyShadow.State>>(AccessTools.Method(typeof(EnemyShadow), "UpdateState"));
            private static readonly Action<EnemyShadow> ResetPath =
                AccessTools.MethodDelegate<Action<EnemyShadow>>(AccessTools.Method(typeof(EnemyShadow), "ResetNavMesh"));
            private static readonly AccessTools.FieldRef<EnemyShadow, PlayerAvatar> Target =
                AccessTools.FieldRefAccess<EnemyShadow, PlayerAvatar>("playerTarget");
            private static readonly AccessTools.FieldRef<EnemyShadow, PlayerAvatar> PendingTarget =
                AccessTools.FieldRefAccess<EnemyShadow, PlayerAvatar>("actualPlayerTarget");

            /// <summary>
            /// Clears any pending retarget naming this player first, so it cannot be applied after
            /// the drop. The public target is then cleared through the shadow's own
            /// UpdatePlayerTarget rather than by writing the field directly.
            /// </summary>
            internal static void DropTarget(EnemyShadow loom, PlayerAvatar player)
            {
                // The public target may already be cleared while a queued retarget
                // still names this player.
                if (PendingTarget(loom) == player)
                {
                    PendingTarget(loom) = null;
                }
                // When the active target is another player, only the pending slot may have
                // changed. That target and the current state stay as they are.
                if (Target(loom) != player)
                {
                    return;
                }

                SetTarget(loom, null);
                // Only attacking and grabbing are aborted: the nav path is reset and the state
                // moves to Repair. In other states the shadow keeps its state with no target.
                if (loom.currentState is EnemyShadow.State.Attacking or EnemyShadow.State.Grabbing)
                {
                    ResetPath(loom);
                    ChangeState(loom, EnemyShadow.State.Repair);
                }
            }
            /// <summary>
            /// The active target is checked first. The pending target alone is cleared only when
            /// the active one is not hidden, and in that case nothing else about the shadow
            /// changes.
            /// </summary>
            private static void Prefix(EnemyShadow __instance, Enemy ___enemy)
            {
                if (Active?.IsAuthority != true)
                {
                    return;
                }
                PlayerAvatar current = Target(__instance);
                if (IsHiddenFrom(___enemy, current))
                {
                    DropTarget(__instance, current);
                }
                else if (IsHiddenFrom(___enemy, PendingTarget(__instance)))
                {
                    PendingTarget(__instance) = null;
                }
            }
        }

        private static class StealthThinManTracking
        {
            private static readonly Action<EnemyThinMan, PlayerAvatar> SetTarget =
                AccessTools.MethodDelegate<Action<EnemyThinMan, PlayerAvatar>>(AccessTools.Method(typeof(EnemyThinMan), "SetTarget"));
            private static readonly Action<EnemyThinMan, EnemyThinMan.State> ChangeState =
                AccessTools.MethodDelegate<Action<EnemyThinMan, EnemyThinMan.State>>(AccessTools.Method(typeof(EnemyThinMan), "UpdateState"));
            /// <summary>
            /// Leaves the thin man alone on non-authority peers, when its target is not a stealth
            /// target, or when HasHeldObjectAggro allows the chase. Otherwise it clears the target
            /// before the original method runs.
            /// </summary>
            private static void Prefix(EnemyThinMan __instance, Enemy ___enemy, PlayerAvatar ___playerTarget)
            {
                if (Active?.IsAuthority != true || !IsStealthTarget(___playerTarget) || HasHeldObjectAggro(___enemy, ___playerTarget))
                {
                    return;
                }
                SetTarget(__instance, null);
                // Only these pursuit states fall back to Investigate; any other state is kept with
                // no target.
                if (__instance.currentState is EnemyThinMan.State.Notice or
                    EnemyThinMan.State.MoveToTarget or
                    EnemyThinMan.State.Hearing or
                    EnemyThinMan.State.ViewTarget or
                    EnemyThinMan.State.StuckNearTarget)
                {
                    ChangeState(__instance, EnemyThinMan.State.Investigate);
                }
            }
        }

        [HarmonyPatch]
        private static class StealthOoglyTracking
        {
            private static readonly AccessTools.FieldRef<EnemyOogly, PlayerAvatar> Target =
                AccessTools.FieldRefAccess<EnemyOogly, PlayerAvatar>("targetPlayer");
            private static readonly AccessTools.FieldRef<EnemyOogly, PlayerAvatar> Grabbed =
                AccessTools.FieldRefAccess<EnemyOogly, PlayerAvatar>("grabbedPlayer");
            private static readonly Action<EnemyOogly, PlayerAvatar> SetTarget =
                AccessTools.MethodDelegate<Action<EnemyOogly, PlayerAvatar>>(AccessTools.Method(typeof(EnemyOogly), "SetTarget"));
            private static readonly Action<EnemyOogly> ResetAttack =
                AccessTools.MethodDelegate<Action<EnemyOogly>>(AccessTools.Method(typeof(EnemyOogly), "StateStartResets"));

            /// <summary>
            /// Both frame loops are patched, so the release check runs before either loop's logic
            /// on every tick.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(EnemyOogly), nameof(EnemyOogly.Update));
                yield return AccessTools.Method(typeof(EnemyOogly), nameof(EnemyOogly.FixedUpdate));
            }
            /// <summary>
            /// While Held, a live grabbed player is the victim; otherwise targetPlayer is, even in
            /// Held with no grabbed player. Unity's bool conversion treats a destroyed avatar as
            /// absent.
            /// </summary>
            private static PlayerAvatar CurrentVictim(EnemyOogly oogly)
            {
                return oogly.currentState == EnemyOogly.State.Held && Grabbed(oogly)
                    ? Grabbed(oogly)
                    : Target(oogly);
            }
            /// <summary>
            /// Does nothing unless the player is the current victim and StealthCanRelease allows
            /// it. In chase or held states the order is: set Investigate, clear the target, then
            /// run StateStartResets.
            /// </summary>
            internal static void DropTarget(EnemyOogly oogly, Enemy enemy, PlayerAvatar player)
            {
                if (CurrentVictim(oogly) != player || !StealthCanRelease(enemy, player))
                {
                    return;
                }

                bool chase = oogly.currentState is EnemyOogly.State.ChaseSetup or
                    EnemyOogly.State.Chase or EnemyOogly.State.Held;
                if (chase)
                {
                    oogly.StateSet(EnemyOogly.State.Investigate);
                }
                // In Held the victim can be grabbedPlayer while targetPlayer names someone else.
                // The target is cleared only when it names this same player.
                if (Target(oogly) == player)
                {
                    SetTarget(oogly, null);
                }
                if (chase)
                {
                    ResetAttack(oogly);
                }
            }

            /// <summary>
            /// This check has no authority test of its own. It runs whenever a victim exists and
            /// leaves the decision to StealthCanRelease inside DropTarget.
            /// </summary>
            private static void Prefix(EnemyOogly __instance, Enemy ___enemy)
            {
                PlayerAvatar player = CurrentVictim(__instance);
                if (player)
                {
                    DropTarget(__instance, ___enemy, player);
                }
            }
        }

        [HarmonyPatch(typeof(EnemyHunter), "OnGrabbed")]
        private static class StealthHunterGrab
        {
            private static readonly AccessTools.FieldRef<EnemyRigidbody, PlayerAvatar> Grabber =
                AccessTools.FieldRefAccess<EnemyRigidbody, PlayerAvatar>("onGrabbedPlayerAvatar");
            /// <summary>
            /// Skips OnGrabbed when the player recorded as grabbing the body is a stealth target. A
            /// null enemy or missing body lets the original run.
            /// </summary>
            private static bool Prefix(Enemy ___enemy)
            {
                EnemyRigidbody body = ___enemy ? MonsterBody(___enemy) : null;
                return !body || !IsStealthTarget(Grabber(body));
            }
        }

        private static class StealthHunterTracking
        {
            private static readonly Action<EnemyHunter, EnemyHunter.State> ChangeState =
                AccessTools.MethodDelegate<Action<EnemyHunter, EnemyHunter.State>>(AccessTools.Method(typeof(EnemyHunter), "UpdateState"));
            private static readonly AccessTools.FieldRef<EnemyHunter, bool> HasAimTarget =
                AccessTools.FieldRefAccess<EnemyHunter, bool>("investigatePointHasTransform");
            private static readonly AccessTools.FieldRef<EnemyHunter, Transform> AimTarget =
                AccessTools.FieldRefAccess<EnemyHunter, Transform>("investigatePointTransform");
            private static readonly AccessTools.FieldRef<EnemyHunter, bool> StateImpulse =
                AccessTools.FieldRefAccess<EnemyHunter, bool>("stateImpulse");

            /// <summary>
            /// The hunter aims through its investigate-point transform. A player is dropped only
            /// when that transform is exactly the player's VisionTransform; any null link or other
            /// transform leaves the hunter unchanged.
            /// </summary>
            internal static void DropTarget(EnemyHunter hunter, PlayerAvatar player)
            {
                PlayerVisionTarget aimed = player.PlayerVisionTarget;
                if (!HasAimTarget(hunter) || !aimed || !aimed.VisionTransform ||
                    AimTarget(hunter) != aimed.VisionTransform)
                {
                    return;
                }
                HasAimTarget(hunter) = false;
                AimTarget(hunter) = null;
                // && binds tighter than ||. Notice always falls back to Investigate, while Hunt
                // does so only with stateImpulse set.
                if (hunter.currentState == EnemyHunter.State.Notice ||
                    hunter.currentState == EnemyHunter.State.Hunt && StateImpulse(hunter))
                {
                    ChangeState(hunter, EnemyHunter.State.Investigate);
                }
            }
            /// <summary>
            /// Needs CombatAvailable, authority and a held aim target. Only one aim transform
            /// exists, so the loop stops once a drop has cleared it.
            /// </summary>
            private static void Prefix(EnemyHunter __instance)
            {
                ClassModPlugin plugin = Active;
                if (plugin?.CombatAvailable != true || !plugin.IsAuthority || !HasAimTarget(__instance))
                {
                    return;
                }
                foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
                {
                    if (IsHiddenFrom(__instance.enemy, player))
                    {
                        DropTarget(__instance, player);
                        if (!HasAimTarget(__instance))
                        {
                            return;
                        }
                    }
                }
            }
        }

        [HarmonyPatch]
        private static class StealthHunterSearches
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(EnemyHunter), "InvestigateTransformGet");
                yield return AccessTools.Method(typeof(EnemyHunter), "StateShoot");
            }
            /// <summary>
            /// The method name picks the query to replace: the five-argument SphereCastAll overload
            /// in StateShoot, and the three-argument OverlapSphere elsewhere. The query's arguments
            /// stay on the stack, ldarg_0 appends the hunter, and the replacement takes those plus
            /// the hunter and returns the same array type.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions, MethodBase original)
            {
                bool shot = original.Name == nameof(EnemyHunter.StateShoot);
                MethodInfo query = shot
                    ? AccessTools.Method(typeof(Physics), nameof(Physics.SphereCastAll),
                        new[] { typeof(Vector3), typeof(float), typeof(Vector3), typeof(float), typeof(int) })
                    : AccessTools.Method(typeof(Physics), nameof(Physics.OverlapSphere),
                        new[] { typeof(Vector3), typeof(float), typeof(int) });
                MethodInfo replacement = AccessTools.Method(typeof(StealthHunterSearches),
                    shot ? nameof(ShotCandidates) : nameof(InvestigationCandidates));
                foreach (CodeInstruction instruction in instructions)
                {
                    if (!instruction.Calls(query))
                    {
                        yield return instruction;
                        continue;
                    }
                    yield return new CodeInstruction(OpCodes.Ldarg_0)
                        .MoveLabelsFrom(instruction)
                        .MoveBlocksFrom(instruction);
                    yield return new CodeInstruction(OpCodes.Call, replacement);
                }
            }
            /// <summary>
            /// Runs the original overlap query, then compacts the array in place when combat is
            /// available and this peer is the authority. Example: hits [a, b hidden, c] become [a,
            /// c] with kept 2.
            /// </summary>
            private static Collider[] InvestigationCandidates(
                Vector3 center, float radius, int layers, EnemyHunter hunter)
            {
                Collider[] hits = Physics.OverlapSphere(center, radius, layers);
                ClassModPlugin plugin = Active;
                if (plugin?.CombatAvailable != true || !plugin.IsAuthority)
                {
                    return hits;
                }
                int kept = 0;
                foreach (Collider hit in hits)
                {
                    if (!IsHiddenFrom(hunter.enemy, HunterColliderPlayer(hit)))
                    {
                        hits[kept++] = hit;
                    }
                }
                // Array.Resize allocates a shorter array, so it is skipped when nothing was
                // filtered out.
                if (kept != hits.Length)
                {
                    Array.Resize(ref hits, kept);
                }
                return hits;
            }
            /// <summary>
            /// Uses the same filter, but a hit on a hidden player is not simply dropped. It is
            /// replaced by a ray along the sweep's center line against that one collider, up to
            /// range. Hidden players are then hit only when that line itself crosses them, not
            /// anywhere within the sphere radius.
            /// </summary>
            private static RaycastHit[] ShotCandidates(
                Vector3 origin, float radius, Vector3 direction, float range, int layers, EnemyHunter hunter)
            {
                RaycastHit[] hits = Physics.SphereCastAll(origin, radius, direction, range, layers);
                ClassModPlugin plugin = Active;
                if (plugin?.CombatAvailable != true || !plugin.IsAuthority)
                {
                    return hits;
                }
                Ray ray = new Ray(origin, direction);
                int kept = 0;
                foreach (RaycastHit entry in hits)
                {
                    Collider hit = entry.collider;
                    if (!IsHiddenFrom(hunter.enemy, HunterColliderPlayer(hit)))
                    {
                        hits[kept++] = entry;
                    }
                    else if (hit.Raycast(ray, out RaycastHit clearance, range))
                    {
                        hits[kept++] = clearance;
                    }
                }
                if (kept != hits.Length)
                {
                    Array.Resize(ref hits, kept);
                }
                return hits;
            }
        }

        private static partial class StealthMeleeRelease
        {
            /// <summary>
            /// Maps each supported controller to its current target through field accessors. Any
            /// other component yields null and so never matches a player.
            /// </summary>
            private static PlayerAvatar Target(MonoBehaviour controller)
            {
                return controller switch
                {
                    EnemyRunner runner => RunnerTarget(runner),
                    EnemyRobe robe => RobeTarget(robe),
                    EnemyAnimal animal => AnimalTarget(animal),
                    EnemyTumbler tumbler => TumblerTarget(tumbler),
                    EnemySlowWalker walker => SlowTarget(walker),
                    EnemyTricycle bella => BellaTarget(bella),
                    _ => null
                };
            }

            /// <summary>
            /// Marks the states that Release leaves unchanged. In those states ApplyPeerRelease
            /// also skips Remember and CloseBodyWindows.
            /// </summary>
            private static bool WorldObstacleAttack(MonoBehaviour controller)
            {
                return controller switch
                {
                    EnemyRunner runner => runner.currentState is
                        EnemyRunner.State.NavToAttack or EnemyRunner.State.Attacking,
                    EnemyRobe robe => robe.currentState == (EnemyRobe.State)11,
                    EnemySlowWalker walker => walker.currentState == EnemySlowWalker.State.Attack,
                    _ => false
                };
            }

            /// <summary>
            /// Visits every MonoBehaviour on the enemy after the StealthCanRelease gate. Components
            /// that are not targeting the player still publish a release when they hold the player
            /// as the tricycle blocker or as a slow walker suction victim. Matching components get
            /// a state change and then publish. Each matching component publishes, so one enemy can
            /// publish more than once.
            /// </summary>
            internal static void Release(Enemy enemy, PlayerAvatar player)
            {
                if (!StealthCanRelease(enemy, player))
                {
                    return;
                }

                foreach (MonoBehaviour monster in enemy.GetComponents<MonoBehaviour>())
                {
                    if (!monster)
                    {
                        continue;
                    }
                    if (Target(monster) != player)
                    {
                        if (monster is EnemyTricycle bellaTarget &&
                            BellaBlocker(bellaTarget) == player)
                        {
                            PublishStealthRelease(enemy, player);
                            continue;
                        }
                        if (monster is EnemySlowWalker slowTarget &&
                            HasSuctionVictim(AttackFor(slowTarget), player))
                        {
                            PublishStealthRelease(enemy, player);
                            continue;
                        }
                        continue;
                    }

                    if (!WorldObstacleAttack(monster))
                    {
                        if (monster is EnemyRunner runner)
                        {
                            // Runner: a player attack winds down through AttackPlayerOver, and the
                            // stuck attacks move to the numbered state. Approach states return to
                            // Idle; any other state is kept.
                            if (runner.currentState == EnemyRunner.State.AttackPlayer)
                            {
                                RunnerState(runner, EnemyRunner.State.AttackPlayerOver);
                            }
                            else if (runner.currentState is EnemyRunner.State.StuckAttack or
                                EnemyRunner.State.StuckAttackOver)
                            {
                                RunnerState(runner, (EnemyRunner.State)14);
                            }
                            else if (runner.currentState is EnemyRunner.State.Notice or
                                EnemyRunner.State.GoToPlayer or EnemyRunner.State.Sneak or
                                EnemyRunner.State.Leap)
                            {
                                RunnerState(runner, EnemyRunner.State.Idle);
                            }
                        }
                        else if (monster is EnemyRobe robe)
                        {
                            if (robe.currentState is EnemyRobe.State.TargetPlayer or
                                EnemyRobe.State.LookUnderStart or EnemyRobe.State.LookUnder or
                                EnemyRobe.State.LookUnderAttack or EnemyRobe.State.LookUnderStop or
                                EnemyRobe.State.SeekPlayer or EnemyRobe.State.Attack)
                            {
                                RobeState(robe, EnemyRobe.State.Idle);
                            }
                        }
                        else if (monster is EnemyAnimal animal)
                        {
                            if (animal.currentState is EnemyAnimal.State.Notice or
                                EnemyAnimal.State.GoToPlayer or EnemyAnimal.State.Attack)
                            {
                                AnimalState(animal, EnemyAnimal.State.Idle);
                            }
                        }
                        else if (monster is EnemyTumbler tumbler)
                        {
                            // A tumbler in Wait is moved on to Trigger rather than Idle. Its
                            // search and approach states return to Idle.
                            if (tumbler.currentState == EnemyTumbler.State.Wait)
                            {
                                TumblerState(tumbler, EnemyTumbler.State.Trigger);
                            }
                            else if (tumbler.currentState is EnemyTumbler.State.Investigate or
                                EnemyTumbler.State.Notice or EnemyTumbler.State.MoveToPlayer)
                            {
                                TumblerState(tumbler, EnemyTumbler.State.Idle);
                            }
                        }
                        else if (monster is EnemySlowWalker walker)
                        {
                            // Look-under attacks end through LookUnderStop, and the approach
                            // states drop to Idle.
                            if (walker.currentState is EnemySlowWalker.State.LookUnderStart or
                                EnemySlowWalker.State.LookUnder or EnemySlowWalker.State.LookUnderIntro or
                                EnemySlowWalker.State.LookUnderAttack)
                            {
                                SlowState(walker, EnemySlowWalker.State.LookUnderStop);
                            }
                            else if (walker.currentState is EnemySlowWalker.State.Notice or
                                EnemySlowWalker.State.GoToPlayer or EnemySlowWalker.State.GoToPlayerOver or
                                EnemySlowWalker.State.GoToPlayerUnder)
                            {
                                SlowState(walker, EnemySlowWalker.State.Idle);
                            }
                        }
                        else if (monster is EnemyTricycle bella)
                        {
                            // The charge sequence goes to the numbered state, while chasing goes
                            // back to Roam.
                            if (bella.currentState is EnemyTricycle.State.Wait or
                                EnemyTricycle.State.WaitAction or EnemyTricycle.State.Charging or
                                EnemyTricycle.State.Release or EnemyTricycle.State.Post)
                            {
                                BellaState(bella, (EnemyTricycle.State)14);
                            }
                            else if (bella.currentState is EnemyTricycle.State.Notice or
                                EnemyTricycle.State.GoToPlayer or EnemyTricycle.State.Chase or
                                EnemyTricycle.State.ChaseEnd)
                            {
                                BellaState(bella, EnemyTricycle.State.Roam);
                            }
                        }
                    }
                    // Published even when no state changed, for example in a world-obstacle attack
                    // or an unlisted state.
                    PublishStealthRelease(enemy, player);
                }
            }
            /// <summary>
            /// The old entry is removed first, so the new victim and the current CombatStamp
            /// replace it instead of colliding on the same key.
            /// </summary>
            private static void Remember(Enemy enemy, PlayerAvatar player)
            {
                Cancelled.Remove(enemy);
                Cancelled.Add(enemy, new CancelledVictim(player, CombatStamp));
            }

            /// <summary>
            /// Clears the target fields, timers and animator flags that go with a release and never
            /// changes currentState; state changes happen in Release. It returns at once when
            /// either the enemy or the player is missing.
            /// </summary>
            internal static void ApplyPeerRelease(Enemy enemy, PlayerAvatar player)
            {
                if (!enemy || !player)
                {
                    return;
                }
                foreach (MonoBehaviour monster in enemy.GetComponents<MonoBehaviour>())
                {
                    if (!monster)
                    {
                        continue;
                    }

                    // Runs for every slow walker whether or not the player is its target. This
                    // matches the suction case that Release publishes for.
                    if (monster is EnemySlowWalker walker)
                    {
                        RemoveSuctionVictim(AttackFor(walker), player);
                    }

                    // A blocked tricycle forgets this player as its blocker: the blocked flag is
                    // cleared, the block time is set to negative infinity, and the retry flag is
                    // set.
                    if (monster is EnemyTricycle bellaBlocker &&
                        BellaBlocker(bellaBlocker) == player)
                    {
                        BellaBlocker(bellaBlocker) = null;
                        BellaBlocked(bellaBlocker) = false;
                        BellaBlockTime(bellaBlocker) = float.NegativeInfinity;
                        BellaRetry(bellaBlocker) = true;
                    }

                    if (Target(monster) != player)
                    {
                        continue;
                    }
                    // A world-obstacle attack skips Remember and CloseBodyWindows. Runner and slow
                    // walker then keep their timers and animator flags.
                    bool worldAttack = WorldObstacleAttack(monster);
                    if (!worldAttack)
                    {
                        Remember(enemy, player);
                        CloseBodyWindows(enemy);
                    }
                    if (monster is EnemyRunner runner)
                    {
                        RunnerTarget(runner) = null;
                        // Only the runner's target is cleared here; its hurt timer and
                        // animAttacking flag keep their values.
                        if (worldAttack)
                        {
                            continue;
                        }
                        RunnerHurtTimer(runner) = 0f;
                        SetAnimBool(runner.animator, "animAttacking", false);
                    }
                    else if (monster is EnemyRobe robe)
                    {
                        RobeTarget(robe) = null;
                        RobeChase(robe) = 0f;
                        RobeOnScreen(robe) = false;
                        // The robe's target, chase value and on-screen flag are always reset. Its
                        // pending work is cleared only outside a world-obstacle attack.
                        if (!worldAttack)
                        {
                            ClearRobePending(robe);
                        }
                    }
                    else if (monster is EnemyAnimal animal)
                    {
                        AnimalTarget(animal) = null;
                        AnimalHavoc(animal) = 0f;
                    }
                    else if (monster is EnemyTumbler tumbler)
                    {
                        TumblerTarget(tumbler) = null;
                        TumblerHurtTimer(tumbler) = 0f;
                        // The tumble animator is reached through enemyTumblerAnim and skipped when
                        // either one is missing.
                        Animator anim = tumbler.enemyTumblerAnim
                            ? tumbler.enemyTumblerAnim.GetComponent<Animator>()
                            : null;
                        if (anim)
                        {
                            anim.SetBool("tell", false);
                            anim.SetBool("tumble", false);
                        }
                        // A tumbler in its wind-up or launch states also has its charge motion
                        // stopped.
                        if (tumbler.currentState is EnemyTumbler.State.Wait or
                            EnemyTumbler.State.Trigger or
                            EnemyTumbler.State.StartTumble)
                        {
                            StopChargeMotion(enemy);
                        }
                    }
                    else if (monster is EnemySlowWalker walker2)
                    {
                        SlowTarget(walker2) = null;
                        if (worldAttack)
                        {
                            continue;
                        }
                        ClearSlowPending(walker2.animator);
                    }
                    else if (monster is EnemyTricycle bella)
                    {
                        BellaTarget(bella) = null;
                        BellaAttackTimer(bella) = 0f;
                        BellaVisualTimer(bella) = 0f;
                        Transform visualHurt = BellaHurt(bella);
                        if (visualHurt)
                        {
                            visualHurt.gameObject.SetActive(false);
                        }
                        // Same as the tumbler, covering every charge phase through Recover.
                        if (bella.currentState is EnemyTricycle.State.Wait or
                            EnemyTricycle.State.WaitAction or EnemyTricycle.State.Charging or
                            EnemyTricycle.State.Release or EnemyTricycle.State.Post or
                            EnemyTricycle.State.Recover)
                        {
                            StopChargeMotion(enemy);
                        }
                    }
                }
            }
        }
    }
}
