/*
 * Harmony patches that make monster attacks respect a player's barrier and, in some places, cloak
 * or stealth states. Transpilers rewrite chosen IL call sites so that they pass through static
 * wrappers. These wrappers move aim or impact points to a barrier edge, filter target lists, or
 * skip a call when BarrierBlocks or SeparatedByBarrier finds the enemy and player on opposite
 * sides. Prefixes and postfixes do the same at method entry for simpler cases. Several transpilers
 * count their matches and throw InvalidOperationException when the expected call sites are absent,
 * so patching fails loudly. Wrappers that read the static Active plugin fall back to the
 * unmodified behaviour when it is null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IInRoomCallbacks, IOnEventCallback
    {
        private static partial class HeadGrabberBarrierAim
        {
            /// <summary>
            /// Accessors for the grabber's private enemy and target fields, read by Aim on every
            /// redirected position.
            /// </summary>
            private static readonly AccessTools.FieldRef<EnemyHeadGrabber, Enemy> HeadGrabberEnemy = AccessTools.FieldRefAccess<EnemyHeadGrabber, Enemy>("enemy");
            private static readonly AccessTools.FieldRef<EnemyHeadGrabber, PlayerAvatar> HeadGrabberTarget = AccessTools.FieldRefAccess<EnemyHeadGrabber, PlayerAvatar>("playerTarget");
            /// <summary>
            /// Used only as a marker: a Vector3 addition whose operand came from this field
            /// identifies a velocity-predicted target position.
            /// </summary>
            private static readonly FieldInfo TargetVelocity = AccessTools.Field(typeof(PlayerAvatar), "rbVelocityRaw");
            private static readonly MethodInfo AddPosition = AccessTools.Method(typeof(Vector3), "op_Addition", new[] { typeof(Vector3), typeof(Vector3) });

            /// <summary>
            /// In AttackSet, a call to Aim is inserted after every ldarg.1, so each load of the
            /// first argument is passed through Aim with canStart true. In any other patched
            /// method, Aim is inserted right after a Vector3 addition whose operand, three
            /// instructions earlier, loaded rbVelocityRaw, with canStart false. Aim's first
            /// parameter consumes the vector already on the stack and returns its replacement, so
            /// the stack shape is unchanged.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
            {
                List<CodeInstruction> code = new List<CodeInstruction>(instructions);
                bool canStart = original.Name == "AttackSet";
                for (int i = 0; i < code.Count; i++)
                {
                    CodeInstruction instruction = code[i];
                    yield return instruction;
                    // Matches every ldarg.1 in AttackSet, not just the first, so each use of the
                    // argument is redirected.
                    bool canStartStart = canStart && instruction.opcode == OpCodes.Ldarg_1;
                    // The i >= 3 check keeps the look-back at code[i - 3] inside the list.
                    bool secondStart = !canStart && i >= 3 && instruction.Calls(AddPosition) && code[i - 3].LoadsField(TargetVelocity);
                    if (canStartStart || secondStart)
                    {
                        yield return new CodeInstruction(OpCodes.Ldarg_0);
                        yield return new CodeInstruction(canStart ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
                        yield return CodeInstruction.Call(typeof(HeadGrabberBarrierAim), nameof(Aim));
                    }
                }
            }

            /// <summary>
            /// On the AttackSet path the point is only rewritten while the grabber is in MouthOpen
            /// or StartMouthOpen; other states keep the original. A missing enemy or target also
            /// returns the original unchanged.
            /// </summary>
            private static Vector3 Aim(Vector3 original, EnemyHeadGrabber grabber, bool canStart)
            {
                if (canStart && grabber.currentState is not (EnemyHeadGrabber.State.MouthOpen or EnemyHeadGrabber.State.StartMouthOpen))
                {
                    return original;
                }
                Enemy enemy = HeadGrabberEnemy(grabber);
                PlayerAvatar target = HeadGrabberTarget(grabber);
                if (!enemy || !target)
                {
                    return original;
                }
                // When MonsterBody finds no rigidbody, BarrierStrikeTarget receives null instead
                // of a body height.
                EnemyRigidbody body = MonsterBody(enemy);
                return BarrierStrikeTarget(original, enemy, target, canStart, body
                    ? body.transform.position.y
                    : null);
            }
        }

        [HarmonyPatch]
        private static class HunterBarrierShot
        {
            private static readonly MethodInfo Subtract = AccessTools.Method(typeof(Vector3), "op_Subtraction", new[] { typeof(Vector3), typeof(Vector3) });
            private static readonly MethodInfo IsMultiplayer = AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.IsMultiplayer));
            private static readonly MethodInfo SetActive = AccessTools.Method(typeof(GameObject), nameof(GameObject.SetActive));
            private static readonly FieldInfo ShotCollider = AccessTools.Field(typeof(EnemyHunter), "hurtCollider");

            /// <summary>
            /// Both the state method that computes the shot and the RPC that enables its hitbox are
            /// rewritten, so host and clients apply the same barrier check.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.DeclaredMethod(typeof(EnemyHunter), "StateShoot");
                yield return AccessTools.DeclaredMethod(typeof(EnemyHunter), "ShootRPC");
            }

            /// <summary>
            /// In StateShoot, the Vector3 subtraction that is stored to local 0 and followed by
            /// SemiFunc.IsMultiplayer is replaced by ShotEndpoint, which takes the same two vectors
            /// plus the hunter. In ShootRPC, the SetActive call whose receiver was loaded from
            /// hurtCollider three instructions earlier is replaced by ActivateShotCollider, with
            /// this and the first argument appended. In both cases the replaced call's own operands
            /// stay on the stack as the wrapper's leading parameters.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
            {
                List<CodeInstruction> code = instructions.ToList();
                bool shooting = original.Name == "StateShoot";
                for (int i = 0; i < code.Count; i++)
                {
                    CodeInstruction instruction = code[i];
                    if (shooting && i + 2 < code.Count &&
                        instruction.Calls(Subtract) && code[i + 1].opcode == OpCodes.Stloc_0 &&
                        code[i + 2].Calls(IsMultiplayer))
                    {
                        // Labels and exception blocks move onto the first new instruction, so
                        // branches that targeted the removed call still land at the start of the
                        // replacement sequence.
                        yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction)
                            .MoveBlocksFrom(instruction);
                        yield return CodeInstruction.Call(typeof(HunterBarrierShot), nameof(ShotEndpoint));
                    }
                    else if (!shooting && i >= 3 && instruction.Calls(SetActive) && code[i - 3].LoadsField(ShotCollider))
                    {
                        yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction)
                            .MoveBlocksFrom(instruction);
                        yield return new CodeInstruction(OpCodes.Ldarg_1);
                        yield return CodeInstruction.Call(typeof(HunterBarrierShot), nameof(ActivateShotCollider));
                    }
                    else
                    {
                        yield return instruction;
                    }
                }
            }

            /// <summary>
            /// Only the authority redirects the shot, and then the barrier edge becomes the
            /// endpoint. Otherwise it repeats the replaced subtraction: an impact of (10,0,0) with
            /// an offset of (1,0,0) gives (9,0,0).
            /// </summary>
            private static Vector3 ShotEndpoint(Vector3 impact, Vector3 hitboxOffset, EnemyHunter hunter)
            {
                ClassModPlugin mod = Active;
                if (mod != null && mod.IsAuthority && TryHunterShotBarrier(mod, hunter, impact, out var barrier, out Vector3 edge))
                {
                    return edge;
                }
                return impact - hitboxOffset;
            }

            /// <summary>
            /// Only enabling calls are intercepted. When a barrier lies on the shot path, the
            /// hitbox stays off and the barrier takes the strike at the edge point, using the hurt
            /// collider's player damage. Disabling calls, or calls with no barrier, set the state
            /// as originally requested. Unlike ShotEndpoint, this runs on every client receiving
            /// the RPC.
            /// </summary>
            private static void ActivateShotCollider(GameObject hitbox, bool enabled, EnemyHunter hunter, Vector3 impact)
            {
                ClassModPlugin mod = Active;
                if (enabled && mod != null && TryHunterShotBarrier(mod, hunter, impact,
                    out var barrier, out Vector3 edge))
                {
                    hitbox.SetActive(false);
                    mod.TryApplyBarrierStrike(barrier, hunter.enemy, hunter.hurtCollider.playerDamage, edge);
                    return;
                }
                hitbox.SetActive(enabled);
            }

            /// <summary>
            /// Checks two segments in order: enemy centre to muzzle, then muzzle to impact. Because
            /// &amp;&amp; binds tighter than ||, a missing enemy or CenterTransform skips only the
            /// first segment, and the muzzle-to-impact test still runs. Without a gun aim transform
            /// it returns false with both outputs left at default.
            /// </summary>
            private static bool TryHunterShotBarrier(ClassModPlugin mod, EnemyHunter hunter, Vector3 impact,
                out (int Owner, CombatState Barrier) barrier, out Vector3 edge)
            {
                barrier = default;
                edge = default;
                if (!hunter.gunAimTransform)
                {
                    return false;
                }
                Vector3 muzzle = hunter.gunAimTransform.position;
                Enemy enemy = hunter.enemy;
                return enemy && enemy.CenterTransform &&
                    mod.TryBarrierSegment(enemy.CenterTransform.position, muzzle, out barrier, out edge) ||
                    mod.TryBarrierSegment(muzzle, impact, out barrier, out edge);
            }
        }

        [HarmonyPatch(typeof(EnemyOogly), "FindPlayerToAttack")]
        private static class OoglyLightTargets
        {
            /// <summary>
            /// After each call to the range-and-vision player query, the returned list and
            /// this.enemy are handed to Filter, whose return value takes the list's place on the
            /// stack.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                MethodInfo query = AccessTools.Method(
                    typeof(SemiFunc),
                    "PlayerGetAllPlayerAvatarWithinRangeAndVision",
                    new[] { typeof(float), typeof(Vector3), typeof(PhysGrabObject) });
                foreach (CodeInstruction instruction in instructions)
                {
                    yield return instruction;
                    if (instruction.Calls(query))
                    {
                        yield return new CodeInstruction(OpCodes.Ldarg_0);
                        yield return new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(EnemyOogly), "enemy"));
                        yield return CodeInstruction.Call(typeof(OoglyLightTargets), nameof(Filter));
                    }
                }
            }

            /// <summary>
            /// Edits the query's list in place, removing cloaked players and players separated from
            /// this enemy by a barrier. With no active plugin the list passes through untouched.
            /// </summary>
            private static List<PlayerAvatar> Filter(List<PlayerAvatar> players, Enemy enemy)
            {
                ClassModPlugin mod = Active;
                if (mod != null)
                {
                    players.RemoveAll(player => mod.Cloaked(player) || mod.SeparatedByBarrier(enemy, player));
                }
                return players;
            }
        }

        [HarmonyPatch]
        private static class BarrierHeartHuggerLocalEffects
        {
            private static readonly FieldInfo LocalPlayerFlag = AccessTools.Field(typeof(PlayerAvatar), nameof(PlayerAvatar.isLocal));
            private static readonly FieldInfo EnemyField = AccessTools.Field(typeof(EnemyHeartHugger), "enemy");

            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(EnemyHeartHugger), "PhysGrabberDisable");
                yield return AccessTools.Method(typeof(EnemyHeartHugger), "JumpScareAtChompStart");
                yield return AccessTools.Method(typeof(EnemyHeartHugger), "JumpScareAtChompStartForceLookAtHead");
                yield return AccessTools.Method(typeof(EnemyHeartHugger), "OverrideVisualToEnchantedForAllCapturedLocalPlayers");
            }

            /// <summary>
            /// After each load of PlayerAvatar.isLocal, that bool and this.enemy are passed to
            /// AllowBarrierLocalEffects, whose bool result replaces the flag. This gates the
            /// local-player effects on the barrier check.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
            {
                int guarded = 0;
                foreach (CodeInstruction instruction in instructions)
                {
                    yield return instruction;
                    if (!instruction.LoadsField(LocalPlayerFlag))
                    {
                        continue;
                    }
                    ++guarded;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldfld, EnemyField);
                    yield return CodeInstruction.Call(typeof(ClassModPlugin), nameof(AllowBarrierLocalEffects));
                }
                // Each target method must contain exactly one isLocal load. Zero or several
                // matches throw, so a change in the game method is caught at patch time.
                if (guarded != 1)
                {
                    throw new InvalidOperationException("Could not locate the Heart Hugger local target effect guard: " + original);
                }
            }
        }

        [HarmonyPatch]
        private static partial class BarrierSlowMouthAttachingEffects
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(EnemySlowMouthAttaching), "GoTime");
                yield return AccessTools.Method(typeof(EnemySlowMouthAttaching), "Update");
                yield return AccessTools.Method(typeof(EnemySlowMouthAttaching), "Despawn");
            }

            /// <summary>
            /// Calls to Glitch, DirectShake, Aim and Zoom become calls to static wrappers of the
            /// same name order. The receiver and original arguments stay on the stack as the
            /// wrapper's leading parameters, and this is appended last.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
            {
                int glitches = 0;
                int shakes = 0;
                int aims = 0;
                int zooms = 0;
                foreach (CodeInstruction instruction in instructions)
                {
                    string wrapper = null;
                    if (instruction.Calls(Glitch)) { ++glitches; wrapper = nameof(PlayGlitch); }
                    else if (instruction.Calls(DirectShake)) { ++shakes; wrapper = nameof(Shake); }
                    else if (instruction.Calls(Aim)) { ++aims; wrapper = nameof(SetAim); }
                    else if (instruction.Calls(Zoom)) { ++zooms; wrapper = nameof(SetZoom); }
                    if (wrapper == null)
                    {
                        yield return instruction;
                        continue;
                    }
                    yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction)
                        .MoveBlocksFrom(instruction);
                    yield return CodeInstruction.Call(typeof(BarrierSlowMouthAttachingEffects), wrapper);
                }
                (int G, int S, int A, int Z) expected = original.Name switch
                {
                    "GoTime" => (1, 0, 0, 0),
                    "Update" => (0, 1, 1, 1),
                    "Despawn" => (1, 2, 0, 0),
                    _ => throw new InvalidOperationException("Unexpected Slow Mouth attaching effect method: " + original),
                };
                // Each method must match its exact per-method counts. For example, Despawn needs
                // one glitch and two shakes with no aim or zoom, while Update needs one each of
                // shake, aim and zoom. Any mismatch throws.
                if (glitches != expected.G || shakes != expected.S || aims != expected.A || zooms != expected.Z)
                {
                    throw new InvalidOperationException("Could not locate all Slow Mouth attaching camera effects: " + original);
                }
            }

            /// <summary>
            /// Passes true as the flag so that only the barrier decides. A missing controller
            /// yields a null enemy, whose handling is left to AllowBarrierLocalEffects.
            /// </summary>
            private static bool Allow(EnemySlowMouthAttaching attaching)
            {
                EnemySlowMouth controller = MouthController(attaching);
                return AllowBarrierLocalEffects(true, controller ? ControllerEnemy(controller) : null);
            }

            /// <summary>
            /// Each wrapper forwards its arguments to the original camera call only when Allow
            /// permits it, so a blocked player gets no glitch, shake, aim or zoom.
            /// </summary>
            private static void PlayGlitch(CameraGlitch camera, EnemySlowMouthAttaching attaching)
            {
                if (Allow(attaching)) camera.PlayLong();
            }

            private static void Shake(CameraShake camera, float amount, float time, EnemySlowMouthAttaching attaching)
            {
                if (Allow(attaching)) camera.Shake(amount, time);
            }

            private static void SetAim(CameraAim camera, Vector3 position, float time, float speed, GameObject obj,
                int priority, EnemySlowMouthAttaching attaching)
            {
                if (Allow(attaching)) camera.AimTargetSet(position, time, speed, obj, priority);
            }

            private static void SetZoom(CameraZoom camera, float zoom, float time, float speedIn, float speedOut,
                GameObject obj, int priority, EnemySlowMouthAttaching attaching)
            {
                if (Allow(attaching)) camera.OverrideZoomSet(zoom, time, speedIn, speedOut, obj, priority);
            }
        }

        [HarmonyPatch]
        private static class MonsterDirectDamageProtection
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(EnemyCeilingEye), "StateHasTarget");
                yield return AccessTools.Method(typeof(EnemyTick), "Suck");
            }

            /// <summary>
            /// Every HurtOther call is replaced by Hurt. The enemy field is looked up on the
            /// declaring type of the method being patched, so each target type must have a field
            /// named enemy.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
            {
                MethodInfo hurt = AccessTools.Method(typeof(PlayerHealth), nameof(PlayerHealth.HurtOther));
                FieldInfo enemy = AccessTools.Field(original.DeclaringType, "enemy");
                foreach (CodeInstruction instruction in instructions)
                {
                    if (!instruction.Calls(hurt))
                    {
                        yield return instruction;
                        continue;
                    }
                    yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction)
                        .MoveBlocksFrom(instruction);
                    yield return new CodeInstruction(OpCodes.Ldfld, enemy);
                    yield return CodeInstruction.Call(typeof(MonsterDirectDamageProtection), nameof(Hurt));
                }
            }

            /// <summary>
            /// When the barrier separates this enemy from the health component's owner, the damage
            /// is dropped entirely. Otherwise the original HurtOther call runs with unchanged
            /// arguments.
            /// </summary>
            private static void Hurt(PlayerHealth health, int damage, Vector3 point, bool savingGrace, int enemyIndex,
                bool ignoreInvincibility, Enemy enemy)
            {
                if (!BarrierBlocks(enemy, HealthOwner(health)))
                {
                    health.HurtOther(damage, point, savingGrace, enemyIndex, ignoreInvincibility);
                }
            }
        }

        [HarmonyPatch]
        private static class MonsterTargetEffectsProtection
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(EnemyThinMan), "StateDamageFixed");
                yield return AccessTools.Method(typeof(EnemySpinny), "Update");
                yield return AccessTools.Method(typeof(EnemySnatcher), "PlayerTumbleForce");
                yield return AccessTools.Method(typeof(EnemySnatcher), "PlayerReleaseImpulseApply");
            }

            /// <summary>
            /// Harmony injects each patched type's private enemy and playerTarget fields. Returning
            /// false skips the original method for a target the barrier protects.
            /// </summary>
            private static bool Prefix(Enemy ___enemy, PlayerAvatar ___playerTarget)
            {
                return !BarrierBlocks(___enemy, ___playerTarget);
            }
        }

        [HarmonyPatch(typeof(EnemyUpscreamAnim), "AttackImpulse")]
        private static class MonsterScreamProtection
        {
            private static readonly AccessTools.FieldRef<EnemyUpscream, PlayerAvatar> Target = AccessTools.FieldRefAccess<EnemyUpscream, PlayerAvatar>("targetPlayer");

            /// <summary>
            /// Without a controller or an active plugin, the impulse runs as usual. When the scream
            /// target is behind a barrier, the impulse is skipped and the barrier is hit instead.
            /// </summary>
            private static bool Prefix(EnemyUpscreamAnim __instance)
            {
                if (!__instance.controller || Active is not ClassModPlugin mod)
                {
                    return true;
                }
                PlayerAvatar player = Target(__instance.controller);
                if (!mod.SeparatedByBarrier(__instance.enemy, player))
                {
                    return true;
                }
                mod.HitBarrierWithScream(__instance.enemy, player);
                return false;
            }
        }

        [HarmonyPatch(typeof(FloaterAttackLogic), "GetAllWithinRange")]
        private static class MonsterLiftCaptureProtection
        {
            /// <summary>
            /// Each query's list result is passed through a filter, with this appended. If either
            /// query is never found, patching throws.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                MethodInfo playerQuery = AccessTools.Method(
                    typeof(SemiFunc),
                    nameof(SemiFunc.PlayerGetAllPlayerAvatarWithinRange),
                    new[] { typeof(float), typeof(Vector3), typeof(bool), typeof(LayerMask) });
                MethodInfo objectQuery = AccessTools.Method(
                    typeof(SemiFunc),
                    nameof(SemiFunc.PhysGrabObjectGetAllWithinRange),
                    new[] { typeof(float), typeof(Vector3), typeof(bool), typeof(LayerMask), typeof(PhysGrabObject) });
                bool playersPatched = false;
                bool objectsPatched = false;
                foreach (CodeInstruction instruction in instructions)
                {
                    yield return instruction;
                    if (instruction.Calls(playerQuery))
                    {
                        playersPatched = true;
                        yield return new CodeInstruction(OpCodes.Ldarg_0);
                        yield return CodeInstruction.Call(
                            typeof(MonsterLiftCaptureProtection), nameof(FilterPlayers));
                    }
                    else if (instruction.Calls(objectQuery))
                    {
                        objectsPatched = true;
                        yield return new CodeInstruction(OpCodes.Ldarg_0);
                        yield return CodeInstruction.Call(
                            typeof(MonsterLiftCaptureProtection), nameof(FilterObjects));
                    }
                }
                if (!playersPatched || !objectsPatched)
                {
                    throw new InvalidOperationException(
                        "Could not locate the Floater capture target queries.");
                }
            }

            /// <summary>
            /// Removes players who are behind a barrier or who are protected from capture by
            /// stealth.
            /// </summary>
            private static List<PlayerAvatar> FilterPlayers(List<PlayerAvatar> players, FloaterAttackLogic attack)
            {
                if (attack.controller && Active is ClassModPlugin mod)
                {
                    players.RemoveAll(player => mod.SeparatedByBarrier(attack.controller.enemy, player) ||
                        StealthBlocksCapture(attack.controller.enemy, player));
                }
                return players;
            }

            /// <summary>
            /// Only objects carrying a PlayerTumble component are examined, through their player.
            /// Null items and ordinary objects are kept, because the condition is false for them.
            /// </summary>
            private static List<PhysGrabObject> FilterObjects(
                List<PhysGrabObject> items, FloaterAttackLogic attack)
            {
                if (attack.controller && Active is ClassModPlugin mod)
                {
                    items.RemoveAll(item => item && item.TryGetComponent(out PlayerTumble tumble) &&
                        (mod.SeparatedByBarrier(attack.controller.enemy, TumblePlayer(tumble)) ||
                         StealthBlocksCapture(attack.controller.enemy, TumblePlayer(tumble))));
                }
                return items;
            }
        }

        [HarmonyPatch]
        private static class MonsterLiftProtection
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(FloaterAttackLogic), "StateLevitate");
                yield return AccessTools.Method(typeof(FloaterAttackLogic), "StateLevitateFixed");
                yield return AccessTools.Method(typeof(FloaterAttackLogic), "StateStop");
                yield return AccessTools.Method(typeof(FloaterAttackLogic), "StateStopFixed");
                yield return AccessTools.Method(typeof(FloaterAttackLogic), "StateSmash");
            }

            /// <summary>
            /// Runs before each levitate, stop and smash state. It drops players and
            /// tumbling-player objects already captured once a barrier separates them from the
            /// enemy, so a capture made before the barrier appeared is released. With no active
            /// barrier it does nothing.
            /// </summary>
            private static void Prefix(FloaterAttackLogic __instance,
                List<PlayerAvatar> ___capturedPlayerAvatars, List<PhysGrabObject> ___capturedPhysGrabObjects)
            {
                ClassModPlugin mod = Active;
                if (mod == null || !__instance.controller || !mod.HasActiveBarrier())
                {
                    return;
                }
                Enemy enemy = __instance.controller.enemy;
                ___capturedPlayerAvatars.RemoveAll(player => mod.SeparatedByBarrier(enemy, player));
                ___capturedPhysGrabObjects.RemoveAll(item => item &&
                    item.TryGetComponent(out PlayerTumble tumble) &&
                    mod.SeparatedByBarrier(enemy, TumblePlayer(tumble)));
            }
        }

        [HarmonyPatch(typeof(EnemyHeartHugger), "PlayerIsOnCooldown")]
        private static class MonsterGasContactProtection
        {
            /// <summary>
            /// The original result is kept and ORed with the barrier and stealth checks, so a
            /// protected player always reads as on cooldown and gas contact does not register.
            /// </summary>
            private static void Postfix(Enemy ___enemy, PlayerAvatar __0, ref bool __result)
            {
                __result = __result | (BarrierBlocks(___enemy, __0) || StealthCanRelease(___enemy, __0));
            }
        }

        [HarmonyPatch(typeof(EnemyHeartHugger), "PlayerInGas")]
        private static class MonsterGasStatusProtection
        {
            /// <summary>
            /// Skips PlayerInGas for a player who is behind a barrier or released by stealth.
            /// </summary>
            private static bool Prefix(Enemy ___enemy, PlayerAvatar __0)
            {
                return !BarrierBlocks(___enemy, __0) && !StealthCanRelease(___enemy, __0);
            }
        }

        [HarmonyPatch(typeof(EnemyHeartHuggerGasGuider), "Update")]
        private static class MonsterGasReleaseProtection
        {
            /// <summary>
            /// Every peer stops updating the guider for a blocked player. Only the authority also
            /// removes the player from the gas and destroys the guider. A null Active counts as not
            /// authority, and so does a peer that is not the authority.
            /// </summary>
            private static bool Prefix(EnemyHeartHuggerGasGuider __instance,
                EnemyHeartHugger ___enemyHeartHugger, PlayerAvatar ___player)
            {
                if (___enemyHeartHugger && BarrierBlocks(GasEnemy(___enemyHeartHugger), ___player))
                {
                    if (Active?.IsAuthority ?? false)
                    {
                        ___enemyHeartHugger.RemovePlayerFromGas(___player);
                        UnityEngine.Object.Destroy(__instance.gameObject);
                    }
                    return false;
                }
                return true;
            }
        }
    }
}
