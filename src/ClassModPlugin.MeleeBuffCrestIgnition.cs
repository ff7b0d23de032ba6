/*
 * Builds and animates a melee empowerment effect made of a crest of glowing arcs, a sword outline
 * with a filled sword mesh, twinkling stars and scarlet spark particles. BuildMeleeSwordCrest
 * fills the visual's crest lines, stars, chevron node and sword renderer a single time.
 * DrawMeleeIgnition then re-tints and repositions these each frame from the burst age, and tears
 * down the burst root and sword mesh once age reaches MeleeBuffBurstDuration. Spark materials,
 * textures and the needle mesh are plugin fields created lazily by EnsureMeleeBuffSparkAssets,
 * shared by every emitter, and destroyed by ReleaseMeleeBuffSparkAssets. UpdateMeleeBuffParticles
 * emits timed ignition sparks first, then periodic rising sparks.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace RepoClassMod;

public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
{
    /// <summary>
    /// Every line goes into visual.CrestLines with a gain that DrawMeleeIgnition later multiplies
    /// into its opacity, so the gain values here set each stroke's relative brightness.
    /// </summary>
    private void BuildMeleeSwordCrest(MeleeBuffVisual visual)
    {
        Transform parent = visual.Crest;
        // Full ring: 110 sections give 111 points, and the first and last points coincide, so the
        // circle closes.
        AddBuffLine(visual.CrestLines, parent, 0.012f, 0.76f, soft: true, CrestArc(0.83f, 0f, 360f, 110));
        // Brighter partial arcs on the same radius: -54° to 55° on the right, and 125° to 234° on
        // the left on the next line.
        AddBuffLine(visual.CrestLines, parent, 0.014f, 0.91f, false, CrestArc(0.83f, -54f, 109f, 44));
        AddBuffLine(visual.CrestLines, parent, 0.014f, 0.91f, false, CrestArc(0.83f, 125f, 109f, 44));
        AddBuffLine(visual.CrestLines, parent, .006f, 0.48f, soft: true, CrestArc(0.93f, -31f, 88f, 35));
        AddBuffLine(visual.CrestLines, parent, .006f, 0.48f, soft: true, CrestArc(0.93f, 128f, 88f, 35));
        AddBuffLine(visual.CrestLines, parent, 0.005f, 0.37f, soft: true, CrestArc(.92f, 244f, 50f, 22));
        // All three blade outlines start at this shared pommel point, so they meet at the top.
        Vector3 hilt = new Vector3(0f, 0.89f, 0f);
        // Separate booster and cutting volumes share one pommel and split edge.
        AddBuffLine(visual.CrestLines, parent, 0.013f, 1f, false, hilt,
            new Vector3(-0.048f, 0.59f, 0f),
            new Vector3(-0.042f, -0.34f, 0f),
            new Vector3(-0.072f, -0.44f, 0f));
        AddBuffLine(visual.CrestLines, parent, 0.012f, .82f, false, hilt,
            new Vector3(.055f, 0.6f, 0f),
            new Vector3(0.042f, -0.33f, 0f),
            new Vector3(0.072f, -0.44f, 0f));
        AddBuffLine(visual.CrestLines, parent, 0.009f, 0.93f, false, hilt,
            new Vector3(0.009f, 0.55f, 0f),
            new Vector3(0.009f, -0.36f, 0f),
            new Vector3(0f, -0.56f, 0f));
        // side takes only -1 and then 1, so each body draws one half of the cross guard and its
        // mirror.
        for (int side = -1; side <= 1; side += 2)
        {
            Vector3 At(float x, float y) => new Vector3(side * x, y, 0f);
            AddBuffLine(visual.CrestLines, parent, 0.015f, 0.98f, false,
                At(0f, -0.53f), At(0.035f, -0.44f), At(0.103f, -0.4f),
                At(0.21f, -0.43f), At(0.34f, -0.385f));
            AddBuffLine(visual.CrestLines, parent, 0.008f, 0.69f, true,
                At(0.34f, -0.385f), At(0.16f, -0.477f), At(0.094f, -0.485f), At(0f, -0.53f));
        }
        AddBuffLine(visual.CrestLines, parent, 0.021f, 0.94f, false,
            new Vector3(0f, -0.53f, 0f), new Vector3(0f, -0.84f, 0f));
        // The four stars get different phases, so DrawBuffStars makes them pulse out of step.
        AddBuffStar(visual.CrestStars, parent, new Vector3(-0.83f, 0f, 0f), 0.39f, 0.61f);
        AddBuffStar(visual.CrestStars, parent, new Vector3(0.83f, 0f, 0f), 0.39f, 0.72f);
        AddBuffStar(visual.CrestStars, parent, new Vector3(-0.59f, 0.58f, 0f), 0.25f, 0.5f);
        AddBuffStar(visual.CrestStars, parent, new Vector3(0.59f, 0.58f, 0f), 0.25f, 0.77f);
        // The chevrons sit on their own child node so DrawMeleeIgnition can slide both of them
        // upward together by moving that node.
        Transform chevrons = visual.CrestChevrons = MeleeNode(parent, "Rising sword chevrons");
        for (int i = 0; i < 2; i++)
        {
            // The two chevrons sit at y = 0.975 and y = 1.155.
            float y = 0.975f + i * 0.18f;
            AddBuffLine(visual.CrestLines, chevrons, 0.053f, 0.82f, soft: true,
                new Vector3(-0.149f, y, 0f), new Vector3(0f, y + 0.137f, 0f), new Vector3(0.149f, y, 0f));
            // The narrow bright stroke is offset 0.001 toward +z, so it layers just off the wide
            // soft stroke drawn at the same shape.
            AddBuffLine(visual.CrestLines, chevrons, 0.026f, 0.99f, false,
                new Vector3(-0.139f, y + 0.009f, 0.001f), new Vector3(0f, y + 0.146f, 0.001f), new Vector3(0.139f, y + 0.009f, 0.001f));
        }

        // Without any material the method stops here, so only the line strokes exist and Sword and
        // SwordMesh stay unset.
        Material swordMaterial = meleeVisualMaterial ?? TankGuardStreakMaterial();
        if (!swordMaterial) return;
        List<Vector3> positions = new List<Vector3>();
        List<Color> colors = new List<Color>();
        List<int> indices = new List<int>();
        // Fan-triangulates a convex polygon from its first vertex, so n points give n-2 triangles.
        // A 5-point facet adds (s,s+1,s+2), (s,s+2,s+3) and (s,s+3,s+4), where s is the vertex
        // count before the call.
        void Facet(Color tint, params Vector2[] polygon)
        {
            int start = positions.Count;
            foreach (Vector2 p in polygon) { positions.Add(new Vector3(p.x, p.y, 0f)); colors.Add(tint); }
            for (int i = 1; i + 1 < polygon.Length; i++)
            { indices.Add(start); indices.Add(start + i); indices.Add(start + i + 1); }
        }
        Color hotCore = new Color(1f, 0.93f, 0.87f, 0.99f);
        Color boosterEdge = new Color(1f, 0.67f, 0.58f, 0.83f);
        // The blade is split along the x = 0.009 seam used by the outline strokes, with a red
        // right half and a hot-core left half.
        Facet(new Color(1f, 0.3f, 0.26f, 0.69f),
            new Vector2(0f, 0.89f), new Vector2(.055f, 0.6f),
            new Vector2(0.042f, -0.34f), new Vector2(0f, -0.45f), new Vector2(0.009f, 0.55f));
        Facet(hotCore, new Vector2(0f, 0.89f), new Vector2(0.009f, 0.55f),
            new Vector2(0f, -0.45f), new Vector2(-0.042f, -0.34f), new Vector2(-0.048f, 0.59f));
        for (int side = -1; side <= 1; side += 2)
        {
            Vector2 At(float x, float y) => new Vector2(side * x, y);
            Facet(boosterEdge, At(0f, -0.53f), At(0.103f, -0.4f),
                At(0.21f, -0.43f), At(0.16f, -0.477f));
            Facet(BuffWhite, At(0.16f, -0.477f), At(0.21f, -0.43f), At(0.34f, -0.385f));
        }
        // Diamond pommel gem at the bottom end of the grip line.
        Facet(BuffWhite, new Vector2(0f, -0.775f), new Vector2(0.028f, -0.84f),
            new Vector2(0f, -0.918f), new Vector2(-0.028f, -0.84f));
        // The mesh is stored on the visual so DrawMeleeIgnition can destroy it explicitly when the
        // burst ends.
        visual.SwordMesh = new Mesh { name = "Melee empowerment sword" };
        Mesh swordMesh = visual.SwordMesh;
        swordMesh.SetVertices(positions);
        swordMesh.SetColors(colors);
        swordMesh.SetTriangles(indices, 0);
        swordMesh.RecalculateBounds();
        GameObject swordObject = MeleeNode(parent, swordMesh.name).gameObject;
        swordObject.AddComponent<MeshFilter>().sharedMesh = swordMesh;
        visual.Sword = swordObject.AddComponent<MeshRenderer>();
        visual.Sword.sharedMaterial = swordMaterial;
        visual.Sword.sortingOrder = 1;
        visual.Sword.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        visual.Sword.receiveShadows = false;
    }
    /// <summary>
    /// Returns sections + 1 points from start to start + sweep degrees, so sections must be at
    /// least 1. For radius 0.83, start 0, sweep 360 and 110 sections, the step is about 3.27°.
    /// </summary>
    private static Vector3[] CrestArc(float radius, float start, float sweep, int sections)
    {
        Vector3[] points = new Vector3[sections + 1];
        for (int i = 0; i <= sections; i++)
        {
            float angle = (start + sweep * i / sections) * Mathf.Deg2Rad;
            points[i] = new Vector3(radius * Mathf.Cos(angle), radius * Mathf.Sin(angle), 0f);
        }
        return points;
    }
    /// <summary>
    /// Soft strokes get a narrower halo factor than hard ones (2.9 against 4.3). The tuple keeps
    /// the gain and the soft flag for per-frame tinting.
    /// </summary>
    private void AddBuffLine(List<(LineRenderer line, float gain, bool soft)> lines, Transform group,
        float width, float gain, bool soft, params Vector3[] points)
    {
        LineRenderer line = MeleeLine(group, width, points);
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        AddEffectHalo(line, points, soft ? 2.9f : 4.3f);
        lines.Add((line, gain, soft));
    }
    /// <summary>
    /// When NewRunePlane yields no renderer the star is skipped, so the list holds only live
    /// renderers.
    /// </summary>
    private void AddBuffStar(List<(MeshRenderer star, float size, float phase)> stars, Transform parent, Vector3 point, float size, float phase)
    {
        MeshRenderer star = NewRunePlane(parent, "rune-star", alphaBlend: false);
        if (!star) return;
        star.transform.localPosition = point;
        stars.Add((star, size, phase));
    }
    /// <summary>
    /// Opacity is clamped to 0..1. Soft strokes shift 13% from the hot edge colour toward vivid
    /// red. A tapered stroke fades to 12% alpha at its end, and the halo follows with the vivid red
    /// at 0.38 or 0.6 strength.
    /// </summary>
    private static void TintBuffLine(LineRenderer line, float opacity, bool tapered = false, bool soft = false)
    {
        Color hot = soft ? Color.Lerp(BuffVividRed, BuffHotEdge, 0.13f) : BuffHotEdge;
        hot.a = Mathf.Clamp01(opacity);
        line.startColor = hot;
        line.endColor = tapered ? new Color(1f, 0.31f, 0.25f, hot.a * 0.12f) : hot;
        Color edge = BuffVividRed;
        edge.a = hot.a;
        TintEffectHalo(line, edge, soft ? 0.38f : 0.6f, tapered);
    }
    /// <summary>
    /// The envelopes are driven only by age. reveal ramps in over roughly 0 to 0.066 s. trail holds
    /// until 0.155 s and is gone by 0.53 s. trigger holds until 0.22 s and is gone by 0.56 s.
    /// </summary>
    private void DrawMeleeIgnition(MeleeBuffVisual visual, Vector3 feet, Vector3 forward, float height, Camera camera, float age, float fade, bool isLocal)
    {
        if (!visual.Burst) return;
        // Past the burst duration the whole burst hierarchy is removed and the mesh is freed.
        // Nulling Burst makes every later call return at the first check.
        if (age >= MeleeBuffBurstDuration)
        {
            RemoveMeleeRoot(visual.Burst.gameObject);
            if (visual.SwordMesh) Destroy(visual.SwordMesh);
            visual.Burst = null;
            visual.SwordMesh = null;
            return;
        }

        float reveal = Mathf.SmoothStep(0f, 1f, (age + 0.025f) / 0.091f);
        float trigger = 1f - Mathf.SmoothStep(0f, 1f, (age - .22f) / 0.34f);
        float trail = 1f - Mathf.SmoothStep(0f, 1f, (age - 0.155f) / 0.375f);
        float amount = fade * reveal;
        // Ease-out cubic over 0.21 s. At age 0.105, spread = 1 - 0.5³ = 0.875, which gives scale =
        // lerp(0.44, 1.05, 0.875) ≈ 0.974.
        float spread = 1f - Mathf.Pow(1f - Mathf.Clamp01(age / 0.21f), 3f);
        float scale = Mathf.Lerp(0.44f, 1.05f, spread);
        visual.Floor.localScale = new Vector3(scale, 1f, scale);
        // The shafts grow far more in height (0.13 to 1.18) than in width, so they shoot upward as
        // the floor ring widens.
        visual.Shafts.localScale = new Vector3(scale, Mathf.Lerp(0.13f, 1.18f, spread), scale);
        BuffFloorTrace floor = visual.SustainedFloor;
        if (floor != null)
        {
            floor.IgnitionRing.transform.localRotation = BuffFloorRotation(age);
            if (floor.IgnitionHalo) floor.IgnitionHalo.transform.localRotation = floor.IgnitionRing.transform.localRotation;
            TintRune(floor.IgnitionRing, Color.white, amount * trail);
            TintRune(floor.IgnitionHalo, BuffVividRed, amount * trail * 0.4f);
        }
        foreach ((LineRenderer ribbon, float gain, bool rimWash) in visual.FloorLines)
            TintBuffRibbon(ribbon, amount * trail * gain);
        foreach ((LineRenderer ribbon, float phase) in visual.Columns)
        {
            // pulse oscillates between 0.26 and 1. Columns whose phase is below 0.61 are drawn
            // with the softer tint.
            float pulse = 0.63f + 0.37f * Mathf.Sin(age * 41f + phase * 12f);
            TintBuffLine(ribbon, amount * trail * phase * pulse, tapered: true, soft: phase < 0.61f);
        }
        for (int index = 0; index < visual.BurstOrbits.Count; index++)
        {
            (Transform anchor, LineRenderer orbit) = visual.BurstOrbits[index];
            float lift = Mathf.SmoothStep(0f, 1f, age / MeleeBuffBurstDuration);
            // Each orbit starts 0.26 × height above the previous one, and all of them rise by a
            // further 0.35 × height over the burst. Orbit 0 goes from 0.19 to 0.54 of the height.
            anchor.position = feet + Vector3.up * height * (0.19f + index * 0.26f + 0.35f * lift);
            // Later orbits spin more slowly (585 minus 44°/s per index) and start at different
            // tilts, so the rings do not move in lockstep.
            anchor.localRotation = Quaternion.Euler(16f + index * 5f, age * (585f - index * 44f) + index * 37f, -13f + index * 7f);
            anchor.localScale = Vector3.one * scale * Mathf.Lerp(1.04f, 0.86f, lift);
            TintBuffRibbon(orbit, amount * trail * (isLocal ? 0.85f : 1f));
        }

        // For other players the crest faces the camera horizontally. The local player's crest
        // faces backward along -forward. A nearly vertical or zero vector falls back to -forward.
        Vector3 away = camera && !isLocal ? camera.transform.position - feet : -forward;
        away.y = 0f;
        away = away.sqrMagnitude > 0.002f ? away.normalized : -forward;
        // Because away is -forward for the local player, subtracting away × 1.85 places that crest
        // in front of the player. For others, the crest sits 0.48 behind the feet as seen from the
        // camera.
        visual.Crest.SetPositionAndRotation(
            feet + Vector3.up * height * (isLocal ? 1.67f : 1.39f) - away * (isLocal ? 1.85f : 0.48f),
            Quaternion.LookRotation(away));
        visual.Crest.localScale = Vector3.one * Mathf.Lerp(0.73f, 1.02f, spread) * (isLocal ? 0.69f : 1f);
        // The chevrons climb from -0.053 to 0.16 over the first 0.448 s.
        if (visual.CrestChevrons)
            visual.CrestChevrons.localPosition = Vector3.up *
                Mathf.Lerp(-0.053f, 0.16f, Mathf.SmoothStep(0f, 1f, age / 0.448f));
        float crestAmount = trigger * amount * (isLocal ? 0.83f : 1f);
        // The second tuple item is the gain stored by AddBuffLine, which scales each stroke's
        // share of crestAmount.
        foreach ((LineRenderer line, float width, bool soft) in visual.CrestLines)
            TintBuffLine(line, crestAmount * width, false, soft);
        TintRune(visual.Sword, Color.white, crestAmount);
        DrawBuffStars(visual.CrestStars, camera, age, crestAmount);
        // Floor stars follow the floor's trail envelope rather than the crest's trigger envelope,
        // so they outlast the crest.
        DrawBuffStars(visual.FloorStars, camera, age, amount * trail);
    }
    private void DrawBuffStars(List<(MeshRenderer star, float size, float phase)> stars, Camera camera, float age, float opacity)
    {
        foreach ((MeshRenderer star, float size, float phase) in stars)
        {
            // Despite its name, this is a twinkle factor between 0.5 and 1 that scales both star
            // size and opacity.
            float rotation = 0.75f + 0.25f * Mathf.Sin(age * 20f + phase * 3f);
            // Stars face the camera, and the extra -90° about X turns the plane upright toward the
            // view.
            if (camera) star.transform.rotation = camera.transform.rotation * Quaternion.Euler(-90f, 0f, 0f);
            star.transform.localScale = Vector3.one * (size * rotation);
            TintRune(star, Color.Lerp(BuffCoral, BuffWhite, 0.79f), opacity * rotation);
        }
    }
    /// <summary>
    /// If the spark assets cannot be built, an empty particles object is returned.
    /// UpdateMeleeBuffParticles then returns early because Embers is unset.
    /// </summary>
    private MeleeBuffParticles CreateMeleeBuffParticles(Transform root)
    {
        MeleeBuffParticles particles = new MeleeBuffParticles();
        if (!EnsureMeleeBuffSparkAssets()) return particles;

        particles.Ignition = NewMeleeBuffSparkEmitter(root, "Melee ignition needles", meleeBuffNeedleInk, 32, needle: true);
        particles.Rising = NewMeleeBuffSparkEmitter(root, "Melee rising sparks", meleeBuffNeedleInk, 12, needle: true, riseIn: true);
        particles.Embers = NewMeleeBuffSparkEmitter(root, "Melee scarlet embers", meleeBuffEmberInk, 20, riseIn: true);
        particles.Flares = NewMeleeBuffSparkEmitter(root, "Melee pin glints", meleeBuffFlareInk, 8);
        return particles;
    }
    /// <summary>
    /// Returns null when NewSlashEmitter gives no emitter. Needle emitters render the crossed
    /// needle mesh with 3D size and rotation, and the others keep billboard rendering.
    /// </summary>
    private ParticleSystem NewMeleeBuffSparkEmitter(Transform root, string name, Material material,
        int count, bool needle = false, bool riseIn = false)
    {
        ParticleSystem emitter = NewSlashEmitter(root, name, material, count, gradual: false);
        if (!emitter) return null;
        ParticleSystem.MainModule main = emitter.main;
        // Unscaled time keeps sparks animating regardless of Time.timeScale.
        main.useUnscaledTime = true;
        Gradient colorFlicker = new Gradient();
        // Rising emitters fade in from 5% alpha and peak at 17% of their life, while the others
        // start near opaque and peak at 9%. All of them dim to 76% at mid-life and reach zero at
        // the end.
        colorFlicker.SetKeys(
            new GradientColorKey[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(Color.white, 1f)
            },
            new[]
            {
                new GradientAlphaKey(riseIn ? 0.05f : 0.95f, 0f),
                new GradientAlphaKey(1f, riseIn ? 0.17f : 0.09f),
                new GradientAlphaKey(0.76f, 0.56f),
                new GradientAlphaKey(0f, 1f)
            });
        ParticleSystem.ColorOverLifetimeModule color = emitter.colorOverLifetime;
        color.color = colorFlicker;
        if (needle)
        {
            main.startSize3D = true;
            main.startRotation3D = true;
            ParticleSystemRenderer renderer = emitter.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Mesh;
            renderer.alignment = ParticleSystemRenderSpace.World;
            renderer.mesh = meleeBuffNeedleMesh;
        }
        return emitter;
    }
    private bool EnsureMeleeBuffSparkAssets()
    {
        // Only the needle ink, ember ink and needle mesh gate the early return. The flare ink is
        // optional.
        if (meleeBuffNeedleInk && meleeBuffEmberInk && meleeBuffNeedleMesh) return true;
        Shader additive = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
        // Falls back to RuneAlphaShader when the legacy particle shader is missing or unsupported
        // on this platform.
        if (!additive || !additive.isSupported) additive = RuneAlphaShader();
        if (!additive) return false;
        meleeBuffNeedleTexture = BuildMeleeBuffSparkTexture(needle: true);
        meleeBuffEmberTexture = BuildMeleeBuffSparkTexture(needle: false);
        meleeBuffNeedleInk = new Material(additive) { name = "Scarlet needle", mainTexture = meleeBuffNeedleTexture };
        meleeBuffEmberInk = new Material(additive) { name = "Scarlet ember", mainTexture = meleeBuffEmberTexture };
        // meleeBuffFlareInk is created only when the legacy additive shader is supported, and it
        // reuses the ember texture.
        Shader plus = Shader.Find("Legacy Shaders/Particles/Additive");
        if (plus && plus.isSupported)
            meleeBuffFlareInk = new Material(plus) { name = "Scarlet ember glint", mainTexture = meleeBuffEmberTexture };
        meleeBuffNeedleMesh = BuildMeleeBuffNeedleMesh();
        return true;
    }
    private static Texture2D BuildMeleeBuffSparkTexture(bool needle)
    {
        // The needle texture is tall (48×160) with its length along rows, while the ember texture
        // is 48×48.
        int width = 48, height = needle ? 160 : 48;
        Color32[] pixels = new Color32[width * height];
        Color hot = new Color(0.89f, 0.016f, 0.007f),
              vivid = new Color(1f, 0.27f, 0.049f), core = new Color(1f, 0.97f, 0.86f);
        for (int u = 0; u < height; u++)
        {
            float along = (u + 0.5f) / height;
            float headLocal = (along - 0.71f) / .2f;
            // A Gaussian head centred at 71% along the length. At along = 0.71, head = 1, extent =
            // 1 and fade = 1, so thickness = 0.81.
            float head = Mathf.Exp(-headLocal * headLocal);
            float fade = 1f - Mathf.SmoothStep(0f, 1f, (along - 0.79f) / .18f);
            float extent = Mathf.SmoothStep(0f, 1f, (along - 0.016f) / 0.27f);
            float thickness = (0.11f + 0.7f * head) * extent * fade;
            for (int x = 0; x < width; x++)
            {
                float across = 2f * (x + 0.5f) / width - 1f;
                // For needles, metric is the distance from a slightly wavy centreline divided by
                // the local thickness. For embers it is a skewed diamond distance, so the ember
                // looks faceted.
                float metric = needle ?
                    Mathf.Abs(across - 0.05f * Mathf.Sin(along * 8f)) / Mathf.Max(0.005f, thickness) :
                    Mathf.Abs(across * 1.48f + 0.2f * (2f * along - 1f)) +
                    Mathf.Abs(2f * along - 1f) * 1.14f;
                float outer = 1f - Mathf.SmoothStep(0f, 1f, (metric - 0.04f) / 0.52f);
                float core0 = needle ? head : 1f;
                // Colour goes from the dark hot red toward vivid red and then toward the pale core
                // as the pixel nears the centre. Needles keep the pale core only near the head.
                Color glow = Color.Lerp(Color.Lerp(hot, vivid, outer * 0.76f), core, outer * outer * core0);
                float tip = needle ? Mathf.SmoothStep(0f, 1f, (metric - 0.72f) / 0.3f) : Mathf.SmoothStep(0f, 1f, (metric - 0.86f) / 0.15f);
                glow.a = (1f - tip) * (needle ? extent * fade * (0.56f + head * 0.44f) : 0.99f);
                pixels[u * width + x] = glow;
            }
        }
        Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, true)
        { name = needle ? "Scarlet spark head and taper" : "Faceted scarlet ember",
          filterMode = FilterMode.Trilinear, mipMapBias = -0.45f, wrapMode = TextureWrapMode.Clamp };
        texture.SetPixels32(pixels);
        // Mipmaps are generated once, and the CPU copy is discarded, so pixels cannot be read back
        // later.
        texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return texture;
    }
    private static Mesh BuildMeleeBuffNeedleMesh()
    {
        // Two needle planes cross at right angles.
        Mesh mesh = new Mesh { name = "Crossed ember needle" };
        // The planes span y from -0.72 to 0.28, placing the pivot 72% along the texture's v range,
        // which is where the spark head's Gaussian peaks.
        mesh.vertices = new[]
        {
            new Vector3(-0.5f, -0.72f, 0f), new Vector3(0.5f, -0.72f, 0f),
            new Vector3(-0.5f, 0.28f, 0f), new Vector3(0.5f, 0.28f, 0f),
            new Vector3(0f, -0.72f, -0.5f), new Vector3(0f, -0.72f, 0.5f),
            new Vector3(0f, 0.28f, -0.5f), new Vector3(0f, 0.28f, 0.5f)
        };
        mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one,
                          Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
        // Two triangles per plane with one winding each.
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 6, 5, 5, 6, 7 };
        return mesh;
    }
    /// <summary>
    /// Pre-warms each shared material in the render mode its emitters use, after making sure the
    /// assets exist.
    /// </summary>
    private void WarmMeleeBuffSparkAssets()
    {
        if (!EnsureMeleeBuffSparkAssets()) return;
        WarmSkillParticles(meleeBuffNeedleInk, ParticleSystemRenderMode.Mesh);
        WarmSkillParticles(meleeBuffEmberInk, ParticleSystemRenderMode.Billboard);
        WarmSkillParticles(meleeBuffFlareInk, ParticleSystemRenderMode.Billboard);
    }
    /// <summary>
    /// Destroys the shared assets that exist. Emitters still using them lose their materials and
    /// mesh.
    /// </summary>
    private void ReleaseMeleeBuffSparkAssets()
    {
        if (meleeBuffNeedleInk) Destroy(meleeBuffNeedleInk);
        if (meleeBuffEmberInk) Destroy(meleeBuffEmberInk);
        if (meleeBuffFlareInk) Destroy(meleeBuffFlareInk);
        if (meleeBuffNeedleTexture) Destroy(meleeBuffNeedleTexture);
        if (meleeBuffEmberTexture) Destroy(meleeBuffEmberTexture);
        if (meleeBuffNeedleMesh) Destroy(meleeBuffNeedleMesh);
    }
    private void UpdateMeleeBuffParticles(MeleeBuffVisual visual, Vector3 feet, Vector3 forward,
        Vector3 grip, float height, Camera camera, float age, float time, bool isLocal, Vector3? weaponCenter)
    {
        MeleeBuffParticles particles = visual.Particles;
        if (!particles.Embers) return;

        // Only the local player's camera is passed on to the emit helpers.
        Camera cameraForKill = isLocal ? camera : null;
        Vector3 side = Vector3.Cross(Vector3.up, forward);
        // slice = floor(age / 0.073) capped at 2. Age 0.08 gives 1 and age 0.15 gives 2. A slice
        // emits only once it exceeds the stored IgnitionSlice, and after 0.24 s the stored value
        // jumps to 3, so this block never runs again.
        if (particles.IgnitionSlice < 3)
        {
            int slice = Mathf.Min(2, Mathf.FloorToInt(age / 0.073f));
            if (age <= 0.24f && slice > particles.IgnitionSlice && visual.Floor)
                EmitMeleeBuffIgnitionSparks(particles, visual.Floor, feet, forward, side, grip,
                    height, cameraForKill, slice);
            particles.IgnitionSlice = age > 0.24f ? 3 : slice;
        }

        // Pulses start after 0.3 s and are spaced by MeleeVisualRange(0.135, 0.17) on the time
        // clock.
        if (time < particles.NextPulse || age < 0.3f) return;
        particles.NextPulse = time + MeleeVisualRange(0.135f, 0.17f);
        int index = particles.PulseIndex++;
        EmitMeleeBuffRisingSparks(particles, feet, forward, side, height, cameraForKill, index);
        // A weapon spark joins pulses 1, 7, 13 and so on, one in every six.
        if (index % 6 == 1)
            EmitMeleeBuffWeaponSpark(visual, grip, weaponCenter, side, forward, cameraForKill, index);
    }
}
