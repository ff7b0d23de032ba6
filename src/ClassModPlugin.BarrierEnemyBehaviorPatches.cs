/*
 * Harmony patches that route several enemies' despawn, aiming, biting and status-effect code
 * through the barrier helpers declared on ClassModPlugin. Prefixes that return false make Harmony
 * skip a despawn or exit step while BarrierKeepsEnemySpawned holds for that enemy. Transpilers
 * splice calls to static Redirect or wrapper methods into enemy IL, so an aim point or a side
 * effect passes through barrier logic before the game uses it. The gnome and head patches reach
 * the live plugin through Active, and the three head patches act only on the authority. Both
 * Ceiling Eye transpilers count their matches and throw, so a method is never left silently
 * unpatched.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// Postfix on HurtCollider.EnemyHurt; __0 is the hurt Enemy argument. It acts only when the
        /// hurt landed (__result is true), the collider has enemyKill set, the enemy exists,
        /// MonsterHealth returns false and ChaseState returns (EnemyState)11.
        /// </summary>
        [HarmonyPatch(typeof(HurtCollider), "EnemyHurt")]
        private static class BarrierEnemyInstantKill
        {
            private static void Postfix(HurtCollider __instance, Enemy __0, bool __result)
            {
                if (!__result || !__instance.enemyKill || !__0 || MonsterHealth(__0)
                    || ChaseState(__0) != (EnemyState)11)
                {
                    return;
                }

                EnemyParent origin = HearingEnemyParent(__0);
                // The null test and Unity's bool conversion together skip both a missing parent
                // and one whose object has been destroyed.
                if (origin != null && origin)
                {
                    // The result is discarded. The lookup runs only so that origin gets
                    // InstantEnemyDeath from the factory when it has no entry yet, and an existing
                    // entry is kept.
                    _ = instantEnemyDeaths.GetValue(origin, _ => InstantEnemyDeath);
                }
            }
        }

        /// <summary>
        /// One prefix serves every despawn entry point yielded by TargetMethods. ___enemy is each
        /// enemy class's private enemy field. Returning false skips the original, so none of these
        /// despawn or teleport-out steps run while BarrierKeepsEnemySpawned(enemy) is true.
        /// </summary>
        [HarmonyPatch]
        private static class BarrierEnemyExitAnimation
        {
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(EnemyHidden), "StateDespawn");
                yield return AccessTools.Method(typeof(EnemyOogly), "StateDespawn");
                yield return AccessTools.Method(typeof(EnemyOogly), "AnimatedDespawn");
                yield return AccessTools.Method(typeof(EnemySlowMouth), "StateDespawn");
                yield return AccessTools.Method(typeof(EnemySnatcher), "StateDespawn");
                yield return AccessTools.Method(typeof(EnemyTricycle), "StateDespawn");
                yield return AccessTools.Method(typeof(EnemyTricycle), "StateTeleportOut");
                yield return AccessTools.Method(typeof(EnemyTricycle), "AnimatedDespawn");
                yield return AccessTools.Method(typeof(EnemyHeartHugger), "DespawnStart");
            }

            private static bool Prefix(Enemy ___enemy) => !BarrierKeepsEnemySpawned(___enemy);
        }

        /// <summary>
        /// StateTeleportOut is patched on its own because it is blocked only when isAnimatedDespawn
        /// is set. An ordinary teleport-out still runs, even while the barrier keeps the enemy.
        /// </summary>
        [HarmonyPatch(typeof(EnemyOogly), "StateTeleportOut")]
        private static class BarrierOoglyExitAnimation
        {
            private static bool Prefix(Enemy ___enemy, bool ___isAnimatedDespawn) =>
                !___isAnimatedDespawn || !BarrierKeepsEnemySpawned(___enemy);
        }

        /// <summary>
        /// StateDegrow is skipped only when doDespawn is set and the barrier keeps the enemy. A
        /// degrow without doDespawn runs normally.
        /// </summary>
        [HarmonyPatch(typeof(EnemyHeartHugger), "StateDegrow")]
        private static class BarrierHeartHuggerExitAnimation
        {
            private static bool Prefix(Enemy ___enemy, bool ___doDespawn) =>
                !___doDespawn || !BarrierKeepsEnemySpawned(___enemy);
        }

        /// <summary>
        /// Blocks SetState requests for state 18 or 20 while the barrier keeps the tricycle. A
        /// request for any other state value always runs.
        /// </summary>
        [HarmonyPatch(typeof(EnemyTricycle), "SetState")]
        private static class BarrierTricycleDespawn
        {
            private static bool Prefix(Enemy ___enemy, EnemyTricycle.State __0) =>
                (__0 != (EnemyTricycle.State)18 && __0 != (EnemyTricycle.State)20)
                || !BarrierKeepsEnemySpawned(___enemy);
        }

        /// <summary>
        /// The tick's UpdateState is skipped for state 13 while the barrier keeps the enemy.
        /// </summary>
        [HarmonyPatch(typeof(EnemyTick), "UpdateState")]
        private static class BarrierTickDespawn
        {
            private static bool Prefix(Enemy ___enemy, EnemyTick.State __0) =>
                __0 != (EnemyTick.State)13 || !BarrierKeepsEnemySpawned(___enemy);
        }

        /// <summary>
        /// Skips the tick animator's whole Update while its controller sits in state 13 and the
        /// barrier keeps the enemy. With no controller, the original Update always runs.
        /// </summary>
        [HarmonyPatch(typeof(EnemyTickAnim), "Update")]
        private static class BarrierTickExitAnimation
        {
            private static bool Prefix(Enemy ___enemy, EnemyTick ___controller) =>
                !___controller || ___controller.currentState != (EnemyTick.State)13
                || !BarrierKeepsEnemySpawned(___enemy);
        }

        [HarmonyPatch]
        private static class DuckBarrierAim
        {
            /// <summary>
            /// The FieldInfo is used only to match IL. Target is the fast getter that Redirect uses
            /// at runtime.
            /// </summary>
            private static readonly System.Reflection.FieldInfo PlayerTarget =
                AccessTools.Field(typeof(EnemyDuck), "playerTarget");
            private static readonly AccessTools.FieldRef<EnemyDuck, PlayerAvatar> Target =
                AccessTools.FieldRefAccess<EnemyDuck, PlayerAvatar>("playerTarget");
            private static readonly System.Reflection.MethodInfo GetTransform =
                AccessTools.PropertyGetter(typeof(Component), nameof(Component.transform));
            private static readonly System.Reflection.MethodInfo GetPosition =
                AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.position));
            private static readonly System.Reflection.MethodInfo Add =
                AccessTools.Method(typeof(Vector3), "op_Addition", new[] { typeof(Vector3), typeof(Vector3) });

            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.DeclaredMethod(typeof(EnemyDuck), "StateChaseNavmesh");
                yield return AccessTools.DeclaredMethod(typeof(EnemyDuck), "StateChaseTowards");
                yield return AccessTools.DeclaredMethod(typeof(EnemyDuck), "RotationLogic");
            }

            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions,
                System.Reflection.MethodBase original)
            {
                List<CodeInstruction> code = instructions.ToList();
                // These flags choose the matching rule and the canStart value that gets passed on.
                // StateChaseTowards matches additions, RotationLogic passes false, and both other
                // methods pass true.
                bool lunging = original.Name == "StateChaseTowards";
                bool facing = original.Name == "RotationLogic";
                for (int i = 0; i < code.Count; i++)
                {
                    CodeInstruction instruction = code[i];
                    yield return instruction;
                    // In StateChaseTowards, the result of every Vector3 addition counts as the
                    // chase point. Elsewhere, the match is the sequence ldfld playerTarget,
                    // get_transform, get_position, that is playerTarget.transform.position. The i
                    // >= 2 test keeps the look-back inside the list.
                    bool chaseCenter = lunging
                        ? instruction.Calls(Add)
                        : i >= 2 && instruction.Calls(GetPosition)
                            && code[i - 1].Calls(GetTransform)
                            && code[i - 2].LoadsField(PlayerTarget);
                    if (!chaseCenter)
                    {
                        continue;
                    }

                    // The matched Vector3 stays on the stack. Pushing this and a bool, then
                    // calling Redirect(Vector3, EnemyDuck, bool), replaces it with the redirected
                    // point. For example, in StateChaseNavmesh, playerTarget.transform.position
                    // becomes Redirect(position, this, true).
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(facing ? OpCodes.Ldc_I4_0 : OpCodes.Ldc_I4_1);
                    yield return CodeInstruction.Call(typeof(DuckBarrierAim), nameof(Redirect));
                }
            }

            /// <summary>
            /// Returns original unchanged unless the duck is in state 13 or 14 and its playerTarget
            /// is alive. In that case BarrierStrikeTarget picks the point, using the canStart flag
            /// the transpiler supplied.
            /// </summary>
            private static Vector3 Redirect(Vector3 original, EnemyDuck duck, bool canStart)
            {
                EnemyDuck.State state = duck.currentState;
                if (state != (EnemyDuck.State)13 && state != (EnemyDuck.State)14)
                {
                    return original;
                }

                PlayerAvatar target = Target(duck);
                return target
                    ? BarrierStrikeTarget(original, duck.enemy, target, canStart)
                    : original;
            }
        }

        /// <summary>
        /// Swaps Elsa's two rotation calls in RotationLogic for static wrappers that may turn her
        /// toward a barrier aim point instead.
        /// </summary>
        [HarmonyPatch(typeof(EnemyElsa), "RotationLogic")]
        private static class ElsaBarrierAim
        {
            private static readonly AccessTools.FieldRef<EnemyElsa, PlayerAvatar> PlayerTarget =
                AccessTools.FieldRefAccess<EnemyElsa, PlayerAvatar>("playerTarget");
            private static readonly System.Reflection.MethodInfo ControllerRotation =
                AccessTools.DeclaredMethod(typeof(EnemyElsa), "FollowControllerRotation");
            private static readonly System.Reflection.MethodInfo TargetRotation =
                AccessTools.DeclaredMethod(typeof(EnemyElsa), "FollowTargetRotation");
            private static readonly Action<EnemyElsa> FollowController =
                AccessTools.MethodDelegate<Action<EnemyElsa>>(ControllerRotation);
            private static readonly Action<EnemyElsa, Vector3> FollowTarget =
                AccessTools.MethodDelegate<Action<EnemyElsa, Vector3>>(TargetRotation);

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                foreach (CodeInstruction instruction in instructions)
                {
                    if (instruction.Calls(ControllerRotation))
                    {
                        // The wrapper takes the instance as its first parameter, so the arguments
                        // already on the stack fit unchanged. Moving labels and exception blocks
                        // keeps branches that targeted the old call landing on the new one.
                        yield return CodeInstruction.Call(typeof(ElsaBarrierAim), nameof(FaceControllerOrWall))
                            .MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                    }
                    else if (instruction.Calls(TargetRotation))
                    {
                        yield return CodeInstruction.Call(typeof(ElsaBarrierAim), nameof(FaceTargetOrWall))
                            .MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                    }
                    else
                    {
                        yield return instruction;
                    }
                }
            }

            private static bool PursuingInBigForm(EnemyElsa elsa)
            {
                EnemyElsa.State state = elsa.currentState;
                // True for states 18, 19, 21 and 22. (State)18 + 1 is state 19.
                return state == (EnemyElsa.State)18 || state == (EnemyElsa.State)18 + 1
                    || state == (EnemyElsa.State)21 || state == (EnemyElsa.State)22;
            }

            /// <summary>
            /// While pursuing with a live target, BarrierAttackAim may move the aim away from the
            /// player's position. Elsa faces that point only if it actually changed. Otherwise the
            /// original controller rotation runs, so an unaffected pursuit behaves as before.
            /// </summary>
            private static void FaceControllerOrWall(EnemyElsa elsa)
            {
                PlayerAvatar target = PlayerTarget(elsa);
                if (PursuingInBigForm(elsa) && target)
                {
                    Vector3 point = target.transform.position;
                    Vector3 aim = BarrierAttackAim(point, elsa.enemy, target);
                    if (aim != point)
                    {
                        FollowTarget(elsa, aim);
                        return;
                    }
                }
                FollowController(elsa);
            }

            /// <summary>
            /// Keeps the original target rotation, but lets BarrierAttackAim adjust the point while
            /// pursuing with a live target.
            /// </summary>
            private static void FaceTargetOrWall(EnemyElsa elsa, Vector3 original)
            {
                PlayerAvatar target = PlayerTarget(elsa);
                FollowTarget(elsa,
                    PursuingInBigForm(elsa) && target ? BarrierAttackAim(original, elsa.enemy, target) : original);
            }
        }

        /// <summary>
        /// Gates the Ceiling Eye's local-player effects in Update and TargetPlayerRPC by the
        /// enemy's barrier state.
        /// </summary>
        [HarmonyPatch]
        private static class BarrierCeilingEyeLocalEffects
        {
            private static readonly System.Reflection.FieldInfo LocalPlayerFlag =
                AccessTools.Field(typeof(PlayerAvatar), "isLocal");
            private static readonly System.Reflection.FieldInfo EnemyField =
                AccessTools.Field(typeof(EnemyCeilingEye), "enemy");

            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(EnemyCeilingEye), "Update");
                yield return AccessTools.Method(typeof(EnemyCeilingEye), "TargetPlayerRPC");
            }

            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions,
                System.Reflection.MethodBase original)
            {
                int guarded = 0;
                foreach (CodeInstruction instruction in instructions)
                {
                    yield return instruction;
                    if (!instruction.LoadsField(LocalPlayerFlag))
                    {
                        continue;
                    }

                    // After each load of PlayerAvatar.isLocal, this.enemy is pushed and
                    // AllowBarrierLocalEffects is called with the flag and the enemy. The branch
                    // that follows therefore tests its result instead of the raw flag.
                    ++guarded;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldfld, EnemyField);
                    yield return CodeInstruction.Call(typeof(ClassModPlugin),
                        nameof(AllowBarrierLocalEffects));
                }

                // Each patched method must contain exactly one isLocal load. Zero or several loads
                // mean the IL no longer matches, and throwing while Harmony enumerates the result
                // fails the patch instead of gating the wrong code.
                if (guarded != 1)
                {
                    throw new InvalidOperationException(
                        "Could not locate the Ceiling Eye local effect guard: " + original);
                }
            }
        }

        /// <summary>
        /// In Ceiling Eye Update, reroutes the eye override, voice pitch, pupil size and eye
        /// material calls through wrappers. Each wrapper drops the effect for a player whom
        /// BarrierBlocks shields from this enemy.
        /// </summary>
        [HarmonyPatch(typeof(EnemyCeilingEye), "Update")]
        private static class BarrierCeilingEyeTargetEffects
        {
            private static readonly System.Reflection.FieldInfo EnemyField =
                AccessTools.Field(typeof(EnemyCeilingEye), "enemy");
            private static readonly AccessTools.FieldRef<PlayerVoiceChat, PlayerAvatar> VoiceOwner =
                AccessTools.FieldRefAccess<PlayerVoiceChat, PlayerAvatar>("playerAvatar");
            /// <summary>
            /// Each overload is pinned by its exact parameter list, so Calls matches only these
            /// signatures.
            /// </summary>
            private static readonly System.Reflection.MethodInfo Eyes = AccessTools.Method(
                typeof(SemiFunc), nameof(SemiFunc.PlayerEyesOverride),
                new[] { typeof(PlayerAvatar), typeof(Vector3), typeof(float), typeof(GameObject) });
            private static readonly System.Reflection.MethodInfo Pitch = AccessTools.Method(
                typeof(PlayerVoiceChat), nameof(PlayerVoiceChat.OverridePitch),
                new[] { typeof(float), typeof(float), typeof(float), typeof(float), typeof(float), typeof(float) });
            private static readonly System.Reflection.MethodInfo Pupils = AccessTools.Method(
                typeof(PlayerAvatar), nameof(PlayerAvatar.OverridePupilSize),
                new[] { typeof(float), typeof(int), typeof(float), typeof(float), typeof(float),
                    typeof(float), typeof(float) });
            private static readonly System.Reflection.MethodInfo EyeMaterial = AccessTools.Method(
                typeof(PlayerHealth), nameof(PlayerHealth.EyeMaterialOverride),
                new[] { typeof(PlayerHealth.EyeOverrideState), typeof(float), typeof(int) });

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                int eyes = 0, pitches = 0, pupils = 0, materials = 0;
                foreach (CodeInstruction instruction in instructions)
                {
                    string wrapper = null;
                    if (instruction.Calls(Eyes))
                    {
                        ++eyes;
                        wrapper = nameof(SetEyes);
                    }
                    else if (instruction.Calls(Pitch))
                    {
                        ++pitches;
                        wrapper = nameof(SetPitch);
                    }
                    else if (instruction.Calls(Pupils))
                    {
                        ++pupils;
                        wrapper = nameof(SetPupils);
                    }
                    else if (instruction.Calls(EyeMaterial))
                    {
                        ++materials;
                        wrapper = nameof(SetEyeMaterial);
                    }

                    if (wrapper == null)
                    {
                        yield return instruction;
                        continue;
                    }
                    // The original call is not emitted. Its arguments stay on the stack,
                    // this.enemy is appended, and the wrapper consumes them all, since it has the
                    // same parameters plus a trailing Enemy. Labels and blocks move to the
                    // inserted ldarg.0, so jumps to the old call now reach it.
                    yield return new CodeInstruction(OpCodes.Ldarg_0)
                        .MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                    yield return new CodeInstruction(OpCodes.Ldfld, EnemyField);
                    yield return CodeInstruction.Call(typeof(BarrierCeilingEyeTargetEffects), wrapper);
                }

                // Each of the four calls must appear exactly once. For example, a second
                // OverridePitch call would make pitches 2 and abort the patch.
                if (eyes != 1 || pitches != 1 || pupils != 1 || materials != 1)
                {
                    throw new InvalidOperationException(
                        "Could not locate all four Ceiling Eye target status effects.");
                }
            }

            /// <summary>
            /// Each wrapper finds the affected player: directly, through the voice chat's
            /// playerAvatar field, or through HealthOwner. It then makes the original call only
            /// when BarrierBlocks is false for this enemy and that player.
            /// </summary>
            private static void SetEyes(PlayerAvatar player, Vector3 position, float time, GameObject obj,
                Enemy enemy)
            {
                if (!BarrierBlocks(enemy, player))
                {
                    SemiFunc.PlayerEyesOverride(player, position, time, obj);
                }
            }

            private static void SetPitch(PlayerVoiceChat voice, float multiplier, float timeIn, float timeOut,
                float overrideTimer, float oscillation, float oscillationSpeed, Enemy enemy)
            {
                if (!BarrierBlocks(enemy, VoiceOwner(voice)))
                {
                    voice.OverridePitch(multiplier, timeIn, timeOut, overrideTimer, oscillation, oscillationSpeed);
                }
            }

            private static void SetPupils(PlayerAvatar player, float multiplier, int priority, float speedIn,
                float dampingIn, float speedOut, float dampingOut, float time, Enemy enemy)
            {
                if (!BarrierBlocks(enemy, player))
                {
                    player.OverridePupilSize(multiplier, priority, speedIn, dampingIn, speedOut, dampingOut, time);
                }
            }

            private static void SetEyeMaterial(PlayerHealth health, PlayerHealth.EyeOverrideState state, float time,
                int priority, Enemy enemy)
            {
                if (!BarrierBlocks(enemy, HealthOwner(health)))
                {
                    health.EyeMaterialOverride(state, time, priority);
                }
            }
        }

        /// <summary>
        /// Patches the gnome director's CanAttack and each gnome's RotationLogic and
        /// AttackVisionPosition. Attack positions pass through Redirect, and CanAttack's valuable
        /// overlap test passes through AttackBlockedValuable.
        /// </summary>
        [HarmonyPatch]
        private static class GnomeBarrierAim
        {
            private static readonly AccessTools.FieldRef<EnemyGnomeDirector, PhysGrabObject> ValuableTarget =
                AccessTools.FieldRefAccess<EnemyGnomeDirector, PhysGrabObject>(
                    "valuableTarget");
            private static readonly System.Reflection.FieldInfo AttackPosition =
                AccessTools.Field(typeof(EnemyGnomeDirector), "attackPosition");
            private static readonly System.Reflection.FieldInfo AttackVisionPosition =
                AccessTools.Field(typeof(EnemyGnomeDirector), "attackVisionPosition");
            private static readonly System.Reflection.FieldInfo ValuableOverlap =
                AccessTools.Field(typeof(EnemyGnome), "overlapCheckPrevious");

            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.DeclaredMethod(
                    typeof(EnemyGnomeDirector), "CanAttack");
                yield return AccessTools.DeclaredMethod(
                    typeof(EnemyGnome), "RotationLogic");
                yield return AccessTools.DeclaredMethod(
                    typeof(EnemyGnome), "AttackVisionPosition");
            }

            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions,
                System.Reflection.MethodBase original)
            {
                // In CanAttack the director is this, so the gnome is argument 1 and canStart is
                // true. In the gnome's own methods the gnome is argument 0 and canStart is false.
                bool canStart = original.DeclaringType == typeof(EnemyGnomeDirector);
                foreach (CodeInstruction instruction in instructions)
                {
                    yield return instruction;
                    if (instruction.LoadsField(AttackPosition) || instruction.LoadsField(AttackVisionPosition))
                    {
                        // After either attack position field is loaded, the gnome and the flag are
                        // pushed, and Redirect replaces the Vector3 on the stack.
                        yield return new CodeInstruction(canStart ? OpCodes.Ldarg_1 : OpCodes.Ldarg_0);
                        yield return new CodeInstruction(canStart ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
                        yield return CodeInstruction.Call(typeof(GnomeBarrierAim), nameof(Redirect));
                    }
                    else if (canStart && instruction.LoadsField(ValuableOverlap))
                    {
                        // overlapCheckPrevious is rerouted only inside CanAttack.
                        // AttackBlockedValuable takes the loaded bool plus the gnome, and returns
                        // the bool that CanAttack then tests.
                        yield return new CodeInstruction(OpCodes.Ldarg_1);
                        yield return CodeInstruction.Call(
                            typeof(GnomeBarrierAim), nameof(AttackBlockedValuable));
                    }
                }
            }

            private static Vector3 Redirect(Vector3 original, EnemyGnome gnome, bool canStart)
            {
                EnemyGnomeDirector director = EnemyGnomeDirector.instance;
                Enemy monster = gnome.enemy;
                if (!director || !monster)
                {
                    return original;
                }
                // In director state 6 the target is valuableTarget. The point becomes the strike
                // position, keeping the original height, only if a retained strike exists for this
                // monster and the valuable lies on the other side of the barrier from the trace.
                // Otherwise the point is unchanged.
                if (director.currentState == (EnemyGnomeDirector.State)6)
                {
                    PhysGrabObject valuable = ValuableTarget(director);
                    if (valuable && Active is ClassModPlugin barrierOwner
                        && barrierOwner.TryGetRetainedBarrierStrike(
                            monster, null, out (int ViewID, ClassModPlugin.CombatState Group) group,
                            out ClassModPlugin.BarrierMonsterTrace trace)
                        && trace.Inside != InsideBarrier(
                            group.Group, valuable.transform.position))
                    {
                        return BarrierStrikePosition(trace, original.y);
                    }
                    return original;
                }
                // The player path runs for director state 5 and, from the gnome's own methods,
                // also for gnome state 9. For example, RotationLogic with director state 3 and
                // gnome state 9 gets (true && (false || false)), which is false, so it continues
                // to the target.
                if (director.currentState != (EnemyGnomeDirector.State)5
                    && (canStart || gnome.currentState != (EnemyGnome.State)9))
                {
                    return original;
                }
                PlayerAvatar target = GnomeChaseTarget(director);
                if (!target)
                {
                    return original;
                }
                // Only CanAttack passes the rigidbody's height as stableY. The gnome methods pass
                // null.
                EnemyRigidbody body = canStart ? MonsterBody(monster) : null;
                float? stableY = body ? body.transform.position.y : (float?)null;
                return BarrierStrikeTarget(original, monster, target, canStart, stableY);
            }

            /// <summary>
            /// In state 6, when TryAimBarrierObstacle finds the barrier on the way to the valuable,
            /// this arms the strike with Time.unscaledTime. It then returns true, so CanAttack
            /// treats the valuable as overlapped. In every other case the game's own flag is
            /// returned.
            /// </summary>
            private static bool AttackBlockedValuable(bool overlapsValuable, EnemyGnome gnome)
            {
                EnemyGnomeDirector director = EnemyGnomeDirector.instance;
                if (!director || director.currentState != (EnemyGnomeDirector.State)6
                    || !(Active is ClassModPlugin plugin))
                {
                    return overlapsValuable;
                }
                PhysGrabObject valuable = ValuableTarget(director);
                if (!valuable)
                {
                    return overlapsValuable;
                }
                Vector3 aim = valuable.transform.position;
                if (!plugin.TryAimBarrierObstacle(gnome.enemy, aim,
                        out ClassModPlugin.BarrierMonsterTrace trace, null, 0f, aim))
                {
                    return overlapsValuable;
                }
                AimBarrierStrike(trace, null, Time.unscaledTime);
                return true;
            }
        }

        /// <summary>
        /// Postfix on the stuck-object check. It acts only on the authority, and only when Check
        /// returned true while the component was not yet Active.
        /// </summary>
        [HarmonyPatch(typeof(EnemyAttackStuckPhysObject), "Check")]
        private static class BarrierHeadObstacleBite
        {
            private static void Postfix(
                EnemyAttackStuckPhysObject __instance,
                Enemy ___Enemy,
                bool ___Active,
                bool __result)
            {
                if (!__result || ___Active || !___Enemy || !(Active is ClassModPlugin plugin)
                    || !plugin.IsAuthority)
                {
                    return;
                }

                EnemyHeadController head = ___Enemy.GetComponentInChildren<EnemyHeadController>();
                EnemyVision vision = StealthVision(___Enemy);
                // Bails out if the head has no animation system or is already in an idle bite, if
                // the enemy has no vision transform, or if no barrier obstacle is found from the
                // vision position within the check's Range.
                if (!head || !head.AnimationSystem || HeadIdleBite(head.AnimationSystem)
                    || !vision || !vision.VisionTransform || !plugin.TryAimBarrierObstacle(
                        ___Enemy, Vector3.zero, out ClassModPlugin.BarrierMonsterTrace trace,
                        vision.VisionTransform.position, __instance.Range))
                {
                    return;
                }

                // The strike is armed first, then the animation system's stuck-object attack is
                // started.
                AimBarrierStrike(trace, null, Time.unscaledTime);
                head.AnimationSystem.AttackStuckPhysObject();
            }
        }

        /// <summary>
        /// Postfix on the head's Update that turns LookAtTransform toward a barrier point after the
        /// game's own look logic has run.
        /// </summary>
        [HarmonyPatch(typeof(EnemyHeadController), "Update")]
        private static class BarrierHeadLook
        {
            private static void Postfix(EnemyHeadController __instance, Enemy ___Enemy)
            {
                if (!(Active is ClassModPlugin plugin) || !plugin.IsAuthority
                    || !___Enemy || !__instance.LookAtTransform)
                {
                    return;
                }

                EnemyAttackStuckPhysObject attack = HeadObstacleCheck(___Enemy);
                // A head whose obstacle attack already has a target keeps the game's look.
                if (attack && HeadObstacleTarget(attack))
                {
                    return;
                }

                Vector3 point;
                // During an idle bite with a retained strike, the head looks at the strike's
                // AttackPoint. Otherwise it uses the point from TryHeadBarrierPursuit, and with
                // neither the look is left alone.
                if (__instance.AnimationSystem && HeadIdleBite(__instance.AnimationSystem)
                    && plugin.TryGetRetainedBarrierStrike(
                        ___Enemy, null, out _, out BarrierMonsterTrace trace))
                {
                    point = trace.AttackPoint;
                }
                else if (!TryHeadBarrierPursuit(___Enemy, out _, out point))
                {
                    return;
                }

                // 0.0001 is 0.01 squared, so LookAt is skipped when the point is within a
                // hundredth of a unit, where the direction would be close to zero.
                if ((point - __instance.LookAtTransform.position).sqrMagnitude > .0001f)
                {
                    __instance.LookAtTransform.LookAt(point);
                }
            }
        }

        [HarmonyPatch(typeof(EnemyHeadAnimationSystem), "Update")]
        private static class BarrierHeadPursuitBite
        {
            /// <summary>
            /// Runs on the authority before the animation system's Update, and only for a pursued
            /// target that has a retained barrier strike.
            /// </summary>
            private static void Prefix(EnemyHeadAnimationSystem __instance)
            {
                if (!(Active is ClassModPlugin plugin) || !plugin.IsAuthority
                    || !__instance.EnemyTriggerAttack || HeadIdleBite(__instance)
                    || !TryHeadBarrierPursuit(__instance.Enemy, out PlayerAvatar target, out Vector3 _)
                    || !plugin.TryGetRetainedBarrierStrike(
                        __instance.Enemy, target, out (int ViewID, ClassModPlugin.CombatState Group) group,
                        out ClassModPlugin.BarrierMonsterTrace _))
                {
                    return;
                }

                Collider collider = __instance.EnemyTriggerAttack.GetComponent<Collider>();
                // When the enabled trigger collider's strike point hits the pursued player, the
                // chase-bite flag is set through a ref-returning accessor. Because this happens
                // before the original Update, that same Update sees it.
                if (collider && collider.enabled
                    && plugin.TryBarrierStrikePoint(group.Group, __instance.Enemy, collider,
                        out Vector3 _, out PlayerAvatar struck) && struck == target)
                {
                    HeadChaseBite(__instance.EnemyTriggerAttack) = true;
                }
            }
        }

        [HarmonyPatch]
        private static partial class HeadGrabberBarrierAim
        {
            /// <summary>
            /// AttackSet is resolved by its single Vector3 parameter, so only that overload is
            /// patched.
            /// </summary>
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.DeclaredMethod(
                    typeof(EnemyHeadGrabber), "AttackSet", new[] { typeof(Vector3) });
                yield return AccessTools.DeclaredMethod(
                    typeof(EnemyHeadGrabber), "RotationLogic");
            }
        }
    }
}
