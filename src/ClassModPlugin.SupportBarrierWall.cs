/*
 * Adds two concerns to the plugin class. The first is a timed table of enemy–player pairs in which
 * a stealth release stops capture and some melee hits. The room authority fills and clears that
 * table, and other clients learn of changes through release and resume messages. The second is the
 * support barrier's visuals. Each wall is four vertices (bottom edge, then top edge in reverse),
 * so every mesh loop steps by four. The Make methods build meshes, rims, floor guides and particle
 * systems once. The Update methods then run each frame with the barrier's age, rise progress and
 * exit fraction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// Looks up the pair in releasedStealthVictims, whose value is the expiry time on the
        /// plugin's Now clock. Entries expire lazily: one found past its time is removed here and
        /// counts as not released.
        /// </summary>
        private static bool StealthHasReleasedVictim(Enemy enemy, PlayerAvatar player)
        {
            ClassModPlugin plugin = Active;
            if (enemy == null || player == null || plugin is null || !plugin.CombatAvailable)
                return false;
            plugin.EnsureStealthReleaseScope();
            var victim = (enemy, player);
            double until;
            if (!plugin.releasedStealthVictims.TryGetValue(victim, out until))
                return false;
            // The comparison is strict, so an entry whose time equals Now has already expired.
            if (until > plugin.Now)
                return true;
            plugin.releasedStealthVictims.Remove(victim);
            return false;
        }

        /// <summary>
        /// Non-authority clients only report the table that messages have built. The authority
        /// decides, publishes a new release once, and ends a release when it no longer holds.
        /// </summary>
        private static bool StealthBlocksCapture(Enemy enemy, PlayerAvatar player)
        {
            ClassModPlugin plugin = Active;
            if (enemy == null || player == null || plugin is null || !plugin.CombatAvailable)
                return false;
            bool wasReleased = StealthHasReleasedVictim(enemy, player);
            if (!plugin.IsAuthority)
                return wasReleased;
            // A release is published only when the pair was not already in the table, so repeated
            // checks while it holds do not resend it.
            if (StealthCanRelease(enemy, player))
            {
                if (!wasReleased)
                    PublishStealthRelease(enemy, player);
                return true;
            }
            // This lookup runs again after StealthCanRelease and also drops an entry that has
            // expired since the first check.
            if (!StealthHasReleasedVictim(enemy, player))
                return false;
            // An existing release keeps blocking only while the player is still a stealth target
            // and holds no object that draws this enemy's aggro. Otherwise the release ends now.
            if (IsStealthTarget(player) && !HasHeldObjectAggro(enemy, player))
                return true;
            plugin.ResumeStealthVictim(enemy, player);
            return false;
        }

        /// <summary>
        /// Authority only. The resume message goes out only when an entry was actually removed, so
        /// a duplicate call sends nothing. Zero is passed as the expiry because a resume carries no
        /// time.
        /// </summary>
        private void ResumeStealthVictim(Enemy enemy, PlayerAvatar player)
        {
            if (!IsAuthority)
                return;
            EnsureStealthReleaseScope();
            if (!releasedStealthVictims.Remove((enemy, player)))
                return;
            SendStealthReleaseMessage("stealth-resume", enemy, player, 0d);
        }

        /// <summary>
        /// Resends every live release to the one actor passed in, using the same message as a new
        /// release.
        /// </summary>
        private void SendStealthReleaseSnapshot(int actor)
        {
            if (!IsAuthority || room == null || !CombatAvailable)
                return;
            EnsureStealthReleaseScope();
            // Iterates over a copy of the entries rather than the dictionary itself.
            foreach (var victim in releasedStealthVictims.ToArray())
            {
                var (enemy, player) = victim.Key;
                double until = victim.Value;
                // An entry is skipped if it has expired, its enemy is not a spawned monster, or
                // the player is no longer a stealth target. It is also skipped if the expiry is
                // not exactly the player's current UltimateUntil (a missing state counts as a
                // mismatch), or if held-object aggro applies.
                if (enemy == null || player == null || until <= Now ||
                    !SpawnedMonster(enemy) || !IsStealthTarget(player) ||
                    GetState(Actor(player))?.UltimateUntil != until ||
                    HasHeldObjectAggro(enemy, player))
                    continue;
                // The original expiry is sent unchanged, so the receiving client ends the release
                // at the same moment as the authority.
                SendStealthReleaseMessage("stealth-release", enemy, player, until, actor);
            }
        }

        /// <summary>
        /// Called for a melee hit. It returns true when the hit should be ignored because its enemy
        /// has an active release on this player.
        /// </summary>
        private bool StealthBlocksRetiredMeleeHit(HurtCollider attack, PlayerAvatar player)
        {
            if (!CombatAvailable)
                return false;
            PhysGrabObject body = attack.GetComponentInParent<PhysGrabObject>();
            // A hit from a grabbable object that is not an enemy body, such as a thrown item, is
            // never blocked.
            if (body && !body.GetComponent<EnemyRigidbody>())
                return false;
            Enemy enemy = attack.GetComponentInParent<Enemy>();
            EnemyParent parent;
            // When no Enemy sits above the collider, the enemy is resolved through its EnemyParent
            // instead.
            if (!enemy && (parent = attack.GetComponentInParent<EnemyParent>()) != null &&
                parent)
                enemy = ParentEnemy(parent);
            if (!enemy)
                return false;
            EnsureStealthReleaseScope();
            var victim = (enemy, player);
            double until;
            if (!releasedStealthVictims.TryGetValue(victim, out until))
                return false;
            // Same lazy expiry as StealthHasReleasedVictim: a stale entry is dropped and the hit
            // goes through.
            if (until <= Now)
                { releasedStealthVictims.Remove(victim); return false; }
            // Enemies with a head controller, found even on inactive children, block every hit
            // unless their chase state is one of the four listed attack or reveal states.
            bool holdsGate = enemy.GetComponentInChildren<EnemyHeadController>(true) &&
                !(ChaseState(enemy) is EnemyState.RetriggerBehind or EnemyState.Attack or
                    EnemyState.ChargeAttack or EnemyState.RevealMaybe);
            if (holdsGate)
                return true;
            // Otherwise the hit is blocked if any one of the five per-category release rules
            // claims this enemy.
            return StealthMeleeRelease.BlocksRetiredMeleeHit(enemy) ||
                StealthCaptureRelease.BlocksRetiredMeleeHit(enemy) ||
                StealthSpecialRelease.BlocksRetiredMeleeHit(enemy) ||
                StealthRangedRelease.BlocksRetiredMeleeHit(enemy) ||
                StealthMiscRelease.BlocksRetiredMeleeHit(enemy);
        }

        /// <summary>
        /// A squared distance over 100 means more than 10 units away. With no local
        /// PlayerController the result is false.
        /// </summary>
        private static bool BarrierFarFromLocalPlayer(Vector3 origin)
        {
            return PlayerController.instance &&
                (origin - PlayerController.instance.transform.position).sqrMagnitude > 100f;
        }
        /// <summary>
        /// Opens a 1.35 second hit window and cancels any contact window. While the hit window is
        /// open, AlertBarrierContact stays silent.
        /// </summary>
        private void AlertBarrierOwner(Vector3 origin)
        {
            localBarrierHitUntil = Time.unscaledTime + 1.35f;
            localBarrierContactUntil = 0f;
            // The impact cue plays here only when the hit is more than 10 units from the local
            // player.
            if (BarrierFarFromLocalPlayer(origin))
                PlayClassCue(ClassEffect.BarrierImpact, origin, false, LocalActor);
        }

        private void AlertBarrierContact(Vector3 origin)
        {
            // Contact cues apply only to a local RangedSupport role and are dropped while an
            // impact window from AlertBarrierOwner is still open.
            if (LocalRole.GetValueOrDefault() != Role.RangedSupport || Time.unscaledTime < localBarrierHitUntil)
                return;
            localBarrierContactUntil = Time.unscaledTime + 1.2f;
            PlayClassCue(ClassEffect.BarrierContact, origin, false, LocalActor);
        }
        /// <summary>
        /// Finds the barrier wall panel closest to origin across all visuals and stamps a ripple on
        /// that visual, which UpdateBarrierArt then animates.
        /// </summary>
        private void MarkBarrierRipple(Vector3 origin)
        {
            SupportBarrierVisual nearest = null;
            float distance = float.PositiveInfinity;
            foreach (SupportBarrierVisual visual in supportBarrierVisuals.Values)
            {
                if (!visual.Display || visual.FullVertices == null)
                    continue;
                Transform source = visual.Display.transform;
                Vector3[] p = visual.FullVertices;
                // Each panel is the parallelogram from corner p[wall], with u along the bottom
                // edge and v up the side to p[wall + 3].
                for (int wall = 0; wall < p.Length; wall += 4)
                {
                    Vector3 o = source.TransformPoint(p[wall]);
                    Vector3 u = source.TransformVector(p[wall + 1] - p[wall]);
                    Vector3 v = source.TransformVector(p[wall + 3] - p[wall]);
                    Vector3 d = origin - o;
                    // Clamping both projections to 0..1 keeps the point on the panel. For a
                    // rectangular panel this gives the exact nearest point, so a hit 1 unit in
                    // front of a panel's centre gives dd = 1. The 0.001 floor avoids dividing by
                    // zero on a collapsed edge.
                    float dd = (o + u * Mathf.Clamp01(Vector3.Dot(d, u) /
                        Mathf.Max(u.sqrMagnitude, 0.001f)) + v * Mathf.Clamp01(
                        Vector3.Dot(d, v) / Mathf.Max(v.sqrMagnitude, 0.001f)) - origin).sqrMagnitude;
                    // On a tie the earlier panel is kept.
                    if (dd >= distance)
                        continue;
                    distance = dd; nearest = visual;
                }
            }
            if (nearest == null)
                return;
            // RippleAt uses unscaled time, matching the releaseAge computed in UpdateBarrierArt.
            nearest.RippleOrigin = origin;
            nearest.RippleAt = Time.unscaledTime;
        }

        /// <summary>
        /// Builds a grid mesh that covers every panel, and stores each vertex as its panel index
        /// plus a 0..1 position within that panel. UpdateBarrierLineMesh later uses those samples
        /// to place vertices and colour them.
        /// </summary>
        private Mesh MakeBarrierLineMesh(SupportBarrierVisual visual, Transform root,
            Vector3[] panels)
        {
            var samples = new List<(int panel, Vector2 uv)>();
            var triangles = new List<int>();
            for (int wall = 0; wall < panels.Length; wall += 4)
            {
                // About one cell per 0.38 units of scaled length. For example, a panel 1.5 wide
                // and 2 high gets 4 columns and 6 rows: 35 samples and 48 triangles.
                int columns = Mathf.Clamp(Mathf.CeilToInt(root.TransformVector(
                    panels[wall + 1] - panels[wall]).magnitude / 0.38f), 2, 32);
                int rows = Mathf.Clamp(Mathf.CeilToInt(root.TransformVector(
                    panels[wall + 3] - panels[wall]).magnitude / 0.38f), 2, 16);
                int first = samples.Count;
                // The loops run to columns and rows inclusive to add the closing edge samples.
                // Triangles are emitted only from cells that have a neighbour to the right and
                // above.
                for (int row = 0; row <= rows; row++)
                    for (int column = 0; column <= columns; column++)
                    {
                        samples.Add((wall, new Vector2((float)column / columns,
                            (float)row / rows)));
                        if (column == columns || row == rows)
                            continue;
                        // a is this sample's index and b the one directly above it in the next
                        // row. Each cell becomes two triangles, (a, a+1, b+1) and (a, b+1, b).
                        int a = first + row * (columns + 1) + column;
                        int b = a + columns + 1;
                        triangles.Add(a); triangles.Add(a + 1); triangles.Add(b + 1);
                        triangles.Add(a); triangles.Add(b + 1); triangles.Add(b);
                    }
            }
            // Positions start at zero and are filled in the first time UpdateBarrierLineMesh runs
            // with moving set.
            visual.LineSamples = samples.ToArray();
            visual.LinePositions = new Vector3[samples.Count];
            visual.LineUv = new Vector2[samples.Count];
            visual.LineColors = new Color32[samples.Count];
            var mesh = new Mesh { name = "Flowing color inside the barrier lattice" };
            mesh.MarkDynamic();
            // The cap of 33 by 17 samples per panel keeps a single panel well under the 16-bit
            // limit. Only many panels together switch the mesh to 32-bit indices.
            if (samples.Count > 65535)
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = visual.LinePositions;
            mesh.SetTriangles(triangles, 0);
            return mesh;
        }

        /// <summary>
        /// Colours are rewritten on every call. Positions, UVs and bounds are rewritten only when
        /// moving is set; otherwise the last placed positions are reused.
        /// </summary>
        private void UpdateBarrierLineMesh(SupportBarrierVisual visual, float age,
            float opacity, bool moving)
        {
            if (!visual.LineMesh || visual.LineSamples == null)
                return;
            Vector3[] panels = visual.AnimatedVertices;
            Vector2[] panelUv = visual.AnimatedUv;
            Vector3[] point = visual.LinePositions;
            Vector2[] uv = visual.LineUv;
            Color32[] tint = visual.LineColors;
            Color dark = new Color(0.08f, 0.55f, 0.61f), bright = new Color(0.72f, 1f, 0.96f),
                white = BarrierWhiteCyan;
            for (int i = 0; i < visual.LineSamples.Length; i++)
            {
                var sample = visual.LineSamples[i];
                int wall = sample.panel;
                Vector2 coordinate = sample.uv;
                // Bilinear placement: x blends along the bottom edge (wall to wall+1) and the top
                // edge (wall+3 to wall+2), then y blends from bottom to top.
                if (moving)
                {
                    point[i] = Vector3.Lerp(
                        Vector3.Lerp(panels[wall], panels[wall + 1], coordinate.x),
                        Vector3.Lerp(panels[wall + 3], panels[wall + 2], coordinate.x), coordinate.y);
                    uv[i] = Vector2.Lerp(
                        Vector2.Lerp(panelUv[wall], panelUv[wall + 1], coordinate.x),
                        Vector2.Lerp(panelUv[wall + 3], panelUv[wall + 2], coordinate.x), coordinate.y);
                }
                Vector3 world = point[i];
                // A diagonal wave over the sample positions that moves at 2.45 radians per second
                // of age.
                float phase = world.x * 2.8f - world.z * 2.45f + world.y * 3.7f - age * 2.45f;
                float blend = Mathf.SmoothStep(0f, 1f, 0.5f + 0.5f * Mathf.Cos(phase));
                // Raising to the seventh power leaves a narrow crest. A cosine of 0.9 gives about
                // 0.48 and 0.7 gives about 0.08, and the crest pushes the colour up to 80% toward
                // white.
                float peak = Mathf.Pow(Mathf.Max(0f, Mathf.Cos(phase + 0.38f)), 7f);
                Color color = Color.Lerp(Color.Lerp(dark, bright, blend), white, peak * 0.8f);
                color.a = opacity;
                tint[i] = color;
            }
            if (moving)
            {
                visual.LineMesh.vertices = point;
                visual.LineMesh.uv = uv;
                // The bounds are copied from the main wall mesh so both meshes share one culling
                // volume.
                visual.LineMesh.bounds = visual.Mesh.bounds;
            }
            visual.LineMesh.colors32 = tint;
        }

        /// <summary>
        /// Gives the horizontal unit vector perpendicular to an edge: an edge along +x gives -z.
        /// Which side that is depends on the wall's winding. A vertical edge gives a zero vector.
        /// </summary>
        private static Vector3 BarrierFloorOutward(Vector3 edge)
        {
            return Vector3.Cross(Vector3.up, edge).normalized;
        }

        /// <summary>
        /// The ray starts 0.55 above the point and searches 1.28 down, so it finds floor from 0.55
        /// above to 0.73 below. Triggers are ignored. On a miss it returns false with a zero
        /// vector.
        /// </summary>
        private static bool TryBarrierFloor(Vector3 point, out Vector3 floor)
        {
            // The 0.045 lift keeps the marker just above the hit surface.
            bool hit = Physics.Raycast(point + Vector3.up * 0.55f, Vector3.down,
                out RaycastHit hitInfo, 1.28f, SemiFunc.LayerMaskGetVisionObstruct(),
                QueryTriggerInteraction.Ignore);
            // This is a decorative floor guide, not a damage or movement surface.
            floor = hit ? hitInfo.point + Vector3.up * 0.045f : default;
            return hit;
        }

        /// <summary>
        /// Nothing at all is built when the halo material is missing, including the ground band and
        /// motes.
        /// </summary>
        private void MakeBarrierRims(SupportBarrierVisual visual, Transform root,
            Vector3[] vertices)
        {
            Material material = EffectHaloMaterial();
            if (!material)
                return;
            // Each panel gets a floor rim along its bottom corners and a top rim along its upper
            // corners.
            for (int wall = 0; wall < vertices.Length; wall += 4)
            {
                AddBarrierRim(visual, root, material, wall, wall + 1, true);
                AddBarrierRim(visual, root, material, wall + 3, wall + 2, false);
                Vector3 edgeDirection = vertices[wall + 1] - vertices[wall];
                Vector3 local0 = root.TransformVector(edgeDirection);
                Vector3 outward = BarrierFloorOutward(local0);
                // Floor guides are spaced about 0.85 units apart, one to six per panel and 36 in
                // all. A 2-unit edge gets three guides, at 1/6, 1/2 and 5/6 along it, each pushed
                // 0.21 units outward.
                int guides = Mathf.Clamp(Mathf.CeilToInt(local0.magnitude / 0.85f), 1, 6);
                for (int guide = 0; guide < guides && visual.FloorOrigins.Count < 36; guide++)
                {
                    // The guide point is found in scaled space, so the 0.21 outward offset stays
                    // in world units.
                    Vector3 reference = root.TransformPoint(Vector3.Lerp(vertices[wall],
                        vertices[wall + 1], (guide + 0.5f) / guides)) + outward * 0.21000001f;
                    if (!TryBarrierFloor(reference, out Vector3 floor))
                        continue;
                    int index = visual.FloorOrigins.Count;
                    visual.FloorOrigins.Add((floor, outward));
                    // Even-numbered guides get a standing wisp, up to 16 in all. The wisp records
                    // the index of the floor origin it rides.
                    if (visual.FloorWisps.Count < 16 && guide % 2 == 0)
                    {
                        // This is a compact standing beam riding the floor guide, not a footprint.
                        MeshRenderer beam = NewRunePlane(root, "vertical-light");
                        if (beam is object)
                        {
                            TintRune(beam, BarrierFloorMint, 0f);
                            visual.FloorWisps.Add((beam, index));
                        }
                    }
                    // A light goes on the middle guide of panels whose edge is at least about 1.1
                    // units long, up to four lights. No light appears if that guide's floor probe
                    // missed.
                    if (visual.FloorLights.Count < 4 && local0.sqrMagnitude >= 1.2f &&
                        guide == guides / 2)
                    {
                        Light lift = NewSupportSpot(root, BarrierFloorMint, 2.85f);
                        lift.transform.position = floor + Vector3.up * 0.11f;
                        lift.transform.rotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);
                        lift.spotAngle = 56f;
                        lift.innerSpotAngle = 27f;
                        visual.FloorLights.Add(lift);
                    }
                }
            }
            // Rim building does not wait for floor hits, but the floor spark and dust systems are
            // created only when at least one floor origin exists.
            MakeBarrierGroundBand(visual, root, vertices);
            visual.WallMotes = NewLuminousMotes(root, true);
            if (visual.FloorOrigins.Count > 0)
            {
                visual.FloorSparks = NewLuminousMotes(root, true);
                visual.FloorDust = NewLuminousMotes(root, false);
            }
            // Zeroed timers and counters make the first UpdateBarrierArt call emit at once and
            // start the mote and spark patterns from their first entries.
            visual.NextMote = visual.NextFloorSpark = 0f;
            visual.MoteIndex = visual.FloorSparkIndex = 0;
        }

        /// <summary>
        /// Builds one static mesh of floor strips along each panel's bottom edge, in root-local
        /// space. Nothing is created if no strip segment survives.
        /// </summary>
        private void MakeBarrierGroundBand(SupportBarrierVisual visual, Transform root, Vector3[] wall)
        {
            Material material = AuthoredVfxMaterial("support-floor-border", false);
            if (!material)
                return;
            // U repeats along the wall while V is clamped across the band's width.
            material.mainTexture.wrapModeU = TextureWrapMode.Repeat;
            material.mainTexture.wrapModeV = TextureWrapMode.Clamp;
            material.mainTexture.anisoLevel = 8;
            var points = new List<Vector3>();
            var uv = new List<Vector2>();
            var colors = new List<Color32>();
            var triangles = new List<int>();
            for (int i = 0; i < wall.Length; i += 4)
            {
                Vector3 a = root.TransformPoint(wall[i]);
                Vector3 b = root.TransformPoint(wall[i + 1]);
                Vector3 outward = BarrierFloorOutward(b - a);
                float length = Vector3.Distance(a, b) / .95f;
                // Length is measured in 0.95 units. U runs over that same length, so
                // the repeating texture keeps one scale on every wall.
                int segments = Mathf.Clamp(Mathf.CeilToInt(length),
                    1, 24);
                var previous = BarrierFloorBand(a, outward);
                for (int previousStep = 1; previousStep <= segments; previousStep++)
                {
                    var current = BarrierFloorBand(Vector3.Lerp(a, b, previousStep / (float)segments), outward);
                    // A segment is kept only when both ends found floor and neither the inner nor
                    // the outer edge jumps more than 0.24 in height. This leaves gaps over steps
                    // instead of stretching a strip across them.
                    if (previous.valid && current.valid &&
                        Mathf.Abs(previous.position.y - current.position.y) <= 0.24f &&
                        Mathf.Abs(previous.outer.y - current.outer.y) <= 0.24f)
                    {
                        int at = points.Count;
                        points.Add(root.InverseTransformPoint(previous.position));
                        points.Add(root.InverseTransformPoint(current.position));
                        points.Add(root.InverseTransformPoint(current.outer));
                        points.Add(root.InverseTransformPoint(previous.outer));
                        // Consecutive segments share U values. A 1.9-unit wall gets 2 segments
                        // with U running 0 to 1 and 1 to 2. V is 0 on the inner edge and 1 on the
                        // outer edge.
                        uv.Add(new Vector2(length * (previousStep - 1) / segments, 0f));
                        uv.Add(new Vector2(length * previousStep / segments, 0f));
                        uv.Add(new Vector2(length * previousStep / segments, 1f));
                        uv.Add(new Vector2(length * (previousStep - 1) / segments, 1f));
                        for (int see = 0; see < 4; see++)
                            colors.Add(new Color32(255, 255, 255, 255));
                        triangles.AddRange(new[] { at, at + 1, at + 2, at, at + 2, at + 3 });
                    }
                    // previous advances even after a rejected segment, so one bad sample removes
                    // at most the two segments that touch it.
                    previous = current;
                }
            }
            if (points.Count == 0)
                return;
            visual.GroundMesh = new Mesh();
            visual.GroundMesh.name = "Luminous floor markings following the room boundary";
            visual.GroundMesh.SetVertices(points); visual.GroundMesh.SetUVs(0, uv);
            visual.GroundMesh.SetColors(colors);
            visual.GroundMesh.SetTriangles(triangles, 0);
            var child = new GameObject("Barrier floor markings");
            child.transform.SetParent(root, false);
            child.AddComponent<MeshFilter>().sharedMesh = visual.GroundMesh;
            visual.GroundBand = child.AddComponent<MeshRenderer>();
            visual.GroundBand.sharedMaterial = material;
            visual.GroundBand.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            visual.GroundBand.receiveShadows = false;
            TintRune(visual.GroundBand, Color.white, 0f);
        }
        /// <summary>
        /// Adds three energy lines for one rim edge. Each is wider on floor rims than on top rims,
        /// and the stored indices name the vertices the rim follows each frame.
        /// </summary>
        private void AddBarrierRim(SupportBarrierVisual visual, Transform root, Material material,
            int left, int right, bool floor)
        {
            var outer = NewEnergyLine(root, material, floor ? 0.019f : 0.012f);
            var center = NewEnergyLine(root, material, floor ? 0.078f : 0.043f);
            var liquid = NewEnergyLine(root, material, floor ? 0.23f : 0.13f);
            outer.startColor = outer.endColor = floor ? BarrierLineMint :
                Color.Lerp(BarrierLineMint, Color.white, .42f);
            center.startColor = center.endColor = floor ? BarrierLineMint : BarrierLineTeal;
            liquid.startColor = liquid.endColor = BarrierFloorMint;
            visual.Rims.Add(new BarrierRim(outer, center, liquid, left, right, floor));
        }
        /// <summary>
        /// Per-frame rim, ground band, floor light and wall mote animation. The vertices must use
        /// the same layout as the visual's panels.
        /// </summary>
        private void UpdateBarrierArt(SupportBarrierVisual visual, float age, float height,
            float progress, float exit, Vector3[] vertices)
        {
            // Fully visible once the wall height reaches about 0.26.
            float boundaryAlpha = Mathf.SmoothStep(0f, 1f, height * 3.8f);
            float releaseAge = Time.unscaledTime - visual.RippleAt;
            // A ripple lasts 0.62 seconds. Its front travels 7 units a second from the
            // ripple point and falls off by e^-1.8, about 0.17, for each unit away.
            float mark = Mathf.Clamp01(1f - releaseAge / .62f);
            Vector3 markOrigin = mark <= 0f ? default : visual.Display.transform
                .InverseTransformPoint(visual.RippleOrigin);
            for (int i = 0; i < visual.Rims.Count; i++)
            {
                BarrierRim rim = visual.Rims[i];
                // Rims are rebuilt from the current animated vertices, so they follow the wall as
                // it rises and moves.
                rim.Points[0] = vertices[rim.Left];
                rim.Points[1] = vertices[rim.Right];
                // Top rims swell while the barrier rises. The pulse is zero at progress 0 and 1
                // and peaks near 0.58 at about progress 0.65.
                float pulse = !rim.Floor && exit == 0f ? Mathf.Sin(progress * Mathf.PI) * progress : 0f;
                // Floor rims keep at least 35% of progress as alpha, so they show before the wall
                // gains height. A per-rim flicker then holds alpha between 88% and 100%.
                float alpha = (rim.Floor ? Mathf.Max(boundaryAlpha, progress * 0.35f * (1f - exit)) : boundaryAlpha) *
                    (0.88f + 0.12f * Mathf.Sin(age * 2.9f + i * 0.54f));
                float slash = 0f;
                if (mark > 0f)
                {
                    // Measures from the ripple point to the closest point on this rim. When the
                    // ripple front reaches that distance, slash equals mark. A rim 1.4 units away
                    // peaks at 0.2 seconds, with slash about 0.68.
                    Vector3 chord = rim.Points[1] - rim.Points[0];
                    float along = Mathf.Clamp01(Vector3.Dot(markOrigin - rim.Points[0], chord) /
                        Mathf.Max(chord.sqrMagnitude, 0.001f));
                    float travel = Vector3.Distance(markOrigin, rim.Points[0] + chord * along);
                    slash = mark * Mathf.Exp(-Mathf.Abs(travel - releaseAge * 7f) * 1.8f);
                }
                // The Glow and Bloom lines are switched with the Core line, so one alpha test
                // shows or hides the whole rim.
                bool drawRim = rim.Glow.enabled = rim.Bloom.enabled = alpha > 0.01f;
                rim.Core.enabled = drawRim;
                if (rim.Core.enabled)
                {
                    UpdateEnergyLine(rim.Core, rim.Points, alpha, (rim.Floor ? 2.1f : 1.82f) + slash * 0.72f + pulse * 1.15f);
                    UpdateEnergyLine(rim.Glow, rim.Points, alpha * (rim.Floor ? 0.74f : 0.54f + pulse * 0.46f), 1f);
                    UpdateEnergyLine(rim.Bloom, rim.Points, alpha * ((rim.Floor ? 0.29f : 0.16f) + slash * 0.35f), 1f);
                }
            }
            // The single entrance flash fades quickly and is not a repeated border flash.
            float entryFlash = progress * Mathf.Exp(-Mathf.Max(0f, age - BarrierRiseDuration) * 4.4f);
            TintRune(visual.GroundBand, Color.white,
                (0.78f + .18f * entryFlash) * boundaryAlpha);
            // Each floor light pulses at 2.15 radians per second, with its phase offset by 2.1 per
            // light. All of them fade to zero as exit reaches 1.
            for (int i = 0; i < visual.FloorLights.Count; i++)
            {
                float pulse = 0.5f + 0.5f * Mathf.Sin(age * 2.15f + i * 2.1f);
                visual.FloorLights[i].color = Color.Lerp(BarrierFloorMint,
                    BarrierLineMint, pulse * 0.64f);
                visual.FloorLights[i].intensity = (1f - exit) * Mathf.Max(boundaryAlpha,
                    progress * 0.35f) * (0.58f + 0.29f * pulse + 1.02f * entryFlash);
            }
            UpdateBarrierFloorRise(visual, age, progress, exit, entryFlash);
            // Wall motes stop during exit and are emitted in batches every 0.105 seconds of age.
            if (exit > 0f || !visual.WallMotes || age < visual.NextMote)
                return;
            visual.NextMote = age + 0.105f;
            Transform moteRoot = visual.WallMotes.transform.parent;
            int cells = vertices.Length / 4;
            for (int i = 0; i < Mathf.Min(cells, 4); i++)
            {
                // One batch emits up to four motes, each on the next panel in turn, taken as
                // (series mod cells) times 4.
                int series = visual.MoteIndex++, wall = series % cells * 4;
                // Multiples of 0.618034 (along the wall) and 0.414214 (up it) spread motes evenly
                // without repeating. Series 0 sits at 8% along and 10% up, series 1 at about 60%
                // along and 40% up.
                float along = Mathf.Lerp(0.08f, .92f,
                    Mathf.Repeat(series * 0.618034f, 1f));
                Vector3 floor = Vector3.Lerp(vertices[wall], vertices[wall + 1], along);
                Vector3 top = Vector3.Lerp(vertices[wall + 3], vertices[wall + 2], along);
                Vector3 at = moteRoot.TransformPoint(Vector3.Lerp(floor, top, .1f + 0.73f *
                    Mathf.Repeat(series * 0.414214f, 1f)));
                Emit(visual.WallMotes, at, Vector3.up * (0.31f + 0.08f * (series % 4)), BarrierWhiteCyan,
                    0.01f + 0.003f * (series % 3), .77f + 0.1f * (series % 3));
            }
        }

        /// <summary>
        /// Animates the standing wisps and emits floor sparks from the guide points built in
        /// MakeBarrierRims. It does nothing when no guide found floor.
        /// </summary>
        private void UpdateBarrierFloorRise(SupportBarrierVisual visual, float age,
            float progress, float exit, float entryFlash)
        {
            if (visual.FloorOrigins.Count == 0)
                return;
            // Reaches full strength at progress 0.4 and falls to zero as exit reaches 1.
            float fade = Mathf.Clamp01(progress * 2.5f) * (1f - exit);
            Camera observer = Camera.main;
            for (int i = 0; i < visual.FloorWisps.Count; i++)
            {
                var wisp = visual.FloorWisps[i];
                var origin = visual.FloorOrigins[wisp.floor];
                // Each wisp loops its 0..1 life at one of three speeds, with start offsets 0.37
                // apart so they do not rise together.
                float life = Mathf.Repeat(age * (1.02f + 0.11f * (i % 3)) + i * 0.37f, 1f);
                float height = life * (0.95f + .43f * entryFlash);
                // The wisp turns toward the main camera around the vertical axis. It falls back to
                // the wall's outward direction when there is no camera or the camera is almost
                // straight overhead.
                Vector3 at = origin.floor + Vector3.up * (0.12f + height), to =
                    observer ? observer.transform.position - at : origin.outward;
                to.y = 0f;
                wisp.mesh.transform.position = at;
                wisp.mesh.transform.rotation = Quaternion.LookRotation(Vector3.up,
                    to.sqrMagnitude > 0.001f ? to : origin.outward);
                wisp.mesh.transform.localScale = new Vector3(0.41f + 0.29f * life, 1f,
                    0.39f + 0.21f * life);
                // Squaring the sine makes each wisp fade in from zero and back out to zero before
                // it restarts low.
                float vanish = Mathf.Sin(life * Mathf.PI);
                TintRune(wisp.mesh, Color.Lerp(BarrierFloorMint, BarrierLineMint, 1f - life),
                    fade * vanish * vanish * (0.21f + 0.36f * entryFlash));
            }
            if (exit > 0f || age < visual.NextFloorSpark)
                return;
            // Sparks speed up during the entry flash, from every 0.095 seconds down to every 0.028
            // seconds.
            visual.NextFloorSpark = age + Mathf.Lerp(0.095f, 0.028f, entryFlash);
            // A batch holds up to nine droplets while the flash is above 0.3 and four otherwise,
            // never more than the number of floor origins.
            int droplets = Mathf.Min(visual.FloorOrigins.Count, entryFlash > 0.3f ? 9 : 4);
            for (int i = 0; i < droplets; i++)
            {
                int series = visual.FloorSparkIndex++;
                var origin = visual.FloorOrigins[series % visual.FloorOrigins.Count];
                // Droplets scatter up to 0.24 units either way along the wall from their guide,
                // and rise faster while the flash is strong.
                Vector3 across = Vector3.Cross(Vector3.up, origin.outward),
                    at = origin.floor + across * (Mathf.Repeat(series * 0.618034f, 1f) - 0.5f) * 0.48f;
                Vector3 direction = Vector3.up * (0.87f + 0.23f * (series % 5) +
                    .92f * entryFlash);
                // Every fourth droplet goes to the larger spark system and the rest to the dust
                // system. A missing system just skips its droplets.
                bool mote = series % 4 == 0;
                ParticleSystem system = mote ? visual.FloorSparks : visual.FloorDust;
                if (system)
                    Emit(system, at, direction, BarrierWhiteCyan, mote ? 0.016f :
                        .006f + series % 3 * 0.0015f, .62f + 0.12f * (series % 4));
            }
        }

    }
}
