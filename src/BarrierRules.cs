/*
 * Provides small stateless rules for barrier damage and for dashing while holding an object, plus
 * a component that forwards a held object's collisions to the plugin. The relay passes its stored
 * Held and Token with every Enter and Stay contact. The geometry helper turns a polyline and its
 * cumulative travel distances into points between two progress fractions. The speed helper turns
 * frame positions into a capped velocity and can strip a carrying motion from it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoClassMod;

internal static class BarrierRules
{
    internal const float RecoveryMultiplier = 0.4f;

    /// <summary>
    /// Exempt hits deal nothing, and other hits deal a tenth of the raw value with negatives
    /// clamped to zero: 35 gives 3.5 and -5 gives 0.
    /// </summary>
    internal static float Damage(int rawDamage, bool exempt) => exempt ? 0f : Math.Max(0, rawDamage) * 0.10f;
}

internal readonly struct DashHeldStep(float progress, Vector3 position)
{
    internal readonly float Progress = progress;
    internal readonly Vector3 Position = position;
}

// 들린 오브젝트의 시각 위치는 마지막 로컬 위치와 같은
// 프레임 안에 네트워크 보정으로 흔들릴 수 있다.
internal sealed class DashHeldContactRelay : MonoBehaviour
{
    internal ClassModPlugin Owner;
    internal PhysGrabObject Held;
    internal int Token;

    /// <summary>
    /// With no Owner set, the contact is dropped; the relay does no filtering of its own.
    /// </summary>
    private void OnCollisionEnter(Collision collision)
        => Owner?.ObserveDashHeldContact(Held, Token, collision);

    private void OnCollisionStay(Collision collision)
        => Owner?.ObserveDashHeldContact(Held, Token, collision);
}

internal static class DashHeldGeometry
{
    /// <summary>
    /// travel holds the cumulative distance at each point. With travel 0,2,4 and from 0.25, to
    /// 0.75, start is 1 and end is 3: it yields (0.5, points[1]), then (0.75, the midpoint of
    /// points[1] and points[2]), and stops.
    /// </summary>
    internal static IEnumerable<DashHeldStep> Steps(Vector3[] points, float[] travel, float from, float to)
    {
        from = Mathf.Clamp01(from);
        to = Mathf.Clamp01(to);
        if (points.Length < 2 || points.Length != travel.Length || to <= from) yield break;

        var total = travel[^1];
        if (total <= 0.000001f) yield break;
        var start = from * total;
        var end = to * total;
        for (var i = 1; i < points.Length; i++)
        {
            if (travel[i] <= start) continue;
            if (travel[i] >= end)
            {
                var span = travel[i] - travel[i - 1];
                // A zero-length segment jumps straight to its far point.
                var amount = span <= 0 ? 1 : (end - travel[i - 1]) / span;
                yield return new(to, Vector3.Lerp(points[i - 1], points[i], amount));
                yield break;
            }
            yield return new(travel[i] / total, points[i]);
        }
        yield return new(to, points[^1]);
    }

    internal static float StopProgress(float from, float to, float clear, float distance)
        => Mathf.Lerp(from, to, distance > 0.000001f ? Mathf.Clamp01(clear / distance) : 0);
}

internal static class DashHeldSpeedMath
{
    internal static Vector3 Velocity(Vector3 previous, Vector3 current, float seconds)
    {
        var delta = current - previous;
        // Non-finite input or a non-positive interval gives zero, and the result is capped at a
        // magnitude of 100.
        if (!float.IsFinite(delta.sqrMagnitude) || !float.IsFinite(seconds) || seconds <= 0) return Vector3.zero;
        return Vector3.ClampMagnitude(delta / seconds, 100);
    }

    // 들고 있는 오브젝트가 겸사의 힘으로 튀긴 몸체를 빠르게 방출한 경우 그 몸체가 인식되지 못한다.
    internal static Vector3 WithoutTransport(Vector3 current, Vector3 transport)
    {
        var transportSpeed = transport.magnitude;
        if (!float.IsFinite(current.sqrMagnitude) || !float.IsFinite(transportSpeed)
            || transportSpeed <= 0.0001f) return current;
        var direction = transport / transportSpeed;
        // Only the part along the transport direction is removed, between zero and the transport
        // speed. Current (5,0,0) with transport (3,0,0) gives (2,0,0), while current (-4,0,0) is
        // left unchanged because its dot product is negative.
        var along = Mathf.Min(transportSpeed, Mathf.Max(0, Vector3.Dot(current, direction)));
        return current - direction * along;
    }
}
