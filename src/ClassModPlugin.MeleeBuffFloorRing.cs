/*
 * Builds and animates the procedural visuals of a melee buff: a feathered red ground ring mesh,
 * streaks and a rune mark that circle on it, ribbon orbits, spark columns, stars and luminous
 * particle meshes. BuildMeleeBuffGeometry fills a MeleeBuffVisual, and CreateMeleeBuffFloor
 * supplies its BuffFloorTrace. DrawMeleeBuffFloor then samples the ground, places the ring and
 * tints its renderers. Tints go through MaterialPropertyBlock fields that every call reuses and
 * overwrites. The sphere and diamond meshes are built lazily into fields and destroyed by
 * ReleaseLuminousVfx. The ring mesh is destroyed by ReleaseMeleeBuffFloor. The floor root starts
 * inactive and is shown only while the buff is strong enough and ground was found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace RepoClassMod {
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks {
        /// <summary>
        /// Brightness goes into RGB and gain, clamped to 0..1, goes into alpha; gain 1.4 gives
        /// alpha 1, and -0.2 gives 0. The same colour is written to both tint properties, because
        /// renderers may read either one.
        /// </summary>
        private void UpdateEnergyLine(LineRenderer line, Vector3[] points, float gain, float brightness = 1f) {
            line.positionCount = points.Length; line.SetPositions(points);
            // One block is created lazily and reused for every line, so its values must be set
            // again before each SetPropertyBlock.
            if (flowingLightProperties == null) flowingLightProperties = new MaterialPropertyBlock();
            Color color = new Color(brightness, brightness, brightness, Mathf.Clamp01(gain));
            flowingLightProperties.SetColor(VfxTintColor, color);
            flowingLightProperties.SetColor(VfxColor, color);
            line.SetPropertyBlock(flowingLightProperties);
        }

        /// <summary>
        /// Returns null when no material can be found, so callers must check the result. Diamonds
        /// tumble on three axes; spheres do not rotate over their lifetime.
        /// </summary>
        private ParticleSystem NewLuminousMotes(Transform parent, bool diamond, Material particleMaterial = null) {
            Material material = particleMaterial ? particleMaterial : LuminousGlintMaterial();
            // The diamond and sphere meshes are built once on first use and cached in fields that
            // are shared by every emitter.
            if (!material) return null; if (diamond && !luminousDiamond) luminousDiamond = BuildLuminousStar(); if (!diamond && !luminousSphere) luminousSphere = BuildLuminousSphere();
            ParticleSystem particles = NewFireEmitter(diamond ? "Four-point light glints" : "White light pinpoints", parent.position, material);
            // worldPositionStays is false and the local position is zeroed, so the emitter sits
            // exactly at the parent's origin and follows it.
            particles.transform.SetParent(parent, false); particles.transform.localPosition = Vector3.zero;
            ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>(); renderer.renderMode = ParticleSystemRenderMode.Mesh;
            renderer.mesh = diamond ? luminousDiamond : luminousSphere; renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            // startRotation3D is needed so the separate per-axis rotation speeds below act on mesh
            // particles.
            ParticleSystem.MainModule main = particles.main; main.maxParticles = 180; main.startRotation3D = true;
            ParticleSystem.RotationOverLifetimeModule rotation = particles.rotationOverLifetime; rotation.enabled = diamond; rotation.separateAxes = true;
            rotation.x = new ParticleSystem.MinMaxCurve(0.33f); rotation.y = new ParticleSystem.MinMaxCurve(0.82f); rotation.z = new ParticleSystem.MinMaxCurve(0.38f);
            return particles;
        }

        // A concentrated white pinpoint, shaded from a key light, with a fine halo.
        private static Mesh BuildLuminousSphere() {
            // Each quad gets four vertices of its own rather than shared ones, so every facet
            // carries its own lighting UV. Six rings by ten sectors give 60 quads, or 240 vertices
            // before the halo.
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();
            // Facing is measured against this fixed direction, and the shading is baked into UVs
            // instead of computed from normals.
            Vector3 keyLight = new Vector3(-0.32f, 0.76f, -0.56f).normalized;
            const int rings = 6, sectors = 10; // enough facets for a glassy little lens, cheap enough for hundreds of sparks
            for (int row = 0; row < rings; row++) for (int side = 0; side < sectors; side++) {
                    Vector3 a = MotePoint(row, side, rings, sectors), b = MotePoint(row, side + 1, rings, sectors), c = MotePoint(row + 1, side, rings, sectors), d = MotePoint(row + 1, side + 1, rings, sectors);
                    int first = vertices.Count;
                    foreach (Vector3 point in new[] { a, b, c, d }) {
                        // light maps the dot product from -1..1 to 0..1, and the lerp lifts it to
                        // 0.7..1. A vertex facing the key light samples 1, and one facing away
                        // samples 0.7, so no facet goes dark. The 0.5 scale gives the sphere a
                        // diameter of 1.
                        float light = 0.5f + 0.5f * Vector3.Dot(point.normalized, keyLight); uvs.Add(GlintCoreUv(Mathf.Lerp(0.7f, 1f, light))); vertices.Add(point * 0.5f);
                    }
                    // In row 0, points a and b are both the north pole, so the first triangle
                    // collapses and the second forms the cap. The bottom row does the same with c
                    // and d at the south pole.
                    triangles.AddRange(new[] { first, first + 1, first + 2, first + 1, first + 3, first + 2 });
                }
            // The halo is scaled 2.8 times around the half-unit core.
            AddGlintHalo(vertices, uvs, triangles, Vector3.one * 2.8f);
            // Normals are never calculated; the look comes entirely from the UVs.
            Mesh mesh = new Mesh(); mesh.name = "Pinpoint with a fine halo"; mesh.SetVertices(vertices); mesh.SetUVs(0, uvs); mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds(); return mesh;
        }

        /// <summary>
        /// Row 0 is the top pole (y = 1) and row == rings is the bottom (y = -1). side == sectors
        /// gives azimuth 2π, which coincides with side 0 and closes the seam.
        /// </summary>
        private static Vector3 MotePoint(int row, int side, int rings, int sectors) {
            float polar = Mathf.PI * row / rings, azimuth = Mathf.PI * 2f * side / sectors;
            return new Vector3(Mathf.Cos(azimuth) * Mathf.Sin(polar), Mathf.Cos(polar), Mathf.Sin(azimuth) * Mathf.Sin(polar));
        }

        /// <summary>
        /// The fields are not nulled. Destroyed Unity objects test false, so the lazy checks in
        /// NewLuminousMotes rebuild the meshes on the next use.
        /// </summary>
        private void ReleaseLuminousVfx() {
            if (luminousSphere) Destroy(luminousSphere);
            if (luminousDiamond) Destroy(luminousDiamond);
            if (luminousLeaf) Destroy(luminousLeaf);
            if (luminousMoteMaterial) Destroy(luminousMoteMaterial);
            if (luminousMoteRamp) Destroy(luminousMoteRamp);
        }

        private void BuildMeleeBuffGeometry(MeleeBuffVisual visual) {
            visual.SustainedFloor = CreateMeleeBuffFloor(visual.Root.transform, visual.Floor);
            for (int layer = 0; layer < 5; layer++) {
                // Layers start at 7, 75, 143, 211 and 279 degrees and sweep 25 to 53 degrees. Even
                // layers use the outer radius 1.28, odd layers the inner radius 1.105.
                float offset = layer * 68f + 7f; Vector3[] points = MeleeArc(layer % 2 == 0 ? 1.28f : 1.105f, 0.009f, offset, 25f + 7f * layer, 0f);
                // Even layers are drawn slightly wider. Every floor line gets a gain of 0.68.
                LineRenderer line = NewBuffOrbit(visual.Floor, points, layer % 2 == 0 ? 0.012f : 0.010f); visual.FloorLines.Add((line, 0.68f, true));
            }
            // Each spark steps this many radians from the last, so the nine sparks spread around
            // the circle instead of lining up.
            const float sparkAngle = 2.399963f;
            for (int particle = 0; particle < 9; particle++) {
                // The whole vector is scaled, so the 0.025 lift grows with the radius too.
                float angle = particle * sparkAngle; Vector3 origin = new Vector3(Mathf.Cos(angle), 0.025f, Mathf.Sin(angle)) * MeleeVisualRange(0.91f, 1.27f);
                // Sparks 0, 4 and 8 reach the full 0.93 height; the rest take a shorter rise.
                float rise = particle % 4 == 0 ? 0.93f : MeleeVisualRange(0.26f, 0.68f);
                // Six points are spaced evenly from origin up to origin + rise, dividing by 5 so
                // the last point lands exactly at the top.
                Vector3[] points = new Vector3[6]; for (int i = 0; i < points.Length; i++) points[i] = origin + Vector3.up * (rise * i / (points.Length - 1));
                LineRenderer fire = MeleeLine(visual.Shafts, MeleeVisualRange(0.010f, 0.019f), points);
                // The width swells from 0.15 to full at 22% of the length, then tapers to nothing
                // at the tip.
                fire.widthCurve = new AnimationCurve(new Keyframe(0f, 0.15f), new Keyframe(0.22f, 1f), new Keyframe(1f, 0f)); AddEffectHalo(fire, points, 3.6f);
                visual.Columns.Add((fire, MeleeVisualRange(0.37f, 0.88f)));
            }
            BuildMeleeSwordCrest(visual);
            for (int star = 0; star < 4; star++) {
                // Stars sit at 0, 90, 180 and 270 degrees on radius 1.17. Sine drives x and cosine
                // drives z, so star 0 lies on +z.
                float angle = star * Mathf.PI * 0.5f; Vector3 position = new Vector3(Mathf.Sin(angle), 0.06f, Mathf.Cos(angle)) * 1.17f;
                // Sizes alternate 0.24 and 0.16. The last argument steps 0.54, 0.74, 0.94, 1.14.
                AddBuffStar(visual.FloorStars, visual.Floor, position, star % 2 == 0 ? 0.24f : 0.16f, 0.54f + star * 0.2f);
            }
            for (int delayedFlash = 0; delayedFlash < 3; delayedFlash++) {
                // Successive sweeps shrink: radius 1.07, 0.89, 0.71, start 20, 119, 218 degrees,
                // sweep 157, 141, 125 degrees, rise 0.30, 0.245, 0.19.
                Transform trace = MeleeNode(visual.Burst, "Ignition scarlet sweep"); Vector3[] points = BuffRibbonPath(1.07f - 0.18f * delayedFlash, 20f + delayedFlash * 99f, 157f - 16f * delayedFlash, 0.30f - 0.055f * delayedFlash);
                LineRenderer orbit = NewBuffOrbit(trace, points, 0.037f - 0.007f * delayedFlash); visual.BurstOrbits.Add((trace, orbit));
            }

            // Variation in height, radius and sweep: short ribbons around the player.
            (float Rise, float Radius, float Start, float Sweep, float YOffset, float Width)[] bands = {
                (0.44f, 0.72f, -38f, 87f, 0.14f, 0.020f), (0.83f, 0.66f, 29f, 95f, 0.11f, 0.019f), (1.29f, 0.48f, 12f, 66f, 0.043f, 0.016f)
            };
            // Each ribbon gets its own pivot node at band.Rise, so it can be spun independently of
            // the others.
            foreach (var band in bands) {
                Transform center = MeleeNode(visual.Body, "Short rotating red ribbons"); center.localPosition = Vector3.up * band.Rise;
                Vector3[] points = BuffRibbonPath(band.Radius, band.Start, band.Sweep, band.YOffset);
                // The stored point is index (int)(33 × 0.72) = 23, about three quarters along the
                // ribbon.
                LineRenderer ribbon = NewBuffOrbit(center, points, band.Width); visual.Orbits.Add((center, ribbon, points[(int)(points.Length * 0.72f)]));
            }
        }

        // A 33-point ribbon arc that bulges slightly mid-sweep and rises along its length.
        private static Vector3[] BuffRibbonPath(float radius, float start, float sweep, float rise) {
            // The loop runs i = 0..32 inclusive, which fills all 33 slots.
            Vector3[] points = new Vector3[33];
            for (int i = 0; i <= 32; i++) {
                // The radius factor is 0.96 at u = 0, peaks near 1.032 at u = 0.5 and ends at
                // 0.984.
                float u = i / 32f, angle = (start + sweep * u) * Mathf.Deg2Rad, r = radius * (0.96f + 0.06f * Mathf.Sin(u * Mathf.PI) + 0.024f * u);
                // Height eases in: u = 0.5 reaches 0.445 × rise, and u = 1 reaches the full rise.
                points[i] = new Vector3(r * Mathf.Cos(angle), rise * u * (0.78f + 0.22f * u), r * Mathf.Sin(angle));
            }
            return points;
        }

        private LineRenderer NewBuffOrbit(Transform path, Vector3[] points, float width) {
            LineRenderer line = MeleeLine(path, width, points); Material style = MeleeSlashTraceMaterial();
            if (style) line.sharedMaterial = style;
            line.textureMode = LineTextureMode.Stretch; line.sortingOrder = 1; line.shadowCastingMode = ShadowCastingMode.Off; line.receiveShadows = false;
            // Both ends have zero width and the peak is at 68%, so the ribbon tapers like a comet.
            AnimationCurve curve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.26f, .5f), new Keyframe(.68f, 1f), new Keyframe(.85f, .76f), new Keyframe(1f, 0f));
            line.widthCurve = curve;
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(new Color(.84f, .011f, .024f), 0f), new GradientColorKey(BuffVividRed, .54f), new GradientColorKey(new Color(1f, .23f, .19f), .68f), new GradientColorKey(BuffHotEdge, .80f), new GradientColorKey(BuffVividRed, .94f) }, new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(.4f, .2f), new GradientAlphaKey(.87f, .49f), new GradientAlphaKey(1f, .75f), new GradientAlphaKey(.79f, .91f), new GradientAlphaKey(0f, 1f) });
            // The glow is optional; it gets the same width curve with a darker red.
            line.colorGradient = g; LineRenderer glow = AddEffectHalo(line, points, 3.5f); if (glow) SetEnergyGradient(glow, curve, new Color(.91f, .018f, .039f), BuffVividRed);
            // The line is returned invisible, because opacity 0 disables it; a later
            // TintBuffRibbon call must fade it in.
            TintBuffRibbon(line, 0f); return line;
        }

        private void TintBuffRibbon(LineRenderer line, float opacity) {
            MaterialPropertyBlock properties = meleeBuffRibbonTint ?? (meleeBuffRibbonTint = new MaterialPropertyBlock());
            void Apply(LineRenderer target, float gain) {
                // Material alpha only attenuates the existing chromatic gradient; white is not an energy tint.
                target.enabled = gain > 0.003f;
                Color color = new Color(1f, 1f, 1f, Mathf.Clamp01(gain)); properties.SetColor(VfxTintColor, color); properties.SetColor(VfxColor, color);
                target.SetPropertyBlock(properties);
            }
            Apply(line, opacity);
            // The first child is taken to be the glow line and gets 46% of the opacity. With
            // opacity 0.5 the glow is 0.23. With opacity 0.005 the main line stays on while the
            // glow, at 0.0023, is disabled.
            if (line.transform.childCount > 0) { LineRenderer glow = line.transform.GetChild(0).GetComponent<LineRenderer>(); if (glow) Apply(glow, opacity * 0.46f); }
        }

        // A feathered red ground ring with circulating streaks and a rune mark on its edge.
        private BuffFloorTrace CreateMeleeBuffFloor(Transform parent, Transform ignition) {
            Transform root = MeleeNode(parent, "Empowerment ground ring");
            Mesh ring = BuildMeleeBuffFloorRing();
            Material abyss = meleeVisualMaterial, hotEdge = TankGuardStreakMaterial();
            // One mesh instance is shared by the root copy at scale 1 and the ignition copy at
            // scale 1.27.
            MeshRenderer filament = AddBuffRingRenderer(root, ring, abyss, 0, 1f), spark = AddBuffRingRenderer(ignition, ring, abyss, 0, 1.27f);
            // The emission layers are added only when the hot-edge material exists and uses a
            // different shader from the base material; otherwise both stay null.
            MeshRenderer emission = null, sparkEmission = null; if (hotEdge && hotEdge.shader != abyss.shader) { emission = AddBuffRingRenderer(root, ring, hotEdge, 1, 1f); sparkEmission = AddBuffRingRenderer(ignition, ring, hotEdge, 1, 1.27f); }
            Transform rotating = MeleeNode(root, "Circulating ground streaks");
            (LineRenderer line, float gain) Streak(float yaw, float diagonal, float width, float length) {
                AnimationCurve curve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0f));
                // Each streak is a straight 2.22-unit line centred on the pivot.
                const float useful = 2.22f, half = useful * 0.5f;
                Vector3[] points = { new Vector3(-half, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(half, 0f, 0f) };
                LineRenderer line = MeleeLine(rotating, width, points); Material scarletRibbon = MeleeSlashTraceMaterial(); if (scarletRibbon) line.sharedMaterial = scarletRibbon;
                line.textureMode = LineTextureMode.Stretch; line.sortingOrder = 3; line.shadowCastingMode = ShadowCastingMode.Off; line.receiveShadows = false; line.widthCurve = curve;
                Gradient gradient = new Gradient(); gradient.SetKeys(new[] { new GradientColorKey(new Color(.5f, .095f, .035f), 0), new GradientColorKey(new Color(.86f, .024f, .042f), .32f), new GradientColorKey(new Color(1f, .055f, .048f), .58f), new GradientColorKey(BuffHotEdge, .78f), new GradientColorKey(new Color(.55f, .012f, .03f), .94f) }, new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(.12f, .25f), new GradientAlphaKey(.56f, .64f), new GradientAlphaKey(.85f, .90f), new GradientAlphaKey(1f, .96f), new GradientAlphaKey(0f, 1f) }); line.colorGradient = gradient;
                // The fourth argument is returned as the streak's gain, which DrawMeleeBuffFloor
                // multiplies into the opacity.
                LineRenderer line2 = AddEffectHalo(line, points, 2.0f); if (line2) SetEnergyGradient(line2, curve, new Color(.51f, .040f, .035f), new Color(.86f, .028f, .040f)); return (line, length);
            }
            (LineRenderer line, float gain)[] streaks = { Streak(-56f, 66f, 0.026f, 1f), Streak(57f, 42f, 0.019f, 0.85f), Streak(165f, 52f, 0.022f, .95f), Streak(250f, 31f, 0.016f, 0.72f) };
            // Radius 0.92 matches the ring's base boundary, so the mark rides the ring's edge.
            // Because it is parented to the rotating node, it circles with the streaks.
            MeshRenderer runeMark = NewRunePlane(rotating, "rune-star", false); if (runeMark) { float a = -0.05585055f; runeMark.transform.localPosition = new Vector3(Mathf.Cos(a) * 0.92f, 0.01f, Mathf.Sin(a) * 0.92f); runeMark.sortingOrder = 3; }
            // The ring stays hidden until DrawMeleeBuffFloor finds ground.
            root.gameObject.SetActive(false);
            return new BuffFloorTrace(root, rotating, ring, filament, spark, emission, sparkEmission, runeMark, streaks);
        }

        private static MeshRenderer AddBuffRingRenderer(Transform parent, Mesh shape, Material material, int order, float scale) {
            // Only x and z are scaled, so the flat ring widens without changing its thickness.
            // Order 0 marks the filament and anything else the emission.
            Transform child = MeleeNode(parent, order == 0 ? "Scarlet ring filament" : "Scarlet ring emission"); child.localScale = new Vector3(scale, 1f, scale);
            child.gameObject.AddComponent<MeshFilter>().sharedMesh = shape; MeshRenderer renderer = child.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material; renderer.sortingOrder = order; renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false; return renderer;
        }

        // Feathered ring profile: opaque around the centre line, fading toward both edges, with a hot crown near the front.
        private static Mesh BuildMeleeBuffFloorRing() {
            (float edge, float alpha)[] rows = {
                (-1f, 0f), (-.64f, .055f), (-.38f, .42f), (-.16f, .92f), (-.062f, .98f), (.063f, .98f), (.19f, .86f), (.39f, .32f), (.67f, .05f), (1f, 0f)
            };
            // Ten profile rows by 192 slices give 1920 vertices and 192 × 9 × 6 = 10368 triangle
            // indices.
            int height = rows.Length; const int slices = 192; // ~1.9 degree facets are indistinguishable at this scale
            Vector3[] vertices = new Vector3[slices * height]; Color32[] colors = new Color32[vertices.Length]; int[] triangles = new int[slices * (height - 1) * 6]; int n = 0;
            for (int slice = 0; slice < slices; slice++) {
                float azimuth = Mathf.PI * 2f * slice / slices; Vector3 radial = new Vector3(Mathf.Cos(azimuth), 0f, Mathf.Sin(azimuth));
                // This factor varies between about 0.56 and 1.0 around the ring and dims the alpha
                // in a slow, uneven roll.
                float maroonRoll = 0.78f + 0.13f * Mathf.Sin(azimuth * 4f - .8f) + .09f * Mathf.Sin(azimuth * 11f + 2f);
                // Band width varies between 0.0192 and 0.024.
                float width = 0.024f * (.9f + .1f * Mathf.Sin(azimuth * 5f + 1.3f));
                // The ring's centre radius wobbles by at most about 0.003 around 0.92.
                float boundary = 0.92f + .0016f * Mathf.Sin(azimuth * 5f) + .0013f * Mathf.Sin(azimuth * 11f + .4f);
                // The high powers give a narrow full-strength peak near 0.38 rad and a 75% peak
                // near 3.74 rad; everywhere else this is near zero.
                float crown = Mathf.Max(Mathf.Pow(Mathf.Max(0f, Mathf.Cos(azimuth - 0.38f)), 195f), 0.75f * Mathf.Pow(Mathf.Max(0f, Mathf.Cos(azimuth - 3.74f)), 140f));
                for (int row = 0; row < height; row++) {
                    (float edge, float alpha) profile = rows[row]; int index = slice * height + row;
                    // Edge values from -1 to 1 push each vertex inward or outward by the local
                    // half-width.
                    vertices[index] = radial * (boundary + profile.edge * width);
                    // hotCore is non-zero only where |edge| < 0.25, which covers the four inner
                    // rows. At edge 0.063 with crown 1, hotCore is 0.748.
                    float hotCore = crown * Mathf.Clamp01(1f - Mathf.Abs(profile.edge) * 4f); Color color = Color.Lerp(BuffVividRed, BuffHotEdge, hotCore);
                    color.a = profile.alpha * Mathf.Lerp(maroonRoll, 1f, hotCore); colors[index] = color;
                    // The last row has no row beyond it. The modulo wraps slice 191 to slice 0,
                    // which closes the loop.
                    if (row == height - 1) continue; int next = ((slice + 1) % slices) * height + row;
                    triangles[n++] = index; triangles[n++] = next; triangles[n++] = index + 1; triangles[n++] = next; triangles[n++] = next + 1; triangles[n++] = index + 1;
                }
            }
            // Vertices are assigned before the triangles that index them. There are no UVs or
            // normals; vertex colours carry the whole look.
            Mesh mesh = new Mesh(); mesh.name = "Empowerment feathered floor ring"; mesh.vertices = vertices; mesh.colors32 = colors; mesh.triangles = triangles; return mesh;
        }

        private void ReleaseMeleeBuffFloor(BuffFloorTrace trace) {
            // Only the ring mesh is destroyed here; the renderers and nodes are left untouched.
            if (trace != null && trace.Shape) Destroy(trace.Shape);
        }

        private void DrawMeleeBuffFloor(MeleeBuffVisual visual, Vector3 feet, float age, float fade, bool isLocal) {
            BuffFloorTrace trace = visual.SustainedFloor; if (trace == null) return;
            // The ring fades in from age 0.19 to 0.53. At age 0.36 the smoothstep gives 0.5, so
            // strength is fade × 0.47 for the local player.
            float strength = fade * Mathf.SmoothStep(0f, 1f, (age - .19f) / .34f) * (isLocal ? .94f : .99f);
            // The ground is resampled at most every 0.1 s of unscaled time, or sooner once the
            // feet move more than about 0.134 units.
            if (strength > 0.005f && (Time.unscaledTime >= trace.NextSample || (feet - trace.SampledFeet).sqrMagnitude > 0.018f)) {
                trace.NextSample = Time.unscaledTime + 0.1f; trace.SampledFeet = feet;
                // The ring counts as grounded only when the hit lies within 0.30 vertically of the
                // feet.
                trace.Grounded = MeteorTerrain.TryGroundEffectFloor(feet, out RaycastHit hit) && Mathf.Abs(hit.point.y - feet.y) <= .30f;
                // On a miss, the last ground point and normal are kept.
                if (trace.Grounded) { trace.GroundPoint = hit.point; trace.GroundNormal = hit.normal; }
            }
            bool show = strength > .005f && trace.Grounded; if (trace.Root.gameObject.activeSelf != show) trace.Root.gameObject.SetActive(show); if (!show) return;
            // The feet are projected onto the sampled ground plane along its normal.
            Vector3 projected = feet - Vector3.Dot(feet - trace.GroundPoint, trace.GroundNormal) * trace.GroundNormal;
            // The ring is lifted 0.024 off the surface and tilted so its up axis matches the
            // ground normal.
            trace.Root.SetPositionAndRotation(projected + trace.GroundNormal * 0.024f, Quaternion.FromToRotation(Vector3.up, trace.GroundNormal));
            TintRune(trace.Ring, new Color(.85f, .19f, .21f), strength * .3f);
            TintRune(trace.Halo, BuffVividRed, strength * .09f);
            trace.Circulation.localRotation = BuffFloorRotation(age);
            foreach ((LineRenderer line, float gain) in trace.Streaks) TintBuffRibbon(line, strength * gain);
            // The seventh power of the sine gives short, sharp flashes. The scale follows the
            // flash between 0.065 and 0.125.
            if (trace.Catchlight) { float glint = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(age * 10f + .9f)), 7f); trace.Catchlight.transform.localScale = Vector3.one * Mathf.Lerp(.065f, .125f, glint); TintRune(trace.Catchlight, BuffHotEdge, strength * glint * .82f); }
        }

        /// <summary>
        /// The negative yaw turns the circulation steadily at BuffFloorDegreesPerSecond as the buff
        /// ages.
        /// </summary>
        private static Quaternion BuffFloorRotation(float age) => Quaternion.Euler(0f, -age * BuffFloorDegreesPerSecond, 0f);
    }
}
