/*
 * Builds and animates the tank guard visuals and redirects group chases onto the tank.
 * TankGuardCircleMesh builds a static ring-and-tick mesh once, putting triangles into a regular
 * submesh and a glow submesh. BuildTankGuardMoteMesh fills the shared fields tankGuardMoteVertices
 * and tankGuardMoteColors, and PaintTankGuardMote reads them. So CreateTankGuardFragments, which
 * builds that template, must run before UpdateTankGuardFragments repaints the motes each frame,
 * and ReleaseTankGuardFragments empties those fields again. The orbit rings are LineRenderers;
 * their colours and moving highlight arcs are rewritten by the two ring update methods. The chase
 * methods swap a director's or a pursuit behaviour's target to the tank and mark the enemies that
 * react.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin
    {
        /// <summary>
        /// Builds the calibration circle once and caches it in tankGuardCircleMesh. Angles in the
        /// calls are in degrees: full rings pass 0 and 360, and the loops step by 30°, 7.5° and
        /// 90°.
        /// </summary>
        private Mesh TankGuardCircleMesh()
        {
            // Unity's bool test on a Mesh is false for a destroyed mesh as well as for null, so a
            // destroyed cache is rebuilt here.
            if (tankGuardCircleMesh)
            {
                return tankGuardCircleMesh;
            }
            // The build is passed by ref so every helper appends into the same lists; indices
            // becomes submesh 0 and glowIndices becomes submesh 1.
            var build = new GuardCircleBuild
            {
                vertices = new List<Vector3>(),
                styles = new List<GuardCircleVertex>(),
                indices = new List<int>(),
                glowIndices = new List<int>()
            };
            AddGuardBand(1.3656f, 1.3744f, 0f, 360f, 0.62f, 0.54f, 0.74f, 0.59f, 0f, false, 0f, ref build);
            AddGuardBand(1.3656f, 1.3744f, 0f, 360f, 0.78f, 0.38f, 0.89f, 0.49f, 0f, true, 0f, ref build);
            AddGuardBand(1.3744f, 1.388f, 0f, 360f, 0.7f, 0.37f, 0.3f, 0f, 0f, true, 0f, ref build);
            AddGuardBand(1.2215f, 1.2325f, 0f, 360f, 0.45f, 0.59f, 0.7f, 0.72f, 0f, false, 0f, ref build);
            AddGuardBand(0.9963f, 1.0017f, 0f, 360f, 0.22f, 0.42f, 0.31f, 0.36f, 0f, false, 0f, ref build);
            AddGuardBand(0.7382f, 0.7438f, 0f, 360f, 0.47f, 0.68f, 0.58f, 0.8f, 0f, false, 0f, ref build);
            AddGuardBand(0.7438f, 0.762f, 0f, 360f, 0.37f, 0.38f, 0.12f, 0f, 0f, true, 0f, ref build);
            AddGuardBand(0.8542f, 0.8598f, 0f, 360f, 0.52f, 0.59f, 0.78f, 0.76f, 0f, false, 0f, ref build);
            // Twelve 30° segments. Each band starts 4.1° in and spans 21.8°, which leaves 4.1° of
            // gap on each side. For segment 3: the base is 90°, so the band runs from 94.1° to
            // 115.9°.
            for (int segment = 0; segment < 12; segment++)
            {
                float baseAngle = segment * 30f;
                float start = baseAngle + 4.1f;
                AddGuardBand(1.018f, 1.059f, start, 21.8f, 0.16f, 0f, 0.21f, 0.13f, 0f, false, 0f, ref build);
                AddGuardBand(1.059f, 1.122f, start, 21.8f, 0.21f, 0.13f, 0.49f, 0.45f, 0f, false, 0f, ref build);
                AddGuardBand(1.122f, 1.155f, start, 21.8f, 0.49f, 0.45f, 0.82f, 0.76f, 0f, false, 0f, ref build);
                AddGuardBand(1.155f, 1.166f, start, 21.8f, 0.82f, 0.76f, 1f, 1f, 0f, false, 0f, ref build);
                AddGuardBand(1.156f, 1.166f, start, 21.8f, 0.8f, 0.56f, 1f, 1f, 0f, true, 0f, ref build);
                AddGuardBand(1.166f, 1.186f, start, 21.8f, 0.94f, 0.79f, 0.52f, 0.32f, 0f, true, 0f, ref build);
                // The wider outer bevel starts 0.45° earlier and spans 22.7° (21.8 + 0.9), so it
                // overhangs the segment by 0.45° at both ends.
                AddGuardBand(1.186f, 1.236f, start - 0.45f, 22.699999f, 0.52f, 0.32f, 0.13f, 0f, 0.1f, true, 0f, ref build);
                // Thin 0.34° caps sit at the start and end edges of each segment band.
                AddGuardBand(1.018f, 1.166f, start - 0.22f, 0.34f, 0.38f, 0f, 0.95f, 0.85f, 0f, false, 0f, ref build);
                AddGuardBand(1.018f, 1.166f, start + 21.8f - 0.12f, 0.34f, 0.38f, 0f, 0.95f, 0.85f, 0f, false, 0f, ref build);
                AddGuardTick(1.111f, 1.138f, baseAngle, 0.0058f, 0.65f, 0.6f, 0f, false, false, ref build);
                // The mid-segment marks centre near baseAngle + 10.6 (8.7 to 12.5 here, 8.6 to
                // 12.6 on the next line), while the outer ticks sit exactly at baseAngle + 15.
                AddGuardBand(1.321f, 1.332f, baseAngle + 8.7f, 3.8f, 0.55f, 0.86f, 0.95f, 1f, 0f, false, 0f, ref build);
                AddGuardBand(1.332f, 1.343f, baseAngle + 8.6f, 4f, 0.9f, 0.48f, 0.48f, 0f, 0.22f, true, 0f, ref build);
                AddGuardTick(1.341f, 1.362f, baseAngle + 15f, 0.0075f, 0.88f, 0.97f, 0f, false, true, ref build);
                AddGuardTick(1.339f, 1.364f, baseAngle + 15f, 0.018f, 0.83f, 0.42f, 0.5f, true, true, ref build);
            }
            // 48 ticks at 7.5° each. Multiples of 12 (0°, 90°, 180°, 270°) are skipped because the
            // quarter brackets below occupy them. Every fourth tick is major: tick 4 at 30° starts
            // at radius 0.71, while tick 5 at 37.5° starts at 0.724.
            for (int tick = 0; tick < 48; tick++)
            {
                if (tick % 12 != 0)
                {
                    bool major = tick % 4 == 0;
                    float angle = tick * 7.5f;
                    AddGuardTick(major ? 0.71f : 0.724f, 0.748f, angle, 0.0052f, 0.7f, major ? 0.93f : 0.73f, 0f, false, true, ref build);
                    // The outer end is 0.857 + 0.048 = 0.905 for major ticks and 0.888 for minor
                    // ones.
                    AddGuardTick(0.865f, 0.857f + (major ? 0.048f : 0.031f), angle, 0.0054f, major ? 0.86f : 0.73f, major ? 0.95f : 0.8f, 0f, false, true, ref build);
                }
            }
            // The four quarters fill exactly the angles skipped by the tick loop.
            for (int quarter = 0; quarter < 4; quarter++)
            {
                float angle = quarter * 90f;
                AddGuardBracket(angle, 0.704f, 0.816f, 0.694f, 0.832f, ref build);
                AddGuardTick(0.815f, 1.26f, angle, 0.0037f, 0.33f, 0.43f, 0f, false, false, ref build);
                AddGuardBracket(angle, 1.252f, TankGuardCircleRadius, 1.227f, 1.398f, ref build);
                AddGuardTick(0.05f, 0.69f, angle, 0.0022f, 0.18f, 0.2f, 0f, false, false, ref build);
            }
            // The styles array stays parallel to the vertex list, and the colour buffer is
            // allocated at the same length so the entries line up one to one.
            tankGuardCircleVertices = build.styles.ToArray();
            tankGuardCircleColors = new Color32[build.vertices.Count];
            tankGuardCircleMesh = new Mesh { name = "Tank guard circle and calibration marks" };
            tankGuardCircleMesh.MarkDynamic();
            tankGuardCircleMesh.SetVertices(build.vertices);
            tankGuardCircleMesh.uv = new Vector2[build.vertices.Count];
            // Two submeshes let a renderer assign a separate material to the glow triangles.
            tankGuardCircleMesh.subMeshCount = 2;
            tankGuardCircleMesh.SetTriangles(build.indices, 0);
            tankGuardCircleMesh.SetTriangles(build.glowIndices, 1);
            return tankGuardCircleMesh;
        }

        /// <summary>
        /// Creates a hidden root with one mote node per entry in TankGuardMotePaths. If
        /// RuneAlphaShader yields no shader, no material exists, and the result has no pieces.
        /// </summary>
        private TankGuardFragments CreateTankGuardFragments(Transform parent)
        {
            Transform root = TankVisualNode(parent, "Guard shield motes");
            if (!tankGuardMoteMaterial)
            {
                Shader shader = RuneAlphaShader();
                if (shader)
                {
                    tankGuardMoteMaterial = new Material(shader)
                    {
                        name = "Soft translucent guard shield faces",
                        mainTexture = Texture2D.whiteTexture
                    };
                }
            }
            // A zero count leaves Pieces empty, so UpdateTankGuardFragments keeps the root
            // inactive from then on.
            int count = tankGuardMoteMaterial ? TankGuardMotePaths.Length : 0;
            var fragments = new TankGuardFragments(root, count);
            // Starts hidden; UpdateTankGuardFragments switches the root on once visibility passes
            // its threshold.
            root.gameObject.SetActive(false);
            if (count == 0)
            {
                return fragments;
            }
            // Building the template also fills tankGuardMoteVertices and tankGuardMoteColors,
            // which PaintTankGuardMote depends on.
            if (!tankGuardMoteMesh)
            {
                tankGuardMoteMesh = BuildTankGuardMoteMesh();
            }
            for (int i = 0; i < count; i++)
            {
                Transform node = TankVisualNode(root, string.Format("Shield mote {0}", i + 1));
                // Item4 of the path tuple is the per-mote uniform scale; Update discards it with
                // the underscore.
                node.localScale = Vector3.one * TankGuardMotePaths[i].Item4;
                // Each mote gets its own copy of the template, so the vertex colours written by
                // SetColors differ per mote.
                Mesh mesh = Instantiate(tankGuardMoteMesh);
                mesh.MarkDynamic();
                node.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                Renderer renderer = node.gameObject.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = tankGuardMoteMaterial;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                fragments.Pieces[i] = (node, mesh);
            }
            return fragments;
        }

        /// <summary>
        /// Visibility is the opacity scaled by 0.76 to 1 according to outside. With opacity 0.5,
        /// outside 0 gives 0.38 and outside 1 gives 0.5. At or below 0.005 the root is hidden and
        /// no mote is moved or painted.
        /// </summary>
        private void UpdateTankGuardFragments(TankGuardFragments fragments, float age, float opacity, float outside, float hit)
        {
            float visibility = Mathf.Clamp01(opacity * Mathf.Lerp(0.76f, 1f, outside));
            bool visible = fragments.Pieces.Length != 0 && visibility > 0.005f;
            // SetActive is only called when the state actually changes.
            if (fragments.Root.gameObject.activeSelf != visible)
            {
                fragments.Root.gameObject.SetActive(visible);
            }
            if (!visible)
            {
                return;
            }
            Camera eye = Camera.main;
            for (int i = 0; i < fragments.Pieces.Length; i++)
            {
                (Transform node, Mesh mesh) = fragments.Pieces[i];
                var (startAngle, radius, height, _, speed, tilt, spin) = TankGuardMotePaths[i];
                // A per-mote rate (0.67 + 0.08i) and offset (1.61i) keep motes out of step. For i
                // = 2 at age 1: 0.83 + 3.22 = 4.05.
                float phase = age * (0.67f + i * 0.08f) + i * 1.61f;
                // The orbit angle is in degrees (start plus age times speed, with a ±7° wobble)
                // and is converted to radians for Cos and Sin.
                float orbit = (startAngle + age * speed + 7f * Mathf.Sin(phase)) * Mathf.Deg2Rad;
                // The radius wobbles by ±0.026 and the height, on the next line, by ±0.057 around
                // the path values.
                float distance = radius + 0.026f * Mathf.Cos(phase * 1.23f);
                node.localPosition = new Vector3(Mathf.Cos(orbit) * distance, height + 0.057f * Mathf.Sin(phase * 0.84f), Mathf.Sin(orbit) * distance);
                node.localRotation = Quaternion.Euler(
                    tilt.x + 17f * Mathf.Sin(phase * 0.89f),
                    tilt.y + age * spin + 11f * Mathf.Cos(phase * 0.72f),
                    tilt.z + 14f * Mathf.Sin(phase * 1.17f + 0.84f));
                // Without a main camera, toEye falls back to forward and the near fade stays 1.
                Vector3 toEye = eye ? eye.transform.position - node.position : Vector3.forward;
                // Motes fade out when close to the camera: fully transparent within 0.18 units and
                // fully visible beyond 0.40. At 0.29 the input is 0.5, so the fade is 0.5.
                float nearFade = eye ? Mathf.SmoothStep(0f, 1f, (toEye.magnitude - 0.18f) / 0.22f) : 1f;
                // A flicker between 0.88 and 1.0, plus up to 0.12 extra times hit.
                float strength = visibility * nearFade * (0.94f + 0.06f * Mathf.Sin(phase) + 0.12f * hit);
                PaintTankGuardMote(mesh, node, toEye, strength);
            }
        }

        /// <summary>
        /// Recolours every vertex of one mote. The view and light directions are moved into the
        /// node's local space so they compare directly with the template's local normals. The
        /// shared tankGuardMoteColors buffer is reused for every mote; this works because each call
        /// overwrites every entry before SetColors.
        /// </summary>
        private void PaintTankGuardMote(Mesh mesh, Transform node, Vector3 toEye, float strength)
        {
            Vector3 view = node.InverseTransformDirection(toEye.normalized);
            // The halfway vector between the view and light directions drives both the specular
            // term and the position of the glint centre.
            Vector3 halfway = (view + node.InverseTransformDirection(TankGuardMoteLight)).normalized;
            float glintX = -0.016f + halfway.x * 0.036f;
            float glintY = 0.02f + halfway.y * 0.047f;
            for (int i = 0; i < tankGuardMoteColors.Length; i++)
            {
                TankGuardMoteVertex vertex = tankGuardMoteVertices[i];
                // Mathf.SmoothStep clamps its input, so vertices facing away get zero alpha, and
                // alpha reaches full once the dot product is 0.24 or more.
                float facing = Mathf.SmoothStep(0f, 1f, Vector3.Dot(vertex.Normal, view) / 0.24f);
                float specular = Mathf.Pow(Mathf.Clamp01(Vector3.Dot(vertex.Normal, halfway)), 7f);
                float dx = (vertex.Position.x - glintX) / 0.038f;
                float dy = (vertex.Position.y - glintY) / 0.049f;
                // Gaussian glint: 1 × (0.3 + 0.7 × specular) at the centre, falling to e⁻¹ ≈ 0.37
                // of that one radius (0.038 in x, 0.049 in y) away.
                float glint = Mathf.Exp(-(dx * dx + dy * dy)) * (0.3f + 0.7f * specular);
                Color color = Color.Lerp(TankGuardMoteBlue, TankGuardMoteReflection, glint);
                // Alpha is strength × softness × facing × (0.23 to 0.58 as glint rises from 0 to
                // 1).
                color.a = strength * vertex.Softness * facing * (0.23f + glint * 0.35f);
                tankGuardMoteColors[i] = color;
            }
            mesh.SetColors(tankGuardMoteColors);
        }

        /// <summary>
        /// Builds a two-sided bevelled shard. Each side fans from an off-centre apex to every
        /// outline edge, and each fan triangle is split into rows 0 to 4, where row r has r + 1
        /// vertices. That makes 15 vertices and 16 triangles per edge per side. Vertices are not
        /// shared between facets, so each facet keeps a flat normal.
        /// </summary>
        private Mesh BuildTankGuardMoteMesh()
        {
            var samples = new List<TankGuardMoteVertex>();
            var triangles = new List<int>();
            for (int side = 0; side < 2; side++)
            {
                float facing = side == 0 ? 1f : -1f;
                // The apex sits at z = +0.019 for the front and −0.019 for the back, giving the
                // shard its thickness.
                Vector3 apex = new Vector3(-0.012f, 0.019f, facing * 0.019f);
                for (int p = 0; p < TankGuardMoteOutline.Length; p++)
                {
                    Vector3 from = TankGuardMoteOutline[p];
                    Vector3 to = TankGuardMoteOutline[(p + 1) % TankGuardMoteOutline.Length];
                    // The facet normal is multiplied by facing so the back half's normals are
                    // reversed relative to the front half's.
                    Vector3 normal = Vector3.Cross(to - apex, from - apex).normalized * facing;
                    int previousRow = 0;
                    for (int row = 0; row <= 4; row++)
                    {
                        int rowStart = samples.Count;
                        float t = row / 4f;
                        // Softness stays 1 up to t = 0.6 and falls to 0.28 at the rim. At row 3 (t
                        // = 0.75) smoothstep gives 0.316, so softness is 0.772.
                        float softness = 1f - 0.72f * Mathf.SmoothStep(0f, 1f, (t - 0.6f) / 0.4f);
                        for (int k = 0; k <= row; k++)
                        {
                            // Row 0 would divide by zero, so it uses from directly; at t = 0 the
                            // Lerp below returns the apex anyway.
                            Vector3 edge = row == 0 ? from : Vector3.Lerp(from, to, (float)k / row);
                            samples.Add(new TankGuardMoteVertex(Vector3.Lerp(apex, edge, t), normal, softness));
                        }
                        for (int k = 0; k < row; k++)
                        {
                            // Each step adds a downward triangle joining the previous row to this
                            // one; the inner if adds the upward triangle between neighbours. Row r
                            // thus yields 2r − 1 triangles.
                            AddFace(previousRow + k, rowStart + k, rowStart + k + 1, side == 0);
                            if (k + 1 < row)
                            {
                                AddFace(previousRow + k, rowStart + k + 1, previousRow + k + 1, side == 0);
                            }
                        }
                        previousRow = rowStart;
                    }
                }
            }
            // The stored samples keep the same order as the mesh vertices, so PaintTankGuardMote
            // can index both arrays with one index.
            tankGuardMoteVertices = samples.ToArray();
            Vector3[] positions = samples.ConvertAll(sample => sample.Position).ToArray();

            // The back side swaps the second and third indices, reversing the winding so its
            // triangles face the opposite way.
            void AddFace(int first, int second, int third, bool front)
            {
                triangles.Add(first);
                triangles.Add(front ? second : third);
                triangles.Add(front ? third : second);
            }

            Mesh mesh = new Mesh
            {
                name = "Beveled guard shield mote",
                vertices = positions,
                uv = new Vector2[positions.Length]
            };
            mesh.SetTriangles(triangles, 0);
            // The buffer is sized to the vertex count and starts all zero, so a mote is fully
            // transparent until first painted.
            tankGuardMoteColors = new Color32[positions.Length];
            mesh.SetColors(tankGuardMoteColors);
            return mesh;
        }

        /// <summary>
        /// Destroys the shared template and material and empties both buffers, so
        /// PaintTankGuardMote's loop runs zero times until CreateTankGuardFragments rebuilds them.
        /// </summary>
        private void ReleaseTankGuardFragments()
        {
            if (tankGuardMoteMesh)
            {
                Destroy(tankGuardMoteMesh);
            }
            tankGuardMoteMesh = null;
            tankGuardMoteColors = Array.Empty<Color32>();
            tankGuardMoteVertices = Array.Empty<TankGuardMoteVertex>();
            if (tankGuardMoteMaterial)
            {
                Destroy(tankGuardMoteMaterial);
            }
            tankGuardMoteMaterial = null;
        }

        /// <summary>
        /// Moves a group chase onto the tank, first for gnome groups, then for bang groups. The
        /// enemy must belong to a director in AttackPlayer and be in one of its chase states.
        /// Transfer happens only when the current target is alive and is not already the tank.
        /// </summary>
        private static void TransferTankGuardGroupChase(Enemy enemy, PlayerAvatar tank)
        {
            EnemyGnomeDirector gnomeDirector = EnemyGnomeDirector.instance;
            EnemyGnome gnome = null;
            bool chasing = gnomeDirector && gnomeDirector.currentState == EnemyGnomeDirector.State.AttackPlayer
                && enemy.TryGetComponent(out gnome) && gnomeDirector.gnomes.Contains(gnome);
            if (chasing)
            {
                EnemyGnome.State state = gnome.currentState;
                chasing = state == EnemyGnome.State.MoveUnder || state == EnemyGnome.State.MoveOver || state == EnemyGnome.State.AttackMove;
            }
            if (chasing)
            {
                // GnomeChaseTarget returns an assignable reference, so the target field is written
                // directly before SetTarget runs.
                PlayerAvatar current = GnomeChaseTarget(gnomeDirector);
                if (current != tank && Alive(current))
                {
                    GnomeChaseTarget(gnomeDirector) = tank;
                    gnomeDirector.SetTarget(tank);
                    // The target is re-read after SetTarget, and chasing members are marked only
                    // if the tank is still the target.
                    if (GnomeChaseTarget(gnomeDirector) == tank)
                    {
                        foreach (EnemyGnome member in gnomeDirector.gnomes)
                        {
                            if (!member)
                            {
                                continue;
                            }
                            EnemyGnome.State state = member.currentState;
                            if ((state == EnemyGnome.State.MoveUnder || state == EnemyGnome.State.MoveOver || state == EnemyGnome.State.AttackMove)
                                && member.TryGetComponent(out Enemy memberEnemy))
                            {
                                MarkTankAggroReaction(memberEnemy);
                            }
                        }
                    }
                }
                // Once the gnome checks pass, the bang director is never examined, even if no
                // target change happened.
                return;
            }

            EnemyBangDirector bangDirector = EnemyBangDirector.instance;
            EnemyBang bang = null;
            chasing = bangDirector && bangDirector.currentState == EnemyBangDirector.State.AttackPlayer
                && enemy.TryGetComponent(out bang) && bangDirector.units.Contains(bang);
            if (chasing)
            {
                EnemyBang.State state = bang.currentState;
                chasing = state == EnemyBang.State.Move || state == EnemyBang.State.MoveUnder || state == EnemyBang.State.MoveOver;
            }
            if (chasing)
            {
                PlayerAvatar current = GuardBangTarget(bangDirector);
                if (current != tank && Alive(current))
                {
                    GuardBangTarget(bangDirector) = tank;
                    bangDirector.SetTarget(tank);
                    if (GuardBangTarget(bangDirector) == tank)
                    {
                        foreach (EnemyBang member in bangDirector.units)
                        {
                            if (!member)
                            {
                                continue;
                            }
                            EnemyBang.State state = member.currentState;
                            if ((state == EnemyBang.State.Move || state == EnemyBang.State.MoveUnder || state == EnemyBang.State.MoveOver)
                                && member.TryGetComponent(out Enemy memberEnemy))
                            {
                                MarkTankAggroReaction(memberEnemy);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks up each behaviour's exact runtime type in GuardNativePursuits; the first whose
        /// Transfer succeeds wins. The tank is then added to that enemy's vision, flagged as
        /// triggered there, and marked as an aggro reaction.
        /// </summary>
        private static bool TryTransferNativeGuardChase(Enemy enemy, PlayerAvatar tank)
        {
            foreach (MonoBehaviour behaviour in enemy.GetComponents<MonoBehaviour>())
            {
                if (behaviour && GuardNativePursuits.TryGetValue(behaviour.GetType(), out GuardNativePursuit pursuit) && pursuit.Transfer(behaviour, tank))
                {
                    EnemyVision vision = StealthVision(enemy);
                    // Vision updates are skipped when there is no vision or the tank has no
                    // photonView; the aggro mark still happens.
                    if (vision && tank.photonView)
                    {
                        int viewId = tank.photonView.ViewID;
                        vision.PlayerAdded(viewId);
                        StealthVisionTriggered(vision)[viewId] = true;
                    }
                    MarkTankAggroReaction(enemy);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rings are created only when a halo material exists; the core falls back to halo and the
        /// highlight falls back to core. The particle systems need the rune-star material, sized to
        /// the orbit's particle arrays.
        /// </summary>
        private TankGuardOrbits CreateTankGuardOrbits(Transform parent)
        {
            var orbits = new TankGuardOrbits();
            Material halo = EffectHaloMaterial();
            if (halo)
            {
                Material core = TankGuardStreakMaterial() ?? halo;
                Material highlight = TankGuardCircleMaterial() ?? core;
                orbits.Rings = new[]
                {
                    NewTankGuardRing(parent, halo, core, highlight, 0.575f, 0.86f, 0.0057f),
                    NewTankGuardRing(parent, halo, core, highlight, 0.592f, 0.58f, 0.0051f)
                };
            }
            Material star = AuthoredVfxMaterial("rune-star", false);
            if (!star)
            {
                return orbits;
            }
            orbits.Glints = NewTankGuardLightPoints(parent, star, "Tiny guard light points", orbits.Particles.Length);
            orbits.DriftingSparks = NewTankGuardLightPoints(parent, star, "Drifting ice-blue guard sparks", orbits.SparkParticles.Length);
            orbits.DriftingSparks.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.022f;
            return orbits;
        }

        /// <summary>
        /// Local simulation with hierarchy scaling makes the points move and scale with the parent.
        /// maxParticles is capped at the caller's count, and colour over lifetime is turned off.
        /// </summary>
        private ParticleSystem NewTankGuardLightPoints(Transform parent, Material material, string label, int count)
        {
            ParticleSystem system = NewFireEmitter(label, parent.position, material);
            system.transform.SetParent(parent, false);
            system.transform.localPosition = Vector3.zero;
            ParticleSystem.MainModule main = system.main;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.maxParticles = count;
            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = system.colorOverLifetime;
            colorOverLifetime.enabled = false;
            Renderer renderer = system.GetComponent<ParticleSystemRenderer>();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return system;
        }

        /// <summary>
        /// Draws a closed 96-point circle twice: halo at 4.6× width and core at 1×. The highlight
        /// (2.2×) and glow (9×) lines share a taper that goes to zero at both ends; their positions
        /// are set later by UpdateTankGuardRingHighlight. With width 0.0057: halo 0.0262, highlight
        /// 0.0125, glow 0.0513.
        /// </summary>
        private static TankGuardRing NewTankGuardRing(Transform parent, Material halo, Material core, Material highlight, float radius, float height, float width)
        {
            Transform node = TankVisualNode(parent, "Thin horizontal guard orbit");
            Vector3[] points = new Vector3[96];
            for (int i = 0; i < points.Length; i++)
            {
                points[i] = TankGuardRingPoint(i * (Mathf.PI * 2f) / points.Length, radius);
            }
            LineRenderer haloLine = NewEnergyLine(node, halo, width * 4.6f);
            LineRenderer coreLine = NewEnergyLine(node, core, width);
            haloLine.loop = coreLine.loop = true;
            haloLine.positionCount = coreLine.positionCount = points.Length;
            haloLine.SetPositions(points);
            coreLine.SetPositions(points);
            LineRenderer highlightLine = NewEnergyLine(node, highlight, width * 2.2f);
            LineRenderer glowLine = NewEnergyLine(node, halo, width * 9f);
            AnimationCurve taper = new AnimationCurve(
                new Keyframe(0f, 0f),
                new Keyframe(0.34f, 0.62f),
                new Keyframe(0.54f, 1f),
                new Keyframe(0.78f, 0.43f),
                new Keyframe(1f, 0f));
            glowLine.widthCurve = highlightLine.widthCurve = taper;
            return new TankGuardRing(node, haloLine, coreLine, highlightLine, glowLine, radius, height);
        }

        /// <summary>
        /// The angle is in radians and the point lies on the XZ plane at y = 0.
        /// </summary>
        private static Vector3 TankGuardRingPoint(float angle, float radius)
        {
            return new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
        }

        /// <summary>
        /// Eight keys fit Unity's gradient key limit. Keys 0 and 7 both land on angles 0 and 2π, so
        /// the loop seam matches. With strength 1, upper and no hit, core alpha runs from 0.46 at
        /// wave 0 to 0.62 at wave 1.
        /// </summary>
        private static void UpdateTankGuardRingLight(TankGuardRing ring, float phase, float strength, float hit, bool upper)
        {
            for (int k = 0; k < 8; k++)
            {
                float t = k / 7f;
                float angle = t * (Mathf.PI * 2f);
                float wave = 0.5f + 0.5f * Mathf.Sin(angle + phase);
                float shimmer = 0.5f + 0.5f * Mathf.Sin(2f * angle - phase * 0.62f + 1.3f);
                Color coreColor = Color.Lerp(TankGuardOrbitBlue, TankGuardOrbitWhite, 0.23f + 0.72f * wave);
                coreColor = Color.Lerp(coreColor, TankGuardOrbitLilac, shimmer * (0.23f - wave * 0.1f));
                Color haloColor = Color.Lerp(TankGuardOrbitBlue, TankGuardOrbitLilac, 0.17f * shimmer);
                ring.CoreColors[k] = new GradientColorKey(coreColor, t);
                ring.HaloColors[k] = new GradientColorKey(haloColor, t);
                ring.CoreAlpha[k] = new GradientAlphaKey(Mathf.Clamp01(strength * ((upper ? 0.62f : 0.5f) * (0.74f + 0.26f * wave) + hit * 0.16f)), t);
                ring.HaloAlpha[k] = new GradientAlphaKey(Mathf.Clamp01(strength * ((upper ? 0.27f : 0.21f) * (0.64f + 0.36f * wave) + hit * 0.1f)), t);
            }
            ring.CoreLight.SetKeys(ring.CoreColors, ring.CoreAlpha);
            ring.HaloLight.SetKeys(ring.HaloColors, ring.HaloAlpha);
            // The renderer takes the gradient when it is assigned, so it is reassigned after
            // SetKeys on every call.
            ring.Core.colorGradient = ring.CoreLight;
            ring.Halo.colorGradient = ring.HaloLight;
        }

        /// <summary>
        /// Lays the highlight arc across angle ± halfSpan radians (about ±14.9° for the upper ring,
        /// ±11.5° for the lower), and puts the same points on the glow line.
        /// </summary>
        private static void UpdateTankGuardRingHighlight(TankGuardRing ring, float angle, float strength, bool upper)
        {
            Vector3[] points = ring.HighlightPoints;
            float halfSpan = upper ? 0.26f : 0.2f;
            for (int i = 0; i < points.Length; i++)
            {
                float offset = Mathf.Lerp(-halfSpan, halfSpan, (float)i / (points.Length - 1));
                points[i] = TankGuardRingPoint(angle + offset, ring.Radius);
            }
            ring.Highlight.SetPositions(points);
            ring.HighlightGlow.SetPositions(points);
            Color highlightColor = TankGuardOrbitHighlight;
            highlightColor.a = strength * (upper ? 0.92f : 0.83f);
            ring.Highlight.startColor = ring.Highlight.endColor = highlightColor;
            Color glowColor = TankGuardOrbitBlue;
            glowColor.a = strength * (upper ? 0.44f : 0.37f);
            ring.HighlightGlow.startColor = ring.HighlightGlow.endColor = glowColor;
        }
    }
}
