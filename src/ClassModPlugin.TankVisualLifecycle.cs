/*
 * Drives the Tank role's guard and ultimate effects each frame, and holds combat helpers for
 * damage scaling, chase targeting, health writes and energy caps. UpdateTankVisuals compares the
 * scene handle and the roster on every call. It drops visuals whose owner stopped being a live
 * Tank, then hands each live Tank to UpdateTankActorVisual, which finds the ground and updates the
 * guard and ultimate. The ultimate meshes are built as ribbon meshes on child nodes, and every
 * runtime Mesh goes into a list so the Clear methods can destroy it. Taunt and SetChase turn room
 * enemies onto a player, and the taunt markers track enemies whose chase target points back at the
 * tank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;
using RepoClassMod;

namespace RepoClassMod {
public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks {
    /// <summary>
    /// Rescans at most once per 0.24 of the passed clock while active. When active is false, Marked
    /// keeps its last scan, so the markers keep following those enemies and only their colour
    /// follows intensity.
    /// </summary>
    void UpdateTankTauntMarkers(TankUltimateVisual visual, PlayerAvatar avatar, Camera camera, float time,
        float age, float intensity, bool active) {
        if (active && time >= visual.NextMarkerScan) {
            visual.NextMarkerScan = time + 0.24f;
            visual.Marked.Clear();
            RoomVolume room = RoomAt(avatar.transform.position); int owner = ViewId(avatar);
            // If the avatar is outside any room, Marked stays empty after the Clear, and every
            // marker is disabled in the loop below.
            if (room) foreach (Enemy enemy in Monsters()) {
                // An enemy counts when it targets this avatar directly, or when its stored chase
                // view id equals the owner's. An owner of 0 or less has no view id, so only the
                // direct reference can match.
                if (!SpawnedMonster(enemy)
                    || (ChaseTarget(enemy) != avatar && (owner <= 0 || ChaseView(enemy) != owner))
                    || RoomAt(enemy.transform.position) != room) continue;
                visual.Marked.Add(enemy);
            }
            Material material = EffectHaloMaterial();
            // The pool holds four lines per marked enemy: three enemies need 12. It only grows,
            // and stops if the halo material is missing. Lines beyond the current need are
            // disabled below, not destroyed.
            while (visual.Markers.Count < visual.Marked.Count * 4 && material) {
                // Within each group of four, slot 0 is a wide outer stroke, slot 1 a thin outer
                // stroke, slot 2 a wide inner stroke and slot 3 a thin inner stroke. Outer strokes
                // span local y 0.115 to 0.245, inner ones 0.044 to 0.06.
                bool accent = visual.Markers.Count % 2 != 0;
                bool inward = visual.Markers.Count % 4 >= 2;
                var marker = TankLine(visual.Root.transform, accent ? 0.034f : 0.095f,
                    inward ? new[] { new Vector3(0, 0.044f, 0), new Vector3(0, .06f, 0) }
                        : new[] { new Vector3(0, 0.115f, 0), new Vector3(0, 0.245f, 0) });
                marker.sharedMaterial = material;
                marker.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                marker.receiveShadows = false; visual.Markers.Add(marker);
            }
        }
        for (int index = 0; index < visual.Markers.Count; index++) {
            LineRenderer marker = visual.Markers[index];
            // Integer division picks the enemy for each group of four: index 9 maps to Marked[2].
            // Indexes past the list get null.
            Enemy enemy = index / 4 < visual.Marked.Count ? visual.Marked[index / 4] : null;
            // Uses Unity's bool conversion, so a destroyed enemy also hides its markers.
            marker.enabled = enemy;
            if (!enemy) continue;
            Vector3 anchor = enemy.CenterTransform ? enemy.CenterTransform.position : enemy.transform.position;
            // Hovers 0.55 above the enemy centre and bobs by 0.035 at 6 radians per unit of age.
            // The phase is offset by the enemy slot, so neighbouring enemies bob out of step.
            marker.transform.position = anchor + Vector3.up * (0.55f + 0.035f * Mathf.Sin(age * 6f + index / 4));
            // Copying the camera rotation keeps each stroke facing the viewer. Without a camera
            // the strokes keep world orientation.
            marker.transform.rotation = camera ? camera.transform.rotation : Quaternion.identity;
            bool rear = index % 2 != 0;
            Color color = rear ? new Color(1f, 0.74f, 0.78f) : TauntRed;
            // Thin (odd) strokes are pale pink at full intensity, while wide strokes use TauntRed
            // at 83% of intensity. For example, intensity 0.6 gives alpha 0.6 and 0.498.
            color.a = Mathf.Clamp01(intensity * (rear ? 1f : 0.83f));
            marker.startColor = marker.endColor = color;
        }
    }
    /// <summary>
    /// Puts every full ring (0 to 2π) and every optional partial arc into one ribbon mesh. The
    /// result is registered both as a flow mesh in Energy and in Meshes, so ClearTankUltimatePulse
    /// can destroy it.
    /// </summary>
    void BuildUltimateRings(TankUltimateVisual visual, Transform parent, Material material,
        TankUltimateLayout.Ring[] rings, TankUltimateLayout.Arc[] details = null) {
        var ribbons = new UltimateRibbonMesh();
        // The scope is passed by ref, so each arc call sees any changes the previous calls made to
        // it.
        var scope = new TankEnergyRibbonScope { mesh = ribbons };
        foreach (var ring in rings)
            AddTankEnergyArc(ring.Radius, ring.Height, 0, Mathf.PI * 2f, ring.Width, ring.Gain, ref scope, ring.Gain >= .83f);
        if (details != null) foreach (var detail in details)
            AddTankEnergyArc(detail.Radius, detail.Height, detail.Start, detail.Sweep, detail.Width, detail.Gain, ref scope);
        visual.Energy.Add(new TankFlowMesh(AddUltimateMesh(visual.Meshes, parent, material, ribbons)));
    }
    /// <summary>
    /// Each beam becomes four crossed vertical streaks in one mesh. Two are wide streaks (7× Width)
    /// in blue at 73% gain, and two are narrow core streaks.
    /// </summary>
    MeshRenderer BuildUltimateBeams(List<Mesh> meshes, Transform parent, Material material,
        TankUltimateLayout.Beam[] beams, float lift) {
        var ribbons = new UltimateRibbonMesh();
        foreach (var beam in beams) {
            Vector3 foot = UltimatePolar(beam.Angle, beam.Radius, lift);
            void AddStreak(Vector3 widthAxis, Color color, float gain) {
                // Adds one horizontal edge at a fraction of the beam height. The edge narrows
                // linearly to 35% at the top. At fraction 0.31, for example, half-width is 1 −
                // 0.65×0.31 ≈ 0.80 of the axis and alpha is gain×0.92.
                void Level(float fraction, float opacity) {
                    Vector3 center = foot + Vector3.up * (beam.Height * fraction);
                    Vector3 half = widthAxis * Mathf.Lerp(1f, .35f, fraction);
                    // This writes into the captured color parameter, which belongs to the current
                    // AddStreak call, so streaks do not leak alpha into each other.
                    color.a = gain * opacity;
                    ribbons.Edge(center - half, center + half, color);
                }
                // Each streak opens its own run with Begin before its five edges. Alpha fades in
                // at the foot, peaks just above it, and reaches 0 at the top.
                ribbons.Begin();
                Level(0f, .24f); Level(.045f, 1f); Level(.31f, .92f); Level(.73f, .57f); Level(1f, 0f);
            }
            // A Gain of 1 gives a white core and 0 gives cyan, because Color.Lerp clamps t.
            Color core = Color.Lerp(TankEnergyCyan, TankEnergyWhite, beam.Gain);
            AddStreak(Vector3.right * beam.Width * 7f, TankEnergyBlue, beam.Gain * .73f);
            AddStreak(Vector3.forward * beam.Width * 7f, TankEnergyBlue, beam.Gain * .73f);
            AddStreak(Vector3.right * beam.Width, core, beam.Gain);
            AddStreak(Vector3.forward * beam.Width, core, beam.Gain);
        }
        return AddUltimateMesh(meshes, parent, material, ribbons);
    }
    /// <summary>
    /// Angle is in radians on the XZ plane. Angle 0 gives (radius, height, 0) and π/2 gives (0,
    /// height, radius).
    /// </summary>
    static Vector3 UltimatePolar(float angle, float radius, float height)
        => new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius);
    /// <summary>
    /// Attaches the mesh to parent itself, so a parent can take only one mesh from here: a
    /// GameObject holds a single MeshFilter.
    /// </summary>
    MeshRenderer AddUltimateMesh(List<Mesh> meshes, Transform parent, Material material, UltimateRibbonMesh ribbons) {
        var mesh = new Mesh { name = parent.name + " ribbons" };
        mesh.SetVertices(ribbons.Vertices); mesh.SetUVs(0, ribbons.Uv); mesh.SetColors(ribbons.Colors);
        // Triangles are set after the vertices because Unity checks the indices against the vertex
        // count already present.
        mesh.SetTriangles(ribbons.Indices, 0);
        parent.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = parent.gameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // Recording the mesh in the list matters: destroying the GameObject does not free a
        // runtime Mesh.
        renderer.receiveShadows = false; meshes.Add(mesh); return renderer;
    }
    void ClearTankUltimate(TankActorVisual owner) {
        TankUltimateVisual visual = owner.Ultimate;
        if (visual != null) {
            // Destroy is deferred to the end of the frame, so SetActive(false) hides the root at
            // once.
            if (visual.Root) { visual.Root.SetActive(false); UnityEngine.Object.Destroy(visual.Root); }
            ClearTankUltimatePulse(visual);
            if (visual.Armor != null) foreach (Mesh mesh in visual.Armor.Meshes) UnityEngine.Object.Destroy(mesh);
        }
        // Runs even when no ultimate existed, so callers can use it unconditionally.
        owner.Ultimate = null;
    }
    void ClearTankUltimatePulse(TankUltimateVisual visual) {
        if (visual.Pulse) { visual.Pulse.gameObject.SetActive(false); UnityEngine.Object.Destroy(visual.Pulse.gameObject); }
        // Drops every pulse reference so later updates see no stale pillars, floor, air or sparks.
        visual.Pulse = null; visual.Pillars = null; visual.Floor = visual.Air = visual.AirDetail = null; visual.Sparks = null;
        foreach (Mesh mesh in visual.Meshes) UnityEngine.Object.Destroy(mesh);
        // Destroys only the meshes in Meshes; armor meshes are freed separately in
        // ClearTankUltimate.
        visual.Meshes.Clear(); visual.Energy.Clear(); visual.Stars.Clear();
    }
    /// <summary>
    /// Uniform random value between low and high from the shared System.Random.
    /// </summary>
    float TankVisualRange(float low, float high) => Mathf.Lerp(low, high, (float)tankVisualRandom.NextDouble());
    void MarkTankGuardHit(PlayerAvatar avatar) {
        // Records a hit only when the cached visual still belongs to this avatar and its guard has
        // a negative Ending. unscaledTime keeps the stamp independent of time scale.
        if (avatar && tankActorVisuals.TryGetValue(Actor(avatar), out var visual)
            && visual.Owner == avatar && visual.Guard is { Ending: < 0 })
            visual.Guard.HitAt = Time.unscaledTime;
    }
    void UpdateTankVisuals() {
        int scene = SceneManager.GetActiveScene().handle;
        // A scene change or loss of combat wipes every visual before the new scene handle is
        // stored.
        if (!CombatAvailable || scene != tankVisualScene) { ClearTankVisuals(); tankVisualScene = scene; }
        if (!CombatAvailable) return;
        foreach (var pair in tankActorVisuals)
            if (roster.RoleOf(pair.Key) != Role.Tank || !Alive(pair.Value.Owner) || FindActor(pair.Key) != pair.Value.Owner) {
                ClearTankGuard(pair.Value); ClearTankUltimate(pair.Value); expiredTankActorVisuals.Add(pair.Key);
            }
        // Removal is deferred to this pass because a Dictionary cannot be changed while it is
        // enumerated.
        foreach (int actor in expiredTankActorVisuals) tankActorVisuals.Remove(actor);
        expiredTankActorVisuals.Clear();
        // Reads the clock once so every tank in this frame compares against the same time.
        double now = Now;
        foreach (int actor in roster.OwnersOf(Role.Tank)) {
            PlayerAvatar owner = FindActor(actor); var state = GetState(actor);
            if (state != null && Alive(owner)) UpdateTankActorVisual(actor, owner, state, now);
        }
    }
    void UpdateTankActorVisual(int actor, PlayerAvatar avatar, CombatState state, double now) {
        // While the local actor has requested a stop, that actor's guard is treated as off.
        bool guarding = state.Toggle && (actor != LocalActor || !stopRequested);
        bool casting = now < state.UltimateUntil;
        if (!tankActorVisuals.TryGetValue(actor, out TankActorVisual visual)) {
            // Visuals are created lazily, only when a guard or an ultimate needs showing.
            if (!guarding && !casting) return;
            visual = new TankActorVisual(avatar); tankActorVisuals.Add(actor, visual);
        }
        Vector3 fallback = avatar.transform.position, ground = fallback, normal = Vector3.up;
        // True when casting and the cached ultimate was built for a different UltimateUntil, or
        // none exists, since null never equals a double.
        bool ordinaryUltimateWithoutRing = casting && visual.Ultimate?.Until != state.UltimateUntil;
        // && binds tighter than ||, so a new ultimate needs the ground only with more than 14.08
        // left. The ray starts 0.4 above the avatar and reaches 1.4, finding ground up to 1.0
        // below it. On a miss, the avatar position and world up are used.
        if ((guarding || visual.Guard != null || ordinaryUltimateWithoutRing
            && state.UltimateUntil - now > 14.08f)
            && Physics.Raycast(fallback + Vector3.up * 0.4f, Vector3.down, out RaycastHit hit, 1.4f,
                SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore)) {
            ground = hit.point; normal = hit.normal;
        }
        // The guard sits 0.025 along the normal and the ultimate 0.026, so the two layers never
        // lie on the same plane.
        UpdateTankGuard(visual, avatar, guarding, ground + normal * 0.025f, normal);
        UpdateTankUltimate(visual, avatar, actor == LocalActor, state.UltimateUntil, now, ground + normal * 0.026f, normal);
        // Removing the entry once both parts are gone lets the lazy creation above decide afresh
        // next frame.
        if (visual.Guard == null && visual.Ultimate == null) tankActorVisuals.Remove(actor);
    }
    static Transform TankBodyMesh(PlayerAvatar avatar) {
        PlayerAvatarVisuals visuals = avatar.playerAvatarVisuals;
        // Returns null if either the visuals component or its mesh parent is missing.
        return visuals && visuals.meshParent ? visuals.meshParent.transform : null;
    }
    /// <summary>
    /// Falls back to 1.25 above the body when the avatar has no vision transform.
    /// </summary>
    static Vector3 TankEyes(PlayerAvatar avatar, Vector3 body) => avatar.PlayerVisionTarget
        && avatar.PlayerVisionTarget.VisionTransform ? avatar.PlayerVisionTarget.VisionTransform.position
        : body + Vector3.up * 1.25f;
    static Transform TankVisualNode(Transform parent, string name) {
        // Passing false keeps the node's local pose at identity, so it sits at the parent's
        // origin.
        var node = new GameObject(name).transform; node.SetParent(parent, false); return node;
    }
    LineRenderer TankLine(Transform parent, float width, Vector3[] points) {
        var line = TankVisualNode(parent, "Energy stroke").gameObject.AddComponent<LineRenderer>();
        // Local-space points make the stroke follow its node, so callers move the node's transform
        // rather than the points.
        line.useWorldSpace = false; line.widthMultiplier = width; line.positionCount = points.Length;
        line.numCornerVertices = 2; line.numCapVertices = 2; line.SetPositions(points); return line;
    }
    void ClearTankVisuals() {
        foreach (var visual in tankActorVisuals.Values) { ClearTankGuard(visual); ClearTankUltimate(visual); }
        tankActorVisuals.Clear();
    }
    /// <summary>
    /// Clears every actor's visuals, then destroys the shared guard, marker and star assets they
    /// used.
    /// </summary>
    void ReleaseTankVisuals() {
        ClearTankVisuals();
        if (tankGuardGroundMaterial) UnityEngine.Object.Destroy(tankGuardGroundMaterial);
        if (tankGuardGroundTexture) UnityEngine.Object.Destroy(tankGuardGroundTexture);
        if (tankGuardFloorRingMaterial) UnityEngine.Object.Destroy(tankGuardFloorRingMaterial);
        if (tankGuardFloorRingTexture) UnityEngine.Object.Destroy(tankGuardFloorRingTexture);
        if (tankGuardStreakMaterial) UnityEngine.Object.Destroy(tankGuardStreakMaterial);
        if (tankGuardParticleMaterial) UnityEngine.Object.Destroy(tankGuardParticleMaterial);
        if (tankGuardParticleTexture) UnityEngine.Object.Destroy(tankGuardParticleTexture);
        if (tankGuardCircleMaterial) UnityEngine.Object.Destroy(tankGuardCircleMaterial);
        if (tankGuardCircleMesh) UnityEngine.Object.Destroy(tankGuardCircleMesh);
        ReleaseTankGuardShell(); ReleaseTankGuardFragments(); ReleaseTrackingMarkerArt();
        if (tankUltimateStarMaterial) UnityEngine.Object.Destroy(tankUltimateStarMaterial);
        if (tankUltimateStarTexture) UnityEngine.Object.Destroy(tankUltimateStarTexture);
    }
    VfxEmissionSurface NewEmissionSurface(Transform root, Renderer source, Material material,
        string label, float offset) {
        // Any renderer that is neither skinned nor a MeshRenderer leaves original null, so the
        // method returns null.
        Mesh original = source is SkinnedMeshRenderer skinned ? skinned.sharedMesh
            : source is MeshRenderer ? source.GetComponent<MeshFilter>()?.sharedMesh : null;
        // A static mesh must be readable to be copied. Skinned sources skip this check because
        // they are baked.
        if (!original || source is MeshRenderer && !original.isReadable) return null;
        var skin = source as SkinnedMeshRenderer;
        // Skinned meshes are baked into a fresh dynamic mesh in their current pose. Static meshes
        // are instantiated so the source asset is left unchanged.
        var mesh = skin != null ? new Mesh() : UnityEngine.Object.Instantiate(original);
        if (skin != null) { mesh.MarkDynamic(); skin.BakeMesh(mesh, false); }
        mesh.name = label;
        var surface = new GameObject(label) { layer = source.gameObject.layer };
        surface.transform.SetParent(root, false);
        surface.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = surface.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        var materials = new Material[mesh.subMeshCount];
        // Every submesh gets the same material, so the copy draws as a single effect surface.
        for (int index = 0; index < materials.Length; index++) materials[index] = material;
        renderer.sharedMaterials = materials;
        var surface2 = new VfxEmissionSurface(source, renderer, mesh);
        // The offset is passed only for static sources; baked skinned surfaces read with 0.
        surface2.Read(source is MeshRenderer ? offset : 0);
        return surface2;
    }
    static PlayerAvatar HeldBy(PhysGrabObject item) {
        if (!item) return null;
        // Returns the first grabber that has an avatar, or null if none does.
        foreach (var grabber in item.playerGrabbing)
            if (grabber && grabber.playerAvatar) return grabber.playerAvatar;
        return null;
    }
    static PlayerAvatar GunUser(ItemGun gun) => WeaponUser(GunToggle(gun), GunGrab(gun));
    /// <summary>
    /// Picks the user in this order: in multiplayer, the player owning the toggle's view id; then
    /// the current holder; then the last grabber. It returns null without a grab object.
    /// </summary>
    static PlayerAvatar WeaponUser(ItemToggle toggle, PhysGrabObject grab) {
        if (GameManager.Multiplayer() && toggle && ToggleView(toggle) > 0) {
            PlayerAvatar remote = SemiFunc.PlayerAvatarGetFromPhotonID(ToggleView(toggle));
            if (remote) return remote;
        }
        PlayerAvatar holder = HeldBy(grab);
        if (holder) return holder;
        return grab ? LastGrabber(grab) : null;
    }
    static void TagAttack(HurtCollider collider, PlayerAvatar player, AttackKind kind) {
        // A null player removes any existing tag instead of storing one.
        if (!player) { AttackTags.Remove(collider); return; }
        var tag = AttackTags.GetValue(collider, _ => new AttackTag());
        tag.Player = player; tag.Kind = kind;
    }
    /// <summary>
    /// Returns scaled damage and sets flat to an extra amount for Melee hits. Mathf.RoundToInt
    /// rounds halves to even, so 2.5 becomes 2.
    /// </summary>
    int DamageMultiplier(int damage, Enemy enemy, AttackTag attack, out int flat) {
        flat = 0; Role? role = RoleFor(attack.Player);
        if (role == null || damage <= 0) return damage;
        // Caster-weapon hits are scaled only for Casters; every other role deals them unchanged.
        if (attack.Kind == AttackKind.CasterWeapon && role.Value != Role.Caster) return damage;
        switch (role.Value) {
        case Role.Tank: if (attack.IsMeleeWeapon
                || attack.Kind == AttackKind.Gun || attack.Kind == AttackKind.PhotonBeam
                || attack.Kind == AttackKind.ShopWeapon || attack.Kind == AttackKind.CartCannon)
                return Mathf.RoundToInt(damage * 0.8f); break;
        case Role.Healer: if (attack.Kind == AttackKind.Melee || attack.Kind == AttackKind.Valuable)
            return Mathf.RoundToInt(damage * 0.8f); break;
        case Role.Caster: if (attack.IsCasterWeapon) return Mathf.RoundToInt(damage * 0.6f); break;
        case Role.Melee:
            if (attack.Kind == AttackKind.ShopWeapon || attack.Kind == AttackKind.CartCannon)
                break;
            if (attack.Kind == AttackKind.Gun || attack.Kind == AttackKind.PhotonBeam)
                return Mathf.RoundToInt(damage * 0.4f);
            if (attack.Kind == AttackKind.Valuable) {
                // Valuable hits from Melee deal 3.5× plus 20 flat: 10 becomes 35.
                flat = 20; return Mathf.RoundToInt(damage * 3.5f);
            }
            // A headbutt ignores the incoming amount and starts from the base value.
            if (attack.Kind == AttackKind.Headbutt) damage = MeleeHeadbuttBaseDamage;
            float multiplier = attack.IsMeleeWeapon ? 2f : 1f;
            // Adds 0.2 when the enemy is chasing the attacker.
            float dash = ChaseTarget(enemy) == attack.Player ? .2f : 0f;
            Vector3 toPlayer = attack.Player.transform.position - enemy.transform.position;
            // Adds another 0.2 when the attacker is in front of the enemy on the horizontal plane.
            // A zero offset normalizes to zero, giving a dot of 0 and no bonus.
            toPlayer.y = 0; if (Vector3.Dot(enemy.transform.forward, toPlayer.normalized) > 0f)
                dash += .2f;
            var state = GetState(Actor(attack.Player));
            // An active skill doubles the multiplier. For example, 10 damage with a melee weapon,
            // both dash bonuses and the skill gives 10×4×1.4 = 56, plus 20 flat.
            if (state != null && Now < state.SkillUntil) multiplier *= 2f;
            flat = attack.Kind == AttackKind.Headbutt ? 15 : 20;
            return Mathf.RoundToInt(damage * multiplier * (1f + dash));
        }
        return damage;
    }
    static bool Alive(PlayerAvatar player) => player && player.playerHealth && !Disabled(player) && !Dead(player);
    static RoomVolume RoomAt(Vector3 position) => SemiFunc.GetRoomVolumeAtPosition(position, out RoomVolume room, out Vector3 center) ? room : null;
    static Enemy[] Monsters() => UnityEngine.Object.FindObjectsByType<Enemy>(FindObjectsSortMode.None);
    static void WriteHealth(PlayerAvatar player, int hp, int? maximum) {
        PlayerHealth health = player.playerHealth;
        if (!health || !StatsManager.instance) return;
        // A null maximum keeps the current maximum. For example, hp 120 with max 100 writes 100,
        // and negative values write 0.
        int max = maximum ?? MaxHealth(health), clamped = Mathf.Clamp(hp, 0, max);
        Health(health) = clamped; MaxHealth(health) = max;
        StatsManager.instance.SetPlayerHealth(SemiFunc.PlayerGetSteamID(player), clamped, false);
        // Other clients receive the same clamped values by RPC only in multiplayer and only when a
        // health view exists.
        if (GameManager.Multiplayer() && HealthView(health))
            HealthView(health).RPC("UpdateHealthRPC", RpcTarget.Others, clamped, max, false, false);
    }
    static void Taunt(PlayerAvatar player) {
        // Does nothing when the player is outside any room. Otherwise every enemy in that room is
        // pointed at the player, spawned or not.
        RoomVolume room = RoomAt(player.transform.position); if (!room) return;
        foreach (var enemy in Monsters()) {
            if (!enemy || RoomAt(enemy.transform.position) != room) continue;
            PlayerAvatar before = ChaseTarget(enemy);
            // The reaction fires only for enemies that were already actively chasing another
            // living player and now target this one.
            bool aggroed = SpawnedMonster(enemy) && EnemyUsesChase(enemy) && Alive(before)
                && before != player && ChaseState(enemy) is EnemyState.ChaseBegin or EnemyState.Chase or EnemyState.ChaseSlow;
            SetChase(enemy, player);
            if (aggroed && ChaseTarget(enemy) == player) MarkTankAggroReaction(enemy);
        }
    }
    /// <summary>
    /// Writes the target and its view id (0 without a photonView) directly, moves roaming,
    /// slow-chase, chase-end or investigating enemies to ChaseBegin, and restarts the chase timer.
    /// The player must be non-null.
    /// </summary>
    static void SetChase(Enemy enemy, PlayerAvatar player) { enemy.SetChaseTarget(player); ChaseTarget(enemy) = player; ChaseView(enemy) = player.photonView ? player.photonView.ViewID : 0; if (ChaseState(enemy) is EnemyState.Roaming or EnemyState.ChaseSlow or EnemyState.ChaseEnd or EnemyState.Investigate) ChaseState(enemy) = EnemyState.ChaseBegin; enemy.SetChaseTimer(); }
    void CheckHealingFieldContact(PlayerAvatar healer) {
        Vector3 center = healer.transform.position;
        foreach (var enemy in Monsters()) {
            // Only spawned enemies with no living chase target are considered.
            if (!SpawnedMonster(enemy) || Alive(ChaseTarget(enemy))) continue;
            Vector3 hit = enemy.CenterTransform ? enemy.CenterTransform.position : enemy.transform.position;
            // Compares squared distance, so 9 means within 3 units. This uses only SetChaseTarget,
            // not SetChase.
            if ((hit - center).sqrMagnitude <= 9f) enemy.SetChaseTarget(healer);
        }
    }
    /// <summary>
    /// Spawned enemies within 2 units (squared 4) get an investigation point at the revive spot.
    /// </summary>
    static void HearReviveNearby(Vector3 center) { foreach (var enemy in Monsters()) { if (SpawnedMonster(enemy) && (enemy.transform.position - center).sqrMagnitude <= 4f) { var listen = EnemyInvestigation(enemy); if (listen) listen.Set(center, false); } } }
    // 게임의 상태·체력으로 실전 몬스터를 가려낸다.
    static bool SpawnedMonster(Enemy enemy) {
        // Enemies spawning or despawning are never counted, and an enemy without a health
        // component counts as alive.
        if (!enemy || ChaseState(enemy) is EnemyState.Spawn or EnemyState.Despawn) return false;
        EnemyParent parent = HearingEnemyParent(enemy); EnemyHealth health = MonsterHealth(enemy);
        return parent && HearingEnemySpawned(parent) && (!health || MonsterHp(health) > 0);
    }
    static void ClearEnemyTargets(PlayerAvatar player) {
        foreach (var enemy in Monsters()) if (enemy) ClearStealthTarget(enemy, player);
    }
    static void ClearStealthTarget(Enemy enemy, PlayerAvatar player) {
        // All three release steps run only when StealthCanRelease allows it.
        if (!StealthCanRelease(enemy, player)) return;
        ClearStealthVision(enemy, player); ClearSpecialStealthTargets(enemy, player);
        ReleaseCommonStealthTarget(enemy, player);
    }
    /// <summary>
    /// Returns 0 when stats are missing, the id is empty, or no entry exists.
    /// </summary>
    static int StaminaUpgradeCount(string steamId)
        => StatsManager.instance && !string.IsNullOrEmpty(steamId)
           && StatsManager.instance.playerUpgradeStamina.TryGetValue(steamId, out int count) ? count : 0;
    static float RoleEnergyBonus(Role? role, int upgrades)
        => role is Role.Healer or Role.Caster ? baseEnergy + 5 * upgrades : 0;
    /// <summary>
    /// With 2 upgrades, a Healer gets 2×baseEnergy + 30 and a Tank gets baseEnergy + 20.
    /// </summary>
    static float EnergyCap(PlayerAvatar player, Role role)
        => baseEnergy + 10 * StaminaUpgradeCount(SemiFunc.PlayerGetSteamID(player))
           + RoleEnergyBonus(role, StaminaUpgradeCount(SemiFunc.PlayerGetSteamID(player)));
    /// <summary>
    /// Returns 0 without a photonView, which the taunt marker scan treats as no owner id.
    /// </summary>
    static int ViewId(PlayerAvatar player) => player.photonView ? player.photonView.ViewID : 0;
}
}
