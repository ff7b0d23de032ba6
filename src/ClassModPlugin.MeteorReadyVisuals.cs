/*
 * Holds the per-effect state objects for melee pull-dash, slash and meteor visuals, a set of
 * stateless lighting curves for a meteor's descent and aftermath, and the meteor "ready" charge
 * display. MeteorReadyVisual builds a hidden GameObject once, with line renderers, a shared ribbon
 * mesh, a light, particles and accents. Each charge then calls Begin to fix the centre,
 * orientation, size and start time. After that, each Draw call rewrites every line and ribbon
 * vertex for the elapsed time and shows the root. The arrays full and arc are scratch buffers
 * reused by every stroke in one Draw. WriteRibbon fills ribbonVertices and ribbonColors, and Draw
 * then uploads them to the mesh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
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
        private sealed partial class MeleePullDashImpact
        {
            /// <summary>
            /// Sectors has a fixed PullWaveSegments entries, while Vertices and Colors both get one
            /// slot per requested vertex, so the two arrays always share a length.
            /// </summary>
            internal MeleePullDashImpact(int vertices)
            {
                Mesh = new Mesh { name = "Melee dash knockdown wave" };
                Sectors = new PullWaveSector[PullWaveSegments];
                Vertices = new Vector3[vertices];
                Colors = new Color32[vertices];
            }
        }

        private readonly struct PullWaveSector
        {
            /// <summary>
            /// Each sector stores one direction plus four scalar shape values, all fixed at
            /// construction because the struct is readonly.
            /// </summary>
            internal readonly Vector3 Direction;
            internal readonly float Roughness, Lift, Energy, ClearDistance;

            internal PullWaveSector(Vector3 direction, float roughness, float lift, float energy, float clearDistance)
            {
                Direction = direction;
                Roughness = roughness;
                Lift = lift;
                Energy = energy;
                ClearDistance = clearDistance;
            }
        }

        /// <summary>
        /// Points is a fixed 17-sample buffer, and Lines holds one core/light renderer pair for
        /// each entry of MeleePullDashStreaks. FootOffset may be null.
        /// </summary>
        private sealed class MeleePullDashTrail
        {
            internal readonly Transform Root;
            internal readonly DashRoute Route;
            internal readonly Vector3 Side;
            internal readonly float? FootOffset;
            internal readonly Vector3[] Points = new Vector3[17];
            internal readonly (LineRenderer Core, LineRenderer Light)[] Lines =
                new (LineRenderer, LineRenderer)[MeleePullDashStreaks.Length];

            internal MeleePullDashTrail(Transform root, DashRoute route, Vector3 side, float? footOffset)
            {
                Root = root;
                Route = route;
                Side = side;
                FootOffset = footOffset;
            }
        }

        /// <summary>
        /// Scene and Started are captured in the constructor from the active scene handle and
        /// Time.time. Landing, Vortex, Impact and the two played flags stay mutable, and the flags
        /// start false.
        /// </summary>
        private sealed class MeleePullDashVisual
        {
            internal readonly GameObject Root;
            internal readonly DashRoute Route;
            internal readonly MeleePullDashTrail Trail;
            internal readonly int Scene;
            internal readonly float Started;
            internal readonly string Stamp;
            internal readonly int OwnerActor;
            internal Transform Landing;
            internal MeleePullDashVortex Vortex;
            internal MeleePullDashImpact Impact;
            internal bool PullPlayed, KnockdownPlayed;

            internal MeleePullDashVisual(GameObject root, DashRoute route, MeleePullDashTrail trail,
                string stamp, int ownerActor)
            {
                Scene = SceneManager.GetActiveScene().handle;
                Started = Time.time;
                Root = root;
                Route = route;
                Trail = trail;
                Stamp = stamp;
                OwnerActor = ownerActor;
            }
        }

        /// <summary>
        /// Wraps the stroke array handed in by the caller; the array is stored as given, not
        /// copied.
        /// </summary>
        private sealed class MeleePullDashVortex
        {
            internal readonly PullVortexStroke[] Strokes;
            internal MeleePullDashVortex(PullVortexStroke[] strokes) { Strokes = strokes; }
        }

        /// <summary>
        /// Each stroke keeps its own 35-point buffer and the fixed angle, arc, radius, height,
        /// delay and gain values it was built with.
        /// </summary>
        private sealed class PullVortexStroke
        {
            internal readonly LineRenderer Core, Halo;
            internal readonly float StartAngle, Arc, Radius, Height, Delay, Gain;
            internal readonly Vector3[] Points = new Vector3[35];

            internal PullVortexStroke(LineRenderer core, LineRenderer halo, float startAngle,
                float arc, float radius, float height, float delay, float gain)
            {
                Core = core;
                Halo = halo;
                StartAngle = startAngle;
                Arc = arc;
                Radius = radius;
                Height = height;
                Delay = delay;
                Gain = gain;
            }
        }

        /// <summary>
        /// StoppedAt starts at -1, a value below any Time.time reading, and SamplePoints is a fixed
        /// five-point buffer.
        /// </summary>
        private sealed class MeleeSlashBodyTrail
        {
            internal readonly (LineRenderer Core, LineRenderer Light)[] Lines =
                new (LineRenderer, LineRenderer)[SlashBodyStreaks.Length];
            internal readonly Vector3[] SamplePoints = new Vector3[5];
            internal float StoppedAt = -1f;
        }

        /// <summary>
        /// Authored and ProgressUv are taken from the mesh's colors32 and uv getters at
        /// construction, which in Unity return copies. Revealed gets the same length as Authored,
        /// so per-vertex colour work can run index for index. Drawn starts at -1.
        /// </summary>
        private sealed class SlashOpeningMesh
        {
            internal readonly Mesh Mesh;
            internal readonly MeshRenderer Glow;
            internal readonly Color32[] Authored, Revealed;
            internal readonly Vector2[] ProgressUv;
            internal float Drawn = -1f;

            internal SlashOpeningMesh(Mesh mesh, MeshRenderer glow)
            {
                Mesh = mesh;
                Glow = glow;
                Authored = mesh.colors32;
                Revealed = new Color32[Authored.Length];
                ProgressUv = mesh.uv;
            }
        }

        /// <summary>
        /// First and Last mark an index range, and Path gets at least 13 points. For example, first
        /// 4 and last 10 give 7, so Path has 13 points, while first 0 and last 20 give 21.
        /// </summary>
        private sealed class SlashCutTrace
        {
            internal readonly int First, Last;
            internal readonly Vector3 Offset;
            internal readonly LineRenderer Core, Rim, Highlight, Halo;
            internal readonly Vector3[] Path;
            internal readonly Vector3[] Tip = new Vector3[17];

            internal SlashCutTrace(int first, int last, Vector3 offset, LineRenderer core, LineRenderer rim,
                LineRenderer highlight, LineRenderer halo)
            {
                First = first;
                Last = last;
                Offset = offset;
                Core = core;
                Rim = rim;
                Highlight = highlight;
                Halo = halo;
                Path = new Vector3[Mathf.Max(13, last - first + 1)];
                // Core and rim trace the whole Path, while the highlight uses only the fixed
                // 17-point Tip buffer.
                core.positionCount = rim.positionCount = Path.Length;
                highlight.positionCount = Tip.Length;
                // Halo is optional, and Unity's object-to-bool test skips it when it is null or
                // destroyed.
                if (halo) halo.positionCount = Path.Length;
            }
        }

        private sealed class SlashParticles
        {
            internal ParticleSystem Embers, Streaks, Stars, Dust, OpeningStreaks;
            internal int OpeningSamples;
        }

        /// <summary>
        /// Like the dash visual, this records the active scene handle and Time.time on creation.
        /// Traces, hits and sweep filaments are collected in lists that start empty.
        /// </summary>
        private sealed class MeleeSlashVisual
        {
            internal readonly GameObject Root;
            internal readonly DashRoute Route;
            internal readonly int Scene;
            internal readonly float Started;
            internal readonly Vector3 Aim;
            internal readonly bool Local;
            internal readonly List<SlashCutTrace> Traces = new List<SlashCutTrace>();
            /// <summary>
            /// Each pending hit stores an offset, a normal and its own age, so it can be timed
            /// separately from the visual's start.
            /// </summary>
            internal readonly List<(Vector3 Offset, Vector3 Normal, float Age)> PendingHits =
                new List<(Vector3, Vector3, float)>();
            internal readonly List<(LineRenderer Line, float Age)> HitLines = new List<(LineRenderer, float)>();
            internal readonly List<(LineRenderer Core, LineRenderer Light, Vector3[] Points, float Delay,
                float Arc, float Roll)> SweepFilaments =
                    new List<(LineRenderer, LineRenderer, Vector3[], float, float, float)>();
            internal MeshRenderer Crescent;
            internal SlashOpeningMesh OpeningMesh;
            internal MeleeSlashBodyTrail BodyTrail;
            internal Transform Sweep;
            internal Light Flash;
            internal SlashParticles Particles;
            internal Vector3 LastContact;
            /// <summary>
            /// LastContactAge starts at -1, below any real age.
            /// </summary>
            internal float LastContactAge = -1f;
            internal int WakeSamples;

            internal MeleeSlashVisual(GameObject root, DashRoute route, Vector3 aim, bool local)
            {
                Scene = SceneManager.GetActiveScene().handle;
                Started = Time.time;
                Root = root;
                Route = route;
                Aim = aim;
                Local = local;
            }
        }
        /// <summary>
        /// Pure curves of (progress, age). A negative age selects the descent phase, driven only by
        /// progress, and an age of zero or more selects the aftermath, driven only by time since
        /// impact.
        /// </summary>
        private static class MeteorLighting
        {
            /// <summary>
            /// Clamps progress to 0..1 and eases it in. For example, progress 0.5 gives 0.5^1.65,
            /// about 0.32.
            /// </summary>
            private static float Descent(float progress) { return Mathf.Pow(Mathf.Clamp01(progress), 1.65f); }
            /// <summary>
            /// Unity's SmoothStep clamps its t, so Flash stays at 1 until age 0.23 and falls to 0
            /// by age 1.74. Tail holds until 0.52 and reaches 0 at age 6.
            /// </summary>
            private static float Flash(float age) { return 1f - Mathf.SmoothStep(0f, 1f, (age - 0.23f) / 1.51f); }
            private static float Tail(float age) { return 1f - Mathf.SmoothStep(0f, 1f, (age - 0.52f) / 5.48f); }
            /// <summary>
            /// The weights sum to 1, so the aftermath reveal starts at exactly 1 on impact and
            /// decays to 0 by age 6.
            /// </summary>
            private static float AftermathReveal(float age) { return 0.53f * Flash(age) + 0.47f * Tail(age); }

            /// <summary>
            /// During descent the reveal tops out at 0.58 at full progress, then jumps to 1 when
            /// age reaches 0.
            /// </summary>
            public static float Reveal(float progress, float age)
            { return age < 0f ? Descent(progress) * 0.58f : AftermathReveal(age); }

            /// <summary>
            /// Descent brightens from 0.42 to 7.8. At impact all three terms are at full, giving
            /// 3.65 + 4.3 + 8.05 = 16. The exponential spike fades fast: at age 0.25 it adds only
            /// 8.05 × e^-2, about 1.09, for a total near 9.
            /// </summary>
            public static float Intensity(float progress, float age)
            {
                return age < 0f
                    ? Mathf.Lerp(.42f, 7.8f, Descent(progress))
                    : 3.65f * Tail(age) + 4.3f * Flash(age) + 8.05f * Mathf.Exp(-age * 8f);
            }

            /// <summary>
            /// The range grows from 7.2 to 25 during descent, then starts at 34 on impact and
            /// shrinks toward 13 as the aftermath reveal fades.
            /// </summary>
            public static float Range(float progress, float age)
            { return age < 0f ? Mathf.Lerp(7.2f, 25f, Descent(progress)) : Mathf.Lerp(13f, 34f, AftermathReveal(age)); }

            /// <summary>
            /// The blend factor is capped at 0.43 during descent and 0.81 afterwards, so the tint
            /// always stays partway between the base and highlight colours. The dark flag picks the
            /// violet pair.
            /// </summary>
            public static Color Tint(float progress, float age, bool dark)
            {
                return Color.Lerp(dark ? DarkSpellLight : new Color(1f, 0.34f, 0.085f),
                    dark ? DarkMeteorViolet : new Color(1f, 0.79f, 0.52f),
                    age < 0f ? Descent(progress) * .43f : AftermathReveal(age) * 0.81f);
            }

            /// <summary>
            /// Full effect within 18 units of the camera, none beyond 30. For example, at 24 units
            /// the smoothstep input is 0.5, which halves the reveal.
            /// </summary>
            public static float AtCamera(float reveal, float distance)
            { return reveal * Mathf.SmoothStep(0f, 1f, (30 - distance) / 12f); }

            /// <summary>
            /// Blends toward a per-channel maximum of tint and original, and Color.Lerp clamps its
            /// weight, so a channel can only rise, never drop. Alpha is kept as it was. For
            /// example, with red 0.2, darkShare 0 and reveal 1, the weight is 0.78 and red becomes
            /// 0.2 + 0.78 × 0.59, about 0.66.
            /// </summary>
            public static Color Ambient(Color original, float reveal, float darkShare)
            {
                Color fire = new Color(0.79f, 0.64f, 0.46f, original.a);
                Color dark = new Color(0.48f, .28f, 0.78f, original.a);
                Color tint = Color.Lerp(fire, dark, darkShare);
                return Color.Lerp(original, new Color(
                    Mathf.Max(tint.r, original.r),
                    Mathf.Max(tint.g, original.g),
                    Mathf.Max(tint.b, original.b),
                    original.a), reveal * Mathf.Lerp(0.78f, 0.48f, darkShare));
            }
        }

        /// <summary>
        /// Knots gets count empty slots for its renderer triples. Both palettes are built once
        /// here, so either mode can be chosen later without rebuilding. FilamentPoints and
        /// SpurPoints are reusable buffers, and Dark is null until assigned.
        /// </summary>
        private sealed class MeteorReadyAccents
        {
            internal readonly (LineRenderer Hook, LineRenderer Spur, LineRenderer Halo)[] Knots;
            internal readonly Vector3[] FilamentPoints = new Vector3[17], SpurPoints = new Vector3[9];
            internal readonly MaterialPropertyBlock Tint = new MaterialPropertyBlock();
            internal readonly (Gradient Flame, Gradient Violet) Flame = MeteorAccentPalette(false);
            internal readonly (Gradient Flame, Gradient Violet) Violet = MeteorAccentPalette(true);
            internal bool? Dark;

            internal MeteorReadyAccents(int count) { Knots = new (LineRenderer, LineRenderer, LineRenderer)[count]; }
        }

        /// <summary>
        /// Vertices and Colors get count entries each. The rim, flame and head colours are chosen
        /// once from the dark flag and never change afterwards.
        /// </summary>
        private sealed class MeteorReadyParticles
        {
            internal readonly Transform Node;
            internal readonly Material Material;
            internal readonly Mesh Mesh;
            internal readonly Vector3[] Vertices;
            internal readonly Color32[] Colors;
            internal readonly Color Rim, Flame, Head;
            internal readonly bool Dark;

            internal MeteorReadyParticles(Transform node, Material material, Mesh mesh, int count, bool dark)
            {
                Node = node;
                Material = material;
                Mesh = mesh;
                Dark = dark;
                Vertices = new Vector3[count];
                Colors = new Color32[count];
                Rim = dark ? DarkMeteorEdge : new Color(0.94f, .055f, 0.008f);
                Flame = dark ? DarkMeteorViolet : new Color(1f, 0.36f, 0.039f);
                Head = dark ? DarkMeteorHighlight : new Color(1f, 0.94f, 0.72f);
            }
        }

        private sealed partial class MeteorReadyVisual
        {
            /// <summary>
            /// Tau is 2π as a float. The 97-point loops run from angle 0 to Tau, so their first and
            /// last points coincide and each loop closes.
            /// </summary>
            private const float Tau = 6.28318548f;
            private const int RibbonSamples = 56;
            /// <summary>
            /// Each orbit writes two ribbon layers: layer 0 is the main streak, and layer 1 is a
            /// thinner, shorter, slightly wider companion.
            /// </summary>
            private const int RibbonsPerOrbit = 2;
            private readonly GameObject root;
            private readonly LineRenderer[] guides = new LineRenderer[Orbits.Length];
            private readonly LineRenderer[] glows = new LineRenderer[Orbits.Length];
            private readonly LineRenderer axis;
            private readonly LineRenderer[,] caps = new LineRenderer[2, 4];
            private readonly Material ink, halo, filament;
            private readonly Mesh ribbonMesh;
            /// <summary>
            /// One slot per ribbon vertex, laid out as ((orbit × 2 + layer) × RibbonSamples +
            /// sample) × RibbonProfile.Length + profile slot. WriteRibbon and MakeRibbonMesh both
            /// depend on this layout.
            /// </summary>
            private readonly Vector3[] ribbonVertices = new Vector3[Orbits.Length * 2 * RibbonSamples * RibbonProfile.Length];
            private readonly Color32[] ribbonColors = new Color32[Orbits.Length * 2 * RibbonSamples * RibbonProfile.Length];
            private readonly Light light;
            /// <summary>
            /// These scratch buffers are overwritten by each stroke within a Draw. Arc matches
            /// RibbonSamples, and diamond repeats its first point as its fifth to close the
            /// outline.
            /// </summary>
            private readonly Vector3[] full = new Vector3[97], arc = new Vector3[RibbonSamples], diamond = new Vector3[5], shaft = new Vector3[2];
            private readonly bool dark;
            private readonly Color edge, energy, hot;
            private readonly MeteorReadyParticles particles;
            private readonly MeteorReadyAccents accents;
            /// <summary>
            /// Begin sets these values and Draw reads them. Draw measures age from started, and all
            /// geometry is built around center and frame.
            /// </summary>
            private Vector3 center;
            private Quaternion frame;
            private float baseSize, started;

            /// <summary>
            /// Builds the whole display inactive, under the plugin's transform. The three materials
            /// get render queues 3007 for halo, 3008 for filament and 3010 for ink, so glows draw
            /// first and the ink ribbon mesh draws last. The dark flag fixes the colours for the
            /// object's lifetime.
            /// </summary>
            public MeteorReadyVisual(ClassModPlugin plugin, Material glowSource, Material inkSource, bool dark)
            {
                // Line attaches to the root field, so root must already exist before the first
                // call. It is created a few lines below, before any Line call.
                LineRenderer Line(string label, Material material)
                {
                    LineRenderer result = NewEnergyLine(root.transform, material, 0.02f);
                    result.name = label;
                    result.useWorldSpace = true;
                    return result;
                }
                this.dark = dark;
                edge = dark ? DarkMeteorEdge : new Color(.92f, 0.065f, .006f);
                energy = dark ? DarkMeteorViolet : new Color(1f, 0.38f, 0.023f);
                hot = dark ? DarkMeteorHighlight : new Color(1f, 0.96f, 0.72f);
                root = new GameObject("Meteor ready orbits");
                // Stays hidden until Draw or SetVisible turns it on.
                root.SetActive(false);
                root.transform.SetParent(plugin.transform, false);
                ink = new Material(inkSource) { renderQueue = 3010 };
                // Filament uses the ink shader copy but borrows the glow material's texture.
                filament = new Material(inkSource) { mainTexture = glowSource.mainTexture, renderQueue = 3008 };
                halo = new Material(glowSource) { renderQueue = 3007 };
                // Width is zero at both ends and peaks near 90% of the length, so lines using it
                // taper in and thicken toward their end.
                AnimationCurve glowProfile = new AnimationCurve(new Keyframe(0, 0), new Keyframe(0.26f, 0.52f),
                    new Keyframe(0.72f, .92f), new Keyframe(0.9f, 1), new Keyframe(1, 0));
                for (int i = 0; i < Orbits.Length; i++)
                {
                    guides[i] = Line("Fine orbital filament", filament);
                    glows[i] = Line("Narrow orbit glow", halo); glows[i].widthCurve = glowProfile;
                }

                // Per cap, slot 0 is the outer ring, slot 1 the inner ring, slot 2 the moving arc
                // (given the tapered profile) and slot 3 the diamond, as DrawSeals uses them.
                for (int cap = 0; cap < 2; cap++)
                    for (int part = 0; part < caps.GetLength(1); part++)
                    {
                        caps[cap, part] = Line("Meteor focus seal", filament);
                        if (part == 2) caps[cap, part].widthCurve = glowProfile;
                    }
                axis = Line("Meteor focus axis", filament);
                ((Renderer)root.AddComponent<MeshRenderer>()).sharedMaterial = ink;
                ((Renderer)root.GetComponent<MeshRenderer>()).shadowCastingMode = ShadowCastingMode.Off;
                ((Renderer)root.GetComponent<MeshRenderer>()).receiveShadows = false;
                // Field initialisers run before this body, so the vertex and colour arrays already
                // exist when the mesh is built from them.
                ribbonMesh = MakeRibbonMesh();
                root.AddComponent<MeshFilter>().sharedMesh = ribbonMesh;
                particles = plugin.CreateMeteorReadyParticles(root.transform, dark);
                accents = plugin.CreateMeteorReadyAccents(root.transform);
                GameObject lamp = new GameObject("Meteor charge light");
                lamp.transform.SetParent(root.transform, false);
                (light = NewFireDartLight(lamp, 3.6f, dark)).renderMode = LightRenderMode.ForcePixel;
                // Replaces the colour set inside NewFireDartLight with this effect's own orange or
                // violet.
                light.color = dark ? new Color(0.55f, 0.025f, 1f) : new Color(1f, .22f, 0.032f);
            }

            public bool Visible { get { return root.activeSelf; } }

            /// <summary>
            /// Must be called before Draw. It resets the clock so age counts from now and places
            /// root at the centre, because ribbon vertices are written as offsets from that centre.
            /// </summary>
            public void Begin(Vector3 position, Quaternion orientation, float size, float now)
            { center = position; frame = orientation; baseSize = size; started = now; root.transform.position = center; }

            /// <summary>
            /// Calls SetActive only on an actual change.
            /// </summary>
            public void SetVisible(bool visible) { if (Visible != visible) root.SetActive(visible); }

            /// <summary>
            /// Ignition eases from 0 to 1 over 0.12 s, and size grows from 66% to 100% of baseSize
            /// over 0.21 s. At age 0.06, ignition is 0.5 and size is about 73%. Each orbit draws a
            /// full guide loop, a glowing trailing arc and two ribbon layers, and orbit 1 also
            /// places the light. The seals, mesh upload, accents and particles follow.
            /// </summary>
            public void Draw(float now, Vector3 eye)
            {
                float age = Mathf.Max(0f, now - started);
                float ignition = Mathf.SmoothStep(0f, 1f, age / 0.12f);
                float size = baseSize * Mathf.SmoothStep(0.66f, 1f, age / 0.21f);
                Vector3 up = frame * Vector3.up;
                Vector3 right = frame * Vector3.right;
                for (int i = 0; i < Orbits.Length; i++)
                {
                    var (tiltOffset, phase, radiusScale, spin, strength) = Orbits[i];
                    // Tilt wobbles ±9 degrees around the orbit's own offset. Even orbits turn at
                    // +39 degrees per second and odd ones at -51, so neighbours counter-rotate.
                    float precession = tiltOffset + 9f * Mathf.Sin(age * (1.7f + i * 0.08f) + i);
                    float rotation = phase + age * (i % 2 == 0 ? 39f : -51f);
                    Quaternion tilt = frame * Quaternion.AngleAxis(rotation, Vector3.up) * Quaternion.AngleAxis(precession, Vector3.right);
                    // RotorAngle is in radians and marks the head of this orbit's moving arc. The
                    // per-index term staggers the orbits' starting heads.
                    float rotorAngle = age * spin + i * 2.399963f;
                    // The arc length in radians ranges from 2.6 to 3.71, depending on i % 4. Its
                    // sign follows spin, so the arc always trails behind its head.
                    float reach = Mathf.Sign(spin) * (2.6f + i % 4 * 0.37f);
                    float gain = ignition * strength;
                    float radius = size * radiusScale;

                    for (int point = 0; point < full.Length; point++)
                        full[point] = OrbitPoint(tilt, up, radius, Tau * point / (full.Length - 1f), age, i);
                    // Orbits 0 to 5 get thicker guide lines than later ones.
                    Stroke(guides[i], full, size * (i < 6 ? 0.016f : 0.011f), edge, gain * 0.63f);

                    // The fraction runs from -1 to 0, so the points sweep from rotorAngle - reach
                    // up to the head at rotorAngle, and the last element is the head.
                    for (int point = 0; point < arc.Length; point++)
                        arc[point] = OrbitPoint(tilt, up, radius, rotorAngle + (point / (arc.Length - 1f) - 1f) * reach, age, i);
                    Stroke(glows[i], arc, size * (i < 6 ? 0.121f : 0.076f) * (dark ? 0.72f : 1f), energy, gain * (dark ? 0.39f : 0.54f));
                    WriteRibbon(i, 0, tilt, up, radius, rotorAngle, reach, age, size, gain, eye);
                    // The second layer leads the first by 1.42 to 1.70 radians in the spin
                    // direction, with 48% of the reach and 75% of the gain.
                    WriteRibbon(i, 1, tilt, up, radius, rotorAngle + Mathf.Sign(spin) * (1.42f + .14f * (i % 3)),
                        reach * 0.48f, age, size, gain * 0.75f, eye);

                    // Only orbit 1 moves and tunes the light, so Orbits needs at least two entries
                    // for the light to follow the effect.
                    if (i == 1)
                    {
                        ((Component)light).transform.position = Vector3.Lerp(center, arc[arc.Length - 1], 0.45f);
                        // Flickers between 2.38 and 3.22 times ignition, dimmed to 62% in dark
                        // mode.
                        light.intensity = ignition * (2.8f + .42f * Mathf.Sin(age * 15f)) * (dark ? .62f : 1f);
                        light.range = (2.2f + size * 1.42f) * (dark ? .84f : 1f);
                    }
                }

                DrawSeals(size, age, ignition, up, right);
                // Skipping bounds recalculation keeps the fixed bounds set in MakeRibbonMesh.
                ribbonMesh.SetVertices(ribbonVertices, 0, ribbonVertices.Length, MeshUpdateFlags.DontRecalculateBounds);
                ribbonMesh.SetColors(ribbonColors);
                ClassModPlugin.UpdateMeteorReadyAccents(accents, frame, size, age, ignition, dark);
                ClassModPlugin.UpdateMeteorReadyParticles(particles, frame, size, age, ignition, eye);
                // Shown only after every buffer has been written for this frame.
                SetVisible(true);
            }

            /// <summary>
            /// The gain argument is the ignition value from Draw. The top cap (sense 1) sits 0.96 ×
            /// size above the centre and the bottom cap 0.86 × size below it. Each is tilted 8
            /// degrees in opposite directions.
            /// </summary>
            private void DrawSeals(float size, float age, float gain, Vector3 up, Vector3 right)
            {
                for (int cap = 0; cap < 2; cap++)
                {
                    float sense = cap == 0 ? 1f : -1f;
                    // This local shadows the field inside the loop, so the field is reached
                    // through this.center. The axis code after the loop uses the field again.
                    Vector3 center = this.center + up * (sense * size * (cap == 0 ? 0.96f : 0.86f));
                    Quaternion tilt = frame * Quaternion.Euler(-8f * sense, 0f, 0f);
                    Vector3 capPoint(float angle, float radius) => center + tilt * new Vector3(
                        Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                    // The outer ring (radius 0.46 × size, energy colour) is thicker and stronger
                    // than the inner one (radius 0.386 × size, edge colour), at 0.84 against 0.48
                    // of gain.
                    for (int ring = 0; ring < 2; ring++)
                    {
                        float radius = size * (0.46f - ring * 0.074f);
                        for (int point = 0; point < full.Length; point++) full[point] = capPoint(Tau * point / (full.Length - 1f), radius);
                        Stroke(caps[cap, ring], full, size * (ring == 0 ? 0.022f : 0.01f), ring == 0 ? energy : edge, gain * (.84f - 0.36f * ring));
                    }
                    // The arc spans 2.37 radians on the outer ring and advances 7.4 radians per
                    // second. Sense makes the top and bottom arcs turn in opposite directions.
                    for (int point = 0; point < arc.Length; point++) arc[point] = capPoint(sense * (age * 7.4f + point / (arc.Length - 1f) * 2.37f), size * 0.46f);
                    Stroke(caps[cap, 2], arc, size * 0.034f, hot, gain);
                    // Stroke set both ends to hot, so replacing only the start colour in dark mode
                    // fades the arc from energy to hot along its length.
                    if (dark) { var c = energy; c.a = gain * 0.68f; caps[cap, 2].startColor = c; }

                    // A diamond 0.15 × size tall and 0.084 × size wide, shifted outward from each
                    // cap. Its alpha pulses between 0.54 and 1.0 of gain.
                    Vector3 apex = center + up * (sense * size * 0.082f);
                    diamond[0] = diamond[4] = apex + up * (size * 0.075f);
                    diamond[1] = apex + right * (size * 0.042f);
                    diamond[2] = apex - up * (size * 0.075f);
                    diamond[3] = apex - right * (size * 0.042f);
                    Stroke(caps[cap, 3], diamond, size * 0.019f, hot, gain * (.77f + 0.23f * Mathf.Sin(age * 9f + cap)));
                }
                // The axis runs from 1.01 × size below the field centre to 1.12 × size above it,
                // at 45% of gain.
                shaft[0] = center - up * (size * 1.01f);
                shaft[1] = center + up * (size * 1.12f);
                Stroke(axis, shaft, size * 0.01f, edge, gain * 0.45f);
            }

            /// <summary>
            /// Fills RibbonSamples cross-sections of RibbonProfile.Length vertices each, starting
            /// at this stream's slice. For example, orbit 2, layer 1 starts at (2 × 2 + 1) × 56 × P
            /// = 280P, where P is the profile length.
            /// </summary>
            private void WriteRibbon(int orbit, int layer, Quaternion tilt, Vector3 up, float radius,
                float phase, float reach, float age, float size, float strength, Vector3 eye)
            {
                int profile = RibbonProfile.Length;
                int stream = (orbit * RibbonsPerOrbit + layer) * RibbonSamples * profile;
                // Layer 1 is pushed 4.6% further out from the centre, so it does not overlap layer
                // 0.
                float spread = layer == 0 ? 0f : 0.046f;
                float width = size * (layer == 1 ? 0.025f : orbit < 6 ? .055f : 0.039f);
                for (int point = 0; point < RibbonSamples; point++)
                {
                    float t = point / (RibbonSamples - 1f);
                    float angle = phase + (t - 1f) * reach;
                    Vector3 position = OrbitPoint(tilt, up, radius, angle, age, orbit, spread);
                    // A central difference over ±0.024 radians approximates the path direction at
                    // this sample.
                    Vector3 tangent = OrbitPoint(tilt, up, radius, angle + 0.024f, age, orbit, spread)
                        - OrbitPoint(tilt, up, radius, angle - 0.024f, age, orbit, spread);
                    // The side vector is perpendicular to both the path and the view direction, so
                    // the strip faces the camera. If TryNormalize fails, it falls back to a side
                    // perpendicular to the tangent and up.
                    Vector3 side = Vector3.Cross(tangent, eye - position);
                    if (!ClassModPlugin.TryNormalize(ref side)) side = Vector3.Cross(tangent, up).normalized;
                    // Alpha rises from 0 at the tail to 1 by t = 0.28, and falls back to 0 over
                    // the last 8.5%. For example, t = 0.14 gives an emergence of 0.5.
                    float emergence = Mathf.SmoothStep(0f, 1f, t / .28f);
                    float dissolve = Mathf.SmoothStep(0f, 1f, (1f - t) / 0.085f);
                    float guttering = 0.89f + 0.11f * Mathf.Sin(angle * 8f - age * 14f + orbit);
                    // Width starts at 24% of the base at the tail, grows with sqrt(t), and pinches
                    // to zero at the head because dissolve is 0 at t = 1. It ripples by ±11%.
                    float taper = width * (0.24f + 0.76f * Mathf.Sqrt(t)) * Mathf.Sqrt(dissolve) * guttering;
                    float glow = strength * emergence * dissolve;
                    Color filament = Color.Lerp(edge, energy, .28f + t * .65f);
                    // Dark mode heats cubically from 0.19 to 1 toward the head, and fire mode
                    // linearly from 0.6 to 1.
                    float heat = dark ? 0.19f + 0.81f * t * t * t : 0.6f + t * 0.4f;
                    Color coreColor = Color.Lerp(energy, hot, heat);
                    int vertexBase = stream + point * profile;
                    for (int sample = 0; sample < profile; sample++)
                    {
                        var (offset, alpha, blend) = RibbonProfile[sample];
                        int index = vertexBase + sample;
                        // Written relative to the centre, because the mesh is drawn from root,
                        // which Begin placed there.
                        ribbonVertices[index] = position - center + side * (taper * offset);
                        // Squaring the blend in dark mode keeps more of the filament colour before
                        // it shifts to the core colour.
                        Color vertex = Color.Lerp(filament, coreColor, dark ? blend * blend : blend);
                        vertex.a = glow * alpha;
                        ribbonColors[index] = vertex;
                    }
                }
            }

            /// <summary>
            /// Joins each sample's cross-section to the next one with two triangles per strip. With
            /// a = (stream × 56 + point) × P + strip, a + 1 is the neighbour slot and a + P is the
            /// same slot on the next sample. The profile needs at least two entries for any
            /// triangles to exist.
            /// </summary>
            private Mesh MakeRibbonMesh()
            {
                int profile = RibbonProfile.Length;
                int streams = Orbits.Length * RibbonsPerOrbit;
                int[] triangles = new int[streams * (RibbonSamples - 1) * (profile - 1) * 6];
                int cursor = 0;
                for (int stream = 0; stream < streams; stream++)
                    for (int point = 0; point < RibbonSamples - 1; point++)
                        for (int strip = 0; strip < profile - 1; strip++)
                        {
                            int a = (stream * RibbonSamples + point) * profile + strip;
                            triangles[cursor++] = a;
                            triangles[cursor++] = a + 1;
                            triangles[cursor++] = a + profile;
                            triangles[cursor++] = a + 1;
                            triangles[cursor++] = a + profile + 1;
                            triangles[cursor++] = a + profile;
                        }

                Mesh mesh = new Mesh { name = "Feathered meteor plasma ribbons" };
                // Marks the mesh as frequently updated, because Draw rewrites its vertices and
                // colours every frame.
                mesh.MarkDynamic();
                mesh.vertices = ribbonVertices;
                mesh.colors32 = ribbonColors;
                mesh.triangles = triangles;
                // A fixed 4.5-unit cube around root. Draw skips bounds recalculation, so culling
                // always uses this box.
                mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 4.5f);
                return mesh;
            }

            /// <summary>
            /// A slightly squashed circle (z at 93%) with a ±2.2% six-lobed radial ripple and a
            /// three-lobed vertical ripple of 4.1% of radius. Both ripples move with age. The point
            /// is rotated by tilt, then 24% of its height along up is removed, flattening every
            /// orbit toward the frame's plane.
            /// </summary>
            private Vector3 OrbitPoint(Quaternion tilt, Vector3 up, float radius, float angle, float age, int orbit, float spread = 0f)
            {
                float twist = radius * (1f + spread + 0.022f * Mathf.Sin(angle * 6f - age * 11f + orbit));
                Vector3 rim = new Vector3(Mathf.Cos(angle) * twist, radius * 0.041f * Mathf.Sin(angle * 3f + age * 7f + orbit), Mathf.Sin(angle) * twist * 0.93f);
                Vector3 point = tilt * rim;
                return center + point - up * (Vector3.Dot(point, up) * 0.24f);
            }

            /// <summary>
            /// Lines whose gain is 0.005 or less are disabled and left untouched, so their old
            /// positions remain. Otherwise both ends get the same colour, with alpha set to the
            /// clamped gain.
            /// </summary>
            private static void Stroke(LineRenderer line, Vector3[] points, float width, Color color, float gain)
            {
                ((Renderer)line).enabled = gain > 0.005f;
                if (!((Renderer)line).enabled) return;
                line.widthMultiplier = width;
                color.a = Mathf.Clamp01(gain);
                line.startColor = line.endColor = color;
                line.positionCount = points.Length;
                line.SetPositions(points);
            }
        }
    }
}
