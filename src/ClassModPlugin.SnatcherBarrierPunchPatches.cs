/*
 * Adds a barrier that stands between monsters and players. BarrierWall is a rectangle in space
 * that answers swept-box, ray and closest-point queries. Per-monster BarrierMonsterTrace and
 * per-barrier BarrierRuntime records hold the state those queries feed. Harmony transpilers on the
 * Oogly, Thin Man and Robe send their local camera effects through AllowBarrierLocalEffects
 * together with the monster's Enemy. The Snatcher patches work in a fixed order: the FrontPunchTry
 * postfix records a Strike, the aim and hurt-tick patches act on it only while TryTrackStrike
 * still holds, and the authority then applies barrier damage through ApplyBarrierStrike at most
 * once per strike, subject to the hit cycle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        private static partial class BarrierSlowMouthAttachingEffects
        {
            /// <summary>
            /// Field refs read private fields by name. They are resolved once, when the class is
            /// initialised.
            /// </summary>
            private static readonly AccessTools.FieldRef<EnemySlowMouthAttaching, EnemySlowMouth> MouthController =
                AccessTools.FieldRefAccess<EnemySlowMouthAttaching, EnemySlowMouth>("enemySlowMouth");
            private static readonly AccessTools.FieldRef<EnemySlowMouth, Enemy> ControllerEnemy =
                AccessTools.FieldRefAccess<EnemySlowMouth, Enemy>("enemy");
            /// <summary>
            /// The parameter-type arrays pin Shake to its two-float overload, AimTargetSet to its
            /// five-argument form and OverrideZoomSet to its six-argument form. PlayLong is looked
            /// up by name alone.
            /// </summary>
            private static readonly System.Reflection.MethodInfo Glitch =
                AccessTools.Method(typeof(CameraGlitch), nameof(CameraGlitch.PlayLong));
            private static readonly System.Reflection.MethodInfo DirectShake =
                AccessTools.Method(typeof(CameraShake), nameof(CameraShake.Shake), new[] { typeof(float), typeof(float) });
            private static readonly System.Reflection.MethodInfo Aim =
                AccessTools.Method(
                    typeof(CameraAim),
                    nameof(CameraAim.AimTargetSet),
                    new[] { typeof(Vector3), typeof(float), typeof(float), typeof(GameObject), typeof(int) });
            private static readonly System.Reflection.MethodInfo Zoom =
                AccessTools.Method(
                    typeof(CameraZoom),
                    nameof(CameraZoom.OverrideZoomSet),
                    new[] { typeof(float), typeof(float), typeof(float), typeof(float), typeof(GameObject), typeof(int) });
        }

        /// <summary>
        /// A flat rectangle stored as a center, two in-plane unit axes, a normal and two half
        /// sizes. ClosestPoint and the sweep project onto across and up as separate axes, so the
        /// three corners should form a right angle.
        /// </summary>
        private readonly struct BarrierWall
        {
            private readonly Vector3 center, across, up, normal;
            private readonly float halfWidth, halfHeight;

            /// <summary>
            /// Example: corners (0,0,0), (4,0,0) and (0,2,0) give across (1,0,0), up (0,1,0),
            /// normal Cross(across, up) = (0,0,1), halfWidth 2, halfHeight 1 and center (2,1,0).
            /// </summary>
            internal BarrierWall(Vector3 bottomLeft, Vector3 bottomRight, Vector3 topLeft) {
                Vector3 width = bottomRight - bottomLeft, height = topLeft - bottomLeft;
                across = width.normalized;
                up = height.normalized;
                normal = Vector3.Cross(across, up).normalized;
                halfWidth = width.magnitude * .5f;
                halfHeight = height.magnitude * .5f;
                center = bottomLeft + (width + height) * .5f;
            }

            /// <summary>
            /// Tests a box with world-aligned half extents moving from previous to current against
            /// the wall, thickened by clearance. On a hit, time is the fraction of the move at
            /// contact, point is the nearest wall point at that moment, and push moves the end
            /// position back to the side the box came from.
            /// </summary>
            internal bool Sweep(Vector3 previous, Vector3 previousRoot, Vector3 current, Vector3 extents,
                out float time, out Vector3 push, out Vector3 point, float clearance = .12f) {
                time = 0f;
                push = point = default;
                // start is the signed distance of the old position from the plane; end is the
                // change in that distance over the move, not the final distance.
                Vector3 startOffset = previous - center, displacement = current - previous;
                float start = Vector3.Dot(startOffset, normal), end = Vector3.Dot(displacement, normal);
                float thickness = ProjectExtents(extents, normal) + clearance;
                // A box that already starts inside the thickened slab takes its side from
                // previousRoot instead, so grazing the wall does not flip which side it is pushed
                // back to.
                float side = (Mathf.Abs(start) < thickness
                    ? Vector3.Dot(previousRoot - center, normal)
                    : start) >= 0f ? 1f : -1f;
                // (start + end) * side is the final distance measured on the starting side.
                // Example: thickness 0.62, start 1.0, end -0.8 gives final 0.2 and penetration
                // 0.42; a final distance of 0.62 or more gives none and returns early.
                float penetration = thickness - (start + end) * side;
                if (penetration <= 0f) return false;

                // The normal, across and up axes are each tested in turn, with half sizes grown by
                // the box's projected extents. time and latestEntry are shared by ref through the
                // three calls, and the first failing axis ends the test.
                float latestEntry = 1f;
                if (!ClipBarrierInterval(start, end, thickness, ref time, ref latestEntry) ||
                    !ClipBarrierInterval(Vector3.Dot(startOffset, across), Vector3.Dot(displacement, across),
                        halfWidth + ProjectExtents(extents, across), ref time, ref latestEntry) ||
                    !ClipBarrierInterval(Vector3.Dot(startOffset, up), Vector3.Dot(displacement, up),
                        halfHeight + ProjectExtents(extents, up), ref time, ref latestEntry)) return false;

                point = ClosestPoint(previous + displacement * time);
                // Pushing by penetration plus BarrierStopSkin leaves the box just beyond the
                // thickness. In the example above the final distance becomes 0.62 plus the skin.
                push = normal * (side * (penetration + BarrierStopSkin));
                return true;
            }

            /// <summary>
            /// Drops the offset's normal component and clamps the in-plane components to the half
            /// sizes. An off-plane point therefore maps to the nearest point on the rectangle
            /// itself.
            /// </summary>
            internal Vector3 ClosestPoint(Vector3 point) {
                Vector3 offset = point - center;
                return center
                    + across * Mathf.Clamp(Vector3.Dot(offset, across), -halfWidth, halfWidth)
                    + up * Mathf.Clamp(Vector3.Dot(offset, up), -halfHeight, halfHeight);
            }

            /// <summary>
            /// distance is measured in multiples of direction, which is not normalised here.
            /// </summary>
            internal bool RayIntersection(Vector3 origin, Vector3 direction, out float distance) {
                distance = 0f;
                float denominator = Vector3.Dot(direction, normal);
                // A ray almost parallel to the plane never reaches it; this also avoids dividing
                // by nearly zero.
                if (Mathf.Abs(denominator) < 1e-5f) return false;
                distance = Vector3.Dot(center - origin, normal) / denominator;
                // Hits behind the origin are rejected. The rectangle test then allows
                // BarrierStopSkin of slack on each edge.
                if (distance < 0f) return false;
                Vector3 hit = origin + direction * distance - center;
                return Mathf.Abs(Vector3.Dot(hit, across)) <= halfWidth + BarrierStopSkin
                    && Mathf.Abs(Vector3.Dot(hit, up)) <= halfHeight + BarrierStopSkin;
            }

            /// <summary>
            /// Half length of an axis-aligned box projected onto an axis. Example: extents (0.5, 1,
            /// 0.5) on axis (0.6, 0, 0.8) give 0.3 + 0.4 = 0.7.
            /// </summary>
            private static float ProjectExtents(Vector3 extents, Vector3 axis) {
                return extents.x * Mathf.Abs(axis.x) + extents.y * Mathf.Abs(axis.y)
                    + extents.z * Mathf.Abs(axis.z);
            }
        }

        /// <summary>
        /// Per-monster state kept while a barrier is active: where the monster was, which side it
        /// is on, and the last wall and point that blocked it or that it attacked.
        /// </summary>
        private sealed class BarrierMonsterTrace
        {
            internal readonly Collider[] Colliders;
            internal Vector3 Root, Body, Center, Size;
            internal bool Inside, Ready;
            internal BarrierWall ObstructionWall;
            internal Vector3 ObstructionPoint;
            internal BarrierWall AttackWall;
            internal Vector3 AttackPoint;
            internal PlayerAvatar AttackPlayer;
            internal float AttackUntil;
            /// <summary>
            /// Starting at negative infinity makes elapsed-time checks such as now -
            /// LastObstruction &lt;= .8f fail until the first real time is stored.
            /// </summary>
            internal float LastBlocked = float.NegativeInfinity;
            internal float LastObstruction = float.NegativeInfinity;

            internal BarrierMonsterTrace(Enemy enemy) {
                // The true argument includes colliders on inactive child objects, so they are part
                // of the set from the start.
                Colliders = enemy.GetComponentsInChildren<Collider>(true);
            }
        }

        private sealed class BarrierRuntime
        {
            internal float NextContact;
            internal readonly Dictionary<Enemy, BarrierMonsterTrace> Monsters = new Dictionary<Enemy, BarrierMonsterTrace>();
            /// <summary>
            /// Weak-keyed, so a destroyed Enemy does not stay alive just because it has a hit cycle
            /// here. GetOrCreateValue makes a fresh HitCycle on first use.
            /// </summary>
            internal readonly ConditionalWeakTable<Enemy, HitCycle> Attackers = new ConditionalWeakTable<Enemy, HitCycle>();
        }

        [HarmonyPatch(typeof(EnemyOogly), nameof(EnemyOogly.UpdateEvilEyesTimer))]
        private static class BarrierOoglyFocus
        {
            private static readonly FieldInfo LocalPlayerFlag =
                AccessTools.Field(typeof(PlayerAvatar), "isLocal");
            private static readonly FieldInfo EnemyField =
                AccessTools.Field(typeof(EnemyOogly), "enemy");
            /// <summary>
            /// After each read of PlayerAvatar.isLocal, the bool left on the stack and this.enemy
            /// are passed to AllowBarrierLocalEffects. Its result replaces the flag that the method
            /// goes on to test.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
                int guarded = 0;
                foreach (CodeInstruction instruction in instructions) {
                    yield return instruction;
                    if (!instruction.LoadsField(LocalPlayerFlag)) continue;
                    ++guarded;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldfld, EnemyField);
                    yield return CodeInstruction.Call(typeof(ClassModPlugin), nameof(AllowBarrierLocalEffects));
                }
                // The read must be found exactly once. Otherwise the exception makes the patch
                // fail instead of guarding no reads or several.
                if (guarded != 1)
                    throw new InvalidOperationException("Could not locate the Oogly local focus guard.");
            }
        }

        [HarmonyPatch(typeof(EnemyThinManAnim), nameof(EnemyThinManAnim.NoticeSet))]
        private static class BarrierThinManNotice
        {
            private static readonly FieldInfo EnemyField =
                AccessTools.Field(typeof(EnemyThinManAnim), "enemy");
            private static readonly MethodInfo Glitch =
                AccessTools.Method(typeof(CameraGlitch), nameof(CameraGlitch.PlayShort));
            private static readonly MethodInfo Aim =
                AccessTools.Method(typeof(CameraAim), nameof(CameraAim.AimTargetSet));
            private static readonly MethodInfo Zoom =
                AccessTools.Method(typeof(CameraZoom), nameof(CameraZoom.OverrideZoomSet));

            /// <summary>
            /// Swaps each of the three camera calls for a static wrapper of the same name. The
            /// camera instance and arguments are already on the stack, so only this.enemy is added
            /// as the last argument.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
                int glitches = 0, aims = 0, zooms = 0;
                foreach (CodeInstruction instruction in instructions) {
                    string replacement = null;
                    if (instruction.Calls(Glitch)) {
                        ++glitches;
                        replacement = nameof(PlayGlitch);
                    } else if (instruction.Calls(Aim)) {
                        ++aims;
                        replacement = nameof(SetAim);
                    } else if (instruction.Calls(Zoom)) {
                        ++zooms;
                        replacement = nameof(SetZoom);
                    }
                    if (replacement == null) {
                        yield return instruction;
                        continue;
                    }
                    // Labels and exception blocks move to the first inserted instruction, so
                    // branches that jumped to the removed call now land on the replacement
                    // sequence.
                    yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                    yield return new CodeInstruction(OpCodes.Ldfld, EnemyField);
                    yield return CodeInstruction.Call(typeof(BarrierThinManNotice), replacement);
                    replacement = null;
                }
                if (glitches != 1 || aims != 1 || zooms != 1)
                    throw new InvalidOperationException("Could not locate all three Thin Man notice camera effects.");
            }

            /// <summary>
            /// Each wrapper forwards its original arguments unchanged and skips the effect when
            /// AllowBarrierLocalEffects returns false for this monster.
            /// </summary>
            private static void PlayGlitch(CameraGlitch camera, Enemy enemy) {
                if (AllowBarrierLocalEffects(true, enemy)) camera.PlayShort();
            }

            private static void SetAim(
                CameraAim camera, Vector3 position, float time, float speed, GameObject obj, int priority, Enemy enemy) {
                if (AllowBarrierLocalEffects(true, enemy))
                    camera.AimTargetSet(position, time, speed, obj, priority);
            }

            private static void SetZoom(
                CameraZoom camera, float zoom, float time, float speedIn, float speedOut,
                GameObject obj, int priority, Enemy enemy) {
                if (AllowBarrierLocalEffects(true, enemy))
                    camera.OverrideZoomSet(zoom, time, speedIn, speedOut, obj, priority);
            }
        }

        [HarmonyPatch]
        private static class BarrierDoNotLookPerception
        {
            private static readonly MethodInfo Effect = AccessTools.Method(
                typeof(SemiFunc), nameof(SemiFunc.DoNotLookEffect),
                new[] {
                    typeof(GameObject), typeof(bool), typeof(bool), typeof(bool),
                    typeof(bool), typeof(bool), typeof(bool)
                });

            /// <summary>
            /// Both targets declare their own enemy field, which the transpiler looks up on each
            /// method's declaring type.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods() {
                yield return AccessTools.Method(typeof(EnemyThinMan), nameof(EnemyThinMan.LocalEffect));
                yield return AccessTools.Method(typeof(EnemyRobe), "Update");
            }

            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions, MethodBase original) {
                int guarded = 0;
                FieldInfo enemy = AccessTools.Field(original.DeclaringType, "enemy");
                foreach (CodeInstruction instruction in instructions) {
                    if (!instruction.Calls(Effect)) {
                        yield return instruction;
                        continue;
                    }
                    ++guarded;
                    // The DoNotLookEffect call is replaced rather than followed, so Play becomes
                    // the only place the effect can run.
                    yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                    yield return new CodeInstruction(OpCodes.Ldfld, enemy);
                    yield return CodeInstruction.Call(typeof(BarrierDoNotLookPerception), nameof(Play));
                }
                if (guarded != 1)
                    throw new InvalidOperationException(
                        "Could not locate the monster's do-not-look camera effect: " + original);
            }

            private static void Play(GameObject obj, bool vignette, bool zoom, bool saturation,
                bool contrast, bool shake, bool glitch, Enemy enemy) {
                if (AllowBarrierLocalEffects(true, enemy))
                    SemiFunc.DoNotLookEffect(obj, vignette, zoom, saturation, contrast, shake, glitch);
            }
        }

        private static class SnatcherBarrierPunch
        {
            /// <summary>
            /// One front punch aimed at a barrier: the barrier's index and state, the trace it was
            /// started from, the player being chased, any contact point not yet applied, and
            /// whether damage has already landed.
            /// </summary>
            private sealed class Strike
            {
                internal readonly (int Index, CombatState Barrier) Barrier;
                internal readonly BarrierMonsterTrace Trace;
                internal readonly PlayerAvatar Target;
                internal Vector3? Contact;
                internal bool Hit;
                internal Strike((int Index, CombatState Barrier) barrier, BarrierMonsterTrace trace, PlayerAvatar target) {
                    Barrier = barrier;
                    Trace = trace;
                    Target = target;
                }
            }

            /// <summary>
            /// Keyed weakly by Snatcher, with at most one Strike each. The FrontPunchTry postfix
            /// removes the old entry before adding, since Add on an existing key throws.
            /// </summary>
            private static readonly ConditionalWeakTable<EnemySnatcher, Strike> Strikes =
                new ConditionalWeakTable<EnemySnatcher, Strike>();
            private static readonly AccessTools.FieldRef<EnemySnatcher, PlayerAvatar> Target =
                AccessTools.FieldRefAccess<EnemySnatcher, PlayerAvatar>("playerTarget");
            /// <summary>
            /// The FieldInfo is kept alongside the field ref because IL matching needs the field
            /// itself.
            /// </summary>
            private static readonly FieldInfo TargetField = AccessTools.DeclaredField(typeof(EnemySnatcher), "playerTarget");
            private static readonly FieldInfo NavmeshPosition =
                AccessTools.Field(typeof(PlayerAvatar), "LastNavmeshPosition");
            private static readonly MethodInfo PlayerVisible =
                AccessTools.DeclaredMethod(typeof(EnemySnatcher), "PlayerVisible");
            private static readonly MethodInfo TargetPosition =
                AccessTools.DeclaredMethod(typeof(EnemySnatcher), "PlayerTargetPosition");
            private static readonly MethodInfo GetTransform =
                AccessTools.PropertyGetter(typeof(Component), nameof(Component.transform));
            private static readonly MethodInfo GetPosition =
                AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.position));
            private static readonly MethodInfo Overlap = AccessTools.Method(
                typeof(Physics), nameof(Physics.OverlapCapsuleNonAlloc),
                new[] { typeof(Vector3), typeof(Vector3), typeof(float), typeof(Collider[]), typeof(int), typeof(QueryTriggerInteraction) });
            private static readonly MethodInfo AlreadyHit =
                AccessTools.Method(typeof(HashSet<PlayerAvatar>), nameof(HashSet<PlayerAvatar>.Contains));

            /// <summary>
            /// Matches playerTarget.transform.position: a load of playerTarget, then the transform
            /// getter, then the position getter at index i. It only matches when at least three
            /// instructions come before i.
            /// </summary>
            private static bool ReadsTargetPosition(List<CodeInstruction> code, int i) {
                return i >= 3 && code[i].Calls(GetPosition) && code[i - 1].Calls(GetTransform)
                    && code[i - 2].LoadsField(TargetField);
            }

            /// <summary>
            /// Replaces the result of PlayerVisible. A visible target, or any state other than
            /// Chase, passes through unchanged.
            /// </summary>
            private static bool PunchCanSee(bool playerVisible, EnemySnatcher snatcher) {
                if (playerVisible || snatcher.currentState != EnemySnatcher.State.Chase)
                    return playerVisible;
                ClassModPlugin plugin = Active;
                if (plugin == null) return false;
                PlayerAvatar target = Target(snatcher);
                if (!Alive(target) || plugin.Cloaked(target) || !snatcher.enemy)
                    return false;
                AimDuringCheck(target.transform.position, snatcher);
                // Counts as visible only when the monster was obstructed within the last 0.8
                // unscaled seconds and the target is on the other side of the barrier from the
                // monster. Example: an obstruction at 10.0 still counts at 10.5 but not at 10.9.
                return plugin.TryGetRetainedBarrierStrike(
                        snatcher.enemy, target, out var barrier, out var trace)
                    && Time.unscaledTime - trace.LastObstruction <= .8f
                    && trace.Inside != InsideBarrier(barrier.state, target.transform.position);
            }

            /// <summary>
            /// In Chase, hands the position to BarrierStrikeTarget with the monster body's height,
            /// or null when there is no rigidbody. It returns the position unchanged without an
            /// enemy or target.
            /// </summary>
            private static Vector3 AimDuringCheck(Vector3 original, EnemySnatcher snatcher) {
                if (snatcher.currentState != EnemySnatcher.State.Chase) return original;
                Enemy enemy = snatcher.enemy;
                PlayerAvatar target = Target(snatcher);
                if (!enemy || !target) return original;
                EnemyRigidbody body = MonsterBody(enemy);
                return BarrierStrikeTarget(
                    original, enemy, target, true, body ? body.transform.position.y : default(float?));
            }

            /// <summary>
            /// Only front-punch states with a still-valid strike are redirected. The original y is
            /// passed to BarrierStrikePosition.
            /// </summary>
            private static Vector3 AimDuringPunch(Vector3 original, EnemySnatcher snatcher) {
                EnemySnatcher.State state = snatcher.currentState;
                if ((state != EnemySnatcher.State.FrontPunch && state != EnemySnatcher.State.FrontPunchHold)
                    || !TryTrackStrike(snatcher, out Strike strike))
                    return original;
                return BarrierStrikePosition(strike.Trace, original.y);
            }

            /// <summary>
            /// strike can be set even when this returns false, so callers must use it only on true.
            /// </summary>
            private static bool TryTrackStrike(EnemySnatcher snatcher, out Strike strike) {
                strike = null;
                ClassModPlugin plugin = Active;
                // The checks run left to right and stop at the first failure. RetainBarrierStrike
                // is called last, so it only runs once every other condition holds.
                return plugin != null && plugin.IsAuthority && Strikes.TryGetValue(snatcher, out strike)
                    && Target(snatcher) == strike.Target && Alive(strike.Target)
                    && !plugin.Cloaked(strike.Target) && IsActiveBarrier(strike.Barrier.Barrier)
                    && plugin.TryBarrierAttackTrace(strike.Barrier.Barrier, snatcher.enemy, out BarrierMonsterTrace current)
                    && ReferenceEquals(current, strike.Trace) && current.AttackPlayer == strike.Target
                    && current.Inside != InsideBarrier(strike.Barrier.Barrier, strike.Target.transform.position)
                    && RetainBarrierStrike(strike.Barrier.Barrier, snatcher.enemy, current, Time.unscaledTime);
            }

            [HarmonyPatch(typeof(EnemySnatcher), nameof(EnemySnatcher.FrontPunchTry))]
            private static class Start
            {
                /// <summary>
                /// Records whether the Snatcher was chasing before the call, since the postfix only
                /// sees the state after the call.
                /// </summary>
                private static void Prefix(EnemySnatcher __instance, out bool __state) {
                    __state = __instance.currentState == EnemySnatcher.State.Chase;
                }

                /// <summary>
                /// Code is buffered into a list so that ReadsTargetPosition can look back two
                /// instructions.
                /// </summary>
                private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
                    List<CodeInstruction> code = new List<CodeInstruction>(instructions);
                    for (int i = 0; i < code.Count; ++i) {
                        CodeInstruction instruction = code[i];
                        yield return instruction;
                        // The visibility bool and this feed PunchCanSee. Each target-position
                        // value and this feed AimDuringCheck, which returns the Vector3 used in
                        // its place.
                        if (instruction.Calls(PlayerVisible)) {
                            yield return new CodeInstruction(OpCodes.Ldarg_0);
                            yield return CodeInstruction.Call(typeof(SnatcherBarrierPunch), nameof(PunchCanSee));
                        } else if (instruction.Calls(TargetPosition) || instruction.LoadsField(NavmeshPosition)
                            || ReadsTargetPosition(code, i)) {
                            yield return new CodeInstruction(OpCodes.Ldarg_0);
                            yield return CodeInstruction.Call(typeof(SnatcherBarrierPunch), nameof(AimDuringCheck));
                        }
                    }
                }

                /// <summary>
                /// Acts only when the call succeeded and moved the Snatcher into FrontPunch. Any
                /// strike from before is dropped first.
                /// </summary>
                private static void Postfix(EnemySnatcher __instance, bool __result, bool __state) {
                    if (!__result || __instance.currentState != EnemySnatcher.State.FrontPunch) return;
                    Strikes.Remove(__instance);
                    PlayerAvatar target = Target(__instance);
                    // A new Strike is recorded only for a punch started from Chase against a
                    // living, uncloaked target that has a retained barrier strike.
                    if (__state && Alive(target)) {
                        ClassModPlugin plugin = Active;
                        if (plugin != null && !plugin.Cloaked(target)
                            && plugin.TryGetRetainedBarrierStrike(__instance.enemy, target, out var barrier, out var trace))
                            Strikes.Add(__instance, new Strike(barrier, trace, target));
                    }
                }
            }

            [HarmonyPatch]
            private static class Aim
            {
                /// <summary>
                /// RotationTrackPlayer reads the target's transform position directly.
                /// StateFrontPunch goes through PlayerTargetPosition, hence the two matching rules
                /// below.
                /// </summary>
                private static IEnumerable<MethodBase> TargetMethods() {
                    yield return AccessTools.DeclaredMethod(typeof(EnemySnatcher), "RotationTrackPlayer");
                    yield return AccessTools.DeclaredMethod(typeof(EnemySnatcher), "StateFrontPunch");
                }

                private static IEnumerable<CodeInstruction> Transpiler(
                    IEnumerable<CodeInstruction> instructions, MethodBase original) {
                    List<CodeInstruction> code = new List<CodeInstruction>(instructions);
                    bool rotation = original.Name == "RotationTrackPlayer";
                    for (int i = 0; i < code.Count; ++i) {
                        CodeInstruction instruction = code[i];
                        yield return instruction;
                        if (rotation ? !ReadsTargetPosition(code, i) : !instruction.Calls(TargetPosition)) continue;
                        yield return new CodeInstruction(OpCodes.Ldarg_0);
                        yield return CodeInstruction.Call(typeof(SnatcherBarrierPunch), nameof(AimDuringPunch));
                    }
                }
            }

            [HarmonyPatch(typeof(EnemySnatcher), nameof(EnemySnatcher.FrontPunchHurtTick))]
            private static class Contact
            {
                /// <summary>
                /// The capsule overlap call becomes ObserveSweep and HashSet.Contains becomes
                /// SkipVictim. Both keep their original arguments and add this last.
                /// </summary>
                private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
                    foreach (CodeInstruction instruction in instructions) {
                        string replacement = instruction.Calls(Overlap) ? nameof(ObserveSweep)
                            : instruction.Calls(AlreadyHit) ? nameof(SkipVictim) : null;
                        if (replacement == null) { yield return instruction; continue; }
                        yield return new CodeInstruction(OpCodes.Ldarg_0)
                            .MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                        yield return CodeInstruction.Call(typeof(Contact), replacement);
                    }
                }

                /// <summary>
                /// Runs after each hurt tick and applies at most the one contact point that
                /// ObserveSweep recorded.
                /// </summary>
                private static void Postfix(EnemySnatcher __instance) {
                    if (!Strikes.TryGetValue(__instance, out Strike strike) || !strike.Contact.HasValue) return;
                    Vector3 contact = strike.Contact.Value;
                    // The contact is cleared before any check, so a contact dropped by the
                    // cooldown or a failed check is not carried into the next tick.
                    strike.Contact = null;
                    ClassModPlugin plugin = Active;
                    if (plugin == null || !plugin.IsAuthority || !IsActiveBarrier(strike.Barrier.Barrier)) return;
                    BarrierRuntime runtime = strike.Barrier.Barrier.BarrierRuntime;
                    if (runtime == null || __instance.frontPunchDamage <= 0) return;
                    HitCycle cycle = runtime.Attackers.GetOrCreateValue(__instance.enemy);
                    double now = plugin.Now;
                    // While the hit cycle's next time is still ahead, nothing is applied. Hit
                    // stays false, so a later tick can record another contact.
                    if (now < cycle.Next) return;
                    // Hit is set before the strike is applied, which stops ObserveSweep from
                    // recording more contacts for this punch.
                    strike.Hit = true;
                    plugin.ApplyBarrierStrike(strike.Barrier.Index, strike.Barrier.Barrier, cycle,
                        __instance.frontPunchDamage, false, contact, now);
                }

                /// <summary>
                /// Returns the original overlap count unchanged, so player hits work as before.
                /// Separately, it stores the first wall contact of a tracked, not-yet-hit strike.
                /// </summary>
                private static int ObserveSweep(Vector3 from, Vector3 to, float radius, Collider[] results,
                    int mask, QueryTriggerInteraction triggers, EnemySnatcher snatcher) {
                    int hits = Physics.OverlapCapsuleNonAlloc(from, to, radius, results, mask, triggers);
                    if (TryTrackStrike(snatcher, out Strike strike) && !strike.Hit && !strike.Contact.HasValue
                        && CapsuleTouchesWall(strike.Trace.AttackWall, from, to, radius, out Vector3 point))
                        strike.Contact = point;
                    return hits;
                }

                /// <summary>
                /// A victim the barrier blocks counts as already hit, so the punch skips them.
                /// </summary>
                private static bool SkipVictim(HashSet<PlayerAvatar> hit, PlayerAvatar victim, EnemySnatcher snatcher) {
                    return hit.Contains(victim) || BarrierBlocks(snatcher.enemy, victim);
                }

                /// <summary>
                /// Bisects the segment parameter over 24 rounds to find the point nearest the wall,
                /// narrowing the range to about 6e-8 of the segment. It then checks that point's
                /// distance against the radius.
                /// </summary>
                private static bool CapsuleTouchesWall(BarrierWall wall, Vector3 start, Vector3 end, float radius, out Vector3 point) {
                    Vector3 delta = end - start;
                    float low = 0f, high = 1f;
                    for (int i = 0; i < 24; ++i) {
                        float time = (low + high) * .5f;
                        Vector3 center = start + delta * time;
                        // The dot product is the sign of the change in distance along the segment.
                        // A negative value means the distance is still falling, so the nearest
                        // point lies further on.
                        if (Vector3.Dot(delta, center - wall.ClosestPoint(center)) < 0f) low = time;
                        else high = time;
                    }
                    Vector3 axis = start + delta * ((low + high) * .5f);
                    point = wall.ClosestPoint(axis);
                    // Example: a segment from (0,0,-1) to (0,0,1) through a wall at z = 0
                    // converges near t = 0.5 with distance 0, so it touches for any radius.
                    return (axis - point).sqrMagnitude <= radius * radius;
                }
            }
        }
    }
}
