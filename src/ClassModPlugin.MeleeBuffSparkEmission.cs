/*
 * Drives the scarlet melee-empowerment effect on a player avatar. UpdateMeleeBuff runs per avatar
 * and keeps one MeleeBuffVisual in meleeBuffVisuals. It rebuilds that visual whenever the buff's
 * end time changes, and fades it out over a quarter second once the buff ends. Each live frame it
 * draws the visual, refreshes glow overlays copied from the body and held melee weapon, and emits
 * particles. The spark emitters place particles on ground rings, rising ribbons or weapon surface
 * points, and drop any spark whose path would cross the middle of the camera view. Overlay meshes
 * are rescanned every 0.48 s and re-posed at most 30 times a second.
 */
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace RepoClassMod {
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// Emits one burst slice of ignition sparks. Slice 0 is the dense opening ring, and higher
        /// slices add thinner follow-up rings.
        /// </summary>
        private void EmitMeleeBuffIgnitionSparks(
            MeleeBuffParticles particles, Transform floor, Vector3 feet, Vector3 forward, Vector3 right,
            Vector3 grip, float height, Camera view, int slice)
        {
            // Slice 0 emits 17 sparks, slice 1 emits 9, and any later slice emits 5.
            int count = slice == 0 ? 17 : (slice == 1 ? 9 : 5);
            for (int s = 0; s < count; s++)
            {
                // In slice 0 the first 12 sparks hug the ground and the last 5 rise around the
                // body. Later slices alternate, with even indices on the ground.
                bool groundPulse = slice == 0 ? s < 12 : s % 2 == 0;
                // Two of every three sparks are stretched trails on the Ignition system. Every
                // third one (s % 3 == 2) is a round ember; for example, slice 0, s = 2 is a ground
                // ember.
                bool travelingTrail = s % 3 != 2;
                var emitter = travelingTrail ? particles.Ignition : particles.Embers;
                // A missing emitter only drops this spark. It does not fall back to the other
                // system.
                if (!emitter) continue;
                // Each slice is rotated 0.73 rad from the previous one, so repeated slices do not
                // stack on the same directions.
                float angle = s * BuffSparkAngle + 0.73f * slice;
                Vector3 radial = BuffSparkDirection(forward, right, angle);
                Vector3 position; Vector3 velocity = radial; Vector3 axis = Vector3.up;
                if (groundPulse)
                {
                    // Ground sparks ignore forward/right and use the floor node's local XZ plane.
                    // This keeps the ring flat on sloped floors that CreateMeleeBuff aligned to
                    // the ground normal.
                    radial = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                    position = floor.TransformPoint(
                        radial * MeleeVisualRange(0.51f, 1.13f) + Vector3.up * 0.03f);
                    // Velocity and lift axis are taken in floor space, so ground sparks are pushed
                    // out along the slope and up along the floor normal.
                    velocity = floor.TransformDirection(radial);
                    axis = floor.up;
                }
                else
                {
                    // Body sparks use a wider radius but lower height bounds when a camera is
                    // present (up to 1.03 and 0.97 of height) than without one (up to 0.77 and
                    // 1.38).
                    float radius = MeleeVisualRange(0.35f, view != null ? 1.03f : 0.77f);
                    position = feet + radial * radius + Vector3.up * height * MeleeVisualRange(0.34f, view != null ? 0.97f : 1.38f);
                }
                float lift = groundPulse
                    ? MeleeVisualRange(0.95f, 2.2f)
                    : MeleeVisualRange(0.5f, 1.36f);
                float tangent = travelingTrail
                    ? MeleeVisualRange(0.74f, 1.72f)
                    : MeleeVisualRange(0.3f, 0.78f);
                // The final velocity is the outward direction scaled by the tangent speed plus the
                // lift along the up axis. Ground sparks get the larger lift range of 0.95–2.2.
                Vector3 sparkVelocity = velocity * tangent + axis * lift;
                float life = MeleeVisualRange(0.16f, travelingTrail ? 0.34f : 0.42f);
                // Sparks whose start or projected path falls in the central view region are
                // skipped without emitting anything.
                if (!BuffSparkKeepsViewClear(view, position, sparkVelocity, life)) continue;
                // The tint index is shifted by 3 per slice. For example, slice 1 with s = 8 gives
                // index 11, which is white.
                var tint = BuffSparkTint(s + slice * 3);
                float width = travelingTrail
                    ? MeleeVisualRange(0.033f, 0.051f)
                    : MeleeVisualRange(0.039f, 0.055f);
                // Only trails use the 2.0–2.6× length. Embers pass a length of 0, which makes
                // EmitMeleeBuffSpark emit a round particle.
                float length = width * MeleeVisualRange(2.0f, 2.6f);
                EmitMeleeBuffSpark(emitter, position, sparkVelocity, tint, width, life,
                    travelingTrail ? length : 0.0f);
                // Flares accompany slice 0 sparks at s = 0, 8 and 16, but only those that passed
                // the view check.
                if (particles.Flares && slice == 0 && s % 8 == 0)
                    Emit(particles.Flares, position, sparkVelocity, tint,
                        MeleeVisualRange(0.054f, 0.073f), 0.12f);
            }
            // Slice 0 also adds one white upward flash at the grip. It is subject to the same view
            // check with a 0.14 s life.
            if (slice == 0 && particles.Flares && BuffSparkKeepsViewClear(view, grip,
                Vector3.up, .14f))
                Emit(particles.Flares, grip, Vector3.up * 0.6f, Color.white,
                    .1f, 0.13f);
        }

        /// <summary>
        /// Emits four sparks per pulse that drift upward from two arcs around the avatar.
        /// </summary>
        private void EmitMeleeBuffRisingSparks(
            MeleeBuffParticles particles, Vector3 feet, Vector3 forward,
            Vector3 right, float height, Camera view, int pulse)
        {
            for (int slice = 0; slice < 4; slice++)
            {
                // Trail sparks alternate by slice and pulse parity. If particles.Rising is
                // missing, all four fall back to Embers.
                bool travelingTrail = particles.Rising && (slice + pulse) % 2 == 0;
                var emitter = travelingTrail ? particles.Rising : particles.Embers;
                if (!emitter) continue;
                // Slices 0–1 form the lower inner arc (0.25–0.43 of height, spread 0.59–0.88 rad).
                // Slices 2–3 form the higher outer arc.
                bool innerArc = slice < 2;
                // The side (+1 or −1) alternates between slices and flips each pulse.
                float ribbonSign = (pulse + slice) % 2 == 0 ? 1 : -1;
                float spread = innerArc
                    ? MeleeVisualRange(0.59f, 0.88f)
                    : MeleeVisualRange(0.84f, 1.12f);
                // With a camera, angles are π/2 ± spread. BuffSparkDirection maps π/2 to forward,
                // so sparks sit 34°–64° to either side of forward. Without a camera, the four
                // slices are a quarter turn apart, rotated per pulse and jittered ±0.19 rad.
                float angle = view != null
                    ? 1.5707964f + ribbonSign * spread
                    : pulse * BuffSparkAngle + slice * 1.5707964f
                        + MeleeVisualRange(-0.19f, 0.19f);
                Vector3 radial = BuffSparkDirection(forward, right, angle);
                float ringRadius = view != null
                    ? MeleeVisualRange(0.94f, 1.19f)
                    : MeleeVisualRange(0.65f, 0.98f);
                float sourceHeight = innerArc
                    ? MeleeVisualRange(0.25f, 0.43f)
                    : MeleeVisualRange(0.48f, 0.94f);
                Vector3 position = feet + radial * ringRadius + Vector3.up * height * sourceHeight;
                // Cross(up, radial) is horizontal and perpendicular to the outward direction. It
                // adds a slight sideways swirl to the mostly upward drift.
                Vector3 side = Vector3.Cross(Vector3.up, radial) * MeleeVisualRange(0.09f, 0.19f);
                Vector3 sparkVelocity = Vector3.up * MeleeVisualRange(0.28f, 0.64f)
                    + radial * MeleeVisualRange(0.07f, 0.2f) + side;
                float life = MeleeVisualRange(0.49f, 0.66f);
                if (!BuffSparkKeepsViewClear(view, position, sparkVelocity, life)) continue;
                var tint = BuffSparkTint(slice + pulse);
                float width = MeleeVisualRange(0.039f, 0.056f);
                float length = width * MeleeVisualRange(1.65f, 2.15f);
                EmitMeleeBuffSpark(emitter, position, sparkVelocity, tint, width, life,
                    travelingTrail ? length : 0.0f);
            }
        }

        /// <summary>
        /// Emits one weapon ember per pulse, preferring a point on the weapon's glow overlay and
        /// falling back to a spot near the grip or weapon center.
        /// </summary>
        private void EmitMeleeBuffWeaponSpark(MeleeBuffVisual visual, Vector3 grip,
            Vector3? weaponCenter, Vector3 right, Vector3 forward, Camera view, int pulse)
        {
            var particles = visual.Particles;
            Vector3 center = weaponCenter ?? grip;
            var rims = visual.Weapon.Rims;
            var weaponShared = visual.Weapon.SharedMeshes;
            Vector3 radial = BuffSparkDirection(forward, right, pulse * BuffSparkAngle);
            Vector3 position = center + radial * 0.06f + Vector3.up * 0.045f;
            // Shared-mesh overlays are consulted only when there are no rim overlays. Both are
            // skipped when no weapon center is known.
            if (weaponCenter != null && rims.Count > 0)
            {
                // The pulse picks the rim, and stepping by 43 vertices per pulse walks across the
                // mesh instead of visiting neighbouring vertices.
                var rim = rims[pulse % rims.Count];
                if (rim.Glow && rim.Source && rim.Positions.Count > 0)
                {
                    int offset = (pulse * 43) % rim.Positions.Count;
                    var candidate = rim.Glow.transform.TransformPoint(rim.Positions[offset]);
                    // A candidate more than 1.8 units from the weapon center is rejected, and the
                    // default position is kept.
                    if ((candidate - center).sqrMagnitude < 1.8f * 1.8f)
                    {
                        position = candidate + radial * 0.043f;
                        // When the vertex has a normal, the spark moves along the world-space
                        // surface normal instead of the ring direction.
                        if (offset < rim.Normals.Count)
                            radial = rim.Glow.transform.TransformDirection(
                                rim.Normals[offset]).normalized;
                    }
                }
            }
            else if (weaponCenter != null && weaponShared.Count > 0)
            {
                var surface = weaponShared[pulse % weaponShared.Count];
                var renderer = surface.Item1; var mesh = surface.Item3;
                if (renderer && mesh)
                {
                    var bounds = mesh.bounds;
                    var extents = bounds.extents;
                    // Picks the mesh's longest local bounds axis, checking x first and then y,
                    // with z otherwise.
                    Vector3 axis = extents.x > extents.y && extents.x > extents.z
                        ? Vector3.right
                        : (extents.y > extents.z ? Vector3.up : Vector3.forward);
                    // The point lies on that axis between −0.82 and +0.92 of the half-extent from
                    // the bounds center, in the source renderer's space.
                    var candidate = renderer.transform.TransformPoint(
                        bounds.center + Vector3.Scale(axis, extents)
                        * MeleeVisualRange(-0.82f, .92f));
                    if ((candidate - center).sqrMagnitude < 1.8f * 1.8f)
                        position = candidate + radial * 0.072f;
                }
            }
            Vector3 sparkVelocity = Vector3.up * 0.25f + radial * 0.12f;
            if (BuffSparkKeepsViewClear(view, position, sparkVelocity, 0.34f))
                Emit(particles.Embers, position, sparkVelocity,
                    BuffSparkTint(pulse), 0.059f, 0.34f);
        }

        /// <summary>
        /// Emits one particle. A zero length gives a plain round particle through Emit; otherwise
        /// the particle is a 3D-sized streak.
        /// </summary>
        private static void EmitMeleeBuffSpark(ParticleSystem emitter, Vector3 point,
            Vector3 velocity, Color tint, float width, float life, float length)
        {
            if (length == 0) { Emit(emitter, point, velocity, tint, width, life); return; }
            // Aligns the particle's local Y, which holds the length, with the velocity direction.
            var rotation = Quaternion.FromToRotation(Vector3.up, velocity.normalized);
            var size = new Vector3(width, length, width);
            emitter.Emit(new ParticleSystem.EmitParams {
                position = point, velocity = velocity,
                startColor = tint, startLifetime = life, startSize3D = size,
                rotation3D = (rotation * Quaternion.AngleAxis(life * 1147f, Vector3.up)).eulerAngles
            }, 1);
        }

        /// <summary>
        /// Maps an angle in radians onto the horizontal frame: 0 gives right and π/2 gives forward.
        /// </summary>
        private static Vector3 BuffSparkDirection(Vector3 forward, Vector3 right, float angle)
        {
            return right * Mathf.Cos(angle) + forward * Mathf.Sin(angle);
        }

        /// <summary>
        /// Multiples of 11 are white and are checked first, so 44 is white. Other multiples of 4
        /// get (1, 0.84, 0.6), and every other index gets (1, 0.57, 0.4).
        /// </summary>
        private static Color BuffSparkTint(int i)
        {
            return i % 11 == 0 ? Color.white
                : (i % 4 == 0 ? new Color(1, 0.84f, 0.6f) : new Color(1, 0.57f, 0.4f));
        }

        /// <summary>
        /// Without a camera every spark passes. Otherwise both the start point and the point
        /// reached after 59% of the lifetime must be peripheral in viewport space.
        /// </summary>
        private static bool BuffSparkKeepsViewClear(Camera camera, Vector3 origin,
            Vector3 velocity, float life)
        {
            if (!camera) return true;
            var start = camera.WorldToViewportPoint(origin);
            var end = camera.WorldToViewportPoint(origin + velocity * (life * 0.59f));
            return BuffSparkIsPeripheral(start) && BuffSparkIsPeripheral(end);
        }

        private static bool BuffSparkIsPeripheral(Vector3 point)
        {
            // A point fails if its depth is between −0.2 and 0.23. Beyond that band, a point in
            // front of the camera must lie outside the box x 0.36–0.64, y 0.40–1.05. For example,
            // (0.5, 0.5, 2) fails, while anything behind the camera passes.
            return (point.z < -0.2f || point.z > 0.23f)
                && (point.z < 0
                    || point.x < 0.36f || point.x > 0.64f
                    || point.y < 0.40f || point.y > 1.05f);
        }

        /// <summary>
        /// Returns the held object only when it has an ItemMelee in its parents or children;
        /// otherwise it returns null.
        /// </summary>
        private static PhysGrabObject MeleeBuffWeapon(PlayerAvatar avatar)
        {
            var grabber = avatar.physGrabber;
            if (!grabber) return null;
            var loaded = HeldObject(avatar);
            // Falls back to the object under the grab transform, but only if this grabber is
            // listed in its playerGrabbing.
            if (!loaded && grabber.grabbedObjectTransform)
            {
                loaded = grabber.grabbedObjectTransform.GetComponentInParent<PhysGrabObject>();
                if (loaded && !loaded.playerGrabbing.Contains(grabber)) loaded = null;
            }
            return loaded && (loaded.GetComponentInParent<ItemMelee>()
                || loaded.GetComponentInChildren<ItemMelee>()) ? loaded : null;
        }

        private void UpdateMeleeBuffSurfaces(MeleeBuffVisual visual, Transform body, Transform weapon,
            Camera camera, float time, float age, float fade)
        {
            // Compares references so that a weapon swap, or losing the weapon, drops the old
            // weapon overlays at once and forces an immediate rescan.
            bool weaponChanged = !ReferenceEquals(visual.WeaponSource, weapon);
            if (weaponChanged)
            {
                ClearBuffSurfaces(visual.Weapon);
                visual.WeaponSource = weapon;
            }
            if (time >= visual.NextSurfaceScan || weaponChanged)
            {
                visual.NextSurfaceScan = time + 0.48f;
                if (body) ScanBuffSurfaces(visual, body, visual.Suit, "Scarlet suit emission");
                if (weapon) ScanBuffSurfaces(visual, weapon, visual.Weapon, "Scarlet weapon emission");
            }
            bool reproject = time >= visual.NextSurfacePose;
            // Re-posing and repainting are throttled to 30 Hz. Alpha tinting in UpdateBuffRim
            // still runs every frame.
            if (reproject) visual.NextSurfacePose = time + 1.0f / 30.0f;
            // peak is 1 at age 0 and about 0.022 by age 0.5. The tint starts 33% toward coral and
            // settles 7% toward it, and the suit strength eases from 1.0 to 0.87 of the fade.
            float peak = Mathf.Exp(-age * 7.6f);
            var tint = Color.Lerp(BuffScarlet, BuffCoral, 0.07f + 0.26f * peak);
            UpdateBuffRim(visual.Suit, camera, tint, age, fade * (0.87f + peak * 0.13f),
                reproject, false);
            UpdateBuffRim(visual.Weapon, camera, tint, age, fade, reproject, true);
        }

        /// <summary>
        /// Builds glow overlays for renderers under root that are not yet tracked, after removing
        /// overlays whose source renderer was destroyed.
        /// </summary>
        private void ScanBuffSurfaces(MeleeBuffVisual visual, Transform root,
            MeleeBuffSurfaceSet surfaces, string label)
        {
            Material material = meleeVisualMaterial;
            if (!material) return;
            // Iterates backwards so RemoveAt does not skip the next entry.
            for (int i = surfaces.Rims.Count - 1; i >= 0; i--)
            {
                var surface = surfaces.Rims[i];
                if (!surface.Source) {
                    if (surface.Glow) UnityEngine.Object.Destroy(surface.Glow.gameObject);
                    UnityEngine.Object.Destroy(surface.Mesh);
                    surfaces.Rims.RemoveAt(i);
                }
            }
            for (int i = surfaces.SharedMeshes.Count - 1; i >= 0; i--)
            {
                var surface = surfaces.SharedMeshes[i];
                var renderer = surface.Item1; var glow = surface.Item2;
                if (!renderer) {
                    if (glow) RemoveMeleeRoot(glow.gameObject);
                    surfaces.SharedMeshes.RemoveAt(i);
                }
            }
            // Passing true includes inactive renderers. They are tracked now and simply stay
            // hidden until BuffSourceVisible passes.
            var rendererList = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rendererList.Length; i++)
            {
                var source = rendererList[i];
                if (source.shadowCastingMode == ShadowCastingMode.ShadowsOnly
                    || surfaces.Rims.Exists(surface => surface.Source == source)
                    || surfaces.SharedMeshes.Exists(surface => surface.Item1 == source)) continue;
                // Prefers a vertex-colored rim copy. Only when that returns null does an
                // unreadable MeshRenderer get a shared-mesh duplicate; a readable mesh that yields
                // no rim gets no overlay.
                var emission = NewEmissionSurface(visual.Root.transform, source,
                    material, label, 0.004f);
                if (emission != null) { surfaces.Rims.Add(emission); continue; }
                if (source is MeshRenderer && source.TryGetComponent<MeshFilter>(out var filter)
                    && filter.sharedMesh is Mesh mesh && mesh && !mesh.isReadable)
                {
                    var node = MeleeNode(visual.Root.transform, label);
                    node.gameObject.layer = source.gameObject.layer;
                    node.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var glowRenderer = node.gameObject.AddComponent<MeshRenderer>();
                    glowRenderer.shadowCastingMode = ShadowCastingMode.Off;
                    glowRenderer.receiveShadows = false;
                    // One material slot per submesh, so every submesh of the duplicated mesh is
                    // drawn with the glow material.
                    var materials = new Material[mesh.subMeshCount];
                    for (int m = 0; m < materials.Length; m++) materials[m] = material;
                    glowRenderer.sharedMaterials = materials;
                    surfaces.SharedMeshes.Add(
                        new ValueTuple<Renderer, MeshRenderer, Mesh>(source, glowRenderer, mesh));
                }
            }
        }

        /// <summary>
        /// A source counts as visible only if it is enabled, active, not shadow-only, and on a
        /// layer the camera renders, and the strength is at least 0.006.
        /// </summary>
        private static bool BuffSourceVisible(Renderer source, Camera camera, float strength)
        {
            return camera && source && source.enabled && !source.forceRenderingOff
                && source.gameObject.activeInHierarchy
                && source.shadowCastingMode != ShadowCastingMode.ShadowsOnly
                && (camera.cullingMask & (1 << source.gameObject.layer)) != 0
                && strength >= .006f;
        }

        private void UpdateBuffRim(MeleeBuffSurfaceSet surfaces, Camera camera,
            Color color, float age, float strength, bool reproject, bool weapon)
        {
            foreach (var surface in surfaces.Rims)
            {
                // Hidden sources hide their glow, so overlays never show where the real mesh is
                // absent.
                if (!BuffSourceVisible(surface.Source, camera, strength)) {
                    surface.Glow.enabled = false;
                    continue;
                }
                surface.Glow.enabled = true;
                // Copies the source layer each frame, so the glow is culled by the same camera
                // mask as the mesh it covers.
                surface.Glow.gameObject.layer = surface.Source.gameObject.layer;
                // A rim that has never been painted (no colors yet) is painted now, even between
                // 30 Hz slots.
                bool repaint = reproject || surface.Colors.Count == 0;
                surface.UpdatePose(repaint, 0.004f);
                if (repaint) PaintBuffRim(surface, camera.transform.position, color,
                    age, weapon);
                // The rim colors already live in vertex colors, so only strength is applied, with
                // a white tint.
                TintRune(surface.Glow, Color.white, strength);
            }
            foreach (var surface in surfaces.SharedMeshes)
            {
                var source = surface.Item1; var glow = surface.Item2; var mesh = surface.Item3;
                bool visible = BuffSourceVisible(source, camera, strength);
                glow.enabled = visible;
                if (!visible) continue;
                glow.gameObject.layer = source.gameObject.layer;
                var sourceTransform = source.transform;
                var outwardCenter = mesh.bounds.center;
                // Places and scales the duplicate so each vertex p lands at c + 1.003·(p − c)
                // around the bounds center c. This inflates the copy by 0.3% outward instead of
                // drifting it away from the origin.
                glow.transform.SetPositionAndRotation(
                    sourceTransform.TransformPoint(outwardCenter * (1f - 1.003f)),
                    sourceTransform.rotation);
                glow.transform.localScale = sourceTransform.lossyScale * 1.003f;
                // Shared-mesh glows have no per-vertex silhouette, so they use flat color at 0.36
                // (weapon) or 0.22 (suit) of the strength.
                TintRune(glow, color, strength * (weapon ? 0.36f : 0.22f));
            }
        }

        /// <summary>
        /// Writes per-vertex colors that concentrate glow where the surface turns away from the
        /// eye.
        /// </summary>
        private static void PaintBuffRim(VfxEmissionSurface surface, Vector3 eye,
            Color color, float age, bool weapon)
        {
            // Mismatched or empty vertex data hides the glow instead of indexing out of range.
            if (surface.Normals.Count != surface.Positions.Count
                || surface.Positions.Count == 0) { surface.Glow.enabled = false; return; }
            var eyeLocal = surface.Glow.transform.InverseTransformPoint(eye);
            surface.Colors.Clear();
            for (int i = 0; i < surface.Positions.Count; i++)
            {
                var point = surface.Positions[i];
                var normal = surface.Normals[i].normalized;
                // d is the cosine between the direction to the eye and the normal.
                float d = Vector3.Dot((eyeLocal - point).normalized, normal);
                // The vertex is invisible when d ≤ −0.016 and fully on at d ≥ 0.129. For example,
                // d = 0.05 gives t ≈ 0.455 and a silhouette of about 0.43.
                float silhouette = Mathf.SmoothStep(0, 1, (d + 0.016f) / 0.145f);
                // outer is largest at grazing angles. For the suit, d = 0.05 gives 0.95^2.12 ≈
                // 0.90.
                float outer = Mathf.Pow(1 - Mathf.Clamp01(d), weapon ? 1.85f : 2.12f);
                // A shimmer between 0.91 and 1.0 travels across the mesh over time.
                float shimmer = 0.91f + 0.09f * Mathf.Sin(
                    point.y * 8.1f + point.x * 4.7f - age * 5.2f);
                var target = Color.Lerp(color, BuffWhite,
                    silhouette * outer * shimmer * (weapon ? 0.4f : 0.3f));
                target.a = silhouette * shimmer
                    * ((weapon ? 0.35f : 0.22f) + outer * (weapon ? 0.35f : 0.38f));
                surface.Colors.Add(target);
            }
            // Pushes the colors into the overlay's generated mesh, which is what the glow renderer
            // draws.
            surface.Mesh.SetColors(surface.Colors);
        }

        /// <summary>
        /// Removes every overlay and its generated mesh and empties both lists, leaving the set
        /// ready for a new scan.
        /// </summary>
        private void ClearBuffSurfaces(MeleeBuffSurfaceSet surfaces)
        {
            foreach (var surface in surfaces.Rims)
            {
                if (surface.Glow) RemoveMeleeRoot(surface.Glow.gameObject);
                UnityEngine.Object.Destroy(surface.Mesh);
            }
            surfaces.Rims.Clear();
            foreach (var surface in surfaces.SharedMeshes)
                if (surface.Item2) RemoveMeleeRoot(surface.Item2.gameObject);
            surfaces.SharedMeshes.Clear();
        }

        /// <summary>
        /// Builds the object tree: the owner holds Body and Burst, and Burst holds Floor, Shafts
        /// and Crest. The age lets a buff first seen late start partway through.
        /// </summary>
        private MeleeBuffVisual CreateMeleeBuff(Vector3 feet, double until, bool isLocal, float age)
        {
            var owner = new GameObject("Melee Empowerment");
            var visual = new MeleeBuffVisual(owner, until, age) {
                Body = MeleeNode(owner.transform, "Melee body orbits"),
                Burst = MeleeNode(owner.transform, "Melee ignition")
            };
            visual.Body.position = feet;
            visual.Floor = MeleeNode(visual.Burst, "Ignition ground rings");
            visual.Shafts = MeleeNode(visual.Burst, "Ignition shafts");
            visual.Crest = MeleeNode(visual.Burst, "Ignition sword crest");

            // The default places the floor 0.029 above the feet. It is replaced by the detected
            // ground point and normal when one is found.
            visual.Floor.position = feet + Vector3.up * 0.029f;
            visual.Shafts.position = feet;
            if (MeteorTerrain.TryGroundEffectFloor(feet, out var floor))
            {
                visual.Floor.SetPositionAndRotation(
                    floor.point + floor.normal * 0.029f,
                    Quaternion.FromToRotation(Vector3.up, floor.normal));
                visual.Shafts.SetPositionAndRotation(floor.point, visual.Floor.rotation);
            }
            BuildMeleeBuffGeometry(visual);
            // Remote players get wider lights than the local player.
            visual.BodyLight = NewBuffLight(owner.transform, "Scarlet light cast by the body",
                isLocal ? 1.56f : 2.32f);
            visual.GripLight = NewBuffLight(owner.transform, "Light from the powered grip",
                isLocal ? 1.18f : 1.36f);
            visual.Particles = CreateMeleeBuffParticles(owner.transform);
            return visual;
        }

        /// <summary>
        /// Caches the material. A null result is not cached, so a later call retries once the
        /// template and fire material exist.
        /// </summary>
        private Material MeleeBuffEmberMaterial()
        {
            if (meleeBuffEmberMaterial) return meleeBuffEmberMaterial;
            var template = TankGuardStreakMaterial();
            if (!template || !EnsureFireMaterial()) return null;
            meleeBuffEmberMaterial = new Material(template) {
                name = "Melee red ember glow",
                mainTexture = fireMaterial.mainTexture
            }; return meleeBuffEmberMaterial;
        }

        private static Light NewBuffLight(Transform parent, string name, float range)
        {
            var light = MeleeNode(parent, name).gameObject.AddComponent<Light>();
            light.type = LightType.Point; light.color = BuffScarlet;
            light.range = range; light.renderMode = LightRenderMode.ForcePixel;
            // Starts dark. The drawing code is expected to raise the intensity.
            light.shadows = LightShadows.None; light.intensity = 0f; return light;
        }

        /// <summary>
        /// Per-frame update for one avatar given the buff's end time. It creates, refreshes, fades
        /// or removes that avatar's visual.
        /// </summary>
        private void UpdateMeleeBuff(PlayerAvatar avatar, double until)
        {
            double now = Now; float unscaled = Time.unscaledTime;
            bool live = until > now;
            bool isLocal = Actor(avatar) == LocalActor;
            meleeBuffVisuals.TryGetValue(avatar, out var visual);
            // No buff and nothing left to fade means there is no work.
            if (!live && visual == null) return;
            var camera = Camera.main;
            var feet = avatar.transform.position;
            Vector3 eye = avatar.PlayerVisionTarget && avatar.PlayerVisionTarget.VisionTransform
                ? avatar.PlayerVisionTarget.VisionTransform.position : feet + Vector3.up * 1.25f;
            // Scales effects by eye height relative to 1.25. For example, an eye 1.5 above the
            // feet gives 1.2, which is clamped to 1.19.
            float height = Mathf.Clamp((eye.y - feet.y) / 1.25f, 0.62f, 1.19f);
            // The local player uses camera yaw, so effects orient to where they look. Vertical
            // tilt is removed, and a zero vector falls back to world forward.
            var forward = isLocal && camera ? camera.transform.forward : avatar.transform.forward;
            forward.y = 0; forward = forward.sqrMagnitude > 0.0001f
                ? forward.normalized : Vector3.forward;
            // For forward (0, 0, 1) this gives right (1, 0, 0).
            var right = Vector3.Cross(Vector3.up, forward);
            var grabber = avatar.physGrabber;
            var nativeGrip = grabber && grabber.physGrabBeamComponent
                ? grabber.physGrabBeamComponent.PhysGrabPointOrigin : null;
            // The native grab origin is used only within about 1.61 units of the feet (the squared
            // limit is 2.6). Otherwise the grip is estimated beside the body.
            var sourceGrip = nativeGrip
                && (nativeGrip.position - feet).sqrMagnitude < 2.6f
                    ? nativeGrip.position
                    : feet + Vector3.up * (0.67f * height) + right * 0.3f + forward * 0.27f;
            var weapon = MeleeBuffWeapon(avatar);
            var weaponCenter = weapon ? (Vector3?)weapon.centerPoint : null;
            // With a melee weapon held, the grip moves 72% of the way toward the weapon center.
            var grip = weaponCenter == null
                ? sourceGrip
                : Vector3.Lerp(sourceGrip, weaponCenter.Value, 0.72f);
            var playerVisuals = avatar.playerAvatarVisuals;
            var bodyRoot = playerVisuals && playerVisuals.meshParent
                ? playerVisuals.meshParent.transform : null;
            var weaponRoot = weapon ? weapon.transform : null;
            // A changed end time means the buff was refreshed, so the old visual is cleared and
            // rebuilt. This is skipped while the shared material is not ready.
            if (live && (visual == null || visual.Until != until) && EnsureMeleeVisualMaterial()) {
                ClearMeleeBuff(avatar);
                // For example, 7.5 s remaining gives an age of 0.5. Anything over 8 s remaining
                // gives 0.
                float age = Mathf.Clamp(8f - (float)(until - now), 0f, 8f);
                visual = CreateMeleeBuff(feet, until, isLocal, age);
                meleeBuffVisuals.Add(avatar, visual);
            }
            if (visual == null) return;
            // The end is stamped once in unscaled time, so pausing or time scaling does not stall
            // the fade.
            if (!live && visual.Ended < 0f) visual.Ended = unscaled;
            // The fade reaches 0.5 after 0.125 s and 0 after 0.25 s, at which point the visual is
            // cleared.
            float materialFade = visual.Ended < 0f ? 1f
                : 1f - Mathf.SmoothStep(0f, 1f, (unscaled - visual.Ended) / 0.25f);
            if (materialFade <= 0f) { ClearMeleeBuff(avatar); return; }
            float visualAge = Mathf.Clamp(8f
                - (float)(visual.Until - now), 0f, 8f);
            if (live) visualAge = visual.Opening.Advance(visualAge, 0.56f);
            DrawMeleeBuff(visual, feet, forward, grip, height, camera, visualAge, materialFade,
                isLocal, weaponCenter != null);
            UpdateMeleeBuffSurfaces(visual, bodyRoot, weaponRoot, camera, unscaled, visualAge,
                materialFade);
            // Particles are emitted only while the buff is live. After expiry the surfaces and
            // drawn parts only fade.
            if (live) UpdateMeleeBuffParticles(visual, feet, forward, grip, height, camera,
                visualAge, unscaled, isLocal, weaponCenter);
        }
    }
}
