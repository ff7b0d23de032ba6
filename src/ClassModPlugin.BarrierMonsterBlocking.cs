/*
 * Stops monsters from crossing active barriers and turns monster attacks into barrier damage. An
 * active barrier is a RangedSupport player's CombatState that passes IsActiveBarrier, and
 * ActiveBarriers lists them lazily. UpdateBarrierMovement runs on the authority and fills two
 * parallel lists, barrierSweep and barrierTraces, so that index i in each refers to the same
 * barrier. StopMonsterAtBarriers then sweeps each monster's bounds against every barrier's walls,
 * pushes it back, and records the corrected pose in every trace. CheckBarrierHit and
 * TryApplyBarrierStrike pick a barrier, then apply damage through ApplyBarrierStrike under
 * per-attack and per-attacker cooldowns. BuildBarrierOutline produces the wall quads that
 * BuildBarrierWalls turns into collision walls.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// ClosestPoint returns the point itself when it is inside a collider, so a point counts as
        /// inside when within the square root of 0.0001 of any enabled RoomVolume-layer
        /// volume.
        /// </summary>
        static bool InsideBarrier(CombatState state, Vector3 point)
        {
            // Only colliders on this layer count for the inside test. BuildBarrierOutline skips
            // this layer, so the containment volumes and the wall boxes are separate sets of
            // colliders.
            int layer = LayerMask.NameToLayer("RoomVolume");
            // BarrierVolumes stays null until UpdateBarrierMovement fills it. Until then every
            // point counts as outside.
            if (state.BarrierVolumes != null)
                foreach (Collider volume in state.BarrierVolumes)
                    if (volume && volume.enabled && volume.gameObject.layer == layer &&
                        (volume.ClosestPoint(point) - point).sqrMagnitude < .0001f)
                        return true;
            return false;
        }
        void CheckBarrierHit(HurtCollider attack, PlayerAvatar victim = null)
        {
            // Hits from the bang barrier and the beamer laser take their own paths and never reach
            // the barrier damage below.
            if (TryHandleBangBarrierHit(attack) || IsBeamerLaser(attack))
                return;
            // Only the authority applies barrier damage, and only for attacks that can hurt
            // players, either by kill or by positive damage. It also needs at least one active
            // barrier.
            if (!CombatAvailable || !IsAuthority || !attack.playerLogic ||
                (!attack.playerKill && attack.playerDamage <= 0) || !HasActiveBarrier())
                return;
            double now = Now;
            // The per-attack cooldown lives in a ConditionalWeakTable keyed by the HurtCollider.
            // ClearBarrierMonsters replaces the table, which resets every attack's cooldown.
            HitCycle attackHit = barrierHits.GetOrCreateValue(attack);
            if (now < attackHit.Next)
                return;
            // MarkTrudgeHit registers these colliders. A mace hit is exempt from the per-attacker
            // cooldown and does not set it.
            TrudgeHits.TryGetValue(attack, out TrudgeHit trudgeHit);
            Enemy attacker = AttackEnemy(attack, trudgeHit);
            if (!attacker)
                return;
            bool exempt = trudgeHit != null && trudgeHit.Mace;
            Collider hitbox = AttackCollider(attack);
            if (!hitbox || !hitbox.enabled)
                return;
            int actor = 0, rawDamage = 0;
            Vector3 edge = default;
            Vector3 target = attacker.transform.position;
            // selectedAge holds the squared distance from a contact point to the attacker's root.
            // The barrier whose contact lies closest to the attacker wins, and it starts at
            // infinity so the first valid contact is always taken.
            float selectedAge = float.PositiveInfinity;
            CombatState selected = null;
            // An explicit victim takes precedence over whoever the attacker is chasing.
            PlayerAvatar focus = victim ? victim : ChaseTarget(attacker);
            // The segment runs from the monster to the focus player's head. Its crossing point is
            // used only when the hitbox lies within 0.2 of it, the square root of 0.04.
            bool hasIntersection = TryMonsterBarrierIntersection(attacker, focus, out var separated,
                out Vector3 separatedEdge) &&
                (hitbox.ClosestPoint(separatedEdge) - separatedEdge).sqrMagnitude <= 0.04f;
            foreach (var barrier in ActiveBarriers())
            {
                int id = barrier.Actor;
                CombatState state = barrier.State;
                if (state.BarrierRuntime == null)
                    continue;
                Vector3 contact;
                PlayerAvatar player;
                // The barrier found by the segment test reuses that crossing point. Other barriers
                // try the strike-point lookup first, then fall back to bisection toward the focus
                // player.
                if (hasIntersection && ReferenceEquals(state, separated.State))
                {
                    contact = separatedEdge;
                    player = focus;
                }
                else if (!TryBarrierStrikePoint(state, attacker, hitbox, out contact, out player))
                {
                    player = focus;
                    if (!Alive(player) || !FindBarrierHitEdge(state, attacker, player, hitbox,
                            out contact))
                        continue;
                }
                // A kill attack on a living player deals that player's current health as raw
                // damage. For example, a player at 80 health gives a raw value of 80. Otherwise
                // the attack's playerDamage is used.
                int candidate = attack.playerKill && Alive(player) ? Health(player.playerHealth) : attack.playerDamage;
                float age = (contact - target).sqrMagnitude;
                // Because the comparison is strict, a tie keeps the barrier found first.
                if (candidate <= 0 || age >= selectedAge)
                    continue;
                (actor, selected, rawDamage, edge, selectedAge) =
                    (id, state, candidate, contact, age);
            }
            BarrierRuntime runtime = selected?.BarrierRuntime;
            if (runtime == null)
                return;
            // A second cooldown is kept per monster inside the chosen barrier's runtime, so one
            // monster cannot strike the same barrier faster than ApplyBarrierStrike allows.
            HitCycle attackerHit = runtime.Attackers.GetOrCreateValue(attacker);
            if (!exempt && now < attackerHit.Next)
                return;
            // The attack's cooldown is set before damage is applied. For example, a cooldown of
            // 0.5 at time 10 allows the next hit at 10.5. A cooldown of zero or less gives
            // infinity, so that collider never strikes a barrier again until the table is
            // replaced.
            attackHit.Next = attack.playerDamageCooldown > 0
                ? now + attack.playerDamageCooldown : double.PositiveInfinity;
            ApplyBarrierStrike(actor, selected, attackerHit, rawDamage, exempt, edge, now);
        }
        static bool FindBarrierHitEdge(CombatState shield, Enemy enemy, PlayerAvatar target,
            Collider hitbox, out Vector3 edge)
        {
            edge = default;
            // inside starts at the monster and outside at the target. Through the bisection they
            // stay the points on the monster's side and on the far side, whichever of them is
            // really inside the volume.
            Vector3 inside = enemy.transform.position;
            Vector3 outside = target.transform.position;
            // Both endpoints are flattened onto the hitbox's horizontal plane.
            float height = hitbox.bounds.center.y;
            inside.y = outside.y = height;
            bool monsterInside = InsideBarrier(shield, inside);
            // If the monster and the target sit on the same side of this barrier, the line between
            // them never crosses it and there is no edge.
            if (monsterInside == InsideBarrier(shield, outside))
                return false;
            // Each of the 8 halvings keeps the half whose ends differ, so the gap shrinks to 1/256
            // of its start. For example, a 5 m gap ends near 2 cm wide.
            for (int i = 0; i < 8; i++)
            {
                Vector3 middle = (inside + outside) * 0.5f;
                if (InsideBarrier(shield, middle) == monsterInside)
                    inside = middle;
                else outside = middle;
            }
            edge = (inside + outside) * 0.5f;
            // The edge only counts when the attack hitbox reaches within 0.2 of it.
            return (hitbox.ClosestPoint(edge) - edge).sqrMagnitude <= 0.04f;
        }
        void ApplyBarrierStrike(int actor, CombatState shield, HitCycle cooldown, int raw,
            bool exempt, Vector3 edge, double now)
        {
            // BarrierRules.Damage converts the raw player damage, with exempt hits passed through
            // as a flag.
            float damage = BarrierRules.Damage(raw, exempt);
            // Hit points are floored at zero, so a barrier at 0 always takes the break branch
            // below.
            shield.BarrierHp = Mathf.Max(0, shield.BarrierHp - damage);
            // A hit that is not exempt starts a 0.2 s per-attacker cooldown. Mace hits leave the
            // cooldown untouched.
            if (!exempt) cooldown.Next = now + 0.2;
            PublishClassEffect(ClassEffect.BarrierImpact, edge, default, null, actor);
            OwnerEffect(actor, "barrier-impact", 0, edge);
            // A broken barrier is switched off through StopToggle and its owner is notified. A
            // barrier that survives is synced only when it actually lost hit points.
            if (shield.BarrierHp <= 0)
            {
                StopToggle(actor, shield, now, true);
                Notify(actor, "방어막 파괴");
            }
            else if (damage > 0) SyncState(actor, shield);
        }
        void TryApplyBarrierStrike((int Actor, CombatState State) barrier, Enemy enemy,
            int raw, Vector3 point)
        {
            // This entry point is for callers that already know the barrier and the contact point.
            // It checks the same authority and barrier conditions itself and always applies the
            // per-monster cooldown.
            if (!CombatAvailable || !IsAuthority || !enemy || raw <= 0 ||
                !IsActiveBarrier(barrier.State) || barrier.State.BarrierRuntime == null)
                return;
            double now = Now;
            var cooldown = barrier.State.BarrierRuntime.Attackers.GetOrCreateValue(enemy);
            if (now >= cooldown.Next)
                ApplyBarrierStrike(barrier.Actor, barrier.State, cooldown, raw, false, point, now);
        }
        static Enemy AttackEnemy(HurtCollider attack, TrudgeHit trudge)
        {
            // The pattern match rejects a null reference, and the second test rejects a destroyed
            // Unity object, so a stale cached enemy falls through to the host lookups.
            if (trudge?.Enemy is { } cached && cached) return cached;
            if (attack.enemyHost) return attack.enemyHost;
            EnemyParent parent = attack.GetComponentInParent<EnemyParent>();
            return parent ? ParentEnemy(parent) : null;
        }
        bool SeparatedByBarrier(Enemy enemy, PlayerAvatar player) =>
            TryMonsterBarrierIntersection(enemy, player, out _, out _);
        bool BlocksMonsterCollider(HurtCollider attack, PlayerAvatar player)
        {
            // The bang barrier handler may decide the outcome first. Otherwise a hit is blocked
            // when the line from monster to player crosses any active barrier wall. A null enemy
            // is never blocked.
            if (TryBlockBangBarrierHit(attack, player, out bool blocked))
                return blocked;
            TrudgeHits.TryGetValue(attack, out TrudgeHit trudgeHit);
            return SeparatedByBarrier(AttackEnemy(attack, trudgeHit), player);
        }
        static Vector3 PlayerBarrierTarget(PlayerAvatar player)
        {
            // The player's vision transform, the head, is preferred. The avatar root is used when
            // it is missing.
            Transform vision = player.PlayerVisionTarget ? player.PlayerVisionTarget.VisionTransform : null;
            return vision ? vision.position : player.transform.position;
        }
        bool TryMonsterBarrierIntersection(Enemy enemy, PlayerAvatar player,
            out (int Actor, CombatState State) barrier, out Vector3 edge)
        {
            barrier = default;
            edge = default;
            if (!enemy || !player) return false;
            // The segment starts at the monster's center transform when there is one, so it runs
            // roughly chest to head.
            Vector3 monster = enemy.CenterTransform ? enemy.CenterTransform.position : enemy.transform.position;
            return TryBarrierSegment(monster, PlayerBarrierTarget(player), out barrier, out edge);
        }
        static void MarkTrudgeHit(SlowWalkerAttack attack, GameObject root, bool mace)
        {
            if (!root || !attack.enemy) return;
            // Inactive children are included, so every HurtCollider under the root is tagged with
            // the attacking enemy and the mace flag, even if it is enabled later.
            foreach (HurtCollider collider in root.GetComponentsInChildren<HurtCollider>(true))
            {
                var hit = TrudgeHits.GetValue(collider, _ => new TrudgeHit());
                hit.Enemy = attack.enemy;
                hit.Mace = mace;
            }
        }
        static bool BarrierKeepsMonsterSpawned(EnemyParent parent)
        {
            ClassModPlugin active = Active;
            // barrierDespawnBypass lets DespawnOutsideBarrierRule despawn one parent without this
            // check keeping it alive.
            if (active == null || !active.IsAuthority || !active.CombatAvailable || !parent ||
                ReferenceEquals(parent, barrierDespawnBypass) || !HearingEnemySpawned(parent))
                return false;
            Enemy enemy = ParentEnemy(parent);
            // Monsters queued for instant death, or monsters already at zero health, are never
            // kept.
            if (!enemy || instantEnemyDeaths.TryGetValue(parent, out _))
                return false;
            EnemyHealth health = MonsterHealth(enemy);
            if (health != null && health && MonsterHp(health) <= 0) return false;
            foreach (var barrier in active.ActiveBarriers())
            {
                CombatState state = barrier.State;
                // The conditional binds looser than the ands. A monster with a ready trace in this
                // barrier uses its recorded Inside flag, and any other monster gets a live
                // containment test at its root.
                if (state.BarrierRuntime is BarrierRuntime runtime
                    && runtime.Monsters.TryGetValue(enemy, out BarrierMonsterTrace trace)
                    && trace.Ready ? trace.Inside : InsideBarrier(state, enemy.transform.position))
                    return true;
            }
            return false;
        }
        static bool BarrierKeepsEnemySpawned(Enemy enemy) =>
            enemy && BarrierKeepsMonsterSpawned(HearingEnemyParent(enemy));
        static void DespawnOutsideBarrierRule(EnemyParent parent)
        {
            // The previous bypass is saved and restored in finally, so nested calls or a throwing
            // Despawn leave the field as it was.
            EnemyParent previous = barrierDespawnBypass;
            barrierDespawnBypass = parent;
            try { parent.Despawn(); }
            finally { barrierDespawnBypass = previous; }
        }
        static bool TryHeadBarrierPursuit(Enemy enemy, out PlayerAvatar player, out Vector3 aim)
        {
            player = null;
            aim = default;
            // Only monsters in the Chase state with a target that has a vision transform qualify.
            if (!enemy || ChaseState(enemy) != EnemyState.Chase) return false;
            player = ChaseTarget(enemy);
            if (!player) return false;
            PlayerVisionTarget vision = player.PlayerVisionTarget;
            if (!vision || !vision.VisionTransform) return false;
            Vector3 head = vision.VisionTransform.position;
            aim = BarrierAttackAim(head, enemy, player);
            // The result is true only when BarrierAttackAim moved the aim off the player's head.
            return aim != head;
        }
        static bool BarrierBlocks(Enemy enemy, PlayerAvatar player) =>
            Active?.SeparatedByBarrier(enemy, player) ?? false;
        /// <summary>
        /// All five conditions must hold. The state must have the RangedSupport role, be toggled
        /// on, have tracked positive hit points and a barrier volume assigned.
        /// </summary>
        static bool IsActiveBarrier(CombatState state) =>
            state != null && state.Role == Role.RangedSupport && state.Toggle &&
            state.HasBarrierHp && state.BarrierHp > 0 && state.Barrier;
        IEnumerable<(int Actor, CombatState State)> ActiveBarriers()
        {
            // The iterator is lazy, so GetState runs for each owner only as far as the caller
            // enumerates.
            if (!CombatAvailable) yield break;
            foreach (int actor in roster.OwnersOf(Role.RangedSupport))
            {
                CombatState state = GetState(actor);
                if (IsActiveBarrier(state)) yield return (actor, state);
            }
        }
        bool HasActiveBarrier()
        {
            // Enumeration stops at the first active barrier rather than listing them all.
            using var barriers = ActiveBarriers().GetEnumerator();
            return barriers.MoveNext();
        }
        bool TryBarrierSegment(Vector3 from, Vector3 to, out (int Actor, CombatState State) barrier, out Vector3 point)
        {
            barrier = default;
            point = default;
            Vector3 delta = to - from;
            float length = delta.magnitude;
            // A segment shorter than 0.0001 has no usable direction, so nothing can be hit.
            if (length < .0001f) return false;
            Vector3 direction = delta / length;
            // The search limit runs BarrierStopSkin past the segment's end, so a wall just beyond
            // the player still counts.
            float best = length + BarrierStopSkin;
            bool found = false;
            foreach (var candidate in ActiveBarriers())
            {
                CombatState state = candidate.State;
                // Walls are built on first use and cached on the state.
                state.BarrierWalls ??= BuildBarrierWalls(state.Barrier);
                foreach (BarrierWall wall in state.BarrierWalls)
                    if (wall.RayIntersection(from, direction, out float age) && age < best)
                    {
                        best = age;
                        barrier = candidate;
                        point = from + direction * age;
                        found = true;
                    }
            }
            return found;
        }
        static BarrierWall[] BuildBarrierWalls(RoomVolume boundary)
        {
            var vertices = new List<Vector3>();
            // Only vertices are needed here, so UVs and indices are skipped.
            ClassModPlugin.BuildBarrierOutline(boundary, vertices, null, null);
            // Each quad adds four vertices in room-local space. A wall takes corners 0, 1 and 3,
            // which are bottom start, bottom end and top start, turned back into world space.
            var walls = new BarrierWall[vertices.Count / 4];
            Transform boundaryTransform = boundary.transform;
            for (int i = 0; i < walls.Length; i++)
            {
                int v = i * 4;
                walls[i] = new BarrierWall(boundaryTransform.TransformPoint(vertices[v]),
                    boundaryTransform.TransformPoint(vertices[v + 1]), boundaryTransform.TransformPoint(vertices[v + 3]));
            }
            return walls;
        }
        void RefreshBarrierMonsters()
        {
            // The monster list is taken as a snapshot, and traces are pruned from every active
            // barrier.
            barrierMonsterList = Monsters();
            foreach (var barrier in ActiveBarriers())
            {
                var runtime = barrier.State.BarrierRuntime;
                if (runtime == null) continue;
                // Destroyed or inactive monsters are collected into a reused list first, because a
                // dictionary cannot be changed while it is being enumerated.
                foreach (Enemy enemy in runtime.Monsters.Keys)
                    if (!enemy || !enemy.gameObject.activeInHierarchy)
                        staleBarrierMonsters.Add(enemy);
                foreach (Enemy enemy in staleBarrierMonsters)
                    runtime.Monsters.Remove(enemy);
                staleBarrierMonsters.Clear();
            }
        }
        void ClearBarrierMonsters(CombatState stopped = null)
        {
            // Stopping one barrier drops only that barrier's runtime. The shared caches are
            // cleared only once no active barrier remains.
            if (stopped != null)
            {
                stopped.BarrierRuntime = null;
                if (HasActiveBarrier()) return;
            }
            else foreach (CombatState state in combat.Values) state.BarrierRuntime = null;
            barrierMonsterList = Array.Empty<Enemy>();
            barrierSweep.Clear();
            barrierTraces.Clear();
            // A new table resets every attack's cooldown together with the per-barrier state.
            barrierHits = new ConditionalWeakTable<HurtCollider, HitCycle>();
        }
        void UpdateBarrierMovement()
        {
            if (!CombatAvailable || !IsAuthority) return;
            // barrierSweep is rebuilt on each call, and only barriers active at this moment take
            // part.
            barrierSweep.Clear();
            foreach (var barrier in ActiveBarriers())
            {
                CombatState state = barrier.State;
                // Volumes and walls are built once and cached on the state. A runtime is created
                // on first use, so a barrier starts tracking monsters without any setup.
                state.BarrierVolumes ??= state.Barrier.GetComponentsInChildren<Collider>(true);
                state.BarrierWalls ??= BuildBarrierWalls(state.Barrier);
                BarrierRuntime runtime = state.BarrierRuntime ??= new BarrierRuntime();
                barrierSweep.Add((barrier.Actor, state, runtime));
            }
            if (barrierSweep.Count == 0) return;
            // Here the monster list is fetched only when it is empty, for example after
            // ClearBarrierMonsters.
            if (barrierMonsterList.Length == 0)
                RefreshBarrierMonsters();
            foreach (Enemy enemy in barrierMonsterList)
            {
                if (!enemy) continue;
                EnemyParent parent = HearingEnemyParent(enemy);
                // An unspawned monster loses its trace in every barrier, so a later respawn starts
                // fresh instead of being compared with an old pose.
                if (parent != null && parent && !HearingEnemySpawned(parent))
                {
                    foreach (var barrier in barrierSweep)
                        barrier.Runtime.Monsters.Remove(enemy);
                    continue;
                }
                // barrierTraces is refilled in the same order as barrierSweep, which
                // StopMonsterAtBarriers relies on when it indexes both lists together.
                barrierTraces.Clear();
                foreach (var barrier in barrierSweep)
                {
                    BarrierRuntime runtime = barrier.Runtime;
                    if (!runtime.Monsters.TryGetValue(enemy, out BarrierMonsterTrace item))
                        runtime.Monsters[enemy] = item = new BarrierMonsterTrace(enemy);
                    barrierTraces.Add(item);
                }
                StopMonsterAtBarriers(enemy);
            }
            // Both lists are cleared afterwards so entries do not carry over into other callers.
            barrierTraces.Clear();
            barrierSweep.Clear();
        }
        void StopMonsterAtBarriers(Enemy enemy)
        {
            Vector3 start = enemy.transform.position;
            EnemyRigidbody body = MonsterBody(enemy);
            Rigidbody rb = body ? MonsterRigidbody(body) : null;
            Vector3 rootStart = rb ? rb.position : start;
            // The collision bounds come from the colliders stored on the first barrier's trace.
            Bounds bounds = MonsterBarrierBounds(enemy, barrierTraces[0], body);
            Vector3 centerStart = bounds.center;
            // A new trace is seeded from any ready trace, so every barrier compares against the
            // same previous pose. Without one, the current pose is used, which means no movement
            // this frame.
            BarrierMonsterTrace configured = barrierTraces.Find(trace => trace.Ready);
            for (int i = 0; i < barrierTraces.Count; i++)
            {
                BarrierMonsterTrace trace = barrierTraces[i];
                if (!trace.Ready)
                {
                    trace.Root = configured != null ? configured.Root : start;
                    trace.Body = configured != null ? configured.Body : rootStart;
                    trace.Center = configured != null ? configured.Center : centerStart;
                    trace.Inside = InsideBarrier(barrierSweep[i].State, trace.Root);
                }
            }
            Vector3 center = centerStart, first = centerStart;
            Vector3 normal = default;
            BarrierWall firstWall = default;
            // A kinematic or missing body gets zero velocity, so there is no velocity to correct.
            Vector3 velocity = rb && !rb.isKinematic ? rb.linearVelocity : Vector3.zero;
            int firstBarrier = -1;
            // Up to three passes let the monster slide off one wall and then be tested against
            // another, for example in a corner.
            for (int pass = 0; pass < 3; pass++)
            {
                float bestAge = float.PositiveInfinity;
                Vector3 bestNormal = default, bestFirst = default;
                BarrierWall bestWall = default;
                int bestBarrier = -1;
                for (int barrierIndex = 0; barrierIndex < barrierSweep.Count; barrierIndex++)
                {
                    BarrierMonsterTrace trace = barrierTraces[barrierIndex];
                    foreach (BarrierWall wall in barrierSweep[barrierIndex].State.BarrierWalls)
                            if (wall.Sweep(trace.Center, trace.Root, center, bounds.extents,
                                    out float age, out Vector3 blocked, out Vector3 firstPoint, 0.12f) &&
                                age < bestAge)
                            {
                                bestAge = age;
                                bestNormal = blocked;
                                bestFirst = firstPoint;
                                bestWall = wall;
                                bestBarrier = barrierIndex;
                            }
                }
                if (bestBarrier < 0) break;
                // Only the first contact of the frame is kept for effects and for recording
                // obstructions.
                if (firstBarrier < 0)
                {
                    firstBarrier = bestBarrier;
                    first = bestFirst;
                    normal = bestNormal;
                    firstWall = bestWall;
                }
                center += bestNormal;
                Vector3 hitNormal = bestNormal.normalized;
                // Only the velocity component moving into the wall is removed. For example,
                // velocity (0,0,-2) against normal (0,0,1) has a dot of -2 and becomes zero.
                // Velocity moving away from the wall, with a positive dot, is kept.
                velocity -= hitNormal * Mathf.Min(0, Vector3.Dot(velocity, hitNormal));
            }
            // The root and the rigidbody move by the same offset that the sweep applied to the
            // center.
            Vector3 root0 = start + center - centerStart, bodyTarget = rootStart + center - centerStart;
            // If the corrected root would still change sides for any barrier, the monster is put
            // back at that trace's last root and body and stopped. This catches tunnelling that
            // the sweep missed.
            for (int i = 0; i < barrierTraces.Count; i++)
            {
                BarrierMonsterTrace trace = barrierTraces[i];
                if (InsideBarrier(barrierSweep[i].State, root0) == trace.Inside) continue;
                if (firstBarrier < 0)
                {
                    firstBarrier = i;
                    first = trace.Center;
                }
                root0 = trace.Root;
                bodyTarget = trace.Body;
                velocity = Vector3.zero;
                break;
            }
            // The new center follows the body offset when there is a rigidbody, and the root
            // offset otherwise.
            Vector3 position = centerStart + (rb ? bodyTarget - rootStart : root0 - start);
            // A pose is written back only when some barrier blocked the monster this frame.
            if (firstBarrier >= 0)
            {
                var selected = barrierSweep[firstBarrier];
                int actor = selected.Actor;
                BarrierRuntime runtime = selected.Runtime;
                BarrierMonsterTrace trace = barrierTraces[firstBarrier];
                EnemyNavMeshAgent agent = MonsterAgent(enemy);
                // The agent is warped only when the root moved more than 1 mm, the square root of
                // 0.000001.
                if (agent && (root0 - start).sqrMagnitude > 0.000001f) agent.Warp(root0, true);
                if (rb)
                {
                    rb.position = bodyTarget;
                    if (!rb.isKinematic) rb.linearVelocity = velocity;
                }
                enemy.transform.position = root0;
                float now = Time.unscaledTime;
                // The contact effect needs the trace to have been clear of blocks for 0.4 s, and
                // it is throttled to once per 0.55 s per barrier.
                if (trace.Ready && now - trace.LastBlocked > 0.4f && now >= runtime.NextContact)
                {
                    runtime.NextContact = now + 0.55f;
                    OwnerEffect(actor, "barrier-contact", 0, first);
                }
                trace.LastBlocked = now;
                // An obstruction is recorded when the monster moved against the push direction by
                // more than 0.0005, and its corrected bounds lie within 0.35 of the contact point,
                // the square root of 0.1225.
                if (trace.Ready &&
                    Vector3.Dot(centerStart - trace.Center, normal.normalized) < -0.0005f &&
                    (new Bounds(position, bounds.size).ClosestPoint(first) - first).sqrMagnitude <= 0.1225f)
                {
                    trace.LastObstruction = now;
                    trace.ObstructionWall = firstWall;
                    trace.ObstructionPoint = first;
                }
            }
            // Every barrier's trace gets the same final pose and a fresh Inside flag. All are
            // marked ready, so later frames sweep from here.
            for (int i = 0; i < barrierTraces.Count; i++)
            {
                BarrierMonsterTrace trace = barrierTraces[i];
                trace.Root = root0;
                trace.Body = bodyTarget;
                trace.Center = position;
                trace.Size = bounds.size;
                trace.Inside = InsideBarrier(barrierSweep[i].State, root0);
                trace.Ready = true;
            }
        }
        static Bounds MonsterBarrierBounds(Enemy enemy, BarrierMonsterTrace trace, EnemyRigidbody body)
        {
            Bounds bounds = default;
            bool any = false;
            // Only enabled, solid, active colliders are merged into one box.
            foreach (Collider collider in trace.Colliders)
                if (collider && collider.enabled && !collider.isTrigger && collider.gameObject.activeInHierarchy)
                {
                    if (any) bounds.Encapsulate(collider.bounds);
                    else
                    {
                        bounds = collider.bounds;
                        any = true;
                    }
                }
            Collider playerCollision = body ? body.playerCollision : null;
            if (playerCollision && playerCollision.enabled && playerCollision.gameObject.activeInHierarchy)
            {
                if (any) bounds.Encapsulate(playerCollision.bounds);
                else return playerCollision.bounds;
            }
            if (any) return bounds;
            // Without any collider, a 0.74 by 1 by 0.74 box stands in, centred on the center
            // transform or 0.5 above the root.
            return new Bounds(enemy.CenterTransform
                    ? enemy.CenterTransform.position
                    : enemy.transform.position + Vector3.up * 0.5f,
                new Vector3(0.74f, 1, 0.74f));
        }
        static void BuildBarrierOutline(RoomVolume volume, List<Vector3> vertices, List<Vector2> uv,
            List<int> indices)
        {
            // A lattice tile is 1.02 wide and 1.02 times the square root of 3 tall, about 1.767.
            float tileHeight = 1.02f * Mathf.Sqrt(3);
            int floorMask = DashMapMask();
            int roomLayer = LayerMask.NameToLayer("RoomVolume");
            // The room's own solid box colliders form the outline. Colliders on the RoomVolume
            // layer are excluded.
            BoxCollider[] colliders = Array.FindAll(volume.GetComponentsInChildren<BoxCollider>(true),
                collider => collider.enabled && !collider.isTrigger && collider.gameObject.activeInHierarchy &&
                    collider.gameObject.layer != roomLayer);
            var panels = new List<Rect>();
            var candidate = new List<Rect>();
            foreach (BoxCollider collider in colliders)
            {
                Vector3 half = collider.size * 0.5f;
                // Both ends of the box are pulled in by 0.06; boxes too short
                // to keep any height produce no walls.
                float min = -half.y + .06f,
                      max = half.y - .06f;
                if (max <= min) continue;
                // The bottom rectangle's corners go round the box, so each pair of neighbours is
                // one side face.
                Vector3[] corners =
                {
                    new(-half.x, min, -half.z), new(half.x, min, -half.z),
                    new(half.x, min, half.z), new(-half.x, min, half.z)
                };
                for (int i = 0; i < corners.Length; i++)
                {
                    Vector3 local = corners[i];
                    Vector3 next = corners[(i + 1) % corners.Length];
                    // The cross product with up gives the horizontal perpendicular pointing away
                    // from the box centre. For example, the first edge runs along +x at -z and
                    // gives (0,0,-1).
                    Vector3 inwardLocal = Vector3.Cross(Vector3.up, next - local).normalized;
                    Vector3 start = collider.transform.TransformPoint(collider.center + local);
                    Vector3 extent = collider.transform.TransformVector(next - local);
                    Vector3 vertical = collider.transform.TransformVector(Vector3.up * (max - min));
                    // The probe sits 2 cm outside this face, where a neighbouring box would
                    // overlap it.
                    Vector3 startProbe = start + collider.transform.TransformDirection(inwardLocal) *
                        0.02f;
                    candidate.Clear();
                    candidate.Add(new Rect(0, 0, 1, 1));
                    // Every other box that TryCoveredPanel reports as covering the face has its
                    // rectangle cut out. The two lists are swapped rather than reallocated.
                    foreach (BoxCollider upper in colliders)
                    {
                        if (upper == collider ||
                            !TryCoveredPanel(upper, startProbe, extent, vertical, out Rect cover))
                            continue;
                        panels.Clear();
                        foreach (Rect remaining in candidate)
                            SubtractBarrierPanel(remaining, cover, panels);
                        (candidate, panels) = (panels, candidate);
                        // A face that is fully covered, such as one shared between touching boxes,
                        // produces no wall.
                        if (candidate.Count == 0) break;
                    }
                    // The wall itself is placed 3.5 cm toward the box centre.
                    start -= collider.transform.TransformDirection(inwardLocal) *
                        0.035f;
                    foreach (Rect panel in candidate)
                    {
                        // A panel that does not start at the base, or a face whose box is tilted,
                        // becomes a single flat quad.
                        if (panel.yMin > 0 || Vector3.Dot(vertical.normalized, Vector3.up) <
                            0.9999f)
                        {
                            AddBarrierWallQuad(start, extent, vertical, panel, 0);
                            continue;
                        }
                        // Segments are about 0.65 m long, clamped between 1 and 48. For example, a
                        // full 4 m face gives 7 segments.
                        int segments = Mathf.Clamp(
                            Mathf.CeilToInt(extent.magnitude * panel.width / .65f), 1, 48);
                        Vector3 facingNormal = collider.transform.TransformDirection(inwardLocal);
                        float uMin = panel.xMin;
                        float previousLift = BarrierWallVisualLift(0, start, extent, panel,
                            segments, facingNormal);
                        for (int segment = 1; segment < segments; segment++)
                        {
                            float lift = BarrierWallVisualLift(segment, start, extent, panel,
                                segments, facingNormal);
                            // A jump of more than 3.5 cm in floor height between segments starts a
                            // new quad. Smaller changes are merged, keeping the higher lift.
                            if (Mathf.Abs(lift - previousLift) > 0.035f)
                            {
                                float uMax = Mathf.Lerp(panel.xMin, panel.xMax,
                                    (float)segment / segments);
                                AddBarrierWallQuad(start, extent, vertical,
                                    Rect.MinMaxRect(uMin, 0, uMax, panel.yMax), previousLift);
                                uMin = uMax;
                                previousLift = lift;
                            }
                            else previousLift = Mathf.Max(previousLift, lift);
                        }
                        AddBarrierWallQuad(start, extent, vertical,
                            Rect.MinMaxRect(uMin, 0, panel.xMax, panel.yMax), previousLift);
                    }
                }
            }

            // One quad in the room's local space, corners in the order BuildBarrierWalls and the
            // rise animation read: bottom start, bottom end, top end, top start. lift raises the
            // bottom edge, at most to 90% of the panel height.
            void AddBarrierWallQuad(Vector3 start, Vector3 extent, Vector3 vertical, Rect panel, float lift)
            {
                float height = vertical.magnitude;
                Vector3 up = vertical / height;
                float top = height * panel.yMax;
                float bottom = height * panel.yMin + Mathf.Min(lift, height * panel.height * 0.9f);
                Vector3 from = start + extent * panel.xMin, to = start + extent * panel.xMax;
                Transform room = volume.transform;
                int first = vertices.Count;
                vertices.Add(room.InverseTransformPoint(from + up * bottom));
                vertices.Add(room.InverseTransformPoint(to + up * bottom));
                vertices.Add(room.InverseTransformPoint(to + up * top));
                vertices.Add(room.InverseTransformPoint(from + up * top));
                if (uv != null)
                {
                    // One lattice tile is 1.02 wide and tileHeight tall, so the hexagons keep
                    // their shape on every wall and line up across lifted quads.
                    float length = extent.magnitude / 1.02f;
                    uv.Add(new Vector2(length * panel.xMin, bottom / tileHeight));
                    uv.Add(new Vector2(length * panel.xMax, bottom / tileHeight));
                    uv.Add(new Vector2(length * panel.xMax, top / tileHeight));
                    uv.Add(new Vector2(length * panel.xMin, top / tileHeight));
                }
                // Each quad becomes two triangles, (0,2,1) and (0,3,2).
                indices?.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
            }

            // Height of the floor above the wall's base under the middle of one segment, probed
            // 12 cm inside the room. Misses and surfaces steeper than about 57 degrees give 0.
            float BarrierWallVisualLift(int segment, Vector3 start, Vector3 extent, Rect panel,
                int segments, Vector3 facingNormal)
            {
                Vector3 point = start + extent * Mathf.Lerp(panel.xMin, panel.xMax, (segment + 0.5f) / segments)
                    - facingNormal * 0.12f;
                // The ray starts 1.2 above the probe point and reaches 0.08 below it. A floor
                // lower than the wall's base is clamped to a lift of 0.
                if (!Physics.Raycast(point + Vector3.up * 1.2f, Vector3.down, out RaycastHit hit, 1.28f, floorMask,
                        QueryTriggerInteraction.Ignore) || hit.normal.y < 0.55f)
                    return 0f;
                return Mathf.Max(0f, hit.point.y - point.y);
            }
        }


    }
}
