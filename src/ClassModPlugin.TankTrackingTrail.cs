/*
 * Guides the local tank player toward a teammate with floor markers, and also builds the tank
 * ultimate's armor visuals. FindTrackingTeammate picks the teammate. DrawTrackingArrow then
 * chooses between an upright height marker and a lead chevron followed by a trail of smaller
 * chevrons. The trail comes from RefreshTrackingTrail, which rebuilds at most every 0.2 unless the
 * tank, the target or the start distance moves. The rebuild walks a NavMesh route, or else a
 * straight line, in short floor-checked strides. All markers share one lazily built mesh and hang
 * under one lazily created root. ClearTankTrackingDisplay destroys that root and drops every
 * marker reference, so the next draw recreates them.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Photon.Pun;
using Photon.Realtime;
using Pun = Photon.Pun.PhotonNetwork;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        #region Local tank road tracking

        /// <summary>
        /// With afterActor 0 this returns the teammate nearest the tank by squared 3D distance,
        /// with ties going to the lower actor. Otherwise it returns the teammate with the smallest
        /// actor above afterActor, or the lowest actor when none is higher. For example, with
        /// actors 2, 5 and 7, afterActor 5 gives 7 and afterActor 7 wraps to 2. It returns null
        /// when there is no room or no eligible teammate.
        /// </summary>
        private PlayerAvatar FindTrackingTeammate(PlayerAvatar tank, int afterActor = 0)
        {
            if (room == null)
            {
                return null;
            }
            PlayerAvatar firstTeammate = null;
            PlayerAvatar cycledTeammate = null;
            // MaxValue sentinels let the first eligible actor replace them in both the
            // lowest-actor and the next-actor searches.
            int firstActor = int.MaxValue;
            int cycledActor = int.MaxValue;
            // Starting at infinity makes the first eligible teammate win the nearest search.
            float nearestDistance = float.PositiveInfinity;
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                if (player == tank || !IsTrackableTeammate(player))
                {
                    continue;
                }
                int actor = Actor(player);
                // Skips actors at or below zero, the local player's own actor, and any actor
                // IsPresent rejects.
                if (actor <= 0 || actor == LocalActor || !IsPresent(actor))
                {
                    continue;
                }
                if (afterActor == 0)
                {
                    // Retargets start with the player standing closest to the tank.
                    float distance = (TrackingTeammatePosition(player) - tank.transform.position).sqrMagnitude;
                    // An exact tie on squared distance falls to the lower actor, so the same pick
                    // comes out whatever order the player list has.
                    if (distance < nearestDistance || (distance == nearestDistance && actor < firstActor))
                    {
                        nearestDistance = distance;
                        firstActor = actor;
                        firstTeammate = player;
                    }
                    continue;
                }
                // Repeated retargets cycle through teammates in Photon actor order,
                // wrapping from the highest actor back to the lowest.
                if (actor < firstActor)
                {
                    firstActor = actor;
                    firstTeammate = player;
                }
                // cycledActor keeps the smallest actor strictly above afterActor seen so far.
                if (actor > afterActor && actor < cycledActor)
                {
                    cycledActor = actor;
                    cycledTeammate = player;
                }
            }
            // In nearest mode cycledTeammate is never set, so firstTeammate is returned. Unity's
            // object truth test also treats a destroyed avatar as absent here.
            return cycledTeammate ? cycledTeammate : firstTeammate;
        }

        /// <summary>
        /// Places either one height marker, or a lead marker plus trail markers, for the current
        /// target. The whole display is hidden when there is no main camera or no floor under the
        /// tank.
        /// </summary>
        private void DrawTrackingArrow(PlayerAvatar tank, Vector3 targetPosition, float now)
        {
            Camera camera = Camera.main;
            Vector3 tankFeet = tank.transform.position;
            // The markers lie on the tank's floor.
            if (!camera
                || !MeteorTerrain.TryGroundEffectFloor(tankFeet, out RaycastHit tankFoot))
            {
                if (trackingDisplay)
                {
                    trackingDisplay.gameObject.SetActive(false);
                }
                return;
            }
            // The camera forward is flattened onto the ground plane. Looking straight up or down
            // makes it zero, so the tank's flattened forward is tried next and then world forward.
            Vector3 viewForward = Vector3.ProjectOnPlane(camera.transform.forward,
                Vector3.up).normalized;
            if (viewForward == Vector3.zero)
            {
                viewForward = Vector3.ProjectOnPlane(tank.transform.forward,
                    Vector3.up).normalized;
            }
            if (viewForward == Vector3.zero)
            {
                viewForward = Vector3.forward;
            }
            // The teammate is snapped to their floor only when within 0.95 of it.
            // Otherwise the raw height is kept.
            if (MeteorTerrain.TryGroundEffectFloor(targetPosition, out RaycastHit allyFeet)
                && Mathf.Abs(targetPosition.y - allyFeet.point.y) <= .95f)
            {
                targetPosition.y = allyFeet.point.y;
            }
            // Height is the target's level relative to the tank's floor. For example, an ally on a
            // ledge 1.5 above gives height 1.5, which reaches the 0.9 threshold and counts as
            // showing height.
            float height = targetPosition.y - tankFoot.point.y;
            bool showingHeight = Mathf.Abs(height) >= 0.9f;
            // This is the ally's horizontal spot at the tank's floor height. It serves both for
            // the 2.4 radius test and as the trail target when height is shown.
            Vector3 destinationFoot = new Vector3(targetPosition.x, tankFoot.point.y,
                targetPosition.z);
            int mask = DashMapMask();
            // A nearby ally above or below gets an upright marker pointing toward their level ...
            if (showingHeight
                && (destinationFoot - tankFoot.point).sqrMagnitude <= 2.4f * 2.4f
                && TryPlaceTrackingHeight(camera, tankFoot, destinationFoot, viewForward, height,
                    mask, out Vector3 heightPosition, out Quaternion heightRotation))
            {
                if (trackingHeightMarker == null)
                {
                    trackingHeightMarker = CreateTrackingMarker(TrackingDisplay());
                }
                // The height marker is drawn at scale 1.08 and intensity 0.98. The lead and every
                // trail marker are hidden, so it shows alone.
                ShowTrackingMarker(trackingHeightMarker, heightPosition, heightRotation, 1.08f, 0.98f);
                trackingLead?.Root.gameObject.SetActive(false);
                HideUnusedTrackingTrail(0);
                return;
            }
            trackingHeightMarker?.Root.gameObject.SetActive(false);
            // ... while same-level or farther mates keep the road arrow.
            float leadReach = TrackingLeadReach(camera, tankFoot.point.y);
            float firstMarkerDistance = Mathf.Max(2.15f,
                leadReach + TrackingLeadGap);
            // A far ally at another level is tracked at their tank-level spot, so the trail is
            // traced against the tank's floor height.
            RefreshTrackingTrail(tankFoot,
                showingHeight ? destinationFoot : targetPosition, now, mask, firstMarkerDistance);
            bool visibleCandidate = false;
            Vector3 visibleAnchor = default;
            // trackingFirstBearing stays zero when the target is within 0.05 horizontally, and
            // then no lead marker is placed.
            if (trackingFirstBearing != Vector3.zero
                && TryPlaceTrackingLead(camera, tankFoot, viewForward, trackingFirstBearing, leadReach,
                    mask, out Vector3 leadPosition, out Quaternion leadRotation))
            {
                if (trackingLead == null)
                {
                    trackingLead = CreateTrackingMarker(TrackingDisplay());
                }
                ShowTrackingMarker(trackingLead, leadPosition, leadRotation, 1f, 1f);
                visibleAnchor = leadPosition;
                visibleCandidate = true;
            }
            else
            {
                trackingLead?.Root.gameObject.SetActive(false);
            }
            // trailStep is 0.7 times the diagonal of the marker half-width and its longer front or
            // back extent, which is the reach of a trail marker at scale 0.7. Subtracting it from
            // 10 keeps a shown marker's far edge within 10 of the tank's feet.
            float trailStep = 0.7f * new Vector2(TrackingMarkerHalfWidth, Mathf.Max(TrackingMarkerFront,
                TrackingMarkerBack)).magnitude;
            float trailCenterLimit = 10f - trailStep;
            int shown = 0;
            foreach (var (position, rotation, distance) in trackingTrailPlacements)
            {
                if ((position - tankFeet).sqrMagnitude > trailCenterLimit * trailCenterLimit)
                {
                    continue;
                }
                // A placement closer than 1.24 to the last shown marker, whether the lead or a
                // trail marker, is skipped. The anchor advances only when a marker is actually
                // shown.
                if (visibleCandidate
                    && (visibleAnchor - position).sqrMagnitude < 1.24f * 1.24f)
                {
                    continue;
                }
                if (!TrackingVisible(camera, position, mask))
                {
                    continue;
                }
                // The pool grows by one marker only when every existing one is in use, so the
                // shown index never runs past the list.
                if (shown == trackingTrailMarkers.Count)
                {
                    trackingTrailMarkers.Add(CreateTrackingMarker(TrackingDisplay()));
                }
                // Brightness fades from 0.93 at distance 0 to 0.72 at 10. Distance 5 gives 0.825,
                // and Lerp clamps anything past 10.
                float intensity = Mathf.Lerp(0.93f, 0.72f, distance / 10f);
                ShowTrackingMarker(trackingTrailMarkers[shown++], position, rotation, 0.7f,
                    intensity);
                visibleAnchor = position;
                visibleCandidate = true;
            }
            // Pool markers beyond the ones used this call are switched off but kept for reuse.
            HideUnusedTrackingTrail(shown);
        }

        /// <summary>
        /// The cached trail is kept while all four stay close: the time is before the next update,
        /// the tank floor moved under 0.35, the target moved under 0.45, and the start distance
        /// changed under 0.25. Any one exceeding its limit rebuilds at once.
        /// </summary>
        private void RefreshTrackingTrail(RaycastHit floor, Vector3 target, float now,
            int mask, float firstDistance)
        {
            if (now < trackingNextTrailUpdate
                && (trackingTrailFrom - floor.point).sqrMagnitude < 0.35f * 0.35f
                && (trackingTrailTarget - target).sqrMagnitude < 0.45f * 0.45f
                && Mathf.Abs(trackingTrailStart - firstDistance) < 0.25f)
            {
                return;
            }
            // After a rebuild, time alone cannot trigger another for 0.20.
            trackingNextTrailUpdate = now + 0.20f;
            trackingTrailFrom = floor.point;
            trackingTrailTarget = target;
            trackingTrailStart = firstDistance;
            BuildTrackingTrail(floor, target, firstDistance, trackingTrail, out trackingFirstBearing);
            trackingTrailPlacements.Clear();
            foreach (TrackingTrailPoint point in trackingTrail)
            {
                // Points are fitted at scale 0.7, the same scale the trail markers are drawn at.
                // Points that do not fit are dropped, so there can be fewer placements than trail
                // points.
                if (TryFitTrackingMarker(point.Floor, point.Bearing, 0.7f, mask,
                    out Vector3 position, out Quaternion rotation))
                {
                    trackingTrailPlacements.Add((position, rotation, point.Distance));
                }
            }
        }

        // How far ahead a ray pitched a little below the view centre meets
        // the floor, kept within a short reach.
        private static float TrackingLeadReach(Camera camera, float floorHeight)
        {
            // Worked case: a camera 1.6 above the floor looking level with a 60 degree field of
            // view gives a pitch of 0 + 1.047 × 0.37 ≈ 0.387 rad. Its tangent is about 0.408, so
            // 1.6 / 0.408 ≈ 3.92, which clamps to 3.34. Looking steeply down raises the pitch,
            // which is capped at 1.42, and shortens the reach.
            float minimumPitch = Mathf.Asin(Mathf.Clamp(-camera.transform.forward.y, -1f, 1f));
            float minimumHalfFov = camera.fieldOfView * Mathf.Deg2Rad * 0.37f;
            float fittedPitch = Mathf.Clamp(minimumPitch + minimumHalfFov, 0.18f, 1.42f);
            float height = Mathf.Max(0f, camera.transform.position.y - floorHeight);
            return Mathf.Clamp(height / Mathf.Tan(fittedPitch), 0.32f, 3.34f);
        }

        // The lead marker walks forward over the floor in the view direction
        // and settles on the farthest visible sample where it fits.
        private bool TryPlaceTrackingLead(Camera camera, RaycastHit floor, Vector3 forward,
            Vector3 bearing, float reach, int mask, out Vector3 position,
            out Quaternion rotation)
        {
            // Sample count is ceil(reach / 0.24), held between 1 and the buffer length less one,
            // because slot 0 holds the start floor. A reach of 1.0 gives 5 steps of 0.2.
            int samples = Mathf.Clamp(Mathf.CeilToInt(reach / 0.24f), 1,
                trackingFloorSamples.Length - 1);
            Vector3 step = forward * (reach / samples);
            int found = 0;
            trackingFloorSamples[0] = floor;
            for (int i = 0; i < samples; i++)
            {
                Vector3 sample = floor.point + step;
                // Lowering by dot(normal, step) / normal.y puts the sample on the current floor's
                // tilted plane. On flat floor it stays level.
                sample.y -= Vector3.Dot(floor.normal, step) / floor.normal.y;
                // The walk stops at the first step with no floor within step height or with a
                // blocked span, since later samples would be cut off from the tank.
                if (!TryTrackingStepFloor(sample, out RaycastHit next)
                    || !TrackingFloorSpanClear(floor.point, next.point, mask))
                {
                    break;
                }
                floor = next;
                trackingFloorSamples[++found] = floor;
            }
            // Samples are tried from farthest to nearest, down to the start floor. A sample wins
            // when the point lifted by TrackingArrowLift is visible, the marker fits at scale 1,
            // and the fitted pivot is visible too.
            for (int i = found; i >= 0; i--)
            {
                RaycastHit cadidate = trackingFloorSamples[i];
                if (TrackingVisible(camera, cadidate.point + Vector3.up * TrackingArrowLift, mask)
                    && TryFitTrackingMarker(cadidate, bearing, 1f, mask, out position, out rotation)
                    && TrackingVisible(camera, position, mask))
                {
                    return true;
                }
            }
            position = default;
            rotation = default;
            return false;
        }

        /// <summary>
        /// The bearing is projected onto the floor plane to get a heading, and the fit fails when
        /// the two are parallel. Each footprint corner needs floor within 0.21 of its planar
        /// position. The pivot is raised by the highest corner rise plus TrackingArrowLift along
        /// the normal. Lines from the pivot to each raised corner must hit nothing on the mask.
        /// </summary>
        private static bool TryFitTrackingMarker(RaycastHit floor, Vector3 bearing, float scale,
            int mask, out Vector3 position, out Quaternion rotation)
        {
            position = default;
            rotation = default;
            Vector3 projected = Vector3.ProjectOnPlane(bearing, floor.normal);
            Vector3 heading = projected.normalized;
            if (heading == Vector3.zero)
            {
                return false;
            }
            Quaternion footprintRotation = Quaternion.LookRotation(heading, floor.normal);
            Vector3 side = footprintRotation * Vector3.right;
            // Lift starts at 0, so corners whose floor is below the plane never sink the pivot.
            float lift = 0f;
            foreach (Vector2 part in TrackingArrowFootprint)
            {
                Vector3 cornerBase = floor.point + scale * (part.x * side + part.y * heading);
                if (!TryTrackingStepFloor(cornerBase, out RaycastHit cornerHit)
                    || Mathf.Abs(cornerHit.point.y - cornerBase.y) > 0.21f)
                {
                    return false;
                }
                // For example, corner rises of 0.05 and 0.12 give a lift of 0.12 for every corner.
                lift = Mathf.Max(lift, cornerHit.point.y - cornerBase.y);
            }
            Vector3 pivot = floor.point + floor.normal * TrackingArrowLift
                + Vector3.up * lift;
            foreach (Vector2 part in TrackingArrowFootprint)
            {
                Vector3 corner = pivot + scale * (part.x * side + part.y * heading);
                if (Physics.Linecast(pivot, corner, mask, QueryTriggerInteraction.Ignore))
                {
                    return false;
                }
            }
            position = pivot;
            rotation = footprintRotation;
            return true;
        }

        // The height marker stands upright at eye level over the teammate's
        // spot when that spot is reachable; a teammate very close by falls
        // back to a spot just ahead of the tank.
        private static bool TryPlaceTrackingHeight(Camera camera, RaycastHit floor,
            Vector3 destination, Vector3 forward, float height, int mask,
            out Vector3 position, out Quaternion rotation)
        {
            if (TryFaceTrackingHeight(camera, floor.point, destination, height, mask,
                out position, out rotation))
            {
                return true;
            }
            float localDistanceSqr = (destination - floor.point).sqrMagnitude;
            // This fallback applies only to a teammate within 0.7 horizontally. It places the
            // marker 1.1 ahead in the view direction.
            return localDistanceSqr <= 0.7f * 0.7f && TryFaceTrackingHeight(camera, floor.point,
                floor.point + forward * 1.1f, height, mask, out position,
                out rotation);
        }

        /// <summary>
        /// The destination needs floor within step height and a clear span from the feet. The eye
        /// point 0.79 above it must be visible. The vertical line from 0.08 to 1.33 above that
        /// floor must be unobstructed.
        /// </summary>
        private static bool TryFaceTrackingHeight(Camera camera, Vector3 feet, Vector3 destination,
            float height, int mask, out Vector3 position, out Quaternion rotation)
        {
            position = default;
            rotation = default;
            if (!TryTrackingStepFloor(destination, out RaycastHit destinationFoot)
                || !TrackingFloorSpanClear(feet, destinationFoot.point, mask))
            {
                return false;
            }
            Vector3 eyes = destinationFoot.point + Vector3.up * 0.79f;
            if (!TrackingVisible(camera, eyes, mask)
                || Physics.Linecast(destinationFoot.point + Vector3.up * 0.08f,
                    eyes + Vector3.up * 0.54f, mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            Vector3 towardCamera = Vector3.ProjectOnPlane(camera.transform.position - eyes,
                Vector3.up).normalized;
            // A camera straight above the eye point leaves no horizontal direction to face, so no
            // marker is placed.
            if (towardCamera == Vector3.zero)
            {
                return false;
            }
            position = eyes;
            // The marker's forward points up for an ally above and down for one below, and its up
            // axis turns toward the camera. Height 0 would point down, but callers pass at least
            // 0.9 in magnitude.
            rotation = Quaternion.LookRotation(height > 0f ? Vector3.up : Vector3.down, towardCamera);
            return true;
        }

        /// <summary>
        /// A point counts as visible when it lies in front of the near plane, inside the viewport
        /// with a 0.02 margin on every side, and no collider on the mask is between it and the
        /// camera.
        /// </summary>
        private static bool TrackingVisible(Camera camera, Vector3 position, int mask)
        {
            Vector3 viewport = camera.WorldToViewportPoint(position);
            return viewport.z > camera.nearClipPlane && viewport.x >= 0.02f
                && viewport.x <= 0.98f && viewport.y >= 0.02f && viewport.y <= 0.98f
                && !Physics.Linecast(camera.transform.position, position, mask,
                    QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Unity's null test also catches a destroyed root, which is then recreated.
        /// </summary>
        private Transform TrackingDisplay()
        {
            if (!trackingDisplay)
            {
                trackingDisplay = new GameObject("Local tank tracking markers").transform;
            }
            return trackingDisplay;
        }

        private void ShowTrackingMarker(TrackingMarker marker, Vector3 position,
            Quaternion rotation, float scale, float intensity)
        {
            marker.Root.SetPositionAndRotation(position, rotation);
            marker.Root.localScale = Vector3.one * scale;
            TintRune(marker.Stroke, Color.white, intensity);
            marker.Root.gameObject.SetActive(true);
            // The root is reactivated here because DrawTrackingArrow may have hidden it on an
            // earlier call.
            trackingDisplay.gameObject.SetActive(true);
        }

        private void HideUnusedTrackingTrail(int shown)
        {
            for (int i = shown; i < trackingTrailMarkers.Count; i++)
            {
                trackingTrailMarkers[i].Root.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The probe starts 0.36 above the sample so slightly raised floors are found. The hit is
        /// kept only within TrackingStepHeight of the sample's height.
        /// </summary>
        private static bool TryTrackingStepFloor(Vector3 sample, out RaycastHit floor)
        {
            return MeteorTerrain.TryGroundEffectFloor(sample + Vector3.up * 0.36f, out floor)
                && Mathf.Abs(floor.point.y - sample.y) <= TrackingStepHeight;
        }

        /// <summary>
        /// Besides clearing the display, trackingReady is set 2 past endedAt, whereas
        /// ResetTankTracking sets it to 0 and also forgets the target.
        /// </summary>
        private void StopTankTracking(float endedAt)
        {
            ClearTankTrackingDisplay();
            trackingReady = endedAt + 2f;
        }

        private void ResetTankTracking()
        {
            trackingTarget = null;
            trackingReady = 0f;
            ClearTankTrackingDisplay();
        }

        /// <summary>
        /// The tracking hint is cleared only when it is the current hint.
        /// </summary>
        private void ClearTankTrackingDisplay()
        {
            trackingUntil = 0f;
            trackingNameUntil = 0f;
            if (currentHint == AbilityHint.Tracking)
            {
                currentHint = null;
            }
            if (trackingDisplay)
            {
                trackingDisplay.gameObject.SetActive(false);
                // Deactivating first hides the markers immediately, because Destroy takes effect
                // at the end of the frame. Destroying the root also destroys every marker under
                // it, so the references below are dropped and the lists are emptied.
                Destroy(trackingDisplay.gameObject);
            }
            trackingDisplay = null;
            trackingLead = null;
            trackingHeightMarker = null;
            trackingTrailMarkers.Clear();
            trackingTrail.Clear();
            trackingTrailPlacements.Clear();
            // Zero lets the next refresh rebuild the trail regardless of the old positions.
            trackingNextTrailUpdate = 0f;
        }

        /// <summary>
        /// Without a material the marker gets only its node, with a null renderer. Otherwise it
        /// gets the shared mesh, no shadows, and a starting intensity of 0.
        /// </summary>
        private TrackingMarker CreateTrackingMarker(Transform parent)
        {
            Transform root = TankVisualNode(parent, "Tank tracking chevrons");
            Material stroke = TankGuardCircleMaterial() ?? TankGuardStreakMaterial();
            if (!stroke)
            {
                return new TrackingMarker(root, null);
            }
            MeshFilter meshFilter = root.gameObject.AddComponent<MeshFilter>();
            meshFilter.sharedMesh = TrackingMarkerMesh();
            MeshRenderer renderer = root.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = stroke;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            TintRune(renderer, Color.white, 0f);
            return new TrackingMarker(root, renderer);
        }
        /// <summary>
        /// The mesh is built once and cached. Each row holds six vertices from the stroke profile,
        /// whose alpha runs 0, 0.77, 1, 1, 0.77, 0 across the stroke so its edges feather out. The
        /// mesh has three chevrons with tips at TrackingMarkerFront, 0.343 and 0.176, and one
        /// needle behind them.
        /// </summary>
        private Mesh TrackingMarkerMesh()
        {
            if (trackingMarkerMesh)
            {
                return trackingMarkerMesh;
            }
            var vertices = new List<Vector3>();
            var colors = new List<Color32>();
            var triangles = new List<int>();
            Color low = new Color(0.89f, 0.97f, 1f, 1f);
            Color side = new Color(.18f, 0.69f, 1f, .77f);
            Color core = new Color(0.13f, 0.57f, 1f, 0f);
            (float, Color)[] stroke =
            {
                (0f, core), (0.115f, side), (0.23f, low), (.77f, low),
                (0.885f, side), (1f, core)
            };

            // There are five columns across, at x from -1 to 1 times the half width. Each column
            // is set back from the tip by 0.244 times its distance from centre, which makes the V.
            // The stroke is 0.064 deep. For tip 0.343, the column at 0.97 sits back at 0.343 −
            // 0.237 = 0.106. The outermost columns are fully transparent to fade the arm ends.
            void ChevronAt(float tip)
            {
                float[] inputs = { -1f, -0.97f, 0f, 0.97f, 1f };
                int baseIndex = vertices.Count;
                for (int x = 0; x < inputs.Length; x++)
                {
                    float onAxis = inputs[x];
                    float axisOutside = Mathf.Abs(onAxis);
                    float finalBack = tip - 0.244f * axisOutside;
                    foreach ((float across, Color tint) in stroke)
                    {
                        Color color = tint;
                        if (x == 0 || x == inputs.Length - 1)
                        {
                            color.a = 0f;
                        }
                        vertices.Add(new Vector3(TrackingMarkerHalfWidth * onAxis, 0f,
                            finalBack - 0.064f * across));
                        colors.Add(color);
                    }
                }
                JoinRows(baseIndex, inputs.Length - 1, false);
            }
            // Each pair's first value becomes the row's z and its second the half width. The
            // stroke maps 0 to 1 across −width to +width. The needle narrows to zero width at z
            // −0.496, and its first and last rows are transparent.
            void Needle()
            {
                (float across, float high)[] arm =
                {
                    (-0.105f, 0.019f),
                    (-0.118f, .027f),
                    (-0.149f, 0.026f),
                    (-0.310f, 0.014f),
                    (-0.461f, 0.0035f),
                    (-0.496f, 0f)
                };
                int baseIndex = vertices.Count;
                for (int x = 0; x < arm.Length; x++)
                {
                    (float topdown, float along) = arm[x];
                    foreach ((float outside, Color tint) in stroke)
                    {
                        Color color = tint;
                        if (x == 0 || x == arm.Length - 1)
                        {
                            color.a = 0f;
                        }
                        vertices.Add(new Vector3(along * (2f * outside - 1f), 0f, topdown));
                        colors.Add(color);
                    }
                }
                // The needle lays rows along z and strokes across x, the opposite of the chevrons.
                // Flipping the winding gives both shapes the same facing.
                JoinRows(baseIndex, arm.Length - 1, true);
            }
            void JoinRows(int first, int sections, bool flip)
            {
                // Every pair of neighbouring rows is joined by five quads of two triangles each. A
                // chevron's five rows make 4 sections, or 40 triangles.
                int row = stroke.Length;
                for (int section = 0; section < sections; section++)
                {
                    for (int side = 0; side < row - 1; side++)
                    {
                        int a = first + section * row + side;
                        int b = a + row;
                        triangles.Add(a); triangles.Add(flip ? a + 1 : b); triangles.Add(flip ? b : a + 1);
                        triangles.Add(a + 1); triangles.Add(flip ? b + 1 : b); triangles.Add(flip ? b : b + 1);
                    }
                }
            }

            ChevronAt(TrackingMarkerFront);
            ChevronAt(0.343f);
            ChevronAt(0.176f);
            Needle();
            Mesh mesh = new Mesh();
            mesh.name = "Tank tracking triple chevron and needle";
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return trackingMarkerMesh = mesh;
        }

        private void ReleaseTrackingMarkerArt()
        {
            if (trackingMarkerMesh)
            {
                Destroy(trackingMarkerMesh);
            }
            trackingMarkerMesh = null;
        }
        private void BuildTrackingTrail(RaycastHit startFloor, Vector3 targetFloor,
            float firstDistance, List<TrackingTrailPoint> output, out Vector3 initialBearing)
        {
            // The output is emptied first, so a target within 0.05 horizontally leaves no trail
            // and no bearing.
            output.Clear();
            Vector3 direction = targetFloor - startFloor.point;
            direction.y = 0f;
            float crowFlight = direction.magnitude;
            initialBearing = crowFlight > 0.05f ? direction / crowFlight : Vector3.zero;
            if (initialBearing == Vector3.zero)
            {
                return;
            }
            int mask = DashMapMask();
            Vector3[] corners = TrackingNavCorners(startFloor.point, targetFloor, mask);
            if (corners != null)
            {
                float routed = TraceTrackingTrail(startFloor, targetFloor, corners, mask, firstDistance,
                    output, out Vector3 routedFirst);
                // A routed trail is kept when it walked more than 0.02 and at least the smaller of
                // 0.65 and the straight distance less 0.35. Otherwise it is dropped
                // and a straight-line trace is used instead.
                if (routed >= Mathf.Min(.65f, crowFlight - 0.35f) && routed > 0.02f)
                {
                    // The lead marker then follows the route's first leg rather than the straight
                    // line.
                    initialBearing = routedFirst;
                    return;
                }
                output.Clear();
            }
            TraceTrackingTrail(startFloor, targetFloor, null, mask, firstDistance,
                output, out _);
        }

        /// <summary>
        /// Both ends must snap onto the NavMesh and the path must be complete with at least two
        /// corners, or null sends the caller to the straight trace. One NavMeshPath object is
        /// reused across calls.
        /// </summary>
        private Vector3[] TrackingNavCorners(Vector3 startFloor, Vector3 targetFloor, int mask)
        {
            if (!TryTrackingNavPoint(startFloor, mask, out Vector3 from)
                || !TryTrackingNavPoint(targetFloor, mask, out Vector3 to))
            {
                return null;
            }
            NavMeshPath path = trackingNavPath ?? (trackingNavPath = new NavMeshPath());
            if (!NavMesh.CalculatePath(from, to, NavMesh.AllAreas, path)
                || path.status != NavMeshPathStatus.PathComplete)
            {
                return null;
            }
            Vector3[] corners = path.corners;
            return corners.Length >= 2 ? corners : null;
        }

        /// <summary>
        /// The NavMesh point must lie within 0.7 of the floor point, within TrackingNavSnapHeight
        /// of its height, and be reachable by a clear span from it.
        /// </summary>
        private static bool TryTrackingNavPoint(Vector3 floor, int mask, out Vector3 point)
        {
            point = default;
            if (!NavMesh.SamplePosition(floor, out NavMeshHit hit, 0.7f, NavMesh.AllAreas)
                || Mathf.Abs(hit.position.y - floor.y) > TrackingNavSnapHeight
                || !TrackingFloorSpanClear(floor, hit.position, mask))
            {
                return false;
            }
            point = hit.position;
            return true;
        }

        /// <summary>
        /// Walks from the current floor toward each next corner in strides of at most 0.24, up to
        /// 10 in all. The route's first corner is never a goal, and each leg starts where walking
        /// stopped. The last leg ends 0.35 short of the target. The first blocked stride ends the
        /// walk, and the points recorded so far are kept. Returns the distance walked.
        /// </summary>
        private static float TraceTrackingTrail(RaycastHit floor, Vector3 target, Vector3[] corners,
            int mask, float firstDistance, List<TrackingTrailPoint> output, out Vector3 initialBearing)
        {
            float walked = 0f;
            float nextMark = firstDistance;
            initialBearing = Vector3.zero;
            int segmentCount = corners == null ? 1 : corners.Length - 1;
            for (int segment = 0; segment < segmentCount && walked < 10f; segment++)
            {
                bool lastSegment = segment == segmentCount - 1;
                Vector3 segmentStart = floor.point;
                Vector3 segmentEnd = lastSegment ? target : corners[segment + 1];
                Vector3 direction = segmentEnd - segmentStart;
                direction.y = 0f;
                float segmentLength = direction.magnitude;
                // Legs under 0.02 horizontally are skipped, such as when walking already ended on
                // that corner.
                if (segmentLength < 0.02f)
                {
                    continue;
                }
                direction /= segmentLength;
                if (initialBearing == Vector3.zero)
                {
                    initialBearing = direction;
                }
                // For example, with 8.5 already walked on a non-final leg of length 4, the goal is
                // 1.5.
                float goal = Mathf.Min(10f - walked,
                    segmentLength - (lastSegment ? 0.35f : 0f));
                float segmentWalked = 0f;
                while (segmentWalked + 0.001f < goal)
                {
                    // Strides are shortened to land exactly on the next mark. When the mark is 0.1
                    // ahead the stride is 0.1.
                    float stride = Mathf.Min(0.24f, Mathf.Min(goal - segmentWalked,
                        nextMark - walked));
                    Vector3 withoutLift = direction * stride;
                    Vector3 sample = floor.point + withoutLift;
                    sample.y -= Vector3.Dot(floor.normal, withoutLift) / floor.normal.y;
                    if (!TryTrackingStepFloor(sample, out RaycastHit next)
                        || Mathf.Abs(next.point.y - floor.point.y) > TrackingStepHeight
                        || !TrackingFloorSpanClear(floor.point, next.point, mask))
                    {
                        return walked;
                    }
                    // A routed trail stays close to the height of its path
                    // between corners.
                    if (corners != null
                        && Mathf.Abs(next.point.y - Mathf.Lerp(segmentStart.y, segmentEnd.y,
                            (segmentWalked + stride) / segmentLength)) > 1.07f)
                    {
                        return walked;
                    }
                    floor = next;
                    segmentWalked += stride;
                    walked += stride;
                    // The 0.0005 tolerance absorbs float rounding, so a stride that lands on the
                    // mark records its point.
                    if (walked + 0.0005f >= nextMark)
                    {
                        // The point keeps its floor hit, its leg's direction as bearing, and the
                        // distance walked, which later sets its brightness.
                        output.Add(new TrackingTrailPoint(floor, direction, walked));
                        nextMark += TrackingTrailSpacing;
                    }
                }
            }
            return walked;
        }

        private static bool TrackingFloorSpanClear(Vector3 start, Vector3 end, int mask)
        {
            // The span is tested just above the higher of the two floors.
            start.y = end.y = Mathf.Max(start.y, end.y) + 0.10f;
            // For example, floors at 0 and 0.3 are tested along a line at 0.4, so only obstacles
            // reaching that height block the span.
            return !Physics.Linecast(start, end, mask, QueryTriggerInteraction.Ignore);
        }

        #endregion
        /// <summary>
        /// Builds the armor layer of the tank ultimate under the visual's body node. It adds a
        /// point light, a belt, arc pairs on their own spinning nodes, a node of faint columns,
        /// orbit sparks, rising streaks, and, when that material is available, armor motes. The
        /// light starts at intensity 0 and is kept on the visual only for observers.
        /// </summary>
        private void CreateTankUltimateBody(TankUltimateVisual visual, Material material, bool isLocal)
        {
            TankUltimateBody body = visual.Armor = new TankUltimateBody();
            Transform parent = visual.Body;
            // A blue point light glows from the armor; observers see a wider one.
            Light light = TankVisualNode(parent, "Blue light from tank armor").gameObject.AddComponent<Light>();
            body.Light = light;
            // The local player's light sits at 0.7 with range 2.85. Observers get 0.82 and the
            // layout's body light range.
            light.transform.localPosition = Vector3.up * (isLocal ? 0.7f : .82f);
            light.type = LightType.Point;
            light.color = TankUltimateGlowBlue;
            light.range = isLocal ? 2.85f : TankUltimateLayout.BodyLightRange;
            light.intensity = 0f;
            light.renderMode = LightRenderMode.ForcePixel;
            light.shadows = LightShadows.None;
            if (!isLocal)
            {
                visual.ObserverLight = light;
            }
            BuildTankUltimateBelt(body, parent, material);
            // Body arcs are added in pairs, each pair on its own spinning node
            // with its own speed and tilt.
            for (int i = 0; i < TankUltimateLayout.BodyArcs.Length; i += 2)
            {
                Transform orbit = TankVisualNode(parent, "Light arcs around tank");
                var mesh = new UltimateRibbonMesh();
                AddTankBodyArc(mesh, TankUltimateLayout.BodyArcs[i], false);
                AddTankBodyArc(mesh, TankUltimateLayout.BodyArcs[i + 1], false);
                // The pair's speed and tilt both come from the index of its first arc.
                body.Orbits.Add((new TankFlowMesh(AddUltimateMesh(body.Meshes, orbit, material, mesh)),
                    TankUltimateLayout.BodyArcSpeed(i), TankUltimateLayout.BodyArcTilt(i), 0.89f));
            }
            // Faint columns stand close to the armor.
            Transform columns = TankVisualNode(parent, "Faint columns close to armor");
            // The columns node uses speed −24 and tilt 0.
            body.Orbits.Add((new TankFlowMesh(BuildUltimateBeams(body.Meshes, columns, material,
                TankUltimateLayout.BodyShafts, 0.12f)), -24f, 0f, 0.63f));
            ParticleSystem orbitSparks = body.OrbitSparks = NewFireEmitter("Blue sparks along tank orbits",
                parent.position, TankUltimateStarMaterial(material));
            orbitSparks.transform.SetParent(parent, false);
            ParticleSystem.MainModule orbitMain = orbitSparks.main;
            // Simulating in local space with hierarchy scaling makes the sparks move and scale
            // with the body. The particle cap matches the length of the OrbitParticles buffer.
            orbitMain.simulationSpace = ParticleSystemSimulationSpace.Local;
            orbitMain.scalingMode = ParticleSystemScalingMode.Hierarchy;
            orbitMain.maxParticles = body.OrbitParticles.Length;
            ParticleSystem.ColorOverLifetimeModule orbitFade = orbitSparks.colorOverLifetime;
            orbitFade.enabled = false;
            visual.BodyStreaks = NewGuardEmitter(parent, "Fine ascending tank ultimate streaks",
                TankGuardParticleMaterial(), 96, true);
            Material star = AuthoredVfxMaterial("rune-star", false);
            // The first test checks the reference and the second Unity's alive check. When either
            // fails, BodyMotes stays unset.
            if (star != null && star)
            {
                visual.BodyMotes = NewFireEmitter("Blue armor sparks", parent.position, star);
                visual.BodyMotes.transform.SetParent(parent, false);
                ParticleSystem.MainModule sparkMain = visual.BodyMotes.main;
                sparkMain.simulationSpace = ParticleSystemSimulationSpace.Local;
                sparkMain.maxParticles = 64;
            }
        }
        private static float TankUltimateStature(PlayerAvatar avatar)
        {
            // The tank's eye height over its feet, relative to the usual eye
            // height, sets the ultimate's scale.
            Vector3 feet = avatar.transform.position;
            // For example, eyes 1.0 above the feet give 0.8. Eyes 1.6 above give 1.28, which
            // clamps to 1.18.
            return Mathf.Clamp((TankEyes(avatar, feet).y - feet.y) / 1.25f,
                0.67f, 1.18f);
        }
    }
}
