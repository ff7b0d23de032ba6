/*
 * Builds the procedural meshes and sampling data for fire projectile effects: a deforming fireball
 * sphere, a two-shell flame dart, ribbon strips for ground spark wisps, and raycast ground-flame
 * patches for a meteor. Each mesh type builds its geometry once in a static initializer. Each
 * instance copies that geometry into its own dynamic mesh, and every Animate or Draw call rewrites
 * the vertex positions in place with bounds recalculation turned off. The fixed bounds set in each
 * constructor must therefore enclose all later deformation. The static WrapRadius helpers rebuild
 * a cross-section radius from the same formulas, so callers never read mesh data back.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Rendering;

using BepInEx;
using Photon.Realtime;

using static UnityEngine.Mathf;
using static UnityEngine.Vector3;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// Immutable value holding two points and a radius, which can only be set through the
        /// constructor.
        /// </summary>
        private readonly struct DashBody
        {
            internal readonly Vector3 First;
            internal readonly Vector3 Second;
            internal readonly float Radius;

            internal DashBody(Vector3 first, Vector3 second, float radius)
            {
                First = first;
                Second = second;
                Radius = radius;
            }
        }
    #region Meteor fireball staged sphere effect
        /// <summary>
        /// A latitude-longitude sphere with 20 rings and 48 sectors. That gives 48*19+2 = 914
        /// vertices, counting the two poles, and 96 cap triangles plus 48*2*18 band triangles, 1824
        /// in total.
        /// </summary>
        private sealed class FireballVisual
        {
            private const int Rings = 20;
            private const int Sectors = 48;
            /// <summary>
            /// Shared by every instance. The unit-sphere vertices are the starting mesh and also
            /// serve as the undeformed normals in Animate. The angles array holds each vertex's
            /// azimuth, which is 0 at both poles.
            /// </summary>
            private static readonly (Vector3[] vertices, float[] angles, int[] triangles, Color32[] color) Geometry = BuildGeometry();
            /// <summary>
            /// Local-space direction whose dot product with a vertex normal adds up to .2 of extra
            /// heat on that side.
            /// </summary>
            private static readonly Vector3 HotSide = new Vector3(-.5f, .67f, .54f).normalized;
            internal readonly Mesh Mesh;
            private readonly Transform transform;
            /// <summary>
            /// Per-instance scratch buffers sized to the shared vertex count and reused on each
            /// Animate call, so animation allocates no new vertex arrays.
            /// </summary>
            private readonly Vector3[] surface = new Vector3[Geometry.vertices.Length];
            private readonly Vector2[] heat = new Vector2[Geometry.vertices.Length];

            internal FireballVisual(Transform parent, Material material)
            {
                var root = new GameObject("Flowing fireball body");
                transform = root.transform;
                transform.SetParent(parent, false);
                Mesh = new Mesh { name = "Closed fireball surface" };
                Mesh.MarkDynamic();
                Mesh.vertices = Geometry.vertices;
                Mesh.colors32 = Geometry.color;
                Mesh.SetTriangles(Geometry.triangles, 0, false);
                // Bounds are fixed at 2.5 by 2.5 by 3.1 around the origin because Animate skips
                // recalculation. The deformed surface reaches about 1.03 in x and y, about 1.18 at
                // the front and about 1.39 at the back, which stays inside these half-extents.
                Mesh.bounds = new Bounds(Vector3.zero, new Vector3(2.5f, 2.5f, 3.1f));
                root.AddComponent<MeshFilter>().sharedMesh = Mesh;
                Renderer renderer = root.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }

            internal void Animate(float radius, float time)
            {
                // Shifting back by .98 of the radius puts the sphere's front near the parent's
                // origin. The spin of 1150 degrees per second runs around the travel axis, and the
                // uniform scale turns the unit mesh into the requested radius.
                transform.localPosition = back * (radius * .98f);
                transform.localRotation = Quaternion.AngleAxis(time * 1150f, forward);
                transform.localScale = one * radius;

                // The mesh is closed at both poles and independent of the charge path
                // orientation.  A tangential billow grows with depth; the matching
                // receding contraction keeps the visible boundary attached to the body
                // as it traverses a turn instead of inflating the original silhouette.
                for (int i = 0; i < surface.Length; i++)
                {
                    Vector3 normal = Geometry.vertices[i];
                    float angle = Geometry.angles[i];
                    // For a unit vector this is the distance from the z axis. It is 0 at both
                    // poles, so every ripple term multiplied by it vanishes there and the poles
                    // stay closed.
                    float ring = Sqrt(Max(0f, 1f - normal.z * normal.z));
                    float shrinkingBack = Sin(angle * 2f - normal.z * 10.8f + time * 10.5f);
                    float lickingBack = Sin(angle * 4f + normal.z * 8.9f + time * 17 + shrinkingBack * .81f);
                    float rollingBack = Sin(angle * 7f - normal.z * 16.8f - time * 22);
                    // Ranges from .98-.134 = .846 to .98+.134 = 1.114 of the unit radius.
                    float sphericalExpansion = .98f + ring * (.096f * lickingBack + .038f * rollingBack);
                    // Only the rear hemisphere (z < 0) is pulled back. At the rear pole ring is 0,
                    // so the release is exactly .13, and z becomes -1*.98*1.06-.13 ≈ -1.169.
                    float recedingContraction = Max(0f, -normal.z);
                    float backwardRelease = recedingContraction * recedingContraction
                        * (.13f + .08f * shrinkingBack * ring);
                    // Slightly uneven axis scales flatten the cross-section and stretch the body
                    // along z.
                    surface[i] = new Vector3(
                        normal.x * sphericalExpansion * .92f,
                        normal.y * sphericalExpansion * .89f,
                        normal.z * sphericalExpansion * 1.06f - backwardRelease);

                    // A back-swept crest travels around the body while the directional
                    // side keeps the bottom source continuously hotter.
                    float churn = Sin(angle * 3f + normal.z * 11f - time * 11f + shrinkingBack * .85f);
                    // Peaks at 1 where the mixed wave crosses zero. Raising it to the 4.5th power
                    // below narrows these peaks into thin bright tongues.
                    float tongue = 1f - Abs(lickingBack * .76f + churn * .24f);
                    float hotSide = .5f + .5f * Dot(normal, HotSide);
                    // Zero for z at or below .35. It rises smoothly to 1 at the front pole, where
                    // it adds up to .48 of heat.
                    float crown = SmoothStep(0f, 1f, (normal.z - .35f) / .65f);
                    float blaze = .24f + hotSide * .2f + normal.z * .065f
                        + ring * (.51f * Pow(tongue, 4.5f) + rollingBack * .085f + shrinkingBack * .072f)
                        + .48f * crown;
                    // The heat reaches the material only through the U coordinate, clamped to
                    // [0,1], with V held at .5.
                    heat[i] = new Vector2(Clamp01(blaze), .5f);
                }

                // The vertex count never changes, so the triangles set in the constructor stay
                // valid.
                Mesh.SetVertices(surface, 0, surface.Length, MeshUpdateFlags.DontRecalculateBounds);
                Mesh.uv = heat;
            }

            // Projecting the sphere onto each charge vector makes the visible disk reach
            // zero exactly at the rounded enclosing edge.
            internal static float WrapRadius(float behind, float bodyRadius)
            {
                // A non-positive radius returns 0 before the division. Worked example with
                // bodyRadius 1: behind .98 gives normalized 0 and the full 1.08. Behind 0 gives
                // -.79, so 1.08*sqrt(1-.625) ≈ .66. At 2.22 or more the radius reaches 0.
                if (bodyRadius <= 0f) return 0f;
                float normalized = (behind - bodyRadius * .98f) / (bodyRadius * 1.24f);
                return bodyRadius * 1.08f * Sqrt(Max(0f, 1f - normalized * normalized));
            }

            private static (Vector3[] vertices, float[] angles, int[] triangles, Color32[] color) BuildGeometry()
            {
                // Layout: index 0 is the front pole (+z) and the last index is the rear pole. The
                // vertex for ring r (1 to 19) and sector s sits at 1+(r-1)*48+s, with polar angle
                // PI*r/20.
                int vertexCount = Sectors * (Rings - 1) + 2;
                var vertices = new Vector3[vertexCount];
                var angles = new float[vertexCount];
                // Two cap fans of Sectors triangles each, plus two triangles per quad across the
                // Rings-2 bands between neighbouring rings, with three indices per triangle.
                var triangles = new int[(Sectors * 2 + Sectors * (2 * (Rings - 2))) * 3];
                var colors = new Color32[vertexCount];
                Array.Fill(colors, new Color32(255, 255, 255, 255));
                vertices[0] = forward;
                vertices[vertexCount - 1] = back;

                for (int ring = 1; ring < Rings; ring++)
                {
                    float pi = PI * ring / Rings;
                    float sinPi = Sin(pi), cosPi = Cos(pi);
                    for (int sector = 0; sector < Sectors; sector++)
                    {
                        int index = 1 + (ring - 1) * Sectors + sector;
                        float angle = 2f * PI * sector / Sectors;
                        vertices[index] = new Vector3(sinPi * Cos(angle), sinPi * Sin(angle), cosPi);
                        angles[index] = angle;
                    }
                }

                int triangle = 0;
                void AddFace(int a, int b, int c)
                {
                    triangles[triangle++] = a;
                    triangles[triangle++] = b;
                    triangles[triangle++] = c;
                }

                for (int sector = 0; sector < Sectors; sector++)
                {
                    // Wraps the last sector back to sector 0, so the seam shares vertices instead
                    // of duplicating them.
                    int next = (sector + 1) % Sectors;
                    AddFace(0, 1 + sector, 1 + next);
                    for (int ring = 0; ring < Rings - 2; ring++)
                    {
                        int upper = 1 + ring * Sectors;
                        int lower = upper + Sectors;
                        AddFace(upper + sector, lower + sector, upper + next);
                        AddFace(upper + next, lower + sector, lower + next);
                    }
                    // First index of ring 19: 914-1-48 = 865, which matches 1+18*48.
                    int lastRing = vertexCount - 1 - Sectors;
                    AddFace(lastRing + sector, vertexCount - 1, lastRing + next);
                }

                return (vertices, angles, triangles, colors);
            }
        }
    #endregion

    #region Meteor dart curved body profile
        /// <summary>
        /// Each of the two shells has 47 vertex rings of 28 sectors plus two poles, so
        /// ShellVertices is 47*28+2 = 1318 and the whole mesh has 2636 vertices.
        /// </summary>
        private sealed class FireDartVisual
        {
            private const int Rings = 49;
            private const int Sectors = 28;
            private const int ShellVertices = (Rings - 2) * Sectors + 2;
            /// <summary>
            /// Each entry gives the lower and upper edge of the dart's cross-section, from the tail
            /// (first entry) to the tip (last entry). The midpoint sets the centre offset and half
            /// the gap sets the radius. The first and last entries have equal edges, so both ends
            /// narrow to a point.
            /// </summary>
            private static readonly Vector2[] Profile =
            {
                new Vector2(.488f,.488f), new Vector2(.485f,.490f), new Vector2(.500f,.512f),
                new Vector2(.485f,.508f), new Vector2(.432f,.511f), new Vector2(.410f,.465f),
                new Vector2(.380f,.551f), new Vector2(.380f,.570f), new Vector2(.395f,.594f),
                new Vector2(.427f,.576f), new Vector2(.373f,.518f), new Vector2(.403f,.554f),
                new Vector2(.338f,.649f), new Vector2(.318f,.691f), new Vector2(.334f,.699f),
                new Vector2(.367f,.667f), new Vector2(.395f,.631f), new Vector2(.336f,.667f),
                new Vector2(.355f,.688f), new Vector2(.338f,.682f), new Vector2(.372f,.626f),
                new Vector2(.398f,.586f), new Vector2(.424f,.561f), new Vector2(.453f,.535f),
                new Vector2(.503f,.503f)
            };
            private static readonly (Vector3[] vertices, Vector2[] uvs, Color32[] colors, int[] frontTriangles, int[] backTriangles) Geometry = BuildGeometry();
            /// <summary>
            /// Keeps each vertex's alpha (255 on the artwork shell, 77 on the glow shell) but
            /// replaces the tint with plain white.
            /// </summary>
            private static readonly Color32[] DarkColors = Array.ConvertAll(Geometry.colors,
                tint => new Color32(255, 255, 255, tint.a));
            internal readonly Mesh Mesh;
            private readonly Vector3[] vertices = new Vector3[Geometry.vertices.Length];

            internal FireDartVisual(Transform parent, Material artwork, Material glow, bool dark)
            {
                var root = new GameObject("Textured flame dart");
                root.transform.SetParent(parent, false);
                Mesh = new Mesh { name = root.name };
                Mesh.MarkDynamic();
                Mesh.vertices = Geometry.vertices;
                Mesh.uv = Geometry.uvs;
                Mesh.colors32 = dark ? DarkColors : Geometry.colors;
                // Submesh 0 is the artwork shell and submesh 1 is the glow shell. Both index into
                // the single shared vertex array, and the two materials are assigned below in the
                // same order.
                Mesh.subMeshCount = 2;
                Mesh.SetTriangles(Geometry.frontTriangles, 0, false);
                Mesh.SetTriangles(Geometry.backTriangles, 1, false);
                // These bounds span z from -2.525 to .125. Animate places vertices between z =
                // -length and 0, so they enclose the dart while length stays within about 2.5 in
                // mesh space.
                Mesh.bounds = new Bounds(new Vector3(0f, 0f, -1.2f),
                    new Vector3(1.5f, 1.5f, 2.65f));
                root.AddComponent<MeshFilter>().sharedMesh = Mesh;
                MeshRenderer renderer = root.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = new[] { artwork, glow };
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }

            internal void Animate(float length, float height, float time)
            {
                FillVertices(vertices, length, height, time);
                Mesh.SetVertices(vertices, 0, vertices.Length, MeshUpdateFlags.DontRecalculateBounds);
            }

            /// <summary>
            /// Base z runs from -1 at the tail to 0 at the tip, so output z runs from -length to 0.
            /// The twist grows with depth by 2.35±.38 radians on top of a 22 rad/s spin. At the tip
            /// only the spin applies. Height scales the cross-section and pulses by ±11% in a wave
            /// that travels along z.
            /// </summary>
            private static void FillVertices(Vector3[] output, float length, float height, float time)
            {
                for (int i = 0; i < output.Length; i++)
                {
                    Vector3 normal = Geometry.vertices[i];
                    float arc = -normal.z * length;
                    float spin = -normal.z * (2.35f + .38f * Sin(time * 13f)) + time * 22;
                    float sin = Sin(spin), cos = Cos(spin);
                    float pulse = height * (1f + .11f * Sin(time * 34f + normal.z * 8.2f));
                    output[i] = new Vector3((normal.x * cos - normal.y * sin) * pulse,
                        (normal.x * sin + normal.y * cos) * pulse, -arc);
                }
            }

            // Reconstructs one cross-section without querying the mesh.
            internal static float WrapRadius(float behind, float length, float height)
            {
                // Any point at or beyond the tail returns 0.
                if (behind >= length) return 0f;
                // Example: behind = length/2 gives progress .5 and Profile[12] = (.338,.649). The
                // result is (.649-.338)*height*.59 ≈ .183*height. At behind 0 the equal tip edges
                // give 0.
                Vector2 scale = ProfileAt(Profile, 1f - behind / length);
                return (scale.y - scale.x) * height * .59f;
            }

            private static Vector2 ProfileAt(Vector2[] profile, float progress)
            {
                // Clamping keeps out-of-range progress on the end entries.
                float scaled = Clamp01(progress) * (profile.Length - 1);
                // Capping lower at Length-2 lets progress 1 land on the last entry with a fraction
                // of 1, instead of indexing past the array.
                int lower = Min(FloorToInt(scaled), profile.Length - 2);
                return Vector2.Lerp(profile[lower], profile[lower + 1], scaled - lower);
            }

            private static (Vector3[] vertices, Vector2[] uvs, Color32[] colors, int[] frontTriangles, int[] backTriangles) BuildGeometry()
            {
                // Two closed shells through the tapered profile: the artwork shell and
                // a fainter glow shell turned a quarter around the dart axis, each with
                // its own submesh.
                var vertices = new Vector3[ShellVertices * 2];
                var uvs = new Vector2[vertices.Length];
                var colors = new Color32[vertices.Length];
                var front = new int[(Sectors * 2 + (Rings - 3) * Sectors * 2) * 3];
                var back = new int[front.Length];
                for (int shell = 0; shell < 2; shell++)
                {
                    // Shell 0 puts the profile offset on y and the thickness on x. Shell 1 turns a
                    // quarter: the offset goes on -x, scaled by .83, and the thickness goes on y.
                    // The ring vertices below use the same two layouts.
                    Vector3 Pole(float offset, float z)
                    {
                        return shell != 0 ? new Vector3(-offset * .83f, 0f, z) : new Vector3(0f, offset, z);
                    }

                    // Shell 1 starts right after shell 0, at index 1318, so its triangle indices
                    // are offset by first.
                    int first = shell * ShellVertices;
                    int last = first + ShellVertices - 1;
                    // The triangle counter restarts for each shell because faces switches to the
                    // other submesh's array.
                    int[] faces = shell == 0 ? front : back;
                    byte alpha = shell == 0 ? (byte)255 : (byte)77;
                    var tail = new Color32(255, 156, 72, alpha);
                    Color32 tip = shell == 0 ? new Color32(255, 255, 255, 255) : FireHeatColor(.89f, false);
                    tip.a = alpha;
                    // The thickness axis is squashed to .82 of the profile radius on the artwork
                    // shell and .62 on the glow shell, which gives elliptical cross-sections.
                    float depthScale = shell == 0 ? .82f : .62f;
                    // The tail pole sits at z = -1 and the tip at z = 0, offset from the axis by
                    // the profile edge minus .5.
                    vertices[first] = Pole(Profile[0].x - .5f, -1f);
                    vertices[last] = Pole(Profile[Profile.Length - 1].x - .5f, 0f);
                    uvs[first] = new Vector2(.04f, Profile[0].x);
                    uvs[last] = new Vector2(.965f, Profile[Profile.Length - 1].x);
                    colors[first] = tail;
                    colors[last] = tip;
                    for (int ring = 1; ring < Rings - 1; ring++)
                    {
                        float progress = ring / (float)(Rings - 1);
                        Vector2 scale = ProfileAt(Profile, progress);
                        // The extra .017*sin(progress*PI) is 0 at both ends and .017 at
                        // mid-length, which swells the body slightly without opening the poles.
                        float center = (scale.x + scale.y) * .5f, radius = (scale.y - scale.x) * .5f + .017f * Sin(progress * PI);
                        for (int sector = 0; sector < Sectors; sector++)
                        {
                            int index = first + 1 + (ring - 1) * Sectors + sector; float angle = 2f * PI * sector / Sectors;
                            float x = center + Cos(angle) * radius, y = Sin(angle) * radius * depthScale;
                            float offset = x - .5f;
                            vertices[index] = shell == 0 ? new Vector3(y, offset, progress - 1f)
                                : new Vector3(-offset * .83f, y, progress - 1f);
                            // U runs from .04 at the tail to .965 at the tip. V is the vertex's
                            // coordinate in profile space, so texture rows follow the profile's
                            // outline.
                            uvs[index] = new Vector2(Lerp(.04f, .965f, progress), x);
                            // Mostly a smooth tail-to-tip ramp (up to .82). A cos(2*angle) streak
                            // that drifts along the dart adds up to .18 more, giving two hotter
                            // seams on opposite sides.
                            float heat = SmoothStep(0f, 1f, progress) * .82f + Max(0f, Cos(angle * 2f + progress * 3f)) * .18f;
                            colors[index] = Color32.Lerp(tail, tip, heat);
                        }
                    }

                    int triangle = 0;
                    void AddFace(int a, int b, int c) { faces[triangle++] = a; faces[triangle++] = b; faces[triangle++] = c; }
                    for (int sector = 0; sector < Sectors; sector++)
                    {
                        int next = (sector + 1) % Sectors;
                        AddFace(first, first + 1 + sector, first + 1 + next);
                        // 47 rings form 46 = Rings-3 bands, which matches the index count
                        // allocated in front and back.
                        for (int ring = 0; ring < Rings - 3; ring++)
                        {
                            int upper = first + 1 + ring * Sectors, lower = upper + Sectors;
                            AddFace(upper + sector, lower + sector, upper + next); AddFace(upper + next, lower + sector, lower + next);
                        }
                        AddFace(last - Sectors + sector, last, last - Sectors + next);
                    }
                }

                return (vertices, uvs, colors, front, back);
            }
        }
    #endregion

    #region Meteor ground spark-bar wisps
        /// <summary>
        /// The side vector is the horizontal perpendicular to the travel direction. When travel is
        /// nearly vertical the cross product falls below .002 squared length, and world right is
        /// used instead.
        /// </summary>
        private readonly struct FireImpactWisp
        {
            public readonly Vector3 Start, Travel, Side;
            public readonly float EmittedAt, Lifetime, Phase, Width;
            public readonly bool Fork;
            public FireImpactWisp(Vector3 start, Vector3 travel, float emittedAt, float lifetime, float phase, float width, bool fork)
            { Start=start; Travel=travel; Vector3 side=Cross(up, travel.normalized); Side=side.sqrMagnitude>.002f?side.normalized:right; EmittedAt=emittedAt; Lifetime=lifetime; Phase=phase; Width=width; Fork=fork; }
            /// <summary>
            /// Along is the fraction of travel covered. The side and lift offsets are both scaled
            /// by distance.
            /// </summary>
            public Vector3 Position(float along, float side, float lift, float distance) { return Start+Travel*along+(Side*side+up*lift)*distance; }
        }

        // Ribbon strips that trail each ground spark as a curling flame afterglow.
        private sealed partial class FireImpactWisps
        {
            /// <summary>
            /// Each strip has 45 samples with two vertices per sample, one on each edge (V = 0 and
            /// V = 1), giving 90 vertices.
            /// </summary>
            private const int Samples = 45;
            private const int VerticesPerStrip = Samples * 2;
            private readonly List<FireImpactWisp> wisps;
            private readonly MeshRenderer renderer;
            private readonly Vector3[] vertices;
            private readonly Color32[] colors;
            public readonly Mesh Mesh;
            private readonly bool dark;
            private readonly Vector3[] spine = new Vector3[Samples];
            private readonly float[] widths = new float[Samples];
            private readonly float[] opacities = new float[Samples];
            private readonly float[] heat = new float[Samples];

            public FireImpactWisps(GameObject root, Material material, float radius, bool large, bool dark)
            {
                this.dark=dark;
                wisps = new List<FireImpactWisp>(large ? 6 : 5);
                // The strip pool is larger than the list hint because a forked wisp uses two
                // strips.
                int capacity = large ? 12 : 7;
                vertices = new Vector3[capacity * VerticesPerStrip];
                colors = new Color32[vertices.Length];
                var uv = new Vector2[vertices.Length];
                var triangles = new int[capacity * (Samples - 1) * 6];
                int triangle = 0;
                for (int strip = 0; strip < capacity; strip++)
                    for (int i = 0; i < Samples; i++)
                    {
                        int v = strip * VerticesPerStrip + 2 * i; float arc=i/(float)(Samples-1);
                        uv[v] = new Vector2(arc, 0f); uv[v+1] = new Vector2(arc, 1f);
                        // Two triangles join each pair of samples, so a strip has 44 segments.
                        if (i < Samples-1)
                        { triangles[triangle++]=v; triangles[triangle++]=v+1; triangles[triangle++]=v+2;
                          triangles[triangle++]=v+1; triangles[triangle++]=v+3; triangles[triangle++]=v+2; }
                    }
                Mesh = new Mesh { name = "Curling flame afterglow" }; Mesh.MarkDynamic();
                Mesh.vertices=vertices; Mesh.uv=uv; Mesh.colors32=colors; Mesh.triangles=triangles;
                // A cube of side 2*radius around the local origin. Fit clamps every point to
                // .96*radius, so drawn strips stay inside it.
                Mesh.bounds=new Bounds(Vector3.zero, one*(2f*radius));
                root.AddComponent<MeshFilter>().sharedMesh=Mesh;
                renderer=root.AddComponent<MeshRenderer>(); renderer.sharedMaterial=material;
                // Starts hidden. Draw turns it on only after at least one strip is drawn.
                renderer.shadowCastingMode=ShadowCastingMode.Off; renderer.receiveShadows=false; renderer.enabled=false;
            }

            public void Add(Vector3 start, Vector3 velocity, float particleLife, float burstAge, float phase, bool large, int index)
            {
                Vector3 travel=velocity*particleLife;
                // Spark paths shorter than about .44 (large) or .16 (small) make no wisp. The
                // emission time, lifetime, width and fork flag are all taken from
                // FireImpactWispCurve, keyed by size and index.
                if (travel.sqrMagnitude < (large?.19f:.027f)) return;
                wisps.Add(new FireImpactWisp(start, travel, FireImpactWispCurve.Start(burstAge, particleLife),
                    FireImpactWispCurve.Lifetime(large, index), phase, FireImpactWispCurve.Width(large, index),
                    FireImpactWispCurve.HasFork(large, index)));
            }

            public void Draw(float age, Vector3 center, Vector3 normal, bool onSurface, float radius)
            {
                if (wisps.Count == 0)
                    return;

                Camera camera = Camera.main;
                // Smoke is edge-lit toward the observer, not toward the meteor center.
                Vector3 towardEye = camera != null ? camera.transform.position - center : normal * radius;
                int count = 0;
                foreach (FireImpactWisp wisp in wisps)
                {
                    // t is the wisp's age as a fraction of its lifetime. Wisps whose opacity at t
                    // is .006 or less get no strip.
                    float t = (age - wisp.EmittedAt) / wisp.Lifetime;
                    if (FireImpactWispCurve.Opacity(t) <= .006f)
                        continue;

                    // Strips are packed from slot 0 in draw order, and a fork takes the next slot,
                    // so count always equals the number of filled slots.
                    DrawStrip(wisp, t, towardEye, normal, onSurface, radius, false, count++);
                    if (wisp.Fork)
                        DrawStrip(wisp, t, towardEye, normal, onSurface, radius, true, count++);
                }

                renderer.enabled = count > 0;
                if (count == 0)
                    return;

                // Zeroes the colours of every slot past count. Strips left over from earlier draws
                // keep their old positions but become fully transparent.
                Array.Clear(colors, count * VerticesPerStrip, colors.Length - count * VerticesPerStrip);
                Mesh.SetVertices(vertices, 0, vertices.Length, MeshUpdateFlags.DontRecalculateBounds);
                Mesh.SetColors(colors);
            }

            private static Vector3 Fit(Vector3 point, Vector3 normal, bool onSurface, float radius)
            {
                // Pushes the point along the normal until it sits at least .009 above the plane
                // through the local origin. A point at -.05 along the normal moves by .059.
                if (onSurface)
                    point += normal * Max(0f, .009f - Vector3.Dot(point, normal));
                return Vector3.ClampMagnitude(point, radius*.96f);
            }
        }
    #endregion

    #region Phase-jittered raycast ground-flame patches
        /// <summary>
        /// Field marks lattice and border patches. Ring patches have Field false and a Delay of 0.
        /// </summary>
        private readonly struct MeteorGroundPatch
        {
            public readonly Vector3 Position, Normal; public readonly float Distance, Size, Phase, Angle, Delay;
            public readonly bool Field;
            public MeteorGroundPatch(Vector3 position, Vector3 normal, float distance, float size, float phase, float angle, float delay, bool field)
            { Position=position; Normal=normal; Distance=distance; Size=size; Phase=phase; Angle=angle; Delay=delay; Field=field; }
        }

        private sealed partial class FireMeteorVisual
        {
            public readonly GameObject Root;
            public readonly bool Dark;
            private readonly Vector3 origin, center, forward, right;
            private readonly float height, radius, ringRadius;
            private readonly Transform rock;
            private readonly Light light;
            private readonly Transform sound;
            private readonly Mesh stoneMesh;
            private readonly MeteorSpriteBatch volume, glow, groundSmoke, embers;
            private readonly MeteorGroundFlameBatch groundFlames;
            private readonly LineRenderer[] roofRings, axis, shockArcs, fireBands;
            private readonly MeteorGroundPatch[] groundPatches;

            /// <summary>
            /// Three groups of candidates: 48 ring patches, up to 49 lattice cells and 40 border
            /// patches, for at most 137. Every candidate goes through AddPatch, which drops it when
            /// no floor is found, so the result can be shorter.
            /// </summary>
            private MeteorGroundPatch[] SampleGroundPatches()
            {
                float halfDepth = 12.5f, halfWidth = 12.5f;
                var patches = new List<MeteorGroundPatch>(48 + 49 + 40);
                void AddFieldPatch(float depth, float lateral, int seed, bool edge)
                {
                    Vector3 upper = origin + forward * depth + right * lateral;
                    // Lerp clamps, so height blends from origin to centre over the first 12.5
                    // units of depth and stays at centre height beyond that.
                    upper.y = Lerp(origin.y, center.y, depth / halfDepth);
                    // Normalised square distance from the middle of the 25 by 25 field: 0 at depth
                    // 12.5 and lateral 0, 1 on every border. A border patch therefore waits about
                    // .54 plus jitter, and the middle waits .11.
                    float blastDepth = Max(Abs(depth - halfDepth) / halfDepth,
                        Abs(lateral) / halfWidth);
                    float delay = .11f + .43f * blastDepth + .073f * Rand(seed, 61);
                    float size = Lerp(edge ? .54f : .38f, edge ? .86f : .74f, Rand(seed, 64));
                    // Patches within 4 units of the origin end shrink to as little as .59 of their
                    // size. Past depth 4 the clamped Lerp leaves them unchanged.
                    size *= Lerp(.59f, 1f, depth / 4f);
                    AddPatch(upper, size, seed, delay, true);
                }
                void AddPatch(Vector3 point, float size, int seed, float delay, bool field)
                {
                    RaycastHit floor;
                    // A candidate with no floor reported is skipped entirely.
                    if (!MeteorTerrain.TryGroundEffectFloor(point, out floor)) return;
                    // The stored distance is horizontal only, because y is zeroed before taking
                    // the length. The point is lifted .013 along the floor normal.
                    Vector3 offset = floor.point - center; offset.y = 0f;
                    float distance = offset.magnitude;
                    patches.Add(new MeteorGroundPatch(floor.point + floor.normal * .013f, floor.normal, distance,
                        size, Rand(seed, 56) * 6.283185f, Rand(seed, 59) * 6.283185f, delay, field));
                }

                for (int i = 0; i < 48; i++)
                {
                    // 2.399963 radians is the golden angle, which spreads the 48 directions evenly
                    // around the centre.
                    float angle = i * 2.399963f + Rand(i, 51) * .16f;
                    Vector3 horizontal = right * Cos(angle) + forward * Sin(angle);
                    // Every third patch lands in the inner band, between .46 and .83 of
                    // ringRadius. The rest land near the rim, between .83 and 1.03.
                    float reach = i % 3 == 0 ? Lerp(.46f, .83f, Rand(i, 52))
                        : Lerp(.83f, 1.03f, Rand(i, 52));
                    float size = Lerp(.39f, 1.07f, Rand(i, 53));
                    AddPatch(center + horizontal * (ringRadius * reach), size, i, 0f, false);
                }
                // A jittered seven-by-seven lattice fills the blast field outside the ring.
                for (int row = 0; row < 7; row++)
                    for (int col = 0; col < 7; col++)
                    {
                        int seed = 48 + row * 7 + col;
                        // Each of the 7*7 cells is 25/7 ≈ 3.57 units on a side. The jitter keeps
                        // each point between .21 and .79 of its cell.
                        float depth = 25f * (row + Lerp(.21f, .79f, Rand(seed, 71))) / 7f;
                        float lateral = halfWidth * (2f * (col + Lerp(.21f, .79f, Rand(seed, 72))) / 7f - 1f);
                        float dx = depth - halfDepth;
                        // Cells within sqrt(.9) ≈ .95 of ringRadius of the field's middle are
                        // skipped. The distance is measured from depth 12.5 and lateral 0, not
                        // from center.
                        if (!(dx * dx + lateral * lateral < ringRadius * ringRadius * .90f))
                            AddFieldPatch(depth, lateral, seed, false);
                    }
                for (int i = 0; i < 10; i++)
                {
                    int seed = 97 + 4 * i;
                    // Spreads the ten positions along each border, one per tenth, with jitter.
                    float start = (i + Lerp(.1f, .9f, Rand(seed, 91))) / 10f;
                    float depth = Lerp(.23f, 25f - .23f, start);
                    float lateral = Lerp(-halfWidth + .23f, halfWidth - .23f, start);
                    // The four calls place one patch inset .23 to 1.13 units inside each border:
                    // near end, far end, right side, left side. The opposite pairs use mirrored
                    // lateral or depth positions.
                    AddFieldPatch(.23f + Rand(seed, 92) * .9f, lateral, seed, true);
                    AddFieldPatch(25f - .23f - Rand(seed + 1, 92) * .9f, -lateral, seed + 1, true);
                    AddFieldPatch(depth, halfWidth - .23f - Rand(seed + 2, 92) * .9f, seed + 2, true);
                    AddFieldPatch(25f - depth, -halfWidth + .23f + Rand(seed + 3, 92) * .9f, seed + 3, true);
                }
                return patches.ToArray();
            }
        }

    #endregion
    }
}
