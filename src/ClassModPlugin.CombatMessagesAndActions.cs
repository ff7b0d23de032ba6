/*
 * Routes class combat actions between clients and the authority over Photon event 173, and applies
 * what comes back. Local input goes through SendAction: the authority runs HandleAction directly,
 * and other clients send the request to the master client, which checks it in ReceiveCombat and
 * HandleAction before passing it to the skill, dash, ultimate, heal, revive or cast handlers.
 * Per-actor CombatState lives in the combat dictionary and counts only while its role still
 * matches the roster. The master pushes state to the other clients with SyncState, and sends
 * owner-only energy and health changes with OwnerEffect. Nearly every message carries CombatStamp,
 * and receivers drop payloads whose stamp differs from their own.
 */
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Linq;
using UnityEngine;

namespace RepoClassMod

{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// Returns null when there is no game, when the avatar is missing or destroyed (Unity bool
        /// conversion), or in multiplayer without a room. In single player a null room still
        /// resolves through the roster.
        /// </summary>
        internal Role? RoleFor(PlayerAvatar? player) => HasGame && player && (room != null || !GameManager.Multiplayer())
            ? roster!.RoleOf(Actor(player)) : null;

        /// <summary>
        /// A cached state counts only while its Role equals the roster's current role for that
        /// actor, so a state left over from an earlier role reads as absent.
        /// </summary>
        private CombatState? GetState(int actor)
        {
            return combat.TryGetValue(actor, out var state) && roster!.RoleOf(actor) == state.Role ? state : null;
        }

        /// <summary>
        /// Fetches or creates the state. Example: actor 5 is cached as Tank but the roster now says
        /// Healer, so GetState gives null and a fresh CombatState(Healer) overwrites combat[5],
        /// dropping the old timers.
        /// </summary>
        private CombatState StateFor(int actor, Role role)
        {
            var state = GetState(actor);
            if (state != null) return state;
            state = new(role);
            combat[actor] = state;
            return state;
        }

        /// <summary>
        /// With no room the actor number is ignored and the local avatar is returned. Otherwise
        /// this scans the player list and returns null when nothing matches.
        /// </summary>
        private PlayerAvatar? FindActor(int actor)
        {
            if (room == null) return PlayerController.instance ? PlayerController.instance.playerAvatarScript : null;
            foreach (var player in SemiFunc.PlayerGetList())
            {
                if (player && Actor(player) == actor) return player;
            }

            return null;
        }

        /// <summary>
        /// Uses the main camera's forward vector, or the avatar's forward when no main camera
        /// exists, so it only makes sense on the local client.
        /// </summary>
        private static Vector3 LocalAim(PlayerAvatar player)
        {
            var camera = Camera.main;
            return camera ? camera!.transform.forward : player.transform.forward;
        }

        /// <summary>
        /// Captures the controller's current energy so the authority can check it against the
        /// role's cap. On the authority the request is handled at once with LocalActor and the
        /// current stamp. Otherwise it is sent reliably to the master client only.
        /// </summary>
        private void SendAction(string action, PlayerController player, int argument = 0, Vector3 aim = default, float held = 0)
        {
            var energy = player.EnergyCurrent;
            if (IsAuthority)
            {
                HandleAction(LocalActor, action, energy, argument, aim, held, CombatStamp);
                return;
            }

            // The element order and types must match the eight-entry check in ReceiveCombat. For
            // example, sending held as a double would make the master drop the request without any
            // error.
            _ = PhotonNetwork.RaiseEvent(173, new object[] { Protocol, "combat", action, energy, argument, aim, held, CombatStamp }, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
        }

        /// <summary>
        /// Gives level name plus "/" plus completed level count, for example a level name followed
        /// by "/3". It is an empty string when there is no RunManager, and then matches only peers
        /// whose stamp is also empty.
        /// </summary>
        private static string CombatStamp => RunManager.instance
            ? RunManager.instance.levelCurrent.name + "/" + SemiFunc.RunGetLevelsCompleted()
            : "";

        /// <summary>
        /// Returns true when payload[1] is a combat tag, even if the message is then discarded, and
        /// false for unknown tags so the caller can try other handlers.
        /// </summary>
        private bool ReceiveCombat(int sender, object[] payload)
        {
            if (payload.Length < 3 || payload[1] is not string action) return false;
            if (action == "combat")
            {
                // Only the authority acts on requests, and only from a present sender with exactly
                // eight correctly typed entries. Malformed requests are still consumed.
                if (IsAuthority && IsPresent(sender) && payload.Length == 8
                    && payload[2] is string combatAction && payload[3] is float energy
                    && payload[4] is int argument && payload[5] is Vector3 aim
                    && payload[6] is float held && payload[7] is string stamp)
                {
                    HandleAction(sender, combatAction, energy, argument, aim, held, stamp);
                }

                return true;
            }

            // These tags are dispatched before the master-client check below, so at this level
            // they are accepted from any sender.
            if (action == "tank-guard-hit")
            {
                ReceiveTankGuardHit(sender, payload);
                return true;
            }

            if (action == "tank-reflection")
            {
                ReceiveTankReflection(sender, payload);
                return true;
            }

            if (action == "world-effect-state-request")
            {
                ReceiveWorldEffectStateRequest(sender, payload);
                return true;
            }

            if (action is "stealth-release" or "stealth-resume")
            {
                ReceiveStealthRelease(sender, payload);
                return true;
            }

            // The remaining tags are broadcasts from the master, and any other tag is left for
            // other handlers.
            if (action is not ("combat-state" or "combat-effect" or "fire-effect" or "spell-flight"
                or "spell-impact" or "revive-effect" or "heal-visual" or "ability-help"
                or "class-effect" or "dash-route" or "revive-charge" or "dash-cut-lock"
                or "caster-charge" or "cast-break" or "melee-dash-stop" or "melee-dash-control"
                or "monster-reaction")) return false;
            // When room is null the sender can never equal the null master id, so these broadcasts
            // are ignored offline. They are also ignored from non-master senders and while combat
            // is unavailable.
            if (sender != room?.MasterClientId || !CombatAvailable) return true;
            if (action == "monster-reaction")
            {
                ReceiveMonsterReaction(payload);
                return true;
            }

            if (action == "melee-dash-control")
            {
                ReceiveMeleeDashControl(sender, payload);
                return true;
            }

            if (action == "melee-dash-stop")
            {
                ReceiveMeleeDashStop(sender, payload);
                return true;
            }

            if (action == "caster-charge")
            {
                ReceiveCasterCharge(payload);
                return true;
            }

            if (action == "cast-break")
            {
                ReceiveCasterCastBreak(payload);
                return true;
            }

            if (action == "dash-route")
            {
                // A nine-entry route is dropped unless its phase flag is true, the ended route id
                // is positive and index 8 holds a double.
                if (payload.Length == 9 && (payload[6] is not true || payload[7] is not int endedRouteId || endedRouteId <= 0
                    || payload[8] is not double)) return true;
                dashCutVisual = null;
                // Only routes with the current stamp that belong to an actor whose role is Melee
                // are dispatched.
                if ((payload.Length is 5 or 6 or 7 or 9)
                    && payload[2] is int actor && payload[3] is float[] times && payload[4] is string stamp
                    && stamp == CombatStamp && roster!.RoleOf(actor) == Role.Melee)
                {
                    // Trailing fields are optional. Missing flags read as false and missing
                    // numbers as 0. Example: a seven-entry payload with [5]=true and [6]=false
                    // gives propagate true, phase false, ended route 0 and previous aim 0.
                    var propagateControl = payload.Length >= 6 && payload[5] is true;
                    var phase = payload.Length >= 7 && payload[6] is true;
                    var endedRoute = payload.Length == 9 && payload[7] is int ended ? ended : 0;
                    var previousAim = payload.Length == 9 && payload[8] is double aim ? aim : 0;
                    ReceiveDashRoute(actor, times, propagateControl, phase, endedRoute, previousAim);
                }
                return true;
            }

            if (action == "dash-cut-lock")
            {
                // The interrupt needs a positive actor, a double end time and the current stamp.
                // Anything else is consumed silently.
                if (payload.Length == 5 && payload[2] is int actor && actor > 0
                    && payload[3] is double endsAt && payload[4] is string stamp
                    && stamp == CombatStamp) ReceiveDashCutInterrupt(actor, endsAt);
                return true;
            }

            if (action is "spell-flight" or "spell-impact")
            {
                ReceiveFireProjectile(action, payload);
                return true;
            }

            // The kind is range-checked to 0..14 before the cast to ClassEffect.
            if (action == "class-effect" && payload.Length is 6 or 7 or 8 && payload[2] is int kind
                && kind is >= 0 and <= 14 && payload[3] is Vector3 origin
                && payload[4] is Vector3 destination && payload[5] is string effectStamp
                && effectStamp == CombatStamp)
            {
                // There are three accepted shapes. Eight entries carry a positive duration and a
                // magnitude in [0,1], or -1, which is passed on as null. Six entries carry
                // endpoints only. Seven entries are valid only for DashCut with progress in [0,1].
                // Any other shape is consumed without an effect.
                if (payload.Length == 8 && payload[7] is int duration && duration > 0
                    && payload[6] is float magnitude
                    && (magnitude == -1f || magnitude is >= 0f and <= 1f))
                    PlayClassEffect((ClassEffect)kind, origin, destination, magnitude == -1f ? null : magnitude, duration);
                else if (payload.Length == 6)
                    PlayClassEffect((ClassEffect)kind, origin, destination);
                else if (payload.Length == 7 && kind == (int)ClassEffect.DashCut && payload[6] is float cutProgress
                    && cutProgress is >= 0f and <= 1f)
                    PlayClassEffect(ClassEffect.DashCut, origin, destination, cutProgress);
                return true;
            }

            if (action == "revive-effect" && payload.Length == 6 && payload[2] is Vector3 revivePosition
                && payload[3] is bool revived && payload[4] is string reviveStamp && reviveStamp == CombatStamp
                && payload[5] is int reviveActor)
            {
                PlayReviveEffect(revivePosition, revived, reviveActor);
                return true;
            }

            if (action == "revive-charge" && payload.Length == 6 && payload[2] is int chargeActor
                && payload[3] is int chargeToken && payload[4] is double chargeEndsAt
                && payload[5] is string chargeStamp && chargeStamp == CombatStamp)
            {
                ApplyRemoteReviveCharge(chargeActor, chargeToken, chargeEndsAt);
                return true;
            }

            if (action == "heal-visual")
            {
                // There are two shapes. Six entries carry a heal result for a target actor. Seven
                // entries are a start cue, which needs a positive healer, false at index 3 and a
                // finite origin (a NaN or infinite squared length is rejected).
                if (payload.Length == 6 && payload[2] is int healMode && payload[3] is bool healApplied
                    && payload[4] is string healStamp && healStamp == CombatStamp
                    && payload[5] is int healTarget) PlayHealVisual(healMode, healApplied, healTarget);
                else if (payload.Length == 7 && payload[2] is int healerActor && healerActor > 0
                    && payload[3] is false && payload[4] is string startStamp && startStamp == CombatStamp
                    && payload[5] is Vector3 healOrigin && float.IsFinite(healOrigin.sqrMagnitude)
                    && payload[6] is double castStartedAt)
                    PlayRemoteHealingStartCue(healerActor, healOrigin, castStartedAt);
                return true;
            }

            // Pattern precedence reads as (>= 0 and <= 5) or 7, so hints 0 through 5 and 7 pass
            // and 6 is rejected.
            if (action == "ability-help" && payload.Length == 4 && payload[2] is int hint
                && hint is >= 0 and <= 5 or 7 && payload[3] is string hintStamp && hintStamp == CombatStamp)
            {
                ShowAbilityHint((AbilityHint)hint);
                return true;
            }

            // Only fire kinds 2, 4 and 8 are accepted. A nine-entry payload passes -1 as the
            // target, and a ten-entry payload must carry a positive target actor.
            if (action == "fire-effect" && payload.Length is 9 or 10 && payload[2] is int fireKind && fireKind is 2 or 4 or 8)
            {
                if (payload[3] is bool radial && payload[4] is Vector3 from && payload[5] is Vector3 point && payload[6] is Vector3 muzzle
                    && payload[7] is double duration && payload[8] is string fireStamp && fireStamp == CombatStamp && (payload.Length == 9 || (payload[9] is int fireTarget && fireTarget > 0)))
                    PlayFireEffect(fireKind, radial, from, point, muzzle, duration, payload.Length == 10 ? (int)payload[9] : -1);
                return true;
            }

            // The layout mirrors SyncState's sixteen entries, with the stamp at index 11. The sent
            // role must equal this client's roster role for the actor, so updates sent across a
            // role change are discarded.
            if (action == "combat-state" && payload.Length == 16 && payload[2] is int stateActor && payload[3] is int value
                && roster!.RoleOf(stateActor) is Role role && role == (Role)value
                && payload[4] is bool toggle && payload[5] is double skillUntil && payload[6] is double skillReady
                && payload[7] is double ultimateUntil && payload[8] is double ultimateReady
                && payload[9] is double penaltyUntil && payload[10] is double curseUntil
                && payload[11] is string icons && icons == CombatStamp
                && payload[12] is double lease && payload[13] is float barrierHealth
                && payload[14] is bool hasBarrierHealth && payload[15] is Vector3 barrierAnchor)
            {
                var state = StateFor(stateActor, (Role)value);
                state.Toggle = toggle;
                state.SkillUntil = skillUntil;
                state.SkillReady = skillReady;
                state.UltimateUntil = ultimateUntil;
                state.UltimateReady = ultimateReady;
                state.PenaltyUntil = penaltyUntil;
                state.CurseUntil = curseUntil;
                state.Lease = lease;
                state.BarrierHp = barrierHealth;
                state.HasBarrierHp = hasBarrierHealth;
                state.BarrierAnchor = barrierAnchor;
                // The barrier room is recomputed locally from the anchor, and only for an active
                // RangedSupport. When it differs from the cached room, the stored walls and
                // volumes are cleared so geometry from the old room is not reused.
                var anchoredRoom = toggle && state.Role == Role.RangedSupport ? RoomAt(barrierAnchor) : null;
                if (anchoredRoom != state.Barrier)
                {
                    state.BarrierWalls = null;
                    state.BarrierVolumes = null;
                }

                state.Barrier = anchoredRoom;
                if (stateActor == LocalActor && state.UltimateUntil > Now) localStealthBroken = false;
                // Repeats StopToggle's local cleanup on the owning client when the master reports
                // the toggle as off.
                if (stateActor == LocalActor && !toggle)
                {
                    stopRequested = false;
                    if (state.Role == Role.Tank) nextTankGuardDrain = 0;
                }
            }
            else if (action == "combat-effect" && payload.Length == 6 && payload[2] is string effect
                && payload[3] is float amount && payload[4] is Vector3 position && payload[5] is string stamp
                && stamp == CombatStamp)
            {
                ApplyOwnerEffect(effect, amount, position);
            }

            return true;
        }

        /// <summary>
        /// Does nothing offline. Sends to Others only, so the master's own copy is not echoed back.
        /// The field order is what the combat-state branch of ReceiveCombat reads.
        /// </summary>
        private void SyncState(int actor, CombatState state)
        {
            if (room == null) return;
            _ = PhotonNetwork.RaiseEvent(173, new object[]
            {
                Protocol, "combat-state", actor, (int)state.Role, state.Toggle, state.SkillUntil,
                state.SkillReady, state.UltimateUntil, state.UltimateReady, state.PenaltyUntil,
                state.CurseUntil, CombatStamp, state.Lease, state.BarrierHp, state.HasBarrierHp, state.BarrierAnchor
            }, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }

        /// <summary>
        /// Owner effects change the owner's own controller, so they run locally when the authority
        /// is the owner and are otherwise sent to that actor with the current stamp.
        /// </summary>
        private void OwnerEffect(int actor, string effect, float amount = 0, Vector3 position = default)
        {
            if (actor == LocalActor)
            {
                ApplyOwnerEffect(effect, amount, position);
            }
            else
            {
                SendToActor(actor, new object[] { "combat-effect", effect, amount, position, CombatStamp });
            }
        }

        /// <summary>
        /// Acts on the local PlayerController and returns early when there is no controller or
        /// avatar. Unknown effect names do nothing.
        /// </summary>
        private void ApplyOwnerEffect(string effect, float amount, Vector3 position)
        {
            var controller = PlayerController.instance;
            if (!controller || !controller.playerAvatarScript) return;
            if (effect == "immune-ping")
            {
                PlayImmunityPing();
            }
            else if (effect == "barrier-impact")
            {
                AlertBarrierOwner(position);
            }
            else if (effect == "barrier-contact")
            {
                AlertBarrierContact(position);
            }
            else if (effect == "revive-cast-stop")
            {
                // The float amount carries the cast token. A stop for any cast other than the
                // current local one is ignored.
                if (amount != localReviveCastToken) return;
                localReviveCastUntil = 0;
                var display = LocalReviveChargeDisplay;
                if (display != null && display.Actor == LocalActor && display.Token == localReviveCastToken)
                    display.AwaitingCompletion = false;
            }
            else if (effect == "single-heal-energy")
            {
                // Opens a HealTickWindow period from now and deducts the heal's energy cost,
                // clamped at 0.
                localSingleHealUntil = Now + HealTickWindow;
                controller.EnergyCurrent = Mathf.Max(0, controller.EnergyCurrent - amount);
            }
            else if (effect == "tank-guard-start" || effect == "energy")
            {
                if (effect == "tank-guard-start")
                {
                    // The guard's three-point start cost is deducted below, and the first periodic
                    // drain is scheduled one second from now. See PayTankGuardDrain.
                    nextTankGuardDrain = Time.timeAsDouble + 1;
                    stopRequested = false;
                }

                controller.EnergyCurrent = Mathf.Max(0, controller.EnergyCurrent - amount);
            }
            else if (effect == "empty")
            {
                controller.EnergyCurrent = 0;
            }
            else if (effect == "health")
            {
                // The amount is rounded to the nearest whole health value before it is written.
                WriteHealth(controller.playerAvatarScript, Mathf.RoundToInt(amount), null);
            }
            else if (effect == "revive")
            {
                reviveHealth[controller.playerAvatarScript] = Mathf.RoundToInt(amount);
            }
        }

        /// <summary>
        /// Runs the per-physics-step melee dash and barrier updates in this fixed order each step.
        /// </summary>
        private void FixedUpdate()
        {
            UpdateMeleeDashControl();
            UpdateBarrierMovement();
            UpdateMeleeDashContacts();
            UpdateDashMotion();
            UpdateDashHeldSpeeds();
        }

        /// <summary>
        /// Rejects the action when combat is unavailable, the stamp is stale, the actor has no
        /// role, the reported energy is NaN, infinite or negative, or the actor is dead.
        /// break-stealth is exempt from the alive check.
        /// </summary>
        private void HandleAction(int actor, string action, float energy, int argument, Vector3 aim, float held, string stamp)
        {
            if (!CombatAvailable || stamp != CombatStamp || roster!.RoleOf(actor) is not Role role
                || float.IsNaN(energy) || float.IsInfinity(energy) || energy < 0
                || action != "break-stealth" && !Alive(FindActor(actor))) return;
            var player = FindActor(actor);
            // Client-reported energy may exceed the role cap by at most 0.01. Example: with a cap
            // of 100, a report of 100.005 passes and 100.02 is rejected.
            if (!player || action != "break-stealth" && energy > EnergyCap(player, role) + 0.01f) return;
            var state = StateFor(actor, role);
            var time = Now;
            string? message;
            switch (action)
            {
                case "break-stealth":
                    EndStealth(actor, state);
                    return;
                case "lease":
                    // Keeps an active toggle alive for another three seconds. Tanks renew at any
                    // energy, other roles only above zero.
                    if (state.Toggle && (energy > 0 || state.Role == Role.Tank))
                        state.Lease = time + 3;
                    return;
                case "stop":
                    // A Tank stops once it can no longer pay a three-point drain, other roles at
                    // zero energy. The penalty flag means a forced RangedSupport stop gets the 15
                    // second penalty.
                    if (state.Toggle && (state.Role == Role.Tank ? energy < 3 : energy <= 0))
                        StopToggle(actor, state, time, true);
                    return;
                case "barrier-recovery":
                    RecoverBarrier(actor, player, state, held, time);
                    return;
                case "skill":
                    message = UseSkill(actor, player, state, time, energy);
                    break;
                case "melee-dash":
                    message = role == Role.Melee ? UseMeleeDash(actor, player, state, time, energy, aim) : null;
                    break;
                case "ultimate":
                    message = UseUltimate(actor, player, state, time, energy, aim);
                    break;
                case "revive-begin":
                    message = role == Role.Healer ? BeginReviveCast(actor, player, state, argument, time) : null;
                    break;
                case "revive-cancel":
                    // Cancel and finish act only on the healer's current cast, matched by the
                    // token sent as the argument.
                    if (role == Role.Healer && state.ReviveCastUntil > 0 && argument == state.ReviveCastToken) EndReviveCastState(actor, state);
                    return;
                case "revive-finish":
                    if (role == Role.Healer && state.ReviveCastUntil > 0 && argument == state.ReviveCastToken)
                    {
                        state.ReviveCastConfirmed = true;
                        UpdateReviveCast(actor, player, state, time);
                    }
                    return;
                case "heal-hold":
                    // Each hold request keeps the target for 0.55 seconds, so the client has to
                    // keep sending it to sustain the hold.
                    if (role == Role.Healer && argument > 0 && NeckTarget(player, argument))
                    {
                        state.HealTarget = argument;
                        state.HealHoldUntil = time + 0.55;
                    }
                    return;
                case "heal-release":
                    state.HealHoldUntil = 0;
                    if (state.Role == Role.Healer) PublishSingleHealVisual(actor, 0);
                    return;
                case "heal":
                    message = HealTick(actor, player, state, energy, argument, time);
                    break;
                default:
                    // Any other action name is treated as a cast and its message is returned
                    // through the same path.
                    message = HandleCast(actor, player, state, action, energy, argument, aim, held, time);
                    break;
            }

            if (message != null) Notify(actor, message);
        }

        /// <summary>
        /// Clears the toggle and any barrier geometry. For RangedSupport it also resets barrier
        /// recovery to start now with no credit.
        /// </summary>
        private void StopToggle(int actor, CombatState state, double now, bool supportPenalty = false)
        {
            state.Toggle = false;
            state.Barrier = null;
            state.BarrierVolumes = null;
            state.BarrierWalls = null;
            if (state.Role == Role.RangedSupport)
            {
                ClearBarrierMonsters(state);
                state.BarrierRecoveryAt = now;
                state.BarrierRecoveryCredit = 0;
                // 자발적 해제만으로는 남발 페널티가 걸리지 않도록 기본 정지는 면제한다.
                if (supportPenalty) state.PenaltyUntil = now + 15;
            }

            if (actor == LocalActor)
            {
                stopRequested = false;
                if (state.Role == Role.Tank) nextTankGuardDrain = 0;
            }

            // Ending a Tank guard puts the skill on a five second cooldown counted from the stop,
            // not from the start.
            if (state.Role == Role.Tank)
            {
                state.TankGuardEndedAt = now;
                state.SkillReady = now + 5;
            }

            SyncState(actor, state);
        }

        /// <summary>
        /// With no schedule (0 or less) the drain is continuous at 3 energy per second, and the
        /// method reports whether any energy is left. Otherwise 3 is charged for each whole second
        /// since the scheduled tick. Example: scheduled 10.0, time 12.4, due 3, energy 7, so 2
        /// ticks are charged, energy becomes 1, the next tick moves to 12 and the result is false.
        /// </summary>
        private bool PayTankGuardDrain(PlayerController player)
        {
            if (nextTankGuardDrain <= 0)
            {
                player.EnergyCurrent = Mathf.Max(0, player.EnergyCurrent - 3 * Time.deltaTime);
                return player.EnergyCurrent > 0;
            }

            var elapsed = Time.timeAsDouble - nextTankGuardDrain;
            // Before the first scheduled tick nothing is charged and the guard continues.
            if (elapsed < 0) return true;
            var due = Math.Floor(elapsed) + 1;
            var current = Mathf.Max(0, player.EnergyCurrent);
            var charged = Mathf.Min((float)due, Mathf.Floor(current / 3));
            player.EnergyCurrent = current - charged * 3;
            nextTankGuardDrain += charged;
            return charged == due;
        }

        /// <summary>
        /// Pressing the skill while its toggle is active turns it off without the support penalty.
        /// </summary>
        private string? UseSkill(int actor, PlayerAvatar player, CombatState state, double now, float energy)
        {
            if (state.Toggle)
            {
                StopToggle(actor, state, now);
                return null;
            }

            if (now < state.SkillReady) return "전용 스킬 재사용 대기 중";
            switch (state.Role)
            {
                case Role.Tank:
                    // The guard needs three energy. The cost is taken on the owner's controller
                    // through OwnerEffect.
                    if (energy < 3) return "방어 태세에 스테미나 3 필요";
                    state.Toggle = true;
                    state.TankGuardStartedAt = now;
                    state.TankGuardEndedAt = 0;
                    state.Lease = now + 3;
                    OwnerEffect(actor, "tank-guard-start", 3);
                    break;
                case Role.RangedSupport:
                    if (energy <= 0) return "스테미나 부족";
                    // A tracked barrier health at or below zero blocks reuse. The barrier anchors
                    // to the caster's current position and needs a room there.
                    if (state.HasBarrierHp && state.BarrierHp <= 0f) return "방어막 체력 부족";
                    state.BarrierAnchor = player.transform.position;
                    state.Barrier = RoomAt(state.BarrierAnchor);
                    if (!state.Barrier) return "방 안에서만 사용 가능";
                    PrepareBarrier(state);
                    state.Toggle = true;
                    state.Lease = now + 3;
                    UpdateBarrierMovement();
                    break;
                case Role.Melee:
                    // The melee buff lasts eight seconds, with a fifteen second cooldown counted
                    // from activation.
                    state.SkillUntil = now + 8;
                    state.SkillReady = now + 15;
                    break;
                case Role.Healer:
                    // The Healer skill is a heal tick on no chosen target, and it returns before
                    // the sync, effect and hint below.
                    return HealTick(actor, player, state, energy, 0, now);
                default:
                    return null;
            }

            SyncState(actor, state);
            // Only Tank, RangedSupport and Melee reach here, so the last branch always means the
            // barrier effect.
            PublishClassEffect(state.Role == Role.Tank ? ClassEffect.Guard : state.Role == Role.Melee
                ? ClassEffect.MeleePower : ClassEffect.Barrier, player.transform.position, ownerActor: actor);
            NotifyAbility(actor, AbilityHint.Skill);
            if (state.Role == Role.Tank) StealTankGuardAggro(player);
            return null;
        }
    }
}
