/*
 * Plays the fire spells: the projectile dart (stage 2) and bolt (stage 4), plus the falling meteor
 * (stage 8), and keeps them in step across players through Photon event 173. A local cast sends a
 * "spell-flight" event, starts its own flight visuals and starts ResolveFireProjectile. On the
 * authority, that resolver sweeps the path each frame, deals the strike, sends "spell-impact" and
 * plays the impact. Other clients reach the same StartFireFlight and ImpactFireProjectile through
 * ReceiveFireProjectile, with flights tracked by id in spellFlights. Meteors use FireMeteorVisual
 * when their materials load and a plain particle fallback otherwise, and both time their descent
 * audio against a shared impact time.
 */
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// Precomputes ImpactArcSamples directions per tip, each paired with how far it can reach
        /// before geometry (up to 0.98 of radius). Successive tips turn by 2.399963 radians, the
        /// golden angle, so tip 0 lies along right and later tips spread without lining up.
        /// </summary>
        static (Vector3 Direction, float Distance)[,] BuildImpactArcs(
            int count, Vector3 rayOrigin, Vector3 normal, Vector3 right, Vector3 up,
            bool onSurface, float radius, int mask)
        {
            var paths = new (Vector3, float)[count, ImpactArcSamples];
            for (int tip = 0; tip < count; tip++)
            {
                float phase = tip * 2.399963f;
                Vector3 planar = right * Mathf.Cos(phase) + up * Mathf.Sin(phase);
                Vector3 bending = Vector3.Cross(normal, planar);
                for (int i = 0; i < ImpactArcSamples; i++)
                {
                    // Sweep angle along the arc, widening by 0.25 per tip; for tip 0, i = 0 gives
                    // -0.5 * 1.08 + 0.18 = -0.36 and i = 16 gives 0.18.
                    float along = (i / 32f - 0.5f) * (1.08f + 0.25f * tip)
                        + .18f;
                    // Even and odd tips bow to opposite sides of the normal, with the odd side
                    // stronger (0.51 against 0.36).
                    float folding = Mathf.Cos(along) * (tip % 2 == 0
                        ? 0.36f : -0.51f)
                        + Mathf.Sin(along) * 0.32f;
                    // On a surface the normal component is forced positive and at least 0.12, so
                    // every sample points away from the surface; in open air it may fall on either
                    // side.
                    float sign = onSurface ? 0.12f + Mathf.Abs(folding) * 0.4f : folding;
                    Vector3 dir = (planar * Mathf.Cos(along) + bending * Mathf.Sin(along)
                        + normal * sign).normalized;
                    // Storing the clear distance lets DrawImpactArcs cut each sample short where
                    // it would pass through geometry.
                    paths[tip, i] = (dir, SpellVisualTravel(
                        rayOrigin, dir, radius * 0.98f, mask,
                        default, default));
                }
            }
            return paths;
        }

        void DrawImpactArcs(
            LineRenderer[] arcs, (Vector3 Direction, float Distance)[,] paths,
            Vector3[] points, float age, float radius, float duration)
        {
            // Tips are half the renderer count. Points must not be longer than ImpactArcSamples,
            // because it indexes into paths.
            int count = arcs.Length / 2;
            for (int tip = 0; tip < count; tip++)
            {
                // Each tip starts 0.021 later than the previous one, tip 0 at 0.028 and tip 2 at
                // 0.07. This needs duration above 0.1.
                float local = Mathf.Clamp01(
                    (age - (0.028f + 0.021f * tip)) / (duration - .1f));
                // Burst striking at the point and rapidly releasing into a long arc.
                float head = radius * Mathf.Lerp(0.32f, 0.98f,
                    1f - Mathf.Pow(1f - local, 4f));
                // Each sample sits at its direction times the smaller of the growing head and its
                // clear distance; at local 0.5, head is 0.32 + 0.66 * 0.9375 ≈ 0.94 of radius.
                for (int i = 0; i < points.Length; i++)
                    points[i] = paths[tip, i].Direction * Mathf.Min(head, paths[tip, i].Distance);
                // Fades in over the first 24% of local time and fades out from 42% to the end; at
                // local 0.3 both factors are 1, and at local 1 it is 0.
                float envelope = Mathf.SmoothStep(0f, 1f, local / 0.24f)
                    * (1f - Mathf.SmoothStep(0f, 1f, (local - .42f) / 0.58f));
                // Tip 0 gets scale 0.4 and the other tips 0.3.
                DrawFireDartStrand(
                    arcs, tip, points, envelope * (tip == 0 ? 0.4f : 0.3f));
            }
        }

        static void EmitFireImpactEmbers(
            ParticleSystem sparks, Vector3 origin, Vector3 normal, bool onSurface,
            float radius, bool large, int mask, bool dark)
        {
            // Up to 84 sparks for a large impact or 43 for a small one; fewer when some are
            // skipped below.
            int count = large ? 84 : 43;
            for (int i = 0; i < count; i++)
            {
                Vector3 v = UnityEngine.Random.onUnitSphere;
                // On a surface, directions pointing into it are mirrored across the normal so
                // sparks only leave on the open side.
                if (onSurface && Vector3.Dot(v, normal) < 0f) v = Vector3.Reflect(v, normal);
                float d = SpellVisualTravel(
                    origin, v, radius * UnityEngine.Random.Range(
                        large ? 0.39f : 0.29f, large ? 0.94f : 0.87f), mask, default, default);
                // Directions blocked within 0.055 emit nothing.
                if (d < .055f) continue;
                float life = large ? UnityEngine.Random.Range(0.19f, 0.55f)
                    : UnityEngine.Random.Range(0.13f, 0.41f);
                float size = large ? UnityEngine.Random.Range(0.032f, 0.096f)
                    : UnityEngine.Random.Range(0.02f, 0.049f);
                // Every ninth spark (i = 0, 9, 18 …) uses the hot value 0.91, or 1 when dark; the
                // rest get 0.43 to 0.69.
                Color color = FireHeatColor(
                    i % 9 == 0 ? (dark ? 1f : 0.91f) : UnityEngine.Random.Range(.43f, 0.69f),
                    dark);
                // Speed d / life would carry a spark at constant speed to its clear distance as it
                // dies; for example d = 0.5 and life 0.25 give 2 per second.
                Emit(sparks, origin, v * (d / life), color, size, life);
            }
        }

        /// <summary>
        /// Clear runs after the loop so the dictionary is never changed while it is being
        /// enumerated.
        /// </summary>
        void ReleaseFireImpactVolumes()
        {
            foreach (var volume in fireImpactVolumes)
                DestroyFireImpactVolume(volume.Key, volume.Value);
            fireImpactVolumes.Clear();
        }

        /// <summary>
        /// The wisp mesh is destroyed on its own, because destroying the GameObject does not free a
        /// mesh created at runtime; a null wisps or an already destroyed root is skipped.
        /// </summary>
        void DestroyFireImpactVolume(GameObject root, FireImpactWisps wisps)
        {
            if (wisps != null) UnityEngine.Object.Destroy(wisps.Mesh);
            if (root) UnityEngine.Object.Destroy(root);
        }

        /// <summary>
        /// Stays at 1 until MeteorEmberFadeStart, then eases to 0 over 3.65 seconds; 1.825 seconds
        /// past the start it gives 0.5.
        /// </summary>
        static float MeteorEmberStrength(float age) =>
            1f - Mathf.SmoothStep(0f, 1f, (age - MeteorEmberFadeStart) / 3.65f);

        FireMeteorVisual NewFireMeteorVisual(
            Vector3 origin, Vector3 center, Vector3 forward, float height, bool dark)
        {
            var (body, emberMat, sparkMat, halo, smoke, smokeMat) =
                FireMeteorMaterials(dark);
            // A null result makes PlayMeteor fall back to its particle meteor; this check also
            // catches the default tuple FireMeteorMaterials returns on failure.
            if (!body || !emberMat || !sparkMat || !halo || !smoke || !smokeMat)
                return null;
            return new FireMeteorVisual(
                origin, center, forward, height, body, emberMat, sparkMat,
                halo, smoke, smokeMat, FireMeteorStone(), dark);
        }

        Mesh FireMeteorStone()
        {
            // One stone mesh is built once and shared by every meteor visual; it is rebuilt only
            // if it has been destroyed.
            if (!fireMeteorStone) fireMeteorStone = FireMeteorVisual.BuildStoneMesh();
            return fireMeteorStone;
        }

        (Material Body, Material EmberMat, Material SparkMat, Material Halo,
            Material Smoke, Material SmokeMat) FireMeteorMaterials(bool dark)
        {
            // Loads the six meteor materials and picks a shader for the stone body. If any
            // material or every shader candidate fails, it returns default, leaving all six null.
            Material body = AuthoredVfxMaterial(SpellVfxAsset("meteor-stone", dark), true);
            Material embers = AuthoredVfxMaterial(SpellVfxAsset("meteor-fire-atlas", dark), true);
            Material sparks = AuthoredVfxMaterial(SpellVfxAsset("meteor-fire-atlas", dark));
            Material halo = EffectHaloMaterial();
            Material smoke = AuthoredVfxMaterial(SpellVfxAsset("meteor-ground-flame", dark));
            Material smokeMat = AuthoredVfxMaterial("meteor-ground-smoke", true);
            // Shader fallback order: Unlit/Texture, then Legacy Shaders/Diffuse, then
            // RuneAlphaShader; a candidate the platform does not support is skipped.
            Shader unity = Shader.Find("Unlit/Texture");
            if (unity == null || !unity.isSupported)
            {
                unity = Shader.Find("Legacy Shaders/Diffuse");
            }
            if (unity == null || !unity.isSupported)
            {
                unity = RuneAlphaShader();
            }
            if (!body || !embers || !sparks || !halo || !smoke || !smokeMat
                || unity == null || !unity.isSupported)
            {
                return default;
            }
            // Queues above 3000 fall in the transparent range, so embers and ground smoke (3003)
            // draw before sparks and ground flame (3004).
            embers.renderQueue = 3003;
            sparks.renderQueue = 3004;
            smoke.renderQueue = 3004;
            smokeMat.renderQueue = 3003;
            // Tinted only when the shader has the tint property, so shaders without it are left
            // unchanged.
            if (smoke.HasProperty(VfxTintColor))
                smoke.SetColor(
                    VfxTintColor,
                    dark ? new Color(0.98f, 0.88f, 1f, 0.61f)
                        : new Color(0.88f, 0.88f, 0.88f, 0.68f));
            body.shader = unity;
            // 2000 is the opaque geometry queue, so the stone draws before all of the transparent
            // fire layers.
            body.renderQueue = 2000;
            return (body, embers, sparks, halo, smoke, smokeMat);
        }

        IEnumerator PlayFireMeteor(
            Vector3 center, double impact, int scene, FireMeteorVisual visual,
            bool dark, int ownerActor)
        {
            // Registers the visual in fireMeteors. Descent audio starts only if impact is still
            // ahead; a late start skips straight to landing.
            fireMeteors.Add(visual);
            AudioSource descent = Now < impact
                ? StartMeteorDescent(visual.AudioAnchor, impact, dark, ownerActor) : null;
            while (visual.Root && Now < impact && CombatAvailable
                && SceneManager.GetActiveScene().handle == (SceneHandle)scene)
            {
                // Fraction of the fall completed: with half of MeteorFallSeconds left it is 0.5,
                // and with more than the full fall time left it clamps to 0.
                float progress = Mathf.Clamp01(1f - (float)((impact - Now) / MeteorFallSeconds));
                // Passes -1 as the age while falling; the landing loop below passes the real age
                // since impact.
                visual.Draw(progress, -1f, Camera.main);
                if (descent)
                    SetSkillAudioVolume(descent, Mathf.Lerp(0.035f, 0.88f,
                        Mathf.Pow(progress, 1.45f)), false, ownerActor);
                yield return null;
            }
            if (descent) descent.Stop();
            // The impact sound and landing phase play only while the visual exists and combat and
            // the scene are unchanged, not after the loop exited for those reasons.
            if (visual.Root && CombatAvailable
                && SceneManager.GetActiveScene().handle == (SceneHandle)scene)
            {
                PlaySpellImpactSound(center, 8, dark, ownerActor);
                // The landing phase runs on unscaled time and lasts 6 seconds, regardless of the
                // game's time scale.
                float landing = Time.unscaledTime;
                while (visual.Root && CombatAvailable && SceneManager.GetActiveScene().handle == (SceneHandle)scene)
                {
                    float age = Time.unscaledTime - landing;
                    if (age >= 6f) break;
                    visual.Draw(1f, age, Camera.main);
                    yield return null;
                }
            }
            // Dispose runs only when this coroutine is the one that takes the visual out of
            // fireMeteors.
            if (fireMeteors.Remove(visual)) visual.Dispose();
        }

        /// <summary>
        /// Flight time is range divided by a speed of 14.4 for the dart and 23 for other stages.
        /// </summary>
        static float FireFlightDuration(int stage) =>
            CastRules.Range(stage) / (stage == 2 ? 14.4f : 23f);

        static float FireFlightDistance(int stage, double elapsed)
        {
            float duration = FireFlightDuration(stage);
            float t = Mathf.Clamp01((float)(elapsed / duration));
            // Starts at 40% of average speed and accelerates to 160%; half-way through the time,
            // it has covered 0.5 * 0.7 = 35% of the range.
            return CastRules.Range(stage) * t * (0.4f + 0.6f * t);
        }

        (Vector3 Origin, Vector3 Aim, float Line, float Lead) FireVisualLine(
            int stage, Vector3 origin, Vector3 aim, PlayerAvatar caster,
            PhysGrabObject medium)
        {
            // Works out where the visible fire line starts, which way it points, how long it is to
            // the aimed point, and how far its head leads.
            int mask = (int)SemiFunc.LayerMaskGetVisionObstruct();
            Vector3 target = AimPoint(origin, aim, CastRules.Range(stage), mask, caster, medium);
            float distance = Vector3.Distance(origin, target);
            var start = origin;
            Camera camera = Camera.main;
            var controller = PlayerController.instance;
            // Applies only to the local player's own cast while the camera looks within about 14
            // degrees of the aim (cos ≈ 0.97).
            if (distance > 0.01f && camera && controller && caster
                && ReferenceEquals(caster, controller.playerAvatarScript)
                && Vector3.Dot(camera.transform.forward, aim) > 0.97f)
            {
                // The first-person camera sits off the logical ray origin. Start the
                // visible line at the camera's offset only when the trace from the
                // origin towards it is clear.
                var cameraDisplacement = Vector3.ProjectOnPlane(
                    camera.transform.position - origin, aim);
                // The shift is limited to a quarter of the line length, so a short shot cannot be
                // pulled far sideways.
                cameraDisplacement = Vector3.ClampMagnitude(
                    cameraDisplacement, distance * 0.25f);
                float displacement = cameraDisplacement.magnitude;
                if (displacement > 0.001f
                    && !TrySpellTrace(origin, cameraDisplacement / displacement,
                        displacement, mask, out _, caster, medium))
                    start += cameraDisplacement;
            }
            // Below 0.01 of distance the original aim is kept, which avoids dividing by nearly
            // zero.
            Vector3 displayAim = distance > 0.01f ? (target - start) / distance : aim;
            // Lead is capped at 1.18 for the dart or 1.43 otherwise, and at 56% of the distance; a
            // 2 m line gets 1.12.
            float lead = Mathf.Min(
                stage == 2 ? 1.18f : 1.43f, distance * .56f);
            return (start, displayAim, distance, lead);
        }

        static float FireVisualDepth(int stage, float elapsed, float travel, float lead)
        {
            // The lead shrinks linearly as the projectile covers its first 4.7 or 5.2 m. For stage
            // 4 with travel 10, flown 2.6 and lead 1.43, depth is 2.6 + 1.43 * 0.5 = 3.315. With
            // no travel, depth is 0.
            float flown = Mathf.Min(travel, FireFlightDistance(stage, elapsed));
            float behind = Mathf.Min(travel, stage == 2 ? 4.7f : 5.2f);
            return behind <= 0f ? 0f
                : flown + lead * (1f - Mathf.Clamp01(flown / behind));
        }

        void LaunchFireProjectile(PlayerAvatar player, PhysGrabObject medium, Vector3 origin,
            Vector3 aim, int stage, int damage, bool dark)
        {
            // The same id, start time and caster actor go into the event, the local flight and the
            // resolver, so all copies refer to one shot.
            int id = ++nextSpellFlight; int caster = Actor(player);
            var started = Now;
            SendProjectileEvent("spell-flight", id, stage, dark, origin, aim, started, caster);
            StartFireFlight(id, stage, dark, origin, aim, started, player, medium, caster);
            StartCoroutine(ResolveFireProjectile(
                id, caster, player, medium, origin, aim, stage, damage, dark, started));
        }

        void SendProjectileEvent(
            string kind, int id, int stage, bool dark, Vector3 position,
            Vector3 aim, double time, int caster)
        {
            // Outside a room nothing is sent. Receivers are Others only, so the sender plays its
            // copy locally itself.
            if (room == null) return;
            PhotonNetwork.RaiseEvent(
                173, new object[] {
                    Protocol, kind, id, stage, dark, position, aim, time,
                    CombatStamp, caster
                },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                SendOptions.SendReliable);
        }

        void ReceiveFireProjectile(string kind, object[] payload)
        {
            // Rejects payloads that are not exactly 10 entries, stages other than 2 and 4, a
            // mismatched CombatStamp, or an actor that is not positive; entries 0 and 1 are not
            // checked here.
            if (payload.Length != 10 || !(payload[2] is int id) || !(payload[3] is int stage)
                || stage != 2 && stage != 4 || !(payload[4] is bool dark)
                || !(payload[5] is Vector3 position) || !(payload[6] is Vector3 aim)
                || !(payload[7] is double time) || !(payload[8] is string stamp)
                || stamp != CombatStamp || !(payload[9] is int actor) || actor <= 0)
                return;
            // Any kind other than "spell-flight" is treated as an impact.
            if (kind == "spell-flight")
            {
                // If the actor is not found, caster is null, and the flight runs with no held
                // object.
                var caster = FindActor(actor);
                StartFireFlight(id, stage, dark, position, aim, time, caster,
                    caster ? HeldObject(caster) : null, actor);
            }
            else ImpactFireProjectile(id, stage, dark, position, aim, actor);
        }

        IEnumerator ResolveFireProjectile(
            int id, int caster, PlayerAvatar player, PhysGrabObject medium,
            Vector3 origin, Vector3 aim, int stage, int damage, bool dark, double started)
        {
            // Runs only while this client stays the authority in the same room and scene and the
            // caster still exists. It tests only the newly flown part of the path each frame, so
            // slow frames skip nothing.
            var active = SceneManager.GetActiveScene();
            int scene = (int)active.handle;
            Room castRoom = room;
            float range = CastRules.Range(stage);
            int mask = (int)SemiFunc.LayerMaskGetShouldHits();
            Enemy[] enemies = Monsters();
            var checkedDistance = 0f;
            while (CombatAvailable && IsAuthority && ReferenceEquals(room, castRoom)
                && SceneManager.GetActiveScene().handle == (SceneHandle)scene
                && player)
            {
                // Max keeps the swept segment from ever running backwards.
                float distance = Mathf.Max(checkedDistance,
                    FireFlightDistance(stage, Now - started));
                Vector3 sweepOrigin = origin + aim * checkedDistance;
                float sweepLength = distance - checkedDistance;
                bool struck = false;
                Enemy monsterHit = null;
                if (sweepLength > 0f && TrySpellTrace(
                    sweepOrigin, aim, sweepLength, mask, out RaycastHit wallHit,
                    player, medium))
                {
                    monsterHit = SpellColliderEnemy(wallHit.collider);
                    // A collider that belongs to an enemy stops exactly at the hit. A wall hit is
                    // pulled back 0.04 so the impact sits just in front of the surface.
                    sweepLength = monsterHit
                        ? wallHit.distance : Mathf.Max(0f, wallHit.distance - 0.04f);
                    struck = true;
                }
                // Per-enemy body test against the swept segment. It never overrides
                // a closer wall sample.
                foreach (var enemy in enemies)
                {
                    if (!enemy) continue;
                    var health = MonsterHealth(enemy);
                    if (health == null || !health || MonsterHp(health) <= 0) continue;
                    var center = SpellTargetPoint(enemy);
                    var displacement = center - sweepOrigin;
                    float along = Vector3.Dot(displacement, aim);
                    float off = (displacement - aim * along).sqrMagnitude;
                    // Each enemy's target point is treated as a sphere of radius 0.85 (0.85² =
                    // 0.7225); a point farther than that from the aim line is missed.
                    if (off >= 0.7225f) continue;
                    // Half-chord of the ray through the sphere. With along 3 and squared offset
                    // 0.36, entry ≈ 0.602 and enter ≈ 2.398; enter clamps to 0 when the sweep
                    // starts inside the sphere.
                    float entry = Mathf.Sqrt(0.7225f - off);
                    float enter = Mathf.Max(0f, along - entry);
                    // Skipped when the sphere lies wholly behind the start, is entered beyond the
                    // current sweepLength (already shortened by a wall or an earlier enemy), or is
                    // blocked from the entry point.
                    if (along + entry < 0f || enter > sweepLength
                        || SpellPathBlocked(sweepOrigin + aim * enter, center, mask,
                            player, medium, enemy))
                        continue;
                    // Shortening sweepLength means a later enemy replaces this one only if it is
                    // entered sooner, so the nearest body along the path wins.
                    sweepLength = enter;
                    monsterHit = enemy;
                    struck = true;
                }
                // When nothing is struck, reaching full range still ends the flight with an impact
                // at the range end.
                if (struck || distance >= range)
                {
                    Vector3 exact = sweepOrigin + aim * sweepLength;
                    // The strike fetches a fresh enemy list, while the sweep used the list taken
                    // when the flight began.
                    StrikeMagic(player, medium, Monsters(), origin, exact, aim,
                        stage, damage, dark, monsterHit);
                    SendProjectileEvent("spell-impact", id, stage, dark, exact, aim,
                        Now, caster);
                    ImpactFireProjectile(id, stage, dark, exact, aim, caster);
                    break;
                }
                checkedDistance = distance;
                yield return null;
            }
            // After an impact the flight is already gone, so this call does nothing; if the loop
            // ended early, it removes the visuals without any impact.
            StopFireFlight(id);
        }

        void StartFireFlight(
            int id, int stage, bool dark, Vector3 origin, Vector3 aim, double started,
            PlayerAvatar caster, PhysGrabObject medium, int ownerActor)
        {
            // Clearing any flight with the same id first lets a repeated start replace it rather
            // than leave an orphan.
            StopFireFlight(id);
            if (dark) PlayDarkLaunch(origin, stage, ownerActor);
            var flight = new GameObject(stage == 2 ? "Flying dart" : "Flying bolt");
            flight.transform.position = origin;
            // The stored mesh is null when the dart or bolt visual could not be built; the root
            // and sparks are still registered and cleaned up through StopFireFlight.
            var sparks = NewFireFlightSparks(flight.transform, stage == 4); Mesh mesh; FireDartVisual dart = null; FireballVisual bolt = null; if (stage == 2) { dart = NewFireDartVisual(flight.transform, dark); mesh = dart == null ? null : dart.Mesh; } else { bolt = NewFireballVisual(flight.transform, dark); mesh = bolt == null ? null : bolt.Mesh; } spellFlights[id] = (flight, mesh, sparks);
            if (stage == 2) StartCoroutine(ShowFireDartFlight(id, flight, dart, sparks, origin, aim, started, caster, medium, dark));
            else StartCoroutine(ShowSolarBoltFlight(id, flight, bolt, sparks, origin, aim, started, caster, medium, dark));
        }

        void ImpactFireProjectile(
            int id, int stage, bool dark, Vector3 center, Vector3 aim, int ownerActor)
        {
            // Sparks are kept briefly so the trail does not vanish at the moment of impact.
            StopFireFlight(id, true);
            if (stage == 2 && PlayFireDartImpact(center, aim, dark, ownerActor)) return;
            if (stage == 4 && PlaySolarBoltImpact(center, aim, dark, ownerActor)) return;
            // Reached when the stage-specific impact returns false, or for any other stage; it
            // plays the generic effect with zero aim.
            PlayFireEffect(stage, dark, center, center, Vector3.zero, Now, ownerActor);
        }

        void StopFireFlight(int id, bool finishSparks = false)
        {
            if (!spellFlights.TryGetValue(id, out var flight)) return;
            // The entry is removed before destruction, so a second stop with the same id returns
            // early.
            spellFlights.Remove(id);
            if (finishSparks && flight.Sparks)
            {
                // The sparks are detached in world space, so their live particles outlast the
                // destroyed flight root for 0.28 seconds.
                flight.Sparks.transform.SetParent(null, true);
                Destroy(flight.Sparks.gameObject, .28f);
            }
            DestroyFireFlight(flight);
        }

        void DestroyFireFlight((GameObject Root, Mesh Mesh, ParticleSystem Sparks) flight)
        {
            if (flight.Root) Destroy(flight.Root);
            // The mesh is destroyed separately from the root, which does not free it.
            if (flight.Mesh) Destroy(flight.Mesh);
        }

        void PublishFireEffect(
            int stage, bool dark, Vector3 start, Vector3 center,
            Vector3 aim, double impact, int ownerActor)
        {
            // Uses the same event code as projectiles but a "fire-effect" payload, then plays
            // locally with the same impact time so every client lands together.
            if (room != null)
            {
                PhotonNetwork.RaiseEvent(
                    173,
                    new object[] { Protocol, "fire-effect", stage, dark, start, center, aim,
                        impact, CombatStamp, ownerActor },
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                    SendOptions.SendReliable);
            }
            PlayFireEffect(stage, dark, start, center, aim, impact, ownerActor);
        }

        void PlayFireEffect(
            int stage, bool dark, Vector3 start, Vector3 center,
            Vector3 aim, double impact, int ownerActor)
        {
            // Nothing plays without the fire material. Stage 8 runs the meteor coroutine, and
            // other stages burst at once with CastRules' radius.
            if (!EnsureFireMaterial()) return;
            if (stage == 8)
            {
                StartCoroutine(PlayMeteor(
                    dark, start, center, aim, impact, ownerActor));
                return;
            }
            float radius = CastRules.Radius(stage, dark);
            PlayNativeSpellParticles(center, radius, dark);
            PlayDeathParticles(center, radius, dark);
            PlaySpellExplosion(center, radius, dark, stage, ownerActor: ownerActor);
        }

        IEnumerator PlayMeteor(
            bool dark, Vector3 origin, Vector3 center, Vector3 forward,
            double impact, int ownerActor)
        {
            var active = SceneManager.GetActiveScene();
            int scene = (int)active.handle;
            // The meteor falls straight down along world up, from the height found above the
            // centre.
            var path = Vector3.up;
            float height = MeteorTerrain.CeilingHeight(center, 19f);
            var conversion = NewFireMeteorVisual(
                origin, center, forward, height, dark);
            if (conversion != null)
            {
                // Yielding the nested coroutine waits for the full meteor sequence before ending.
                yield return PlayFireMeteor(center, impact, scene, conversion, dark, ownerActor);
                yield break;
            }

            ParticleSystem fire = NewFireEmitter("Meteor trail and embers", center);
            // The particle fallback draws a rock only when it has room to fall (above 0.35) and
            // impact is still ahead.
            var rock = height > 0.35f && Now < impact ? NewMeteor() : null;
            ParticleSystem tail = NewFireEmitter(
                "Meteor flame wake", center, AuthoredVfxMaterial("flame-tongue", false)
                    ?? SpellFlameMaterial());
            AudioSource descent = Now < impact
                ? StartMeteorDescent(tail.gameObject, impact, dark, ownerActor) : null;
            // Size follows height: 5 gives 1.4, and 10 would give 2.8 but clamps to 2.1.
            float scale = Mathf.Clamp(height * .28f, .28f, 2.1f);
            if (rock)
            {
                rock.transform.localScale *= scale;
                TintCasterCore(rock, dark, true);
                AttachPlasmaBands(
                    rock.transform, dark, 1.72f, .18f);
            }
            double nextEmber = Now;
            while (Now < impact && CombatAvailable
                && SceneManager.GetActiveScene().handle == (SceneHandle)scene)
            {
                float progress = Mathf.Clamp01(1f - (float)((impact - Now) / MeteorFallSeconds));
                // 1 - p³ leaves the meteor high early and speeds it up near impact; at p = 0.5 it
                // is still at 0.875 of the height.
                float eased = 1f - progress * progress * progress;
                var position = center + path * (height * eased);
                if (descent)
                {
                    descent.transform.position = position;
                    SetSkillAudioVolume(
                        descent, Mathf.Lerp(0.035f, 0.88f,
                            Mathf.Pow(progress, 1.45f)), false, ownerActor);
                }
                if (rock)
                {
                    rock.transform.position = position;
                    rock.transform.Rotate(
                        105f * Time.unscaledDeltaTime, 72f * Time.unscaledDeltaTime,
                        36f * Time.unscaledDeltaTime);
                }
                // Bursts of six flame and six ember particles every 0.035 seconds of Now, with at
                // most one burst per frame.
                if (Now >= nextEmber)
                {
                    nextEmber = Now + 0.035;
                    for (int i = 0; i < 6; i++)
                    {
                        var offset = UnityEngine.Random.insideUnitSphere * scale * .62f;
                        Emit(tail, position + offset,
                            path * UnityEngine.Random.Range(0.6f, 3.2f) + offset,
                            FireColor(dark, i < 2), scale * UnityEngine.Random.Range(0.68f, 1.8f),
                            UnityEngine.Random.Range(.22f, 0.58f));
                        Emit(fire, position + offset,
                            path * UnityEngine.Random.Range(1f, 4f) + offset,
                            FireColor(dark, i == 0), scale * UnityEngine.Random.Range(0.08f, 0.24f),
                            UnityEngine.Random.Range(0.24f, 0.52f));
                    }
                }
                yield return null;
            }
            if (rock) Destroy(rock);
            if (descent) descent.Stop();
            // The emitter lives 0.65 seconds longer so particles already emitted can finish.
            if (tail) Destroy(tail.gameObject, .65f);
            // The explosion, ground fire and aftershocks run only if the loop ended at impact in
            // the same scene with combat on; otherwise the emitter is removed right away.
            if (fire && CombatAvailable
                && SceneManager.GetActiveScene().handle == (SceneHandle)scene)
            {
                PlaySpellExplosion(center, 6f, dark, 8, origin, forward, ownerActor);
                PlayNativeSpellParticles(center, 3.5f, dark, origin, forward);
                Destroy(fire.gameObject, .65f);
                ParticleSystem ground = NewFireEmitter(
                    "Meteor ground fire", center, SpellFlameMaterial());
                StartCoroutine(PlayFireField(ground, dark, origin, center,
                    forward, scene));
                StartCoroutine(PlayMeteorAftershocks(center, dark, origin, forward, scene));
            }
            else if (fire) Destroy(fire.gameObject);
        }

        void PlaySpellImpactSound(Vector3 center, int stage, bool dark, int ownerActor)
        {
            AudioClip clip = SpellImpactCue(stage, dark);
            var go = new GameObject("Meteor impact sound");
            go.transform.position = center;
            var source = go.AddComponent<AudioSource>();
            source.spatialBlend = 1f;
            // Reach and loudness grow with stage: 3–32 m at 0.21 for the dart, 9–42 m at 0.62 for
            // stage 4, and 23–60 m at 1 for the meteor.
            source.minDistance = stage == 8 ? 23f : stage == 4 ? 9f : 3f;
            source.maxDistance = stage == 8 ? 60f : stage == 4 ? 42f : 32f;
            SetSkillAudioVolume(source, stage == 8 ? 1f : stage == 4 ? .62f : 0.21f, false, ownerActor);
            source.pitch = stage == 2 && !dark ? 1.1f : 1f;
            source.clip = clip;
            source.Play();
            // A higher pitch plays faster, so a 2 s clip at pitch 1.1 lasts about 1.82 s.
            float life = clip.length / source.pitch;
            // A meteor's sound object also lives as long as its ember sound.
            if (stage == 8)
                life = Mathf.Max(life, PlayMeteorEmberSound(go, ownerActor));
            // The extra 0.15 seconds keeps the object alive until the clip has fully ended.
            Destroy(go, life + 0.15f);
        }

        AudioSource StartMeteorDescent(
            GameObject root, double impact, bool dark, int ownerActor)
        {
            AudioClip clip = MeteorDescentCue(dark);
            var source = root.AddComponent<AudioSource>();
            source.spatialBlend = 1f;
            source.minDistance = 12f;
            source.maxDistance = 55f;
            // Starts silent; the caller raises the volume as the fall progresses.
            SetSkillAudioVolume(source, 0f, false, ownerActor);
            source.clip = clip;
            // Seeks to the time already fallen, so a late start hears the matching part; with
            // MeteorFallSeconds 3 and impact 1 s away it starts at 2 s, clamped to inside the
            // clip.
            source.time = Mathf.Clamp(
                (float)(MeteorFallSeconds - (impact - Now)), 0f, clip.length - 0.01f);
            source.Play();
            return source;
        }
    }
}
