using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Photon.Realtime;
using Unity.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoClassMod;

public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
{
    /// <summary>
    /// The next time a collider or attacker may strike a barrier again; 0 lets the first hit
    /// through.
    /// </summary>
    private sealed class HitCycle
    {
        internal double Next;
    }

    /// <summary>
    /// Marks a slow walker's attack collider with the enemy that swung it and whether the swing
    /// was the mace, which skips the per-attacker barrier cooldown.
    /// </summary>
    private sealed class TrudgeHit
    {
        internal Enemy Enemy;
        internal bool Mace;
    }

    /// <summary>
    /// Where a thrown bomb head was on the previous step, so its motion can be swept against the
    /// barrier walls.
    /// </summary>
    private sealed class BombHeadMotion
    {
        internal Vector3 Root;
        internal Bounds Bounds;
    }

    private static readonly ConditionalWeakTable<EnemyBombThrowerHead, BombHeadMotion> BombHeadMotions = new();

    /// <summary>
    /// Captured state of a melee pull; CombatStepStillValid compares it with the live state at
    /// every step.
    /// </summary>
    private struct MeleePullScope
    {
        internal MeleePullTiming timing;
        internal int scene;
        internal string stamp;
        internal int actor;
        internal CombatState state;
        internal PlayerAvatar player;
    }

    private float GlassHudScale() => Mathf.Clamp(scale.Value, .6f, 2f);

    private static GlassTheme RoleGlassTheme(Role role, bool dark = false) => role switch
    {
        Role.Tank => GlassTheme.Tank,
        Role.Healer => GlassTheme.Healer,
        Role.Melee => GlassTheme.Melee,
        Role.Caster => dark ? GlassTheme.Dark : GlassTheme.Fire,
        _ => GlassTheme.Support,
    };

    private static bool IsLargeCartCannonPart(SemiFunc.itemType type) => type == SemiFunc.itemType.cart_cannon;

    /// <summary>
    /// Steps the shadow's delayed wave only while no melee dash holds the shadow, so a controlled
    /// shadow never releases its wave.
    /// </summary>
    private static IEnumerator GuardMeleeDashShadowWave(EnemyShadow shadow, IEnumerator original)
    {
        Enemy enemy = shadow ? MeleeDashShadowEnemy(shadow) : null;
        try
        {
            while (shadow && !MeleeDashControlled(enemy) && original.MoveNext())
                yield return original.Current;
        }
        finally
        {
            (original as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// After the dash stops, pulls the prepared targets toward the landing from PullAt until
    /// ImpactAt, stopping MeleePullStopDistance short of it and at walls, then knocks them down.
    /// </summary>
    private IEnumerator ResolveMeleePull(int actor, PlayerAvatar player, CombatState state,
        DashRoute route, int mapMask, MeleePullTiming timing)
    {
        var scope = new MeleePullScope
        {
            timing = timing, scene = SceneManager.GetActiveScene().handle, stamp = CombatStamp,
            actor = actor, state = state, player = player
        };
        while (!timing.Arrived)
        {
            if (!CombatStepStillValid(ref scope)) yield break;
            yield return null;
        }
        var landing = route.Points[route.Points.Length - 1];
        var starts = new List<Vector3>(timing.Targets.Count);
        var goals = new List<Vector3>(timing.Targets.Count);
        foreach (var (_, body) in timing.Targets)
        {
            var start = body ? body.position : landing;
            var flat = new Vector3(start.x - landing.x, 0f, start.z - landing.z);
            var goal = flat.magnitude <= MeleePullStopDistance ? start
                : new Vector3(landing.x, start.y, landing.z) + flat.normalized * MeleePullStopDistance;
            if (Physics.Linecast(start, goal, out RaycastHit wall, mapMask, QueryTriggerInteraction.Ignore))
                goal = Vector3.MoveTowards(wall.point, start, .3f);
            starts.Add(start);
            goals.Add(goal);
        }
        while (Time.time < timing.ImpactAt)
        {
            if (!CombatStepStillValid(ref scope)) yield break;
            float pull = Mathf.SmoothStep(0f, 1f, (Time.time - timing.PullAt) / MeleePullDuration);
            for (int i = 0; i < timing.Targets.Count; i++)
            {
                var (enemy, body) = timing.Targets[i];
                if (!SpawnedMonster(enemy) || !body || body.isKinematic) continue;
                body.MovePosition(Vector3.Lerp(starts[i], goals[i], pull));
                body.linearVelocity = Vector3.zero;
            }
            yield return null;
        }
        if (!CombatStepStillValid(ref scope)) yield break;
        foreach (var (enemy, body) in timing.Targets)
        {
            if (!SpawnedMonster(enemy)) continue;
            var stun = MonsterStunState(enemy);
            if (stun) StartMonsterStun(stun, Mathf.Max(MeleeKnockdownDuration, MeleeDashNativeStunTimer(stun)));
            var part = MonsterBody(enemy);
            if (part) part.DisableFollowRotation(MeleeKnockdownDuration, 2f);
            if (!body || body.isKinematic) continue;
            var away = body.position - landing;
            away.y = 0f;
            body.AddTorque(Vector3.Cross(Vector3.up, away.sqrMagnitude > .0001f ? away.normalized : Vector3.forward)
                * 3.5f, ForceMode.VelocityChange);
        }
    }

    /// <summary>
    /// Physics.ContactEvent handler: every touching pair between an enemy's body and another body
    /// feeds the held-object aggro, as the enemy body's OnCollisionStay does.
    /// </summary>
    private void OnHeldObjectContacts(PhysicsScene scene, NativeArray<ContactPairHeader>.ReadOnly headers)
    {
        if (!CombatAvailable || !IsAuthority) return;
        for (int i = 0; i < headers.Length; i++)
        {
            var header = headers[i];
            if (header.Body is not Rigidbody body || header.OtherBody is not Rigidbody other) continue;
            for (int p = 0; p < header.PairCount; p++)
            {
                ref readonly var pair = ref header.GetContactPair(p);
                RecordBodyContact(body, pair.Collider, other, pair.OtherCollider);
                RecordBodyContact(other, pair.OtherCollider, body, pair.Collider);
            }
        }
    }

    private void RecordBodyContact(Rigidbody enemyBody, Collider enemyCollider, Rigidbody itemBody, Collider itemCollider)
    {
        if (!enemyBody.GetComponentInParent<EnemyRigidbody>()) return;
        var parent = enemyBody.GetComponentInParent<EnemyParent>();
        if (parent) RecordHeldObjectContact(ParentEnemy(parent), itemBody.gameObject, enemyBody, itemBody, enemyCollider, itemCollider);
    }

    /// <summary>
    /// A monster's hit on a player behind an active barrier strikes the barrier instead.
    /// </summary>
    [HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
    private static class BarrierColliderHit
    {
        private static bool Prefix(HurtCollider __instance, PlayerAvatar __0)
        {
            var plugin = Active;
            if (plugin is not { CombatAvailable: true } || !plugin.BlocksMonsterCollider(__instance, __0)) return true;
            plugin.CheckBarrierHit(__instance, __0);
            return false;
        }
    }

    /// <summary>
    /// Sweeps a thrown bomb head against the barrier walls on each physics step.
    /// </summary>
    [HarmonyPatch(typeof(EnemyBombThrowerHead), "FixedUpdate")]
    private static class BombHeadBarrierStop
    {
        private static void Postfix(EnemyBombThrowerHead __instance)
        {
            var plugin = Active;
            if (plugin is not { IsAuthority: true, CombatAvailable: true }
                || !__instance.TryGetComponent(out Rigidbody body)) return;
            var bounds = new Bounds(body.position, Vector3.zero);
            foreach (var collider in __instance.GetComponentsInChildren<Collider>())
                if (collider.enabled && !collider.isTrigger) bounds.Encapsulate(collider.bounds);
            var motion = BombHeadMotions.GetValue(__instance, _ => new BombHeadMotion { Root = body.position, Bounds = bounds });
            plugin.StopBombHeadAtBarriers(body, bounds, motion);
        }
    }
}

/// <summary>
/// The static members ClassModPlugin.CombatLifecycle.cs imports with `using static`; none are read there yet.
/// </summary>
internal static class ClassModRuntime
{
}
