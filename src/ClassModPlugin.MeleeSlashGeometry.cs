/*
 * Builds and animates the pieces of a melee dash slash effect: a crescent mesh and filament lines
 * for the opening swing, red floor cuts along the dash route, streaks trailing the moving body,
 * inward-spiralling pull strokes, and the slash particle emitters. The Build methods create
 * renderers, mostly disabled, and store them on a MeleeSlashVisual. The Draw and Update methods
 * take dash age and progress each time they run, then switch those renderers on or off, move their
 * points and fade them. Route-based drawing reads DashRoute.Points together with the cumulative
 * distances in DashRoute.Travel. It treats any segment with almost no horizontal length as a break
 * between separate sections. The trace material and its mask texture are cached on the plugin and
 * destroyed by ReleaseMeleeSlashTraceMaterial.
 */
using BepInEx;
using Photon.Realtime;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RepoClassMod;

public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
{
    /// <summary>
    /// Each stroke waits until pullProgress passes its Delay, then sweeps forward while spiralling
    /// inward from three times its Radius to a fixed 0.34. Its halo follows the same points at
    /// lower strength.
    /// </summary>
    private void UpdateMeleePullDashVortex(MeleePullDashVortex vortex, float pullProgress, float fade)
    {
        foreach (PullVortexStroke stroke in vortex.Strokes)
        {
            // Maps the progress left after the delay onto 0..1, for example Delay 0.2 and progress
            // 0.6 give 0.4 / 0.8 = 0.5.
            float reveal = Mathf.Clamp01((pullProgress - stroke.Delay) / (1f - stroke.Delay));
            // SmoothStep here blends from 0.26 to 1 over the first 0.09 of progress past the
            // delay, so appear never drops below 0.26.
            float appear = Mathf.SmoothStep(0.26f, 1f, (pullProgress - stroke.Delay) / 0.09f);
            float visibility = fade * stroke.Gain * appear;
            // Because appear bottoms out at 0.26 rather than 0, the explicit Delay check is what
            // keeps a stroke hidden before its turn.
            bool visible = pullProgress >= stroke.Delay && visibility > 0.01f;
            stroke.Core.enabled = visible;
            if (stroke.Halo) stroke.Halo.enabled = visible;
            if (!visible) continue;

            float inward = Mathf.SmoothStep(0f, 1f, reveal);
            float arcRadius = Mathf.Lerp(3f * stroke.Radius, 0.34f, inward);
            float height = Mathf.Lerp(stroke.Height, 0.07f, inward);
            // The head angle speeds up quadratically, gaining 3.85 + 1.85 = 5.7 radians by the
            // time reveal reaches 1.
            float head = stroke.StartAngle + 3.85f * reveal + 1.85f * reveal * reveal;
            float arcLength = stroke.Arc * Mathf.Lerp(1f, 0.57f, inward);
            for (int point = 0; point < stroke.Points.Length; point++)
            {
                // Fraction 0 is the tail at angle head minus arcLength, and fraction 1 is the head
                // itself.
                float fraction = point / (float)(stroke.Points.Length - 1);
                float angle = head - arcLength * (1f - fraction);
                // Radius narrows from 1.05x at the tail to 0.75x at the head, plus a sine wobble
                // of up to 6.5%.
                float pointRadius = arcRadius * (1.05f - 0.30f * fraction + 0.065f * Mathf.Sin(angle * 1.7f));
                // The height wobble fades out as the stroke closes inward, and 0.04 keeps every
                // point above the floor.
                float pointHeight = Mathf.Max(0.04f, height * (1.16f - 0.50f * fraction) + 0.075f * (1f - inward) * Mathf.Sin(angle * 2.1f + stroke.StartAngle));
                stroke.Points[point] = new Vector3(Mathf.Cos(angle) * pointRadius, pointHeight, Mathf.Sin(angle) * pointRadius);
            }
            UpdateEnergyLine(stroke.Core, stroke.Points, visibility);
            if (stroke.Halo) UpdateEnergyLine(stroke.Halo, stroke.Points, visibility * 0.47f);
        }

    }

    /// <summary>
    /// Creates one core line, plus an optional halo, for each slot in trail.Lines, taking width and
    /// tone from the SlashBodyStreaks entry with the same index. All of them start disabled, and
    /// DrawSlashBodyTrail enables and positions them.
    /// </summary>
    private void BuildSlashBodyTrail(MeleeSlashVisual visual)
    {
        MeleeSlashBodyTrail trail = new();
        Transform parent = MeleeNode(visual.Root.transform, "Moving body slash streaks");
        // Falls back to the guard streak material, and then to the line's own material, when the
        // preferred ones are unavailable.
        Material slimStreak = EffectHaloMaterial() ?? TankGuardStreakMaterial();
        Material traceMaterial = MeleeSlashTraceMaterial() ?? slimStreak;
        AnimationCurve taper = new AnimationCurve(new Keyframe(0f, 0.02f), new Keyframe(0.37f, 0.26f), new Keyframe(0.76f, 1f), new Keyframe(1f, 0.03f));
        for (int index = 0; index < trail.Lines.Length; index++)
        {
            (_, _, _, _, float width, _, float tone) = SlashBodyStreaks[index];
            LineRenderer core = MeleeLine(parent, width * SlashBodyCoreFeatherScale, trail.SamplePoints);
            // energy is the same renderer as core, so the material set on the next line lands on
            // the core.
            LineRenderer energy = core;
            // Tones below 0.6 get the slim streak material; the gradient's end colour moves from
            // coral toward white as tone rises.
            energy.sharedMaterial = (tone < 0.6f ? slimStreak : traceMaterial) ?? core.sharedMaterial;
            core.sortingOrder = 2;
            SetEnergyGradient(core, taper, SlashRed, Color.Lerp(SlashCoral, SlashWhite, tone));
            core.shadowCastingMode = ShadowCastingMode.Off;
            core.receiveShadows = false;
            // The halo may be missing, so each use of it is guarded; it sorts at 1, behind the
            // core at 2.
            LineRenderer halo = AddEffectHalo(core, trail.SamplePoints, 2.8378377f);
            core.enabled = false;
            if (halo)
            {
                SetEnergyGradient(halo, taper, SlashRed, SlashRed);
                halo.sortingOrder = 1;
                halo.enabled = false;
            }
            trail.Lines[index] = (core, halo);
        }
        visual.BodyTrail = trail;
    }

    /// <summary>
    /// Each streak covers a span of route distance behind the body and never reaches back past the
    /// latest vertical reset. After the dash completes, the streaks shorten and fade together.
    /// </summary>
    private void DrawSlashBodyTrail(MeleeSlashVisual visual, float dashAge, float progress)
    {
        MeleeSlashBodyTrail trail = visual.BodyTrail;
        if (trail is null) return;
        // A negative StoppedAt means the dash is still moving; the first call that sees progress
        // at 1 records the age at which it stopped.
        if (progress >= 1f && trail.StoppedAt < 0f) trail.StoppedAt = dashAge;
        float releaseAge = trail.StoppedAt < 0f ? 0f : Mathf.Max(0f, dashAge - trail.StoppedAt);
        // The completed trace owns the linger; these are fading echoes, not another fixed streak layer.
        float trailStrength = 1f - Mathf.SmoothStep(0f, 1f, releaseAge / 0.18f);
        float travel = progress * visual.Route.Total;
        float lowerBound = travel;
        // lowerBound is overwritten with the start of the current horizontal section. It keeps the
        // travel value only when the cheaper checks fail first, and in that case hasTravel is
        // false anyway.
        bool hasTravel = travel > 0f && trailStrength > 0.005f && TryGetSlashBodyTrailSection(visual.Route, travel, out lowerBound);
        // Horizontal side vector perpendicular to the aim, used for each streak's screenX spacing.
        Vector3 right = Vector3.Cross(Vector3.up, visual.Aim);
        Vector3 origin = visual.Root.transform.position;
        for (int index = 0; index < trail.Lines.Length; index++)
        {
            (float yOffset, float screenX, float behind, float release, _, float gain, _) = SlashBodyStreaks[index];
            (LineRenderer core, LineRenderer halo) = trail.Lines[index];
            float head = travel - behind;
            // The tail trails the head by the release length, which shrinks to 63% as the trail
            // fades, and is clamped at lowerBound. Example: travel 3, behind 0.2, release 1, full
            // strength, bound 0 gives head 2.8, tail 1.8, span 1.
            float releaseTravel = Mathf.Max(lowerBound, head - release * Mathf.Lerp(0.63f, 1f, trailStrength));
            float span = head - releaseTravel;
            // No temporal prologue: it starts at the body whenever its formation has space.
            bool draw = hasTravel && span > 0.04f;
            core.enabled = draw;
            if (halo) halo.enabled = draw;
            if (!draw) continue;
            Vector3 sideOffset = right * screenX + Vector3.up * yOffset;
            float visibility;
            for (int point = 0; point < trail.SamplePoints.Length; point++)
            {
                float fraction = point / (float)(trail.SamplePoints.Length - 1);
                float distanceBehind = Mathf.Lerp(releaseTravel, head, fraction);
                // Route.Position takes a normalized fraction of the total; subtracting the root
                // position makes the sample relative to the root before the side offset is added.
                trail.SamplePoints[point] = visual.Route.Position(distanceBehind / visual.Route.Total) - origin + sideOffset;
            }
            // Streaks also ramp in by length, reaching full visibility once their span is 0.38 or
            // more.
            visibility = gain * trailStrength * Mathf.SmoothStep(0f, 1f, span / 0.38f);
            UpdateEnergyLine(core, trail.SamplePoints, visibility);
            if (halo) UpdateEnergyLine(halo, trail.SamplePoints, visibility * 0.72f);
        }
    }
    /// <summary>
    /// Walks the route segments and treats any segment whose squared horizontal length is at most
    /// 1e-7 as a vertical reset. It returns false while travel lies inside such a segment;
    /// otherwise start becomes the cumulative Travel at the end of the last reset before travel.
    /// For example, with a reset ending at Travel 4 and travel 5, start is 4. If travel lies past
    /// the final point, it succeeds only when that reset ends before the total length.
    /// </summary>
    private static bool TryGetSlashBodyTrailSection(DashRoute route, float travel, out float start)
    {
        start = 0f;
        for (int point = 1; point < route.Points.Length; point++)
        {
            Vector3 run = route.Points[point] - route.Points[point - 1];
            bool vertical = run.x * run.x + run.z * run.z <= 1e-07f;
            if (travel < route.Travel[point]) return !vertical;
            if (vertical) start = route.Travel[point];
        }
        return start < route.Total;
    }

    /// <summary>
    /// Each visual gets its own copy of the cached crescent template, marked dynamic because
    /// DrawSlashOpening rewrites its vertex colours. The glow renderer shares that copy, so one
    /// reveal drives both renderers.
    /// </summary>
    private void BuildSlashOpening(MeleeSlashVisual visual)
    {
        // A real sequential reveal: the arc is pre-authored and exposed by baked erase
        // coordinates instead of translucent curtains being masked over it. Chained
        // dashes with different swing lengths expose exactly their own portion.
        Transform sweep = visual.Sweep = MeleeNode(visual.Root.transform, "Broad rising red slash");
        if (meleeVisualMaterial)
        {
            if (!meleeSlashMesh) meleeSlashMesh = BuildSlashCrescent();
            Mesh crescent = UnityEngine.Object.Instantiate(meleeSlashMesh);
            crescent.MarkDynamic();
            visual.Crescent = AddSlashOpeningRenderer(sweep, crescent, meleeVisualMaterial);
            MeshRenderer runeGlow = null;
            Material streakMaterial = TankGuardStreakMaterial();
            // The glow layer is added only when the streak material exists and uses a different
            // shader from the base material, and it sorts one step above the crescent.
            if (streakMaterial && streakMaterial.shader != meleeVisualMaterial.shader)
            {
                runeGlow = AddSlashOpeningRenderer(MeleeNode(sweep, "Red light on the opening blade"), crescent, streakMaterial);
                runeGlow.sortingOrder = visual.Crescent.sortingOrder + 1;
            }
            visual.OpeningMesh = new SlashOpeningMesh(crescent, runeGlow);
        }

        // One thin streak per blade band, revealed along the same sweep.
        AddSlashOpeningFilament(visual, 0.01f, 0.48f, -0.58f, 0.1f, 0.012f, 0.58f);
        AddSlashOpeningFilament(visual, 0.08f, 0.61f, 0.15f, -0.05f, 0.01f, 0.63f);
        AddSlashOpeningFilament(visual, 0.18f, 0.62f, -0.32f, 0.25f, 0.010f, 0.47f);
        AddSlashOpeningFilament(visual, 0.27f, 0.79f, -0.74f, 0.29f, 0.014f, 0.58f);
        AddSlashOpeningFilament(visual, 0.42f, 0.80f, -0.52f, 0.39f, 0.008f, 0.44f);
        AddSlashOpeningFilament(visual, 0.47f, 0.99f, -0.30f, 0.14f, 0.013f, 0.65f);
        AddSlashOpeningFilament(visual, 0.58f, 1f, -0.65f, 0.13f, 0.008f, 0.48f);
        AddSlashOpeningFilament(visual, 0.64f, 0.96f, 0.13f, -0.095f, 0.009f, 0.52f);
    }

    /// <summary>
    /// Attaches the mesh and material to the node's own GameObject, with shadows off.
    /// </summary>
    private static MeshRenderer AddSlashOpeningRenderer(Transform node, Mesh mesh, Material material)
    {
        node.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = node.gameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return renderer;
    }

    /// <summary>
    /// Reveals the opening crescent by scaling each vertex's authored alpha according to how far
    /// progress has moved past that vertex's stored progress coordinate. It also reveals each
    /// filament partly along its own sweep window.
    /// </summary>
    private void DrawSlashOpening(MeleeSlashVisual visual, float progress, float alpha)
    {
        progress = Mathf.Clamp01(progress);
        SlashOpeningMesh mesh = visual.OpeningMesh;
        if (mesh is not null)
        {
            // Drawn caches the last progress used, so the per-vertex colour rewrite is skipped
            // when progress hasn't changed.
            if (mesh.Drawn != progress)
            {
                // The erase field is baked along actual arc time, so the mesh can simply reveal
                // the exact distance travelled instead of stamping translucent black over itself.
                float reveal = Mathf.Clamp01(progress) * 1.065f;
                for (int i = 0; i < mesh.Authored.Length; i++)
                {
                    Color32 color = mesh.Authored[i];
                    float local = Mathf.SmoothStep(0f, 1f, (reveal - mesh.ProgressUv[i].x) / 0.065f);
                    // Rounds the scaled alpha, for example authored 200 at ramp 0.5 becomes 100.
                    color.a = (byte)(color.a * local + 0.5f);
                    mesh.Revealed[i] = color;
                }
                mesh.Mesh.SetColors(mesh.Revealed);
                mesh.Drawn = progress;
            }
            // Tinting runs on every call, even when the reveal is cached, so alpha changes still
            // show.
            TintRune(visual.Crescent, Color.white, alpha);
            TintRune(mesh.Glow, new Color(1f, 0.31f, .22f), alpha * 0.29f);
        }

        foreach ((LineRenderer core, LineRenderer halo, Vector3[] points, float from, float to, float gain) in visual.SweepFilaments)
        {
            // InverseLerp clamps, so local is 0 before the filament's start time and 1 after its
            // end; visibility peaks once local reaches 0.14.
            float local = Mathf.InverseLerp(from, to, progress);
            float visibility = alpha * gain * Mathf.SmoothStep(0f, 1f, local / 0.14f);
            bool draw = visibility > 0.004f;
            core.enabled = draw;
            if (halo) halo.enabled = draw;
            if (!draw) continue;
            DrawSlashOpeningFilament(core, points, local);
            if (halo) DrawSlashOpeningFilament(halo, points, local);
            PaintSlashTrace(core, visibility, true);
        }
    }

    /// <summary>
    /// Shows the first draw fraction of a polyline: all whole points up to the cut, plus one point
    /// interpolated toward the next.
    /// </summary>
    private static void DrawSlashOpeningFilament(LineRenderer line, Vector3[] points, float draw)
    {
        int last = points.Length - 1;
        if (draw >= 1f)
        {
            // When the count already matches, an earlier partial call left the last position
            // interpolated, so only that point needs to be reset to its exact value.
            if (line.positionCount != points.Length)
            {
                line.positionCount = points.Length;
                line.SetPositions(points);
            }
            else
            {
                line.SetPosition(last, points[last]);
            }
            return;
        }
        float wanted = draw * last;
        // Example with 37 points (last 36) and draw 0.5: wanted 18, previous 18, 20 positions, the
        // final one at points[18]. The Min keeps previous + 1 within the array when draw is just
        // below 1.
        int previous = Mathf.Min(Mathf.FloorToInt(wanted), last - 1);
        line.positionCount = previous + 2;
        for (int point = 0; point <= previous; point++) line.SetPosition(point, points[point]);
        line.SetPosition(previous + 1, Vector3.Lerp(points[previous], points[previous + 1], wanted - previous));
    }

    /// <summary>
    /// Clears the reference before destroying the per-visual mesh copy, so later DrawSlashOpening
    /// calls skip the mesh branch. The cached template is left alone.
    /// </summary>
    private static void ReleaseSlashOpening(MeleeSlashVisual visual)
    {
        SlashOpeningMesh mesh = visual.OpeningMesh;
        if (mesh is null) return;
        visual.OpeningMesh = null;
        UnityEngine.Object.Destroy(mesh.Mesh);
    }

    /// <summary>
    /// Samples 37 points across sweep times from..to. The sine envelope is zero at both ends, so
    /// the radial wobble and the lift vanish at the endpoints. The stored tuple is what
    /// DrawSlashOpening iterates.
    /// </summary>
    private void AddSlashOpeningFilament(MeleeSlashVisual visual, float from, float to, float offset, float lift, float width, float gain)
    {
        Vector3[] points = new Vector3[37];
        for (int point = 0; point < points.Length; point++)
        {
            float progress = point / (float)(points.Length - 1);
            float time = Mathf.Lerp(from, to, progress);
            float envelope = Mathf.Sin(progress * Mathf.PI);
            points[point] = SlashSweepPoint(time,
                offset + 0.09f * envelope * Mathf.Sin(progress * 5.8f),
                lift * envelope + 0.046f * Mathf.Sin(time * 16));
        }
        LineRenderer core = MeleeLine(visual.Sweep, width, points);
        core.shadowCastingMode = ShadowCastingMode.Off;
        core.receiveShadows = false;
        // The width tapers to zero at both ends and is fullest just past the middle.
        core.widthCurve = new AnimationCurve(
            new Keyframe(0f, 0f), new Keyframe(0.27f, 0.88f), new Keyframe(0.57f, 1f), new Keyframe(1f, 0f));
        LineRenderer halo = AddEffectHalo(core, points, 5.2f);
        visual.SweepFilaments.Add((core, halo, points, from, to, gain));
    }

    /// <summary>
    /// Maps sweep time to a point on a flattened, forward-shifted ellipse. Only the angle uses the
    /// unclamped t; radius and height clamp it to 0..1. At t = 0 with no offset: angle -126
    /// degrees, radius 1.98, height 0.091 + 0.13 = 0.221.
    /// </summary>
    private static Vector3 SlashSweepPoint(float t, float offset = 0f, float height = 0f)
    {
        float eased = Mathf.Clamp01(t);
        // About 251 degrees: a nearly full low circle in the work/action plane.
        float angle = Mathf.LerpUnclamped(-126f, 125f, t) * Mathf.Deg2Rad;
        float radius = 1.98f + 0.29f * eased + .1f * Mathf.Sin(2.2f * eased) + offset;
        float pinchSpan = Mathf.Sin(eased * Mathf.PI);
        // Starts at the player, clears the floor early, then rises into a broad end.
        float height101 = 0.091f + 0.13f * Mathf.Pow(1f - eased, 3f) + 0.12f * eased + 1.58f * Mathf.Pow(eased, 2.46f) - 0.154f * pinchSpan * pinchSpan;
        // Same single line, pinched in the middle rather than repositioned into another band.
        float pinch = -offset * Mathf.Lerp(0.24f, 0.58f, eased);
        // z is scaled by 0.89 and shifted by 0.22, and height never falls below 0.036.
        return new Vector3(radius * Mathf.Sin(angle), Mathf.Max(0.036f, height101 + pinch + height), radius * Mathf.Cos(angle) * 0.89f + .22f);
    }

    /// <summary>
    /// Every band call appends to the same four lists through the shared scope, so everything
    /// builds one mesh with a single submesh. The list capacities only preallocate memory, and UV
    /// channel 0 carries the collected progress values.
    /// </summary>
    private static Mesh BuildSlashCrescent()
    {
        List<Vector3> positions = new List<Vector3>(1900);
        List<Color32> colors = new List<Color32>(1900);
        List<Vector2> progress = new List<Vector2>(1900);
        List<int> indices = new List<int>(9900);
        var scope = new SlashBandScope { positions = positions, colors = colors, progressUv = progress, indices = indices };
        AddSlashBands(OpeningBladeBands, 0f, 1f, 0f, 1f, 0f, 0f, false, 96, ref scope);
        AddSlashBands(OpeningVeilBands, 0.01f, 0.59f, -0.58f, 0.27f, 0.16f, 1.1f, true, 43, ref scope);
        AddSlashBands(OpeningVeilBands, 0.2f, 0.93f, -0.71f, 0.32f, 0.21f, 3f, true, 46, ref scope);
        AddSlashBands(OpeningVeilBands, 0.53f, 1f, -0.38f, 0.30f, 0.27f, 4.5f, true, 32, ref scope);
        Mesh mesh = new Mesh { name = "Swept red slash with a white blade and trailing veils" };
        mesh.SetVertices(positions);
        mesh.SetColors(colors);
        mesh.SetUVs(0, progress);
        mesh.SetTriangles(indices, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// The loop runs one past the last point so the final section gets flushed. Example: points
    /// 0..5 with a vertical step from 2 to 3 build traces 0..2 and 3..5, and the vertical step
    /// belongs to neither.
    /// </summary>
    private void BuildSlashGeometry(MeleeSlashVisual visual)
    {
        BuildSlashOpening(visual);
        Vector3[] points = visual.Route.Points;
        // Split at the certified reset so the navigation fold belongs to neither rendered section.
        int first = 0;
        for (int index = 1; index <= points.Length; index++)
        {
            if (index < points.Length)
            {
                Vector3 segment = points[index] - points[index - 1];
                if (segment.x * segment.x + segment.z * segment.z > 1e-07f) continue;
            }
            // A section is built only if it spans at least one segment.
            if (index - 1 > first) BuildSlashTrace(visual, first, index - 1);
            first = index;
        }
    }

    /// <summary>
    /// floorOffset lifts route points by SlashTraceHeight and subtracts the root position. The
    /// layers start as two copies of the start point and stay disabled until DrawSlashCut resizes
    /// and enables them.
    /// </summary>
    private void BuildSlashTrace(MeleeSlashVisual visual, int first, int last)
    {
        // The exact route, drawn on the floor in red; while the body is still in flight the
        // trace keeps pace with it and leaves a short live wake behind the motion.
        Vector3 floorOffset = Vector3.up * SlashTraceHeight - visual.Root.transform.position;
        Vector3 start = visual.Route.Points[first] + floorOffset;
        // A soft alpha mask over full-width route segments keeps edges smooth
        // against any floor finish.
        Material traceMaterial = MeleeSlashTraceMaterial();
        AnimationCurve taper = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.12f, 0.74f), new Keyframe(0.25f, 1f), new Keyframe(0.76f, 1f), new Keyframe(0.89f, 0.69f), new Keyframe(1f, 0f));
        LineRenderer Layer(string name, float layerWidth, int order)
        {
            LineRenderer layer = MeleeLine(visual.Root.transform, layerWidth, new[] { start, start });
            layer.gameObject.name = name;
            if (traceMaterial) layer.sharedMaterial = traceMaterial;
            layer.textureMode = LineTextureMode.Stretch;
            layer.widthCurve = taper;
            layer.sortingOrder = order;
            layer.shadowCastingMode = ShadowCastingMode.Off;
            layer.receiveShadows = false;
            layer.enabled = false;
            return layer;
        }
        LineRenderer highlight = Layer("White cut edge", 0.034f, 3);
        LineRenderer rim = Layer("Scarlet cut rim", 0.070f, 2);
        LineRenderer moving = Layer("Moving cut highlight", 0.049f, 4);
        // This layer replaces the shared taper with its own curve that peaks later.
        moving.widthCurve = new AnimationCurve(
            new Keyframe(0f, 0f), new Keyframe(0.42f, 0.7f), new Keyframe(0.74f, 1f), new Keyframe(1f, 0f));
        // The halo copies the white edge line and sorts beneath the other layers.
        LineRenderer halo = AddEffectHalo(highlight, new[] { start, start }, 5.6f);
        if (halo)
        {
            halo.sortingOrder = 1;
            halo.enabled = false;
        }
        visual.Traces.Add(new SlashCutTrace(first, last, floorOffset, highlight, rim, moving, halo));
    }

    /// <summary>
    /// Creates the mask texture and material on first use and caches them; it returns null when the
    /// base material can't be ensured.
    /// </summary>
    private Material MeleeSlashTraceMaterial()
    {
        if (meleeSlashTraceMaterial) return meleeSlashTraceMaterial;
        if (!EnsureMeleeVisualMaterial()) return null;
        Color32[] pixels = new Color32[128 * 64];
        // Generous core, extremely soft: keep fade wider at the route's linear ends too,
        // so floor interpolation cannot turn a zero circle-ends into a hard end-ring.
        for (int across = 0; across < 64; across++)
        {
            // center is 0 at the mid-row and 1 at both edge rows; rows within 0.34 of the middle
            // keep full weight, and row 0 gets weight 0.
            float center = Mathf.Abs((across / 63f) * 2f - 1f);
            float weight = 1f - Mathf.SmoothStep(0f, 1f, (center - 0.34f) / 0.66f);
            for (int along = 0; along < 128; along++)
            {
                float crosswise = along / 127f;
                // Alpha also fades over the first and last 15% along the length, so both ends of
                // the line are soft.
                float end = Mathf.SmoothStep(0f, 1f, Mathf.Min(crosswise, 1f - crosswise) / 0.15f);
                pixels[across * 128 + along] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(255f * weight * end));
            }
        }
        meleeSlashTraceMask = new Texture2D(128, 64, TextureFormat.RGBA32, true) { name = "Feathered cut line", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
        meleeSlashTraceMask.SetPixels32(pixels);
        // Builds mipmaps and then marks the texture non-readable.
        meleeSlashTraceMask.Apply(true, true);
        Material material = new Material(meleeVisualMaterial) { name = "Soft white and scarlet slash line", mainTexture = meleeSlashTraceMask };
        return meleeSlashTraceMaterial = material;
    }

    private void ReleaseMeleeSlashTraceMaterial()
    {
        if (meleeSlashTraceMaterial) UnityEngine.Object.Destroy(meleeSlashTraceMaterial);
        if (meleeSlashTraceMask) UnityEngine.Object.Destroy(meleeSlashTraceMask);
    }

    /// <summary>
    /// The floor cut starts its clock 0.16 s into the dash. Trace strength holds briefly and then
    /// fades over 0.27 s, while the white tip fades over 0.11 s. Example: dashAge 0.3 gives cutAge
    /// 0.14, so trace strength is about 0.61 and white is 0.
    /// </summary>
    private static void DrawSlashCut(MeleeSlashVisual visual, float dashAge, float progress)
    {
        DashRoute route = visual.Route;
        float travel = progress * route.Total;
        float cutAge = Mathf.Max(0f, dashAge - 0.16f);
        float traceStrength = 1f - Mathf.SmoothStep(0f, 1f, (cutAge - 0.025f) / 0.27f);
        float whiteStrength = 1f - Mathf.SmoothStep(0f, 1f, cutAge / 0.11f);
        foreach (SlashCutTrace stroke in visual.Traces)
        {
            float start = route.Travel[stroke.First];
            float end = route.Travel[stroke.Last];
            // A section appears once the body has passed its start distance.
            bool draw = travel > start && traceStrength > 0.003f;
            stroke.Core.enabled = stroke.Rim.enabled = draw;
            if (stroke.Halo) stroke.Halo.enabled = draw;
            // Keep only the wake of the body: a stroke the body finished long ago no longer
            // lingers, so the floor reads as one live cut instead of four streaks.
            bool drawHighlight = draw && whiteStrength > 0.003f && travel - end <= 0.002f;
            stroke.Highlight.enabled = drawHighlight;
            if (!draw) continue;
            // Clamped to the section end, so a finished section keeps its full length.
            float trailStart = Mathf.Min(travel, end);
            SampleSlashTrace(stroke, route, start, trailStart, stroke.Path);
            stroke.Core.SetPositions(stroke.Path);
            stroke.Rim.SetPositions(stroke.Path);
            if (stroke.Halo) stroke.Halo.SetPositions(stroke.Path);
            float appear = Mathf.SmoothStep(0f, 1f, (trailStart - start) / 0.24f);
            Color fadingWhite = SlashWhite;
            // The core uses strength squared, so it fades faster than the red rim and halo.
            fadingWhite.a = 0.93f * traceStrength * traceStrength * appear;
            stroke.Core.startColor = stroke.Core.endColor = fadingWhite;
            Color fadingRed = SlashRed;
            fadingRed.a = 0.91f * traceStrength * appear;
            stroke.Rim.startColor = stroke.Rim.endColor = fadingRed;
            if (stroke.Halo)
            {
                fadingRed.a = 0.88f * traceStrength * appear;
                stroke.Halo.startColor = stroke.Halo.endColor = fadingRed;
            }
            if (!drawHighlight) continue;
            // The highlight covers at most the last 1.2 units behind the body, going from
            // transparent coral at its tail to white at its tip.
            float tipStart = Mathf.Max(start, trailStart - 1.2f);
            SampleSlashTrace(stroke, route, tipStart, trailStart, stroke.Tip);
            stroke.Highlight.SetPositions(stroke.Tip);
            fadingWhite.a = 0.98f * whiteStrength * appear;
            stroke.Highlight.startColor = new Color(1f, 0.42f, 0.32f, 0f);
            stroke.Highlight.endColor = fadingWhite;
        }
    }

    /// <summary>
    /// Because sample distances increase from start to end, the segment index only moves forward.
    /// It stops at stroke.Last, and InverseLerp clamps distances beyond that segment to its
    /// endpoint.
    /// </summary>
    private static void SampleSlashTrace(SlashCutTrace stroke, DashRoute route, float start, float end, Vector3[] points)
    {
        int segment = stroke.First + 1;
        for (int index = 0; index < points.Length; index++)
        {
            float t = Mathf.Lerp(start, end, index / (float)(points.Length - 1));
            while (segment < stroke.Last && route.Travel[segment] < t) segment++;
            float local = Mathf.InverseLerp(route.Travel[segment - 1], route.Travel[segment], t);
            points[index] = Vector3.Lerp(route.Points[segment - 1], route.Points[segment], local) + stroke.Offset;
        }
    }

    /// <summary>
    /// Returns an empty set of particles when the fire material can't be ensured; the dust emitter
    /// is created only on request.
    /// </summary>
    private SlashParticles NewSlashParticles(Transform parent, bool dust)
    {
        SlashParticles particles = new SlashParticles();
        if (!EnsureFireMaterial()) return particles;
        Material sparkMaterial = MeleeBuffEmberMaterial() ?? fireMaterial;
        Material pulsedStarMaterial = AuthoredVfxMaterial("rune-star", false) ?? sparkMaterial;
        particles.Embers = NewSlashEmitter(parent, "Red slash embers", sparkMaterial, 560, false);
        particles.Streaks = NewSlashStreaks(parent, "Red slash speed sparks", pulsedStarMaterial, 300);
        particles.Stars = NewSlashEmitter(parent, "Cut contact flares", pulsedStarMaterial, 48, false);
        if (dust) particles.Dust = NewSlashEmitter(parent, "Slash floor dust", AuthoredVfxMaterial("meteor-ground-smoke", true), 80, true);
        return particles;
    }

    /// <summary>
    /// Turns the emitter into stretched sparks and returns null if it couldn't be made. Trails are
    /// added only when the halo material exists, and they taper linearly from 0.038 to zero width.
    /// </summary>
    private ParticleSystem NewSlashStreaks(Transform parent, string label, Material material, int count)
    {
        ParticleSystem streaks = NewSlashEmitter(parent, label, material, count, false);
        if (!streaks) return null;
        ParticleSystemRenderer renderer = streaks.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Stretch;
        renderer.lengthScale = 1.78f;
        renderer.velocityScale = 0.062f;
        Material trailMaterial = EffectHaloMaterial();
        if (!trailMaterial) return streaks;
        renderer.trailMaterial = trailMaterial;
        ParticleSystem.TrailModule trail = streaks.trails;
        trail.enabled = true;
        trail.ratio = 1f;
        trail.lifetime = new ParticleSystem.MinMaxCurve(0.38f);
        trail.minVertexDistance = 0.018f;
        trail.dieWithParticles = false;
        trail.worldSpace = true;
        trail.inheritParticleColor = true;
        trail.sizeAffectsWidth = false;
        trail.sizeAffectsLifetime = false;
        trail.widthOverTrail = new ParticleSystem.MinMaxCurve(0.038f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
        Gradient history = new Gradient();
        history.SetKeys(
            new[] { new GradientColorKey(SlashCoral, 0f), new GradientColorKey(SlashSparkRed, 1f) },
            new[] { new GradientAlphaKey(0.94f, 0f), new GradientAlphaKey(.56f, 0.32f), new GradientAlphaKey(0f, 1f) });
        trail.colorOverTrail = history;
        return streaks;
    }
}
