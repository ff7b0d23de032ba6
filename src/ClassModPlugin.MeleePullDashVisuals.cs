/*
 * Handles the melee dash and its visuals. It prices and starts the dash, then builds the scarlet
 * wake, the inward pull vortex and the knockdown shockwave at the landing point.
 * PlayMeleePullVisual adds a visual to meleePullDashes. UpdateMeleePullDashes then calls
 * DrawMeleePullDash on each visual every frame, and that method steps through three phases in
 * order: the trail along the route, the vortex until the impact time, and the impact ring with its
 * particles and light for 0.5 seconds. Removing a visual destroys its runtime mesh and its root
 * object. The held-body helpers at the top clear per-body records through scratch lists.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        private void ForgetDashHeldCollisionRestore(DashHeldState held)
        {
            // The entry is removed only when it is this exact record, so a newer record stored for
            // the same body is kept.
            if (dashHeldCollisionRestores.TryGetValue(held.Body, out var current) && ReferenceEquals(current, held))
                dashHeldCollisionRestores.Remove(held.Body);
        }

        private void ClearDashHeldCollisionModes()
        {
            // The values are copied into the scratch list before the loop. The restore calls can
            // then change dashHeldCollisionRestores without breaking an enumeration of that
            // dictionary.
            dashHeldCollisionScratch.Clear();
            dashHeldCollisionScratch.AddRange(dashHeldCollisionRestores.Values);
            foreach (var held in dashHeldCollisionScratch)
                RestoreDashHeldCollisionMode(held, true);
            // Emptied after the loop, so any entry the restore calls leave behind is still
            // dropped.
            dashHeldCollisionRestores.Clear();
            dashHeldCollisionScratch.Clear();
        }

        private void ClearDashHeldSpeeds()
        {
            // Same copy-then-iterate pattern as the collision restore, so ClearDashHeldSpeed can
            // change dashHeldSpeeds during the loop.
            dashHeldSpeedScratch.Clear();
            dashHeldSpeedScratch.AddRange(dashHeldSpeeds.Values);
            foreach (var held in dashHeldSpeedScratch)
                ClearDashHeldSpeed(held, null);
            dashHeldSpeedScratch.Clear();
        }

        private static int MeleeDashCost(int lastCost, double now, double resetAt)
        {
            // When the repeat window has passed, the cost resets to the base of 6. Written as
            // !(now < resetAt), the test also takes that branch when either value is NaN.
            if (!(now < resetAt))
                return 6;
            // Inside the window, each dash costs the previous cost times 6/5, rounded up: 6
            // becomes 8, then 10, 12 and 15. The math is done in long and capped at int.MaxValue
            // so that a large lastCost cannot overflow.
            return (int)Math.Min(int.MaxValue, (lastCost * 6L + 4L) / 5L);
        }

        private static Vector3 MeleeDashDirection(PlayerController player)
        {
            Vector3 input = new Vector3(SemiFunc.InputMovementX(), 0f, SemiFunc.InputMovementY());
            // An input of magnitude 0.01 or more counts as movement. The local input vector is
            // turned into world space by the player transform and is not normalized.
            if (input.sqrMagnitude >= .0001f)
                return player.transform.TransformDirection(input);
            // With no movement input, the flattened aim is used. If the aim points almost straight
            // up or down, the player's forward is used instead.
            Vector3 aim = LocalAim(player.playerAvatarScript);
            aim.y = 0f;
            return aim.sqrMagnitude >= .0001f ? aim : player.transform.forward;
        }

        private string UseMeleeDash(int actor, PlayerAvatar player, CombatState state, double now, float energy, Vector3 aim)
        {
            // While a dash is still moving or on cooldown, the call does nothing and returns null,
            // just as on success. Only refusals that the player should see return a message.
            if (now < state.DashMoveUntil || now < state.MeleeDashUntil)
                return null;
            // The cost comes from the escalation rule above, using the previous cost and the reset
            // time kept in the combat state.
            int cost = MeleeDashCost(state.LastMeleeDashCost, now, state.MeleeDashCostResetAt);
            if (energy < cost)
                return string.Format("돌진에 스테미나 {0} 필요", cost);
            int mapMask = DashMapMask();
            aim.y = 0f;
            // Aim is flattened before normalizing, so a purely vertical aim fails here and
            // produces the aim message.
            if (!TryNormalize(ref aim))
                return "돌진 방향을 조준해야 합니다.";
            Vector3 origin = player.transform.position;
            // A failed plan, or a route no longer than 0.04, becomes a two-point route from origin
            // to origin. The dash still runs its timing and effects, just in place.
            DashRoute route = PlanDash(origin, aim, mapMask, 8f, player) ?? new DashRoute(new[] { origin, origin }, false);
            if (route.Total <= 0.04f)
                route = new DashRoute(new[] { origin, origin }, false);
            // Motion lasts 0.16 s. The next melee dash is blocked for a further 0.5 s, so until
            // now + 0.66.
            state.DashMoveUntil = now + 0.16f;
            state.MeleeDashUntil = now + 0.16f + 0.5;
            state.LastMeleeDashCost = cost;
            // The cost and reset time are saved before the dash begins, so the next call within
            // MeleeDashRepeatWindow escalates from this cost.
            state.MeleeDashCostResetAt = now + MeleeDashRepeatWindow;
            OwnerEffect(actor, "energy", cost, default(Vector3));
            BeginMeleeDash(actor, player, state, route, mapMask, now);
            NotifyAbility(actor, AbilityHint.MeleeDash);
            return null;
        }

        private MeleePullDashImpact CreateMeleePullDashImpact(Transform parent)
        {
            var material = EffectHaloMaterial();
            // Returns null without the halo material. DrawMeleePullDash checks for a null impact
            // before updating it.
            if (!material) return null;
            int ringVertices = PullWaveProfile.Length;
            // The mesh holds two bands of rings: the leading wave and, after it, the trailing
            // shear. Each band has PullWaveSegments sectors of PullWaveProfile.Length vertices, so
            // vertexCount is twice ringCount.
            int ringCount = PullWaveSegments * ringVertices, vertexCount = ringCount * 2;
            var impact = new MeleePullDashImpact(vertexCount);
            var ignoredUv = new Vector2[impact.Vertices.Length];
            // Every UV is the texture centre, so the material samples one texel and the colour
            // comes from the vertex colours.
            for (int i = 0; i < ignoredUv.Length; i++) ignoredUv[i] = new Vector2(0.5f, 0.5f);
            // Each pair of neighbouring sectors is joined by ringVertices - 1 quads per band. Each
            // quad is two triangles, which is six indices.
            var indices = new int[PullWaveSegments * (ringVertices - 1) * 6 * 2];
            int offset = 0;
            int obstacleMask = DashMapMask();
            Vector3 hand = parent.position + parent.up * 0.19f;
            for (int segment = 0; segment < PullWaveSegments; segment++)
            {
                float angle = segment * (Mathf.PI * 2f / PullWaveSegments);
                Vector3 localDirection = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                // Fixed sine mixes of the sector angle give each sector a stable roughness, lift
                // and energy. The ring looks ragged but stays the same for the whole effect.
                float roughness = 0.045f * Mathf.Sin(angle * 5f + 0.9f)
                    + 0.036f * Mathf.Sin(angle * 11f - 0.75f) + 0.025f * Mathf.Sin(angle * 26f);
                float lift = Mathf.Max(0f, Mathf.Sin(angle * 5f + 1.36f)) *
                    (0.52f + 0.48f * Mathf.Sin(angle * 13f + .65f));
                float energy = Mathf.Clamp01(0.77f + 0.23f * Mathf.Cos(angle * 3f - 0.9f) +
                    0.11f * Mathf.Sin(angle * 19f));
                // A ray is cast from 0.19 above the landing node along each sector's direction.
                // Its hit distance clips that sector so the wave stops at walls; with no hit, the
                // full 3.48 is used.
                float distance = Physics.Raycast(hand, parent.TransformDirection(localDirection), out var hit,
                    3.48f, obstacleMask, QueryTriggerInteraction.Ignore) ? hit.distance : 3.48f;
                impact.Sectors[segment] = new PullWaveSector(localDirection, roughness, lift, energy, distance);
                for (int side = 0; side < 2; side++)
                {
                    int ring = side * ringCount + segment * ringVertices;
                    // The modulo wraps the last sector back to sector 0, which closes the ring.
                    int neighbor = side * ringCount + (segment + 1) % PullWaveSegments * ringVertices;
                    for (int stage = 0; stage < ringVertices - 1; stage++)
                    {
                        indices[offset++] = ring + stage;
                        indices[offset++] = ring + stage + 1;
                        indices[offset++] = neighbor + stage + 1;
                        indices[offset++] = ring + stage;
                        indices[offset++] = neighbor + stage + 1;
                        indices[offset++] = neighbor + stage;
                    }
                }
            }
            var mesh = impact.Mesh;
            // MarkDynamic is set because vertices and colours are rewritten every frame during the
            // impact.
            mesh.MarkDynamic();
            mesh.vertices = impact.Vertices;
            mesh.colors32 = impact.Colors;
            mesh.uv = ignoredUv;
            mesh.triangles = indices;
            // The bounds are fixed and large enough for the full wave, so they never need
            // recalculating after the per-frame vertex writes.
            mesh.bounds = new Bounds(Vector3.zero, new Vector3(7.2f, 0.8f, 7.2f));
            var child = MeleeNode(parent, "Knockdown front and fading ripple").gameObject;
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            impact.Renderer = child.AddComponent<MeshRenderer>();
            impact.Renderer.sharedMaterial = material;
            impact.Renderer.shadowCastingMode = ShadowCastingMode.Off;
            impact.Renderer.receiveShadows = false;
            // The renderer stays hidden until the first update with age zero or more, when the
            // burst fires.
            impact.Renderer.enabled = false;
            // The spark material falls back to the halo material when the authored one is missing.
            var spark = AuthoredVfxMaterial("rune-star", false) ?? material;
            impact.Sparks = NewSlashStreaks(parent, "Knockdown flying sparks", spark, PullWaveSegments);
            impact.Flare = NewSlashEmitter(parent, "Knockdown ignition flash", spark, 4, false);
            impact.Dust = NewSlashEmitter(parent, "Knockdown floor wisps",
                AuthoredVfxMaterial("meteor-ground-smoke", true), 18, true);
            impact.Flash = NewBuffLight(parent, "Knockdown red floor light", 3.15f);
            impact.Flash.transform.localPosition = Vector3.up * 0.22f;
            return impact;
        }

        private void UpdateMeleePullDashImpact(MeleePullDashImpact impact, float age)
        {
            // Negative ages mean the impact time has not arrived yet, so nothing is drawn or
            // emitted.
            if (age < 0f) return;
            if (!impact.Fired)
            {
                // The flag is set before emitting, so the one-off particle burst happens only
                // once.
                impact.Fired = true;
                impact.Renderer.enabled = true;
                EmitMeleePullDashImpact(impact, impact.Renderer.transform.parent);
            }
            // The main ring expands with a cubic ease-out over 0.29 s. At age 0.145, fast = 1 -
            // 0.5^3 = 0.875, so the radius is 87.5% of the way from 0.28 to PullWaveRadius.
            float fast = 1f - Mathf.Pow(1f - Mathf.Clamp01(age / 0.29f), 3f);
            float radius = Mathf.Lerp(0.28f, PullWaveRadius, fast);
            float fade = 1f - Mathf.SmoothStep(0f, 1f, (age - .055f) / 0.31f);
            // The shear band starts 0.068 s later and grows with a quadratic ease-out to 2.95 over
            // 0.36 s. It fades in over 0.048 s and out from 0.085 s after its start, and is drawn
            // at 21% alpha.
            float trailAge = Mathf.Max(0f, age - 0.068f);
            float shearProgress = 1f - Mathf.Pow(1f - Mathf.Clamp01(trailAge / 0.36f), 2f);
            float shearRadius = Mathf.Lerp(0.26f, 2.95f, shearProgress);
            float trailFade = Mathf.Clamp01(trailAge / 0.048f) *
                (1f - Mathf.SmoothStep(0f, 1f, (trailAge - 0.085f) / 0.32f));
            WriteMeleePullDashWave(impact, 0, radius, Mathf.Lerp(0.59f, 1.12f, fast), 1f, fade);
            // The second band is written from vertex ringCount onward, which matches the side 1
            // indices built at creation.
            WriteMeleePullDashWave(impact, PullWaveSegments * PullWaveProfile.Length, shearRadius,
                0.55f, .2f, trailFade * 0.21f);
            impact.Mesh.vertices = impact.Vertices;
            impact.Mesh.colors32 = impact.Colors;
            impact.Flash.color = PullWaveRed;
            // The floor light starts at intensity 2.8 and falls off quadratically to zero at age
            // 0.26.
            impact.Flash.intensity = 2.8f * Mathf.Pow(1f - Mathf.Clamp01(age / 0.26f), 2f);
        }

        private static void WriteMeleePullDashWave(MeleePullDashImpact impact, int vertex,
            float radius, float spread, float brightness, float alpha)
        {
            for (int segment = 0; segment < PullWaveSegments; segment++)
            {
                var sector = impact.Sectors[segment];
                // Roughness is scaled down for small radii and reaches full strength at radius
                // 0.667 and above, so the ring starts smooth.
                float wobble = sector.Roughness * Mathf.Clamp01(radius * 1.5f);
                // Lift is multiplied by alpha, so the raised parts flatten as the wave fades.
                float bodyLift = 0.26f * sector.Lift * brightness * alpha;
                foreach (var sample in PullWaveProfile)
                {
                    // The sample tuple's first item is a radial offset scaled by spread. Its
                    // second and third items are a base height and a lift weight, the fourth is an
                    // alpha factor, and the fifth is how far the colour moves toward white.
                    float distance = Mathf.Max(0.045f, radius + sample.Item1 * spread + wobble);
                    // Alpha is smoothed to zero over the last 0.15 before the sector's clear
                    // distance. Vertices are also clamped there, so a wave that hits a wall fades
                    // out instead of poking through it.
                    float clear = Mathf.SmoothStep(0f, 1f, (sector.ClearDistance - distance) / 0.15f);
                    float height = sample.Item2 + sample.Item3 * bodyLift;
                    impact.Vertices[vertex] = sector.Direction * Mathf.Min(distance, sector.ClearDistance) + Vector3.up * height;
                    Color color = Color.Lerp(PullWaveRed, SlashWhite, sample.Item5 * brightness * sector.Energy);
                    color.a = sample.Item4 * alpha * clear * sector.Energy;
                    impact.Colors[vertex++] = color;
                }
            }
        }

        private void EmitMeleePullDashImpact(MeleePullDashImpact impact, Transform floor)
        {
            Vector3 origin = floor.position + floor.up * 0.15f;
            if (impact.Flare)
            {
                // Two flare bursts are emitted: a larger red one and a smaller white one, both
                // rising from just above the floor.
                Emit(impact.Flare, origin, floor.up * 0.7f, PullWaveRed, 0.8f, 0.16f);
                Emit(impact.Flare, origin, floor.up * 0.35f, SlashWhite,
                    0.39f, 0.105f);
            }
            // Only every second sector emits, which halves the spark count.
            for (int segment = 0; segment < PullWaveSegments; segment += 2)
            {
                var sector = impact.Sectors[segment];
                Vector3 direction = floor.TransformDirection(sector.Direction);
                if (impact.Sparks && sector.ClearDistance > 0.38f)
                {
                    float emitter = MeleeVisualRange(0.15f, 0.27f);
                    float start = MeleeVisualRange(.22f, 0.36f);
                    // The spark speed is capped at (clear distance − start) divided by the last
                    // Emit argument. That product then cannot exceed the clear distance. For
                    // example, with clear 1.0, start 0.3 and a last argument of 0.2, the cap is
                    // 3.5.
                    float particleRange = Mathf.Min(MeleeVisualRange(5.1f, 10.6f),
                        (sector.ClearDistance - start) / emitter);
                    // With the step of 2, sectors at multiples of 14 get white sparks, other
                    // multiples of 6 get coral, and the rest get red.
                    Color color = segment % 14 == 0 ? SlashWhite
                        : segment % 6 == 0 ? SlashCoral : PullWaveRed;
                    Emit(impact.Sparks, origin + direction * start, direction * particleRange + floor.up *
                        MeleeVisualRange(-0.12f, 1.5f), color, MeleeVisualRange(0.027f, 0.058f), emitter);
                }
                // Floor wisps come only from sectors at multiples of 6 with at least 0.7 of clear
                // space. A sector is skipped when no ground is found within 0.22 of the sample
                // height.
                if (impact.Dust && segment % 6 == 0 && sector.ClearDistance >= 0.7f)
                {
                    Vector3 point = floor.position + direction * MeleeVisualRange(0.35f,
                        Mathf.Min(1.1f, sector.ClearDistance - 0.16f));
                    if (!MeteorTerrain.TryGroundEffectFloor(point, out var floorHit) ||
                        Mathf.Abs(floorHit.point.y - point.y) > .22f) continue;
                    Vector3 velocity = direction * MeleeVisualRange(0.9f, 1.8f) + floorHit.normal * MeleeVisualRange(.22f, 0.52f);
                    Emit(impact.Dust, floorHit.point + floorHit.normal * .055f, velocity,
                        new Color(0.59f, 0.25f, 0.2f, 0.34f), MeleeVisualRange(0.3f, 0.58f), MeleeVisualRange(0.29f, 0.48f));
                }
            }
        }

        private void ReleaseMeleePullDashImpact(MeleePullDashImpact impact)
        {
            // A runtime Mesh is not freed when its GameObject is destroyed, so it is destroyed
            // here explicitly.
            if (impact != null && impact.Mesh)
                UnityEngine.Object.Destroy(impact.Mesh);
        }

        private MeleePullDashTrail CreateMeleePullDashTrail(Transform parent, DashRoute route)
        {
            Transform root = MeleeNode(parent, "Scarlet dash wake");
            Vector3 landing = route.Points[0];
            // The trail's side axis is perpendicular to the flattened line from the first route
            // point to the last. A zero-length route gives a zero side vector, so the streaks have
            // no sideways offset.
            Vector3 forward = route.Points[route.Points.Length - 1] - landing;
            forward.y = 0f;
            Vector3 side = Vector3.Cross(Vector3.up, forward.normalized);
            float? footOffset;
            // The height of the first point above the floor is stored for the foot streaks. It is
            // null when no floor is found.
            if (!DashGround(landing, landing.y + .2f, DashMapMask(), out float floorY))
                footOffset = null;
            else
                footOffset = landing.y - floorY;
            var trail = new MeleePullDashTrail(root, route, side, footOffset);
            var haloMaterial = EffectHaloMaterial();
            var coreMaterial = MeleeSlashTraceMaterial() ?? haloMaterial;
            var ascend = new AnimationCurve(
                new Keyframe(0f, 0.05f), new Keyframe(0.32f, 0.29f),
                new Keyframe(0.73f, 1f), new Keyframe(1f, 0.07f));
            for (int i = 0; i < trail.Lines.Length; i++)
            {
                var streak = MeleePullDashStreaks[i];
                // Streaks whose seventh item is set are foot streaks. They are left out when no
                // floor was found, and their slot stays (null, null).
                if (streak.Item7 && !footOffset.HasValue) continue;
                LineRenderer core = null, glow = null;
                // Foot streaks get only a glow line. The other streaks also get a core line, and
                // their glow is 3.2 times the core width.
                if (!streak.Item7 && coreMaterial)
                {
                    core = NewEnergyLine(root, coreMaterial, streak.Item5);
                    core.sortingOrder = 2;
                    // The first two streaks get the fully hot shear colour, and the rest are
                    // blended 56% toward it.
                    var shearColor = Color.Lerp(MeleePullTrailRed, MeleePullTrailHotRed, i < 2 ? 1f : .56f);
                    SetEnergyGradient(core, ascend, MeleePullTrailRed, shearColor);
                }
                if (haloMaterial)
                {
                    glow = NewEnergyLine(root, haloMaterial, streak.Item7 ? streak.Item5 : streak.Item5 * 3.2f);
                    glow.sortingOrder = 1;
                    SetEnergyGradient(glow, ascend, MeleePullTrailRed, MeleePullTrailRed);
                }
                trail.Lines[i] = (core, glow);
            }
            return trail;
        }

        private void UpdateMeleePullDashTrail(MeleePullDashTrail trail, float progress, float sinceStop)
        {
            // After motion stops, the trail fades out over MeleePullDashTrailRelease seconds.
            float fade = 1f - Mathf.SmoothStep(0f, 1f, sinceStop / MeleePullDashTrailRelease);
            float centerDistance = Mathf.Clamp01(progress) * trail.Route.Total;
            float visibleFrom = centerDistance;
            // With a zero-length route, centerDistance is zero, so every streak stays hidden and
            // the division by Route.Total below is never reached.
            bool active = centerDistance > 0f && fade > 0.005f &&
                TryGetSlashBodyTrailSection(trail.Route, centerDistance, out visibleFrom);
            for (int streakIndex = 0; streakIndex < trail.Lines.Length; streakIndex++)
            {
                var line = trail.Lines[streakIndex];
                if (!line.Item1 && !line.Item2) continue;
                var streak = MeleePullDashStreaks[streakIndex];
                // Each streak's head lags the dash centre by the streak's third item. Its tail
                // length is the fourth item, shrinking to 64% as the trail fades, and is never
                // drawn behind visibleFrom.
                float age = centerDistance - streak.Item3;
                float from = Mathf.Max(visibleFrom,
                    age - streak.Item4 * Mathf.Lerp(0.64f, 1f, fade));
                float span = age - from;
                bool streakActive = active && span > 0.045f;
                if (line.Item1) line.Item1.enabled = streakActive;
                if (line.Item2) line.Item2.enabled = streakActive;
                if (!streakActive) continue;
                // Foot streaks subtract the stored foot offset, so their height is measured from
                // the floor and not from the route.
                float hand = streak.Item1 -
                    (streak.Item7 ? trail.FootOffset.GetValueOrDefault() : 0f);
                for (int i = 0; i < trail.Points.Length; i++)
                {
                    float t = i / (float)(trail.Points.Length - 1);
                    float distance = Mathf.Lerp(from, age, t);
                    Vector3 ground = trail.Route.Position(distance / trail.Route.Total);
                    // The sideways offset is 1.3 times the streak's offset at the tail and tapers
                    // to 0.69 times at the head.
                    ground += trail.Side * (streak.Item2 * Mathf.Lerp(1.3f, 0.69f, t));
                    ground.y += hand;
                    // Points are stored in the root's local space, which the energy lines use.
                    trail.Points[i] = trail.Root.InverseTransformPoint(ground);
                }
                float brightness = streak.Item7 ? 1f : 0.49f;
                // Alpha also ramps in as the visible span grows toward 0.34, so a newly started
                // streak does not pop in.
                float alpha = streak.Item6 * fade * Mathf.SmoothStep(0f, 1f, span / 0.34f);
                if (line.Item1) UpdateEnergyLine(line.Item1, trail.Points, alpha, 1f);
                if (line.Item2) UpdateEnergyLine(line.Item2, trail.Points, alpha * brightness, 1f);
            }
        }

        private void PlayMeleePullVisual(DashRoute route, int ownerActor)
        {
            if (!EnsureMeleeVisualMaterial()) return;
            var root = new GameObject("Melee dash wake, pull and knockdown");
            root.transform.position = route.Points[0];
            var visual = new MeleePullDashVisual(root, route,
                CreateMeleePullDashTrail(root.transform, route), CombatStamp, ownerActor);
            // The landing is placed at once unless the route ends in a fatal fall, or a scheduled
            // pull has not arrived yet. In that case UpdateMeleePullLanding or DrawMeleePullDash
            // places it later.
            if (!route.FatalFall && (route.PullTiming == null ||
                route.PullTiming.CastId <= 0 || route.PullTiming.Arrived))
                ConfigureMeleePullLanding(visual);
            meleePullDashes.Add(visual);
        }

        private void UpdateMeleePullLanding(DashRoute route)
        {
            // Every live visual on the same route gets its landing reconfigured. Visuals whose
            // root was destroyed are skipped, and so is every visual when the route ends in a
            // fatal fall.
            foreach (var visual in meleePullDashes)
            {
                if (visual.Route != route || !visual.Root || route.FatalFall) continue;
                ConfigureMeleePullLanding(visual);
            }
        }

        private void ConfigureMeleePullLanding(MeleePullDashVisual visual)
        {
            DashRoute route = visual.Route;
            Vector3 landing = route.Points[route.Points.Length - 1];
            // The landing snaps to a floor found within 1.2 of it. The surface normal is used only
            // when the ground-effect floor is within 0.3; otherwise the effects stay upright.
            if (DashGround(landing, landing.y + .2f, DashMapMask(),
                out float floorY) && Math.Abs(landing.y - floorY) <= 1.2f)
                landing.y = floorY;
            Vector3 normal = Vector3.up;
            if (MeteorTerrain.TryGroundEffectFloor(landing, out var floor) &&
                Math.Abs(landing.y - floor.point.y) < 0.3f) normal = floor.normal;
            var parent = visual.Landing;
            // The landing node is created once and then only moved, so repeated calls do not add
            // more nodes.
            if (!parent) parent = visual.Landing = MeleeNode(visual.Root.transform, "Melee dash landing floor");
            parent.SetPositionAndRotation(landing + normal * 0.025f, Quaternion.FromToRotation(Vector3.up, normal));
            // The vortex is created only if none exists and the knockdown has not played, so a
            // late reconfigure never brings it back.
            if (visual.Vortex == null && !visual.KnockdownPlayed)
                visual.Vortex = CreateMeleePullDashVortex(parent);
        }

        private void UpdateMeleePullDashes()
        {
            if (meleePullDashes.Count == 0) return;
            float now = Time.time;
            bool available = CombatAvailable;
            int scene = (int)SceneManager.GetActiveScene().handle;
            string stamp = CombatStamp;
            // The loop runs backward so RemoveAt does not skip the next visual.
            for (int i = meleePullDashes.Count - 1; i >= 0; i--)
            {
                var visual = meleePullDashes[i];
                var timing = visual.Route.PullTiming;
                // An unscheduled visual lasts 1.66 s. A scheduled one that has arrived with a
                // finite impact time lasts until 1 s after impact. A scheduled one still waiting
                // lasts 2 s longer than the unscheduled limit, so 3.66 s.
                float visualEnd = visual.Started + 1.66f;
                if (timing != null && timing.CastId > 0)
                {
                    visualEnd = timing.Arrived && float.IsFinite(timing.ImpactAt)
                        ? timing.ImpactAt + 0.5f + 0.5f
                        : visual.Started + 1.66f + 2f;
                }
                // A visual is dropped when combat becomes unavailable, its root is gone, or the
                // scene or combat stamp has changed. It is also dropped when its pull is
                // cancelled, its time runs out, or drawing reports it has finished.
                if (!available || !visual.Root || visual.Scene != scene || visual.Stamp != stamp ||
                    (timing != null && timing.Cancelled) || now >= visualEnd ||
                    !DrawMeleePullDash(visual, now))
                {
                    RemoveMeleePullDash(visual);
                    meleePullDashes.RemoveAt(i);
                }
            }
        }

        private bool DrawMeleePullDash(MeleePullDashVisual visual, float now)
        {
            DashRoute route = visual.Route;
            MeleePullTiming timing = route.PullTiming;
            bool scheduled = timing != null && timing.CastId > 0;
            bool launchPending = scheduled && !timing.Arrived;
            bool motionStarted = route.MotionProgress >= 0f;
            // Progress is 1 once a scheduled pull has arrived. Otherwise it follows the route's
            // own motion progress when that has started. Failing both, it is estimated over the
            // 0.16 s dash time, from the shared clock for scheduled pulls or from the visual's
            // start time.
            float progress = scheduled && !launchPending ? 1f
                : motionStarted ? route.MotionProgress
                : Mathf.Clamp01((scheduled ? (float)(Now - timing.StartedAt) : now - visual.Started) / 0.16f);
            // The stop time is infinite while a launch is pending or the motion is still running,
            // which keeps the trail at full strength until the stop.
            float motionCompletedAt = launchPending ? float.PositiveInfinity
                : scheduled ? route.MotionCompletedAt
                : !motionStarted ? visual.Started + 0.16f
                    : progress >= 1f ? route.MotionCompletedAt : float.PositiveInfinity;
            float sinceStop = Mathf.Max(0f, now - motionCompletedAt);
            UpdateMeleePullDashTrail(visual.Trail, progress, sinceStop);
            // While waiting for arrival, only the trail is drawn and the visual is kept.
            if (launchPending) return true;
            if (scheduled && !route.FatalFall && !visual.Landing) ConfigureMeleePullLanding(visual);
            // Without a landing, as after a fatal fall, the visual lives only until its trail has
            // faded.
            if (!visual.Landing) return sinceStop < MeleePullDashTrailRelease;
            // The pull never starts before the motion stops, and the impact never comes before the
            // pull. Without timing data, the impact comes 0.5 s after the pull.
            float pullAt = Mathf.Max(motionCompletedAt, timing != null ? timing.PullAt : motionCompletedAt);
            float impactAt = Mathf.Max(pullAt, timing != null ? timing.ImpactAt : pullAt + 0.5f);
            if (now < pullAt)
                return true;
            float pullAge = now - pullAt;
            float impactPast = now - impactAt;
            if (visual.Vortex != null)
            {
                // The pull sound plays once, and only if the impact has not already passed.
                if (!visual.PullPlayed && impactPast < 0f)
                {
                    visual.PullPlayed = true;
                    PlayClassCue(ClassEffect.MeleePullAir, visual.Landing.position, true, visual.OwnerActor);
                }
                // The vortex builds over 0.5 s and fades during the last 30% of that time. For
                // example, at a pull age of 0.425 the value fast is 0.85, which is halfway through
                // the fade.
                float fast = Mathf.Clamp01(pullAge / 0.5f);
                float fade = impactPast < 0f ?
                    (1f - Mathf.SmoothStep(0f, 1f, (fast - 0.7f) / 0.3f)) : 0f;
                UpdateMeleePullDashVortex(visual.Vortex, fast, fade);
                // Once impact arrives, the vortex gets one last update at zero fade and is then
                // dropped. Its lines stay under the root until the root is removed.
                if (impactPast >= 0f)
                    visual.Vortex = null;
            }
            if (impactPast < 0f) return true;
            // The knockdown lasts 0.5 s after impact. Returning false then makes
            // UpdateMeleePullDashes remove the visual.
            if (impactPast >= 0.5f) return false;
            if (!visual.KnockdownPlayed)
            {
                visual.KnockdownPlayed = true;
                // The impact is built once, at the first frame after impact time. A null result
                // (no halo material) only skips the ring.
                visual.Impact = CreateMeleePullDashImpact(visual.Landing);
                PlayClassCue(ClassEffect.MeleePullThud, visual.Landing.position, true, visual.OwnerActor);
            }
            if (visual.Impact != null) UpdateMeleePullDashImpact(visual.Impact, impactPast);
            return true;
        }

        private void RemoveMeleePullDash(MeleePullDashVisual visual)
        {
            if (visual.Impact != null)
                ReleaseMeleePullDashImpact(visual.Impact);
            if (visual.Root)
                RemoveMeleeRoot(visual.Root);
        }

        private void ClearMeleePullDashes()
        {
            foreach (var visual in meleePullDashes)
                RemoveMeleePullDash(visual);
            meleePullDashes.Clear();
        }

        private MeleePullDashVortex CreateMeleePullDashVortex(Transform parent)
        {
            Material coreMaterial = MeleeSlashTraceMaterial();
            var flowMaterial = meleeVisualMaterial;
            var haloMaterial = EffectHaloMaterial();
            // With no usable material, an empty vortex is returned so callers still get a non-null
            // object.
            if (!coreMaterial && !flowMaterial && !haloMaterial) return new MeleePullDashVortex(Array.Empty<PullVortexStroke>());
            // The activation curve rises to full strength at 0.81 along the line and drops back to
            // zero at the tip.
            var meleeActivation = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.2f, 0.23f),
                new Keyframe(0.63f, .92f), new Keyframe(0.81f, 1f),
                new Keyframe(1f, 0f));
            var meleeRed = new Color(1f, 0.025f, 0.065f);
            var meleeTip = new Color(1f, 0.245f, 0.205f);
            PullVortexStroke Stroke(float angle, float arc, float radius, float height, float delay,
                float width, float gain, Color tip)
            {
                // The stroke uses the first material present, in the order trace, flow, halo.
                var whorl = coreMaterial ?? flowMaterial ?? haloMaterial;
                LineRenderer core = NewEnergyLine(parent, whorl, width), glow = null;
                core.gameObject.name = "Inward scarlet streak";
                core.textureMode = LineTextureMode.Stretch;
                core.sortingOrder = 3;
                SetEnergyGradient(core, meleeActivation, meleeRed, tip);
                // Only strokes at least 0.035 wide get a glow. With the halo material present,
                // that is the first six of the nine strokes below.
                if (haloMaterial && width >= 0.035f)
                {
                    glow = NewEnergyLine(parent, haloMaterial, width * 3.4f);
                    glow.gameObject.name = "Inward scarlet glow";
                    glow.sortingOrder = 2;
                    SetEnergyGradient(glow, meleeActivation, meleeRed, Color.Lerp(meleeRed, meleeTip, 0.35f));
                }
                return new PullVortexStroke(core, glow, angle, arc, radius, height, delay, gain);
            }
            var heatStart = new Color(1f, 0.69f, 0.61f);
            // Each stroke takes, in order: angle, arc, radius, height, delay, width, gain and tip
            // colour. These values are passed unchanged to PullVortexStroke.
            var strokes = new[] {
                Stroke(0.34f, 2.61f, 0.98f, .22f, 0f, 0.095f, 1f, heatStart),
                Stroke(2.76f, 2.3f, 0.85f, 0.54f, 0.025f, 0.075f, 0.93f, heatStart),
                Stroke(4.36f, 1.98f, 0.96f, 1.07f, 0.085f, 0.069f, 0.93f, meleeTip),
                Stroke(1.87f, 2.04f, 0.8f, 0.89f, 0.062f, 0.047f, 0.85f, meleeTip),
                Stroke(5.05f, 1.77f, 0.83f, 0.34f, 0.04f, 0.043f, 0.8f, meleeTip),
                Stroke(3.61f, 1.83f, 1.02f, .65f, 0.115f, 0.036f, 0.7f, meleeTip),
                Stroke(0.07f, 1.4f, 0.93f, 0.51f, 0.107f, 0.025f, 0.73f, heatStart),
                Stroke(2.25f, 1.69f, 0.93f, 1.18f, 0.139f, 0.023f, 0.72f, meleeTip),
                Stroke(5.83f, 1.29f, 1.02f, .18f, 0.129f,
                    0.022f, .65f, meleeTip),
            };
            return new MeleePullDashVortex(strokes);
        }
    }
}
