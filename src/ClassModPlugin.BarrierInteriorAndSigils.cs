/*
 * Builds and animates the procedural visuals for a support barrier and a support ward, then turns
 * them off again. MakeBarrierInterior and AddBarrierInteriorFloor fit a faint glow mesh to the
 * floors inside a room's volume boxes. UpdateBarrierInterior fades that mesh and emits motes from
 * it, and ClearBarrierInterior releases it. UpdateSupportWard starts or ends a ward cast; the
 * cast's coroutine makes its lights, particles and sigil follow the caster until a stop condition
 * or the fade-out ends it, then clears them. LateUpdate pins sigil glows to the floor, and
 * UpdateSupportEffects resets everything on a scene change and picks a short on/off cue color.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// Returns two RGBA pixel arrays of width*height holding a hex outline pattern that tiles.
        /// The geometry is built from three squared-distance fields, and each pixel's alpha is a
        /// weighted sum of exponential falloffs of those fields.
        /// </summary>
        private static (Color32[] Inner, Color32[] Outer) SupportHexGrid(
            int width, int height
        ) {
            // innerDistance is the squared distance to the nearest hex edge and innerRange the
            // squared distance to the nearest hex corner. outerDistance is the squared distance to
            // an outline of the same hexes scaled to 90% about their centers.
            float[] innerDistance = new float[width * height];
            float[] innerRange = new float[innerDistance.Length];
            float[] outerDistance = new float[innerDistance.Length];
            // Infinity makes the first Min take the real value. Any pixel that no edge window
            // reaches stays infinite, so exp(-inf) gives it zero weight.
            for (int sample = 0; sample < innerDistance.Length; sample++) {
                innerDistance[sample] = innerRange[sample] =
                    outerDistance[sample] = float.PositiveInfinity;
            }

            // The corners are scaled by this circumradius, so the flat-to-flat span of a hex
            // equals the texture width. For example, width 64 gives about 36.95. vertical then
            // stretches y so that rows spaced 1.5 radii apart land exactly height/2 apart, letting
            // two rows fill the texture height and tile.
            float apothem = width / Mathf.Sqrt(3f);
            float vertical = height / (apothem * 3f);
            Vector2[] corner = new Vector2[6];
            for (int i = 0; i < corner.Length; i++) {
                // Corners start at 30 degrees, so the hexes point up and down and their vertical
                // sides sit at the column boundaries.
                float angle = (60f * i + 30) * Mathf.Deg2Rad;
                corner[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle) * vertical) * apothem;
            }

            // Rows -1 to 3 and columns -1 to 1 include the neighbouring cells whose edges cross
            // the texture borders, which keeps the wrap seamless. Odd rows, -1 included since -1 %
            // 2 is -1, are shifted half a width.
            for (int row = -1; row <= 3; row++) {
                for (int column = -1; column <= 1; column++) {
                    Vector2 center = new Vector2((column + (row % 2 == 0 ? 0f : 0.5f)) * width,
                        row * height * 0.5f);
                    for (int side = 0; side < corner.Length; side++) {
                        Vector2 start = center + corner[side];
                        Vector2 end = center + corner[(side + 1) % corner.Length];
                        Vector2 edge = end - start;
                        const float edgeJoint = 0.9f;
                        // Scaling both the start corner and the edge vector by 0.9 gives the
                        // matching edge of a hex shrunk to 90% around the same center.
                        Vector2 startJoin = center + corner[side] * edgeJoint;
                        Vector2 endJoin = edge * edgeJoint;
                        float invLength = 1f / edge.sqrMagnitude;
                        float invJoin = 1f / endJoin.sqrMagnitude;
                        // Each edge only updates pixels within its bounding box plus a 52-pixel
                        // margin, clamped to the texture. Beyond 52 pixels, even the slowest
                        // falloff, exp(-d²/125), is effectively zero.
                        int minY = Mathf.Max(0, Mathf.FloorToInt(
                            Mathf.Min(start.y, end.y) - 52));
                        int maxY = Mathf.Min(height, Mathf.CeilToInt(
                            Mathf.Max(start.y, end.y) + 52));
                        int minX = Mathf.Max(0, Mathf.FloorToInt(
                            Mathf.Min(start.x, end.x) - 52));
                        int maxX = Mathf.Min(width, Mathf.CeilToInt(
                            Mathf.Max(start.x, end.x) + 52));
                        for (int y = minY; y < maxY; y++) {
                            for (int x = minX; x < maxX; x++) {
                                int index = y * width + x;
                                // The pixel center is taken relative to the edge start, so its
                                // squared length is the distance to that corner. Clamping the
                                // projection to 0..1 gives the nearest point on the segment, not
                                // on the infinite line.
                                Vector2 pixel = new Vector2(x + 0.5f, y + 0.5f) - start;
                                Vector2 line = pixel - edge * Mathf.Clamp01(
                                    Vector2.Dot(pixel, edge) * invLength);
                                innerDistance[index] = Mathf.Min(innerDistance[index],
                                    line.sqrMagnitude);
                                innerRange[index] = Mathf.Min(innerRange[index],
                                    pixel.sqrMagnitude);
                                Vector2 joint = pixel + start - startJoin;
                                joint -= endJoin * Mathf.Clamp01(
                                    Vector2.Dot(joint, endJoin) * invJoin);
                                outerDistance[index] = Mathf.Min(outerDistance[index],
                                    joint.sqrMagnitude);
                            }
                        }
                    }
                }
            }

            Color32[] inner = new Color32[innerDistance.Length];
            Color32[] outer = new Color32[innerDistance.Length];
            for (int index = 0; index < inner.Length; index++) {
                float u = (index % width + 0.5f) / width;
                float v = (index / width + 0.5f) / height;
                float angleHint = 0.5f + 0.5f * Mathf.Sin(Mathf.PI * 2f * (u - v));
                // With the squared distance divided by 2.2, a pixel 1 px from an edge gets
                // exp(-0.45), about 0.63, and a pixel 2 px away gets exp(-1.82), about 0.16,
                // giving a line roughly two pixels wide.
                float line = Mathf.Exp(-innerDistance[index] / 2.2f);
                float rangeSurface = Mathf.Exp(-innerRange[index] / 13f);
                float outerGlow = 0.3f * Mathf.Exp(-outerDistance[index] / 1.65f);
                inner[index] = new Color(1f, 1f, 1f, Mathf.Clamp01(
                    1.12f * line + 0.57f * rangeSurface + outerGlow));
                float originHaze = .14f
                    * Mathf.Exp(-innerDistance[index] / 12f);
                float bandNear = .055f * Mathf.Exp(-innerDistance[index] / 125f);
                float bandSurface = 0.53f * Mathf.Exp(-innerRange[index] / 25f)
                    + 0.11f * Mathf.Exp(-innerRange[index] / 104f);
                // The color moves from the base cyan toward BarrierWhiteCyan near hex corners,
                // where rangeSurface approaches 1.
                Color color = Color.Lerp(new Color(0.24f, .92f, 1f),
                    BarrierWhiteCyan, rangeSurface);
                // angleHint adds a diagonal wave that varies the line alpha between 0.06 and 0.09
                // across the tile.
                color.a = Mathf.Clamp01((.06f + 0.03f * angleHint) * line
                    + originHaze * 0.44f + bandNear * 0.55f + bandSurface);
                outer[index] = color;
            }
            return (inner, outer);
        }

        /// <summary>
        /// Only enabled BoxColliders on the RoomVolume layer count, searched among inactive
        /// children too. Every box appends to the same three lists, so all floors share one mesh.
        /// If no box yields a triangle, the method returns before creating a mesh, material or
        /// motes.
        /// </summary>
        private void MakeBarrierInterior(SupportBarrierVisual visual, RoomVolume room, Transform root) {
            List<Vector3> vertices = new List<Vector3>();
            List<Color32> colors = new List<Color32>();
            List<int> triangles = new List<int>();
            int roomVolume = LayerMask.NameToLayer("RoomVolume");
            foreach (BoxCollider item in room.GetComponentsInChildren<BoxCollider>(true)) {
                if (item.enabled && item.gameObject.layer == roomVolume) {
                    AddBarrierInteriorFloor(visual, item, root, vertices, colors, triangles);
                }
            }
            if (triangles.Count == 0) {
                return;
            }
            // The material is created once, from barrierMaterial's shader, and reused for every
            // later barrier. Queue 2999 draws it just before the default transparent queue of
            // 3000.
            if (!barrierInteriorMaterial) {
                barrierInteriorMaterial = new Material(barrierMaterial.shader) {
                    name = "Soft teal light on the protected floor",
                    mainTexture = Texture2D.whiteTexture,
                    renderQueue = 2999
                };
            }
            visual.InteriorMesh = new Mesh { name = "Protected room floor light" };
            // 16-bit indices can address at most 65536 vertices. Each box adds up to 19×19 = 361
            // vertices, so this switch is needed only with many boxes.
            if (vertices.Count > 65535) {
                visual.InteriorMesh.indexFormat =
                    UnityEngine.Rendering.IndexFormat.UInt32;
            }
            visual.InteriorMesh.SetVertices(vertices);
            visual.InteriorMesh.SetColors(colors);
            visual.InteriorMesh.SetTriangles(triangles, 0);
            visual.InteriorGlow = AddBarrierSurface(visual, "Protected floor glow",
                barrierInteriorMaterial, visual.InteriorMesh);
            // The glow starts at zero opacity, and UpdateBarrierInterior fades it in.
            TintRune(visual.InteriorGlow, BarrierInteriorTeal, 0f);
            visual.InteriorMotes = NewLuminousMotes(root, false, null);
        }

        /// <summary>
        /// Lays a grid over the bottom face of one box and drops each grid point onto the floor
        /// found by TryBarrierFloor. Only cells whose four corners and center agree on a nearly
        /// flat floor are triangulated. Each kept cell also records its floor point as a mote
        /// origin.
        /// </summary>
        private void AddBarrierInteriorFloor(
            SupportBarrierVisual visual, BoxCollider box, Transform root,
            List<Vector3> vertices, List<Color32> colors, List<int> indices
        ) {
            Vector3 half = box.size * 0.5f;
            // Lengths are measured in world space so that the transform's scale counts. Boxes
            // shorter than 0.1 on a side or thinner than 0.12 tall are skipped.
            float length = box.transform.TransformVector(Vector3.right * box.size.x).magnitude;
            float width = box.transform.TransformVector(Vector3.forward * box.size.z).magnitude;
            if (length < .1f || width < .1f || box.size.y < 0.12f) {
                return;
            }
            // Cells are about 0.95 per side, clamped to 2–18 cells. A 5-long box gives ceil(5.26)
            // = 6 columns and 7 vertex columns; a 30-long box would need 32 and is clamped to 18.
            int columns = Mathf.Clamp(Mathf.CeilToInt(length / .95f), 2, 18);
            int rows = Mathf.Clamp(Mathf.CeilToInt(width / .95f), 2, 18);
            int columnCount = columns + 1;
            int firstVertex = vertices.Count;
            bool[] projected = new bool[columnCount * (rows + 1)];
            float[] heights = new float[projected.Length];
            for (int row = 0; row <= rows; row++) {
                for (int column = 0; column <= columns; column++) {
                    float u = (float)column / columns;
                    float v = (float)row / rows;
                    // The sample point sits 0.06 above the box's bottom face at grid position (u,
                    // v), mapped from -half to +half on x and z.
                    Vector3 body = box.transform.TransformPoint(box.center
                        + new Vector3((2f * u - 1f) * half.x,
                            -half.y + .06f, (2f * v - 1f) * half.z));
                    int index = row * columnCount + column;
                    Vector3 floor;
                    // A floor hit is accepted only if it lies no more than 0.2 below the sample
                    // point. Hits farther down leave the vertex at the box bottom and mark it
                    // unusable.
                    projected[index] = TryBarrierFloor(body, out floor)
                        && floor.y >= body.y - .2f;
                    heights[index] = floor.y;
                    // A vertex is added for every grid point, usable or not, so that row *
                    // columnCount + column stays a valid offset from firstVertex.
                    vertices.Add(root.InverseTransformPoint(
                        projected[index] ? floor : body));
                    float edgeDistance = Mathf.Min(Mathf.Min(u, 1f - u) * length,
                        Mathf.Min(v, 1f - v) * width);
                    // Alpha is 0 at the box sides and full at 0.92 inward. Shimmer
                    // swings between 0.58 and 1.0, so alpha never exceeds 0.04.
                    float edgeFade = Mathf.SmoothStep(0f, 1f, edgeDistance / .92f);
                    float shimmer = 0.79f + 0.21f * Mathf.Sin(body.x * 0.86f + body.z * 1.13f);
                    colors.Add(new Color(1f, 1f, 1f, 0.04f * edgeFade * shimmer));
                }
            }
            // Cells are skipped if any corner missed the floor or if their corners span more than
            // 0.32 in height, as on steps or ledges.
            for (int row = 0; row < rows; row++) {
                for (int column = 0; column < columns; column++) {
                    int bottomLeft = row * columnCount + column;
                    int bottomRight = bottomLeft + 1;
                    int topLeft = bottomLeft + columnCount;
                    int topRight = topLeft + 1;
                    if (!projected[bottomLeft] || !projected[bottomRight]
                        || !projected[topLeft] || !projected[topRight]) {
                        continue;
                    }
                    float low = Mathf.Min(Mathf.Min(heights[bottomLeft],
                        heights[bottomRight]), Mathf.Min(heights[topLeft], heights[topRight]));
                    float high = Mathf.Max(Mathf.Max(heights[bottomLeft],
                        heights[bottomRight]), Mathf.Max(heights[topLeft], heights[topRight]));
                    if (high - low > 0.32f) {
                        continue;
                    }
                    // The center of the bottomRight–topLeft diagonal is probed again. If the floor
                    // there is missing or lies more than 0.16 outside the corner range, a hole or
                    // an object inside the cell would make the quad float, so the cell is dropped.
                    Vector3 onFloor = root.TransformPoint(
                        (vertices[firstVertex + bottomRight]
                        + vertices[firstVertex + topLeft]) * 0.5f);
                    Vector3 support;
                    if (!TryBarrierFloor(onFloor, out support)
                        || support.y < low - 0.16f || support.y > high + 0.16f) {
                        continue;
                    }
                    // Two triangles share the bottomRight–topLeft diagonal, which is the diagonal
                    // whose midpoint was just checked.
                    indices.AddRange(new[] {
                        firstVertex + bottomLeft, firstVertex + topLeft,
                        firstVertex + bottomRight, firstVertex + bottomRight,
                        firstVertex + topLeft, firstVertex + topRight
                    });
                    // Origins are added exactly when a cell gets triangles. Any mesh that exists
                    // therefore has at least one origin for UpdateBarrierInterior to index.
                    visual.InteriorOrigins.Add(root.InverseTransformPoint(support));
                }
            }
        }

        /// <summary>
        /// The glow strength is eased progress times one minus eased exit. For example, progress
        /// 0.5 with exit 0 gives 0.5. The slow sine then scales it by 0.90 to 1.0.
        /// </summary>
        private void UpdateBarrierInterior(
            SupportBarrierVisual visual, float age, float progress, float exit
        ) {
            float strength = Mathf.SmoothStep(0f, 1f, progress)
                * (1f - Mathf.SmoothStep(0f, 1f, exit));
            TintRune(visual.InteriorGlow, BarrierInteriorTeal,
                strength * (.95f + 0.05f * Mathf.Sin(age * 1.35f)));
            // Motes spawn only while the barrier has not ended, after progress reaches 0.55, and
            // at most once per 0.18 of age. MakeBarrierInterior creates InteriorMotes only after
            // some cell has added an origin, so the list is non-empty here.
            if (visual.EndedAt < 0f && progress >= 0.55f && visual.InteriorMotes
                && age >= visual.NextInteriorMote) {
                visual.NextInteriorMote = age + .18f;
                // The burst size grows with the floor area, one extra mote per 26 origins, capped
                // at 3. For example, 20 origins give 1 mote and 60 give 3.
                int particles = Mathf.Clamp(1 + visual.InteriorOrigins.Count / 26, 1, 3);
                for (int particle = 0; particle < particles; particle++) {
                    int index = visual.InteriorMoteIndex++;
                    // Stepping by the golden-ratio fraction spreads consecutive motes across the
                    // origin list without clustering. Index 0 uses origin 0, and index 1 uses
                    // about 61.8% of the way through the list.
                    int origin = Mathf.FloorToInt(
                        Mathf.Repeat(index * 0.618034f, 1f) * visual.InteriorOrigins.Count);
                    // Origins are stored in local space and converted back through the Display
                    // transform, so the motes follow if the display moves. The index modulo 4 and
                    // modulo 5 gives deterministic variety in height, speed, size and lifetime.
                    Vector3 position = visual.Display.transform.TransformPoint(
                        visual.InteriorOrigins[origin]);
                    Emit(visual.InteriorMotes, position + Vector3.up
                        * (0.035f + 0.035f * (index % 4)),
                        Vector3.up * (0.24f + 0.078f * (index % 5)),
                        new Color(0.46f, 0.97f, 0.89f, 0.69f),
                        0.011f + 0.002f * (index % 4), 0.85f + 0.11f * (index % 5));
                }
            }
        }

        /// <summary>
        /// Only the mesh is destroyed here; the glow and mote references are simply dropped.
        /// Resetting the index and timer restarts the mote sequence for the next barrier. The
        /// shared interior material is kept.
        /// </summary>
        private void ClearBarrierInterior(SupportBarrierVisual visual) {
            if (visual.InteriorMesh) {
                Destroy(visual.InteriorMesh);
            }
            visual.InteriorMesh = null;
            visual.InteriorGlow = null;
            visual.InteriorMotes = null;
            visual.InteriorOrigins.Clear();
            visual.InteriorMoteIndex = 0;
            visual.NextInteriorMote = 0f;
        }

        /// <summary>
        /// Creates a child spot light, tilted 73 degrees downward and offset above the parent, with
        /// intensity 0. AnimateSupportBarrierCast sets its intensity and spins its yaw.
        /// </summary>
        private static Light NewSupportSpot(Transform parent, Color color, float range) {
            GameObject lamp = new GameObject("Soft angled support light");
            lamp.transform.SetParent(parent, false);
            lamp.transform.localPosition = new Vector3(0.15f, 1.18f, 0.12f);
            lamp.transform.localRotation = Quaternion.Euler(73f, 25f, 0f);
            Light source = lamp.AddComponent<Light>();
            source.type = LightType.Spot;
            source.color = color; source.range = range;
            source.spotAngle = 96f; source.innerSpotAngle = 44f;
            source.shadows = LightShadows.None; source.intensity = 0f;
            return source;
        }

        /// <summary>
        /// A WardEndedAt of -1 means the ward is active. Given a room, a new cast starts when the
        /// room changed or a fade-out is under way. Given no room, only the first call records the
        /// end time; the coroutine then fades out over 0.30 seconds.
        /// </summary>
        private void UpdateSupportWard(SupportActorVisual visual, RoomVolume room) {
            if (room) {
                if (visual.WardRoom != room || visual.WardEndedAt >= 0f) {
                    ClearSupportBarrierCast(visual);
                    visual.WardRoom = room;
                    StartSupportBarrierCast(visual);
                }
            } else if (visual.Ward && visual.WardEndedAt < 0f) {
                visual.WardEndedAt = Time.unscaledTime;
            }
        }

        /// <summary>
        /// WardSeal is assigned before the coroutine starts, and visual.Ward becomes this root. The
        /// coroutine compares against that root to detect that it has been replaced.
        /// </summary>
        private void StartSupportBarrierCast(SupportActorVisual visual) {
            PlayerAvatar actor = visual.Owner;
            GameObject root = visual.Ward = new GameObject("Support barrier caster lights");
            root.transform.position = actor.transform.position;
            FlowingLight[] ribbons = NewFlowingLights(root.transform, SupportWardMint, 3, false);
            var beads = NewLuminousMotes(root.transform, false, null);
            var gems = NewLuminousMotes(root.transform, true, null);
            Light lamp = NewSupportSpot(root.transform,
                Color.Lerp(SupportWardMint, BarrierGoldLight, 0.52f), 2.15f);
            var seal = visual.WardSeal = NewSupportSigil(root.transform, "support-ward-sigil");
            StartCoroutine(AnimateSupportBarrierCast(visual, root, ribbons, beads, gems,
                seal, lamp));
        }

        /// <summary>
        /// Runs once per frame on unscaled time. The loop stops if the root is destroyed or
        /// replaced, the owner dies, combat becomes unavailable, the scene changes or CombatStamp
        /// changes. It also stops once the exit fade reaches zero.
        /// </summary>
        private IEnumerator AnimateSupportBarrierCast(
            SupportActorVisual visual, GameObject root, FlowingLight[] ribbons,
            ParticleSystem beads, ParticleSystem gems, SupportSigil seal, Light lamp
        ) {
            Scene scene = SceneManager.GetActiveScene();
            int sceneHandle = (int)scene.handle;
            string stamp = CombatStamp;
            float started = Time.unscaledTime, next = 0f;
            VisualOpeningClock opening = new VisualOpeningClock(0f);
            const float openingSeconds = 0.48f;
            int particleIndex = 0;
            PlayerAvatar actor = visual.Owner;
            while (root && visual.Ward == root && Alive(actor) && CombatAvailable
                && (int)SceneManager.GetActiveScene().handle == sceneHandle && stamp == CombatStamp) {
                float age = opening.Advance(Time.unscaledTime - started,
                    openingSeconds);
                // exit stays 1 while the ward is active. After the end time it eases from 1 to 0
                // over 0.30 seconds, and the loop breaks at 0.
                float exit = visual.WardEndedAt < 0f ? 1f
                    : 1f - Mathf.SmoothStep(0f, 1f, (Time.unscaledTime - visual.WardEndedAt) / 0.30f);
                if (exit <= 0f) {
                    break;
                }
                root.transform.position = actor.transform.position;
                // open eases in over the first 0.17 of age. persist stays 1 until age 0.48, then
                // falls to 0 over 0.64; at age 0.8, (0.8−0.48)/0.64 = 0.5 gives persist 0.5. After
                // about 1.12 only the steady lamp floor of 0.23 × open × exit remains.
                float open = Mathf.SmoothStep(0f, 1f, age / 0.17f);
                float persist = 1f - Mathf.SmoothStep(0f, 1f, (age - openingSeconds) / 0.64f);
                bool stealthSeal = visual.StealthSeal != null && visual.StealthFadeAt < 0f;
                AnimateFlowingLights(ribbons, age, persist * exit * 1.19f, 0.91f, 0.21f, 0.41f);
                TintSupportSigil(seal, open * exit * (0.91f + .06f * persist
                    + 0.03f * Mathf.Sin(age * 3.1f)));
                lamp.intensity = open * exit * (0.23f + persist * (0.83f
                    + .1f * Mathf.Sin(age * 16)));
                lamp.transform.localRotation = Quaternion.Euler(73f, 25f + age * 95f, 0f);
                // Particles are emitted only while the ward is active. The interval shrinks from
                // 0.13 to 0.053 as persist rises, so the opening burst is denser. A visible
                // stealth seal that is not fading adds two particles at radius 0.94.
                if (age >= next && visual.WardEndedAt < 0f) {
                    next = age + Mathf.Lerp(0.13f, 0.053f, persist);
                    int count = (persist > 0.4f ? 8 : 4) + (stealthSeal ? 2 : 0);
                    Vector3 floor = SupportFloor(actor.transform.position);
                    for (int index = 0; index < count; index++) {
                        int particle;
                        particle = particleIndex++;
                        // 2.399963 radians is the golden angle, about 137.5 degrees, so successive
                        // particles spread evenly around the caster.
                        float angle = particle * 2.399963f;
                        Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                        float start = 0.02f + 0.023f * (particle % 7);
                        float radius = stealthSeal && index >= count - 2 ? 0.94f
                            : particle % 3 == 0 ? 0.74f : 1.15f;
                        Vector3 position = floor + direction * radius + Vector3.up * start;
                        Vector3 velocity = Vector3.up * (0.72f + persist * .43f
                            + 0.21f * (particle % 6)) + direction * 0.07f;
                        // Every fifth particle goes to the gem system in ivory at a larger size.
                        // For example, particle 5 gets size 0.02 + 0.002 × 1 = 0.022; all others
                        // go to the bead system in one of two mint shades.
                        bool bright = particle % 5 == 0;
                        ParticleSystem target = bright ? gems : beads;
                        if (target)
                            Emit(target, position, velocity,
                                bright ? BarrierIvoryLight
                                    : particle % 3 == 1 ? SupportWardMint : SupportSparkMint,
                                bright ? 0.02f + 0.002f * (particle % 4)
                                    : 0.007f + (particle % 4) * 0.002f,
                                0.76f + (particle % 6) * 0.11f);
                    }
                }
                yield return null;
            }
            // Clearing only when this coroutine's root is still the current ward keeps a finished
            // old cast from tearing down its replacement.
            if (visual.Ward == root) {
                ClearSupportBarrierCast(visual);
            }
        }

        /// <summary>
        /// Uses the "-glint" rune plane if it exists, otherwise the base asset, and returns null if
        /// neither exists. The plane gets its own copy of the cached color grid so each sigil can
        /// animate its vertex colors independently. Render queues 3000, 3001 and 3002 draw the
        /// halo, then the ink detail, then the line.
        /// </summary>
        private SupportSigil NewSupportSigil(Transform parent, string asset) {
            MeshRenderer line = NewRunePlane(parent, asset + "-glint", false)
                ?? NewRunePlane(parent, asset, false);
            if (!line) {
                return null;
            }
            line.transform.localScale = Vector3.one * SupportSigilSize;
            Mesh mesh = Instantiate(SupportSigilGlintMesh(asset));
            mesh.MarkDynamic();
            line.GetComponent<MeshFilter>().sharedMesh = mesh;
            line.sharedMaterial.renderQueue = 3002;
            line.sharedMaterial.mainTexture.anisoLevel = 16;
            bool ward = asset == "support-ward-sigil";
            // The floating element's size is divided by SupportSigilSize because it is parented
            // under the scaled line. Its world size is 0.085 for the ward sigil and 0.14
            // otherwise.
            MeshRenderer element = NewFloatingSigil(line.transform, asset,
                (ward ? 0.085f : .14f) / SupportSigilSize,
                FloatingSigilShape.Default, false);
            MeshRenderer halo = NewRunePlane(line.transform, asset + "-halo", false);
            if (halo) {
                halo.sharedMaterial.renderQueue = 3000;
                TintRune(halo, SupportWardMint, 0f);
            }
            Material ink = AuthoredVfxMaterial(asset + "-ink", false)
                ?? AuthoredVfxMaterial(asset, false);
            // Without an ink texture, or later without a shader, the sigil is returned with no
            // detail layer and no ink mesh. TintSupportSigil then skips the ink colors.
            if (!ink || !(ink.mainTexture is Texture2D authoredInk)) {
                return new SupportSigil(line, null, halo, element, mesh, ward, null);
            }
            authoredInk.anisoLevel = 16;
            authoredInk.mipMapBias = -0.45f;
            // One detail material is cached per ink texture, so sigils sharing that texture reuse
            // it.
            if (!supportSigilLineMaterials.TryGetValue(authoredInk, out Material ownLines)) {
                Shader shader = RuneAlphaShader();
                if (!shader) return new SupportSigil(line, null, halo, element, mesh, ward, null);
                ownLines = new Material(shader) { name = asset + " detail",
                    mainTexture = authoredInk, renderQueue = 3001 };
                supportSigilLineMaterials.Add(authoredInk, ownLines);
            }
            GameObject detailObject = new GameObject("Support sigil color detail");
            detailObject.transform.SetParent(line.transform, false);
            Mesh inkMesh = Instantiate(SupportSigilGlintMesh(asset + "-ink"));
            inkMesh.MarkDynamic();
            detailObject.AddComponent<MeshFilter>().sharedMesh = inkMesh;
            MeshRenderer ownGlyphs = detailObject.AddComponent<MeshRenderer>();
            ownGlyphs.sharedMaterial = ownLines;
            ownGlyphs.shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            ownGlyphs.receiveShadows = false;
            return new SupportSigil(line, ownGlyphs, halo, element, mesh, ward, inkMesh);
        }

        /// <summary>
        /// Caches one 21-wide color grid per asset name, with "-ink" names cached separately.
        /// Callers Instantiate the returned mesh, so the cached template itself is never recolored.
        /// Its colors start as an all-zero array, one entry per vertex.
        /// </summary>
        private Mesh SupportSigilGlintMesh(string asset) {
            if (supportSigilGlintMeshes.TryGetValue(asset, out Mesh existing)) {
                return existing;
            }
            Mesh colors = BuildSigilColorGrid("Support sigil color gradient", 21);
            colors.MarkDynamic();
            colors.colors32 = new Color32[colors.vertexCount];
            return supportSigilGlintMeshes[asset] = colors;
        }

        /// <summary>
        /// Sets the line, floating element and halo opacities. The halo uses a mint–lime mix at 34%
        /// of opacity × haloGain. When a glint mesh and color buffer exist, it also recolors every
        /// vertex. The recoloring assumes the buffer matches the 21×21 grid from
        /// SupportSigilGlintMesh.
        /// </summary>
        private void TintSupportSigil(SupportSigil sigil, float opacity,
            float haloGain = 1f) {
            if (sigil == null) {
                return;
            }
            TintRune(sigil.Line, Color.white, opacity);
            TintRune(sigil.FloatingElement, Color.white, opacity * 0.91f);
            TintRune(sigil.Halo, Color.Lerp(SupportWardMint,
                BarrierLimeLight, 0.46f), opacity * haloGain * 0.34f);
            if (!sigil.GlintMesh || sigil.GlintColors == null) {
                return;
            }
            // The ward sigil's pattern rotates one way and other sigils rotate the other way, at a
            // slightly different speed.
            float flow = Time.unscaledTime * (sigil.Ward ? 1.15f : -0.93f);
            Color low = sigil.Ward ? new Color(0.24f, 0.83f, 0.66f)
                : new Color(0.17f, 0.73f, .82f);
            Color high = sigil.Ward ? new Color(0.91f, 1f, 0.67f)
                : new Color(0.72f, 1f, 0.88f);
            Color32[] ink = sigil.InkColors;
            const int width = 21;
            for (int index = 0; index < sigil.GlintColors.Length; index++) {
                // Grid coordinates run from -0.5 to 0.5. For example, index 220 is column 10, row
                // 10 of 21, which gives x = y = 0 at the center.
                float x = index % width / (float)(width - 1) - 0.5f;
                float y = index / width / (float)(width - 1) - 0.5f;
                float radius = Mathf.Sqrt(x * x + y * y);
                float angle = Mathf.Atan2(y, x);
                float gradient = 0.5f + 0.5f * Mathf.Cos(2f * angle - flow + radius * 9f);
                // primary is one narrow spiralling beam, sharpened by the 16th power. secondary is
                // a two-armed pattern spiralling the opposite way, at 69% weight.
                float primary = Mathf.Pow(Mathf.Max(0f, Mathf.Cos(angle - flow
                    + radius * 4.5f)), 16);
                float secondary = Mathf.Pow(Mathf.Max(0f, Mathf.Cos(2f * angle
                    + flow * 1.33f - radius * 9f)), 12f);
                float active = Mathf.Max(primary, secondary * 0.69f);
                Color palette = Color.Lerp(low, high, Mathf.SmoothStep(0f, 1f, gradient));
                palette = Color.Lerp(palette, new Color(0.94f, 1f, 0.85f), active * 0.5f);
                // The ink mesh gets the palette without the white highlight, so the detail layer
                // keeps its color under bright beams.
                if (ink != null) ink[index] = palette;
                Color color = Color.Lerp(palette, Color.white, primary * .43f);
                // While the line renderer exists the glint stays faint, at 0.07, except under the
                // beams. Without it the glint is mostly opaque.
                color.a = opacity * (sigil.Line
                    ? 0.07f + active * 0.52f
                    : 0.6f + active * 0.39f);
                sigil.GlintColors[index] = color;
            }
            if (ink != null) sigil.InkMesh.colors32 = ink;
            sigil.GlintMesh.colors32 = sigil.GlintColors;
        }

        /// <summary>
        /// Runs after the other per-frame updates, so each ward and stealth glow is moved to the
        /// floor under its owner's final position for the frame.
        /// </summary>
        private void LateUpdate() {
            UpdateMonsterReactions();
            UpdateBarrierMovement();
            UpdateDashCutPoses();
            foreach (SupportActorVisual visual in supportActorVisuals.Values) {
                MeshRenderer ward = visual.WardSeal?.Glow;
                MeshRenderer stealth = visual.StealthSeal?.Glow;
                if ((ward || stealth) && Alive(visual.Owner)) {
                    Vector3 floor = SupportFloor(visual.Owner.transform.position);
                    if (ward) {
                        ward.transform.position = floor;
                    }
                    if (stealth) {
                        stealth.transform.position = floor;
                    }
                }
            }
        }

        /// <summary>
        /// Casts from 0.4 above the position down 1.7, so floors up to 1.3 below are found; trigger
        /// colliders are ignored. For example, a body at y 2.0 over a floor at 1.0 returns 1.038.
        /// With no hit, the body height is kept. The 0.038 lift keeps effects just above the
        /// surface.
        /// </summary>
        private static Vector3 SupportFloor(Vector3 body) {
            RaycastHit hit;
            if (Physics.Raycast(body + Vector3.up * 0.4f, Vector3.down, out hit, 1.7f,
                SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore)) {
                body.y = hit.point.y;
            }
            return body + Vector3.up * 0.038f;
        }

        /// <summary>
        /// Deactivating first hides the ward at once, because Destroy takes effect only later in
        /// the frame. Resetting WardEndedAt to -1 returns the visual to its no-ending state.
        /// </summary>
        private void ClearSupportBarrierCast(SupportActorVisual visual) {
            if (visual.Ward) {
                visual.Ward.SetActive(false);
                Destroy(visual.Ward);
            }
            ReleaseSupportSigil(visual.WardSeal);
            visual.Ward = null;
            visual.WardSeal = null;
            visual.WardRoom = null;
            visual.WardEndedAt = -1f;
        }

        /// <summary>
        /// Only the meshes Instantiated for this sigil are destroyed. The cached templates in
        /// supportSigilGlintMeshes stay for reuse.
        /// </summary>
        private void ReleaseSupportSigil(SupportSigil sigil) {
            if (sigil == null) {
                return;
            }
            if (sigil.GlintMesh) {
                Destroy(sigil.GlintMesh);
            }
            if (sigil.InkMesh) {
                Destroy(sigil.InkMesh);
            }
        }

        /// <summary>
        /// A scene handle change, or combat being unavailable, clears all barrier and stealth
        /// displays and forgets every actor visual. While combat stays unavailable, this happens on
        /// every call.
        /// </summary>
        private void UpdateSupportEffects() {
            UpdateHealingWaves();
            UpdateSingleHealing();
            int scene = (int)SceneManager.GetActiveScene().handle;
            if (scene != supportVisualScene || !CombatAvailable) {
                ClearBarrierDisplay();
                ClearStealthDisplay();
                supportActorVisuals.Clear();
                supportVisualScene = scene;
            }
            if (CombatAvailable) {
                UpdateSupportWorldEffects();
            }
            PlayerAvatar local = PlayerController.instance
                ? PlayerController.instance.playerAvatarScript : null;
            bool cloaked = local && Cloaked(local);
            CombatState state = CombatAvailable ? GetState(LocalActor) : null;
            bool localBarrier = state != null && state.Role == Role.RangedSupport
                && state.Toggle && state.Barrier;
            // A cue plays only in combat, when the local cloak or local barrier state flips. If
            // both flip in the same call, the cloak change decides the color. Turning on gives
            // jade for cloak or mint for barrier; turning off gives grey-green and plays the end
            // cue, and the tint lasts 0.45 seconds.
            if (InCombat && (cloaked != wasCloaked || localBarrier != hadLocalBarrier)) {
                bool started = cloaked != wasCloaked;
                bool active = started ? cloaked : localBarrier;
                effectCueColor = !active ? new Color(.62f, .82f, 0.74f)
                    : started ? SupportStealthJade : SupportWardMint;
                effectCueUntil = Time.unscaledTime + 0.45f;
                if (!active) {
                    PlayEffectEndCue();
                }
            }
            // The previous states are updated even outside combat. A change that happens out of
            // combat therefore produces no cue later.
            wasCloaked = cloaked;
            hadLocalBarrier = localBarrier;
        }
    }
}
