/*
 * Draws the animated guard effect around a tank player. On each call, UpdateTankGuard creates a
 * TankGuardVisual while the guard is active, fades it out over 0.38 s once it stops, and computes
 * age, reveal, sustain and hit curves. Those curves drive the faceted shell, the orbit rings with
 * their glints, the drifting sparks, the ground pieces and the light. The shell mesh is built once
 * into shared plugin fields, a vertex data array and a color buffer. Each guard then recolors its
 * own mesh copy from that shared data. Materials and procedural textures are created lazily and
 * cached in plugin fields.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using UnityEngine;

namespace RepoClassMod;

public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
{
        /// <summary>
        /// Places each ring pivot and packs glint particles into one shared array. Ring 0 gets 7
        /// glints and every later ring gets 6, followed by 4 free motes, so Particles must hold at
        /// least 7 + 6·(rings−1) + 4 entries. The outside value blends the viewer-near look with
        /// the far look.
        /// </summary>
        private void UpdateTankGuardOrbits(
        TankGuardOrbits orbits, float age, float opacity, float outside, float hit)
    {
        // With opacity 1 and outside 0 (viewer close), alpha is 0.68 and scale is 0.88; both reach
        // 1 as outside reaches 1.
        float alpha = opacity * Mathf.Lerp(0.68f, 1f, outside);
        float scale = Mathf.Lerp(0.88f, 1f, outside);
        // When not visible, every renderer is switched off and marks stays 0, so SetParticles(…,
        // 0) below clears all glints.
        bool visible = alpha > 0.005f;
        int marks = 0;
        ParticleSystem.Particle[] particles = orbits.Particles;
        // Sparks apply their own alpha threshold, so they are updated before the ring visibility
        // check.
        UpdateTankGuardDriftingSparks(orbits, age, opacity, outside);
        for (int u = 0; u < orbits.Rings.Length; u++)
        {
            TankGuardRing ring = orbits.Rings[u];
            LineRenderer halo = ring.Halo;
            LineRenderer core = ring.Core;
            ring.Highlight.enabled = ring.HighlightGlow.enabled = visible;
            core.enabled = visible;
            halo.enabled = visible;
            if (!visible)
            {
                continue;
            }
            // Only the first ring counts as positive. Quaternion.Euler takes degrees, so ring 0
            // spins at +7.5°/s and the others at −9°/s, each offset by 31° per index.
            bool positive = u == 0;
            float direction = positive ? 1f : -1f;
            float spin = age * direction * (positive
                ? 7.5f : 9f) +
                u * 31f;
            float drift = age * (positive ? 1.4f : 1.13f) +
                u * 2.13f;
            // The tilt wobbles around its base: for ring 0 it ranges from −1.2−3.5 to −1.2+3.5,
            // which is −4.7° to 2.3°.
            float tilt = (positive ? -1.2f : 1.4f) +
                (positive ? 3.5f : 4.2f)
                * Mathf.Sin(drift + .56f);
            float yaw = (positive ? 0.9f : -1.3f) +
                (positive ? 5.8f : 5f) * Mathf.Sin(drift);
            Quaternion tilting = Quaternion.Euler(tilt, 0f, yaw);
            Quaternion spinning = Quaternion.Euler(0f, spin, 0f);
            // Spin is applied first, so the ring turns about its own axis and that axis is then
            // tilted.
            Quaternion facing = tilting * spinning;
            // Fully inside (outside 0), rings sit 0.13 (ring 0) or 0.18 lower; they also bob by
            // ±0.01.
            float height = ring.Height - (1f - outside) *
                (positive ? 0.13f : .18f);
            Vector3 ringPosition = Vector3.up * (height +
                0.01f * Mathf.Sin(age * 1.85f + u * 1.9f));
            ring.Pivot.localRotation = facing;
            ring.Pivot.localPosition = ringPosition;
            ring.Pivot.localScale = Vector3.one * scale;
            float baseAngle = age * (positive ? 0.35f : -0.31f) +
                u * 1.8f;
            // 1.5707964 is π/2, so complement mirrors baseAngle about a quarter turn; glint 1
            // reuses it below.
            float complement = 1.5707964f - baseAngle;
            UpdateTankGuardRingLight(ring, baseAngle, alpha, hit, positive);
            UpdateTankGuardRingHighlight(ring, complement, alpha, positive);
            // A missing Glints particle system skips glint placement for this ring; the rings
            // themselves still animate.
            if (!orbits.Glints)
            {
                continue;
            }

            int locks = positive ? 7 : 6;
            for (int glint = 0; glint < locks; glint++)
            {
                // Glints are spaced evenly at 2π/locks with ±0.14 rad jitter and a slow drift of
                // 0.075 rad/s against the spin direction. Example: glint 3 of 7 starts near 3·2π/7
                // ≈ 2.69 rad.
                float offset = glint * 6.2831855f / locks +
                    .14f *
                    Mathf.Sin(glint * 4.8f) +
                    -age * direction * 0.075f;
                // Glint 1 is pinned to the same angle that is passed to the highlight update.
                if (glint == 1)
                {
                    offset = complement;
                }
                // Pulse swings between 0.58 and 1.0 at one of three speeds chosen by glint % 3.
                float pulse = 0.79f +
                    0.21f * Mathf.Sin(
                        age * (1.66f + (glint % 3)
                        * 0.33f) + glint * 2.59f + u);
                // Indices 1 and 5 (glint % 4 == 1) are larger and lean harder toward the highlight
                // color.
                bool metallic = glint % 4 == 1;
                float pulseSize = (metallic ? 0.057f : 0.035f) * (0.83f + 0.17f * pulse);
                Color tint = Color.Lerp(TankGuardOrbitWhite, TankGuardOrbitHighlight,
                    metallic ? .92f : 0.58f);
                tint.a = alpha * pulse * (positive ? 1f : 0.85f);
                // Reapplies the pivot's position, rotation and scale by hand, so each glint lands
                // on the ring line.
                Vector3 destination = ringPosition + facing * (
                    TankGuardRingPoint(offset, ring.Radius) * scale);
                particles[marks++] = TankGuardLightPoint(destination, tint, pulseSize,
                    15f + glint * 24f);
            }
        }

        if (!orbits.Glints)
        {
            return;
        }

        // Four loose motes orbit the guard, and only while the rings are visible.
        for (int u = 0;
            visible && u < 4; u++)
        {
            float period = 1.75f + u * 0.12f;
            // Each mote breathes over its own period of 1.75–2.11 s, with phases staggered by
            // 0.381.
            float breath = Mathf.Repeat(age / period + u * 0.381f,
                1f);
            // Sin(breath·π) rises 0→1→0 once per period; alpha uses its square, so fades are soft.
            float pulse = Mathf.Sin(breath * Mathf.PI);
            // Steps of 2.39996 rad (the golden angle) spread the motes evenly around the circle.
            float theta = u * 2.39996f + age *
                (u % 2 == 0
                    ? .18f : -0.23f);
            // Base radii cycle 0.72, 0.825, 0.93, 0.72 and base heights are 0.21, 0.449, 0.688,
            // 0.927; breath lifts both slightly.
            float radius = 0.72f + u % 3 *
                0.105f + breath * 0.052f;
            float height = 0.21f + u *
                0.239f + breath * 0.092f;
            Vector3 point = new Vector3(
                Mathf.Cos(theta) * radius, height, Mathf.Sin(theta) * radius);
            Color color = TankGuardOrbitWhite;
            color.a = alpha * pulse * pulse * (u % 3 == 0
                ? .77f
                : 0.51f);
            particles[marks++] = TankGuardLightPoint(point, color,
                (u % 3 == 0
                    ? 0.07f : 0.041f) * pulse,
                u * 29f);
        }
        // Only the first marks entries are shown; any older entries beyond them are dropped.
        orbits.Glints.SetParticles(particles, marks);
    }

    /// <summary>
    /// Rewrites every entry of SparkParticles on each call. The first five are major sparks that
    /// sit higher; the rest stack upward from 0.34.
    /// </summary>
    private static void UpdateTankGuardDriftingSparks(
        TankGuardOrbits orbits, float age, float opacity, float outside)
    {
        ParticleSystem sparks = orbits.DriftingSparks;
        if (!sparks)
        {
            return;
        }
        ParticleSystem.Particle[] available = orbits.SparkParticles;
        float alpha = opacity * Mathf.Lerp(0.46f, 1f, outside);
        // Below the threshold the system is emptied instead of left showing stale sparks.
        if (alpha <= 0.005f)
        {
            sparks.SetParticles(available, 0);
            return;
        }
        Camera camera = Camera.main;
        // The camera position is converted into the sparks' local space so sparks near the lens
        // can be faded; without a camera no fade is applied.
        Vector3 toward = camera
            ? sparks.transform.InverseTransformPoint(camera.transform.position)
            : Vector3.zero;
        for (int u = 0; u < available.Length; u++)
        {
            // Example: u = 6 is not major, so its base height is 0.34 + 1·0.147 = 0.487.
            bool major = u < 5;
            float period = age * (0.68f + u % 4 *
                0.13f) + u * 1.79f;
            float offset = u * 2.39996f +
                age * (u % 2 == 0
                ? 0.13f : -0.16f) +
                0.13f * Mathf.Sin(period);
            // The shell radius cycles 0.48–0.788 by u % 5, with a ±0.038 wobble.
            float shell = 0.48f + u % 5 *
                0.077f + 0.038f * Mathf.Sin(period * .71f);
            float height = major ? 0.64f + u * 0.034f :
                0.34f + (u - 5) *
                0.147f;
            // When the viewer is fully inside, major sparks drop 0.15 and minor ones drop 0.07.
            height += 0.057f * Mathf.Cos(period * 0.83f) -
                (1f - outside) * (major
                ? 0.15f : 0.07f);
            Vector3 point = new Vector3(
                Mathf.Cos(offset) * shell, height, Mathf.Sin(offset) * shell);

            // Lifetimes run 1.55–2.45 s, and the golden-ratio fraction u·0.38197 staggers each
            // spark's cycle start so they do not flash together.
            float lifetime = 1.55f +
                u % 6 * .18f;
            float cycle = Mathf.Repeat(age + lifetime *
                Mathf.Repeat(u * 0.38197f, 1f), lifetime);
            // Each spark fades in over 0.055 and out over the next 0.19 s of its
            // staggered cycle.
            float fade = Mathf.SmoothStep(0f, 1f, cycle / .055f) *
                (1f - Mathf.SmoothStep(0f, 1f,
                    (cycle - .055f) / 0.19f));
            // Sparks vanish within 0.19 of the camera and are fully visible from 0.44 away.
            float visibility = camera
                ? Mathf.SmoothStep(0f, 1f, ((point - toward).magnitude - 0.19f) / 0.25f)
                : 1f;
            // The baseline glow stays between 0.11 and 0.17; a flash adds up to 0.78 on top.
            float pulse = 0.11f +
                .06f * (0.5f + 0.5f *
                    Mathf.Sin(period));
            Color color = Color.Lerp(TankGuardOrbitBlue, TankGuardOrbitHighlight,
                0.38f + .62f * fade);
            color.a = alpha * visibility * (pulse + 0.78f * fade);
            float size = (0.045f +
                u % 3 * 0.009f) *
                (.82f + 0.36f * fade);
            available[u] = TankGuardLightPoint(point, color, size,
                u * 37f);
        }
        sparks.SetParticles(available, available.Length);
    }

    /// <summary>
    /// Particles are fed directly through SetParticles, so each gets a fixed lifetime of 1 and full
    /// remaining life.
    /// </summary>
    private static ParticleSystem.Particle TankGuardLightPoint(
        Vector3 point, Color tint, float size, float rotation)
    {
        return new ParticleSystem.Particle
        {
            position = point,
            startColor = tint,
            startSize = size,
            startLifetime = 1f,
            remainingLifetime = 1f,
            rotation = rotation
        };
    }

    /// <summary>
    /// Builds the shared template mesh and its vertex arrays if they are missing, then makes sure
    /// the shell material is cached.
    /// </summary>
    private void WarmTankGuardShell()
    {
        if (!tankGuardShellMesh)
        {
            tankGuardShellMesh = BuildTankGuardShell();
        }
        TankGuardShellMaterial();
    }

    /// <summary>
    /// Gives each shell its own mesh copy, so per-guard SetColors calls do not touch the shared
    /// template. The renderer starts disabled until UpdateTankGuardShell turns it on.
    /// </summary>
    private TankGuardShell CreateTankGuardShell(Transform parent)
    {
        WarmTankGuardShell();
        Transform node = TankVisualNode(parent, "Separated guard shell facets");
        node.localPosition = Vector3.up * GuardShellHeight;
        Mesh runtime = Instantiate(tankGuardShellMesh);
        runtime.MarkDynamic();
        node.gameObject.AddComponent<MeshFilter>().sharedMesh = runtime;
        MeshRenderer surface = node.gameObject.AddComponent<MeshRenderer>();
        surface.sharedMaterial = TankGuardShellMaterial();
        surface.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        surface.receiveShadows = false;
        surface.enabled = false;
        return new TankGuardShell(surface, runtime);
    }

    /// <summary>
    /// Tries Sprites/Default first and then the legacy alpha-blended particle shader. If neither is
    /// supported, it returns EffectHaloMaterial without caching it, so the lookup repeats on later
    /// calls.
    /// </summary>
    private Material TankGuardShellMaterial()
    {
        if (tankGuardShellMaterial)
        {
            return tankGuardShellMaterial;
        }
        Shader shader = Shader.Find("Sprites/Default");
        if (!shader || !shader.isSupported)
        {
            shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
        }
        if (!shader || !shader.isSupported)
        {
            return EffectHaloMaterial();
        }
        ClassModPlugin plugin = this;
        Material material = new Material(shader);
        material.name = "Translucent blue guard facets";
        // A white texture means the vertex colors alone set the shell's tint and alpha.
        material.mainTexture = Texture2D.whiteTexture;
        Material asset = (plugin.tankGuardShellMaterial = material);
        return asset;
    }

    /// <summary>
    /// Recolors every vertex from the shared tankGuardShellVertices data into the shared color
    /// buffer, then uploads the result. The mesh's vertex count must match those arrays, which
    /// holds when both come from the same BuildTankGuardShell call.
    /// </summary>
    private void UpdateTankGuardShell(
        TankGuardShell shell,
        Vector3 cameraPosition,
        float opacity,
        float hit,
        float time,
        bool inside)
    {
        MeshRenderer surface = shell.Surface;
        // The shell is hidden when opacity is at or below 0.003 or when no material is assigned.
        surface.enabled = opacity > 0.003f && surface.sharedMaterial;
        if (!surface.enabled)
        {
            return;
        }
        Vector3 viewer = surface.transform.InverseTransformPoint(cameraPosition);
        // Roam is 0 when inside or within 0.035 past the shell radius, and reaches 1 at 0.215 past
        // it.
        float roam = inside ? 0f : Mathf.SmoothStep(0f, 1f,
            (viewer.magnitude - GuardShellRadius - 0.035f) / .18f);
        // At roam 1 the sideways term is multiplied away, so the camera is only looked up when
        // roam < 1.
        Camera camera = roam < 1f ? Camera.main : null;
        Vector3 toward = camera
            ? surface.transform.InverseTransformDirection(camera.transform.forward)
            : Vector3.zero;
        // Roam scales alpha between 0.73 and 1. A breathing factor of 0.93±0.07 applies, and a hit
        // adds up to 0.16.
        float globalAlpha = opacity * Mathf.Lerp(0.73f, 1f, roam) *
            (0.93f + 0.07f *
                Mathf.Sin(time * 1.7f) + hit * 0.16f);
        for (int u = 0; u < tankGuardShellVertices.Length; u++)
        {
            GuardShellVertex vertex = tankGuardShellVertices[u];
            // Vertex positions are Normal·GuardShellRadius, so this is the vector from the vertex
            // to the viewer.
            Vector3 viewerFromSphere = viewer - vertex.Normal * GuardShellRadius;
            Vector3 toViewer = viewerFromSphere.normalized;
            float vanishing = viewerFromSphere.sqrMagnitude;
            // Squared distance is compared, so vertices within about 0.158 of the viewer vanish
            // and are full from about 0.381.
            float visible = Mathf.SmoothStep(0f,
                1f,
                (vanishing - 0.025f) / 0.12f);
            // Vertices lying straight ahead along the camera's view direction (−dot from 0.78 to
            // 0.98) are dimmed by up to 88% while roam is low.
            float sideways = Mathf.SmoothStep(0f, 1f,
                (-Vector3.Dot(toViewer, toward) - 0.78f) / .2f);
            float facing = 1f - 0.88f *
                (1f - roam) * sideways;
            // Grazing is 0 when the viewer looks face-on at the vertex and 1 edge-on, so
            // reflection strengthens toward the silhouette.
            float grazing = 1f - Mathf.Abs(
                Vector3.Dot(vertex.Normal, toViewer));
            float reflection = vertex.Reflection * (0.52f + 0.48f * grazing);
            Color tint = Color.Lerp(vertex.Tint, GuardShellReflection, reflection);
            tint.a = vertex.Opacity * (0.112f +
                reflection * 0.35f) * globalAlpha * visible * facing;
            tankGuardShellColors[u] = tint;
        }
        shell.Mesh.SetColors(tankGuardShellColors);
    }

    /// <summary>
    /// Each patch is split into layers between consecutive GuardShellFacetCuts values. Each layer
    /// is a 9×7 vertex grid of 63 vertices with w varying fastest, which gives 8×6 quads. Each quad
    /// is 2 triangles, or 6 indices, so the faces array is filled exactly.
    /// </summary>
    private Mesh BuildTankGuardShell()
    {
        int layers = GuardShellFacetCuts.Length - 1;
        int rowVertices = 63;
        int capacity = GuardShellPatches.Length * layers * rowVertices;
        Vector3[] points = new Vector3[capacity];
        Vector2[] uv = new Vector2[capacity];
        GuardShellVertex[] data = new GuardShellVertex[capacity];
        int[] faces = new int[GuardShellPatches.Length * layers * 6 * 8 * 6];
        int face = 0;
        int offset = 0;
        foreach ((float longitude,
            float latitude,
            float longitudeSpan,
            float latitudeSpan,
            float topBulge,
            Vector2 feature) in GuardShellPatches)
        {
            for (int u = 0;
                u < layers;
                u++)
            {
                // Alternate layers get a more lilac tint and a stronger line and feature
                // weighting, which makes the facets read as separate bands.
                bool alternate = u % 2 == 1;
                Color tint = Color.Lerp(
                    GuardShellBlue, GuardShellLilac, alternate ? 0.55f : 0.24f);
                for (int v = 0;
            v <= 8;
            v++)
                {
                    for (int w = 0; w <= 6; w++)
                    {
                        // Across runs from −1 to 1 over the 9 columns; v = 4 gives 0.
                        float across = 2f * v / 8f - 1f;
                        float radialRatio = Mathf.Lerp(
                            GuardShellFacetCuts[u],
                            GuardShellFacetCuts[u + 1],
                            w / 6f);
                        // Taper is 1 at radialRatio 0 and 0.6 at ±1, so patches narrow toward
                        // their ends.
                        float taper = 0.6f + 0.4f * (1f - radialRatio * radialRatio);
                        // Azimuth and height are angles in radians; the normal built from them is
                        // a unit vector on the sphere.
                        float normalizedAzimuth = longitude + longitudeSpan *
                            (radialRatio + 0.12f * across * (1f - radialRatio * radialRatio));
                        float normalizedHeight = latitude + latitudeSpan *
                            (across * taper + topBulge * radialRatio);
                        float cos = Mathf.Cos(normalizedHeight);
                        Vector3 normal = new Vector3(
                            cos * Mathf.Sin(normalizedAzimuth),
                            Mathf.Sin(normalizedHeight),
                            cos * Mathf.Cos(normalizedAzimuth));
                        // Emphasis is full while |radialRatio| ≤ 0.72 and 0 at 1. LineLight is
                        // full while |across| ≤ 0.64.
                        float emphasis = Mathf.SmoothStep(0f, 1f,
                            (1f - Mathf.Abs(radialRatio)) / .28f);
                        float lineLight = Mathf.SmoothStep(0f, 1f,
                            (1f - Mathf.Abs(across)) / 0.36f);
                        // A Gaussian highlight is centered at the patch's feature point and
                        // slanted by 1.1 per unit of radial distance.
                        float phaseDistance = radialRatio - feature.x;
                        float longitudeDistance = across - feature.y -
                            1.1f * phaseDistance;
                        float featureWeight = Mathf.Exp(-(
                            phaseDistance * phaseDistance * 11f +
                            longitudeDistance * longitudeDistance * 32f)) * (alternate ? 1f : 0.74f);
                        int cell = offset + v * 7 + w;
                        points[cell] = normal * GuardShellRadius;
                        // Every vertex samples the texture center, so the patch color comes from
                        // vertex colors only.
                        uv[cell] = new Vector2(0.5f, 0.5f);
                        data[cell] = new GuardShellVertex(
                            normal, tint, emphasis * lineLight *
                            (alternate ? 1f : 0.78f),
                            featureWeight);
                        // The last row and column only close quads started by their neighbours; 6
                        // + 1 is the row stride of 7.
                        if (w != 6 &&
                            v != 8)
                        {
                            faces[face++] = cell;
                            faces[face++] = cell + 6 + 1;
                            faces[face++] = cell + 1;
                            faces[face++] = cell + 1;
                            faces[face++] = cell + 6 + 1;
                            faces[face++] = cell + 6 + 2;
                        }
                    }
                }
                offset += rowVertices;
            }
        }
        // Stores the per-vertex data and a color buffer of matching length; every shell update
        // writes into this one buffer.
        tankGuardShellVertices = data;
        tankGuardShellColors = new Color32[capacity];
        Mesh mesh = new Mesh();
        mesh.name = "Sparse curved guard facet patches";
        mesh.MarkDynamic();
        mesh.vertices = points;
        mesh.uv = uv;
        mesh.colors32 = tankGuardShellColors;
        mesh.triangles = faces;
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Destroys only the shared template mesh and the shell material. Per-guard mesh copies are not
    /// released here.
    /// </summary>
    private void ReleaseTankGuardShell()
    {
        if (tankGuardShellMesh)
        {
            Destroy(tankGuardShellMesh);
        }
        if (tankGuardShellMaterial)
        {
            Destroy(tankGuardShellMaterial);
        }
        tankGuardShellMesh = null;
        tankGuardShellMaterial = null;
        tankGuardShellVertices = Array.Empty<GuardShellVertex>();
        tankGuardShellColors = Array.Empty<Color32>();
    }
    /// <summary>
    /// A guard that is missing, or one that is already fading out, is replaced by a fresh one when
    /// active. Reactivating during a fade therefore restarts the whole opening sequence.
    /// </summary>
    private void UpdateTankGuard(
        TankActorVisual visual,
        PlayerAvatar avatar,
        bool active,
        Vector3 floor,
        Vector3 normal)
    {
        float time = Time.unscaledTime;
        if (active)
        {
            if (visual.Guard == null || visual.Guard.Ending >= 0f)
            {
                ClearTankGuard(visual);
                visual.Guard = CreateTankGuard(time);
            }
        }
        TankGuardVisual guard = visual.Guard;
        if (guard == null)
        {
            return;
        }
        // The ending time is recorded only once, on the first inactive call.
        if (!active && guard.Ending < 0f)
        {
            guard.Ending = time;
        }
        // Example: 0.19 s after ending, SmoothStep(0.5) = 0.5 gives opacity 0.5; at 0.38 s it
        // reaches 0 and the guard is cleared.
        float opacity = guard.Ending < 0f ? 1f
            : 1f - Mathf.SmoothStep(
                0f, 1f, (time - guard.Ending) / 0.38f);
        if (opacity <= 0f)
        {
            ClearTankGuard(visual);
            return;
        }
        float age = time - guard.Started;
        if (active)
        {
            age = guard.Opening.Advance(age, 0.73f);
        }
        // Reveal rises over the first 0.16 of age and falls between 0.2 and 0.73. Sustain rises
        // between 0.23 and 0.62.
        float reveal = Mathf.SmoothStep(
            0f, 1f, age / 0.16f) * (1f -
            Mathf.SmoothStep(0f, 1f,
                (age - .2f) / 0.53f));
        float sustain = Mathf.SmoothStep(
            0f, 1f,
            (age - 0.23f) / 0.39f);
        // The hit flash decays over 0.23 s after HitAt and is forced to 0 once inactive.
        float hit = active
            ? 1f - Mathf.SmoothStep(0f,
                1f, (time - guard.HitAt) / 0.23f)
            : 0f;
        float colorAge = age * 2.8f;
        Vector3 origin = avatar.transform.position;
        Transform body = TankBodyMesh(avatar);
        Vector3 eyes = TankEyes(avatar, origin);
        // Example: eyes 1.0 above the origin gives 0.8, inside the clamp range of 0.67–1.16.
        float height = Mathf.Clamp((eyes.y - origin.y) / 1.25f,
            0.67f, 1.16f);
        Camera camera = Camera.main;
        guard.Root.transform.position = origin;
        guard.Floor.SetPositionAndRotation(floor,
            Quaternion.FromToRotation(Vector3.up, normal));
        // The ground circle fades as sustain rises, handing over to the shell.
        UpdateGuardCircle(guard.Circle, guard.CircleMesh, age,
            opacity * (1f - sustain) *
            (.82f + reveal * .18f),
            colorAge);
        // Sustain sits at floor height when the floor is above the origin, and at the origin
        // otherwise.
        guard.Sustain.localPosition = Vector3.up * Mathf.Max(
            0f, floor.y - origin.y);
        guard.Sustain.localScale = Vector3.one * height;
        UpdateTankGuardActivation(guard.Activation, guard.Sustain, age, opacity);
        float guardWave = TankColorWave(0f, colorAge);
        // Without a main camera, the tank's own eye point stands in as the viewer.
        Vector3 eye = camera ? camera.transform.position : eyes;
        Vector3 localEye = guard.Sustain.InverseTransformPoint(eye);
        // Distance is measured in sustain's scaled local space from the shell center. Arrival goes
        // from 0 at the shell radius to 1 at 0.24 beyond it.
        float wraparound = (localEye - Vector3.up * GuardShellHeight).magnitude;
        float arrival = Mathf.SmoothStep(0f, 1f,
            (wraparound - GuardShellRadius) / 0.24f);
        bool trueBubble = wraparound <= 0.745f;
        // The shell, rings, fragments and contour are all gated by sustain, so they appear only
        // after the opening flash.
        float shellOpacity = opacity * sustain;
        UpdateTankGuardShell(guard.Shell, eye, shellOpacity, hit, time, trueBubble);
        UpdateTankGuardOrbits(guard.Rings, age, shellOpacity, arrival, hit);
        UpdateTankGuardFragments(guard.Fragments, age, shellOpacity, arrival, hit);
        UpdateTankGuardContour(guard, body, eye, time,
            shellOpacity * arrival * (0.32f + 0.17f * hit), colorAge);
        Color blue = Color.Lerp(
            TankFlowColor(guardWave, 0f),
            TankGuardSustainBlue, sustain);
        TintRune(guard.FootGlow, blue, opacity * (0.026f +
            reveal * .1f + hit * 0.05f));
        if (guard.FootRing)
        {
            guard.FootRing.transform.localScale =
                Vector3.one * (1.62f * height);
            TintRune(guard.FootRing, Color.white, shellOpacity *
                (.42f + .06f *
                    Mathf.Sin(age * 2.2f) + .22f * hit));
        }
        if (guard.Lamp)
        {
            guard.Lamp.color = blue;
            guard.Lamp.intensity = opacity * (
                reveal * 1.7f +
                sustain * 0.21f + hit * 0.4f);
        }
        // Opening particles are emitted only while active, never during the fade-out.
        if (active)
        {
            EmitGuardOpening(guard, floor, time, age, colorAge);
        }
    }

    /// <summary>
    /// Shell, rings and fragments are parented under Sustain, so its per-frame position and scale
    /// carry them together. Floor holds the ground pieces.
    /// </summary>
    private TankGuardVisual CreateTankGuard(float time)
    {
        TankGuardVisual visual = new TankGuardVisual
        {
            Started = time,
            NextBurst = time
        };
        Transform root = visual.Root.transform;
        visual.Floor = TankVisualNode(root, "Ground ring");
        visual.Sustain = TankVisualNode(root, "Translucent sustained guard");
        visual.Shell = CreateTankGuardShell(visual.Sustain);
        visual.Rings = CreateTankGuardOrbits(visual.Sustain);
        visual.Fragments = CreateTankGuardFragments(visual.Sustain);
        visual.Activation = CreateTankGuardActivation(root);
        Material glow = TankGuardGroundMaterial();
        if (glow != null)
        {
            visual.FootGlow = NewRunePlane(visual.Floor, glow, "Ground illumination");
        }
        if (visual.FootGlow)
        {
            visual.FootGlow.transform.localScale = Vector3.one * 1.6800001f;
        }
        Material floorRing = TankGuardFloorRingMaterial();
        if (floorRing != null)
        {
            visual.FootRing = NewRunePlane(
                visual.Floor, floorRing, "Blue ring at the tanker's feet");
            // The ring is lifted 0.006 above the ground glow plane.
            visual.FootRing.transform.localPosition = Vector3.up * .006f;
        }
        Material streakMaterial = TankGuardStreakMaterial();
        (MeshRenderer circle, Mesh circleMesh) = NewGuardCircle(visual.Floor, streakMaterial);
        visual.Circle = circle;
        visual.CircleMesh = circleMesh;
        Material particleMaterial = TankGuardParticleMaterial();
        visual.Rise = NewGuardEmitter(
            root, "Blue activation streaks", particleMaterial,
            160, false);
        // The light starts at intensity 0 until the first update sets it.
        visual.Lamp = TankVisualNode(root, "Blue guard light").gameObject.AddComponent<Light>();
        visual.Lamp.transform.localPosition = Vector3.up * 0.32f;
        visual.Lamp.type = LightType.Point;
        visual.Lamp.color = TankEnergyBlue;
        visual.Lamp.range = 2.35f;
        visual.Lamp.intensity = 0f;
        visual.Lamp.shadows = UnityEngine.LightShadows.None;
        return visual;
    }

    /// <summary>
    /// Copies the halo material with a white texture and caches it; it returns null when no halo
    /// material exists, and so do the materials built from it.
    /// </summary>
    private Material TankGuardStreakMaterial()
    {
        if (tankGuardStreakMaterial)
        {
            return tankGuardStreakMaterial;
        }
        Material shared = EffectHaloMaterial();
        if (!shared)
        {
            return null;
        }
        ClassModPlugin plugin = this;
        Material material = new Material(shared);
        material.name = "Crisp blue guard streaks";
        material.mainTexture = Texture2D.whiteTexture;
        plugin.tankGuardStreakMaterial = material;
        return tankGuardStreakMaterial;
    }

    /// <summary>
    /// Builds a 32-wide by 64-tall streak texture; pixel u·32 + v is row u, column v. The tail
    /// fades out within about 7.7% of each end. Across the streak, a solid core up to 0.15 softens
    /// by 0.28 into a glow of 0.47·(1−across)^1.7.
    /// </summary>
    private Material TankGuardParticleMaterial()
    {
        if (tankGuardParticleMaterial)
        {
            return tankGuardParticleMaterial;
        }
        Material shared = TankGuardStreakMaterial();
        if (!shared)
        {
            return null;
        }
        // 2048 is 32 × 64.
        Color32[] pixels = new Color32[2048];
        for (int u = 0; u < 64; u++)
        {
            float lengthwise = (u + 0.5f) / 64f;
            float tail = Mathf.SmoothStep(0f,
                1f,
                Mathf.Min(lengthwise, 1f - lengthwise) * 13f);
            for (int v = 0;
            v < 32; v++)
            {
                float across = Mathf.Abs(
                    (v + 0.5f) * 2f / 32f - 1f);
                float edge = 1f - Mathf.SmoothStep(0f, 1f, (across - 0.15f) / 0.13f);
                float alpha = Mathf.Lerp(0.47f * Mathf.Pow(
                    1f - across, 1.7f), 1f, edge) * tail;
                pixels[u * 32 + v] =
                    new Color(1f, 1f, 1f, alpha);
            }
        }
        ClassModPlugin plugin = this;
        Texture2D texture = new Texture2D(
            32, 64,
            TextureFormat.RGBA32, true);
        texture.name = "Fine guard particle core and glow";
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Trilinear;
        // A negative mip bias keeps the thin streak sharper at a distance.
        texture.mipMapBias = -0.45f;
        plugin.tankGuardParticleTexture = texture;
        tankGuardParticleTexture.SetPixels32(pixels);
        // Freeing the CPU copy means these pixels cannot be read back or edited afterward.
        tankGuardParticleTexture.Apply(updateMipmaps: true, makeNoLongerReadable: true);

        ClassModPlugin plugin2 = this;
        Material material = new Material(shared);
        material.name = "Luminous blue guard particles";
        material.mainTexture = tankGuardParticleTexture;
        plugin2.tankGuardParticleMaterial = material;
        return tankGuardParticleMaterial;
    }

    /// <summary>
    /// Alpha falls off as (1−r²)³. The center is 255, r = 0.5 gives about 107, and the corners
    /// clamp to 0.
    /// </summary>
    private Material TankGuardGroundMaterial()
    {
        if (tankGuardGroundMaterial)
        {
            return tankGuardGroundMaterial;
        }
        Material shared = EffectHaloMaterial();
        if (!shared)
        {
            return null;
        }
        // The 9216 entries are 96 × 96 pixels.
        Color32[] pixels = new Color32[9216];
        for (int u = 0; u < 96; u++)
        {
            for (int v = 0; v < 96; v++)
            {
                Vector2 offset = new Vector2(
                    (2f * v + 1f) / 96f - 1f,
                    (2f * u + 1f) / 96f - 1f);
                float radial = 1f - Mathf.Clamp01(offset.sqrMagnitude);
                pixels[u * 96 + v] = new Color32(
                    byte.MaxValue, byte.MaxValue, byte.MaxValue,
                    (byte)(byte.MaxValue * radial * radial * radial));
            }
        }
        ClassModPlugin plugin = this;
        Texture2D texture = new Texture2D(96, 96, TextureFormat.RGBA32, true);
        texture.name = "Tank guard floor light";
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Trilinear;
        plugin.tankGuardGroundTexture = texture;
        tankGuardGroundTexture.SetPixels32(pixels);
        tankGuardGroundTexture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        // The texture is cached in a field, so it survives alongside the material.
        tankGuardGroundMaterial = new Material(shared) { mainTexture = tankGuardGroundTexture };
        return tankGuardGroundMaterial;
    }

    /// <summary>
    /// Draws a ring of radius 0.69 with a ±0.004 seven-lobed ripple. A sharp core of width 0.014, a
    /// rim of width 0.045 and a trail offset 0.024 outward are layered. Notch brightness varies
    /// between 0.42 and 0.98 around the ring, and the core blends toward pale blue.
    /// </summary>
    private Material TankGuardFloorRingMaterial()
    {
        if (tankGuardFloorRingMaterial)
        {
            return tankGuardFloorRingMaterial;
        }
        Material shared = TankGuardStreakMaterial();
        if (!shared)
        {
            return null;
        }
        // 36864 is 192 × 192.
        Color32[] pixels = new Color32[36864];
        for (int u = 0; u < 192; u++)
        {
            for (int v = 0; v < 192; v++)
            {
                float planeU = (2f * v + 1f) / 192f - 1f;
                float planeV = (2f * u + 1f) / 192f - 1f;
                float around = Mathf.Atan2(planeV, planeU);
                float ring = Mathf.Sqrt(planeU * planeU + planeV * planeV) -
                    (0.69f +
                    0.004f * Mathf.Sin(around * 7f + 0.5f));
                float core = Mathf.Exp(-Mathf.Pow(ring / 0.014f, 2f));
                float rim = Mathf.Exp(-Mathf.Pow(ring / 0.045f, 2f));
                float trail = Mathf.Exp(-Mathf.Pow((ring - 0.024f) / 0.088f, 2f));
                float notches = 0.7f +
                    0.16f * Mathf.Cos(around * 5f - 0.8f) +
                    0.12f * Mathf.Sin(around * 13f);
                Color color = Color.Lerp(TankGuardSustainBlue,
                    new Color(.84f, 0.91f, 1f), core * 0.68f);
                color.a = Mathf.Clamp01(notches *
                    (0.67f * core +
                    0.32f * rim + 0.15f * trail));
                pixels[u * 192 + v] = color;
            }
        }
        ClassModPlugin plugin = this;
        Texture2D texture = new Texture2D(192, 192, TextureFormat.RGBA32, true);
        texture.name = "Soft blue guard floor ring";
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Trilinear;
        // Anisotropic filtering keeps the thin ring crisp when the floor is seen at a shallow
        // angle.
        texture.anisoLevel = 8;
        texture.mipMapBias = -0.35f;
        plugin.tankGuardFloorRingTexture = texture;
        tankGuardFloorRingTexture.SetPixels32(pixels);
        tankGuardFloorRingTexture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        ClassModPlugin plugin2 = this;
        Material material = new Material(shared) { mainTexture = tankGuardFloorRingTexture };
        Material asset = (plugin2.tankGuardFloorRingMaterial = material);
        return asset;
    }
}
