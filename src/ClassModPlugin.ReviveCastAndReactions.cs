/*
 * Tints monsters while a short reaction plays, draws a single-player floor distance ruler, and
 * runs the healer's revive cast. Reactions are stored per monster with a start time; tank
 * reactions waiting for their PhotonView are resolved in UpdateMonsterReactions. A camera pass
 * blends a colour into each reacting material, snapshots what it wrote, and restores it when that
 * camera ends. The local revive cast starts from input with a token and a 3.5 s deadline, then
 * sends begin, finish or cancel actions. BeginReviveCast and UpdateReviveCast keep a per-actor
 * CombatState and publish the charge to other clients over Photon event 173, which shows a charge
 * bar and an audio cue.
 */
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        // 레벨, 대기, 재접속 처리로 현재 전투 범위가 바뀌면 남은 반응 표시를 버립니다.
        void EnsureMonsterReactionScope()
        {
            // The scene handle and CombatStamp together mark the combat scope; on any mismatch
            // everything is cleared, including pending tank reactions, before the new scope is
            // recorded.
            int scene = SceneManager.GetActiveScene().handle;
            if (monsterReactionScene == scene && monsterReactionStamp == CombatStamp) return;
            ClearMonsterReactions();
            monsterReactionScene = scene;
            monsterReactionStamp = CombatStamp;
        }

        // 이벤트를 여러 번 받아도 한 몬스터의 시작 시각은 더 새로운 시각으로만 바뀝니다.
        void ShowMonsterReaction(Enemy enemy, MonsterReaction kind, double began)
        {
            // Reactions are ignored outside combat, for monsters that are not spawned, or when
            // ValidMonsterReactionTime rejects the start time.
            if (!CombatAvailable || !SpawnedMonster(enemy) || !ValidMonsterReactionTime(began)) return;
            var health = MonsterHealth(enemy);
            if (!health) return;
            EnsureMonsterReactionScope();
            MonsterReactionVisual visual;
            // A fresh entry is built when the monster has none or its stored health component no
            // longer matches; otherwise an older start time is dropped, so a late duplicate cannot
            // restart the fade.
            if (!monsterReactions.TryGetValue(enemy, out visual) || visual.Health != health)
                monsterReactions[enemy] = visual = new MonsterReactionVisual(enemy, health);
            else if (visual.Began > began)
                return;
            // An equal or newer event overwrites the kind, so the latest reaction decides the
            // colour.
            visual.Kind = kind;
            visual.Began = began;
        }

        // 게임의 불필요한 연기, 사망 처리, 대상 변경으로 남은 항목을 정리합니다.
        void UpdateMonsterReactions()
        {
            // Overlay values still applied from an open camera pass are undone before entries can
            // be removed, so dropped monsters keep no tint.
            RestoreMonsterReactionPass();
            if (!CombatAvailable) { ClearMonsterReactions(); return; }
            EnsureMonsterReactionScope();
            // Keys are collected in a scratch list and removed after the loop, because the
            // dictionary cannot change while it is enumerated.
            pendingReactionScratch.Clear();
            foreach (var item in pendingTankReactions)
            {
                bool remove = !ValidMonsterReactionTime(item.Value);
                // Expired entries skip the lookup; a view that cannot be found yet keeps its entry
                // waiting until its time stops being valid.
                PhotonView view = remove ? null : PhotonView.Find(item.Key);
                if (view)
                {
                    Enemy enemy;
                    // A view without an Enemy is dropped, and an Enemy that is not yet spawned
                    // stays pending.
                    if (!view.TryGetComponent(out enemy)) remove = true;
                    else if (SpawnedMonster(enemy))
                    {
                        ShowMonsterReaction(enemy, MonsterReaction.TankAggro, item.Value);
                        remove = true;
                    }
                }
                if (remove) pendingReactionScratch.Add(item.Key);
            }
            foreach (var key in pendingReactionScratch) pendingTankReactions.Remove(key);
            // The reused scratch list means the per-frame cleanup builds no new list.
            var completed = monsterReactionScratch;
            completed.Clear();
            // An entry ends when its health component is destroyed, the monster is no longer
            // spawned, or Began plus MonsterReactionDuration has passed.
            foreach (var item in monsterReactions)
                if (!item.Value.Health || !SpawnedMonster(item.Key) || item.Value.Began + MonsterReactionDuration <= Now)
                    completed.Add(item.Key);
            foreach (var enemy in completed) monsterReactions.Remove(enemy);
        }

        // 튕김 없는 시작과 짧은 꼬리로 색 변화를 부드럽게 보이게 합니다.
        static float MonsterReactionGain(double age)
        {
            // Arrival rises from 0 to 1 over the first 0.16 s and settle falls from 1 to 0 between
            // 1.35 s and 1.9 s, both clamped by SmoothStep. At age 0.08 the gain is 0.5; at 1.625
            // it is 0.5 again. If MonsterReactionDuration ends first, the gain is cut to zero
            // there.
            if (age <= 0 || age >= MonsterReactionDuration) return 0f;
            float arrival = Mathf.SmoothStep(0f, 1f, (float)(age / 0.16));
            float settle = 1f - Mathf.SmoothStep(0f,1f,(float)((age-1.35)/0.55));
            return arrival * settle;
        }

        // 불투명한 몬스터 색상과 표시 강도를 같은 비율로 묶어 표시 중에만 바꿉니다.
        void BeginMonsterReactionCamera(Camera camera)
        {
            // While a pass from this frame is open, a further begin does nothing; a pass left open
            // from an earlier frame is restored first.
            if (monsterReactionPassActive)
            {
                if (monsterReactionPassFrame == Time.frameCount) return;
                RestoreMonsterReactionPass();
            }
            if (!CombatAvailable || monsterReactions.Count == 0 || !camera) return;
            // Flag, camera and frame are set before the loop so that the catch block and
            // EndMonsterReactionCamera can close this pass.
            monsterReactionPassActive = true;
            monsterReactionCamera = camera;
            monsterReactionPassFrame = Time.frameCount;
            try
            {
                foreach (var item in monsterReactions.Values)
                {
                    if (!item.Health || !SpawnedMonster(item.Enemy)) continue;
                    // The peak strength is 0.35 times the fade curve.
                    float gain = 0.35f * MonsterReactionGain(Now - item.Began);
                    if (gain <= 0f) continue;
                    Color overlayColor = item.Kind == MonsterReaction.TankAggro
                        ? new Color32(122, 191, 255, 255) : new Color32(255, 122, 116, 255);
                    foreach (var material in item.Materials)
                    {
                        // Materials missing either property are skipped, and the set rejects a
                        // material already handled in this pass, so a shared material is blended
                        // and snapshotted once and its native values stay true.
                        if (!material || !material.HasProperty(MonsterOverlayColor)
                            || !material.HasProperty(MonsterOverlayAmount)
                            || !monsterOverlayMaterials.Add(material)) continue;
                        var nativeColor = material.GetColor(MonsterOverlayColor);
                        float native = material.GetFloat(MonsterOverlayAmount);
                        // A NaN or infinite native amount leaves the material untouched.
                        if (!float.IsFinite(native)) continue;
                        float clamped = Mathf.Clamp01(native);
                        // The reaction is composited under the existing overlay: amount = g +
                        // c(1-g), and the colour weights g(1-c) and c sum to amount, so dividing
                        // normalises them. With g 0.35 and c 0 the result is the pure reaction
                        // colour at 0.35; with c 1 it is the native colour at 1; with c 0.5 the
                        // amount is 0.675. Because gain is above zero here, amount is never zero.
                        float amount = gain + clamped * (1f - gain);
                        var written = (overlayColor * (gain * (1f - clamped)) + nativeColor * clamped) / amount;
                        written.a = 1f;
                        // Both native and written values are kept, so the restore can tell whether
                        // something else changed the material since.
                        monsterOverlaySnapshots.Add(new MonsterOverlaySnapshot(
                            material, nativeColor, native, written, amount));
                        material.SetColor(MonsterOverlayColor, written);
                        material.SetFloat(MonsterOverlayAmount, amount);
                    }
                }
            }
            catch (Exception e)
            {
                // On any exception everything written so far is restored and the pass is closed,
                // so no partial tint remains.
                RestoreMonsterReactionPass();
                Logger.LogWarning("몬스터 반응 색을 표시하지 못했습니다. " + e.Message);
            }
        }

        // 표시를 건 같은 카메라에서만 원래 재질값을 되돌립니다.
        void EndMonsterReactionCamera(Camera camera)
        {
            // An end for another camera leaves the pass open; a begin on a later frame or
            // UpdateMonsterReactions restores it.
            if (monsterReactionPassActive && ReferenceEquals(monsterReactionCamera, camera)) RestoreMonsterReactionPass();
        }

        // 현재 값이 이 반응이 쓴 값과 다르면 다른 효과의 변경으로 보고 놔둡니다.
        void RestoreMonsterReactionPass()
        {
            // Snapshots are undone newest first, and each property is reset only when it still
            // holds the written value; otherwise the newer value is kept. Destroyed materials are
            // skipped, but the list is still cleared.
            for (int i = monsterOverlaySnapshots.Count - 1; i >= 0; i--)
            {
                var snapshot = monsterOverlaySnapshots[i];
                var material = snapshot.Material;
                if (material)
                {
                    if (material.HasProperty(MonsterOverlayColor)
                        && SameMonsterOverlayColor(material.GetColor(MonsterOverlayColor), snapshot.WrittenColor))
                        material.SetColor(MonsterOverlayColor, snapshot.NativeColor);
                    if (material.HasProperty(MonsterOverlayAmount)
                        && Mathf.Approximately(material.GetFloat(MonsterOverlayAmount), snapshot.WrittenAmount))
                        material.SetFloat(MonsterOverlayAmount, snapshot.NativeAmount);
                }
            }
            monsterOverlaySnapshots.Clear();
            monsterOverlayMaterials.Clear();
            monsterReactionPassActive = false;
            monsterReactionCamera = null;
            // A frame of -1 matches no Time.frameCount, so the next begin always starts a fresh
            // pass.
            monsterReactionPassFrame = -1;
        }

        /// <summary>
        /// Each channel is compared with Mathf.Approximately, which tolerates small float
        /// differences in values read back from the material.
        /// </summary>
        static bool SameMonsterOverlayColor(Color a, Color b)
        {
            return Mathf.Approximately(a.r,b.r) && Mathf.Approximately(a.g,b.g)
                && Mathf.Approximately(a.b,b.b) && Mathf.Approximately(a.a,b.a);
        }

        // 몬스터가 사라지거나 현재 반응이 끝나면 저장된 재질 포인터를 남기지 않습니다.
        void ForgetMonsterReaction(Enemy enemy, bool discardPending = true)
        {
            // The pass is restored first because its snapshots may hold this monster's materials;
            // the pending tank entry for its view is dropped unless discardPending is false.
            RestoreMonsterReactionPass();
            monsterReactions.Remove(enemy);
            PhotonView view;
            // The pending entry can be removed only while the enemy and its PhotonView still
            // exist.
            if (discardPending && enemy && enemy.TryGetComponent(out view)) pendingTankReactions.Remove(view.ViewID);
        }

        // 로비, 재시작, 로컬 전투 정지처럼 현재 전투 범위를 벗어나면 모두 지웁니다.
        void ClearMonsterReactions()
        {
            // Restores materials, empties every collection and resets the recorded scope, so the
            // next EnsureMonsterReactionScope records the current one.
            RestoreMonsterReactionPass();
            monsterReactions.Clear();
            pendingTankReactions.Clear();
            monsterReactionScratch.Clear();
            pendingReactionScratch.Clear();
            monsterReactionScene = -1;
            monsterReactionStamp = "";
        }
        /// <summary>
        /// Visible only when toggled on and a camera was found at toggle time.
        /// </summary>
        bool RangePreviewVisible => rangePreview && rangeCamera;

        void InitializeRangePreview()
        {
            // Bound in the Testing section and off by default.
            rangePreviewEnabled = Config.Bind(
                "Testing", "RangePreview", false, "싱글플레이 전용입니다. F10은 거리 눈금을 고정하거나 숨깁니다. F11은 BepInEx 폴더에 화면을 저장합니다.");
        }

        void UpdateRangePreview()
        {
            // Any of these checks failing switches the preview off every frame, so multiplayer or
            // leaving the game hides it.
            if (!rangePreviewEnabled.Value || !InGame || GameManager.Multiplayer() || !PlayerController.instance)
            {
                rangePreview = false;
                return;
            }
            if (Pressed(Key.F10))
            {
                // Turning the preview on captures the camera, its horizontal facing and the
                // player's position once, so the ruler stays fixed in the world afterwards.
                rangePreview = !rangePreview;
                if (rangePreview)
                {
                    rangeCamera = Camera.main;
                    if (!rangeCamera && CameraAim.Instance)
                        rangeCamera = CameraAim.Instance.GetComponentInChildren<Camera>();
                    // Without a camera the toggle stays on but nothing is drawn, and F11 is
                    // ignored.
                    if (!rangeCamera) return;
                    Vector3 forward = rangeCamera.transform.forward;
                    forward.y = 0f;
                    rangeDirection = forward.normalized;
                    rangeOrigin = PlayerController.instance.transform.position;
                    RaycastHit hit;
                    // A ray from 1 m above the player, 3 m down against vision-obstructing layers
                    // and ignoring triggers, snaps the origin to the floor; on a miss the player
                    // position is kept.
                    if (Physics.Raycast(rangeOrigin + Vector3.up, Vector3.down, out hit, 3f,
                        SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
                        rangeOrigin = hit.point;
                }
            }
            if (rangePreview && rangeCamera && Pressed(Key.F11))
            {
                // The screenshot is written to the BepInEx root, named with the local time to the
                // second.
                string file = Path.Combine(Paths.BepInExRootPath, "RangePreview-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png");
                ScreenCapture.CaptureScreenshot(file);
                Logger.LogInfo("거리 눈금 화면을 저장했습니다. " + file);
            }
        }

        void DrawRangePreview()
        {
            // OnGUI runs for several event types; drawing happens only on Repaint, and GUI.color
            // is restored at the end.
            if (!RangePreviewVisible || Event.current.type != EventType.Repaint) return;
            Camera camera = rangeCamera;
            Color color = GUI.color;
            GUI.color = Color.white;
            EnsureGuideStyles();
            Rect header = new Rect(Screen.width / 2f - 155f, RangePreviewHeaderY, 310f, RangePreviewHeaderHeight);
            DrawFramedHud(header, HudGold, 2f, 10f);
            HudText(header, "바닥 거리 눈금 · 표시한 지점 기준", Color.white, 15, TextAnchor.MiddleCenter, true);
            // up × direction is the horizontal perpendicular, so each crossbar spans 1 m, 0.5 m to
            // either side.
            Vector3 side = Vector3.Cross(Vector3.up, rangeDirection);
            Vector3 ground = rangeOrigin + Vector3.up * 0.04f;
            // Each distance in RangeMarks gets a crossbar, a 0.42 m post and a label above it; the
            // third mark is drawn green.
            for (int i = 0; i < RangeMarks.Length; i++)
            {
                float distance = RangeMarks[i];
                Vector3 point = ground + rangeDirection * distance;
                Color markColor = i == 2 ? new Color(0.25f, 1f, 0.6f) : new Color(0.45f, 0.85f, 1f);
                DrawWorldLine(camera, point - side * 0.5f, point + side * 0.5f, markColor);
                DrawWorldLine(camera, point, point + Vector3.up * 0.42f, markColor);
                Vector3 label = camera.WorldToScreenPoint(point + Vector3.up * 0.44f);
                // A label is drawn only in front of the camera; screen y is flipped because GUI
                // coordinates start at the top left.
                if (label.z > 0.04f)
                {
                    GUI.color = markColor;
                    Rect labelRect = new Rect(label.x - 36f, Screen.height - label.y - 28f, 72f, 26f);
                    DrawFramedHud(labelRect, markColor, 1.5f, 6f);
                    HudText(labelRect, distance + "미터", Color.white, 14, TextAnchor.MiddleCenter, true);
                }
            }
            // A 12 m centre line runs along the direction, with a yellow bar at the origin.
            DrawWorldLine(camera, ground, ground + rangeDirection * 12f, new Color(0.75f, .95f, 1f));
            DrawWorldLine(camera, ground - side * 0.5f, ground + side * 0.5f, Color.yellow);
            GUI.color = color;
        }

        static void DrawWorldLine(Camera camera, Vector3 from, Vector3 to, Color color)
        {
            // The segment is clipped against a plane 0.02 past the near clip plane using depth
            // along the view forward. Both ends behind draw nothing; one end behind is moved along
            // the line. Example: fromDepth -1, toDepth 3, near 0.32 gives t = 1.32 / 4 = 0.33.
            float near = camera.nearClipPlane + 0.02f;
            Transform view = camera.transform;
            float fromDepth = Vector3.Dot(from - view.position, view.forward);
            float toDepth = Vector3.Dot(to - view.position, view.forward);
            if (fromDepth < near && toDepth < near) return;
            if (fromDepth < near) from = Vector3.Lerp(from, to, (near - fromDepth) / (toDepth - fromDepth));
            else if (toDepth < near) to = Vector3.Lerp(to, from, (near - toDepth) / (fromDepth - toDepth));

            Vector3 firstScreen = camera.WorldToScreenPoint(from);
            Vector3 secondScreen = camera.WorldToScreenPoint(to);
            Vector2 first = new Vector2(firstScreen.x, Screen.height - firstScreen.y);
            Vector2 delta = new Vector2(secondScreen.x, Screen.height - secondScreen.y) - first;
            Matrix4x4 old = GUI.matrix;
            // The GUI matrix is rotated by the segment angle around its first point, a 2-pixel
            // strip of its length is drawn, and the matrix is restored; GUI.color is left for the
            // caller to restore.
            GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, first);
            GUI.color = color;
            GUI.DrawTexture(new Rect(first.x, first.y - 1f, delta.magnitude, 2f), Texture2D.whiteTexture);
            GUI.matrix = old;
        }
        void UpdateLocalReviveCast(PlayerController player)
        {
            // While a cast runs, the key does not start a new one: movement may cancel it, and at
            // the deadline the local display is marked as waiting for completion and revive-finish
            // is sent.
            if (localReviveCastUntil > 0)
            {
                CheckReviveMovement(player);
                if (localReviveCastUntil > 0 && Now >= localReviveCastUntil)
                {
                    var display = LocalReviveChargeDisplay;
                    // The token check keeps a display from an older cast from being marked.
                    if (display != null && display.Token == localReviveCastToken) display.AwaitingCompletion = true;
                    localReviveCastUntil = 0;
                    SendAction("revive-finish", player, localReviveCastToken,
                        default, 0f);
                }
                return;
            }
            if (!Pressed(ultimateKey.Value)) return;
            // Movement input when the key is pressed refuses the cast outright.
            if (SemiFunc.InputMovement().sqrMagnitude > 0.01f) { SetStatus(ReviveCastCanceled); return; }
            localReviveCastOrigin = player.transform.position;
            localReviveCastUntil = Now + 3.5;
            // Tokens cycle 1 to 65535: 65535 % 65535 + 1 gives 1, matching the range checks on the
            // receiving side.
            localReviveCastToken = localReviveCastToken % 65535 + 1;
            SendAction("revive-begin", player, localReviveCastToken, default, 0f);
            // Checked again after SendAction, so the charge display starts only if the cast is
            // still running.
            if (localReviveCastUntil > 0)
                StartCoroutine(ShowReviveCharge(LocalActor, player.playerAvatarScript,
                    localReviveCastToken, localReviveCastUntil));
        }

        // 보간으로 움직이는 로컬 객체는 완성 처리 코루틴 전에 이동을 확인합니다.
        internal void CheckReviveMovement(PlayerController player)
        {
            // Only the local, living healer in combat is checked.
            if (localReviveCastUntil <= 0 || player != PlayerController.instance
                || !CombatAvailable || LocalRole != Role.Healer
                || !Alive(player.playerAvatarScript)) return;
            // Moving more than 0.06 m from the origin, or movement input above 0.1 in magnitude,
            // cancels the cast.
            if (ReviveCastMoved(localReviveCastOrigin, player.transform.position)
                || SemiFunc.InputMovement().sqrMagnitude > 0.01f)
            {
                CancelLocalReviveCast(player);
                SetStatus(ReviveCastCanceled);
            }
        }

        void CancelLocalReviveCast(PlayerController player)
        {
            if (localReviveCastUntil <= 0) return;
            localReviveCastUntil = 0;
            SendAction("revive-cancel", player, localReviveCastToken, default, 0f);
        }

        // 여러 번 도달해도 한 시전은 한 번만 부활합니다.
        string BeginReviveCast(int actor, PlayerAvatar player, CombatState state, int token, double now)
        {
            // An out-of-range token is rejected silently; a repeated begin with the running token
            // returns no error, so one cast is set up only once.
            if (token < 1 || token > 65535 || state.ReviveCastUntil > 0 && state.ReviveCastToken == token) return null;
            // A different token during a running cast is refused.
            string result = state.ReviveCastUntil > 0 ? "이미 부활 시전 중" : null;
            const int reviveCost = 20;
            if (result == null)
            {
                // At least 20 health and one fallen target per FallenReviveTarget are required.
                if (Health(player.playerHealth) < reviveCost) result = "부활에 체력 " + reviveCost + " 이상 필요";
                else if (SemiFunc.PlayerGetList().FindAll(target => FallenReviveTarget(player, target)).Count == 0)
                    result = "쓰러진 동료 없음";
            }
            if (result != null)
            {
                // On failure the owner gets revive-cast-stop with the token, so its charge and cue
                // stop.
                OwnerEffect(actor, "revive-cast-stop", token, default);
                return result;
            }
            state.ReviveCastOrigin = ReviveCastPosition(actor, player);
            state.ReviveCastToken = token;
            // UpdateReviveCast revives only once ReviveCastConfirmed is set.
            state.ReviveCastConfirmed = false;
            state.ReviveCastUntil = now + 3.5;
            PublishReviveCharge(actor, token, state.ReviveCastUntil);
            return null;
        }
        void EndReviveCastState(int actor, CombatState state)
        {
            state.ReviveCastUntil = 0;
            PublishReviveCharge(actor, state.ReviveCastToken, 0);
        }
        Vector3 ReviveCastPosition(int actor, PlayerAvatar player)
        {
            var local = PlayerController.instance;
            // For the local actor the controller transform is used, the same position
            // CheckReviveMovement compares.
            return actor == LocalActor && local ? local.transform.position : player.transform.position;
        }
        void UpdateReviveCast(int actor, PlayerAvatar player, CombatState state, double now)
        {
            double until = state.ReviveCastUntil;
            if (until <= 0) return;
            bool alive = Alive(player);
            // Movement counts only before the deadline.
            bool moved = alive && now < until
                && ReviveCastMoved(state.ReviveCastOrigin, ReviveCastPosition(actor, player));
            // The cast stops on death, movement, or 3 s past the deadline without resolving. Begun
            // at 10.0, the deadline is 13.5 and the cast is dropped at 16.5 if still unconfirmed.
            if (!alive || now >= until + 3 || moved)
            {
                EndReviveCastState(actor, state);
                OwnerEffect(actor, "revive-cast-stop", state.ReviveCastToken, default);
                if (moved) Notify(actor, ReviveCastCanceled);
                return;
            }
            if (now < until || !state.ReviveCastConfirmed) return;
            // The deadline is cleared before ReviveParty so the cast resolves once even if this
            // runs again.
            state.ReviveCastUntil = 0;
            string failure = ReviveParty(actor, player);
            if (failure != null)
            {
                OwnerEffect(actor, "revive-cast-stop", state.ReviveCastToken, default);
                Notify(actor, failure);
            }
            // The end of the charge is published on success and on failure.
            PublishReviveCharge(actor, state.ReviveCastToken, 0);
        }

        static bool ReviveCastMoved(Vector3 origin, Vector3 position) =>
            (position - origin).sqrMagnitude > 0.06f * 0.06f;

        AudioClip LoadReviveCastCue()
        {
            const float seconds = 3.5f;
            using (var stream = typeof(ClassModPlugin).Assembly.GetManifestResourceStream(
                "RepoClassMod.Assets.Audio.healer-revive-cast-22050-mono.pcm"))
            {
                // bounded is 77175 samples, so the resource must be non-empty, an even byte count
                // for 16-bit samples, and at most 154350 bytes.
                int bounded = Mathf.RoundToInt(seconds * 22050f);
                if (stream == null || stream.Length == 0 || stream.Length % 2L != 0L
                    || stream.Length > bounded * 2L)
                { Logger.LogWarning("부활 시전 효과음 리소스를 읽을 수 없습니다."); return null; }
                using (var reader = new BinaryReader(stream))
                {
                    float[] waveform = new float[(int)(stream.Length / 2L)];
                    for (int i = 0; i < waveform.Length; i++)
                        waveform[i] = reader.ReadInt16() / 32768f;
                    var clip = AudioClip.Create("Resurrection casting ripples",
                        waveform.Length, 1, 22050, false);
                    clip.SetData(waveform, 0);
                    return clip;
                }
            }
        }
        AudioSource PlayReviveCastCue(int actor, GameObject root, double deadline)
        {
            // A failed load returns null and is tried again on the next call.
            if (!reviveCastCue) reviveCastCue = LoadReviveCastCue();
            if (reviveCastCue == null) return null;
            double castStarted = deadline - 3.5;
            // The playback offset is the time already elapsed in the cast; 1.2 s in gives sample
            // 26460, and a cast past the clip's end plays nothing.
            int beginSample = Mathf.Max(0, (int)((Now - castStarted) * 22050.0));
            if (beginSample >= reviveCastCue.samples) return null;
            StopReviveCastCue(actor);
            // The local caster hears the cue in 2D; other players' cues are 3D with linear rolloff
            // from 1.6 to 9 m.
            var animationVoice = actor == LocalActor;
            AudioSource old;
            if (animationVoice && reviveAudioSources.TryGetValue(actor, out old)
                && old && old.isPlaying) old.Stop();
            var source = root.AddComponent<AudioSource>();
            source.playOnAwake = false; source.spatialBlend = animationVoice ? 0f : 1f;
            source.dopplerLevel = 0f; source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1.6f; source.maxDistance = 9f;
            source.clip = reviveCastCue; source.timeSamples = beginSample;
            SetSkillAudioVolume(source, 1f, false, actor);
            source.Play(); reviveCastAudio[actor] = source;
            return source;
        }
        void StopReviveCastCue(int actor, AudioSource expected = null)
        {
            AudioSource source;
            // When expected is given, only that exact source is stopped, so a stale caller cannot
            // stop a newer cue; ReferenceEquals avoids Unity's null overload.
            if (!reviveCastAudio.TryGetValue(actor, out source)
                || !ReferenceEquals(expected, null) && !ReferenceEquals(source, expected)) return;
            reviveCastAudio.Remove(actor); if (source) source.Stop();
        }
        void StopReviveCastCues()
        {
            foreach (var source in reviveCastAudio.Values) if (source) source.Stop();
            reviveCastAudio.Clear();
        }

        ReviveChargeDisplay LocalReviveChargeDisplay
        {
            get
            {
                ReviveChargeDisplay display;
                return reviveChargeDisplays.TryGetValue(LocalActor, out display) ? display : null;
            }
        }

        void PublishReviveCharge(int actor, int token, double deadline)
        {
            // Outside a room nothing is sent and nothing is applied locally either.
            if (room == null) return; // 이 이벤트 자체에 실린 최신 시전도 보입니다.
            PhotonNetwork.RaiseEvent((byte)173,
                new object[] { Protocol, "revive-charge", actor, token, deadline, CombatStamp },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            // Applied locally too, but ApplyRemoteReviveCharge ignores the local actor.
            ApplyRemoteReviveCharge(actor, token, deadline);
        }

        void ApplyRemoteReviveCharge(int actor, int token, double deadline)
        {
            // A deadline of 0 ends the charge only when the token matches, so a stale end cannot
            // hide a newer cast.
            if (actor == LocalActor || token < 1 || token > 65535) return;
            if (deadline == 0)
            {
                ValueTuple<int, double> old;
                if (remoteReviveCharges.TryGetValue(actor, out old) && old.Item1 == token)
                    remoteReviveCharges.Remove(actor);
                return;
            }
            // NaN, past deadlines, deadlines more than 4 s ahead and non-healer actors are
            // ignored; at Now 100, a deadline of 104.2 is rejected.
            if (double.IsNaN(deadline) || deadline <= Now || deadline > Now + 3.5 + 0.5
                || roster.RoleOf(actor) != Role.Healer) return;
            var player = FindActor(actor);
            if (!Alive(player)) return;
            ValueTuple<int, double> current;
            // An identical token and deadline start no second coroutine.
            if (remoteReviveCharges.TryGetValue(actor, out current) && current.Item1 == token
                && current.Item2 == deadline) return;
            remoteReviveCharges[actor] = new ValueTuple<int, double>(token, deadline);
            StartCoroutine(ShowReviveCharge(actor, player, token, deadline));
        }

        bool ReviveChargeVisible(int actor, int token, double deadline,
            bool awaitingCompletion = false)
        {
            if (roster.RoleOf(actor) != Role.Healer) return false;
            // The local charge stays visible after the deadline is cleared only while it awaits
            // completion.
            if (actor == LocalActor) return localReviveCastToken == token
                && (localReviveCastUntil == deadline || awaitingCompletion);
            ValueTuple<int, double> current;
            return remoteReviveCharges.TryGetValue(actor, out current)
                && current.Item1 == token && current.Item2 == deadline;
        }

        ReviveChargeDisplay ReleaseReviveCharge(int actor)
        {
            ReviveChargeDisplay old;
            // The local display is released only once it awaits completion, and a remote one from
            // 0.1 s before its deadline; inactive or missing roots release nothing.
            if (!reviveChargeDisplays.TryGetValue(actor, out old) || !old.Root
                || !old.Root.activeInHierarchy || (actor == LocalActor
                    ? !old.AwaitingCompletion : Now < old.Deadline - 0.1)) return null;
            reviveChargeDisplays.Remove(actor); old.ReleasedAt = Time.unscaledTime; return old;
        }
    }
}
