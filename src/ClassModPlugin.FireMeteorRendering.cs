/*
 * Draws a meteor spell procedurally from time values. The wind-up is a ceiling sigil of line
 * rings, fog lobes and a descending axis. After that come flame bands folded round the falling
 * stone, and shock arcs and tumbling stone pieces after impact. Every line goes through Circle or
 * Stroke, which disable it once alpha drops to 0.006 or less, and every timed fade uses the
 * clamped smoothstep Smooth. Two mesh batches gather per-call geometry: Clear resets them, Add
 * fills slots and Draw uploads only the filled part. Dispose destroys the generated meshes and the
 * root object.
 */
using System;
using System.Linq;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        private sealed partial class FireMeteorVisual
        {
            // The pretty fireball now lives on the meteor body itself. Conversion
            // area is a clean folded flame-wall field at the actual stone surface,
            // over a ground-locked amber floor instead of an upward pillar.
            private static readonly Color MeteorFlameTint = new Color(1f, 0.81f, 0.63f);

            /// <summary>
            /// Radius multiplier per ceiling ring, read by index in DrawRoof, so roofRings must not
            /// hold more than five lines.
            /// </summary>
            private static readonly float[] RoofRadii = { 1f, 0.944f, 0.67f, 0.42f, 0.16f };
            private static readonly Color Amber = new Color(1f, 0.33f, 0.055f),
                Gold = new Color(1f, 0.68f, 0.23f), Ivory = new Color(1f, 0.91f, 0.66f), White = Color.white;

            /// <summary>
            /// progress runs over the wind-up. Example at progress 0.6: birth is 1 and the fade
            /// term is Smooth(0.49) ≈ 0.485, so intensity ≈ 0.515. Intensity starts at 0.35, is
            /// full from 0.15 and reaches zero at 0.85.
            /// </summary>
            private void DrawRoof(float progress)
            {
                // The ceiling ceremony is the spell wind-up: the mark appears first,
                // then a cold rune carries directly on the approaching descent.
                float birth = Smooth(progress / 0.15f);
                float intensity = (0.35f + .65f * birth) * (1f - Smooth((progress - 0.36f) / 0.49f));
                // Capped at 3.7 and at 62% of height, and grows from 72% to full size as birth
                // completes; for height 4 the cap is 2.48.
                float scale = Mathf.Min(3.7f, height * .62f) * (0.72f + .28f * birth);
                // The sigil hangs below the top by 13% of height, but never more than 0.4.
                Vector3 ceiling = center + Vector3.up * (height - Mathf.Min(0.4f, height * 0.13f));
                for (int r = 0; r < roofRings.Length; r++)
                {
                    // The outer ring is drawn more than twice as wide as the inner ones.
                    float width = scale * (r == 0 ? 0.028f : 0.012f);
                    // Rings 2 and 3 sweep 5.8 radians and leave a gap of about 0.48 radians; the
                    // others close a full circle.
                    float step = r == 2 || r == 3 ? 5.8f : Mathf.PI * 2f;
                    // Each ring sits 0.012 lower than the previous one and starts 0.3 radians
                    // further round, and all rings turn back by 0.6 radians over the wind-up.
                    Circle(roofRings[r], ceiling - Vector3.up * (r * 0.012f), scale * RoofRadii[r], 0.3f * r - 0.6f * progress, step, width, intensity * (r == 0 ? 0.89f : 0.63f));
                }
                // Circle has already hidden the rings at this alpha; returning here also skips the
                // fog lobes and the axis glow.
                if (intensity <= .006f) { Hide(axis); return; }
                // Spell-shaped fog lobes form its heat field; the glow shrinks
                // into the mark instead of blinking off underneath the descent.
                for (int i = 0; i < 14; i++)
                {
                    // Fourteen steps of pi/7 cover the full circle, and the whole set turns with
                    // progress like the rings.
                    float a = i * Mathf.PI / 7f - 0.6f * progress;
                    // Lobes 1, 5, 9 and 13 sit closer in, which breaks up the outline.
                    float size = scale * (i % 4 == 1 ? 0.67f : 0.98f);
                    Vector3 lobe = ceiling + (right * Mathf.Cos(a) + forward * Mathf.Sin(a)) * size;
                    // Every third lobe is more than twice as large as the others.
                    float soft = scale * (i % 3 == 0 ? 0.33f : .14f);
                    glow.Add(9, lobe, soft, soft, i * 0.21f, Gold, intensity * 0.9f);
                    glow.Add(15, lobe, soft * .62f, soft * 0.66f, 0f, Ivory, intensity);
                }
                // The axis fades between progress 0.15 and 0.40, well before the rings finish
                // fading.
                float core = intensity * (1f - Smooth((progress - 0.15f) / 0.25f));
                for (int i = 0; i < axis.Length; i++)
                {
                    // With three axis lines, index 1 is centred and the others sit 6.5% of scale
                    // to either side.
                    Vector3 lateral = right * ((i - 1) * scale * 0.065f);
                    axisPoints[0] = ceiling + lateral;
                    axisPoints[1] = ceiling + lateral - Vector3.up * (height * (i == 1 ? 0.78f : 0.37f));
                    Stroke(axis[i], axisPoints, scale * (i == 1 ? 0.04f : 0.014f), core * (i == 1 ? 0.98f : 0.44f), i == 1);
                }
                // A tall glow below the ceiling that fades with the axis.
                glow.Add(9, ceiling - Vector3.up * (height * 0.19f), scale * 0.19f, height * 0.44f, 0f, Gold, core * .95f);
                // A wide, faint haze that follows the ring intensity instead of the axis.
                glow.Add(8, ceiling, scale * 2.6f, scale * 0.83f, 0f, Amber, intensity * 0.23f);
            }

            /// <summary>
            /// Each band is an arc on a sphere of radius size around position. y is the latitude in
            /// units of size, and band i starts 0.13 higher than the band before it.
            /// </summary>
            private void DrawFireBands(Vector3 position, float size, float progress, float strength)
            {
                // Fold the same spell fog round the stone. The quantized vertical
                // term prevents rotation from turning into a smooth wobble.
                for (int i = 0; i < fireBands.Length; i++)
                {
                    // Even bands spin one way and odd bands the other, at slightly different
                    // speeds.
                    float spin = i * 1.39f + progress * (i % 2 == 0 ? 4.3f : -3.7f);
                    for (int a = 0; a < arcPoints.Length; a++)
                    {
                        float t = a / (arcPoints.Length - 1f);
                        // Each arc sweeps between 2.6 and 3.48 radians, depending on i % 3.
                        float angle = spin + t * (2.6f + (i % 3) * 0.44f);
                        // The ripple shifts both height and radius by up to 0.056, so the band
                        // looks pressed against the stone.
                        float press = Mathf.Sin(angle * 3.1f + progress * 19f + i) * 0.056f;
                        float y = -0.81f + i * 0.13f + 0.16f * Mathf.Sin(t * Mathf.PI) + press;
                        // Sqrt(1 - y*y) keeps points on the sphere, so y must stay within ±1. At y
                        // = 0 with no press, r = 1.06 × size.
                        float r = size * (Mathf.Sqrt(1f - y * y) * 1.02f + 0.04f + press);
                        arcPoints[a] = position + (right * Mathf.Cos(angle) + forward * Mathf.Sin(angle)) * r + Vector3.up * (size * y);
                    }
                    // Width and alpha drop per band; from the tenth band on, alpha reaches zero or
                    // less and Stroke hides it. The first three bands draw hot.
                    Stroke(fireBands[i], arcPoints, size * (0.032f - i * 0.002f), strength * (0.91f - i * 0.092f), i < 3);
                }
            }

            private void DrawShockArcs(float age, float rim)
            {
                // Rises over age 0.055, starts fading at 0.18 and is gone by 0.70.
                float strength = Smooth(age / .055f) * (1f - Smooth((age - .18f) / 0.52f));
                // Arcs reach from 56% to full length by age 0.33.
                float grow = Mathf.Lerp(.56f, 1f, Smooth(age / 0.33f));
                for (int i = 0; i < shockArcs.Length; i++)
                {
                    // 3.4915926 is pi + 0.35, so the first two arcs point roughly opposite ways.
                    // The remaining arcs are spread by 2.399963 radians.
                    float angle = i == 0 ? -0.39f : (i == 1 ? 3.4915926f : i * 2.399963f + 0.36f);
                    // A horizontal direction in the right/forward plane.
                    Vector3 direction = right * Mathf.Cos(angle) + forward * Mathf.Sin(angle);
                    // Arc 1 bows to the opposite side so the two opposed arcs don't mirror each
                    // other.
                    Vector3 sideways = Vector3.Cross(Vector3.up, direction) * (i == 1 ? -1f : 1f);
                    // Example: rim 2, grow 1, i 0 gives radius 1.14; each later arc reaches 6.5%
                    // of rim further.
                    float radius = rim * (0.57f + 0.065f * i) * grow;
                    for (int a = 0; a < arcPoints.Length; a++)
                    {
                        float t = a / (arcPoints.Length - 1f);
                        float lift = Mathf.Sin(t * Mathf.PI) * radius * (0.58f - i * 0.052f);
                        // Runs from center outward to radius. The arc lifts by a sine hump, bows
                        // sideways by 27% of radius and sits 0.04 above center.
                        arcPoints[a] = center + direction * (t * radius) + sideways * (Mathf.Sin(t * Mathf.PI) * radius * 0.27f) + Vector3.up * (lift + 0.04f);
                    }
                    // Width is in absolute units and is not scaled by rim.
                    Stroke(shockArcs[i], arcPoints, 0.106f + (i % 3) * 0.018f, strength * (i < 3 ? 0.99f : 0.55f), i < 3);
                }
            }

            private void DrawFragments(float age)
            {
                // The fragment flight lasts 0.92 of age.
                float t = Mathf.Clamp01(age / .92f);
                // An ease-out curve, so pieces move fast at first and settle at the end.
                float travel = 1f - Mathf.Pow(1f - t, 2.25f);
                // Climbs to its peak at t = 0.25 and returns to zero at t = 1.
                float lifting = Mathf.Sin(Mathf.PI * Mathf.Sqrt(t));
                for (int i = 0; i < fragments.Length; i++)
                {
                    // Pieces stay hidden for the first 0.018 of age and again once the flight
                    // ends.
                    bool visible = age > 0.018f && t < 1f;
                    Transform piece = fragments[i];
                    piece.gameObject.SetActive(visible);
                    if (!visible) continue;
                    // Golden-angle spacing, so no two fragments line up however many there are.
                    float angle = i * 2.399963f + 0.37f;
                    Vector3 direction = right * Mathf.Cos(angle) + forward * Mathf.Sin(angle);
                    // Outward distance cycles through six steps, from 33% to 68% of ringRadius.
                    float outward = ringRadius * (0.33f + 0.07f * (i % 6));
                    // Height never drops below 0.02, even at the start and end of the arc.
                    float climb = Mathf.Max(0.02f, lifting * (0.88f + 0.26f * (i % 6)) * radius);
                    // Pieces start at 12% of their outward distance and tumble on all three axes
                    // as t advances.
                    piece.SetPositionAndRotation(center + direction * (outward * (0.12f + travel * 0.88f)) + Vector3.up * (climb + 0.24f), Quaternion.Euler(37f * i + t * 154f, 49f * i - t * 146f, i * 17f));
                    // Pieces shrink to nothing during the last third of the flight.
                    float scale = radius * (0.11f + 0.044f * (i % 5)) * (1f - Smooth((t - 0.67f) / 0.33f));
                    piece.localScale = new Vector3(1.02f + (i % 3) * 0.16f, 0.58f + (i % 4) * 0.12f, 0.79f) * scale;
                }
            }

            /// <summary>
            /// Spreads ringPoints evenly from start to start + span; with a span of 2π the last
            /// point lands on the first and closes the loop.
            /// </summary>
            private void Circle(LineRenderer line, Vector3 position, float size, float start, float span, float width, float alpha)
            {
                if (alpha <= .006f) { line.enabled = false; return; }
                for (int i = 0; i < ringPoints.Length; i++)
                {
                    float t = i / (ringPoints.Length - 1f);
                    float angle = start + span * t;
                    ringPoints[i] = position + (right * Mathf.Cos(angle) + forward * Mathf.Sin(angle)) * size;
                }
                Stroke(line, ringPoints, width, alpha);
            }

            /// <summary>
            /// Builds count lines under Root. Lines named "Ceiling sigil" keep a constant width;
            /// others taper from thin ends to full width a third of the way along.
            /// </summary>
            private LineRenderer[] Strokes(Material material, string name, int count)
            {
                LineRenderer[] lines = new LineRenderer[count];
                for (int i = 0; i < count; i++)
                {
                    LineRenderer line = NewEnergyLine(Root.transform, material, 0.04f);
                    line.name = name;
                    line.useWorldSpace = true;
                    line.widthCurve = name == "Ceiling sigil" ? AnimationCurve.Constant(0f, 1f, 1f)
                        : new AnimationCurve(new Keyframe(0f, 0.04f), new Keyframe(0.33f, 1f), new Keyframe(1f, 0.02f));
                    lines[i] = line;
                }
                return lines;
            }

            /// <summary>
            /// Alpha is clamped before use, and the end colour is 15% more transparent. Hot strokes
            /// use yellower tints, and both ends pass through SpellVfxColor with Dark.
            /// </summary>
            private void Stroke(LineRenderer line, Vector3[] points, float width, float alpha, bool hot = false)
            {
                line.enabled = alpha > .006f;
                if (!line.enabled) return;
                line.widthMultiplier = width;
                line.startColor = SpellVfxColor(new Color(1f, hot ? 0.78f : 0.61f, hot ? 0.37f : .2f, Mathf.Clamp01(alpha)), Dark);
                line.endColor = SpellVfxColor(new Color(1f, hot ? .56f : 0.36f, hot ? 0.16f : 0.09f, Mathf.Clamp01(alpha * 0.85f)), Dark);
                // The whole points array is drawn, so its length sets the vertex count.
                line.positionCount = points.Length;
                line.SetPositions(points);
            }

            private static void Hide(LineRenderer[] lines) { foreach (LineRenderer line in lines) line.enabled = false; }

            /// <summary>
            /// Stone pieces share stoneMesh and cast no shadows. They start inactive until
            /// DrawFragments shows them.
            /// </summary>
            private Transform Stone(Material material, string name)
            {
                GameObject piece = new GameObject(name);
                piece.transform.SetParent(Root.transform, false);
                piece.AddComponent<MeshFilter>().sharedMesh = stoneMesh;
                MeshRenderer renderer = piece.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                piece.SetActive(false);
                return piece.transform;
            }

            /// <summary>
            /// A UV sphere of 33 × 65 vertices, within 16-bit index limits. The seam column is
            /// duplicated so u can run 0 to 1, and the radius varies between 0.89 and 1.11 from the
            /// three relief terms.
            /// </summary>
            public static Mesh BuildStoneMesh()
            {
                // The silhouette stays readable while interleaved bulges from
                // three sine terms expose facet-shaped cracks.
                const int rings = 32, segments = 64;
                Vector3[] vertices = new Vector3[(rings + 1) * (segments + 1)];
                Vector2[] uv = new Vector2[vertices.Length];
                int[] triangles = new int[rings * segments * 6];
                int index = 0;
                for (int ring = 0; ring <= rings; ring++)
                {
                    // phi runs from 0 at the top, where y = 1, to pi at the bottom.
                    float v = ring / (float)rings, phi = v * Mathf.PI, sin = Mathf.Sin(phi), cos = Mathf.Cos(phi);
                    for (int segment = 0; segment <= segments; segment++)
                    {
                        float u = segment / (float)segments, theta = u * 2f * Mathf.PI;
                        Vector3 direction = new Vector3(Mathf.Cos(theta) * sin, cos, Mathf.Sin(theta) * sin);
                        float relief = 1f + 0.045f * Mathf.Sin(direction.x * 9.3f + direction.y * 5.7f) * Mathf.Cos(direction.z * 7.9f)
                            + 0.036f * Mathf.Sin(direction.z * 13.1f + direction.y * 8.3f) * Mathf.Cos(direction.x * 8.9f)
                            + 0.029f * Mathf.Sin(direction.y * 12.7f - direction.x * 7.1f + direction.z * 6.3f);
                        // Row-major index: each ring holds segments + 1 vertices.
                        int i = ring * (segments + 1) + segment;
                        vertices[i] = direction * relief; uv[i] = new Vector2(u, 1f - v);
                        // Only vertices with a neighbour to the right and below start a quad,
                        // which gives 32 × 64 quads in 12288 indices.
                        if (ring != rings && segment != segments)
                        {
                            int next = i + segments + 1;
                            triangles[index++] = i; triangles[index++] = i + 1; triangles[index++] = next;
                            triangles[index++] = i + 1; triangles[index++] = next + 1; triangles[index++] = next;
                        }
                    }
                }
                Mesh mesh = new Mesh();
                mesh.name = "Fractured molten meteor stone";
                mesh.vertices = vertices;
                mesh.uv = uv;
                mesh.triangles = triangles;
                // Normals come from the bumped positions, so the relief shows in shading.
                mesh.RecalculateNormals();
                return mesh;
            }

            /// <summary>
            /// A clamped smoothstep: 0.25 gives 0.15625, 0.5 gives 0.5, and anything outside 0..1
            /// clamps.
            /// </summary>
            private static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }

            /// <summary>
            /// Meshes made with new Mesh outlive their GameObject, so each is destroyed explicitly
            /// before Root.
            /// </summary>
            public void Dispose()
            {
                UnityEngine.Object.Destroy(volume.Mesh);
                UnityEngine.Object.Destroy(glow.Mesh);
                UnityEngine.Object.Destroy(embers.Mesh);
                UnityEngine.Object.Destroy(groundSmoke.Mesh);
                UnityEngine.Object.Destroy(groundFlames.Mesh);
                if (Root) UnityEngine.Object.Destroy(Root);
            }
        }

        // A ball can approach from any side, so its floor is treated as
        // a tiny surface patch: terrain normal, basis, lacing timing and phase.
        private sealed class MeteorGroundFlameBatch
        {
            private readonly MeshRenderer renderer;
            /// <summary>
            /// The parent's position at construction; all vertices and the eye are stored as
            /// offsets from it.
            /// </summary>
            private readonly Vector3 origin;
            private readonly Vector3[] vertices;
            private readonly Vector2[] uv;
            private readonly Color32[] colors;
            private readonly int[] triangles;
            /// <summary>
            /// The view position relative to origin, refreshed by Clear.
            /// </summary>
            private Vector3 eye;
            private int count;

            /// <summary>
            /// One sheet is 11 rows × 3 columns, or 33 vertices. Five sheets plus two 4-vertex glow
            /// quads give 173 vertices. Each sheet has 20 quads, or 120 indices, so 600 + 12 = 612
            /// indices.
            /// </summary>
            private const int Sheets = 5, Rows = 11,
                Columns = 3, SheetVertices = Rows * Columns, PatchVertices = 173, PatchIndices = 612;
            public readonly Mesh Mesh;
            /// <summary>
            /// Triangles and glow UVs are written once here; Add rewrites only positions, colours
            /// and sheet UVs.
            /// </summary>
            public MeteorGroundFlameBatch(Transform parent, Material material, int patches)
            {
                GameObject root = new GameObject("Grounded 3D meteor embers");
                root.transform.SetParent(parent, false);
                origin = parent.position;
                Mesh = new Mesh { name = "Folded meteor ground flames" };
                Mesh.MarkDynamic();
                root.AddComponent<MeshFilter>().sharedMesh = Mesh;
                renderer = root.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                vertices = new Vector3[patches * PatchVertices];
                uv = new Vector2[vertices.Length];
                colors = new Color32[vertices.Length];
                triangles = new int[patches * PatchIndices];
                int face = 0;
                for (int patch = 0; patch < patches; patch++)
                {
                    int first = patch * PatchVertices;
                    for (int sheet = 0; sheet < Sheets; sheet++)
                    {
                        int start = first + sheet * SheetVertices;
                        for (int row = 0; row < Rows; row++)
                        for (int column = 0; column < Columns; column++)
                        {
                            int current = start + row * Columns + column;
                            // Columns 0 and 1 each start a quad, giving two quads per row across
                            // ten row gaps.
                            if (row < Rows - 1 && column < 2) Quad(current, current + 1, current + Columns, current + Columns + 1, ref face);
                        }
                    }
                    for (int glow = 0; glow < 2; glow++)
                    {
                        // Static glow quads use tiles 2 and 3 of the 2x2 atlas.
                        int index = first + (Sheets * SheetVertices) + glow * 4;
                        uv[index] = TileUv(2 + glow, 0f, 0f);
                        uv[index + 1] = TileUv(2 + glow, 1f, 0f);
                        uv[index + 2] = TileUv(2 + glow, 0f, 1f);
                        uv[index + 3] = TileUv(2 + glow, 1f, 1f);
                        Quad(index, index + 1, index + 2, index + 3, ref face);
                    }
                }
            }

            /// <summary>
            /// Must precede each round of Add calls, since Add fills slots from count upward.
            /// </summary>
            public void Clear(Vector3 view) { count = 0; eye = view - origin; }
            /// <summary>
            /// Each call takes the next patch slot, so calls between Clear calls must not exceed
            /// the constructor's patch count.
            /// </summary>
            public void Add(MeteorGroundPatch patch, float time, float size, float height, float opacity, float crest)
            {
                int first = count++ * PatchVertices;
                Vector3 normal = patch.Normal;
                // A tangent basis on the surface patch, used for wind and mortar directions.
                Vector3 tangent = Vector3.Cross(normal, Vector3.forward).normalized;
                Vector3 bitangent = Vector3.Cross(normal, tangent);
                // Most of the lacing sways with time alone.  Only the phase offset
                // moves it sideways across the floor, keeping the ball rooted.
                float drift = Mathf.PerlinNoise(15f + patch.Phase, time * 1.61f);
                float drifted = patch.Angle + (drift - 0.5f) * 1.6f + Mathf.Sin(time * 3.2f + patch.Phase) * .18f;
                Vector3 wind = tangent * Mathf.Cos(drifted) + bitangent * Mathf.Sin(drifted);
                Vector3 particleWind = Vector3.Cross(normal, wind);
                // Flames rise mostly along world up, tilted 23% toward the surface normal.
                Vector3 up = (Vector3.up * .77f + normal * 0.23f).normalized;
                Vector3 centerPoint = patch.Position - origin;
                // Fixed by patch.Angle alone, so sheet roots do not move with time.
                Vector3 mortarAcross = tangent * Mathf.Cos(patch.Angle) + bitangent * Mathf.Sin(patch.Angle);
                Vector3 mortarAhead = Vector3.Cross(normal, mortarAcross);

                // Five offset copies form one continuous body instead of columns.
                for (int sheet = 0; sheet < Sheets; sheet++)
                {
                    float phase = patch.Phase + sheet * 2.399963f;
                    // Sheets sit across the patch at -0.266, -0.133, 0, 0.133 and 0.266, each
                    // jittered by up to 0.063.
                    float offset = (sheet - 2f) * 0.133f + Mathf.Sin(phase * 1.9f) * 0.063f;
                    float lag = Mathf.Sin(phase * 2.7f) * 0.21f;
                    Vector3 rootPoint = centerPoint + (mortarAcross * offset + mortarAhead * lag) * patch.Size;
                    float noise = Mathf.PerlinNoise(phase * 1.7f, time * (2.9f + sheet * 0.23f));
                    // Noise from 0.24 to 0.76 maps smoothly onto 0 to 1, with clamping outside
                    // that range.
                    float visible = Mathf.SmoothStep(0f, 1f, (noise - 0.24f) / 0.52f);
                    bool edge = sheet == 0 || sheet == 4;
                    // Edge sheets are half as tall, and visibility scales height between 37% and
                    // 127%.
                    float sheetHeight = height * ((edge ? 0.47f : 0.94f) * (0.37f + 0.9f * visible));
                    float yaw = 0.52f + sheet * 2.27f + (noise - 0.5f) * 1.3f;
                    Vector3 outward = particleWind * Mathf.Cos(yaw) + wind * Mathf.Sin(yaw);
                    Vector3 across = Vector3.Cross(up, outward).normalized;
                    // outward fills Fold's across parameter and across fills its forward
                    // parameter. Sheets alternate atlas tiles 0 and 1.
                    Fold(first + sheet * SheetVertices, rootPoint, up, wind, outward, across,
                        size * ((edge ? 0.24f : .18f) + visible * 0.08f), sheetHeight, time, phase,
                        opacity * (0.38f + visible * 0.5f), sheet % 2);
                }

                // The wide floor field spikes where flame folds right under the lens.
                Vector3 error = Vector3.ProjectOnPlane(eye - centerPoint, normal).normalized;
                // Falls back to the wind direction when the eye lies almost on the normal and the
                // projection is near zero.
                if (error.sqrMagnitude < 0.01f) error = wind;
                Vector3 facing = Vector3.Cross(normal, error);
                int glowStart = first + Sheets * SheetVertices;
                // The first glow quad is pushed 17% of size toward the eye, and crest raises its
                // alpha by up to 14%.
                FloorGlow(glowStart, centerPoint + error * (size * 0.17f), facing * (size * 0.48f), error * (size * 0.63f), opacity * (0.52f + crest * .14f));
                // The second glow quad lies flat, 0.004 above the surface, along the mortar axes.
                FloorGlow(glowStart + 4, centerPoint + normal * 0.004f, mortarAcross * (size * .43f), mortarAhead * (size * 0.39f), opacity * 0.4f);
            }

            private void Fold(int start, Vector3 root, Vector3 up, Vector3 wind, Vector3 across, Vector3 forward,
                float width, float height, float time, float phase, float alpha, int tile)
            {
                // Folded, not orbiting: wind changes height/width, while thickness swells in a thicker middle.
                float breeze = Mathf.Sin(time * 6.3f + phase * 1.8f);
                for (int i = 0; i < Rows; i++)
                {
                    // t is 0 at the root and 1 at the tip.
                    float t = i / (Rows - 1f);
                    // Two independent bands of lacing keep a smooth hem without a robotic sideways sweep.
                    float fold = Mathf.Sin(t * 9.2f - time * 11.8f + phase),
                        lace = Mathf.Sin(t * 21.6f - time * 16.3f + phase * 2.9f);
                    // Accelerating rise: t = 0.5 gives 0.3375, t = 1 gives 1, so sway grows toward
                    // the tip.
                    float rise = t * (0.35f + .65f * t);
                    Vector3 center = root + up * (height * t) + wind * (height * rise * (0.29f + 0.24f * breeze + 0.15f * fold))
                        + across * (width * (fold * 1.22f + lace * 0.46f) * t) + forward * (width * rise * lace * .56f);
                    // Width narrows toward the tip and ends at 3.3% of width.
                    float lobe = Mathf.Pow(1f - t, 0.59f), halfWidth = width * (0.033f + lobe * (0.86f + 0.23f * fold + 0.12f * lace));
                    float angle = t * (.92f + 1.14f * breeze) + 0.52f * fold * t;
                    Vector3 direction = across * Mathf.Cos(angle) + forward * Mathf.Sin(angle);
                    // The swept side banks into the air so column cross-sections move smoothly.
                    Vector3 lift = Vector3.Cross(up, direction);
                    float alpha0 = alpha * (1f - t * 0.32f) * (0.78f + .22f * Mathf.Sin(t * 13.6f - time * 14.7f + phase));
                    Color32 edge = new Color(1f, 1f, 1f, alpha0), mid = new Color(1f, 1f, 1f, alpha0 * 0.75f);
                    // Each row writes three vertices: one side, the raised middle and the other
                    // side.
                    int v = start + i * Columns;
                    vertices[v] = center - direction * halfWidth * (0.86f + 0.21f * lace);
                    vertices[v + 1] = center + lift * (halfWidth * (0.26f + 0.26f * fold));
                    vertices[v + 2] = center + direction * halfWidth * (1.13f - 0.21f * lace);
                    // Side vertices carry 75% of the middle vertex's alpha, which softens the hem.
                    colors[v] = colors[v + 2] = mid;
                    colors[v + 1] = edge;
                    // Longitude remains constant toward the bottom edge, preventing the burred, rotating-looking texture.
                    float patch = t + t * (1f - t) * (.22f * fold + 0.16f * lace);
                    uv[v] = TileUv(tile, 0f, patch); uv[v + 1] = TileUv(tile, 0.5f + 0.13f * t * fold, patch); uv[v + 2] = TileUv(tile, 1f, patch);
                }
            }

            /// <summary>
            /// Spans p ± right ± up, so right and up are half-extents.
            /// </summary>
            private void FloorGlow(int v, Vector3 p, Vector3 right, Vector3 up, float alpha)
            {
                vertices[v] = p - right - up;
                vertices[v + 1] = p + right - up;
                vertices[v + 2] = p - right + up;
                vertices[v + 3] = p + right + up;
                Color32 c = new Color(1f, 1f, 1f, alpha);
                colors[v] = colors[v + 1] = colors[v + 2] = colors[v + 3] = c;
            }

            /// <summary>
            /// A 2 × 2 atlas where tile % 2 picks the column and tile / 2 the row. The 0.005 inset
            /// keeps samples off tile borders, so tile 3 at (1, 1) gives (0.995, 0.995).
            /// </summary>
            private static Vector2 TileUv(int tile, float x, float y)
            {
                const float Inset = 0.005f;
                return new Vector2(tile % 2 * 0.5f + Mathf.Lerp(Inset, 0.495f, x), tile / 2 * 0.5f + Mathf.Lerp(Inset, 0.495f, y));
            }

            /// <summary>
            /// Uploads only the filled part of the arrays and hides the renderer when nothing was
            /// added.
            /// </summary>
            public void Draw()
            {
                renderer.enabled = count > 0;
                if (count == 0) return;
                Mesh.Clear(true);
                Mesh.SetVertices(vertices, 0, count * PatchVertices, UnityEngine.Rendering.MeshUpdateFlags.DontRecalculateBounds);
                Mesh.SetUVs(0, uv, 0, count * PatchVertices);
                Mesh.SetColors(colors, 0, count * PatchVertices);
                Mesh.SetTriangles(triangles, 0, count * PatchIndices, 0, false);
                // Fixed 64-unit bounds replace recalculation, which the SetVertices flag skips.
                Mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 64f);
            }

            private void Quad(int a, int b, int c, int d, ref int face)
            {
                // Two triangles share the b–c edge; the vertex order sets the facing.
                triangles[face++] = a; triangles[face++] = b; triangles[face++] = c;
                triangles[face++] = c; triangles[face++] = b; triangles[face++] = d;
            }
        }

        // One generated sheet shared by crystals, streamers, swirls and
        // glow strokes, drawn as a single mesh.
        private sealed partial class MeteorSpriteBatch
        {
            private readonly Transform anchor;
            private readonly MeshRenderer renderer;
            private readonly Sprite[] sprites;
            private readonly Vector3[] vertices;
            private readonly Vector2[] uv;
            private readonly Color32[] colors;
            private readonly int[] indices;
            /// <summary>
            /// When set, Add recolours sprites by tile.
            /// </summary>
            private readonly bool dark;
            private int count;
            public readonly Mesh Mesh;

            public MeteorSpriteBatch(Transform parent, Material material, string name, int capacity, bool dark)
            {
                this.dark = dark;
                GameObject root = new GameObject(name);
                anchor = root.transform;
                anchor.SetParent(parent, false);
                Mesh = new Mesh { name = name };
                Mesh.MarkDynamic();
                root.AddComponent<MeshFilter>().sharedMesh = Mesh;
                renderer = root.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                sprites = new Sprite[capacity];
                vertices = new Vector3[capacity * 4];
                uv = new Vector2[capacity * 4];
                colors = new Color32[capacity * 4];
                // Index pattern 0,2,1 / 0,3,2 per sprite is fixed here, so only vertex data
                // changes later.
                indices = new int[capacity * 6];
                for (int i = 0; i < capacity; i++)
                {
                    int vertex = i * 4, index = i * 6;
                    indices[index] = vertex; indices[index + 1] = vertex + 2; indices[index + 2] = vertex + 1;
                    indices[index + 3] = vertex; indices[index + 4] = vertex + 3; indices[index + 5] = vertex + 2;
                }
            }

            public void Clear() { count = 0; }

            public void Add(int tile, Vector3 position, float width, float height, float roll, Color tint, float alpha, Vector3 surfaceNormal = default)
            {
                // Sprites at or below 0.008 alpha, or beyond capacity, are dropped silently.
                if (alpha <= 0.008f || count == sprites.Length) return;
                // In dark mode, tiles 8–11 and 15 pass through SpellVfxColor, with tile 8 dimmed
                // to 55% and tile 9 to 80%.
                if (dark && tile >= 8 && (tile <= 11 || tile == 15))
                {
                    tint = SpellVfxColor(tint, true);
                    if (tile == 8) alpha *= 0.55f;
                    else if (tile == 9) alpha *= 0.8f;
                }
                else if (dark && tile >= 4 && tile <= 7) { tint = new Color(0.73f, 0.55f, .92f); alpha *= 0.59f; }
                else if (dark) tint = Color.white;
                // Alpha is carried in the tint, clamped to 0..1.
                tint.a = Mathf.Clamp01(alpha);
                sprites[count++] = new Sprite { Position = position, Width = width, Height = height, Roll = roll, Tile = tile, Tint = tint, SurfaceNormal = surfaceNormal };
            }
        }
    }
}
