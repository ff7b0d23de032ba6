/*
 * Runs the healer's heal and revive actions, the melee dash, and the catch-up sync of world-effect
 * state. Local input in UpdateLocalHealing is turned into rate-limited named actions sent through
 * SendAction. HealTick, ReviveParty and Dash check stamina, health and the actor's CombatState,
 * apply their effects, then sync state and publish visuals. CombatState timestamps compared with
 * Now gate repeat use. Non-authority clients ask the master client for world-effect state, and the
 * master client answers each sender at most once per second with snapshots and per-actor state.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        private void UpdateLocalHealing(PlayerController player)
        {
            Mouse mouse = Mouse.current;
            PhysGrabber grabber = player.playerAvatarScript.physGrabber;
            // The neck is whatever static object the local grabber holds, and the target is the
            // player whose healthGrab neck object is that same object.
            StaticGrabObject neck = grabber ? StaticGrab(grabber) : null;
            PlayerAvatar target = neck ? SemiFunc.PlayerGetList().Find(other => other && other.healthGrab &&
                NeckGrab(other.healthGrab) == neck) : null;
            // A view id of 0 means there is no single-heal target: it needs both mouse buttons
            // held on a living player other than yourself.
            int targetView = 0;
            if (mouse != null && mouse.leftButton.isPressed && mouse.rightButton.isPressed &&
                Alive(target) && target != player.playerAvatarScript) targetView = ViewId(target);
            bool wantsHold = targetView != 0;
            double now = Now;
            // heal-hold is re-sent at most every 0.2 seconds while held, and localHealing makes
            // heal-release go out only once after the hold stops.
            if (wantsHold && now >= localNextHealHold)
            {
                localNextHealHold = now + 0.20;
                localHealing = true;
                SendAction("heal-hold", player, targetView, Vector3.zero);
            }
            else if (!wantsHold && localHealing)
            {
                localHealing = false;
                SendAction("heal-release", player, 0, Vector3.zero);
            }
            // heal and skill share localNextHeal, so together they are sent at most once per
            // second, and skill only when no hold is wanted.
            if (wantsHold && now >= localNextHeal)
            { localNextHeal = now + 1.0; SendAction("heal", player, targetView, Vector3.zero); return; }
            if (!wantsHold && ClassKey(skillKey.Value)?.isPressed == true && now >= localNextHeal)
            { localNextHeal = now + 1.0; SendAction("skill", player, 0, Vector3.zero); }
        }
        /// <summary>
        /// Returns the living player, other than the healer, whose view id matches and whose neck
        /// object lists the healer's grabber; otherwise returns null.
        /// </summary>
        private PlayerAvatar NeckTarget(PlayerAvatar healer, int viewId)
        {
            foreach (PlayerAvatar target in SemiFunc.PlayerGetList())
            {
                if (!Alive(target) || target == healer || !target.healthGrab ||
                    ViewId(target) != viewId) continue;
                StaticGrabObject grabbed = NeckGrab(target.healthGrab);
                if (grabbed && grabbed.playerGrabbing.Contains(healer.physGrabber)) return target;
            }
            return null;
        }
        private string HealTick(int actor, PlayerAvatar player, CombatState state, float energy, int targetView,
            double now)
        {
            // A positive targetView means a single heal, 0 means the area heal, and a negative
            // value is ignored; the 0.05 second slack lets a tick that arrives just before
            // NextHeal through. Returns a message on failure and null otherwise.
            if (state.Role != Role.Healer || targetView < 0 || now + 0.05 < state.NextHeal) return null;
            bool single = targetView > 0;
            if (single)
            {
                PlayerAvatar target = NeckTarget(player, targetView);
                // The hold stored on the state must name this same target and must not have
                // expired yet.
                if (!target || state.HealTarget != targetView || state.HealHoldUntil < now)
                    return "단일 치유는 동료 뒷목을 잡고 양쪽 마우스 버튼 유지";
                if (energy < 20.0f) return "단일 치유에 스테미나 20 필요";
                // A target already at full health returns null without spending energy or
                // advancing NextHeal.
                if (Health(target.playerHealth) >= MaxHealth(target.playerHealth)) return null;
                OwnerEffect(actor, "single-heal-energy", 20.0f);
                target.playerHealth.HealOther(20, true);
                PublishSingleHealVisual(actor, Actor(target));
            }
            else
            {
                if (energy < 10.0f)
                {
                    // When the area heal cannot be paid for, an active field is ended by zeroing
                    // SkillUntil and syncing that.
                    if (state.SkillUntil > now) { state.SkillUntil = 0.0; SyncState(actor, state); }
                    return "광역 치유에 스테미나 10 필요";
                }
                OwnerEffect(actor, "energy", 10.0f);
                // The field start is published only when no field is active, so back-to-back ticks
                // extend it instead of restarting it.
                if (state.SkillUntil <= now) PublishHealingFieldStart(actor, player.transform.position, now);
                state.SkillUntil = now + HealTickWindow;
                SyncState(actor, state);
                foreach (PlayerAvatar other in SemiFunc.PlayerGetList())
                {
                    // Heals 6 to each living player other than the healer who is below max health
                    // and in range.
                    if (!Alive(other) || other == player ||
                        Health(other.playerHealth) >= MaxHealth(other.playerHealth) ||
                        !InAreaHealRange(player.transform.position, other.transform.position)) continue;
                    other.playerHealth.HealOther(6, true);
                }
            }
            // Both branches lock further heals for one second after they succeed.
            state.NextHeal = now + 1.0;
            NotifyAbility(actor, single ? AbilityHint.SingleHeal : AbilityHint.Skill);
            return null;
        }
        /// <summary>
        /// Vertical cylinder of radius 3 around the center, from 2 below to 5 above; an offset of
        /// (2,1,2) gives 4+4=8≤9 and is inside, while (3,0,1) gives 10 and is outside.
        /// </summary>
        private static bool InAreaHealRange(Vector3 center, Vector3 position)
        {
            Vector3 offset = position - center;
            return offset.y >= -2.0f && offset.y <= 5.0f && offset.x * offset.x + offset.z * offset.z <= 9.0f;
        }
        /// <summary>
        /// True means the game's own neck heal should run: combat off, no state, not a healer, or
        /// the heal hold has expired.
        /// </summary>
        internal bool UseVanillaNeckHeal(PlayerAvatar player)
        {
            if (!CombatAvailable) return true;
            CombatState state = GetState(Actor(player));
            return state == null || state.Role != Role.Healer || state.HealHoldUntil < Now;
        }
        /// <summary>
        /// Only another player who is dead and still has a death head counts.
        /// </summary>
        private static bool FallenReviveTarget(PlayerAvatar healer, PlayerAvatar target)
        {
            return target && target != healer && target.playerHealth && Dead(target) && DeathHead(target);
        }
        private string ReviveParty(int actor, PlayerAvatar player)
        {
            int currentHealth = Health(player.playerHealth);
            // A healer with less than 20 health cannot revive.
            if (currentHealth < 20) return "부활에 체력 20 이상 필요";
            List<PlayerAvatar> fallen = SemiFunc.PlayerGetList().FindAll(
                target => FallenReviveTarget(player, target));
            if (fallen.Count == 0) return "쓰러진 동료 없음";
            // Splits 80% of the health above 1 among the fallen with integer division, at least 1
            // each: 51 health and 2 fallen give 50*4/10=20, and 20 health and 3 fallen give
            // 76/15=5.
            int revivedHealth = Math.Max(1, (currentHealth - 1) * 4 / (5 * fallen.Count));
            OwnerEffect(actor, "health", 1.0f);
            PublishReviveEffect(player.transform.position, true, actor);
            HearReviveNearby(player.transform.position);
            foreach (PlayerAvatar target in fallen)
            {
                int revived = Actor(target);
                // Each revived actor gets a 3-second revive protection window.
                reviveProtectionUntil[revived] = Now + 3.0;
                PublishReviveEffect(DeathHead(target).transform.position, false, actor);
                // The local player's amount waits in reviveHealth for FinishRevive after the
                // revive, while remote players receive it through OwnerEffect.
                if (revived == LocalActor) { reviveHealth[target] = revivedHealth; }
                else { OwnerEffect(revived, "revive", revivedHealth); }
                target.Revive(false);
            }
            NotifyAbility(actor, AbilityHint.Ultimate);
            return null;
        }
        /// <summary>
        /// Applies a pending revive amount once, only after the player is alive; the entry is
        /// removed first, and invincibility is raised to at least 3 seconds without shortening a
        /// longer one.
        /// </summary>
        internal void FinishRevive(PlayerAvatar player)
        {
            if (!reviveHealth.TryGetValue(player, out int amount) || !Alive(player)) return;
            reviveHealth.Remove(player);
            Invincible(player.playerHealth) = Mathf.Max(Invincible(player.playerHealth), 3.0f);
            WriteHealth(player, amount, null);
        }
        private string Dash(int actor, PlayerAvatar player, CombatState state, double now, float energy,
            Vector3 aim)
        {
            // While a previous dash is still moving, the request is dropped with no message.
            if (now < state.DashMoveUntil) return null;
            if (energy < 150.0f) return "절단에 스테미나 150 필요";
            PhysGrabObject held = HeldObject(player);
            if (!held || !IsWeapon(held)) return "조건이 충족 되지 않아 발동 불가합니다.";
            string planError = PlanMeleeDashRoute(player, ref aim, DashMapMask(), 4.0f,
                out DashRoute route);
            if (planError != null || route == null) return planError;
            OwnerEffect(actor, "empty", 0.0f);
            // The dash movement window lasts 0.56 seconds.
            state.DashMoveUntil = now + 0.4f + 0.16f;
            List<(Vector3 Point, float Ratio)> hits = null;
            // Monsters on the route whose cut is queued record a hit point at the route height
            // plus their ratio along the route.
            foreach (Enemy monster in Monsters())
            {
                if (!SpawnedMonster(monster) ||
                    !route.TryHit(monster.transform.position, out float ratio, out float hitY)) continue;
                EnemyHealth health = MonsterHealth(monster);
                if (health == null || !health) continue;
                Vector3 center = SpellTargetPoint(monster);
                if (!QueueDashCut(monster, health, aim)) continue;
                center.y = hitY;
                (hits ?? (hits = new List<(Vector3 Point, float Ratio)>())).Add((center, ratio));
            }
            PublishDashRoute(actor, route, false);
            if (hits != null)
            {
                // Sorting by ratio publishes the cut effects in order along the route.
                hits.Sort((first, second) => first.Ratio.CompareTo(second.Ratio));
                foreach ((Vector3 point, float ratio) in hits)
                    PublishClassEffect(ClassEffect.DashCut, point, aim, ratio, actor);
            }
            // Each dash starts a 90-second penalty window.
            state.PenaltyUntil = now + 90.0;
            SyncState(actor, state);
            NotifyAbility(actor, AbilityHint.Ultimate);
            return null;
        }
        /// <summary>
        /// Rejects NaN, infinite or near-zero vectors (length under about 0.032) and normalizes in
        /// place only on success.
        /// </summary>
        private static bool TryNormalize(ref Vector3 vector)
        {
            float squared = vector.sqrMagnitude;
            if (float.IsNaN(squared) || float.IsInfinity(squared) || squared < 0.001f) return false;
            vector.Normalize();
            return true;
        }
        private static PhysGrabObject HeldObject(PlayerAvatar player)
        {
            return player.physGrabber ? PhysicalGrab(player.physGrabber) : null;
        }
        /// <summary>
        /// Counts as a cart when either cart type is on the object, a parent or a child.
        /// </summary>
        private static bool IsCart(PhysGrabObject held)
        {
            return held.GetComponentInParent<PhysGrabCart>() || held.GetComponentInChildren<PhysGrabCart>() ||
                held.GetComponentInParent<MineCart>() || held.GetComponentInChildren<MineCart>();
        }
        /// <summary>
        /// Counts as a weapon when a melee or gun item is on the object or a child.
        /// </summary>
        private static bool IsWeapon(PhysGrabObject held)
        {
            return held.GetComponent<ItemMelee>() || held.GetComponent<ItemGun>() ||
                held.GetComponentInChildren<ItemMelee>() || held.GetComponentInChildren<ItemGun>();
        }
        private void ResetWorldEffectStateSync()
        {
            // Allows two more requests, with the first one due right away.
            worldEffectStateRequestsRemaining = 2;
            nextWorldEffectStateRequest = 0.0;
            worldEffectStateRequestLimits.Clear();
        }
        private void UpdateWorldEffectStateSync()
        {
            // Only a non-authority client in a room with combat available asks, while it still has
            // requests left.
            if (room == null || IsAuthority || !CombatAvailable || worldEffectStateRequestsRemaining <= 0)
                return;
            double now = Now;
            if (now < nextWorldEffectStateRequest) return;
            worldEffectStateRequestsRemaining--;
            nextWorldEffectStateRequest = now + 2.0;
            // Event 173 goes reliably to the master client only, carrying the protocol, the
            // request kind and the combat stamp.
            PhotonNetwork.RaiseEvent(173, new object[] { Protocol, "world-effect-state-request",
                CombatStamp }, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                SendOptions.SendReliable);
        }
        private void ReceiveWorldEffectStateRequest(int sender, object[] payload)
        {
            // A stamp that differs from the current CombatStamp is ignored, as is a malformed
            // payload or an absent sender.
            if (!IsAuthority || !CombatAvailable || !IsPresent(sender) || payload.Length != 3 ||
                !(payload[2] is string stamp) || stamp != CombatStamp) return;
            double now = Now;
            if (worldEffectStateRequestLimits.TryGetValue(sender, out double nextRequest) &&
                now < nextRequest) return;
            // Each sender is answered at most once per second.
            worldEffectStateRequestLimits[sender] = now + 1.0;
            SendMeleeDashControlSnapshot(sender);
            SendStealthReleaseSnapshot(sender);
            foreach (KeyValuePair<int, CombatState> pair in combat)
            {
                int ownerActor = pair.Key;
                CombatState state = pair.Value;
                // States whose role no longer matches the roster are skipped.
                if (roster.RoleOf(ownerActor) != state.Role) continue;
                SyncState(ownerActor, state);
                // In-progress revive casts and caster charges are republished so the requester
                // sees them.
                if (state.Role == Role.Healer && state.ReviveCastUntil > now)
                    PublishReviveCharge(ownerActor, state.ReviveCastToken, state.ReviveCastUntil);
                if (state.Role == Role.Caster && state.CastStarted >= 0.0)
                    PublishCasterCharge(ownerActor, state);
            }
        }
    }
}
