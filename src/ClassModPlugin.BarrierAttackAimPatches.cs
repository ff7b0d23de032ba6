/*
 * Supports a barrier combat feature in the plugin: step validation, floor probes, procedural mesh
 * builders for slash, guard-circle and tank-energy visuals, and Harmony patches that redirect
 * enemy aiming and record monster explosions. The mesh helpers share scope structs passed by ref
 * and append vertices, colours and indices to the lists those structs hold. Their index math
 * assumes each call's vertices are appended contiguously after the count read at entry. The aiming
 * patches rewrite IL in enemy methods. After a player-position read, they push extra arguments and
 * call a plugin method that takes the position on the stack and leaves the Vector3 the original
 * code goes on to use. The explosion patch stores a BangBarrierBlast per HurtCollider in
 * BangBarrierBlasts, and BeamerBeam keeps the walls a beam last touched so its endpoint can be
 * clipped.
 */
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// Re-checks every condition a queued melee step depends on: not cancelled, combat
        /// available, authority, same scene handle, same stamp, unchanged actor state and a living
        /// player. The result is written back as Cancelled, so after one failed check every later
        /// call on the same scope also fails, because the cancelled flag is part of the test.
        /// </summary>
        private bool CombatStepStillValid(ref MeleePullScope scope)
        {
            bool valid = !scope.timing.Cancelled && CombatAvailable && IsAuthority && scope.scene == SceneManager.GetActiveScene().handle && scope.stamp == CombatStamp && GetState(scope.actor) == scope.state && Alive(scope.player);
            scope.timing.Cancelled = !valid;
            return valid;
        }

        /// <summary>
        /// Casts straight down at most 2.95 units, ignoring triggers. A hit counts as floor only
        /// when its normal has y of at least 0.55, which is a slope of roughly 56 degrees or
        /// flatter. On a miss or a steeper hit, y is negative infinity.
        /// </summary>
        static bool TryFloorBelow(Vector3 from, out float y, ref BarrierFloorQuery scope)
        {
            bool found = Physics.Raycast(from, Vector3.down, out RaycastHit hit, 2.95f, scope.mask, QueryTriggerInteraction.Ignore) && hit.normal.y >= 0.55f;
            y = found ? hit.point.y : float.NegativeInfinity;
            return found;
        }

        /// <summary>
        /// Builds a strip grid of steps + 1 rows by bands.Length columns, appended row by row. A
        /// vertex's index is first + i * bands.Length + j, which the triangle code below relies on.
        /// With 3 bands, row 2, column 1 is first + 7.
        /// </summary>
        static void AddSlashBands(ValueTuple<float, Color>[] bands, float from, float to, float center, float width, float lift, float phase, bool veil, int steps, ref SlashBandScope scope)
        {
            int first = scope.positions.Count;
            for (int i = 0; i <= steps; i++)
            {
                float u = (float)i / steps;
                float fade = Mathf.Lerp(from, to, u);
                // Sine arch that is 0 at both ends and 1 at the middle. Max clamps the tiny
                // negative that sin(PI) yields in floats before Pow. The smaller non-veil exponent
                // gives a fuller arch.
                float arc = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * u)), veil ? 0.79f : 0.44f);
                // Alpha ramps in over the first 17% of the sweep, or 28% for the veil. SmoothStep
                // clamps, so for u = 0.085 non-veil the input is 0.5 and rise is 0.5, and it is 1
                // from u = 0.17 on.
                float rise = Mathf.SmoothStep(0f, 1f, u / (veil ? 0.28f : 0.17f));
                float release = Mathf.SmoothStep(0f, 1f, (1f - u) / (veil ? 0.26f : 0.13f));
                float flow = Mathf.Sin((u * 28f) + phase + (0.62f * Mathf.Sin(u * 43f)));
                float breath = Mathf.Sin((u * 52f) + phase);
                for (int j = 0; j < bands.Length; j++)
                {
                    var band = bands[j];
                    float offset = band.Item1;
                    Color tone = band.Item2;
                    // Veil widths breathe with both waves. Otherwise only bands with offset below
                    // -0.09 wobble with flow, and the rest stay at full width.
                    float pinned = veil ? 0.89f + 0.19f * flow + 0.09f * breath : offset < -0.09f ? 1f + 0.15f * flow : 1f;
                    float horizontal = center * arc + offset * width * arc * pinned;
                    // In the non-veil case the vertical ripple scales with Clamp01(-offset * 1.9).
                    // An offset of -0.5 gives 0.95, and zero or positive offsets give no ripple.
                    float vertical = veil ? lift * arc + (0.053f * flow + 0.025f * breath) * arc : 0.022f * flow * Mathf.Clamp01(-offset * 1.9f) * arc;
                    tone.a *= rise * release * (veil ? 0.85f + 0.15f * breath : Mathf.Lerp(1f, 0.79f + 0.21f * flow, Mathf.Clamp01(-offset * 1.9f)));
                    scope.colors.Add(tone);
                    // U carries sweep progress along the slash, and V is fixed at the strip
                    // centre.
                    scope.progressUv.Add(new Vector2(fade, 0.5f));
                    scope.positions.Add(SlashSweepPoint(fade, horizontal, vertical));
                    // Quads are emitted only once a previous row and column exist. Each uses the
                    // vertex up-left, left, up and current, as two triangles.
                    if (i != 0 && j != 0)
                    {
                        int current = first + (i * bands.Length) + j;
                        int left = current - 1;
                        int up = current - bands.Length;
                        scope.indices.Add(up - 1);
                        scope.indices.Add(left);
                        scope.indices.Add(up);
                        scope.indices.Add(up);
                        scope.indices.Add(left);
                        scope.indices.Add(current);
                    }
                }
            }
        }

        /// <summary>
        /// Creates an orbit line under scope.circulation from a MeleeArc of the given start and
        /// span. It is drawn at sorting order 2 and returned together with the gain the caller
        /// supplies.
        /// </summary>
        private ValueTuple<LineRenderer, float> NewCirculationArc(float start, float span, float width, float gain, ref CirculationArcScope scope)
        {
            LineRenderer lr = NewBuffOrbit(scope.circulation, MeleeArc(0.92f, 0.006f, start, span, 0f), width);
            lr.sortingOrder = 2;
            return new ValueTuple<LineRenderer, float>(lr, gain);
        }

        /// <summary>
        /// Mirrors a point horizontally by scope.sign and places it on z = 0.
        /// </summary>
        static Vector3 Mirrored(float x, float y, ref MirrorScope scope) { return new Vector3(x * scope.sign, y, 0); }
        static Vector2 MirroredUv(float x, float y, ref MirrorUvScope scope) { return new Vector2(x * scope.side, y); }

        /// <summary>
        /// Dark bands use five keys, with the peak at 0.74 framed by edge colour on both sides.
        /// Light bands rise through edge at 0.51 to the peak at 0.73 and fall straight to the tail.
        /// Alpha keys come unchanged from scope.opacity.
        /// </summary>
        static Gradient BandGradient(Color peak, ref BandGradientScope scope)
        {
            Gradient gradient = new Gradient();
            gradient.SetKeys(scope.dark
                ? new[] { new GradientColorKey(scope.tail, 0f), new GradientColorKey(scope.edge, .63f), new GradientColorKey(peak, .74f), new GradientColorKey(scope.edge, .84f), new GradientColorKey(scope.tail, 1f) }
                : new[] { new GradientColorKey(scope.tail, 0f), new GradientColorKey(scope.edge, .51f), new GradientColorKey(peak, .73f), new GradientColorKey(scope.tail, 1f) }, scope.opacity);
            return gradient;
        }

        /// <summary>
        /// Samples the floor at the near and far band distances outward from the edge. The band is
        /// valid only when both samples are found and their heights differ by at most 0.24. Both
        /// points are returned even when invalid.
        /// </summary>
        internal static (bool valid, Vector3 position, Vector3 outer) BarrierFloorBand(Vector3 edge, Vector3 outward)
        {
            bool nearFound = TryBarrierFloor(edge + outward * BarrierBandNear, out Vector3 near);
            bool farFound = TryBarrierFloor(edge + outward * BarrierBandFar, out Vector3 far);
            return new ValueTuple<bool, Vector3, Vector3>(nearFound && farFound && Mathf.Abs(near.y - far.y) <= 0.24f, near, far);
        }

        /// <summary>
        /// A bracket is a thin, near-opaque tick in the main index list plus a wider, half-opacity
        /// feathered tick at the same angle in the glow list.
        /// </summary>
        static void AddGuardBracket(float angle, float inner, float outer, float glowInner, float glowOuter, ref GuardCircleBuild scope)
        {
            AddGuardTick(inner, outer, angle, 0.019f, 0.97f, 1f, 0f, false, true, ref scope);
            AddGuardTick(glowInner, glowOuter, angle, 0.064f, 0.49f, 0.53f, 0.5f, true, true, ref scope);
        }

        /// <summary>
        /// Converts a linear width into an angular sweep at the mean radius. Width 0.019 with radii
        /// 1 and 1.2 gives 0.019 / 1.1 rad, about 0.99 degrees.
        /// </summary>
        static void AddGuardTick(float inner, float outer, float angle, float width, float mix, float opacity, float feather, bool glow, bool constantWidth, ref GuardCircleBuild scope)
        {
            float sweep = width / ((inner + outer) * 0.5f) * Mathf.Rad2Deg;
            // Passing the width as tickWidth makes the tick keep a constant linear width instead
            // of widening with radius.
            AddGuardBand(inner, outer, angle - sweep * 0.5f, sweep, mix, opacity, mix, opacity, feather, glow, constantWidth ? width : 0f, ref scope);
        }

        /// <summary>
        /// Emits a quad strip from inner to outer radius. It uses at least one segment per 1.5
        /// degrees, and at least 8 when feathered, so a 90 degree band gets 60 steps. Vertices
        /// alternate inner and outer per step, so step i starts at first + 2i.
        /// </summary>
        static void AddGuardBand(float inner, float outer, float start, float sweep, float innerMix, float innerOpacity, float outerMix, float outerOpacity, float feather, bool glow, float tickWidth, ref GuardCircleBuild scope)
        {
            int steps = Mathf.Max(feather > 0f ? 8 : 1, Mathf.CeilToInt(sweep / 1.5f));
            int first = scope.vertices.Count;
            List<int> target = glow ? scope.glowIndices : scope.indices;
            float middle = (start + sweep * 0.5f) * Mathf.Deg2Rad;
            for (int i = 0; i <= steps; i++)
            {
                float u = (float)i / steps;
                float angle = (start + sweep * u) * Mathf.Deg2Rad;
                // Feather fades both ends: the distance to the nearer end is divided by feather.
                // With feather 0.5, u = 0.25 gives SmoothStep(0.5) = 0.5, and only the exact
                // middle reaches 1.
                float fade = feather > 0f ? Mathf.SmoothStep(0f, 1f, Mathf.Min(u, 1f - u) / feather) : 1f;
                float offset = tickWidth * (u - 0.5f);
                // For fixed-width ticks, each vertex is placed at a perpendicular offset from the
                // middle ray, giving parallel edges. This requires half of tickWidth to stay
                // within the inner radius for Asin.
                float innerAngle = tickWidth > 0f ? middle + Mathf.Asin(offset / inner) : angle;
                float outerAngle = tickWidth > 0f ? middle + Mathf.Asin(offset / outer) : angle;
                scope.vertices.Add(GuardRadial(innerAngle, inner, 0f));
                scope.vertices.Add(GuardRadial(outerAngle, outer, 0f));
                // Styles keep the nominal sweep angle even when positions use the fixed-width
                // angles.
                scope.styles.Add(new GuardCircleVertex(angle, inner, innerMix, innerOpacity * fade));
                scope.styles.Add(new GuardCircleVertex(angle, outer, outerMix, outerOpacity * fade));
            }
            for (int i = 0; i < steps; i++)
            {
                // Two triangles per step join this inner/outer pair to the next one.
                int corner = first + i * 2;
                target.Add(corner);
                target.Add(corner + 2);
                target.Add(corner + 1);
                target.Add(corner + 1);
                target.Add(corner + 2);
                target.Add(corner + 3);
            }
        }

        /// <summary>
        /// Vertices are laid out in sections of scope.stroke.Length each. Every section is joined
        /// to the following one, so sections + 1 rows must already exist from first. Setting flip
        /// reverses the winding of both triangles.
        /// </summary>
        static void AddStrokeTriangles(int first, int sections, bool flip, ref StrokeTriangleScope scope)
        {
            int width = scope.stroke.Length;
            for (int section = 0; section < sections; section++)
            {
                for (int k = 0; k < width - 1; k++)
                {
                    int current = first + section * width + k;
                    int next = current + width;
                    scope.triangles.Add(current);
                    scope.triangles.Add(flip ? current + 1 : next);
                    scope.triangles.Add(flip ? next : current + 1);
                    scope.triangles.Add(current + 1);
                    scope.triangles.Add(flip ? next + 1 : next);
                    scope.triangles.Add(flip ? next : next + 1);
                }
            }
        }

        /// <summary>
        /// Segment count is ceil(sweep * 32) with a minimum of 1, so a sweep of 0.5 gives 16. Core
        /// colour moves from cyan to white as gain goes from 0.52 to 0.97, and gain is also its
        /// alpha.
        /// </summary>
        static void AddTankEnergyArc(float radius, float height, float start, float sweep, float width, float gain, ref TankEnergyRibbonScope scope, bool outerGlow = false)
        {
            TankEnergyArcShape arc = default;
            arc.start = start;
            arc.sweep = sweep;
            arc.radius = radius;
            arc.height = height;
            arc.steps = Mathf.Max(1, Mathf.CeilToInt(arc.sweep * 32f));
            Color core = Color.Lerp(TankEnergyCyan, TankEnergyWhite, Mathf.SmoothStep(0f, 1f, (gain - 0.52f) / 0.45f));
            core.a = gain;
            Color glow = TankEnergyBlue;
            // Layers are appended widest first: optional outer glow, then halo, then core, so the
            // core comes last in the mesh.
            if (outerGlow)
            {
                glow.a = gain * TankUltimateLayout.OuterGlowGain;
                AddTankEnergyBand(width * TankUltimateLayout.OuterGlowWidth, glow, ref scope, ref arc);
            }
            glow.a = gain * TankUltimateLayout.HaloGain;
            AddTankEnergyBand(width * TankUltimateLayout.HaloWidth, glow, ref scope, ref arc);
            AddTankEnergyBand(width * TankUltimateLayout.CoreWidth, core, ref scope, ref arc);
        }

        /// <summary>
        /// Opens a new strip on the ribbon mesh, then adds one inner/outer edge pair per step
        /// centred on arc.radius.
        /// </summary>
        static void AddTankEnergyBand(float bandWidth, Color color, ref TankEnergyRibbonScope scope, ref TankEnergyArcShape arc)
        {
            scope.mesh.Begin();
            for (int i = 0; i <= arc.steps; i++)
            {
                float angle = arc.start + arc.sweep * i / arc.steps;
                scope.mesh.Edge(UltimatePolar(angle, arc.radius - bandWidth * 0.5f, arc.height), UltimatePolar(angle, arc.radius + bandWidth * 0.5f, arc.height), color);
            }
        }

        /// <summary>
        /// Rewrites listed enemy methods so that reads of the target player's position pass through
        /// BarrierAttackAim or BarrierStrikeLook together with the enemy and the target.
        /// </summary>
        [HarmonyPatch]
        private static class BarrierAttackAiming
        {
            static readonly MethodInfo GetTransform = AccessTools.PropertyGetter(typeof(Component), nameof(Component.transform));
            static readonly MethodInfo GetPosition = AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.position));
            /// <summary>
            /// PlayerVisionTarget may be absent. VisionTransform is looked up only when it exists,
            /// and the vision pattern is skipped when either field is null.
            /// </summary>
            static readonly FieldInfo PlayerVision =
                AccessTools.Field(typeof(PlayerAvatar), "PlayerVisionTarget");
            static readonly FieldInfo VisionTransform =
                PlayerVision == null ? null : AccessTools.Field(PlayerVision.FieldType, "VisionTransform");
            static readonly Dictionary<MethodBase, (FieldInfo Enemy, FieldInfo Target)> AimMethods = FindAimMethods();

            /// <summary>
            /// Resolves each type by name in the Enemy assembly. A type is skipped if it is missing
            /// or lacks an Enemy-typed enemy field and a PlayerAvatar-typed target field. Only
            /// declared, parameterless instance methods are kept, each mapped to its two fields.
            /// </summary>
            static Dictionary<MethodBase, (FieldInfo Enemy, FieldInfo Target)> FindAimMethods()
            {
                var methods = new Dictionary<MethodBase, (FieldInfo, FieldInfo)>();
                var declarations = new[]
                {
                    ("EnemyAnimal", "playerTarget", new[] { "StateGoToPlayer" }),
                    ("EnemyBeamer", "playerTarget", new[] { "StateAttackStart", "VerticalAimLogic" }),
                    ("EnemyBirthdayBoy", "playerTarget",
                        new[] { "StateGoToPlayerAngry", "StateAttack" }),
                    ("EnemyBowtie", "playerTarget", new[] { "HorizontalRotationLogic" }),
                    ("EnemyFloater", "targetPlayer",
                        new[] { "StateGoToPlayer", "StateSneak", "RotationLogic" }),
                    ("EnemyRobe", "targetPlayer",
                        new[] { "MoveTowardPlayer", "StateTargetPlayer" }),
                    ("EnemyRunner", "targetPlayer",
                        new[] { "StateSneak", "StateAttackPlayer", "StateAttackPlayerOver" }),
                    ("EnemySlowWalker", "targetPlayer",
                        new[] { "StateGoToPlayer", "StateSneak", "RotationLogic" }),
                    ("EnemyTumbler", "targetPlayer", new[] { "StateMoveToPlayer", "StateTumble" }),
                    ("EnemyUpscream", "targetPlayer", new[] { "StateGoToPlayer", "StateAttack" }),
                    ("EnemyVirus", "targetPlayer", new[] { "StateGoToPlayer", "StateSneak", "RotationLogic" })
                };
                foreach (var entry in declarations)
                {
                    Type type = typeof(Enemy).Assembly.GetType(entry.Item1);
                    if (type == null) continue;
                    FieldInfo enemy = AccessTools.Field(type, "enemy");
                    if (enemy == null || enemy.FieldType != typeof(Enemy)) continue;
                    FieldInfo target = AccessTools.Field(type, entry.Item2);
                    if (target == null || target.FieldType != typeof(PlayerAvatar)) continue;
                    foreach (string name in entry.Item3)
                    {
                        MethodInfo method = AccessTools.DeclaredMethod(type, name, Type.EmptyTypes);
                        if (method == null || method.IsStatic) continue;
                        methods.Add(method, (enemy, target));
                    }
                }
                return methods;
            }

            /// <summary>
            /// Harmony skips the whole patch when no method was resolved.
            /// </summary>
            static bool Prepare() { return AimMethods.Count > 0; }

            static IEnumerable<MethodBase> TargetMethods()
            {
                return AimMethods.Keys;
            }

            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,
                MethodBase original)
            {
                var code = instructions.ToList();
                var (enemyField, targetField) = AimMethods[original];
                // Rotation and vertical-aim methods get the look variant, and all others get the
                // attack-aim variant.
                bool vertical = original.Name == "RotationLogic" || original.Name == "VerticalAimLogic";
                string aim = vertical ? nameof(BarrierStrikeLook) : nameof(BarrierAttackAim);
                for (int i = 0; i < code.Count; i++)
                {
                    CodeInstruction instruction = code[i];
                    // Every original instruction is kept. The call is inserted right after a
                    // matching position getter, so it consumes that Vector3 along with the enemy
                    // and the target it pushes.
                    yield return instruction;
                    if (!instruction.Calls(GetPosition) ||
                        !ReadsTargetPosition(code, i, targetField)) continue;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldfld, enemyField);
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldfld, targetField);
                    yield return CodeInstruction.Call(typeof(ClassModPlugin), aim);
                }
            }

            /// <summary>
            /// Matches either this.target.transform.position or
            /// this.target.PlayerVisionTarget.VisionTransform.position by the exact instructions
            /// that precede the getter.
            /// </summary>
            static bool ReadsTargetPosition(List<CodeInstruction> code, int position,
                FieldInfo target)
            {
                bool player = position >= 3 &&
                              code[position - 3].opcode == OpCodes.Ldarg_0 &&
                              code[position - 2].LoadsField(target) &&
                              code[position - 1].Calls(GetTransform);
                if (player) return true;
                return position >= 4 && PlayerVision != null && VisionTransform != null &&
                    code[position - 4].opcode == OpCodes.Ldarg_0 &&
                    code[position - 3].LoadsField(target) &&
                    code[position - 2].LoadsField(PlayerVision) &&
                    code[position - 1].LoadsField(VisionTransform);
            }
        }

        [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.EnemyGetNearestPhysObject))]
        private static class BarrierObstacleTarget
        {
            /// <summary>
            /// Uses the first argument as the enemy. When the active plugin finds a barrier in the
            /// way, the nearest-object result becomes the obstruction point.
            /// </summary>
            static void Postfix(Enemy __0, ref Vector3 __result)
            {
                ClassModPlugin plugin = Active;
                if (plugin is not null && plugin.TryAimBarrierObstacle(__0, __result,
                    out BarrierMonsterTrace trace))
                {
                    __result = trace.ObstructionPoint;
                }
            }
        }

        /// <summary>
        /// Describes one monster blast against barriers. Persistent marks a lingering cloud, and
        /// ProtectedWalls is filled per room by the plugin when the blast is recorded.
        /// </summary>
        sealed class BangBarrierBlast
        {
            internal readonly Enemy Source;
            internal readonly Vector3 Origin;
            internal readonly bool Persistent;
            internal readonly Dictionary<RoomVolume, BarrierWall[]> ProtectedWalls = new();
            internal bool HitBarrier;
            internal double NextHit;

            public BangBarrierBlast(Enemy source, Vector3 origin, bool persistent)
            {
                Source = source;
                Origin = origin;
                Persistent = persistent;
            }
        }

        /// <summary>
        /// Hooks explosion code in four enemy methods to record which enemy each hurt collider
        /// belongs to.
        /// </summary>
        [HarmonyPatch]
        private static class TrackBangBarrierBlast
        {
            static readonly AccessTools.FieldRef<EnemyBang, Enemy> BangEnemy =
                AccessTools.FieldRefAccess<EnemyBang, Enemy>("enemy");
            static readonly AccessTools.FieldRef<EnemySpinny, Enemy> SpinnyEnemy =
                AccessTools.FieldRefAccess<EnemySpinny, Enemy>("enemy");
            static readonly AccessTools.FieldRef<EnemyBombThrower, Enemy> BombEnemy =
                AccessTools.FieldRefAccess<EnemyBombThrower, Enemy>("enemy");

            static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(EnemyBang), nameof(EnemyBang.ExplodeRPC));
                yield return AccessTools.Method(typeof(EnemyBang), nameof(EnemyBang.OnDeath));
                yield return AccessTools.Method(typeof(EnemySpinny),
                    nameof(EnemySpinny.InterruptExplosionRPC));
                yield return AccessTools.Method(typeof(EnemyBombThrowerHead),
                    nameof(EnemyBombThrowerHead.ExplodeRPC));
            }

            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,
                MethodBase original)
            {
                bool found = false;
                foreach (CodeInstruction instruction in instructions)
                {
                    // After each ParticleScriptExplosion.Spawn call, the spawned explosion and
                    // this are passed to TrackExplosion. It returns the same object, so the stack
                    // is unchanged for the original code.
                    yield return instruction;
                    if (instruction.operand is not MethodInfo method) continue;
                    if (method.DeclaringType == typeof(ParticleScriptExplosion) &&
                        method.Name == nameof(ParticleScriptExplosion.Spawn))
                    {
                        found = true;
                        yield return new CodeInstruction(OpCodes.Ldarg_0);
                        yield return CodeInstruction.Call(typeof(TrackBangBarrierBlast),
                            nameof(TrackExplosion));
                    }
                    else if (method.IsGenericMethod && method.Name == nameof(Component.GetComponent) &&
                             method.GetGenericArguments()[0] == typeof(UraniumScript))
                    {
                        yield return new CodeInstruction(OpCodes.Ldarg_0);
                        yield return CodeInstruction.Call(typeof(TrackBangBarrierBlast),
                            nameof(TrackCloud));
                    }
                }
                // A method with no Spawn call fails the patch loudly instead of silently tracking
                // nothing.
                if (!found)
                {
                    throw new InvalidOperationException(
                        "Could not locate the monster explosion in " +
                        $"{original.DeclaringType?.Name}.{original.Name}.");
                }
            }

            static ParticlePrefabExplosion TrackExplosion(ParticlePrefabExplosion explosion,
                Component owner)
            {
                // The bomb thrower head reports its controller's enemy. A head without a
                // controller, or any other owner, gives no source and nothing is recorded.
                Enemy source = owner switch
                {
                    EnemyBang bang => BangEnemy(bang),
                    EnemySpinny spinny => SpinnyEnemy(spinny),
                    EnemyBombThrowerHead head when head.controller => BombEnemy(head.controller),
                    _ => null
                };
                if (source && explosion && explosion.HurtCollider)
                {
                    Record(explosion.HurtCollider, source, explosion.transform.position, false);
                }
                return explosion;
            }

            /// <summary>
            /// Records a lingering uranium cloud as persistent, at its hurt collider's position.
            /// </summary>
            static UraniumScript TrackCloud(UraniumScript cloud, EnemyBombThrowerHead owner)
            {
                if (owner.controller && cloud && cloud.hurtCollider)
                {
                    Record(cloud.hurtCollider, BombEnemy(owner.controller),
                        cloud.hurtCollider.transform.position, true);
                }
                return cloud;
            }

            /// <summary>
            /// Lets the active plugin capture barrier walls first, then stores the blast. Removing
            /// first makes a reused collider replace its older entry instead of failing on a
            /// duplicate key.
            /// </summary>
            static void Record(HurtCollider attack, Enemy source, Vector3 origin, bool persistent)
            {
                var blast = new BangBarrierBlast(source, origin, persistent);
                Active?.CaptureBlastBarriers(blast);
                BangBarrierBlasts.Remove(attack);
                BangBarrierBlasts.Add(attack, blast);
            }
        }

        /// <summary>
        /// Holds a beam's origin and the barrier it last hit. ClearContact drops the walls but
        /// keeps SyncedEndpoint.
        /// </summary>
        sealed class BeamerBeam
        {
            internal Enemy Enemy;
            internal Vector3 Origin;
            internal CombatState StopShield;
            internal RoomVolume StopRoom;
            internal BarrierWall[] StopWalls;
            internal Vector3 SyncedEndpoint;

            internal void RememberContact(CombatState shield, Vector3 endpoint)
            {
                StopShield = shield;
                StopRoom = shield.Barrier;
                StopWalls = shield.BarrierWalls;
                SyncedEndpoint = endpoint;
            }

            internal void ClearContact()
            {
                StopShield = null;
                StopRoom = null;
                StopWalls = null;
            }

            /// <summary>
            /// Finds the nearest wall hit along the ray from Origin toward target, up to the target
            /// distance plus BarrierStopSkin. With target 10 away, hits at 12, 6 and 4 yield 4 when
            /// the skin is under 2. Returns false without walls or for near-zero length.
            /// </summary>
            internal bool TryStopAt(Vector3 target, out Vector3 point)
            {
                point = default;
                BarrierWall[] walls = StopWalls;
                if (walls == null) return false;
                Vector3 delta = target - Origin;
                float length = delta.magnitude;
                if (length <= .0001f) return false;
                delta /= length;
                float distance = length + BarrierStopSkin;
                bool blocked = false;
                foreach (BarrierWall wall in walls)
                {
                    if (!wall.RayIntersection(Origin, delta, out float hit) ||
                        hit >= distance) continue;
                    distance = hit;
                    blocked = true;
                }
                if (blocked) point = Origin + delta * distance;
                return blocked;
            }
        }

        /// <summary>
        /// Redirects EnemyBeamer's melee reads of playerTarget.transform.position through
        /// BarrierStrikeTarget.
        /// </summary>
        [HarmonyPatch]
        private static class BeamerMeleeBarrierAim
        {
            static readonly FieldInfo PlayerTarget =
                AccessTools.Field(typeof(EnemyBeamer), "playerTarget");
            static readonly FieldInfo LaserCooldown =
                AccessTools.Field(typeof(EnemyBeamer), "laserCooldown");
            static readonly MethodInfo GetTransform = AccessTools.PropertyGetter(
                typeof(Component), nameof(Component.transform));
            static readonly MethodInfo GetPosition = AccessTools.PropertyGetter(
                typeof(Transform), nameof(Transform.position));

            static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.DeclaredMethod(typeof(EnemyBeamer), "OnVision");
                yield return AccessTools.DeclaredMethod(typeof(EnemyBeamer), "StateMeleeStart");
            }

            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var code = new List<CodeInstruction>(instructions);
                bool melee = true;
                for (int i = 0; i < code.Count; i++)
                {
                    CodeInstruction instruction = code[i];
                    yield return instruction;
                    // Once laserCooldown is first read, later position reads are treated as laser
                    // code and left untouched.
                    if (instruction.LoadsField(LaserCooldown)) melee = false;
                    if (melee && i >= 2 &&
                        instruction.Calls(GetPosition) &&
                        code[i - 1].Calls(GetTransform) &&
                        code[i - 2].LoadsField(PlayerTarget))
                    {
                        yield return new CodeInstruction(OpCodes.Ldarg_0);
                        yield return CodeInstruction.Call(typeof(BeamerMeleeBarrierAim),
                            nameof(Aim));
                    }
                }
            }

            /// <summary>
            /// Replaces the position with a barrier strike target using the beamer's enemy and
            /// player, passing the beamer's own height.
            /// </summary>
            static Vector3 Aim(Vector3 original, EnemyBeamer beamer)
            {
                return BarrierStrikeTarget(original, BeamerEnemy(beamer),
                    BeamerPlayerTarget(beamer), true,
                    beamer.transform.position.y);
            }
        }
    }
}
