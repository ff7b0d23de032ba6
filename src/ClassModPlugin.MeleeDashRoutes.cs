/*
 * Plans a melee dash across terrain by stepping along a flattened aim and probing the floor at
 * each step. Along the way it bisects toward ledges, drops onto lower floors, climbs steps, clips
 * at walls and ends in a fatal drop where nothing lies below. A planned route is applied locally,
 * flattened into a float array and raised as a reliable event to other clients, who validate it
 * and apply it the same way. UpdateDashMotion then moves the local controller along the route on
 * each call until its timer runs out, and pull routes are timed from their cast start. The rest of
 * the file draws fire dart flights: a per-frame coroutine moves the dart, redraws helical wake
 * ribbons, emits sparks and flickers a light, with a cached dark ribbon material and an impact
 * sigil.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// Returns null when no route of at least two points can be built. The loop stops once the
        /// list reaches 159 points, so the route stays near the receiver's 160-point limit.
        /// </summary>
        private static DashRoute PlanDash(Vector3 start, Vector3 aim, int mask,
            float distance = 4f, PlayerAvatar player = null)
        {
            // The start must stand within 1.2 of a floor found under start.y + 0.2. Otherwise the
            // dash is refused.
            if (!DashGround(start, start.y + .2f, mask, out float startGround) ||
                Mathf.Abs(start.y - startGround) > 1.2f) return null;
            // This height above the floor is kept at every step, so the body follows the terrain.
            // For example, start.y 1.0 over floor 0.1 gives 0.9, and a later floor at 0.3 puts
            // that point at 1.2.
            float eyeClearance = start.y - startGround;
            DashBody body = DashBodyFor(player, start, eyeClearance);
            List<Vector3> points = new() { start };
            Vector3 current = start;
            float traveled = 0f, airborneUntil = 0f;
            while (traveled < distance && points.Count < 159)
            {
                // The last step is shortened so that traveled lands exactly on distance.
                float step = Mathf.Min(DashStep, distance - traveled), nextDistance = traveled + step;
                Vector3 next = start + aim * nextDistance;
                // The probe is capped at the higher of the current floor and the floor under the
                // current point, so ledges overhead are not read as ground.
                float maximumGround = Mathf.Max(startGround, current.y - eyeClearance);
                // Missing ground, or a floor more than 0.36 below the current one, is treated as
                // an edge instead of a walkable slope.
                if (!DashGround(next, maximumGround, mask, out float nextGround) ||
                    startGround - nextGround > 0.36f)
                {
                    float safe = traveled, outside = nextDistance;
                    // Seven halvings narrow the gap between the last good distance and the failing
                    // one to 1/128 of a step. For a 0.25 step that is about 0.002.
                    for (int i = 0; i < 7; i++)
                    {
                        float test = (safe + outside) * 0.5f;
                        if (DashGround(start + aim * test, maximumGround, mask, out float safeGround) &&
                            startGround - safeGround <= 0.36f) safe = test;
                        else outside = test;
                    }
                    // Checks for a wall between the current point and the failing distance before
                    // treating the gap as a ledge.
                    bool blocked = DashBlocked(current, aim, outside - traveled, mask, body, out float blockedAt,
                        out RaycastHit wall);
                    Vector3 edge = start + aim * outside;
                    // The edge point keeps the current height, so the route runs level out to the
                    // lip.
                    edge.y = current.y;
                    if (blocked || !DashGround(edge, maximumGround, mask, out float edgeGround))
                    {
                        // Only an unblocked edge with nothing below becomes a fatal fall, ending
                        // on a point 2.4 below the lip.
                        if (!blocked && DashFallsIntoVoid(edge, maximumGround, mask))
                        {
                            points.Add(edge);
                            points.Add(edge + Vector3.down * 2.4f);
                            return new DashRoute(points.ToArray(), true);
                        }
                        // Clips at the nearer of the wall hit and the last safe distance, both
                        // measured from the current point.
                        float clippedAt = Mathf.Min(blockedAt, safe - traveled);
                        // The negated comparison also stops on NaN. A clip too short to matter
                        // adds no point.
                        if (!(clippedAt > DashHeightEpsilon)) break;
                        points.Add(current + aim * clippedAt);
                        break;
                    }
                    current = edge;
                    points.Add(current);
                    // Continue eye-high over the edge, supported by the
                    // floor the leap is about to meet.
                    current.y = edgeGround + eyeClearance;
                    points.Add(current);
                    // Skips ahead to the edge and measures later drops from the lower floor. This
                    // keeps the 0.36 limit relative to the new ground.
                    traveled = outside;
                    startGround = edgeGround;
                    continue;
                }
                // A floor that rises more than about 0.3 above the probe cap ends the route.
                if (nextGround - maximumGround > 0.3001f) break;
                float nextY = nextGround + eyeClearance;
                // Until the landing delay from a step-up has passed, the height may not sink below
                // the current point.
                if (nextDistance < airborneUntil) nextY = Mathf.Max(nextY, current.y);
                // Raises the body to the target height. If the lift is blocked, the route ends at
                // the current point.
                if (!DashLift(current, nextY - current.y, mask, body,
                        out Vector3 floorAfterCornerLift)) break;
                // The wall test starts from the lifted position, so a climb already made is not
                // counted as an obstacle.
                if (DashBlocked(floorAfterCornerLift, aim, step, mask, body, out float wallAt, out RaycastHit ceiling))
                {
                    // TryDashStep tries to hop onto the obstacle. When it succeeds, the apex is
                    // added only if it is above the current height, followed by the landing point.
                    if (TryDashStep(floorAfterCornerLift, aim, startGround, eyeClearance, distance - traveled,
                            step, ceiling, mask, body, out Vector3 jumpApex,
                            out Vector3 afterStep, out float stepAt,
                            out float stepFloor, out float landingDelay))
                    {
                        if (jumpApex.y > current.y + DashHeightEpsilon)
                            points.Add(jumpApex);
                        points.Add(afterStep);
                        current = afterStep;
                        startGround = stepFloor;
                        // The landing window is measured from the distance before the hop, so it
                        // must be set before traveled advances.
                        airborneUntil = traveled + landingDelay;
                        traveled += stepAt;
                        continue;
                    }
                    // When the obstacle can't be climbed, the route ends at the wall. The lift
                    // point is kept first if it rose.
                    if (!(wallAt > DashHeightEpsilon)) break;
                    if (floorAfterCornerLift.y > current.y + DashHeightEpsilon) points.Add(floorAfterCornerLift);
                    points.Add(floorAfterCornerLift + aim * wallAt);
                    break;
                }
                if (floorAfterCornerLift.y > current.y + DashHeightEpsilon) points.Add(floorAfterCornerLift);
                // The step end uses the planar aim position at the higher of the target height and
                // the lifted height.
                Vector3 requestedEnd = new(start.x + aim.x * nextDistance,
                    Mathf.Max(nextY, floorAfterCornerLift.y),
                    start.z + aim.z * nextDistance);
                // The end drops back to the floor-following height whenever the body fits there.
                // This stops a corner lift from leaving the route floating.
                if (nextY < floorAfterCornerLift.y &&
                    DashPoseClear(new Vector3(requestedEnd.x, nextY, requestedEnd.z), mask, body))
                    requestedEnd.y = nextY;
                points.Add(requestedEnd);
                current = requestedEnd;
                startGround = nextGround;
                traveled = nextDistance;
            }
            // A route needs at least two points.
            return points.Count > 1 ? new DashRoute(points.ToArray(), false) : null;
        }

        /// <summary>
        /// Returns null on success with route set, or a message with route null. The aim is
        /// flattened and normalized in place, so the caller sees the adjusted direction.
        /// </summary>
        private static string PlanMeleeDashRoute(PlayerAvatar player, ref Vector3 aim, int mapMask,
            float distance, out DashRoute route)
        {
            route = null;
            aim.y = 0f;
            if (!TryNormalize(ref aim)) return "돌진 방향을 조준해야 합니다.";
            route = PlanDash(player.transform.position, aim, mapMask, distance, player);
            return route != null ? null : "돌진할 수 있는 경로 없음";
        }

        /// <summary>
        /// Applies the route locally before sending it, so the caster does not wait on the network.
        /// Outside a room nothing is sent.
        /// </summary>
        private void PublishDashRoute(int actor, DashRoute route, bool pull = false)
        {
            ApplyDashRoute(actor, route, pull);
            if (room == null) return;
            // Each point is sent as three floats in x, y, z order. For example, 4 points become 12
            // values.
            float[] values = new float[route.Points.Length * 3];
            for (int i = 0; i < route.Points.Length; i++)
            {
                Vector3 point = route.Points[i];
                values[i * 3] = point.x;
                values[i * 3 + 1] = point.y;
                values[i * 3 + 2] = point.z;
            }
            // Pull payloads add a true flag, the cast id (0 when untimed) and the start time (Now
            // when untimed) after the fatal-fall flag.
            object[] payload = pull
                ? new object[] { Protocol, "dash-route", actor, values, CombatStamp, route.FatalFall, true,
                    route.PullTiming?.CastId ?? 0, route.PullTiming?.StartedAt ?? Now }
                : new object[] { Protocol, "dash-route", actor, values, CombatStamp, route.FatalFall };
            PhotonNetwork.RaiseEvent(173, payload,
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }
        private void ReceiveDashRoute(int actor, float[] data, bool fatalFall, bool pull,
            int castId = 0, double startedAt = 0)
        {
            // Rejects fewer than 2 points, more than 160 points, or a length not divisible by 3.
            // For example, 7 floats are dropped.
            if (data.Length < 6 || data.Length > 160 * 3 || data.Length % 3 != 0) return;
            // Timed routes must be pull routes, with a finite start time no more than 1 ahead of
            // Now and at most 3 old, and not older than a route already registered.
            if (castId > 0 && (!pull || !double.IsFinite(startedAt) || startedAt > Now + 1d ||
                Now - startedAt > 3d || IsOldMeleeDashRoute(actor, castId, startedAt))) return;
            Vector3[] points = new Vector3[data.Length / 3];
            for (int i = 0; i < points.Length; i++)
            {
                points[i] = new Vector3(data[i * 3], data[i * 3 + 1], data[i * 3 + 2]);
                // Squaring rejects NaN, infinities and coordinates large enough to overflow.
                if (!float.IsFinite(points[i].sqrMagnitude)) return;
            }
            DashRoute route = new(points, fatalFall);
            // Timing is attached only to pull routes carrying a cast id.
            if (pull && castId > 0) route.PullTiming = new MeleePullTiming { CastId = castId, StartedAt = startedAt };
            ApplyDashRoute(actor, route, pull);
        }
        private void ApplyDashRoute(int actor, DashRoute route, bool pull)
        {
            // Slash dashes start after 0.4. Pulls start at once.
            float launchDelay = pull ? 0f : 0.4f;
            if (pull && route.PullTiming?.CastId > 0) RegisterMeleeDashRoute(actor, route);
            if (actor == LocalActor && PlayerController.instance && Alive(PlayerController.instance.playerAvatarScript))
            {
                // Collisions changed by an earlier dash are restored before the new route takes
                // over.
                RestoreDashCollisions();
                localDashRoute = route;
                localDashLaunchAt = Time.time + launchDelay;
                // The whole dash lasts 0.16. UpdateDashMotion derives the route fraction from this
                // timer.
                dashTimer = 0.16f;
                localDashPrepared = false;
                localDashContactFraction = 1f;
                if (pull && route.PullTiming?.CastId > 0)
                {
                    PlayerAvatar player = PlayerController.instance.playerAvatarScript;
                    Vector3 position = player.transform.position;
                    DashGround(position, position.y + .2f, DashMapMask(), out float ground);
                    // For timed pulls, the body shape is rebuilt from the current position and its
                    // height above the floor.
                    localDashBody = DashBodyFor(player, position, position.y - ground);
                }
                route.MotionProgress = 0f;
            }
            if (pull && actor == LocalActor)
                localMeleeDashUntil = Time.time + 0.16f + 0.5f;
            // Every client plays the visual, including clients that do not move the player.
            if (pull) PlayMeleePullVisual(route, actor);
            else PlayMeleeSlash(route, FindActor(actor));
        }
        private void UpdateDashMotion()
        {
            DashRoute route = localDashRoute;
            if (route == null) return;
            PlayerController controller = PlayerController.instance;
            // A timed pull that has not arrived is dropped once cancelled or more than 2 after its
            // cast start.
            if (route.PullTiming is { CastId: > 0, Arrived: false } && (route.PullTiming.Cancelled ||
                Now - route.PullTiming.StartedAt > 2d))
            {
                route.PullTiming.Cancelled = true;
                ResetDashMotion();
                return;
            }
            // Any lost precondition ends the dash, including a timer already at zero.
            if (dashTimer <= 0f || !CombatAvailable || !controller ||
                !Alive(controller.playerAvatarScript) || LocalRole.GetValueOrDefault() != Role.Melee)
            {
                ResetDashMotion();
                return;
            }
            // Before launch the timer stays at 0.16, so the fraction is 0 and the player is held
            // at the route start.
            if (Time.time >= localDashLaunchAt)
            {
                PredictMeleeDashControl(route);
                // Collision changes are made once per route, on the first launched call.
                if (!localDashPrepared)
                {
                    PrepareDashCollisions(controller);
                    localDashPrepared = true;
                }
                // Timed pulls derive the remaining time from the cast start. For example, 0.08
                // elapsed leaves 0.08 and gives a fraction of 0.5. Other dashes count down by the
                // fixed timestep.
                dashTimer = route.PullTiming is { CastId: > 0 }
                    ? 0.16f * (1f - Mathf.Clamp01((float)((Now - route.PullTiming.StartedAt) / 0.16f)))
                    : Mathf.Max(0f, dashTimer - Time.fixedDeltaTime);
            }
            float fraction = 1f - dashTimer / 0.16f;
            // On non-authority clients, the first contact found caps the fraction.
            if (!IsAuthority && route.PullTiming is { CastId: > 0, Arrived: false })
            {
                // Contact is probed only until one has been found.
                if (localDashContactFraction >= 1f && TryMeleeDashContact(route, localDashBody,
                        Mathf.Clamp01(route.MotionProgress), fraction, out float contact, out _))
                    localDashContactFraction = contact;
                fraction = Mathf.Min(fraction, localDashContactFraction);
                if (localDashContactFraction < 1f)
                    dashTimer = Mathf.Max(.0001f, dashTimer);
            }
            Vector3 pose = route.Position(fraction);
            Rigidbody body = ControllerBody(controller);
            if (body)
            {
                // Clearing velocity on a dynamic body keeps physics from adding motion on top of
                // the placed pose.
                if (!body.isKinematic) body.linearVelocity = Vector3.zero;
                body.position = pose;
            }
            controller.transform.position = pose;
            // Rigidbody, controller and avatar transforms are all set to the same pose so none of
            // them lags.
            controller.playerAvatarScript.transform.position = pose;
            route.RecordMotion(fraction);
            // A fatal route kills the player only when it completes. Timed pulls are exempt.
            if (dashTimer <= 0f && route.FatalFall)
            {
                if (route.PullTiming?.CastId > 0) return;
                controller.playerAvatarScript.PlayerDeath(-1);
            }
        }
        /// <summary>
        /// Puts the dash fields back to the idle values that ApplyDashRoute starts from.
        /// </summary>
        private void ResetDashMotion()
        {
            RestoreDashCollisions();
            localDashRoute = null;
            dashTimer = 0f;
            localDashPrepared = false;
            localDashContactFraction = 1f;
        }

        private FireballVisual NewFireballVisual(Transform parent, bool dark)
        {
            Material flame = FireballMaterial(dark);
            // Returns null when no flame material is available.
            return flame ? new FireballVisual(parent, flame) : null;
        }
        private static Color32 FireHeatColor(float heat, bool dark = false)
        {
            if (dark) return DarkHeatColor(heat);
            Color32[] colors = FireHeatColors;
            // Spreads heat across the palette. With 5 colors, heat 0.6 gives at = 2.4, which
            // blends colors 2 and 3 at 0.4. Heat 1 clamps lower to 3 with weight 1, giving the
            // last color. The palette needs at least two entries.
            float at = Mathf.Clamp01(heat) * (colors.Length - 1);
            int lower = Mathf.Min((int)at, colors.Length - 2);
            return Color32.Lerp(colors[lower], colors[lower + 1], at - lower);
        }

        private IEnumerator ShowFireDartFlight(int id, GameObject root, FireDartVisual dart, ParticleSystem sparks,
            Vector3 origin, Vector3 aim, double started, PlayerAvatar caster, PhysGrabObject medium, bool dark)
        {
            Scene originalScene = SceneManager.GetActiveScene();
            // The scene handle is stored so the loop stops once the active scene changes.
            int sceneHandle = (int)originalScene.handle;
            (Vector3 start, Vector3 axis, float travel, float lead) =
                FireVisualLine(2, origin, aim, caster, medium);
            Vector3 direction = axis.normalized;
            // Age is measured from the shared start time, so late viewers join the flight in
            // progress. The sigil only appears early in the flight and when the lead is over 0.4.
            float age = Mathf.Max(0f, (float)(Now - started));
            if (age < .56f && lead > 0.4f)
                StartCoroutine(ShowFireDartSigil(start + axis * (lead * 0.86f), -direction,
                    age, lead * 0.38f, false, dark));
            FireDartAxes(direction, out Vector3 _, out Vector3 up);
            root.transform.rotation = Quaternion.LookRotation(direction, up);
            var wake = NewFireFlightWake(root.transform, 0.028f, dark);
            // A single 55-point buffer is reused for every lane and every frame.
            Vector3[] points = new Vector3[55];
            Light trail = NewFireDartLight(root, 5.2f, dark);
            trail.renderMode = LightRenderMode.ForcePixel;
            spellFogLights.Add(trail);
            float nextSparks = 0f;
            for (float duration = FireFlightDuration(2); root && CombatAvailable &&
                 SceneManager.GetActiveScene().handle == (SceneHandle)sceneHandle; )
            {
                float t = Mathf.Max(0f, (float)(Now - started));
                // The loop runs for 0.12 past the flight duration before ending.
                if (t > duration + 0.12f) break;
                float behind = FireVisualDepth(2, t, travel, lead);
                root.transform.position = start + axis * behind;
                // The wake grows from 1.42 to 2.48 over about 0.38 (t times 2.65 reaches 1), and
                // never exceeds 0.69 of the travelled depth.
                float wakeLength = Mathf.Min(behind * 0.69f, Mathf.Lerp(1.42f, 2.48f, t * 2.65f));
                float radius = Mathf.Min(behind * 0.9f, Mathf.Lerp(0.64f, 0.94f, behind / 3.4f));
                dart?.Animate(wakeLength, radius, t);
                DrawFireFlightWake(wake, points, t, behind, wakeLength, radius, false, dark);
                EmitFireFlightSparks(sparks, root.transform, t, Mathf.Min(behind * 0.42f, wakeLength * 0.38f),
                    radius * 0.34f, false, dark, ref nextSparks);
                // Flickers around 3.1 by plus or minus 0.2. Dark darts are scaled to 0.62.
                trail.intensity = (3.1f + 0.2f * Mathf.Sin(t * 35f)) * (dark ? 0.62f : 1f);
                yield return null;
            }
            // The flight is stopped only if the entry under this id still holds this root. This
            // leaves a newer flight with the same id running.
            if (spellFlights.TryGetValue(id, out var fallback) && (object)fallback.Item1 == root) StopFireFlight(id, false);
        }

        private Material DarkProjectileRibbonMaterial()
        {
            // Built once and then reused from the cached field.
            if (darkProjectileRibbonMaterial) return darkProjectileRibbonMaterial;
            Shader shader = RuneAlphaShader();
            if (!shader) return null;
            Color32[] pixels = new Color32[128];
            for (int i = 0; i < 64; i++)
            {
                // Account for the half-texel centers at both UV edges.
                float normalized = Mathf.Abs((2 * i + 1) / 64f - 1f);
                // Alpha stays full up to 0.72 of the half width, then fades smoothly to zero at
                // 0.96.
                float outside = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.72f, 0.96f, normalized));
                Color32 pixel = new((byte)255, (byte)255, (byte)255, (byte)Mathf.RoundToInt(255 * (1f - outside)));
                // Both columns of a row get the same pixel, so only the cross section varies.
                pixels[2 * i] = pixels[2 * i + 1] = pixel;
            }
            darkProjectileRibbonTexture = new Texture2D(2, 64, TextureFormat.RGBA32, false)
            {
                name = "Dark projectile ribbon cross section",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            darkProjectileRibbonTexture.SetPixels32(pixels);
            // Uploads the pixels and drops the CPU copy, so the texture cannot be edited
            // afterwards.
            darkProjectileRibbonTexture.Apply(false, true);
            darkProjectileRibbonMaterial = new Material(shader) { mainTexture = darkProjectileRibbonTexture };
            return darkProjectileRibbonMaterial;
        }
        private static void SetDarkProjectileRibbon(LineRenderer line, AnimationCurve taper, float glint)
        {
            line.widthCurve = taper;
            Color32 lightEdge = new(151, 18, 255, 255), emberEdge = new(106, 13, 237, 255);
            Color32 lightCoil = new(211, 103, 255, 255), glintColor = new(251, 238, 255, 255);
            Gradient color = new();
            // Color keys sit around the glint point. For the glint values used, 0.46 to 0.68, the
            // keys span 0.33 to 0.83 and stay in order inside 0 to 1.
            color.SetKeys(new[]
            {
                new GradientColorKey(emberEdge, 0f), new GradientColorKey(lightEdge, glint - 0.13f),
                new GradientColorKey(lightCoil, glint - 0.038f), new GradientColorKey(glintColor, glint),
                new GradientColorKey(lightCoil, glint + 0.038f), new GradientColorKey(lightEdge, glint + 0.15f),
                new GradientColorKey(emberEdge, 1f)
            }, new[]
            {
                new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.54f, 0.29f), new GradientAlphaKey(1f, glint),
                new GradientAlphaKey(0.66f, 0.87f), new GradientAlphaKey(0f, 1f)
            });
            line.colorGradient = color;
        }

        private (LineRenderer crest, LineRenderer ridge, LineRenderer core)[] NewFireFlightWake(
            Transform root, float width, bool dark)
        {
            Material halo = EffectHaloMaterial();
            // With no halo material the wake is empty, and drawing it then does nothing.
            if (!halo) return Array.Empty<(LineRenderer, LineRenderer, LineRenderer)>();
            // Dark crests use the ribbon material when it can be built and fall back to the halo
            // otherwise.
            Material ribbon = dark ? DarkProjectileRibbonMaterial() ?? halo : halo;
            var lines = new (LineRenderer, LineRenderer, LineRenderer)[7];
            AnimationCurve taper = new(new Keyframe(0, 0), new Keyframe(0.27f, 0.25f),
                new Keyframe(0.6f, 0.65f), new Keyframe(0.77f, 1f), new Keyframe(1, 0.02f));
            Color crestHeat = FireHeatColor(0.2f, dark), ridgeHeat = FireHeatColor(0.46f, dark);
            for (int i = 0; i < lines.Length; i++)
            {
                // Lanes 0 to 2 lead the dart. Lanes 3 to 6 trail with thinner crests and wider
                // ridges.
                bool trailing = i >= 3;
                float lineWidth = width * (trailing ? 0.76f : 1f);
                var crest = NewEnergyLine(root, ribbon, lineWidth);
                var ridge = NewEnergyLine(root, halo,
                    lineWidth * (trailing ? 4.3f : 2.7f) * (dark ? 0.73f : 1f));
                var core = NewEnergyLine(root, halo, lineWidth * (dark ? 3.75f : 6.6f));
                // Dark crests stagger their glint per lane at 0.46, 0.57 or 0.68.
                if (dark) SetDarkProjectileRibbon(crest, taper, 0.46f + 0.11f * (i % 3));
                else SetEnergyGradient(crest, taper, ridgeHeat, FireHeatColor(trailing ? 0.68f : 0.94f, false));
                SetEnergyGradient(ridge, taper, crestHeat, trailing ? ridgeHeat : SpellVfxColor(FireDartAmber, dark));
                SetEnergyGradient(core, taper, crestHeat, crestHeat);
                crest.enabled = ridge.enabled = core.enabled = true;
                lines[i] = (crest, ridge, core);
            }
            return lines;
        }

        private void DrawFireFlightWake(
            (LineRenderer crest, LineRenderer ridge, LineRenderer core)[] wake, Vector3[] points,
            float age, float depth, float length, float bodySize, bool solar, bool dark)
        {
            for (int lane = 0; lane < wake.Length; lane++)
            {
                bool trailing = lane >= 3;
                // Lanes are offset by about the golden angle in radians, which keeps the seven
                // helices from lining up.
                float offset = lane * 2.39996f;
                float start = Mathf.Min(depth * 0.91f,
                    length * ((trailing ? 1.18f : 0.9f) + 0.13f * (lane % 3)));
                // Each lane runs from a start far behind the dart to a closer end. Both are capped
                // by depth, so the wake never reaches behind the launch point.
                float end = Mathf.Min(start * 0.62f, length * (trailing ? 0.19f + 0.09f * (lane % 3) : 0.035f));
                float twist = trailing ? -28f - 2.2f * (lane % 3) : 26f + lane * 3f;
                float lead = trailing ? -4.8f : 7.1f;
                // The fade grows with depth until 1.45, so the wake thickens only after the dart
                // has left the caster.
                float fade = (solar ? 0.34f : 0.22f) * Mathf.Clamp01(depth / 1.45f);
                for (int i = 0; i < points.Length; i++)
                {
                    float at = (float)i / (points.Length - 1);
                    float percent = Mathf.Lerp(start, end, at);
                    float wave = Mathf.Sin(percent * 9.3f - age * 17.1f + offset);
                    float angle = age * twist + offset - percent * lead + wave * (trailing ? 0.47f : 0.24f);
                    float radius = solar ? FireballVisual.WrapRadius(percent, bodySize)
                        : FireDartVisual.WrapRadius(percent, length, bodySize);
                    float bridge = Mathf.Sin(at * Mathf.PI);
                    // The radius is padded most at mid-lane, where the sine bridge peaks, and
                    // trailing lanes bulge further with the wave.
                    radius = Mathf.Max(radius, fade * (0.15f + bridge * 0.45f)) +
                        fade * bridge * (trailing ? 0.62f + wave * 0.23f : 0.11f);
                    // Local z is negative, so points trail behind the root along its back.
                    points[i] = new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, -percent);
                }
                // Alpha pulses by 0.12 around each lane's base, phase-shifted per lane.
                float alpha = (trailing ? 0.74f : .95f) + 0.12f * Mathf.Sin(age * 24f + offset);
                (LineRenderer crest, LineRenderer ridge, LineRenderer core) = wake[lane];
                UpdateEnergyLine(crest, points, alpha, 1.38f);
                UpdateEnergyLine(ridge, points, alpha * (dark ? 0.38f : 0.72f), 1.16f);
                UpdateEnergyLine(core, points, alpha * (dark ? 0.12f : 0.22f), 1f);
            }
        }

        private ParticleSystem NewFireFlightSparks(Transform root, bool large)
        {
            ParticleSystem sparks = NewFireEmitter("Projectile wake sparks", root.position,
                AuthoredVfxMaterial("rune-star", false));
            sparks.transform.SetParent(root, true);
            ParticleSystem.MainModule main = sparks.main;
            main.maxParticles = large ? 48 : 24;
            ParticleSystemRenderer renderer = sparks.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            // Stretched particles lengthen with speed. Large emitters stretch further and hold
            // twice as many particles.
            renderer.velocityScale = large ? 0.041f : 0.024f;
            renderer.lengthScale = large ? 1.64f : 1.38f;
            return sparks;
        }
        private static void EmitFireFlightSparks(ParticleSystem sparks, Transform root, float age,
            float behind, float radius, bool large, bool dark, ref float next)
        {
            // Emission is rate-limited through next and held back until the wake is at least 0.04
            // long.
            if (age < next || behind < 0.04f) return;
            next = age + (large ? 0.022f : 0.033f);
            int count = large ? 4 : 2;
            for (int s = 0; s < count; s++)
            {
                // Sparks in one burst are spaced by the golden angle and rotate with age.
                float angle = age * 31f + s * 2.399963f;
                Vector3 radial = root.right * Mathf.Cos(angle) + root.up * Mathf.Sin(angle);
                Vector3 point = root.position - root.forward * (behind * (0.61f + s * 0.15f)) +
                                radial * (radius * (0.67f + s * 0.11f));
                // Sparks drift outward from the axis and backward along the flight.
                Vector3 velocity = radial * (large ? 1.19f : 0.74f) - root.forward * (1.45f + s * 0.35f);
                float heat = s == 0 ? (dark ? 0.99f : 0.94f) : 0.72f;
                Emit(sparks, point, velocity, FireHeatColor(heat, dark),
                    (large ? 0.048f : 0.028f) * (1f - s * 0.14f), (large ? 0.25f : 0.17f) - 0.018f * s);
            }
        }
        private bool PlayFireDartImpact(Vector3 center, Vector3 aim, bool dark, int ownerActor)
        {
            // Returns false without effects when the aim is zero or no fire material is available.
            if (!TryNormalize(ref aim) || !EnsureFireMaterial()) return false;
            int mask = (int)SemiFunc.LayerMaskGetVisionObstruct();
            // Casts a short ray from just behind the center along the aim to find a surface. Its
            // normal orients the impact, or the reversed aim is used when nothing is hit.
            bool hit = Physics.Raycast(center - aim * 0.065f, aim, out RaycastHit wall, 0.23f, mask,
                QueryTriggerInteraction.Ignore);
            Vector3 outward = hit ? wall.normal : -aim;
            PlayFireImpactVolume(center, outward, hit, 2, mask, dark, ownerActor);
            // The sigil radius is twice the cast radius, scaled by 0.92.
            float secret = 2f * CastRules.Radius(2, false);
            const float finalRing = .92f;
            // The sigil is set slightly back along the aim, faces back along it, and starts at age
            // 0.
            StartCoroutine(ShowFireDartSigil(center - aim * 0.035f, -aim, 0f, secret * finalRing, true, dark));
            return true;
        }
    }
}
