/*
 * Holds the per-player state objects behind the support barrier, support stealth and ward, tank
 * guard stance and tank ultimate effects, most of them plain field containers with no logic of
 * their own. TankFlowMesh is the main exception: it fixes each vertex's place in a 96-step color
 * wave once, then recolors the shared mesh on every Update. UltimateRibbonMesh collects strips and
 * fans into one vertex buffer. GuardNativePursuit uses reflection to point a monster's current
 * chase at the tank. Two Harmony transpilers reroute PlayerHealth.Hurt calls so the static
 * tankDamageSource holds the attacking enemy for exactly the duration of the damage call.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RepoClassMod;

public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
{
    /// <summary>
    /// Per-barrier state: the meshes, renderers, lights and particle systems that make up one
    /// barrier, with the timers and rotating indices used to animate it.
    /// </summary>
    private sealed class SupportBarrierVisual
    {
        internal GameObject Display;
        internal Mesh Mesh;
        internal Mesh FilmMesh;
        internal Mesh LineMesh;
        internal Mesh GroundMesh;
        internal Mesh InteriorMesh;
        internal MeshRenderer Membrane;
        internal MeshRenderer GroundBand;
        internal MeshRenderer InteriorGlow;
        internal readonly List<BarrierRim> Rims = new List<BarrierRim>();
        internal readonly List<Light> FloorLights = new List<Light>();
        internal readonly List<(Vector3 floor, Vector3 outward)> FloorOrigins = new List<(Vector3 floor, Vector3 outward)>();
        internal readonly List<(MeshRenderer mesh, int floor)> FloorWisps = new List<(MeshRenderer mesh, int floor)>();
        internal readonly List<Vector3> InteriorOrigins = new List<Vector3>();
        internal Vector3[] FullVertices;
        internal Vector3[] AnimatedVertices;
        internal Vector3[] LinePositions;
        internal Vector2[] FullUv;
        internal Vector2[] AnimatedUv;
        internal Vector2[] LineUv;
        internal Color32[] Colors;
        internal Color32[] LineColors;
        internal (int panel, Vector2 uv)[] LineSamples;
        internal ParticleSystem Fragments;
        internal ParticleSystem WallMotes;
        internal ParticleSystem FloorSparks;
        internal ParticleSystem FloorDust;
        internal ParticleSystem InteriorMotes;
        internal float ShownAt;
        internal float EndedAt = -1;
        internal float ExitStartHeight;
        /// <summary>
        /// Starting at negative infinity makes any elapsed time computed as now minus RippleAt come
        /// out as positive infinity, so no ripple counts as recent before the first one is set.
        /// </summary>
        internal float RippleAt = float.NegativeInfinity;
        internal bool AtFullHeight;
        internal float NextMote;
        internal float NextFloorSpark;
        internal float NextInteriorMote;
        internal Vector3 RippleOrigin;
        internal int MoteIndex;
        internal int FloorSparkIndex;
        internal int InteriorMoteIndex;
    }
    /// <summary>
    /// The primary constructor captures the owning avatar, and the remaining fields start unset.
    /// </summary>
    private sealed class SupportActorVisual(PlayerAvatar owner)
    {
        internal readonly PlayerAvatar Owner = owner;
        internal RoomVolume WardRoom;
        internal GameObject Ward, Stealth;
        internal ClassModPlugin.SupportSigil WardSeal, StealthSeal;
        internal LineRenderer StealthShield, StealthReleaseMark;
        internal ParticleSystem StealthMotes, StealthCrystals;
        internal float NextStealthMote;
        internal VisualOpeningClock StealthOpening;
        internal Light StealthLight;
        internal Material StealthSilhouette;
        /// <summary>
        /// Pairs each affected renderer with a material array kept next to it.
        /// </summary>
        internal readonly List<(Renderer Source, Material[] Original)> StealthRenderers = new List<(Renderer, Material[])>();
        /// <summary>
        /// Defaults to an empty array rather than null, so loops over the threads run zero times
        /// until real threads are assigned.
        /// </summary>
        internal ClassModPlugin.FlowingLight[] StealthThreads = Array.Empty<ClassModPlugin.FlowingLight>();
        internal float WardEndedAt = -1, StealthFadeAt = -1;
    }
    /// <summary>
    /// Animates vertex colors on a mesh. The constructor bins every vertex into one of Steps wave
    /// slots by its geometry and keeps its authored red channel as a highlight strength. Update
    /// then paints each vertex from its slot's wave color, blended toward white by that highlight.
    /// </summary>
    private sealed class TankFlowMesh
    {
        /// <summary>
        /// Wave slots are stored per vertex as bytes, so Steps must stay at or below 256.
        /// </summary>
        private const int Steps = 96;
        internal readonly MeshRenderer Renderer;
        private readonly Mesh mesh;
        private readonly Color32[] colors;
        private readonly byte[] waveIndices;
        private readonly byte[] highlights;
        private readonly Color[] waves = new Color[Steps];
        internal TankFlowMesh(MeshRenderer renderer)
        {
            Renderer = renderer;
            // Writes go to sharedMesh, so every renderer using this mesh sees the recolored
            // vertices. MarkDynamic tells Unity the mesh will be updated often.
            mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
            mesh.MarkDynamic();
            var vertices = mesh.vertices;
            // The color array is indexed by vertex position, so the mesh needs one color per
            // vertex.
            colors = mesh.colors32;
            waveIndices = new byte[vertices.Length];
            highlights = new byte[vertices.Length];
            for (var index = 0; index < vertices.Length; index++)
            {
                var vertex = vertices[index];
                // The slot combines the angle around the Y axis, height times 0.75 and horizontal
                // radius times 0.19, wraps the sum to one turn, then scales it to 96. For vertex
                // (1,0,0): angle 0, height 0, radius 1 gives 0.19; 0.19 / 2π ≈ 0.0302; times 96 ≈
                // 2.9, so the slot is 2.
                var step = Mathf.FloorToInt(Mathf.Repeat((Mathf.Atan2(vertex.z, vertex.x)
                    + vertex.y * 0.75f + Mathf.Sqrt(vertex.x * vertex.x + vertex.z * vertex.z) * 0.19f) / Mathf.PI / 2f, 1) * Steps);
                // The modulo keeps the slot within 0..95 even if rounding makes the wrapped
                // fraction times Steps reach 96.
                waveIndices[index] = (byte)(step % Steps);
                // The red channel is read once here, because Update overwrites the whole color,
                // red included, on every call.
                highlights[index] = colors[index].r;
            }
        }
        /// <summary>
        /// phase shifts the wave. panelEnds and authored together turn on per-panel alpha fading
        /// driven by revealAge. Without them, each vertex keeps whatever alpha it already has.
        /// </summary>
        internal void Update(float phase, int[] panelEnds = null, List<Color32> authored = null, float revealAge = 0f)
        {
            // The 96 wave colors are computed once per call and shared, so the per-vertex work is
            // just a lookup and a lerp.
            for (var step = 0; step < Steps; step++)
                waves[step] = TankFlowColor(TankColorWave(step * Mathf.PI * 2f / Steps, phase));
            if (panelEnds != null && authored != null)
            {
                // cursor carries over between panels, so panelEnds are ascending exclusive end
                // indices. For {4, 10}, panel 0 covers vertices 0–3 and panel 1 covers 4–9.
                // Vertices past the last end keep their alpha.
                var cursor = 0;
                for (var panel = 0; panel < panelEnds.Length; panel++)
                {
                    var panelOpacity = TankUltimateLayout.TankBeltPanelOpacity(panel, revealAge);
                    for (; cursor < panelEnds[panel]; cursor++)
                        colors[cursor].a = (byte)Mathf.RoundToInt(authored[cursor].a * panelOpacity);
                }
            }
            for (var vertex = 0; vertex < colors.Length; vertex++)
            {
                // The highlight is squared and capped at 0.93, so no vertex turns fully white. Red
                // 255 blends 93% toward white; red 128 gives 0.502² × 0.93 ≈ 23%.
                var highlight = highlights[vertex] / 255f;
                var color = (Color32)Color.Lerp(waves[waveIndices[vertex]],
                    TankEnergyWhite, highlight * highlight * 0.93f);
                // Alpha is carried over from the current color, whether it was just panel-scaled
                // or left from the previous call.
                color.a = colors[vertex].a;
                colors[vertex] = color;
            }
            mesh.SetColors(colors);
        }
    }
    /// <summary>
    /// Holds one pair of line renderers, a bright one and an inner one, for each entry in
    /// TankGuardActivationPaths.
    /// </summary>
    private sealed class TankGuardActivation(Transform root)
    {
        internal readonly Transform Root = root;
        internal readonly (LineRenderer Bright, LineRenderer Inner)[] Arcs = new (LineRenderer Bright, LineRenderer Inner)[TankGuardActivationPaths.Length];
    }
    /// <summary>
    /// Precomputes the trig for one guard-circle vertex: its unit direction from the angle, a
    /// sine/cosine pair of radius × 17, and a wave angle offset by radius × 0.19. Per-frame
    /// animation can then reuse these values instead of calling Cos and Sin again.
    /// </summary>
    private readonly struct GuardCircleVertex(float angle, float radius, float colorMix, float opacity)
    {
        internal readonly Vector2 Direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        internal readonly Vector2 RadialPhase = new Vector2(Mathf.Sin(radius * 17), Mathf.Cos(radius * 17));
        internal readonly float WaveAngle = angle + radius * 0.19f;
        internal readonly float ColorMix = colorMix;
        internal readonly float Opacity = opacity;
    }
    private readonly struct TankGuardMoteVertex(Vector3 position, Vector3 normal, float softness)
    {
        internal readonly Vector3 Position = position;
        internal readonly Vector3 Normal = normal;
        internal readonly float Softness = softness;
    }
    /// <summary>
    /// The pieces array is sized by count when the fragments object is built, and each entry pairs
    /// a pivot transform with its mesh.
    /// </summary>
    private sealed class TankGuardFragments(Transform root, int count)
    {
        internal readonly Transform Root = root;
        internal readonly (Transform Pivot, Mesh Mesh)[] Pieces = new (Transform, Mesh)[count];
    }
    /// <summary>
    /// Reflection wrapper for one monster controller type. It resolves the target field, the
    /// currentState field and, optionally, a native targeting method, either as a PlayerAvatar
    /// overload or as an (int, PhotonMessageInfo) RPC form.
    /// </summary>
    private sealed class GuardNativePursuit
    {
        private readonly Type controller;
        private readonly FieldInfo target;
        private readonly FieldInfo state;
        private readonly FieldInfo photon;
        private readonly MethodInfo setTarget;
        private readonly MethodInfo targetRpc;
        private readonly HashSet<object> pursuitStates = new HashSet<object>();
        internal GuardNativePursuit(Type controller, string targetField, string nativeTargetMethod, params string[] states)
        {
            this.controller = controller;
            target = AccessTools.Field(controller, targetField);
            // State names missing from the enum are skipped. If currentState is missing or not an
            // enum, pursuitStates stays empty and Transfer always returns false.
            state = AccessTools.Field(controller, "currentState");
            if (state != null && state.FieldType.IsEnum)
                foreach (var name in states)
                    if (Enum.IsDefined(state.FieldType, name))
                        pursuitStates.Add(Enum.Parse(state.FieldType, name));
            if (nativeTargetMethod != null)
            {
                // The PlayerAvatar overload is preferred. The RPC form is looked up only when that
                // overload is absent, and photonView is resolved only for the RPC path.
                setTarget = controller.GetMethod(nativeTargetMethod, AccessTools.all, null,
                    new[] { typeof(PlayerAvatar) }, null);
                if (setTarget == null)
                    targetRpc = controller.GetMethod(nativeTargetMethod, AccessTools.all, null,
                        new[] { typeof(int), typeof(PhotonMessageInfo) }, null);
                if (targetRpc != null)
                    photon = AccessTools.Field(controller, "photonView");
            }
        }
        /// <summary>
        /// Returns true only after retargeting the monster to the tank. It returns false without
        /// changing anything when the monster is not in a pursuit state, when it has no live
        /// target, or when it is already chasing the tank.
        /// </summary>
        internal bool Transfer(MonoBehaviour monster, PlayerAvatar tank)
        {
            var monsterState = state?.GetValue(monster);
            if (monsterState == null || !pursuitStates.Contains(monsterState))
                return false;
            // If the target field was not found this yields null, which fails the pattern, so
            // later steps can use target without a null check.
            if (!(target?.GetValue(monster) is PlayerAvatar original) || !Alive(original) || original == tank)
                return false;
            if (controller == typeof(EnemyShadow))
            {
                // Loom-type monsters are only retargeted when the annoyed flag reads true. A
                // missing flag field also gives false.
                if (!(ClassModPlugin.GuardLoomAnnoyed?.GetValue(monster) is bool loom && loom))
                    return false;
            }
            if (controller == typeof(EnemyBeamer))
            {
                // Beamer-type monsters need their destination set and a queued target as well as
                // the target field. Both reflection handles must exist, or nothing is changed.
                if (ClassModPlugin.GuardBeamerDestination == null || ClassModPlugin.GuardBeamerQueueTarget == null)
                    return false;
                target.SetValue(monster, tank);
                ClassModPlugin.GuardBeamerDestination.SetValue(monster, tank.transform.position);
                ClassModPlugin.GuardBeamerQueueTarget.Invoke(monster, new object[] { tank });
                return true;
            }
            if (setTarget != null)
            {
                setTarget.Invoke(monster, new object[] { tank });
                // Success is judged by reading the field back, so a setter that ignores the call
                // is reported as false.
                return target.GetValue(monster) as PlayerAvatar == tank;
            }
            // The RPC path runs only in multiplayer. It writes the field locally, then sends the
            // tank's ViewID to all clients. In single player it falls through to the direct write
            // below.
            if (targetRpc != null && GameManager.Multiplayer())
            {
                if (!(photon?.GetValue(monster) is PhotonView view) || !view || !tank.photonView)
                    return false;
                target.SetValue(monster, tank);
                view.RPC(targetRpc.Name, RpcTarget.All, tank.photonView.ViewID);
                return true;
            }
            target.SetValue(monster, tank);
            return true;
        }
    }
    [HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
    private static class TankColliderReflectionSource
    {
        /// <summary>
        /// Matches only the four-argument (int, bool, int, bool) Hurt overload.
        /// </summary>
        private static readonly MethodInfo NativeHurt = AccessTools.Method(typeof(PlayerHealth), nameof(PlayerHealth.Hurt), new[]
        {
            typeof(int), typeof(bool), typeof(int), typeof(bool)
        });
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var original = new List<CodeInstruction>(instructions);
            var count = original.FindAll(instruction => instruction.Calls(NativeHurt)).Count;
            // Requiring exactly two matches makes the patch throw, instead of silently rewriting a
            // method body that differs from the expected one.
            if (count != 2)
                throw new InvalidOperationException("Expected exactly two HurtCollider player damage calls; found " + count + ".");
            foreach (var instruction in original)
            {
                if (!instruction.Calls(NativeHurt))
                {
                    yield return instruction;
                    continue;
                }
                // The four Hurt arguments are still on the stack. Ldarg_0 pushes the patched
                // instance as a fifth argument, and the call is redirected to the static Hurt
                // below. Moving labels and exception blocks keeps branches that targeted the old
                // call landing on its replacement.
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                yield return CodeInstruction.Call(typeof(TankColliderReflectionSource), nameof(Hurt));
            }
        }
        /// <summary>
        /// Clears the damage source, works out whether the hit is suppressed and which enemy caused
        /// it, applies the real damage, then restores the previous static values in finally. This
        /// keeps nested calls and exceptions from leaking a source.
        /// </summary>
        private static void Hurt(PlayerHealth health, int damage, bool savingGrace, int enemyIndex, bool hurtByHeal, HurtCollider attack)
        {
            var previous = tankDamageSource;
            var previousSuppressed = tankDamageSourceSuppressed;
            tankDamageSource = null;
            tankDamageSourceSuppressed = false;
            try
            {
                // A destroyed or null collider leaves the source null and unsuppressed.
                if (attack)
                {
                    // || short-circuits, so DamagePlayer is not invoked when DamagePlayerOverride
                    // already returns true. A suppressed hit gets no source enemy.
                    tankDamageSourceSuppressed = (bool)DamagePlayerOverride.Invoke(attack) || (bool)DamagePlayer.Invoke(attack);
                    if (!tankDamageSourceSuppressed)
                    {
                        // When the collider has no TrudgeHits entry, source stays at its default
                        // value before being passed to AttackEnemy.
                        TrudgeHits.TryGetValue(attack, out var source);
                        tankDamageSource = AttackEnemy(attack, source);
                    }
                }
                // Damage is applied while tankDamageSource is set, so code that runs inside Hurt
                // can read it.
                health.Hurt(damage, savingGrace, enemyIndex, hurtByHeal);
            }
            finally
            {
                tankDamageSource = previous;
                tankDamageSourceSuppressed = previousSuppressed;
            }
        }
    }
    /// <summary>
    /// Same rewrite as the collider patch, except the extra argument is the spinny's own enemy
    /// field instead of the instance.
    /// </summary>
    [HarmonyPatch(typeof(EnemySpinny), "Update")]
    private static class TankSpinnyReflectionSource
    {
        private static readonly MethodInfo NativeHurt = AccessTools.Method(typeof(PlayerHealth), nameof(PlayerHealth.Hurt), new[]
        {
            typeof(int), typeof(bool), typeof(int), typeof(bool)
        });
        private static readonly FieldInfo SourceEnemy = AccessTools.Field(typeof(EnemySpinny), "enemy");
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var original = new List<CodeInstruction>(instructions);
            var count = original.FindAll(instruction => instruction.Calls(NativeHurt)).Count;
            if (count != 2)
                throw new InvalidOperationException("Expected exactly two Spinny player damage calls; found " + count + ".");
            foreach (var instruction in original)
            {
                if (!instruction.Calls(NativeHurt))
                {
                    yield return instruction;
                    continue;
                }
                // Ldarg_0 followed by Ldfld loads this.enemy, so the static Hurt receives an Enemy
                // as its fifth argument.
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                yield return new CodeInstruction(OpCodes.Ldfld, SourceEnemy);
                yield return CodeInstruction.Call(typeof(TankSpinnyReflectionSource), nameof(Hurt));
            }
        }
        private static void Hurt(PlayerHealth health, int damage, bool savingGrace, int enemyIndex, bool hurtByHeal, Enemy enemy)
        {
            // When MeleeDashControlled is true, the damage is dropped entirely, so the player
            // takes no hit from this call.
            if (MeleeDashControlled(enemy))
                return;
            var previous = tankDamageSource;
            var previousSuppressed = tankDamageSourceSuppressed;
            // The source is the spinny's enemy directly, and the hit is never suppressed here.
            tankDamageSource = enemy;
            tankDamageSourceSuppressed = false;
            try { health.Hurt(damage, savingGrace, enemyIndex, hurtByHeal); }
            finally
            {
                tankDamageSource = previous;
                tankDamageSourceSuppressed = previousSuppressed;
            }
        }
    }
    private sealed class TrackingMarker(Transform root, MeshRenderer stroke)
    {
        internal readonly Transform Root = root;
        internal readonly MeshRenderer Stroke = stroke;
    }
    /// <summary>
    /// One trail sample: the floor raycast hit, a bearing vector and a distance.
    /// </summary>
    private readonly struct TrackingTrailPoint(RaycastHit floor, Vector3 bearing, float distance)
    {
        internal readonly RaycastHit Floor = floor;
        internal readonly Vector3 Bearing = bearing;
        internal readonly float Distance = distance;
    }
    /// <summary>
    /// Records one hit: HP before the damage, the source enemy, an eligibility flag and a
    /// timestamp. NativeIndex defaults to -1 and SourceViewId to 0 when the caller does not supply
    /// them.
    /// </summary>
    private readonly struct TankReflectionHit(
        int hpBefore, Enemy source, bool eligible, double at, int nativeIndex = -1, int sourceViewId = 0)
    {
        internal readonly int HpBefore = hpBefore;
        internal readonly Enemy Source = source;
        internal readonly bool Eligible = eligible;
        internal readonly double At = at;
        internal readonly int NativeIndex = nativeIndex;
        internal readonly int SourceViewId = sourceViewId;
    }
    private sealed class TankUltimateBody
    {
        internal readonly List<Mesh> Meshes = new List<Mesh>();
        internal readonly List<(TankFlowMesh Flow, float Direction, float Tilt, float Phase)> Orbits =
            new List<(TankFlowMesh, float, float, float)>();
        internal readonly List<ClassModPlugin.VfxEmissionSurface> Surfaces =
            new List<ClassModPlugin.VfxEmissionSurface>();
        /// <summary>
        /// Holds five particles for each entry in TankUltimateLayout.BodyArcs.
        /// </summary>
        internal readonly ParticleSystem.Particle[] OrbitParticles
            = new ParticleSystem.Particle[TankUltimateLayout.BodyArcs.Length * 5];
        internal ParticleSystem OrbitSparks;
        internal TankUltimateBelt Belt;
        internal Light Light;
        internal float NextSurfaceScan, NextSurfaceUpdate;
    }
    /// <summary>
    /// Wraps the belt renderer in a TankFlowMesh and keeps the authored colors and panel end
    /// indices that TankFlowMesh.Update needs for per-panel fading.
    /// </summary>
    private sealed class TankUltimateBelt(
        MeshRenderer renderer, List<Color32> colors, int[] panelEnds)
    {
        internal readonly TankFlowMesh Flow = new TankFlowMesh(renderer);
        internal readonly List<Color32> AuthoredColors = colors;
        internal readonly int[] PanelEnds = panelEnds;
    }
    private sealed class TankUltimateVisual
    {
        internal readonly Transform Body;
        internal readonly GameObject Root = new GameObject("Tank ultimate");
        internal readonly List<Mesh> Meshes = new List<Mesh>();
        internal readonly List<TankFlowMesh> Energy = new List<TankFlowMesh>();
        internal readonly List<(TankUltimateLayout.Glint Source,
            MeshRenderer Surface, MeshRenderer Halo)> Stars =
            new List<(TankUltimateLayout.Glint, MeshRenderer, MeshRenderer)>();
        internal readonly List<LineRenderer> Markers = new List<LineRenderer>();
        internal readonly List<Enemy> Marked = new List<Enemy>();
        internal readonly double Until;
        internal Transform Pulse, Floor, Air, AirDetail, Pillars;
        internal ParticleSystem Sparks, BodyStreaks, BodyMotes;
        internal TankUltimateBody Armor;
        internal Light ObserverLight;
        internal VisualOpeningClock Opening;
        internal float Ending = -1;
        internal float NextSpark, NextBodyParticle, NextMarkerScan;
        /// <summary>
        /// Field initializers run before this body, so Root already exists when Body is created
        /// under its transform.
        /// </summary>
        internal TankUltimateVisual(double until, float age)
        {
            Until = until;
            Opening = new VisualOpeningClock(age);
            Body = TankVisualNode(Root.transform, "Sustained armor energy");
        }
    }
    /// <summary>
    /// Collects vertices, UVs, colors and indices for several ribbon strips and fans in shared
    /// lists, so they can be uploaded as one mesh.
    /// </summary>
    private sealed class UltimateRibbonMesh
    {
        internal readonly List<Vector3> Vertices = new List<Vector3>();
        internal readonly List<Vector2> Uv = new List<Vector2>();
        internal readonly List<Color32> Colors = new List<Color32>();
        internal readonly List<int> Indices = new List<int>();
        private int first;

        /// <summary>
        /// Call before each new strip. Otherwise the first Edge of the strip joins onto the last
        /// two vertices added, whether they came from an earlier strip or a Face.
        /// </summary>
        internal void Begin() => first = Vertices.Count;
        /// <summary>
        /// Adds a left/right vertex pair with UV v of 0 and 1. From the second pair of a strip on,
        /// it adds two triangles joining the new pair to the previous one. For example, edges at
        /// indices 0 and 2 give vertices 0–3 and triangles (0,2,1) and (1,2,3).
        /// </summary>
        internal void Edge(Vector3 left, Vector3 right, Color32 color)
        {
            var index = Vertices.Count;
            Vertices.Add(left);
            Vertices.Add(right);
            Uv.Add(Vector2.zero);
            Uv.Add(Vector2.up);
            Colors.Add(color);
            Colors.Add(color);
            if (index == first)
                return;
            Indices.Add(index - 2);
            Indices.Add(index);
            Indices.Add(index - 1);
            Indices.Add(index - 1);
            Indices.Add(index);
            Indices.Add(index + 1);
        }
        /// <summary>
        /// Builds a triangle fan from a center hub to each perimeter point, and the modulo wraps
        /// the last point back to the first. A 4-point perimeter at hub h gives (h,h+1,h+2),
        /// (h,h+2,h+3), (h,h+3,h+4), (h,h+4,h+1). The center gets UV y 0.5 and the rim 0.34.
        /// </summary>
        internal void Face(Vector3[] perimeter, Vector3 center, Color32 color)
        {
            var hub = Vertices.Count;
            Vertices.Add(center);
            Uv.Add(new Vector2(0, 0.5f));
            Colors.Add(color);
            for (var index = 0; index < perimeter.Length; index++)
            {
                Vertices.Add(perimeter[index]);
                Uv.Add(new Vector2(0, 0.34f));
                Colors.Add(color);
                Indices.Add(hub);
                Indices.Add(hub + 1 + index);
                Indices.Add(hub + 1 + (index + 1) % perimeter.Length);
            }
        }
    }
    private sealed class TankGuardOrbits
    {
        /// <summary>
        /// Particle buffers have fixed sizes of 17 and 12. Rings defaults to an empty array, so
        /// loops over it do nothing before setup.
        /// </summary>
        internal readonly ParticleSystem.Particle[] Particles = new ParticleSystem.Particle[17];
        internal readonly ParticleSystem.Particle[] SparkParticles = new ParticleSystem.Particle[12];
        internal ParticleSystem Glints;
        internal ParticleSystem DriftingSparks;
        internal TankGuardRing[] Rings = Array.Empty<TankGuardRing>();
    }
    private sealed class TankGuardRing
    {
        /// <summary>
        /// Unity gradients accept at most eight color and eight alpha keys. The key arrays below
        /// are allocated once per ring at this size so they can be refilled on every update.
        /// </summary>
        internal const int LightSamples = 8;
        internal readonly Transform Pivot;
        internal readonly LineRenderer Halo, Core;
        internal readonly LineRenderer Highlight, HighlightGlow;
        internal readonly float Radius, Height;
        internal readonly Vector3[] HighlightPoints = new Vector3[11];
        internal readonly Gradient CoreLight = new Gradient(), HaloLight = new Gradient();
        internal readonly GradientColorKey[] CoreColors = new GradientColorKey[LightSamples], HaloColors = new GradientColorKey[LightSamples];
        internal readonly GradientAlphaKey[] CoreAlpha = new GradientAlphaKey[LightSamples], HaloAlpha = new GradientAlphaKey[LightSamples];
        internal TankGuardRing(
            Transform pivot, LineRenderer halo, LineRenderer core,
            LineRenderer highlight, LineRenderer highlightGlow,
            float radius, float height)
        {
            Pivot = pivot;
            Halo = halo;
            Core = core;
            Radius = radius;
            Height = height;
            Highlight = highlight;
            HighlightGlow = highlightGlow;
            // Both highlight lines are sized to the 11 shared highlight points.
            Highlight.positionCount = HighlightGlow.positionCount = HighlightPoints.Length;
        }
    }
    private sealed class TankGuardShell(MeshRenderer surface, Mesh mesh)
    {
        internal readonly MeshRenderer Surface = surface;
        internal readonly Mesh Mesh = mesh;
    }
    /// <summary>
    /// Per-vertex shell data: a normal, a tint, an opacity and a reflection amount.
    /// </summary>
    private readonly struct GuardShellVertex(Vector3 normal, Color tint, float opacity, float reflection)
    {
        internal readonly Vector3 Normal = normal;
        internal readonly Color Tint = tint;
        internal readonly float Opacity = opacity;
        internal readonly float Reflection = reflection;
    }
    /// <summary>
    /// Holds every piece of one guard stance. HitAt starts at negative infinity for the same
    /// elapsed-time reason as RippleAt.
    /// </summary>
    private sealed class TankGuardVisual
    {
        internal readonly GameObject Root = new GameObject("Tank guard stance");
        internal Transform Floor, Sustain;
        internal TankGuardActivation Activation;
        internal TankGuardShell Shell;
        internal TankGuardOrbits Rings;
        internal TankGuardFragments Fragments;
        internal MeshRenderer FootGlow, Circle, FootRing;
        internal Mesh CircleMesh;
        internal ParticleSystem Rise;
        internal Light Lamp;
        internal VisualOpeningClock Opening;
        internal readonly List<VfxEmissionSurface> Contour = new List<VfxEmissionSurface>();
        internal float Started, NextBurst, NextContourScan, NextContourPaint, Ending = -1;
        internal float HitAt = float.NegativeInfinity;
    }
    /// <summary>
    /// Per-player tank state, holding the guard and ultimate visuals side by side.
    /// </summary>
    private sealed class TankActorVisual(PlayerAvatar owner)
    {
        internal readonly PlayerAvatar Owner = owner;
        internal TankGuardVisual Guard;
        internal TankUltimateVisual Ultimate;
    }
    private sealed partial class VfxEmissionSurface
    {
        /// <summary>
        /// Pairs a source renderer with the glow renderer and mesh built for it.
        /// </summary>
        internal readonly Renderer Source;
        internal readonly MeshRenderer Glow;
        internal readonly Mesh Mesh;
    }
}
