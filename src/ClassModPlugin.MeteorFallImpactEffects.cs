/*
 * Builds and animates a meteor strike inside a room, from its fall from the ceiling to the impact
 * on the floor. The constructor creates a root object at the impact centre. That root holds the
 * rock, the fragment stones, the particle and stroke batches, and a light on a movable child. Each
 * frame, Draw empties every batch and runs the fall phase while age is negative, or the impact
 * phase once age reaches zero. It then moves the light and sound point, sets the light from
 * MeteorLighting and flushes the batches toward the camera. Every random value comes from the
 * stateless Rand hash, keyed by particle index and stream, so each frame recomputes particle
 * positions from time alone and nothing carries over between frames.
 */
using BepInEx;
using Photon.Realtime;
using UnityEngine;

namespace RepoClassMod;

public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
{
    private sealed partial class FireMeteorVisual
    {
        /// <summary>
        /// Radius is 0.34 of the height, capped at 2.3, so a 5-unit room gives 1.7 and anything
        /// above about 6.8 gives 2.3. The ring is 1.18 of the height, clamped between
        /// 3.5 and 7.65.
        /// </summary>
        public FireMeteorVisual(Vector3 origin, Vector3 center, Vector3 forward, float height, Material stone, Material volume, Material glow, Material halo, Material ground, Material smoke, Mesh stoneMesh, bool dark)
        {
            this.origin = origin;
            Dark = dark;
            this.center = center;
            // Forward is normalised so that the right/forward basis built from it gives unit
            // directions wherever a particle angle is turned into an offset.
            this.forward = forward.normalized;
            // Right is horizontal and perpendicular to forward, and every ring, streak and patch
            // angle below is measured in this right/forward plane.
            right = Vector3.Cross(Vector3.up, this.forward);
            // Height is held to at least 0.18, so radius is never below 0.0612 and ringRadius
            // never below 3.5.
            this.height = Mathf.Max(.18f, height);
            radius = Mathf.Min(2.3f, this.height * 0.34f);
            ringRadius = Mathf.Clamp(this.height * 1.18f, 3.5f, 7.65f);
            Root = new("Fire meteor sequence");
            Root.transform.position = center;
            this.stoneMesh = stoneMesh;
            rock = Stone(stone, "Falling fractured meteor");
            for (var i = 0; i < fragments.Length; i++) fragments[i] = Stone(stone, "Molten meteor fragment");
            this.volume = new(Root.transform, volume, "Meteor flame and smoke", 420, dark);
            this.glow = new(Root.transform, glow, "Meteor sparks and glow", 432, dark);
            // Ground patches are sampled before the ember, flame and smoke batches because those
            // batches are sized from groundPatches.Length.
            groundPatches = SampleGroundPatches();
            embers = new(Root.transform, glow, "Meteor ember streaks", groundPatches.Length * 10 + 360, dark);
            groundFlames = new(Root.transform, ground, groundPatches.Length);
            groundSmoke = new(Root.transform, smoke, "Rising ember smoke", groundPatches.Length * 3, false);
            roofRings = Strokes(halo, "Ceiling sigil", 5);
            axis = Strokes(halo, "Meteor fall axis", 3);
            shockArcs = Strokes(halo, "Arcing impact wave", 6);
            fireBands = Strokes(halo, "Molten flame edge", 5);
            sound = new GameObject("Meteor light and sound position").transform;
            sound.SetParent(Root.transform, false);
            // The light lives on the sound transform, so when Draw sets sound.position the light
            // moves with it.
            light = NewFireDartLight(sound.gameObject, 12f, dark);
            light.renderMode = LightRenderMode.ForcePixel;
            light.color = MeteorLighting.Tint(0f, -1f, dark);
        }
        /// <summary>
        /// The constructor fills each slot with its own stone, so this length fixes how many
        /// fragments exist.
        /// </summary>
        private readonly Transform[] fragments = new Transform[12];
        private readonly Vector3[] ringPoints = new Vector3[97], arcPoints = new Vector3[43], axisPoints = new Vector3[2];

        private void GroundFlames(float rim, float strength, float elapsed, bool impact)
        {
            // Fall passes progress * 2.55 as elapsed, so it ends at 2.55.
            // Offsetting impact age by the same amount lets the noise time carry on without a jump
            // at touchdown.
            var ageScale = impact ? 2.55f + elapsed : elapsed;
            // A patch only draws once the expanding front or its own arrival delay reaches it.
            // During impact it may also spawn smoke threads and rising embers.
            for (var patch = 0; patch < groundPatches.Length; patch++)
            {
                var environment = groundPatches[patch];
                // Arrival is the time since this patch's own delay. It is negative before the
                // patch is reached, which keeps field patches and their threads and embers dark.
                var arrival = elapsed - environment.Delay;
                // Field patches ignore the rim and fade in over 0.18 s of arrival, only after
                // impact. Other patches follow the rim: the argument is 0 when the rim is 0.3
                // short of the patch distance and 1 when it is 0.25 past it, so a patch at
                // distance 4 starts at rim 3.7.
                var front = environment.Field
                    ? impact ? Smooth(arrival / .18f) : 0f
                    : Smooth((rim - environment.Distance + 0.3f) / 0.55f);
                // During impact each patch begins to burn down between 1.45 and 3.21 s, and the
                // decline runs over 2.1 s. During the fall, expire stays 0.
                var expire = impact ? Smooth((elapsed - (1.45f + 1.76f * Rand(patch, 65))) / 2.1f) : 0f;
                // Gutter falls from 1 toward a floor of 0.36 to 0.92 for each patch, so patches
                // settle at different brightness instead of all going out.
                var gutter = Mathf.Lerp(1f, 0.36f + .56f * Rand(patch, 70), expire);
                var ageAmount = strength * front * gutter;
                // Near-invisible patches are skipped entirely, including their smoke and embers.
                if (ageAmount <= 0.014f) continue;
                // Perlin noise is shifted by 0.19 and scaled by 1/0.59 so that its usual range
                // maps to about 0 to 1. Phase offsets patches in noise space, and each patch gets
                // its own flicker speed.
                var wave = Smooth((Mathf.PerlinNoise(4.4f + environment.Phase * 2.6f, ageScale * (1.65f + 0.98f * Rand(patch, 66))) - 0.19f) / 0.59f);
                var reach = environment.Size * (0.83f + wave * 0.24f);
                // In the fall the flame height is a fixed 0.57 of its reach. After impact it
                // swells with the noise and shrinks as gutter drops.
                var height = reach * (impact ? (0.72f + wave * 0.68f) * (0.66f + 0.34f * gutter) : 0.57f);
                // Stamp starts at 1 on arrival and fades over 0.39 s. It marks the fresh scorch of
                // field patches and is 0 for others.
                var stamp = environment.Field ? 1f - Smooth(arrival / 0.39f) : 0f;
                var opacity = ageAmount * (0.76f + 0.24f * wave) * (environment.Field ? 0.78f + stamp * .22f : 1f);
                var outward = right * Mathf.Cos(environment.Angle) + forward * Mathf.Sin(environment.Angle);
                groundFlames.Add(environment, ageScale, reach, height, opacity, stamp);
                // Two patches in three emit smoke threads (those where patch % 3 is 0 or 1), and
                // only after impact.
                if (impact && patch % 3 != 2)
                {
                    var threads = Mathf.Lerp(0.33f, 0.63f, Rand(patch, 77)) * (Dark ? .65f : 1f);
                    var side = Vector3.Cross(Vector3.up, outward);
                    var period = Mathf.Lerp(0.47f, 0.72f, Rand(patch, 68));
                    // Each patch re-emits a thread every period, 0.47 to 0.72 s. The random phase
                    // offset keeps patches from emitting in step.
                    var threadAge = arrival + Rand(patch, 69) * period;
                    var birthCycle = Mathf.FloorToInt(threadAge / period);
                    var threadCore = Dark ? new Color(0.49f, 0.3f, 0.76f) : new(0.79f, 0.75f, .71f);
                    // A thread lives 2.12 to 2.63 periods and starts up to 0.28 periods late. A
                    // thread three cycles back is therefore at least 2.72 periods old and always
                    // finished, so checking the latest three cycles is enough.
                    for (var offset = 0; offset < 3; offset++)
                    {
                        var cycle = birthCycle - offset;
                        if (cycle < 0) continue;
                        // The cycle is folded into the seed, so each new thread gets fresh size,
                        // bend and rise values.
                        var stream = patch * 97 + cycle;
                        var life = threadAge - (cycle + Rand(stream, 93) * .28f) * period;
                        var progress = life / (period * Mathf.Lerp(2.12f, 2.63f, Rand(stream, 94)));
                        if (progress <= 0f || progress >= 1f) continue;
                        // Alpha fades in over the first 18% of the thread's life and fades out
                        // from 28% to the end.
                        var alpha = Smooth(progress / .18f) * (1f - Smooth((progress - .28f) / 0.72f)) * ageAmount;
                        var size = environment.Size * Mathf.Lerp(0.6f, 0.91f, Rand(stream, 96)) * (1f + .2f * progress);
                        var bend = Mathf.Lerp(-0.82f, .82f, Rand(stream, 95));
                        var riseRate = Mathf.Lerp(.42f, 1.45f, Rand(stream, 97));
                        var position = environment.Position + environment.Size * progress * (outward * (0.12f + riseRate * progress) + side * bend)
                            + Vector3.up * (environment.Size * (.43f + life * Mathf.Lerp(1.2f, 2.3f, Rand(stream, 98))));
                        // The sprite index cycles 4 to 7 by patch and cycle, giving neighbouring
                        // threads different shapes.
                        groundSmoke.Add(4 + (patch + cycle) % 4, position, size, size * 1.28f, bend * (.28f + 0.25f * progress), threadCore, alpha * threads, default);
                    }
                }
                if (impact)
                {
                    var age = 0;
                    // Every third patch (patch % 3 == 0) gets seven embers and the others get
                    // five.
                    while (age < (patch % 3 == 0 ? 7 : 5))
                    {
                        // Because age stays below 11, patch * 11 + age gives each ember of each
                        // patch its own seed.
                        var spiral = patch * 11 + age;
                        // Journey loops from 0 to 1 at a speed of its own. The ember drifts
                        // outward with journey squared and climbs toward 1.93 to 3.8 flame heights
                        // before it wraps.
                        var journey = Mathf.Repeat(arrival * (.84f + Rand(spiral, 75) * 0.88f) + Rand(spiral, 67), 1f);
                        var across = (Rand(spiral, 79) - 0.5f) * (0.55f + 0.91f * journey) + .2f * Mathf.Sin(journey * 8f + spiral);
                        var position = environment.Position + (outward * (.1f + journey * journey) + Vector3.Cross(Vector3.up, outward) * across) * reach
                                       + Vector3.up * (height * (0.15f + journey * (1.78f + 1.87f * Rand(spiral, 80))));
                        var width = reach * Mathf.Lerp(0.026f, 0.081f, Rand(spiral, 76) * Rand(spiral, 81));
                        // The sine makes the ember opacity 0 at both ends of the journey, so the
                        // wrap from 1 back to 0 does not pop.
                        var emberOpacity = ageAmount * Mathf.Sin(journey * Mathf.PI) * (0.7f + 0.3f * wave);
                        AddEmber(position, width, Mathf.Lerp(2.7f, 1.2f, journey), Mathf.Sin(environment.Angle) * 0.38f, emberOpacity, ageScale, spiral);
                        age++;
                    }
                }
            }
        }

        private void FallParticles(Vector3 position, float size, float progress, float strength)
        {
            // The same 2.55 scale as GroundFlames and FallEmberTrail, so all fall animations share
            // one clock.
            var time = progress * 2.55f;
            // The four layered glows sit around a point 0.56 sizes below the rock. They stack
            // amber, gold and ivory from wide to tight to form the hot leading face.
            var center = position - Vector3.up * (size * .56f);
            glow.Add(8, center, size * 3.4f, size * 2.8f, 0f, Amber, strength * 0.49f, default);
            glow.Add(8, position + Vector3.up * (size * 0.51f), size * 3.28f, size * 4.7f, 0f, Amber, strength * .2f, default);
            glow.Add(8, center - Vector3.up * (size * 0.23f), size * 2.35f, size * 1.25f, 0f, Gold, strength * 0.88f, default);
            glow.Add(11, center - Vector3.up * (size * 0.29f), size * 1.59f, size * 0.88f, 0f, Ivory, strength * 0.7f, default);

            // The top of the sequence (centre plus height). The flame streaks, wisps, cinders and
            // licks below fade as they near it, so fire does not poke through the ceiling.
            var bodyTop = this.center.y + height;
            for (var streak = 0; streak < 14; streak++)
            {
                // Each streak loops on its own speed and phase. Cycle 0 is at the rock and cycle 1
                // is 2.4 sizes above it.
                var cycle = Mathf.Repeat(time * (.56f + Rand(streak, 73) * 0.37f) + Rand(streak, 74), 1f);
                // 2.399963 is the golden angle in radians, so successive indices spread evenly
                // around the circle without lining up.
                var angle = streak * 2.399963f + time * 0.68f + cycle * 1.7f;
                var across = right * Mathf.Cos(angle) + forward * Mathf.Sin(angle);
                var centre = position + Vector3.up * (size * (.65f + 1.75f * cycle)) + across * (size * (0.24f + 0.27f * cycle));
                // Fade rises over the first 16% of a cycle and falls from 56%. The last factor
                // dims the streak within about half a rock size of the ceiling.
                var fade = Smooth(cycle / 0.16f) * (1f - Smooth((cycle - .56f) / 0.44f)) * Smooth((bodyTop - centre.y) / Mathf.Max(.1f, size * 0.54f)) * strength;
                var width = size * (0.58f + 0.37f * Rand(streak, 75)) * (1f + cycle * 0.55f);
                volume.Add(streak % 4, centre, width, width * 1.68f, Mathf.Sin(angle) * 0.21f, MeteorFlameTint, fade * 0.7f, default);
                // Every even streak adds a white puff 0.34 sizes higher, in sprite slots 4 to 7.
                if (streak % 2 == 0) volume.Add(4 + streak % 4, centre + Vector3.up * (size * 0.34f), width * 1.46f, width * 2.04f, Mathf.Sin(angle) * 0.38f, White, fade * 0.72f, default);
            }

            for (var wisp = 0; wisp < 53; wisp++)
            {
                var cycle = Mathf.Repeat(time * (0.76f + Rand(wisp, 1) * 0.35f) + Rand(wisp, 2), 1f);
                // Even wisps spin one way and odd wisps the other, so the flame looks turbulent
                // instead of rotating as one body.
                var angle = wisp * 2.399963f + cycle * 3.8f + time * (wisp % 2 == 0 ? 0.85f : -0.63f);
                // Reach starts at 0.89 sizes, bulges to about 1.07 midway and ends at 0.31, so
                // wisps pull in toward the trail as they rise.
                var reach = size * (0.89f + Mathf.Sin(cycle * Mathf.PI) * 0.44f - cycle * 0.58f);
                var across = right * Mathf.Cos(angle) + forward * Mathf.Sin(angle);
                var rise = size * (-0.63f + 2.91f * cycle);
                var centre = position + across * reach + Vector3.up * rise;
                var fade = Smooth(cycle / 0.09f) * (1f - Smooth((cycle - 0.52f) / 0.48f)) * Smooth((bodyTop - centre.y) / Mathf.Max(.1f, size * 0.52f));
                var width = size * (0.47f + 0.48f * Rand(wisp, 3)) * (0.93f + cycle * 0.3f);
                var length = width * (1.5f + 1.3f * cycle);
                var roll = Mathf.Sin(angle) * Mathf.Lerp(0.66f, 0.11f, cycle);
                volume.Add(wisp % 4, centre, width, length, roll, MeteorFlameTint, strength * fade * (0.98f - .28f * cycle), default);
                // Every third wisp gets a white tip a little further out and higher. It is faded
                // against the ceiling over a wider band.
                if (wisp % 3 == 0)
                {
                    var tip = position + across * (reach * 1.1f) + Vector3.up * (rise + size * 0.48f);
                    var tipFade = fade * Smooth((bodyTop - tip.y) / Mathf.Max(0.12f, size * 0.85f));
                    volume.Add(4 + wisp % 4, tip, width * 1.55f, width * 2.15f, roll * 0.64f, White, tipFade * .62f, default);
                }
            }

            for (var mark = 0; mark < 22; mark++)
            {
                // The 22 marks are evenly spaced around the rock and the ring turns slowly with
                // progress. Their height ripples twice per turn.
                var angle = mark * 2f * Mathf.PI / 22 + progress * 0.9f;
                var across = right * Mathf.Cos(angle) + forward * Mathf.Sin(angle);
                var farness = size * (.84f + 0.21f * Rand(mark, 9));
                var lift = size * (-0.42f + 0.37f * Mathf.Sin(angle * 2f + time * 5f));
                var spot = position + across * farness + Vector3.up * lift;
                var age = size * (.28f + 0.29f * Rand(mark, 11));
                var rate = .42f + 0.53f * Rand(mark, 12);
                glow.Add(8, spot, age * 1.32f, age * 1.4f, Mathf.Sin(angle) * 0.64f, mark % 4 == 0 ? Ivory : Gold, strength * rate * 0.76f, default);
            }
        }

        private void FallEmberTrail(float progress, float strength)
        {
            var elapsed = progress * 2.55f;
            // Each cinder is shed from the rock and hangs where the rock was, which leaves a trail
            // behind the falling body.
            for (var cinder = 0; cinder < 178; cinder++)
            {
                var travel = Mathf.Lerp(.28f, .84f, Rand(cinder, 112));
                var cycle = Mathf.Repeat(elapsed / travel + Rand(cinder, 113), 1f);
                // The age within the loop is converted back into the progress at which the cinder
                // left the rock. For example, at progress 0.5 with travel 0.51 and cycle 0.5,
                // sampled is 0.5 - 0.255/2.55 = 0.4.
                var sampled = progress - travel * cycle / 2.55f;
                // Cinders shed before 0.16 are dropped, because the rock only begins to appear at
                // 0.15.
                if (sampled < 0.16f) continue;
                var angle = cinder * 2.399963f + 1.6f * cycle;
                var across = right * Mathf.Cos(angle) + forward * Mathf.Sin(angle);
                // The curl is sideways to the outward direction and grows with cycle, so cinders
                // swirl as they age.
                var curl = Vector3.Cross(Vector3.up, across) * (0.36f * cycle * Mathf.Sin(cinder + elapsed * 2.7f));
                var width = radius * (0.51f + Rand(cinder, 114) * 0.63f + cycle * (0.24f + Rand(cinder, 115) * 0.73f));
                var position = FallPosition(sampled) + across * width + curl
                               + Vector3.up * (radius * (-0.53f + 0.66f * Rand(cinder, 116)) + cycle * cycle * .62f);
                var opacity = strength * Smooth(cycle / 0.08f) * (1f - Smooth((cycle - 0.52f) / 0.48f));
                // Cinders fade out within 0.36 of the ceiling.
                opacity *= Smooth((center.y + height - position.y) / 0.36f);
                var len = Mathf.Lerp(0.032f, 0.108f, Rand(cinder, 117) * Rand(cinder, 118)) * Mathf.Clamp(radius, .65f, 1.45f);
                AddEmber(position, len, Mathf.Lerp(3.5f, 1.25f, cycle), 0.26f * Mathf.Sin(angle), opacity, elapsed, cinder);
            }
        }

        private void ImpactParticles(float age)
        {
            // Every streak, lick and puff ends by 1.66 s and the flash has decayed by a factor of
            // about e^-9.9 by 1.8 s, so later ages skip all work.
            if (age >= 1.8f) return;
            var flashTime = Smooth(age / 0.045f);
            // The flash rises from 0.78 to full over 45 ms while decaying with exp(-5.5 age). At
            // 0.5 s it is about 6% of its start.
            var flash = (0.78f + .22f * flashTime) * Mathf.Exp(-age * 5.5f);
            var center = this.center + Vector3.up * 0.32f;
            glow.Add(8, center, radius * 5.6f, radius * 3.8f, 0f, Amber, flash * .65f, default);
            glow.Add(9, center + Vector3.up * (radius * .22f), radius * 2.55f, radius * 2.3f, 0f, Gold, flash, default);
            glow.Add(10, center, radius * 1.43f, radius * 1.83f, 0f, Ivory, flash * 1.12f, default);
            glow.Add(11, center + Vector3.up * 0.16f, radius * 1.67f, radius * 1.42f, 0f, White, flash * 1.5f, default);

            // The streaks may climb at most 8.5 units, or 0.75 below the ceiling. The loop runs
            // only when that limit is above 3.2, which needs a height over 3.95.
            var liftLimit = Mathf.Clamp(height - 0.75f, 0f, 8.5f);
            for (var streak = 0; streak < 22 && liftLimit > 3.2f; streak++)
            {
                var birth = 0.025f + Rand(streak, 106) * 0.21f;
                var progress = (age - birth) / (0.44f + Rand(streak, 107) * 0.37f);
                if (progress is <= 0f or >= 1f) continue;
                var angle = streak * 2.399963f + 1.3f * progress;
                var across = right * Mathf.Cos(angle) + forward * Mathf.Sin(angle);
                // 1 - (1 - p)^2 eases the climb out, so streaks shoot up fast and slow near their
                // peak.
                var reach = liftLimit * (0.54f + 0.46f * Rand(streak, 108)) * (1f - (1f - progress) * (1f - progress));
                var gust = radius * (0.26f + .42f * Rand(streak, 109));
                var position = this.center + across * (gust * (0.39f + 0.61f * progress)) + Vector3.up * reach;
                var fade = Smooth(progress / .2f) * (1f - Smooth((progress - 0.31f) / 0.69f));
                volume.Add(streak % 4, position, gust * 1.17f, gust * 2.1f, Mathf.Sin(angle) * 0.21f, MeteorFlameTint, fade * 0.68f, default);
                // Every third streak adds a thin gold spark in slot 15 at its outer edge.
                if (streak % 3 == 0)
                    glow.Add(15, position + across * gust * 0.44f, gust * 0.064f, gust * .22f, Mathf.Sin(angle) * .42f, Gold, fade * 0.79f, default);
            }

            for (var lick = 0; lick < 104; lick++)
            {
                // The licks start within 0.15 s of impact, last 0.34 to 0.87 s, and spread out
                // over 20 to 99% of ringRadius.
                var delay = Rand(lick, 23) * 0.15f;
                var duration = 0.34f + Rand(lick, 20) * 0.53f;
                var progress = (age - delay) / duration;
                if (progress is <= 0f or >= 1f) continue;
                var angle = lick * 2.399963f + .77f;
                var across = right * Mathf.Cos(angle) + forward * Mathf.Sin(angle);
                var outward = 1f - (1f - progress) * (1f - progress);
                var distance = ringRadius * (.2f + 0.79f * Rand(lick, 21)) * outward;
                var above = radius * (0.16f + 1.71f * Rand(lick, 24)) * Mathf.Sin(progress * Mathf.PI * 0.86f);
                // Every third lick is pulled in to 38% of its distance and drawn narrower and
                // taller (1.02 by 1.89 instead of 1.31 by 1.32), which forms a central column.
                if (lick % 3 == 0) distance *= 0.38f;
                var position = center + across * distance + Vector3.up * above;
                var scale = radius * (0.55f + 0.8f * Rand(lick, 22)) * (0.41f + 0.78f * outward);
                var fade = Smooth(progress / .2f) * (1f - Smooth((progress - .43f) / 0.57f));
                // Licks dim as they approach the ceiling, and larger licks get a wider fade band.
                fade *= Smooth((this.center.y + height - position.y) / (0.41f + scale * .42f));
                var roll = Mathf.Sin(angle) * Mathf.Lerp(1.06f, 0.24f, progress);
                volume.Add(lick % 4, position, scale * (lick % 3 == 0 ? 1.02f : 1.31f), scale * (lick % 3 == 0 ? 1.89f : 1.32f),
                    roll, MeteorFlameTint, fade, default);
                // Every fifth lick adds a faint amber glow of its own.
                if (lick % 5 == 0)
                    glow.Add(10, position, scale * 1.35f, scale * 1.82f, roll, Amber, fade * 0.23f, default);
            }
            for (var puff = 0; puff < 70; puff++)
            {
                // The smoke puffs start within 0.26 s, last 0.63 to 1.4 s, drift outward and up,
                // and shift from warm orange to white as they age.
                var lifetime = 0.63f + Rand(puff, 31) * .77f;
                var delay = Rand(puff, 32) * 0.26f;
                var progress = (age - delay) / lifetime;
                if (progress <= 0f || progress >= 1f) continue;
                var angle = puff * 2.399963f + 1.9f;
                var across = right * Mathf.Cos(angle) + forward * Mathf.Sin(angle);
                var distance = ringRadius * (0.16f + 0.72f * Rand(puff, 33)) * (.18f + .82f * progress);
                var above = radius * (0.36f + 1.22f * Rand(puff, 34)) * (0.19f + progress * 0.7f);
                var position = this.center + across * distance + Vector3.up * above;
                var scale = radius * (0.87f + 1.3f * Rand(puff, 35)) * (0.58f + 0.74f * progress);
                var fade = Smooth(progress / 0.21f) * (1f - Smooth((progress - .42f) / 0.58f));
                volume.Add(4 + puff % 4, position, scale, scale * 1.31f, angle * 0.73f, Color.Lerp(new(1f, 0.76f, 0.51f), White, progress), fade * 0.79f, default);
            }
        }

        private void ImpactEmberBurst(float age)
        {
            // The latest streak is born at 0.48 s and lives at most 1.53 s, ending at 2.01 s, so
            // nothing is skipped by returning from 2.1 s.
            if (age >= 2.1f) return;
            for (var streak = 0; streak < 286; streak++)
            {
                // One streak in four may be born up to 0.48 s late. The rest leave within 0.16 s,
                // which gives a sharp burst followed by stragglers.
                var birth = streak % 4 == 0 ? Rand(streak, 120) * 0.48f : Rand(streak, 120) * 0.16f;
                var duration = Mathf.Lerp(0.37f, 1.53f, Rand(streak, 121));
                var progress = (age - birth) / duration;
                if (progress is <= 0f or >= 1f) continue;
                var angle = streak * 2.399963f;
                var across = right * Mathf.Cos(angle) + forward * Mathf.Sin(angle);
                var reach = ringRadius * Mathf.Lerp(.18f, 1.21f, Rand(streak, 122)) * (1f - (1f - progress) * (1f - progress));
                // 4p(1 - 0.91p) is an arc. It peaks at about 1.1 near p = 0.55 and ends at 0.36,
                // so embers land above where they started.
                var rise = radius * Mathf.Lerp(0.21f, 2.2f, Rand(streak, 123)) * (4f * progress * (1f - 0.91f * progress));
                var position = center + across * reach + Vector3.up * (rise + 0.09f);
                var width = Mathf.Lerp(0.032f, 0.112f, Rand(streak, 124) * Rand(streak, 125));
                var opacity = Smooth(progress / .055f) * (1f - Smooth((progress - 0.5f) / 0.5f));
                // As with the other particles, embers fade within 0.32 of the ceiling.
                opacity *= Smooth((center.y + height - position.y) / 0.32f);
                AddEmber(position, width, Mathf.Lerp(4.5f, 1.25f, progress), -Mathf.Sin(angle) * (0.7f + progress * 0.5f), opacity, age, streak);
            }
        }

        private void AddEmber(Vector3 p, float width, float stretch, float roll, float opacity, float time, int seed)
        {
            // Flicker is a sine at 20 to 36 rad per time unit, phased by seed, so embers shimmer
            // out of step. Alpha then ranges from 0.64 to 1.16 times the opacity.
            var flicker = 0.5f + 0.5f * Mathf.Sin(time * (20f + 16 * Rand(seed, 127)) + seed * 2.399963f);
            var alpha = opacity * (0.64f + 0.52f * flicker * flicker);
            // Seeds divisible by 4 are ivory and the others gold. Seeds divisible by 7 also get a
            // soft halo at a third of the alpha.
            embers.Add(15, p, width, width * stretch, roll, seed % 4 == 0 ? Ivory : Gold, alpha, default);
            if (seed % 7 == 0) embers.Add(9, p, width * 2.1f, width * 2.1f, roll, Ivory, alpha * 0.34f, default);
        }

        /// <summary>
        /// A deterministic integer hash. The same index and stream always return the same value,
        /// which is what lets particles be rebuilt from time each frame without stored state.
        /// </summary>
        private static float Rand(int index, int stream)
        {
            // Multiplications wrap in C#'s default unchecked arithmetic, and >>> is a logical
            // shift, so the sign bit does not smear into the result.
            var value = index * 1365458477 + stream * 1757159915;
            value = (value ^ (value >>> 16)) * 2146121005;
            value = (value ^ (value >>> 15)) * -2073254261;
            // The low 24 bits are divided by 2^24 - 1, which gives a value from 0 to 1 inclusive.
            return ((value ^ (value >>> 16)) & 16777215) / 16777215f;
        }

        public GameObject AudioAnchor => sound.gameObject;
        public Light SceneLight => light; public Vector3 LightPosition => sound.position;
        /// <summary>
        /// This is set from MeteorLighting.Reveal on each Draw call, so it only changes when Draw
        /// runs.
        /// </summary>
        public float RoomReveal { get; private set; }

        public void Draw(float progress, float age, Camera camera)
        {
            // Without a camera, sprites face a point 1.5 above origin and use the meteor's own
            // right and world up as billboard axes.
            var viewer = camera ? camera.transform : null;
            var viewerPosition = viewer ? viewer.position : origin + Vector3.up * 1.5f;
            // Every batch is emptied first, because the phase methods only append. Skipping this
            // would stack the particles of earlier frames.
            volume.Clear();
            glow.Clear();
            embers.Clear();
            groundFlames.Clear(viewerPosition);
            groundSmoke.Clear();
            Vector3 point;
            float lightStrength;
            // A negative age means the meteor is still falling and progress drives everything.
            // From age 0 the impact phase runs on age alone.
            if (age < 0f) DrawFall(progress, out point, out lightStrength);
            else DrawImpact(age, out point, out lightStrength);
            sound.position = point;
            // The dark variant lowers intensity to 73% and range to 88%.
            light.intensity = lightStrength * (Dark ? 0.73f : 1f);
            light.range = MeteorLighting.Range(progress, age) * (Dark ? 0.88f : 1f);
            light.color = MeteorLighting.Tint(progress, age, Dark);
            RoomReveal = MeteorLighting.Reveal(progress, age);
            var cameraRight = viewer ? viewer.right : right;
            var cameraUp = viewer ? viewer.up : Vector3.up;
            volume.Draw(viewerPosition, cameraRight, cameraUp, true);
            groundSmoke.Draw(viewerPosition, cameraRight, cameraUp, true);
            glow.Draw(viewerPosition, cameraRight, cameraUp, false);
            embers.Draw(viewerPosition, cameraRight, cameraUp, false);
            groundFlames.Draw();
        }

        private void DrawFall(float progress, out Vector3 lightPoint, out float intensity)
        {
            // The rock appears between progress 0.15 and 0.33, and it grows from 43% to full
            // radius between 0.15 and 0.91.
            var appear = Smooth((progress - 0.15f) / .18f);
            var targetSize = radius * Mathf.Lerp(.43f, 1f, Smooth((progress - 0.15f) / 0.76f));
            var rockPosition = FallPosition(progress);
            // The rock also stays hidden when radius is 0.12 or less, which happens when height is
            // under about 0.353.
            var visible = appear > 0.025f && radius > 0.12f;
            rock.gameObject.SetActive(visible);
            rock.SetPositionAndRotation(rockPosition, Quaternion.Euler(8f + progress * 23f, 36f + progress * 92f, 11f - progress * 21f));
            rock.localScale = new Vector3(1f, 0.94f, .92f) * (targetSize * Mathf.Lerp(0.72f, 1f, appear));

            DrawRoof(progress);
            // From progress 0.74 to 0.97 the ground begins to burn ahead of impact. The front ring
            // grows from 44% to 97% of ringRadius, at up to 0.66 strength.
            var diverge = Smooth((progress - 0.74f) / 0.23f);
            var frontRing = ringRadius * Mathf.Lerp(0.44f, 0.97f, diverge);
            if (diverge > 0.02f) GroundFlames(frontRing, diverge * 0.66f, progress * 2.55f, false);
            if (visible) { FallParticles(rockPosition, targetSize, progress, appear); FallEmberTrail(progress, appear); DrawFireBands(rockPosition, targetSize, progress, appear); }
            // When the rock is hidden, the light waits 0.42 below the top of the sequence.
            lightPoint = visible ? rockPosition - Vector3.up * (targetSize * 0.6f) : center + Vector3.up * (height - .42f);
            intensity = MeteorLighting.Intensity(progress, -1f);
        }

        private Vector3 FallPosition(float progress)
        {
            // Position holds until 0.12. It then accelerates (power 1.65) down from 0.58 radii
            // below the top to 0.92 radii above the centre. At progress 0.56 the fall fraction is
            // 0.5^1.65, about 0.32.
            var fall = Mathf.Pow(Mathf.Clamp01((progress - 0.12f) / 0.88f), 1.65f);
            return center + Vector3.up * Mathf.Lerp(height - radius * 0.58f, radius * .92f, fall);
        }

        private void DrawImpact(float age, out Vector3 lightPoint, out float intensity)
        {
            // The rock, ceiling sigil, fall axis and flame bands belong only to the fall, so they
            // are hidden once impact begins.
            rock.gameObject.SetActive(false);
            Hide(roofRings);
            Hide(axis);
            Hide(fireBands);
            // A cubic ease-out over 0.52 s. It drives the rim from 94% to 104.5% of ringRadius and
            // lifts the light from 0.65 to 1.25 above the centre.
            var progress = 1f - Mathf.Pow(1f - Mathf.Clamp01(age / 0.52f), 3f);
            var strength = (MeteorEmberStrength(age));
            var rim = ringRadius * Mathf.Lerp(0.94f, 1.045f, progress);
            DrawShockArcs(age, rim);
            ImpactParticles(age);
            ImpactEmberBurst(age);
            // During impact, GroundFlames takes age as elapsed and impact true, so field patches
            // ignite by their delays and every patch can gutter.
            GroundFlames(rim, strength, age, true);
            DrawFragments(age);
            lightPoint = center + Vector3.up * (.65f + 0.6f * progress);
            intensity = MeteorLighting.Intensity(1f, age);
        }
    }
}
