/*
 * Builds and animates the Tank ultimate effect. UpdateTankUltimate runs each frame: it creates the
 * visual on activation, recreates it when `until` changes, and fades it out once the ability ends.
 * While the visual lives, it drives the activation pulse, the armour body and the taunt markers in
 * that order, sharing one age, fade and camera. The body update repaints camera-facing glow copies
 * of the avatar's renderers, turns the belt and orbit rings, and emits sparks and particles.
 * Timestamps stored on the visual and armour objects throttle each repeating job. The star texture
 * and material are built once and cached in plugin fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Rendering;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// Returns at once when the visual has no Armor. The body follows the avatar's position and
        /// stretches with stature, and x/z never narrow below 0.87: stature 0.5 gives x and z 0.935
        /// and y 0.5.
        /// </summary>
        private void UpdateTankUltimateBody(TankUltimateVisual visual, PlayerAvatar avatar, Camera camera, bool firstPerson, bool active, float time, float age, float fade)
        {
            var body = visual.Armor;
            if (body == null) return;
            float stature = TankUltimateStature(avatar);
            visual.Body.position = avatar.transform.position;
            visual.Body.localScale = new Vector3(Mathf.Lerp(0.87f, 1f, stature), stature, Mathf.Lerp(0.87f, 1f, stature));
            float energyOpacity = fade * TankUltimateLayout.TankBodyBrightness(age);
            body.Light.intensity = fade * TankUltimateLayout.TankBodyLightPower(age, firstPerson);
            // One colour phase, 2.8 per second of age, is shared by the emission surfaces, belt,
            // orbit rings, orbit sparks and body particles so their colour waves stay in step.
            float phase = age * 2.8f;
            UpdateTankEmissionSurfaces(visual, body, TankBodyMesh(avatar), camera, time, energyOpacity, phase);
            // unlockAge is negative while the activation pulse plays, so the belt, rings and
            // sparks stay hidden until the pulse finishes.
            float unlockAge = age - TankUltimateLayout.PulseDuration;
            // In first person the worn pieces drop to 46% opacity so they crowd the local player's
            // view less.
            float wearOpacity = fade * (firstPerson ? 0.46f : 1f);
            UpdateTankUltimateBelt(body.Belt, unlockAge, wearOpacity, phase);
            // Chest ramp over the first 0.24 s after unlock; SmoothStep clamps, so any negative
            // unlockAge gives 0, and unlockAge 0.12 gives 0.5.
            float chest = Mathf.SmoothStep(0f, 1f, unlockAge / 0.24f);
            foreach (var orbit in body.Orbits)
            {
                var ring = orbit.Item1;
                // Each orbit tuple holds the ring, its yaw speed in degrees per second of
                // unlockAge, its x tilt in degrees, and a multiplier on its opacity.
                float speed = orbit.Item2, tilt = orbit.Item3, order = orbit.Item4;
                var renderer = ring.Renderer;
                renderer.enabled = unlockAge > 0f;
                if (!renderer.enabled) continue;
                renderer.transform.localRotation = Quaternion.Euler(tilt, unlockAge * speed, 0f);
                ring.Update(phase);
                TintRune(renderer, Color.white, wearOpacity * chest * order);
            }
            // Orbit sparks and body particles start only after unlock, like the rings above.
            if (unlockAge <= 0f) return;
            UpdateTankOrbitSparks(body, unlockAge, energyOpacity * chest * (firstPerson ? 0.74f : 1f), phase);
            // Body particles come in bursts every 0.052 s, only while the ability is still active
            // and the chest ramp has passed 0.2.
            if (active && chest > .2f && time >= visual.NextBodyParticle)
            {
                // The next burst is scheduled from the current time, not the previous deadline, so
                // a long frame never triggers catch-up bursts.
                visual.NextBodyParticle = time + 0.052f;
                EmitTankUltimateBodyParticles(visual, wearOpacity * chest, phase);
            }
        }

        /// <summary>
        /// `age` here is the unlock age passed in by the body update, so the belt stays disabled
        /// until the pulse is over. Its yaw comes from the layout, with a fixed 1.8° tilt, and
        /// panel ends and authored colours go to the flow update.
        /// </summary>
        private void UpdateTankUltimateBelt(TankUltimateBelt belt, float age, float opacity, float colorPhase)
        {
            var renderer = belt.Flow.Renderer;
            renderer.enabled = age > 0f;
            if (!renderer.enabled) return;
            renderer.transform.localRotation = Quaternion.Euler(1.8f, TankUltimateLayout.TankBeltYaw(age), 0f);
            belt.Flow.Update(colorPhase, belt.PanelEnds, belt.AuthoredColors, age);
            TintRune(renderer, Color.white, opacity);
        }
        /// <summary>
        /// Rebuilds every orbit spark from scratch on each call: five per body arc are written into
        /// OrbitParticles, and SetParticles replaces the system's contents with the first n. The
        /// buffer must hold at least five times BodyArcs.Length entries. Nearly invisible sparks
        /// are skipped, so n can be smaller than that.
        /// </summary>
        private static void UpdateTankOrbitSparks(TankUltimateBody armor, float age, float strength, float colorPhase)
        {
            if (!armor.OrbitSparks) return;
            int n = 0;
            for (int b = 0; b < TankUltimateLayout.BodyArcs.Length; b++)
            {
                var arc = TankUltimateLayout.BodyArcs[b];
                float speed = TankUltimateLayout.BodyArcSpeed(b);
                float dir = Mathf.Sign(speed);
                var plane = Quaternion.Euler(TankUltimateLayout.BodyArcTilt(b), age * speed, 0f);
                for (int i = 0; i < 5; i++)
                {
                    // Loop periods are 0.43, 0.55 and 0.67 s for i % 3 = 0, 1 and 2, so
                    // neighbouring sparks drift out of step.
                    float travel = 0.43f + (i % 3) * 0.12f;
                    // The per-arc (0.37) and per-spark (0.29) offsets stagger where each spark
                    // sits in its 0–1 cycle.
                    float t = Mathf.Repeat(age / travel + b * 0.37f + i * 0.29f, 1f);
                    // Fades in over t 0–0.16 and out between t 0.27 and 0.83. At t = 0.5 the
                    // fade-in is 1 and the fade-out term is about 0.37, giving fade ≈ 0.63.
                    float fade = Mathf.SmoothStep(0f, 1f, t / 0.16f) * (1f - Mathf.SmoothStep(0f, 1f, (t - 0.27f) / 0.56f));
                    float twinkle = Mathf.Sin(t * 10.8f + b * 0.71f + i * 1.68f);
                    float alpha = strength * fade * (0.76f + 0.24f * twinkle);
                    if (alpha <= 0.008f) continue;
                    // Fraction along the arc. Sparks start spread by 0.17 per index and slide
                    // against the arc's spin sign as t grows. For i = 0 at t = 0.42 this is
                    // exactly 0.16.
                    float fromPivot = 0.16f + i * 0.17f - dir * (t - 0.42f) * 0.31f;
                    float azimuth = arc.Start + arc.Sweep * fromPivot;
                    // Alternate sparks sit 0.027 further from the arc radius and creep out by
                    // 0.018 over a cycle; the height also jitters by −0.032, 0 or +0.032 with i %
                    // 3 and rises 0.043.
                    float x = arc.Radius + 0.012f + (i % 2) * 0.027f + t * 0.018f;
                    float y = TankUltimateLayout.BodyArcHeight(arc, fromPivot) + (i % 3 - 1) * 0.032f + t * 0.043f;
                    // Every third spark gets the 0.78 colour mix and the larger 0.09 size; the
                    // rest get 0.28 and 0.052.
                    var color = TankFlowColor(TankColorWave(azimuth + y * 0.75f, colorPhase), i % 3 == 0 ? 0.78f : 0.28f);
                    color.a = Mathf.Clamp01(alpha);
                    // The position is rotated into the arc's spinning plane. Lifetime stays at 1
                    // because the particles are rewritten each frame instead of ageing.
                    armor.OrbitParticles[n++] = new ParticleSystem.Particle
                    {
                        position = plane * UltimatePolar(azimuth, x, y), startColor = color,
                        startSize = (i % 3 == 0 ? 0.09f : 0.052f) * (0.58f + .42f * fade),
                        startLifetime = 1f, remainingLifetime = 1f, rotation = (i % 2) * 23f
                    };
                }
            }
            armor.OrbitSparks.SetParticles(armor.OrbitParticles, n);
        }
        /// <summary>
        /// Emits three particles per burst at random angles around the body. Each gets a streak
        /// when BodyStreaks exists; only the first also gets a mote. The first particle uses the
        /// brighter 0.75 colour mix and a longer streak.
        /// </summary>
        private void EmitTankUltimateBodyParticles(TankUltimateVisual visual, float strength, float colorPhase)
        {
            for (int i = 0; i < 3; i++)
            {
                float azimuth = TankVisualRange(0f, 6.2831855f), height = TankVisualRange(0.38f, 0.7f), outward = TankVisualRange(0.45f, 1.28f);
                var color = TankFlowColor(TankColorWave(azimuth, colorPhase), i == 0 ? 0.75f : 0.31f);
                color.a = strength * TankVisualRange(0.42f, 0.88f);
                if (visual.BodyStreaks)
                {
                    float length = i == 0 ? TankVisualRange(0.13f, 0.29f) : TankVisualRange(0.045f, 0.12f);
                    EmitGuardParticle(visual.BodyStreaks, UltimatePolar(azimuth, height, TankVisualRange(0.15f, 0.96f)), outward,
                        TankVisualRange(.006f, 0.012f), length, TankVisualRange(0.23f, 0.65f), color);
                }
                if (i == 0 && visual.BodyMotes)
                {
                    float size = TankVisualRange(0.022f, 0.048f);
                    // The mote is offset 0.85 rad around from its streak so the two do not
                    // overlap.
                    Emit(visual.BodyMotes, UltimatePolar(azimuth + 0.85f, height + 0.05f, TankVisualRange(0.25f, 1.15f)), UltimatePolar(azimuth + 0.85f, 0.08f, outward * 0.63f), color, size, TankVisualRange(0.45f, 0.78f));
                }
            }
        }
        /// <summary>
        /// Builds the belt as one ribbon mesh. Panels are spaced π/6 (30°) apart. Each panel is a
        /// flat-ended hexagon of half-width r and height ±0.06, drawn as two filled halves, four
        /// outlines and two arcs. The renderer starts disabled and the mesh colours are kept for
        /// the flow update.
        /// </summary>
        private void BuildTankUltimateBelt(TankUltimateBody armor, Transform root, Material material)
        {
            var belt = TankVisualNode(root, "Segmented shield belt");
            belt.localPosition = Vector3.up * TankUltimateLayout.BeltHeight;
            var mesh = new UltimateRibbonMesh();
            var panelEnds = new int[TankUltimateLayout.BeltPanels];
            float step = Mathf.PI / 6f;
            // r is 41.5% of a panel's spacing measured along the belt, so panels leave gaps; bevel
            // is the horizontal inset of the slanted corners.
            float r = step * 0.415f * TankUltimateLayout.BeltRadius, bevel = step * 0.093f * TankUltimateLayout.BeltRadius;
            var shape = new[] { new Vector2(-r, 0f), new Vector2(-r + bevel, -0.06f), new Vector2(r - bevel, -0.06f), new Vector2(r, 0f), new Vector2(r - bevel, 0.06f), new Vector2(-r + bevel, 0.06f) };
            var bevels = new Vector2[shape.Length];
            // Per-corner offset direction: the 90° rotation of the summed edge directions, divided
            // by 1 + dot. This is a unit normal on a straight run and a longer miter at corners
            // (√2 at a right angle), so outlines offset from the shape stay parallel to its edges.
            for (int p = 0; p < shape.Length; p++)
            {
                var before = (shape[p] - shape[(p + shape.Length - 1) % shape.Length]).normalized;
                var after = (shape[(p + 1) % shape.Length] - shape[p]).normalized;
                var outward = new Vector2(-before.y - after.y, before.x + after.x);
                bevels[p] = outward / (1f + Vector2.Dot(before, after));
            }
            for (int i = 0; i < TankUltimateLayout.BeltPanels; i++)
            {
                // Every third panel (0, 3, 6, …) is an accent, with stronger alpha and wider lines
                // throughout.
                float azimuth = i * step; bool accent = i % 3 == 0;
                var deep = Color.Lerp(TankEnergyBlue, TankEnergyCyan, accent ? 0.4f : 0.23f);
                deep.a = accent ? 0.25f : 0.14f;
                // The faint face fills the half with y ≥ 0 (corners 0, 3, 4, 5); the brighter core
                // face below fills the half with y ≤ 0 (corners 0, 1, 2, 3).
                AddBeltFace(mesh, azimuth, deep, shape[0], shape[3], shape[4], shape[5]);
                var core = Color.Lerp(TankEnergyBlue, TankEnergyCyan, accent ? 0.51f : 0.43f);
                core.a = accent ? 0.41f : 0.28f;
                AddBeltFace(mesh, azimuth, core, shape[0], shape[1], shape[2], shape[3]);
                // Four outlines are layered: a wide dim blue glow, a thin bright cyan line, then
                // two near-white lines shifted by the layout's inner and outer offsets.
                AddBeltOutline(mesh, shape, bevels, azimuth, 0f, 0.016f, TankEnergyBlue, 0.29f);
                AddBeltOutline(mesh, shape, bevels, azimuth, 0f, accent ? 0.0072f : .006f, TankEnergyCyan, accent ? 0.88f : 0.69f);
                AddBeltOutline(mesh, shape, bevels, azimuth, TankUltimateLayout.BeltInnerOffset, 0.0033f, Color.Lerp(TankEnergyCyan, TankEnergyWhite, 0.45f), accent ? 0.67f : 0.54f);
                AddBeltOutline(mesh, shape, bevels, azimuth, TankUltimateLayout.BeltOuterOffset, TankUltimateLayout.BeltOuterWidth, Color.Lerp(TankEnergyCyan, TankEnergyWhite, 0.62f), accent ? 1f : 0.9f);
                // The angular width of the centre arc equals 1.9·r at the belt radius, about 0.413
                // rad, so it spans most of the panel.
                float innerWidth = r * 1.9f / TankUltimateLayout.BeltRadius;
                AddTankBodyArc(mesh, new TankUltimateLayout.Arc(0.589f, 0f, azimuth - innerWidth * 0.5f, innerWidth, 0.0022f, 0.30f), true);
                var top = new TankUltimateLayout.Arc(0.589f - 0.002f, accent ? 0.002f : -0.021f, azimuth - step * 0.24f, step * 0.48f, accent ? 0.011f : .006f, accent ? 1f : .56f);
                // panelEnds[i] records the vertex count after panel i, marking where each panel's
                // vertices stop for the flow update.
                AddTankBodyArc(mesh, top, true); panelEnds[i] = mesh.Vertices.Count;
            }
            var flower = AddUltimateMesh(armor.Meshes, belt, material, mesh);
            // Stays hidden until UpdateTankUltimateBelt enables it once the unlock age turns
            // positive.
            flower.enabled = false;
            armor.Belt = new TankUltimateBelt(flower, mesh.Colors, panelEnds);
        }

        /// <summary>
        /// Wraps a flat belt point onto a cylinder of radius 0.59: x becomes extra angle (x = 0.059
        /// adds 0.1 rad), and the radius grows by the fold lift for that height.
        /// </summary>
        private static Vector3 ToTankBeltPoint(float angle, Vector2 point)
        {
            return UltimatePolar(angle + point.x / 0.59f, 0.59f + TankUltimateLayout.BeltFoldLift(point.y), point.y);
        }

        /// <summary>
        /// Samples eight points along each edge of the corner polygon. The centre sits at x = 0,
        /// halfway between the heights of corners 0 and 2: y = 0.03 for the upper face and −0.03
        /// for the lower.
        /// </summary>
        private static void AddBeltFace(UltimateRibbonMesh mesh, float angle, Color color, params Vector2[] corners)
        {
            var points = new Vector3[corners.Length * 8];
            for (int i = 0; i < corners.Length; i++)
            {
                var from = corners[i]; var to = corners[(i + 1) % corners.Length];
                for (int s = 0; s < 8; s++) points[i * 8 + s] = ToTankBeltPoint(angle, Vector2.Lerp(from, to, s / 8f));
            }
            var center = ToTankBeltPoint(angle, new Vector2(0f, (corners[0].y + corners[2].y) * 0.5f));
            mesh.Face(points, center, (Color32)color);
        }

        /// <summary>
        /// Walks the shape eight samples per edge. The inclusive bound adds one last sample that
        /// wraps to corner 0, closing the loop. Each sample adds an edge pair straddling the offset
        /// outline, `width` wide along the interpolated bevel. For example, v = 13 lands on edge
        /// 1→2 at u = 5/8.
        /// </summary>
        private static void AddBeltOutline(UltimateRibbonMesh mesh, Vector2[] shape, Vector2[] bevels, float angle, float offset, float width, Color color, float gain)
        {
            color.a = gain;
            mesh.Begin();
            for (int v = 0; v <= shape.Length * 8; v++)
            {
                int a = (v / 8) % shape.Length, b = (a + 1) % shape.Length;
                float u = (v % 8) / 8f;
                var bevel = Vector2.Lerp(bevels[a], bevels[b], u);
                var point = Vector2.Lerp(shape[a], shape[b], u) + bevel * offset;
                var half = bevel * (width * 0.5f);
                mesh.Edge(ToTankBeltPoint(angle, point - half), ToTankBeltPoint(angle, point + half), color);
            }
        }
        /// <summary>
        /// Draws an arc as two tapered bands: a blue glow five times as wide at 75% gain, then a
        /// core lightened towards white by the arc's gain. Belt arcs spread their width vertically
        /// and follow the fold lift; body arcs spread it radially with the layout's height curve.
        /// </summary>
        private static void AddTankBodyArc(UltimateRibbonMesh mesh, TankUltimateLayout.Arc arc, bool onBelt = false)
        {
            void Band(float width, Color color, float gain)
            {
                mesh.Begin();
                for (int i = 0; i <= 40; i++)
                {
                    float uFlow = i / 40f;
                    float azimuth = arc.Start + arc.Sweep * uFlow;
                    // Max clamps the tiny negative sine that float rounding yields at uFlow = 1,
                    // so Pow never gets a negative base.
                    float along = Mathf.Max(0f, Mathf.Sin(uFlow * Mathf.PI));
                    // Ends keep 16% of the width. At along = 0.5 the taper is 0.16 + 0.84·0.64 ≈
                    // 0.70.
                    float taper = Mathf.Lerp(0.16f, 1f, Mathf.Pow(along, 0.65f));
                    float height = onBelt ? arc.Height : TankUltimateLayout.BodyArcHeight(arc, uFlow);
                    color.a = gain * along;
                    float width0 = width * taper * 0.5f;
                    var at = onBelt ? UltimatePolar(azimuth, arc.Radius + TankUltimateLayout.BeltFoldLift(height - width0), height - width0) : UltimatePolar(azimuth, arc.Radius - width0, height);
                    var outerPoint = onBelt ? UltimatePolar(azimuth, arc.Radius + TankUltimateLayout.BeltFoldLift(height + width0), height + width0) : UltimatePolar(azimuth, arc.Radius + width0, height);
                    mesh.Edge(at, outerPoint, color);
                }
            }
            Band(arc.Width * 5f, TankEnergyBlue, arc.Gain * 0.75f);
            Band(arc.Width, Color.Lerp(TankEnergyCyan, TankEnergyWhite, arc.Gain), arc.Gain);
        }

        /// <summary>
        /// Rescans the avatar's renderers every 0.8 s and repaints vertex colours at most 30 times
        /// a second, while the pose and tint update every frame. A glow is switched off when there
        /// is no camera, its source is gone, hidden, shadow-only, inactive or culled by the
        /// camera's mask, or the strength is negligible.
        /// </summary>
        private void UpdateTankEmissionSurfaces(TankUltimateVisual visual, TankUltimateBody armor, Transform body, Camera camera, float time, float strength, float colorPhase)
        {
            if (time >= armor.NextSurfaceScan)
            {
                armor.NextSurfaceScan = time + 0.8f;
                ScanTankEmissionSurfaces(visual, armor, body);
            }
            bool paint = time >= armor.NextSurfaceUpdate;
            if (paint) armor.NextSurfaceUpdate = time + 1f / 30f;
            foreach (var surface in armor.Surfaces)
            {
                var source = surface.Source; var glow = surface.Glow;
                if (!camera || !source || !source.enabled || source.forceRenderingOff || source.shadowCastingMode == ShadowCastingMode.ShadowsOnly || !source.gameObject.activeInHierarchy || (camera.cullingMask & (1 << source.gameObject.layer)) == 0 || strength <= 0.006f)
                {
                    glow.enabled = false;
                    continue;
                }
                glow.enabled = true;
                // A surface that has never been painted is painted at once instead of waiting for
                // the 30 Hz slot.
                bool lighting = paint || surface.Colors.Count == 0;
                surface.UpdatePose(lighting, 0.005f);
                if (lighting) PaintTankEmissionSurface(surface, camera.transform.position, colorPhase, true);
                TintRune(glow, Color.white, strength);
            }
        }

        /// <summary>
        /// Returns without changes when either the body or the streak material is missing.
        /// Otherwise it first drops surfaces whose source renderer has been destroyed, walking
        /// backwards so RemoveAt never skips an entry, and frees their glow object and mesh. It
        /// then adds a surface for every renderer under the body, inactive ones included, that is
        /// not shadow-only and not yet tracked.
        /// </summary>
        private void ScanTankEmissionSurfaces(TankUltimateVisual visual, TankUltimateBody armor, Transform body)
        {
            var material = TankGuardStreakMaterial();
            if (!body || !material) return;
            for (int i = armor.Surfaces.Count - 1; i >= 0; i--)
            {
                var surface = armor.Surfaces[i];
                if (surface.Source) continue;
                Destroy(surface.Glow.gameObject); Destroy(surface.Mesh); armor.Meshes.Remove(surface.Mesh); armor.Surfaces.RemoveAt(i);
            }
            var renderers = body.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                var source = renderers[r];
                if (source.shadowCastingMode == ShadowCastingMode.ShadowsOnly || armor.Surfaces.Exists(surface => surface.Source == source)) continue;
                var created = NewEmissionSurface(visual.Root.transform, source, material, "Tank surface light", 0.005f);
                if (created == null) continue;
                armor.Meshes.Add(created.Mesh); armor.Surfaces.Add(created);
            }
        }

        /// <summary>
        /// Gives each vertex a colour from the angle between its normal and the direction to the
        /// eye, with the eye moved into the glow's local space first. The glow is disabled when the
        /// normals and positions differ in count or are empty.
        /// </summary>
        private static void PaintTankEmissionSurface(VfxEmissionSurface surface, Vector3 eye, float colorPhase, bool bodyFill = false)
        {
            if (surface.Normals.Count != surface.Positions.Count || surface.Positions.Count == 0) { surface.Glow.enabled = false; return; }
            surface.Colors.Clear();
            var eyeLocal = surface.Glow.transform.InverseTransformPoint(eye);
            for (int i = 0; i < surface.Positions.Count; i++)
            {
                var normal = surface.Normals[i].normalized;
                var from = surface.Positions[i];
                float dot = Vector3.Dot(normal, (eyeLocal - from).normalized);
                // A rim term: zero for back-facing vertices, strongest near grazing. dot 0.5 gives
                // 0.5^1.85 ≈ 0.28, while dot 0.08 gives about 0.86 × 0.5 ≈ 0.43 after the fade-in
                // over dot 0–0.16.
                float facing = dot <= 0f ? 0f : Mathf.Pow(Mathf.Clamp01(1f - dot), 1.85f) * Mathf.SmoothStep(0f, 1f, dot / 0.16f);
                if (bodyFill)
                {
                    // Fades in between dot −0.025 and 0.155, so faces just past the silhouette
                    // still glow faintly; body alpha runs from 0.27 up to 0.64 with facing.
                    float visibleBack = Mathf.SmoothStep(0f, 1f, (dot + 0.025f) / .18f);
                    var bodyColor = Color.Lerp(TankUltimateGlowBlue, TankEnergyWhite, facing * .56f);
                    bodyColor.a = visibleBack * (0.27f + facing * 0.37f);
                    surface.Colors.Add(bodyColor);
                    continue;
                }
                // In the flow colouring, downward normals get a small alpha boost and facing
                // drives both brightness and alpha.
                float below = Mathf.Clamp01(normal.y * -0.68f);
                var flowColor = TankFlowAt(normal, colorPhase + from.y, Mathf.Clamp01(facing * 1.2f));
                flowColor.a = Mathf.Clamp01(0.09f + below * 0.064f + facing * 1.17f);
                surface.Colors.Add(flowColor);
            }
            surface.Mesh.SetColors(surface.Colors);
        }

        /// <summary>
        /// `active` is now &lt; until. A fresh visual is built when none exists, when `until`
        /// differs (a new activation), or when the old one is already fading. It starts at the
        /// current age, so a late start skips ahead. A null result from creation means nothing is
        /// drawn. On deactivation the end time is stamped and the particle systems stop emitting,
        /// so live particles finish naturally.
        /// </summary>
        private void UpdateTankUltimate(TankActorVisual owner, PlayerAvatar avatar, bool isLocal, double until, double now, Vector3 floor, Vector3 floorNormal)
        {
            var visual = owner.Ultimate; bool active = now < until; float time = Time.unscaledTime;
            if (active && (visual == null || visual.Until != until || visual.Ending >= 0f)) { ClearTankUltimate(owner); visual = owner.Ultimate = CreateTankUltimate(isLocal, until, TankUltimateAge(until, now), floor, floorNormal); }
            if (visual == null) return;
            if (!active && visual.Ending < 0f) { visual.Ending = time; if (visual.Sparks) visual.Sparks.Stop(true, ParticleSystemStopBehavior.StopEmitting); if (visual.BodyStreaks) visual.BodyStreaks.Stop(true, ParticleSystemStopBehavior.StopEmitting); if (visual.BodyMotes) visual.BodyMotes.Stop(true, ParticleSystemStopBehavior.StopEmitting); }
            // Ends over 0.42 seconds of unscaled time from the moment the
            // ability stopped.
            float fade = visual.Ending < 0f ? 1f : 1f - Mathf.SmoothStep(0f, 1f, (time - visual.Ending) / .42f);
            if (fade <= 0f) { ClearTankUltimate(owner); return; }
            float age = TankUltimateAge(visual.Until, now);
            if (active) age = visual.Opening.Advance(age, TankUltimateLayout.PulseDuration);
            // Camera.main may be null. The pulse then falls back to an identity billboard rotation
            // and the body turns its surface glows off.
            var camera = Camera.main; UpdateTankUltimatePulse(visual, camera, time, age, fade); UpdateTankUltimateBody(visual, avatar, camera, isLocal, active, time, age, fade); UpdateTankTauntMarkers(visual, avatar, camera, time, age, fade, active);
        }
        /// <summary>
        /// Age counts up from 0 as time runs out. When `until - now` equals 15,
        /// age is 0. At `until` it reaches 15, and it stays clamped there
        /// afterwards.
        /// </summary>
        private static float TankUltimateAge(double until, double now) => Mathf.Clamp(TankUltimateLayout.Duration - (float)(until - now), 0f, TankUltimateLayout.Duration);
        /// <summary>
        /// Does nothing without a pulse and removes it once age reaches PulseDuration. The floor
        /// ramps over 0.14 s, the chest ramp starts at 0.035 s, the radius eases out cubically over
        /// 0.52 s (age 0.26 gives 0.875 of the way), and alpha fades between 0.29 and 0.92 s.
        /// </summary>
        private void UpdateTankUltimatePulse(TankUltimateVisual visual, Camera camera, float time, float age, float fade)
        {
            if (!visual.Pulse) return;
            if (age >= TankUltimateLayout.PulseDuration) { ClearTankUltimatePulse(visual); return; }
            float floor = Mathf.SmoothStep(0f, 1f, age / 0.14f), chest = Mathf.SmoothStep(0f, 1f, (age - 0.035f) / 0.24f);
            float grow = 1f - Mathf.Pow(1f - Mathf.Clamp01(age / 0.52f), 3f), fadeOut = 1f - Mathf.SmoothStep(0f, 1f, (age - 0.29f) / 0.63f);
            float radius = Mathf.Lerp(0.16f, TankUltimateLayout.PulseFullScale, grow), alpha = floor * fade * fadeOut;
            visual.Floor.localScale = new Vector3(radius, 1f, radius);
            visual.Pillars.localScale = new Vector3(radius, Mathf.Lerp(0.07f, 1f, chest), radius);
            visual.Air.localScale = new Vector3(radius, 1f, radius);
            visual.Air.localPosition = Vector3.up * (TankUltimateLayout.UpperHeight * Mathf.Lerp(0.24f, 1f, chest));
            visual.Air.localRotation = Quaternion.Euler(TankUltimateLayout.UpperTilt, age * TankUltimateLayout.UpperYaw, 0f);
            visual.AirDetail.localRotation = Quaternion.Euler(0f, age * 83f, 0f);
            float colorPhase = age * 4.1f;
            foreach (var flow in visual.Energy) { flow.Update(colorPhase); TintRune(flow.Renderer, Color.white, alpha); }
            // One rotation shared by every star plane so they follow the camera's orientation.
            var roll = camera ? camera.transform.rotation * Quaternion.Euler(-90f, 0f, 0f) : Quaternion.identity;
            foreach (var item in visual.Stars)
            {
                // Item2 is the blue swell plane and Item3 the white core plane, as added in
                // CreateTankUltimate; the swell is drawn 1.85× larger with the unlightened colour.
                var star = item.Item1; var cert = item.Item2; var halo = item.Item3;
                // A squared sine between 0 and 1 gives each star its own twinkle, scaling size
                // between 68% and 100% of star.Size.
                float pulse = Mathf.Pow(0.5f + 0.5f * Mathf.Sin(age * 5.2f + star.Phase), 2f), size = star.Size * (0.68f + 0.32f * pulse);
                cert.transform.rotation = halo.transform.rotation = roll;
                cert.transform.localScale = Vector3.one * (size * 1.85f); halo.transform.localScale = Vector3.one * size;
                var color = TankColorWave(star.Angle + star.Height * 0.75f + star.Radius * 0.19f, colorPhase);
                TintRune(cert, TankFlowColor(color, 0f), alpha * (0.67f + pulse * 0.4f)); TintRune(halo, TankFlowColor(color, 0.85f), alpha * (.82f + pulse * 0.32f));
            }
            // Rising sparks come only in the first 0.49 s: nine every 0.045 s, with spread scaled
            // by the pulse radius and the chest ramp.
            if (age < 0.49f && visual.Sparks && time >= visual.NextSpark)
            {
                visual.NextSpark = time + 0.045f;
                for (int n = 0; n < 9; n++)
                {
                    float azimuth = TankVisualRange(0f, 6.2831855f), height = TankVisualRange(0.28f, 3.28f) * radius;
                    Vector3 position = UltimatePolar(azimuth, height, TankVisualRange(0.06f, 1.25f) * chest), velocity = UltimatePolar(azimuth, TankVisualRange(0.4f, 2.25f), TankVisualRange(0.4f, 2.1f));
                    Emit(visual.Sparks, visual.Pulse.position + position, velocity, TankFlowColor(TankColorWave(azimuth, colorPhase), n % 3 == 0 ? 0.74f : 0.32f), TankVisualRange(0.023f, 0.067f), TankVisualRange(0.16f, 0.36f));
                }
            }
        }


        /// <summary>
        /// Returns null when the additive material is unavailable. The body is always built, but
        /// the pulse hierarchy only when age is still below PulseDuration, so a late-created visual
        /// has no pulse and the pulse update skips it. Floor rings tilt to the floor normal.
        /// Suspended rings carry a separately spinning detail child.
        /// </summary>
        private TankUltimateVisual CreateTankUltimate(bool isLocal, double until, float age, Vector3 floor, Vector3 floorNormal)
        {
            var additive = EffectHaloMaterial();
            if (!additive) return null;
            var visual = new TankUltimateVisual(until, age);
            CreateTankUltimateBody(visual, additive, isLocal);
            if (age >= TankUltimateLayout.PulseDuration) return visual;
            visual.Pulse = TankVisualNode(visual.Root.transform, "Tank ultimate activation pulse");
            visual.Pulse.position = floor;
            visual.Floor = TankVisualNode(visual.Pulse, "Ground rings");
            visual.Floor.localRotation = Quaternion.FromToRotation(Vector3.up, floorNormal);
            visual.Air = TankVisualNode(visual.Pulse, "Suspended rings");
            visual.AirDetail = TankVisualNode(visual.Air, "Orbiting light arcs");
            visual.Pillars = TankVisualNode(visual.Pulse, "Vertical light streaks");
            BuildUltimateRings(visual, visual.Floor, additive, TankUltimateLayout.FloorRings, TankUltimateLayout.FloorDetail);
            BuildUltimateRings(visual, visual.Air, additive, TankUltimateLayout.UpperRings);
            BuildUltimateRings(visual, visual.AirDetail, additive, Array.Empty<TankUltimateLayout.Ring>(), TankUltimateLayout.UpperDetail);
            visual.Energy.Add(new TankFlowMesh(BuildUltimateBeams(visual.Meshes, visual.Pillars, additive, TankUltimateLayout.Beams, 0.02f)));
            var star = TankUltimateStarMaterial(additive);
            foreach (var glint in TankUltimateLayout.Glints)
            {
                // Glints at or above UpperHeight hang on the suspended rings, lowered by 1.18 into
                // that node's space; lower ones sit on the ground rings.
                bool high = glint.Height >= TankUltimateLayout.UpperHeight; var parent = high ? visual.Air : visual.Floor;
                var swell = NewRunePlane(parent, star, "Blue star glow"); var core = NewRunePlane(parent, star, "White star core");
                swell.transform.localPosition = core.transform.localPosition = UltimatePolar(glint.Angle, glint.Radius, high ? glint.Height - 1.18f : glint.Height);
                visual.Stars.Add(new ValueTuple<TankUltimateLayout.Glint, MeshRenderer, MeshRenderer>(glint, swell, core));
            }
            var sparkMaterial = AuthoredVfxMaterial("rune-star", false);
            if (sparkMaterial != null && sparkMaterial)
            {
                visual.Sparks = NewFireEmitter("Tank ultimate rising sparks", Vector3.zero, sparkMaterial);
                visual.Sparks.transform.SetParent(visual.Pulse, false);
            }
            return visual;
        }
        /// <summary>
        /// Built once and cached in fields. The 128×128 texture is white with a procedural alpha: a
        /// sharp core, one streak narrow across x and long in y, another the reverse, and a soft
        /// swell. Pixel centres map to −1..1, and the edge factor fades alpha to zero at the unit
        /// circle so the corners stay transparent. At the centre the terms sum past 1 and clamp to
        /// alpha 255. Apply builds mipmaps and drops the CPU copy.
        /// </summary>
        private Material TankUltimateStarMaterial(Material additive)
        {
            if (tankUltimateStarMaterial) return tankUltimateStarMaterial;
            var pixels = new Color32[128 * 128];
            for (int row = 0; row < 128; row++) for (int column = 0; column < 128; column++)
            {
                float x = (column + 0.5f) * 2f / 128f - 1f, y = (row + 0.5f) * 2f / 128f - 1f, radius2 = x * x + y * y;
                float core = .92f * Mathf.Exp(-radius2 * 72f), horizontal = 0.57f * Mathf.Exp(-x * x * 475f - y * y * 5f), vertical = 0.51f * Mathf.Exp(-y * y * 475f - x * x * 8f);
                float swell = .2f * Mathf.Exp(-radius2 * 10f), edge = Mathf.Clamp01((1f - radius2) * 5f);
                byte alpha = (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(core + horizontal + vertical + swell) * edge);
                pixels[row * 128 + column] = new Color32(255, 255, 255, alpha);
            }
            tankUltimateStarTexture = new Texture2D(128, 128, TextureFormat.RGBA32, true) { name = "Tank ultimate four-point light", filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Clamp };
            tankUltimateStarTexture.SetPixels32(pixels); tankUltimateStarTexture.Apply(true, true);
            tankUltimateStarMaterial = new Material(additive) { mainTexture = tankUltimateStarTexture };
            return tankUltimateStarMaterial;
        }

    }
}
