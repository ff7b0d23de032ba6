/*
 * Computes the shape, timing and fade of fire-impact wisps and embers as pure functions of index,
 * pulse, phase and age. It also finds floor and ceiling heights for a ground spell by casting
 * vertical rays against static structure. The curve functions share no state, and the caller
 * supplies the sample position t and a normalized age. The terrain helpers share one hit buffer.
 * FollowFloor walks toward a destination in short steps, and each step calls TryFloorNear, which
 * uses TryVerticalHit and FloorScore to choose the hit that lies closest to an expected height.
 */
using System;
using UnityEngine;

namespace RepoClassMod;

internal static class FireImpactWispCurve
{
    internal const int Samples = 45;
    // 1·2차는 절반이 끝까지 재결합 데이터를 이어받고, 3차는 자체 잔상만 남긴다.
    internal static bool LeavesWisp(int pulse, int index) => pulse < 2 && index % 2 == 0;
    /// <summary>
    /// Large impacts fork every wisp, while small ones fork only index 0.
    /// </summary>
    internal static bool HasFork(bool large, int index) => large || index == 0;
    /// <summary>
    /// The wisp starts 62% of the way through the particle's life, so a particle emitted at 1.0
    /// with a life of 0.5 starts its wisp at 1.31.
    /// </summary>
    internal static float Start(float emittedAt, float particleLife) => emittedAt + particleLife * 0.62f;
    /// <summary>
    /// Index modulo 3 cycles through three lengths: small wisps with index 0, 1 and 2 last 0.39,
    /// 0.413 and 0.436.
    /// </summary>
    internal static float Lifetime(bool large, int index) => (large ? 0.53f : 0.39f) + 0.023f * (index % 3);
    internal static float Width(bool large, int index) => (large ? 0.40f : 0.138f) * (0.85f + 0.11f * (index % 3));
    // 화염구의 중대 충격이 2차의 작은 충격보다 약 0.05~0.07초 늦게 도달한다.
    internal static float EmberTime(bool large, int pulse) => large ? 0.22f + 0.11f * pulse : 0.16f + 0.08f * pulse;
    /// <summary>
    /// Each pulse removes one ember, so large impacts give 3, then 2, then 1.
    /// </summary>
    internal static int EmbersPerWisp(bool large, int pulse) => (large ? 3 : 2) - pulse;

    internal static (float Time, float Radius, float Width, float Rise, float Drag, float Life)
        Ember(bool large, int index, int count, int pulse, float phase)
    {
        // 파편 사이의 넓은 빈 공간은 그 지점을 잇는 잔상이 커버한다.
        var jitter = 0.5f + 0.5f * MathF.Sin(phase * 3.1f + index * 4.2f + pulse * 1.7f);
        // Jitter lies in 0..1, and the time spreads embers over roughly 0.40..0.82 by index: with
        // index 0 of 4 and jitter 0, the time is about 0.419.
        var uniform = 0.40f + 0.42f * (index + 0.18f + jitter * 0.64f) / count;
        // Radius, drag, rise, width and life all scale with the same jitter, so one ember is
        // larger, slower, higher and longer-lived together. A large radius falls within
        // 0.068..0.129.
        var radius = (large ? 0.100f : 0.039f) * (0.68f + 0.61f * jitter);
        var drag = (large ? 0.43f : 0.33f) * (0.62f + 0.38f * jitter);
        var rise = 0.38f + jitter * 0.30f;
        var width = 0.13f + 0.13f * jitter;
        var life = 0.50f + 0.28f * jitter;
        return (uniform, radius, width, rise, drag, life);
    }

    /// <summary>
    /// Opacity fades in over the first 0.15 of age and fades out from 0.34 to 1, and it is zero
    /// outside (0,1). At age 0.5 it is about 0.85.
    /// </summary>
    internal static float Opacity(float age)
        // 8ms 반짝임으로 끝나던 원 단위 트레일과 달리 누적된 잔상은 최대 0.75초 동안 대기를 타고 식는다.
        => age is <= 0 or >= 1 ? 0 : Smooth(age / 0.15f) * (1 - Smooth((age - 0.34f) / 0.66f));

    internal static (float Distance, float Lateral, float Drag, float Width, float Opacity, float EndWidth)
        Sample(float t, float age, float phase, bool fork)
    {
        // A fork covers only the 0.34..0.95 stretch of its parent body.
        var progress = fork ? 0.34f + t * 0.61f : t;
        var distance = 0.08f + age * 0.29f;
        // The wisp drifts outward and shortens as it ages: at age 0 it spans 0.08..0.91, and at
        // age 1 it spans 0.37..1.01.
        var length = 0.83f - 0.19f * age * age;
        var along = distance + length * progress;
        var primary = MathF.Sin(progress * (6.4f + 3.3f * age) + phase - age * 2.9f);
        var secondary = MathF.Sin(progress * 15.4f - phase * 0.68f - age * 5.1f);
        // Two sines set the sideways wobble, which grows with age and ramps from 47% at the root
        // to full strength at the tip.
        var lateral = (primary * (0.081f + 0.055f * age) + secondary * 0.024f) * (0.47f + 0.53f * progress);
        // 같은 짧은 민들레 칼날이지만 길이와 폭을 30% 낮춰 기존 것의 70% 크기로 만든다.
        var bodyWidth = age * (0.066f + 0.27f * progress * progress)
            + 0.081f * progress * progress
            + 0.058f * MathF.Sin(progress * 5.7f + phase * 0.71f - 2.2f * age) * progress;
        // This drag value is used only to bend, widen and pull back forks.
        var drag = t * t * (0.68f + age * 0.62f);
        if (fork)
        {
            lateral += drag * 0.14f * MathF.Sin(phase + 0.6f);
            bodyWidth += drag * 0.125f;
            along -= drag * 0.064f;
        }
        // The envelope rises over t 0..0.24 and falls over 0.60..1, so the width is zero at both
        // ends.
        var body = Smooth(t / 0.24f) * (1 - Smooth((t - 0.60f) / 0.40f));
        var wispWidth = body * (0.78f + 0.13f * MathF.Sin(progress * 16.7f + phase + age * 2.2f) + 0.035f * secondary)
            * (fork ? 0.61f : 1f) * (1f + age * 0.48f);
        // This wobbling value drops by 0.94 across the age range. Parts of the wisp go dim at
        // different times, and the 0.16 floor in the opacity keeps them faint rather than hidden.
        var time = 0.5f + 0.29f * MathF.Sin(t * 13.7f + phase) + 0.18f * MathF.Sin(t * 28.3f - phase) + 0.48f - age * 0.94f;
        var segment = Smooth(time / 0.35f);
        var sample = Opacity(age) * (0.16f + 0.84f * segment) * (fork ? 0.63f : 1f);
        // The taper starts at 1 and settles at 0.45 once age reaches 0.88.
        var emberTaper = 1f - Smooth((age - 0.13f) / 0.75f) * 0.55f;
        return (along, lateral, bodyWidth, wispWidth, sample, emberTaper);
    }

    private static float Smooth(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        // This is a clamped smoothstep, 3t² − 2t³, so 0.5 maps to 0.5.
        return t * t * (3f - 2f * t);
    }
}

// 주문 스킬 전용 지면 유지 규칙.
// 이동 경로는 황천보의 기존 감지를 보존하고, 착지와 판정 높이만 이 주문 안에서 고정한다.
internal static class MeteorTerrain
{
    /// <summary>
    /// FloorStep caps the horizontal length of each walk step. FloorRise and FloorDrop bound how
    /// far above and below the current height each step searches.
    /// </summary>
    private const float FloorStep = 0.48f,
        FloorRise = 0.73f,
        FloorDrop = 0.80f,
        SurfaceSkin = 0.045f,
        DamageBelowFloor = 3f;
    /// <summary>
    /// A mask value of 1 selects Unity layer 0 only.
    /// </summary>
    private const int StructureMask = 1;
    /// <summary>
    /// Every cast overwrites this shared buffer, so TryVerticalHit reads all of its hits before
    /// returning.
    /// </summary>
    private static readonly RaycastHit[] TerrainHits = new RaycastHit[24];

    internal static Vector3 CasterFloor(Vector3 feet)
    {
        // With no floor between 0.24 above and 12 below, the feet are returned unchanged.
        if (TryFloorNear(feet, 0.24f, 12f, feet.y, out var hit)) feet.y = hit.point.y;
        return feet;
    }

    internal static Vector3 FollowFloor(Vector3 ground, Vector3 destination)
    {
        var flatDestination = destination - ground;
        flatDestination.y = 0;
        var distance = flatDestination.magnitude;
        if (distance < 0.001f) return ground;
        var direction = flatDestination / distance;
        // A walk of 1.0 uses 3 steps of about 0.333 each.
        var steps = Mathf.CeilToInt(distance / FloorStep);
        var stepDistance = distance / steps;
        var height = ground.y;
        var slope = 0f;
        var hadFloor = false;
        for (var i = 1; i <= steps; i++)
        {
            var point = ground + flatDestination * ((float)i / steps);
            point.y = height;
            // The last slope is extrapolated so that ramps keep tracking, clamped to a drop of at
            // most 0.80 and a rise of at most FloorRise.
            var expected = height + Mathf.Clamp(slope * stepDistance, -0.80f, FloorRise);
            hadFloor = TryFloorNear(point, FloorRise, FloorDrop, expected, out var floor);
            if (hadFloor)
            {
                height = floor.point.y;
                // This is the rise per unit of horizontal travel: moving along +x up a 45° ramp
                // with normal (-0.707,0.707,0) gives a slope of 1.
                slope = -Vector3.Dot(floor.normal, direction) / floor.normal.y;
            }
            else slope = 0;
        }
        destination.y = height;
        // Only the last step decides the fallback. If it found no floor, a search reaching 12
        // below the destination is tried.
        if (!hadFloor && TryFloorNear(destination, 0f, 12f, height, out var arrival))
            destination.y = arrival.point.y;
        return destination;
    }

    internal static bool TryGroundEffectFloor(Vector3 reference, out RaycastHit floor)
        => TryFloorNear(reference, 0.66f, 3f, reference.y, out floor);

    // 기존 화염탄 전용 지점과 달리 유물은 발생 지점의 지면에서 최소 높이에 고정한다.
    internal static bool HitsHeight(Vector3 landingFloor, Vector3 target)
    {
        // Targets more than 3 below the landing floor are excluded. Any other target is hit only
        // when nothing overhead lies between the floor and the target.
        if (target.y < landingFloor.y - DamageBelowFloor) return false;
        return !TryOverhead(new(target.x, landingFloor.y + SurfaceSkin, target.z), target, out _);
    }

    internal static float CeilingHeight(Vector3 ground, float height)
    {
        var lower = ground + Vector3.up * SurfaceSkin;
        var upper = ground + Vector3.up * height;
        // The result is the clear height less a 0.15 margin, never below zero: ground y 0, height
        // 4 and a ceiling at 2.5 give 2.35.
        return TryOverhead(lower, upper, out var ceiling) ? Mathf.Max(0, ceiling - ground.y - 0.15f) : height;
    }

    private static bool TryOverhead(Vector3 lower, Vector3 upper, out float height)
    {
        height = upper.y;
        var distance = upper.y - lower.y;
        if (distance <= SurfaceSkin) return false;

        // An upward ray finds the lowest downward-facing surface. Downward rays then search below
        // it for up to four upward-facing surfaces, and each one found lowers the height.
        var blocked = TryVerticalHit(lower, Vector3.up, distance, 0.25f, lower.y, out var ceiling);
        if (blocked) height = ceiling.point.y;

        // Surfaces less than 0.9 above the lower point are not counted as overhead.
        var clearBottom = lower.y + 0.9f;
        upper.y = blocked ? height - SurfaceSkin : upper.y;
        for (var occluders = 0; occluders < 4; occluders++)
        {
            if (!TryVerticalHit(upper, Vector3.down, upper.y - clearBottom, 0.57f, lower.y, out var occluder)) break;
            height = occluder.point.y;
            blocked = true;
            upper.y = height - SurfaceSkin;
        }
        return blocked;
    }

    private static bool TryFloorNear(Vector3 point, float up, float down, float expected, out RaycastHit floor)
    {
        var origin = point + Vector3.up * (up + SurfaceSkin);
        var bottom = point.y - down - SurfaceSkin;
        if (!TryVerticalHit(origin, Vector3.down, origin.y - bottom, 0.57f, expected, out floor)) return false;
        // When the chosen hit lies more than 0.11 above the expected height, the ray is recast
        // from just below it, up to three times. With expected 0 and a first hit at 1.0, a recast
        // that finds 0 scores 0 against 1.045 and replaces it.
        for (var occluders = 0; occluders < 3 && floor.point.y > expected + 0.11f; occluders++)
        {
            origin.y = floor.point.y - SurfaceSkin;
            if (!TryVerticalHit(origin, Vector3.down, origin.y - bottom, 0.57f, expected, out var upper)
                || FloorScore(upper.point.y, expected) >= FloorScore(floor.point.y, expected)) break;
            floor = upper;
        }
        return true;
    }

    // RaycastAll은 매 프레임 배열을 새로 할당해 드리프트 중 GC를 유발한다.
    // RaycastNonAlloc으로 동일 쿼리를 재사용 버퍼에 담아 할당 없이 처리한다.
    // 버퍼(24)가 가득 차면 RaycastAll로 폴백해 정확성을 유지한다.
    private static bool TryVerticalHit(Vector3 start, Vector3 direction, float distance, float minNormal,
        float preferredHeight, out RaycastHit best)
    {
        best = default;
        if (distance <= 0) return false;
        var count = Physics.RaycastNonAlloc(start, direction, TerrainHits, distance, StructureMask,
            QueryTriggerInteraction.Ignore);
        var hits = TerrainHits;
        // A full buffer may have cut off some hits, so RaycastAll fetches all of them.
        if (count == hits.Length)
        {
            hits = Physics.RaycastAll(start, direction, distance, StructureMask, QueryTriggerInteraction.Ignore);
            count = hits.Length;
        }
        var bestScore = float.PositiveInfinity;
        for (var i = 0; i < count; i++)
        {
            var hit = hits[i];
            // For a downward ray this keeps surfaces whose normal.y is at least minNormal, and for
            // an upward ray it keeps surfaces facing down.
            if (-hit.normal.y * direction.y < minNormal) continue;
            var score = FloorScore(hit.point.y, preferredHeight);
            // The score is checked first, so component lookups run only for better candidates.
            if (score >= bestScore || !IsStructure(hit.collider)) continue;
            best = hit;
            bestScore = score;
        }
        return bestScore < float.PositiveInfinity;
    }

    private static float FloorScore(float height, float expected)
        => Mathf.Abs(height - expected) + (height > expected + SurfaceSkin ? SurfaceSkin : 0f);

    // 밭 상자 같은 섬세한 소도구는 벽면 형태로 어색하게 짧아지지 않도록 무시한다.
    private static bool IsStructure(Collider collider) => collider
        && !collider.attachedRigidbody && !collider.GetComponentInParent<PhysGrabObject>()
        && !collider.GetComponentInParent<StaticGrabObject>();
}
