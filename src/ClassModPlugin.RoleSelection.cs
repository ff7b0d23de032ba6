/*
 * Drives role choice for the plugin in both single-player and Photon rooms, and builds the skill
 * sound clips. Each frame, Update reads the configured keys to cycle and confirm a role candidate
 * or answer a swap offer. The authority checks the request in Select and writes the new Roster
 * with Publish. That is the master client in a room, or the local game when there is no room.
 * Other clients send their requests to the master with event 173, and replies, statuses and swap
 * offers come back through OnEvent. Class effects are played locally and relayed to other clients,
 * and their audio clips are loaded or synthesized once and then cached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;
using Photon.Realtime;
using AudioHashtable = ExitGames.Client.Photon.Hashtable;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// True only in combat in a single-player game, with the local avatar inside its room
        /// volume and all players in the truck.
        /// </summary>
        static bool CanChooseInSoloTruck => InCombat && !GameManager.Multiplayer() &&
            PlayerController.instance && PlayerController.instance.playerAvatarScript &&
            PlayerController.instance.playerAvatarScript.RoomVolumeCheck && SemiFunc.PlayersAllInTruck();

        /// <summary>
        /// With no room the local game is the authority, so offline choices are applied directly
        /// instead of being sent to a host.
        /// </summary>
        bool IsAuthority => room == null || PhotonNetwork.IsMasterClient;
        bool InMultiplayerLobbyScene => room != null && RunManager.instance && SemiFunc.RunIsLobbyMenu();
        /// <summary>
        /// Offline, the local player always counts as actor 1, which IsPresent also relies on.
        /// </summary>
        int LocalActor => room != null ? PhotonNetwork.LocalPlayer.ActorNumber : 1;

        void Awake()
        {
            InitializeSkillAudioSettings();
            InitializeRoleAssignmentSettings();
            cycleKey = Config.Bind("Input", "CycleRole", Key.F6, "로비와 직업 변경이 가능한 상점에서 후보를 넘깁니다.");
            confirmKey = Config.Bind("Input", "ConfirmRole", Key.F7, "현재 표시된 직업을 선택합니다.");
            acceptKey = Config.Bind("Input", "AcceptSwap", Key.F4, "직업 교환 요청을 수락합니다.");
            // A stored AcceptSwap value of F8 is rewritten to F4 on load.
            if (acceptKey.Value == Key.F8) acceptKey.Value = Key.F4;
            declineKey = Config.Bind("Input", "DeclineSwap", Key.F9, "직업 교환 요청을 거절합니다.");
            opacity = Config.Bind("HUD", "Opacity", .35f, "패널 배경의 진하기를 0부터 1까지 조절합니다. 글자와 테두리는 선명하게 유지됩니다.");
            scale = Config.Bind("HUD", "Scale", 1f, "전투 화면 표시 크기를 0.6배부터 2배까지 조절합니다.");
            offsetX = Config.Bind("HUD", "X", 16f, "화면 왼쪽에서 직업 배지까지의 거리입니다. 단위는 픽셀입니다.");
            offsetY = Config.Bind("HUD", "Y", 205f, "화면 위쪽에서 직업 배지까지의 거리입니다. 단위는 픽셀입니다.");
            InitializeRolePanelVisibility();
            InitializeRangePreview();
            InitializeCombat();
            InitializeRoleGuide();
            // The warmup enumerator is created only when combat patching was set up, and
            // AdvanceSkillWarmup steps it from Update.
            if (combatHarmony != null) skillWarmup = SkillWarmupSteps().GetEnumerator();
            Logger.LogInfo("직업 모드 0.7.74을 불러왔습니다.");
        }

        void OnEnable()
        {
            PhotonNetwork.AddCallbackTarget(this);
            // The pre-cull hooks begin their lighting changes and the post-render hooks end them
            // in reverse order, so nested state unwinds in the opposite order it was applied.
            Camera.onPreCull += BeginMonsterReactionCamera;
            Camera.onPreCull += BeginSpellFogLighting;
            Camera.onPreCull += BeginMeteorCameraLighting;
            Camera.onPostRender += EndMeteorCameraLighting;
            Camera.onPostRender += EndSpellFogLighting;
            Camera.onPostRender += EndMonsterReactionCamera;
        }
        void OnDisable()
        {
            // Clears lingering visuals and unhooks the same camera delegates added in OnEnable,
            // then restores lighting and cursor state before leaving Photon callbacks.
            ClearMonsterReactions();
            ClearRemoteCasterChargeVisuals(); ClearDashCutInterrupts(); ResetTankTracking(); ResetDashMotion();
            Camera.onPreCull -= BeginMonsterReactionCamera;
            Camera.onPreCull -= BeginSpellFogLighting;
            Camera.onPreCull -= BeginMeteorCameraLighting;
            Camera.onPostRender -= EndMeteorCameraLighting;
            Camera.onPostRender -= EndSpellFogLighting;
            Camera.onPostRender -= EndMonsterReactionCamera;
            ReleaseSpellFogLighting(); RestoreMeteorCameraLighting(); RestoreLobbyCursor();
            PhotonNetwork.RemoveCallbackTarget(this);
        }
        void Update()
        {
            AdvanceSkillWarmup();
            // RefreshRoom must run before anything reads roster, because it replaces the roster
            // whenever the room changes.
            RefreshRoom();
            SynchronizeRoleAssignmentSettings();
            UpdateRolePanelVisibility();
            bool soloPlaying = room == null && InGame && !GameManager.Multiplayer();
            // When a solo session ends, the offline roster is thrown away so the next solo run
            // starts without roles.
            if (soloInGame && !soloPlaying && room == null) roster = new();
            soloInGame = soloPlaying;
            UpdateRoleGuide();
            UpdateCombat();
            UpdateRemoteCasterChargeVisuals();
            UpdateTankVisuals(); UpdateMeleeVisuals(); UpdateSupportEffects(); UpdateRangePreview(); UpdateSkillAudioVolumes();
            int window = RefreshSelectionWindow();
            // In window 0 before any level is completed, the authority undoes shop role changes.
            // ResetShopChanges returns the same instance when there is nothing to undo, so Publish
            // runs only on a real change.
            if (window == 0 && IsAuthority && SemiFunc.RunGetLevelsCompleted() == 0)
            {
                Roster reset = roster.ResetShopChanges();
                if (!ReferenceEquals(reset, roster)) Publish(reset);
            }
            // An unanswered incoming offer expires locally at incomingUntil, even if no answer was
            // sent.
            if (incomingId != null && Time.unscaledTime >= incomingUntil) incomingId = null;
            if (window < 0 || !RoleSelectionUiVisible || !SemiFunc.NoTextInputsActive() ||
                room == null && GameManager.Multiplayer()) return;
            if (incomingId != null)
            {
                // An answer to a pending offer takes priority over cycling and confirming, and the
                // frame ends after it.
                bool accepted = Pressed(acceptKey.Value);
                if (accepted || Pressed(declineKey.Value))
                {
                    string id = incomingId; incomingId = null;
                    if (IsAuthority) SetStatus(AnswerSwap(LocalActor, id, accepted));
                    else if (!SendToHost(id, accepted)) SetStatus("호스트 연결 실패");
                    return;
                }
            }
            if (!CanSelect(LocalActor, window)) return;
            // The lobby (window 0) cycles through six candidates, where index 5 means a random
            // role resolved in Select. Shops cycle through five. For example, candidate 5 in the
            // lobby wraps to (5+1)%6 = 0.
            if (Pressed(cycleKey.Value)) candidate = (candidate + 1) % (window == 0 ? 6 : 5);
            if (!Pressed(confirmKey.Value)) return;
            ConfirmRoleCandidate(window);
        }
        void ConfirmRoleCandidate(int window)
        {
            // The host validates its own request directly. A client only learns the result later
            // through a status message from the host.
            if (IsAuthority) SetStatus(Select(LocalActor, candidate, window));
            else SetStatus(SendToHost(candidate, window) ? "호스트 응답을 기다리는 중" : "호스트 연결 실패");
        }
        int RefreshSelectionWindow()
        {
            // Any change of window drops pending offers and resets candidate and status.
            // RefreshRoom forces this by setting previousWindow to -1.
            int window = SelectionWindow;
            if (window != previousWindow)
            {
                ClearOffers(); candidate = 0; status = "";
                previousWindow = window;
            }
            return window;
        }
        bool CanSelect(int actor, int window)
        {
            // In the lobby a player may choose while they have no role, or freely while in the
            // multiplayer lobby scene. In a shop (window > 0) they get one change per shop.
            // Negative windows never allow a choice.
            if (window == 0) return roster.RoleOf(actor) == null || InMultiplayerLobbyScene;
            return window > 0 && !roster.ChangedAt(actor, window);
        }
        bool CanTakeRole(int actor, Role role, int window = 0)
        {
            if (!CanSelect(actor, window) || roster.RoleOf(actor) == role) return false;
            // A role is takeable if it can be assigned directly. In a shop it is also takeable if
            // the actor already has a role and some owner is eligible for a swap.
            return roster.CanAssign(actor, role, AllowsDuplicateRoles) ||
                window > 0 && roster.RoleOf(actor) != null && FindSwapOwner(role, window) != 0;
        }
        bool HasFreeRoleChoice(int actor, int window)
        {
            if (!CanSelect(actor, window)) return false;
            bool duplicates = AllowsDuplicateRoles;
            // Checks the five roles by index for any assignable role other than the current one.
            for (int i = 0; i < 5; i++) if (roster.RoleOf(actor) != (Role)i &&
                roster.CanAssign(actor, (Role)i, duplicates)) return true;
            return false;
        }
        int FindSwapOwner(Role role, int window)
        {
            // Returns the first owner who is present, has not changed role in this shop, and has
            // no live offer for this shop. 0 means none was found.
            foreach (int owner in roster.OwnersOf(role))
            {
                if (!IsPresent(owner) || roster.ChangedAt(owner, window)) continue;
                if (offers.TryGetValue(owner, out SwapOffer offer) &&
                    offer.Shop == window && Time.unscaledTime < offer.ExpiresAt) continue;
                return owner;
            }
            return 0;
        }
        /// <summary>
        /// The payload is [Protocol, action, value]. An int with an int is a role selection, and a
        /// string with a bool is a swap answer; OnEvent on the host tells them apart by these
        /// types. The result is RaiseEvent's success flag.
        /// </summary>
        bool SendToHost(object action, object value) => PhotonNetwork.RaiseEvent(
            173, new object[] { Protocol, action, value },
            new(){ Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);

        /// <summary>
        /// Returns false when there is no keyboard, the key is None, or no control matches.
        /// </summary>
        static bool Pressed(Key key) => ((ButtonControl)ClassKey(key))?.wasPressedThisFrame ?? false;

        static UnityEngine.InputSystem.Controls.KeyControl ClassKey(Key key)
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null || key == Key.None) return null;
            // Linear search over all keyboard controls for the one with this keyCode.
            foreach (UnityEngine.InputSystem.Controls.KeyControl control in keyboard.allKeys)
                if (control.keyCode == key) return control;
            return null;
        }

        void RefreshRoom()
        {
            Room current = PhotonNetwork.CurrentRoom;
            // The room is compared by reference, so everything below runs only when joining,
            // leaving or switching rooms.
            if (room == current) return;
            // Clearing roleSettingsRetryAt lets SynchronizeRoleAssignmentSettings try again at
            // once in the new room.
            room = current; roleSettingsRetryAt = 0f; ResetCombat(); ResetRoleGuide(); ClearOffers(); previousWindow = -1;
            roster = ReadRoomRoster(); status = "";
            // A master joining a room hands back roles held by actors who are no longer present.
            if (room != null && PhotonNetwork.IsMasterClient) ReleaseDeparted();
        }
        Roster ReadRoomRoster() => Roster.Read(room?.CustomProperties[RosterKey]);
        bool IsPresent(int actor)
        {
            // Inside a room, an actor counts as present only if the room knows them and they are
            // not inactive.
            if (room != null)
            {
                Player player = room.GetPlayer(actor);
                return player != null && !player.IsInactive;
            }
            return actor == LocalActor;
        }
        string Select(int actor, int index, int requestedWindow)
        {
            // The host works out the window itself, and in the lobby scene it is always 0. A
            // request made for a different window is rejected as stale.
            int window = InMultiplayerLobbyScene ? 0 : SelectionWindow;
            if (window < 0 || requestedWindow != window || !IsPresent(actor)) return "이 위치에서는 직업 선택 불가";
            if (!CanSelect(actor, window)) return window != 0 ? "이번 상점에서 직업 변경 횟수 소진" : "직업 배정 완료";
            bool duplicates = AllowsDuplicateRoles; Role? current = roster.RoleOf(actor);
            // Random pick: lists the assignable roles other than the current one and picks one
            // with Unity's exclusive-max Range. For example, with roles 1 and 3 left, Range(0, 2)
            // picks index 0 or 1 of that list.
            if (index == 5 && window == 0)
            {
                List<Role> choices = new(5);
                for (int i = 0; i < 5; i++) { Role role = (Role)i; if (current != role && roster.CanAssign(actor, role, duplicates)) choices.Add(role); }
                if (choices.Count == 0) return "남은 직업 없음";
                index = (int)choices[UnityEngine.Random.Range(0, choices.Count)];
            }
            if (index < 0 || index >= 5) return "선택 불가 직업";
            Role desired = (Role)index;
            if (current == desired) return "이미 선택한 직업";
            if (!roster.CanAssign(actor, desired, duplicates))
            {
                // If the role is taken, a shop allows a swap with an eligible owner, provided the
                // requester already has a role to give in return.
                if (window > 0 && current is Role currentRole && FindSwapOwner(desired, window) is int owner and not 0)
                    return RequestSwap(new(actor, currentRole, owner, desired, window));
                return "다른 플레이어에게 배정된 직업";
            }
            Roster next = roster.Assign(actor, desired, window, duplicates);
            // A first pick in the lobby returns an empty status so no message is shown. Any other
            // success reports the new role name.
            return next != null && Publish(next) ? window == 0 && current == null ? "" : "직업 변경 완료 · " + RoleName(desired) : "직업 저장 실패";
        }
        string RequestSwap(SwapOffer offer)
        {
            // Offers are stored by target actor, so each target has at most one live offer per
            // shop.
            if (!IsPresent(offer.Target) || roster.ChangedAt(offer.Target, offer.Shop)) return "상대는 이번 상점에서 직업 교환 불가";
            if (offers.TryGetValue(offer.Target, out SwapOffer existing) &&
                existing.Shop == offer.Shop && Time.unscaledTime < existing.ExpiresAt) return "상대가 다른 교환 요청을 처리 중";
            // If the host itself is the target, the offer is shown locally. Otherwise a
            // four-element message [Protocol, id, role, shop] is sent, which matches the offer
            // branch in OnEvent.
            if (offer.Target == LocalActor) ShowOffer(offer.Id, offer.From);
            else if (!SendToActor(offer.Target, offer.Id, (int)offer.From, offer.Shop)) return "교환 요청 전송 실패";
            // The offer is recorded only after it was shown or sent successfully.
            offers[offer.Target] = offer; return "교환 요청 전송 완료";
        }
        string AnswerSwap(int actor, string id, bool accept)
        {
            if (!offers.TryGetValue(actor, out SwapOffer offer) || offer.Id != id) return "교환 요청 만료";
            // The offer is removed before it is checked, so an expired or rejected offer cannot be
            // answered twice.
            offers.Remove(actor);
            // Rechecks that the shop, the expiry time and both players are still valid. The
            // requester may have left since the offer was made.
            if (SelectionWindow != offer.Shop || Time.unscaledTime >= offer.ExpiresAt ||
                !IsPresent(offer.Actor) || !IsPresent(actor)) return "교환 요청 만료";
            string result = "교환 요청 거절";
            if (accept)
            {
                Roster next = roster.Swap(offer.Actor, offer.From, actor, offer.To, offer.Shop);
                result = next != null && Publish(next) ? "직업 교환 완료" : "현재 직업 교환 불가";
            }
            // The requester always gets the outcome, whether accepted, declined or failed.
            Notify(offer.Actor, result); return result;
        }
        void ShowOffer(string id, Role from) { incomingId = id; incomingRole = from; incomingUntil = Time.unscaledTime + OfferDuration; }
        void ClearOffers() { offers.Clear(); incomingId = null; }
        bool SendToActor(int actor, params object[] data)
        {
            // Puts Protocol first so the receiver's OnEvent filter accepts the message.
            object[] message = new object[data.Length + 1]; message[0] = Protocol;
            data.CopyTo(message, 1);
            return PhotonNetwork.RaiseEvent(173, message,
                new(){ TargetActors = new[] { actor } }, SendOptions.SendReliable);
        }
        void Notify(int actor, string message)
        {
            // A two-element message [Protocol, text] is shown as a status on a non-master client.
            if (actor == LocalActor) SetStatus(message);
            else SendToActor(actor, message);
        }
        bool Publish(Roster next)
        {
            // In a room only the master may write the roster. The local copy changes only after
            // SetCustomProperties succeeds. Offline the roster is simply replaced.
            if (room != null)
            {
                if (!PhotonNetwork.IsMasterClient || !room.SetCustomProperties(
                    new() { { RosterKey, next.Snapshot() } })) return false;
            }
            // Combat roles that no longer match the roster are dropped after every accepted
            // change.
            roster = next; RemoveChangedCombatRoles(); return true;
        }
        void ReleaseDeparted()
        {
            if (room == null || !PhotonNetwork.IsMasterClient) return;
            // Keep returns the same instance when no one has left, and then nothing is written.
            Roster current = roster, cleaned = current.Keep(IsPresent);
            if (ReferenceEquals(cleaned, current)) return;
            if (!Publish(cleaned)) Logger.LogWarning("퇴장한 플레이어의 직업을 반환하지 못했습니다.");
        }
        public void OnEvent(EventData eventData)
        {
            // Ignores other event codes and any payload that is not an object array starting with
            // Protocol.
            if (eventData.Code != 173 || eventData.CustomData is not object[] data ||
                data.Length < 2 || data[0] as string != Protocol) return;
            RefreshRoom(); if (room == null) return;
            // Combat messages share the same event code and are checked first.
            if (ReceiveCombat(eventData.Sender, data)) return;
            int window = RefreshSelectionWindow();
            int actor = eventData.Sender;
            // The host handles three-element requests only from present senders, telling
            // selections and swap answers apart by their element types.
            if (PhotonNetwork.IsMasterClient && IsPresent(actor) && data.Length == 3)
            {
                if (data[1] is int index && data[2] is int requestedWindow) { Notify(actor, Select(actor, index, requestedWindow)); return; }
                if (data[1] is string id && data[2] is bool accept) { Notify(actor, AnswerSwap(actor, id, accept)); return; }
            }
            else if (actor == room.MasterClientId)
            {
                if (data.Length == 2 && data[1] as string is string message) { SetStatus(message); return; }
                // An offer is shown only for a valid role index (0–4) and only when its shop
                // matches the client's current shop window.
                if (data.Length == 4 && data[1] as string is string id && data[2] is int role && role >= 0 && role < 5 &&
                    data[3] is int offerWindow && offerWindow > 0 && offerWindow == window) ShowOffer(id, (Role)role);
            }
        }
        public void OnRoomPropertiesUpdate(AudioHashtable changed)
        {
            RefreshRoom();
            // Only non-masters reload here. The master already set its roster in Publish.
            if (room != null && !PhotonNetwork.IsMasterClient && changed.ContainsKey(RosterKey))
            {
                roster = ReadRoomRoster(); RemoveChangedCombatRoles();
            }
        }
        public void OnMasterClientSwitched(Player newMasterClient)
        {
            // After a host change, settings, roster, combat and offers are all rebuilt from room
            // state. If this client became master, ReleaseDeparted then frees roles of players who
            // have gone.
            RefreshRoom(); roleSettingsRetryAt = 0f; SynchronizeRoleAssignmentSettings();
            roster = ReadRoomRoster(); ResetCombat(); ResetRoleGuide(); ClearOffers();
            ReleaseDeparted();
        }
        public void OnPlayerLeftRoom(Player otherPlayer)
        {
            // Drops the leaver's pending offer and combat entry before freeing their role.
            RefreshRoom(); offers.Remove(otherPlayer.ActorNumber); combat.Remove(otherPlayer.ActorNumber); ReleaseDeparted();
        }
        public void OnPlayerEnteredRoom(Player newPlayer) { }
        public void OnPlayerPropertiesUpdate(Player targetPlayer, AudioHashtable changedProps) { }
        /// <summary>
        /// Status messages are shown for 3 seconds of unscaled time.
        /// </summary>
        void SetStatus(string message) { status = message; statusUntil = Time.unscaledTime + 3f; }

        void OnGUI()
        {
            // Range preview and support effects are drawn before the role UI checks, so they still
            // show when no picker is shown.
            if (RoleUiBlockedByMenu) { RestoreLobbyCursor(); return; }
            DrawRangePreview();
            DrawSupportEffects();
            if (room != null && InMultiplayerLobbyMenu) { DrawLobbyRolePicker(); return; }
            RestoreLobbyCursor();
            if (!InGame || room == null && GameManager.Multiplayer()) return;
            Role? role = roster.RoleOf(LocalActor);
            int window = SelectionWindow;
            bool open = window >= 0 && CanSelect(LocalActor, window);
            if (window < 0 && role == null) return;
            // Status text shows only in a selection window or in combat, and only until
            // statusUntil.
            bool showStatusMessage = (window >= 0 || InCombat) && status.Length > 0 && Time.unscaledTime < statusUntil;
            // In a shop window the picker, including any incoming offer, replaces the combat HUD.
            if (window > 0)
            {
                bool showIncomingOffer = incomingId != null && Time.unscaledTime < incomingUntil;
                if (showRolePanel.Value)
                    DrawShopRolePicker(role, open, showIncomingOffer, showStatusMessage);
                if (role is Role shopRole) DrawRoleGuide(shopRole);
                return;
            }
            // In combat with a role and no open choice, the combat HUD is drawn instead of the
            // picker.
            if (role is Role activeRole && InCombat && !open) { DrawCombatHud(activeRole, showStatusMessage); DrawRoleGuide(activeRole); return; }
            if (!showRolePanel.Value) { if (role is Role hiddenRole) DrawRoleGuide(hiddenRole); return; }
            DrawShopRolePicker(role, open, false, showStatusMessage);
            if (role is Role guidedRole) DrawRoleGuide(guidedRole);
        }
        /// <summary>
        /// Gives each role its accent color. Any role not listed falls to the gold default.
        /// </summary>
        static UnityEngine.Color RoleColor(Role role) => role switch
        {
            Role.Tank => new(.48f, .75f, 1f), Role.Healer => new(.54f, .94f, .60f), Role.Melee => MeleeHudAccent,
            Role.Caster => new(.82f, .65f, 1f), _ => new(1f, .86f, .46f)
        };
        void PublishClassEffect(ClassEffect effect, Vector3 origin, Vector3 end = default,
            float? dashProgress = null, int ownerActor = 0)
        {
            // A positive ownerActor overrides the local actor, so effects can be replayed on
            // behalf of someone else.
            int actor = ownerActor > 0 ? ownerActor : LocalActor;
            // Plays the effect locally, then sends it to the other clients only, so the sender
            // never plays it twice.
            PlayClassEffect(effect, origin, end, dashProgress, actor);
            if (room != null)
            {
                // A null dashProgress is sent as -1 because the payload cannot carry a nullable
                // float.
                object[] data = { Protocol, "class-effect", (int)effect, origin, end,
                    CombatStamp, dashProgress ?? -1f, actor };
                PhotonNetwork.RaiseEvent(173, data,
                    new(){ Receivers = ReceiverGroup.Others },
                    SendOptions.SendReliable);
            }
        }
        void PlayClassEffect(ClassEffect effect, Vector3 origin, Vector3 end,
            float? dashProgress = null, int ownerActor = 0)
        {
            if (effect == ClassEffect.DashCut) PlayDashCut(origin, end, dashProgress);
            else if (effect == ClassEffect.BarrierImpact)
            {
                MarkBarrierRipple(origin);
                // The ripple always shows. The local owner skips the sound only when the impact is
                // far from their own player.
                if (ownerActor != LocalActor || !BarrierFarFromLocalPlayer(origin))
                    PlayClassCue(effect, origin, true, ownerActor);
            }
            else if (effect == ClassEffect.Dash)
            {
                // A dash shorter than about 0.03 units (squared length under .001) draws no slash.
                if ((end - origin).sqrMagnitude >= .001f)
                    PlayMeleeSlash(new DashRoute(new[] { origin, end }, false), null);
            }
            else
            {
                // A melee power hit reuses the Dash sound.
                if (effect == ClassEffect.MeleePowerHit) effect = ClassEffect.Dash;
                PlayClassCue(effect, origin, true, ownerActor);
            }
        }
        AudioClip ClassCue(ClassEffect effect)
        {
            if (effect is ClassEffect.Guard or ClassEffect.MeleePower or
                ClassEffect.Stealth or ClassEffect.SingleHealTick)
            {
                // Every clip is built once per effect and cached in classCues. The cache stores
                // whatever LoadEmbeddedClassCue returns.
                if (!classCues.TryGetValue(effect, out AudioClip cue))
                    classCues.Add(effect, cue = LoadEmbeddedClassCue(effect));
                return cue;
            }
            if (effect is ClassEffect.ValuableCrack or ClassEffect.ValuableShatter)
            {
                if (!classCues.TryGetValue(effect, out AudioClip cue)) classCues.Add(effect,
                    cue = MakeValuableCue(effect == ClassEffect.ValuableShatter));
                return cue;
            }
            if (effect is ClassEffect.MeleePullAir or ClassEffect.MeleePullThud)
            {
                if (!classCues.TryGetValue(effect, out AudioClip cue)) classCues.Add(effect,
                    cue = MakeMeleePullCue(effect == ClassEffect.MeleePullThud));
                return cue;
            }
            // Other effects are synthesized at 24000 Hz. The tuple gives age as the length in
            // seconds, a start and end frequency, the shimmer gain (modulationRate) and the
            // sub-octave and noise gain (modulationDepth).
            if (!classCues.TryGetValue(effect, out AudioClip templateCue))
            {
                (float age, float startFrequency, float endFrequency, float modulationRate,
                    float modulationDepth) = effect switch
                {
                    ClassEffect.Taunt => (1.42f, 108f, 48f, .16f, .38f),
                    ClassEffect.Dash => (.43f, 184f, 62f, .12f, .34f),
                    ClassEffect.Barrier => (.94f, 320f, 480f, .28f, .06f),
                    ClassEffect.BarrierImpact => (.74f, 112f, 66f, .1f, .36f),
                    ClassEffect.BarrierContact => (.24f, 238f, 164f, .05f, .04f),
                    _ => (.85f, 495f, 205f, .15f, .05f)
                };
                // Clip length is age seconds of samples. For example, Taunt gives ceil(1.42 *
                // 24000) = 34080 samples.
                float[] samples = new float[Mathf.CeilToInt(age * 24000f)];
                // The fixed seed per effect makes the noise, and so the clip, the same every time.
                System.Random random = new((int)effect + 271);
                float phase = 0f, filteredNoise = 0f;
                for (int index = 0; index < samples.Length; index++)
                {
                    float normalTime = index / (float)samples.Length;
                    if (effect == ClassEffect.Dash)
                    {
                        float t = index / 24000f;
                        float keening = (float)random.NextDouble() * 2f - 1f;
                        // Dash layers two clangs that share the noise value. The second is .092 s
                        // later, pitched 1.19 times higher, at .58 gain.
                        samples[index] = BladeClang(t, 1f, keening) +
                            .58f * BladeClang(t - .092f, 1.19f, keening);
                    }
                    else
                    {
                        // Phase advances by 2π·f/24000 per sample. Because f follows the square
                        // root of time, most of the sweep happens early; halfway through the clip,
                        // f is already about 71% of the way to endFrequency.
                        phase += 6.2831855f * Mathf.Lerp(startFrequency, endFrequency,
                            Mathf.Sqrt(normalTime)) / 24000f;
                        // A one-pole low-pass that moves 5.5% toward new random noise each sample.
                        filteredNoise = Mathf.Lerp(filteredNoise,
                            (float)random.NextDouble() * 2f - 1f, .055f);
                        float body = Mathf.Sin(phase) * .38f +
                            Mathf.Sin(phase * .5f) * modulationDepth;
                        float shimmer = (Mathf.Sin(phase * 2.39f) +
                            .45f * Mathf.Sin(phase * 3.17f)) * modulationRate;
                        // Rises linearly over the first 1/42 of the clip, then decays as (1 −
                        // t)^1.8. At t = .5 that is about 0.29.
                        float envelope = Mathf.Min(1f, normalTime * 42f) *
                            Mathf.Pow(1f - normalTime, 1.8f);
                        samples[index] = (body + shimmer + filteredNoise *
                            modulationDepth * 2f) * envelope;
                    }
                }
                templateCue = AudioClip.Create("Class skill " + effect, samples.Length, 1, 24000, false);
                templateCue.SetData(samples, 0);
                classCues.Add(effect, templateCue);
            }
            return templateCue;
        }
        AudioClip LoadEmbeddedClassCue(ClassEffect effect)
        {
            (string resourceName, string clipName, int sampleRate, int sampleCount) = effect switch
            {
                ClassEffect.Guard => ("tank-guard-start-48000-mono.pcm", "Tank guard activation",
                    48000, 27360),
                ClassEffect.MeleePower => ("melee-buff-start-48000-mono.pcm", "Melee buff activation",
                    48000, 44640),
                ClassEffect.SingleHealTick => ("healer-single-tick-48000-mono.pcm", "Single heal tick",
                    48000, 6432),
                ClassEffect.Stealth => ("support-stealth-start-24000-mono.pcm", "Support stealth activation",
                    24000, 20400),
                _ => throw new ArgumentOutOfRangeException(nameof(effect))
            };
            using Stream stream = typeof(ClassModPlugin).Assembly.GetManifestResourceStream(
                "RepoClassMod.Assets.Audio." + resourceName);
            // Each resource must be raw 16-bit mono PCM of exactly sampleCount·2 bytes. For
            // example, Guard is 27360 samples = 54720 bytes, 0.57 s at 48000 Hz. Any other length
            // logs a warning and gives null.
            if (stream == null || stream.Length != sampleCount * 2)
            {
                Logger.LogWarning("효과음 리소스를 읽을 수 없습니다. " + resourceName);
                return null;
            }
            using BinaryReader reader = new(stream);
            float[] samples = new float[sampleCount];
            for (int index = 0; index < samples.Length; index++)
                samples[index] = reader.ReadInt16() / 32768f;
            AudioClip cue = AudioClip.Create(clipName, sampleCount, 1, sampleRate, false);
            cue.SetData(samples, 0);
            return cue;
        }
    }
}
