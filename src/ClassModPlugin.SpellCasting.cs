/*
 * Runs the caster class's charged fire spells from key press to impact, plus box-clipping helpers
 * for barrier panels. UpdateLocalCast and FinishLocalCast track a charge in local fields and send
 * "cast-begin", heartbeat "cast-raise"/"cast-lower", and a closing "cast-release" or "cast-cancel"
 * action. HandleCast checks those actions against the actor's CombatState, publishes charge
 * visuals, and on a valid release charges energy and calls ResolveFireCast. A meteor waits in a
 * coroutine before StrikeMagic runs, which damages enemies and records them in spellAggro for
 * UpdateSpellAggro to pull toward the caster. Local and remote charge hums and stage cues are
 * scaled by the CastCueVolume setting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// Measures how far the floor lies below a point on a barrier edge, probing from 0.55 above
        /// it. If the straight probe misses, it probes 0.13 to either side along the normal and
        /// keeps the higher floor. A floor of negative infinity means no floor and gives 0. For
        /// example, point.y 3 over a floor at 1 gives 2.
        /// </summary>
        private static float BarrierFloorDrop(Vector3 point, Vector3 normal, int mask)
        {
            Vector3 testPoint = point + Vector3.up * 0.55f;
            var query = new BarrierFloorQuery { mask = mask };
            if (!query.TryHit(testPoint, out float floor))
            {
                query.TryHit(testPoint + normal * 0.13f, out float outside);
                query.TryHit(testPoint - normal * 0.13f, out float inside);
                floor = Mathf.Max(outside, inside);
            }
            return float.IsNegativeInfinity(floor) ? 0f : Mathf.Max(0f, point.y - floor);
        }

        /// <summary>
        /// Clips a panel, spanned by origin + s*width + t*height with s and t in 0..1, against the
        /// box. The result is the covered part in those s/t coordinates. Subtracting box.center
        /// makes the box symmetric about zero, so each axis can be tested against plus or minus
        /// half its size.
        /// </summary>
        private static bool TryCoveredPanel(BoxCollider box, Vector3 origin, Vector3 width,
            Vector3 height, out Rect covered)
        {
            Vector3 localOrigin = box.transform.InverseTransformPoint(origin) - box.center;
            Vector3 localWidth = box.transform.InverseTransformVector(width);
            Vector3 localHeight = box.transform.InverseTransformVector(height);
            const float FloatingPointTolerance = 0.001f;
            covered = default;
            // Only panels whose width is level and whose height is purely vertical in the box's
            // local space are handled; any tilt beyond the tolerance returns false.
            if (Mathf.Abs(localWidth.y) > FloatingPointTolerance
                || Mathf.Abs(localHeight.x) > FloatingPointTolerance
                || Mathf.Abs(localHeight.z) > FloatingPointTolerance)
                return false;
            Vector3 half = box.size * 0.5f;
            float startX = 0f;
            float endX = 1f;
            float startY = 0f;
            float endY = 1f;
            // Width is clipped against both the x and z slabs so that s stays inside the box on
            // both horizontal axes; height only moves along local y.
            if (!ClipBarrierInterval(localOrigin.x, localWidth.x, half.x, ref startX, ref endX)
                || !ClipBarrierInterval(localOrigin.z, localWidth.z, half.z, ref startX, ref endX)
                || !ClipBarrierInterval(localOrigin.y, localHeight.y, half.y, ref startY, ref endY))
                return false;
            covered = Rect.MinMaxRect(startX, startY, endX, endY);
            return true;
        }

        /// <summary>
        /// Slab clipping for one axis: it narrows [start, end] to the parameters where origin +
        /// param*step lies within plus or minus half. Example: origin -2, step 4, half 1 gives
        /// first 0.25 and second 0.75, so [0,1] becomes [0.25,0.75]. The result is false when the
        /// interval empties.
        /// </summary>
        private static bool ClipBarrierInterval(float origin, float step, float half,
            ref float start, ref float end)
        {
            // A near-zero step means the line never moves on this axis, so it is either inside the
            // whole time or never; the interval is left unchanged.
            if (Mathf.Abs(step) < 1e-05f)
                return Mathf.Abs(origin) <= half;

            float first = (-half - origin) / step;
            float second = (half - origin) / step;
            start = Mathf.Max(start, Mathf.Min(first, second));
            end = Mathf.Min(end, Mathf.Max(first, second));
            return end > start;
        }

        /// <summary>
        /// Appends to result the parts of panel outside covered: full-height strips left and right
        /// of the overlap, then strips below and above it between those two edges. Panels with no
        /// overlap are kept whole.
        /// </summary>
        private static void SubtractBarrierPanel(Rect panel, Rect covered, List<Rect> result)
        {
            float left = Mathf.Max(panel.xMin, covered.xMin);
            float right = Mathf.Min(panel.xMax, covered.xMax);
            float bottom = Mathf.Max(panel.yMin, covered.yMin);
            float top = Mathf.Min(panel.yMax, covered.yMax);
            if (left >= right || bottom >= top)
            {
                result.Add(panel);
                return;
            }
            // Example: panel 0..1 by 0..1 and covered x 0.25..0.75 over full height gives left and
            // right strips; the bottom and top strips have zero height and are dropped by
            // AddBarrierPanel.
            AddBarrierPanel(result, panel.xMin, panel.yMin, left, panel.yMax);
            AddBarrierPanel(result, right, panel.yMin, panel.xMax, panel.yMax);
            AddBarrierPanel(result, left, panel.yMin, right, bottom);
            AddBarrierPanel(result, left, top, right, panel.yMax);
        }

        private static void AddBarrierPanel(List<Rect> result, float left,
            float bottom, float right, float top)
        {
            if (right > left && top > bottom)
                result.Add(Rect.MinMaxRect(left, bottom, right, top));
        }

        /// <summary>
        /// Local-only effects are allowed just for the local instance, and only when no barrier
        /// separates the enemy from the local avatar; the avatar is null when there is no
        /// PlayerController.
        /// </summary>
        private static bool AllowBarrierLocalEffects(bool isLocal, Enemy enemy)
        {
            if (!isLocal) return false;
            PlayerAvatar player = PlayerController.instance != null
                ? PlayerController.instance.playerAvatarScript : null;
            return !BarrierBlocks(enemy, player);
        }

        /// <summary>
        /// Stun length per spell stage: 2, 4 and 8 map to 2, 4 and 6 seconds, and any other stage
        /// to 1 second.
        /// </summary>
        private static float SpellKnockdownSeconds(int stage) => stage switch
        {
            2 => 2f,
            4 => 4f,
            8 => 6f,
            _ => 1f
        };

        /// <summary>
        /// Full-charge time used as the denominator of the local hum's progress: 8 seconds while
        /// the ultimate pose is held, otherwise the stage's own charge time.
        /// </summary>
        private float LocalCastChargeCap => localUltimatePose
            ? 8f : CastRules.ChargeSeconds(localCastSpellStage);

        private void InitializeCastSettings()
        {
            // A value of 0 makes UpdateCastAudio and UpdateRemoteCastAudio stop the hum and skip
            // cues.
            castCueVolume = Config.Bind("HUD", "CastCueVolume", .2f,
                new ConfigDescription("캐스터 충전 알림음의 크기를 조절합니다.", new AcceptableValueRange<float>(0f, 1f)));
        }

        /// <summary>
        /// An object counts as a cast medium when it is not dead and is a weapon, valuable,
        /// tumbling player body, death head, cart, or any object under ItemAttributes.
        /// </summary>
        private static bool IsMedium(PhysGrabObject held) => held != null && !held.dead
            && (IsWeapon(held) || held.GetComponent<ValuableObject>() != null
                || held.GetComponentInParent<PlayerTumble>() != null
                || held.GetComponentInParent<PlayerDeathHead>() != null || IsCart(held)
                || held.GetComponentInParent<ItemAttributes>() != null);

        /// <summary>
        /// True when the normalized look direction has y of at least 0.9, roughly within 26 degrees
        /// of straight up; a zero vector fails the normalize and gives false.
        /// </summary>
        private static bool UltimateChargePose(Vector3 look)
            => TryNormalize(ref look) && look.y >= 0.9f;

        /// <summary>
        /// Dark mediums are death heads or the tumble body of a player already dead; everything
        /// else, including null, is not dark.
        /// </summary>
        private static bool IsDarkMedium(PhysGrabObject held)
        {
            if (held == null)
                return false;
            if (held.GetComponentInParent<PlayerDeathHead>() != null)
                return true;
            PlayerTumble tumble = held.GetComponentInParent<PlayerTumble>();
            return tumble != null && tumble.playerAvatar != null && Dead(tumble.playerAvatar);
        }

        /// <summary>
        /// Returns every local cast field to idle. localCastStarted of -1 is the idle marker that
        /// UpdateLocalCast and FinishLocalCast check. lastCueStage 0 lets the next charge replay
        /// its stage cues, and the stage falls back to 2.
        /// </summary>
        private void CancelLocalCast(bool clearMediumParticles = false)
        {
            StopCastAudio();
            StopMediumAura(clearMediumParticles);
            StopCasterCircles();
            localCastStarted = -1d;
            lastCueStage = 0;
            localMedium = null;
            localCastGrabRevision = 0;
            localCastDark = false;
            localUltimatePose = false;
            localCastSpellStage = 2;
            localCastKey = Key.None;
            nextCastVisualHeartbeat = 0d;
        }

        /// <summary>
        /// Called per frame for the local player. When idle it starts a charge on a key press;
        /// while charging it watches the key, the medium and the aim, sends visual heartbeats, and
        /// drives audio and effects.
        /// </summary>
        private void UpdateLocalCast(PlayerController controller)
        {
            PlayerAvatar player = controller.playerAvatarScript;
            if (localCastStarted < 0d)
            {
                bool bolt = Pressed(skillKey.Value);
                // The skill key wins when both are pressed: it begins at stage 2, and the ultimate
                // key begins at stage 4.
                bool ultimate = Pressed(ultimateKey.Value);
                if (!bolt && !ultimate) return;
                PhysGrabObject medium = HeldCastMedium(player);
                // Collapses a destroyed Unity object to a true null so that later null checks and
                // the dark test treat it as no medium.
                medium = medium != null ? medium : null;
                // The grab revision is stored so later checks can tell whether the same medium is
                // still held or was dropped and regrabbed.
                int revision = CurrentCastGrabRevision(player);
                int beginStage = bolt ? 2 : 4;
                bool dark = IsDarkMedium(medium);
                if (!CastMediumStillHeld(player, medium, revision, beginStage, dark))
                {
                    SetStatus("블레이즈와 메테오는 매개체가 필요합니다. 일반 파이어만 빈손으로 시전할 수 있습니다.");
                    return;
                }
                localCastStarted = Now;
                localCastSpellStage = beginStage;
                localCastKey = bolt ? skillKey.Value : ultimateKey.Value;
                localMedium = medium;
                localCastGrabRevision = revision;
                localCastDark = dark;
                Vector3 aim = LocalAim(player);
                localUltimatePose = UltimateChargePose(aim);
                // Sent with held time 0. The receiving HandleCast repeats the medium check and
                // keeps its own start time.
                SendAction("cast-begin", controller, localCastSpellStage, aim, 0f);
                lastSentCastUltimatePose = localUltimatePose;
                nextCastVisualHeartbeat = Now + CastVisualHeartbeatSeconds;
                UpdateCastAudio(0f, 0);
                return;
            }
            // Releasing the same key that began the cast ends it; CheckLocalCastRelease performs
            // the same test from outside this loop.
            if (ClassKey(localCastKey)?.isPressed != true)
            {
                FinishLocalCast(controller, "cast-release");
                return;
            }
            float elapsed = (float)(Now - localCastStarted);
            Vector3 currentAim = LocalAim(player);
            localUltimatePose = UltimateChargePose(currentAim);
            // The stage used for the medium check never drops below the stage the cast began at,
            // even before the rules report a charged stage.
            int stage = Math.Max(localCastSpellStage,
                CastRules.Stage(elapsed, localUltimatePose, localCastSpellStage));
            if (!CastMediumStillHeld(player, localMedium, localCastGrabRevision, stage, localCastDark))
            {
                FinishLocalCast(controller, "cast-cancel");
                return;
            }
            // A heartbeat goes out on the interval or at once when the pose flips between raised
            // and lowered, which keeps the remote charge visual leased and its pose current.
            if (Now >= nextCastVisualHeartbeat || lastSentCastUltimatePose != localUltimatePose)
            {
                nextCastVisualHeartbeat = Now + CastVisualHeartbeatSeconds;
                lastSentCastUltimatePose = localUltimatePose;
                SendAction(localUltimatePose ? "cast-raise" : "cast-lower",
                    controller, 0, currentAim, elapsed);
            }
            // Audio uses the raw rule stage, not the raised one, so a stage cue plays only once
            // the charge has actually reached it.
            UpdateCastAudio(elapsed, CastRules.Stage(elapsed, localUltimatePose,
                localCastSpellStage));
            UpdateMediumAura(player, localMedium, elapsed);
            UpdateCasterCircles(player, elapsed);
        }

        internal void CheckLocalCastRelease(PlayerController controller)
        {
            // Acts only on a running cast of the local controller while combat is available.
            if (localCastStarted < 0d || controller != PlayerController.instance || !CombatAvailable) return;
            if (ClassKey(localCastKey)?.isPressed != true)
                FinishLocalCast(controller, "cast-release");
        }

        /// <summary>
        /// Ends the local charge and always sends the action with the measured hold time, so the
        /// receiving side resolves or breaks the cast too. The stage is recomputed with the pose at
        /// release, so lowering the aim on release changes the outcome.
        /// </summary>
        private void FinishLocalCast(PlayerController controller, string action)
        {
            if (localCastStarted < 0d) return;
            float elapsed = Mathf.Max(0f, (float)(Now - localCastStarted));
            PlayerAvatar player = controller.playerAvatarScript;
            Vector3 aim = LocalAim(player);
            localUltimatePose = UltimateChargePose(aim);
            int releasedStage = CastRules.Stage(elapsed, localUltimatePose, localCastSpellStage);
            // Any action other than "cast-release", an uncharged stage 0, or a lost medium makes
            // the local side treat the cast as broken.
            bool castFailed = action != "cast-release" || releasedStage == 0
                || !CastMediumStillHeld(player, localMedium,
                    localCastGrabRevision, releasedStage, localCastDark);
            bool dark = localCastDark;
            if (castFailed)
            {
                Camera camera = Camera.main;
                // The spark position is chosen before CancelLocalCast clears localMedium: the aura
                // if present, else the medium center, else a point 1.2 along the aim from the
                // camera or from one unit above the player.
                Vector3 origin = camera ? camera.transform.position : player.transform.position + Vector3.up;
                Vector3 audioPoint = mediumAura ? mediumAura.transform.position
                    : localMedium ? localMedium.centerPoint : AimPoint(origin, aim, 1.2f,
                        (int)SemiFunc.LayerMaskGetVisionObstruct(), player, null);
                CancelLocalCast(true);
                PlayCastBreakCue();
                PlayCastBreakSpark(audioPoint, aim, dark);
            }
            else
            {
                lastLocalSpellDark = dark;
                // On success, medium particles are cleared only for stage 2 or 4 releases; a stage
                // 8 release keeps them.
                CancelLocalCast(releasedStage == 2
                    || releasedStage == 4);
            }
            SendAction(action, controller, 0, aim, elapsed);
        }

        /// <summary>
        /// Processes one caster action for an actor. It returns null when the action is accepted or
        /// ignored, and a message string or ReviveCastCanceled when the cast fails. Non-casters are
        /// ignored.
        /// </summary>
        private string HandleCast(int actor, PlayerAvatar player, CombatState state, string action,
            float energy, int spellStage, Vector3 aim, float held, double now)
        {
            if (state.Role != Role.Caster) return null;
            if (action == "cast-begin")
            {
                // Stages 0 and 1 are raised to 2; after that only 2 and 4 are valid starting
                // stages.
                if (spellStage is 0 or 1) spellStage = 2;
                if (spellStage != 2 && spellStage != 4)
                    return "충전 마법 확인 실패";
                PhysGrabObject beginMedium = HeldCastMedium(player);
                beginMedium = beginMedium != null ? beginMedium : null;
                int revision = CurrentCastGrabRevision(player);
                bool dark = IsDarkMedium(beginMedium);
                if (!CastMediumStillHeld(player, beginMedium, revision, spellStage, dark))
                    return "호스트에서 매개체 확인 실패";
                // A valuable used as the medium can break here if depleted, which cancels the cast
                // before any state is written.
                if (beginMedium && beginMedium.TryGetComponent<ValuableObject>(out ValuableObject valuable))
                {
                    if (BreakDepletedCastMedium(beginMedium, valuable, actor))
                        return "귀중품이 파괴되어 시전 취소";
                    CaptureValuableGrip(player.physGrabber, beginMedium, valuable);
                }
                state.CastStarted = now;
                state.CastMedium = beginMedium;
                state.CastUsesMedium = beginMedium != null;
                state.CastGrabRevision = revision;
                state.CastSpellStage = spellStage;
                state.CastDark = dark;
                state.CastUltimatePose = UltimateChargePose(aim);
                state.CastVisualAim = aim;
                state.CastMediumViewId = CastMediumViewId(beginMedium);
                // The visual lease runs 2 seconds from now and is renewed by each raise or lower
                // heartbeat.
                state.CastVisualLease = now + 2d;
                PublishCasterCharge(actor, state);
                return null;
            }
            // Actions without a running cast, or with a hold time that is NaN, infinite or
            // negative, are ignored.
            if (state.CastStarted < 0d || float.IsNaN(held) || float.IsInfinity(held) || held < 0f) return null;
            // The hold time is the smaller of the client's figure and the time measured here plus
            // 0.15 slack. If the client reports 5 seconds but only 3 have passed here, 3.15 is
            // used.
            int stage = CastRules.Stage(Mathf.Min(held, (float)(now - state.CastStarted) + 0.15f),
                UltimateChargePose(aim), state.CastSpellStage);
            int economyStage = Math.Max(state.CastSpellStage, stage);
            // A heartbeat whose medium check fails turns into a cancel and falls through to the
            // closing path below.
            if (action is "cast-raise" or "cast-lower")
            {
                if (!CastMediumStillHeld(player, state.CastMedium, state.CastGrabRevision,
                    economyStage, state.CastDark))
                    action = "cast-cancel";
                else
                {
                    state.CastUltimatePose = UltimateChargePose(aim);
                    state.CastVisualAim = aim;
                    state.CastVisualLease = now + 2d;
                    PublishCasterCharge(actor, state);
                    return null;
                }
            }
            PhysGrabObject medium = state.CastMedium;
            // Any closing action publishes either a break or the final stage, and the cast state
            // is then cleared and published in both cases.
            if (action != "cast-release"
                || !CastMediumStillHeld(player, medium, state.CastGrabRevision,
                    economyStage, state.CastDark) || stage == 0)
            {
                PublishCasterCastBreak(actor, player, medium, aim, state.CastDark);
            }
            else
            {
                PublishFinalCasterStage(actor, player, state, stage);
            }
            state.CastStarted = -1d;
            state.CastMedium = null;
            state.CastUsesMedium = false;
            state.CastVisualLease = 0d;
            state.CastMediumViewId = 0;
            PublishCasterCharge(actor, state);
            // Cancel, move, and a release that fails the medium check all report
            // ReviveCastCanceled; a release that reached stage 0 returns null without casting.
            if (action == "cast-cancel" || action == "cast-move") return ReviveCastCanceled;
            if (action != "cast-release"
                || !CastMediumStillHeld(player, medium, state.CastGrabRevision,
                    economyStage, state.CastDark)) return ReviveCastCanceled;
            if (stage == 0) return null;
            // The valuable medium is checked for depletion again at release and can still break
            // the cast.
            if (medium && medium.TryGetComponent<ValuableObject>(out ValuableObject valuable2)
                && BreakDepletedCastMedium(medium, valuable2, actor))
                return "귀중품이 파괴되어 시전 취소";
            bool meteor = stage == 8;
            if (!meteor && !TryNormalize(ref aim)) return "조준 방향 확인 실패";
            int cost = meteor ? 0 : CastRules.ProjectileCost(stage);
            // A meteor costs no fixed energy but needs some energy left, and its damage scales
            // with that energy against the player's cap. Projectiles need at least their stage
            // cost.
            if (meteor ? energy <= 0f : energy < cost) return "스테미나 부족";
            int damage = meteor ? CastRules.MeteorDamage(energy, EnergyCap(player, state.Role), state.CastDark)
                : CastRules.ProjectileDamage(stage, state.CastDark);
            // The curse applies only if the cast began dark and the medium is still dark at
            // release. It lasts 40 seconds, the meteor penalty 120, and state is synced only when
            // either is set.
            bool curse = state.CastDark && IsDarkMedium(medium);
            OwnerEffect(actor, meteor ? "empty" : "energy", cost);
            ResolveFireCast(player, medium, aim, stage, damage, state.CastDark);
            ApplyValuableCost(player, medium, meteor);
            if (curse)
                state.CurseUntil = now + 40d;
            if (meteor) state.PenaltyUntil = now + 120d;
            if (curse || meteor) SyncState(actor, state);
            NotifyAbility(actor, stage == 8 ? AbilityHint.Meteor
                                : stage == 4 ? AbilityHint.FireBurst
                                : AbilityHint.Fire);
            return null;
        }

        /// <summary>
        /// Stage 8 becomes a delayed meteor; every other stage fires a projectile from the player's
        /// vision point, or from one unit above the body when there is no vision transform.
        /// </summary>
        private void ResolveFireCast(PlayerAvatar player, PhysGrabObject medium, Vector3 aim,
            int stage, int damage, bool dark)
        {
            Vector3 origin = player.PlayerVisionTarget && player.PlayerVisionTarget.VisionTransform
                ? player.PlayerVisionTarget.VisionTransform.position
                : player.transform.position + Vector3.up;
            if (stage == 8)
            {
                Vector3 forward = SpellForward(player, aim);
                Vector3 casterFloor = MeteorTerrain.CasterFloor(player.transform.position);
                // The meteor center is placed 12.5 units ahead of the caster's floor point along
                // the level forward, following the ground between them.
                Vector3 center = MeteorTerrain.FollowFloor(casterFloor,
                    casterFloor + forward * 12.5f);
                double impact = Now + MeteorFallSeconds;
                StartCoroutine(ResolveMeteor(player, casterFloor, center, forward, damage, dark, impact));
                PublishFireEffect(stage, dark, casterFloor, center, forward, impact, Actor(player));
            }
            else LaunchFireProjectile(player, medium, origin, aim, stage, damage, dark);
        }

        /// <summary>
        /// Gives the level direction of the aim. When the aim is nearly vertical, as in the
        /// ultimate pose, its projection is zero, so the player's facing and then world forward are
        /// used.
        /// </summary>
        private static Vector3 SpellForward(PlayerAvatar player, Vector3 aim)
        {
            Vector3 forward = Vector3.ProjectOnPlane(aim, Vector3.up);
            if (TryNormalize(ref forward)) return forward;
            forward = Vector3.ProjectOnPlane((player.playerTransform ? player.playerTransform : player.transform).forward, Vector3.up);
            return TryNormalize(ref forward) ? forward : Vector3.forward;
        }

        /// <summary>
        /// Stops 0.08 short of any traced hit so the point stays on the near side of the surface,
        /// otherwise returns the point at full range.
        /// </summary>
        private static Vector3 AimPoint(Vector3 start, Vector3 aim, float range, int mask,
            PlayerAvatar caster, PhysGrabObject medium)
        {
            float distance = TrySpellTrace(start, aim, range, mask, out RaycastHit hit, caster, medium, null)
                ? Mathf.Max(0f, hit.distance - 0.08f)
                : range;
            return start + aim * distance;
        }

        /// <summary>
        /// Waits until the impact time, then strikes only if combat is still available, this side
        /// still has authority, and both the room and the scene are the same as at cast time.
        /// </summary>
        private IEnumerator ResolveMeteor(PlayerAvatar player, Vector3 start, Vector3 center,
            Vector3 forward, int damage, bool dark, double impact)
        {
            int scene = (int)SceneManager.GetActiveScene().handle;
            Room castRoom = room;
            while (Now < impact) yield return null;
            if (CombatAvailable && IsAuthority && room == castRoom
                && SceneManager.GetActiveScene().handle == (SceneHandle)scene)
                StrikeMagic(player, null, Monsters(), start, center, forward, 8, damage, dark);
        }

        /// <summary>
        /// Hits each living enemy within the spell's area. A meteor uses a strip in front of the
        /// caster plus a height check, with no line-of-sight test. Other stages use a sphere around
        /// the center and need clear paths from both start and center. directHit is always hit.
        /// </summary>
        private void StrikeMagic(PlayerAvatar player, PhysGrabObject medium, Enemy[] enemies,
            Vector3 start, Vector3 center, Vector3 aim, int stage, int damage, bool dark,
            Enemy directHit = null)
        {
            bool meteor = stage == 8;
            float knockdown = SpellKnockdownSeconds(stage);
            int mask = meteor ? 0 : (int)SemiFunc.LayerMaskGetVisionObstruct();
            float radius = CastRules.Radius(stage, dark);
            Vector3 lateral = Vector3.Cross(Vector3.up, aim);
            int total = 0;
            foreach (Enemy source in enemies)
            {
                if (source == null) continue;
                EnemyHealth health = MonsterHealth(source);
                if (health == null || !health || MonsterHp(health) <= 0) continue;
                Vector3 target = SpellTargetPoint(source);
                Vector3 offset = target - start;
                bool inside = meteor
                    ? CastRules.InMeteor(Vector3.Dot(offset, aim),
                        Vector3.Dot(offset, lateral)) && MeteorTerrain.HitsHeight(center, target)
                    : (target - center).sqrMagnitude <= radius * radius;
                if (source != directHit && !(inside && (meteor || (
                    !SpellPathBlocked(start, target, mask, player, medium, source)
                    && !SpellPathBlocked(center, target, mask, player, medium, source)))))
                    continue;
                // Damage is counted from the HP change, so overkill and immune enemies add only
                // what was actually lost.
                int before = MonsterHp(health);
                Vector3 push = (target - (meteor ? center : start)).normalized;
                if (push == Vector3.zero) push = aim;
                HurtMonsterWithSpell(health, damage, push);
                int after = MonsterHp(health);
                total += Mathf.Max(0, before - after);
                // Surviving enemies that lost HP are queued for aggro, tagged with this frame so
                // UpdateSpellAggro waits at least one frame.
                if (after > 0 && after < before)
                    spellAggro[source] = (player, Time.frameCount);
                ApplySpellImpact(player, source, push, damage, knockdown,
                    after > 0 && !DashCutFrozen(source));
            }
            // Dark casts heal the caster by 30 percent of total damage dealt, rounded down; 45
            // damage heals 13.
            if (dark && total > 0 && Alive(player))
                player.playerHealth.HealOther(Mathf.FloorToInt(total * 0.3f), true);
        }

        /// <summary>
        /// Stuns the enemy if asked, then pushes its non-kinematic body forward and slightly up.
        /// Knockdown also frees it from its follow targets and tips it around a level axis across
        /// the push direction.
        /// </summary>
        private static void ApplySpellImpact(PlayerAvatar player, Enemy enemy, Vector3 direction,
            int damage, float knockdownSeconds, bool knockDown)
        {
            if (knockDown)
            {
                EnemyStateStunned stunState = MonsterStunState(enemy);
                if (stunState) StartMonsterStun(stunState, knockdownSeconds);
            }
            EnemyRigidbody body = MonsterBody(enemy);
            Rigidbody physics = body ? MonsterRigidbody(body) : null;
            if (physics == null || !physics || physics.isKinematic) return;
            Vector3 forward = SpellForward(player, direction);
            if (knockDown)
            {
                body.DisableFollowPosition(knockdownSeconds, 2f);
                body.DisableFollowRotation(knockdownSeconds, 2f);
                physics.AddTorque(Vector3.Cross(Vector3.up, forward)
                    * 3.5f, ForceMode.VelocityChange);
            }
            // Push speed is 3 plus 0.015 per damage point, capped at 12: 200 damage gives 6, and
            // 600 or more gives 12.
            physics.AddForce((forward + Vector3.up * 0.16f).normalized
                * Mathf.Min(12f, 3f
                    + damage * 0.015f), ForceMode.VelocityChange);
        }

        /// <summary>
        /// Drains spellAggro by alerting each hit enemy to its caster. Enemies standing in a room
        /// that holds a tank with an active ultimate are left to that tank.
        /// </summary>
        private void UpdateSpellAggro(double now)
        {
            if (spellAggro.Count == 0) return;
            HashSet<RoomVolume> tauntedRooms = null;
            foreach (int owner in roster.OwnersOf(Role.Tank))
            {
                CombatState state = GetState(owner);
                PlayerAvatar tank = state != null && now < state.UltimateUntil
                    ? FindActor(owner) : null;
                if (!Alive(tank)) continue;
                RoomVolume room = RoomAt(tank.transform.position);
                if (room != null && room) (tauntedRooms ??= new HashSet<RoomVolume>()).Add(room);
            }
            List<Enemy> expired = null;
            foreach ((Enemy enemy, (PlayerAvatar caster, int frame)) in spellAggro)
            {
                // Entries that fail any check, such as a dead or non-caster caster, an unspawned
                // or frozen enemy, a barrier between them, or a taunted room, are dropped without
                // an alert.
                if (SpawnedMonster(enemy) && Alive(caster)
                    && RoleFor(caster) == Role.Caster && caster.photonView && !DashCutFrozen(enemy)
                    && !SeparatedByBarrier(enemy, caster)
                    && (tauntedRooms == null || !tauntedRooms.Contains(RoomAt(enemy.transform.position))))
                {
                    // Entries hit this frame, or whose enemy is stunned or has chase or vision
                    // disabled, are kept by continue and retried on a later call.
                    if (frame == Time.frameCount || enemy.IsStunned()
                        || ChaseState(enemy) == EnemyState.Stunned || ChaseDisabledTime(enemy) > 0f)
                        continue;
                    var vision = EnemyUsesVision(enemy) ? StealthVision(enemy) : null;
                    if (vision && VisionDisabledTime(vision) > 0f)
                        continue;
                    AlertMonsterToSpellCaster(enemy, caster, vision);
                }
                (expired ??= new List<Enemy>()).Add(enemy);
            }
            if (expired != null) foreach (Enemy key in expired) spellAggro.Remove(key);
        }

        /// <summary>
        /// Makes the enemy pursue the caster unless there is no EnemyDirector or the caster's Steam
        /// ID is in its debug no-vision list. Enemies without vision only investigate the caster's
        /// position.
        /// </summary>
        private static void AlertMonsterToSpellCaster(Enemy enemy, PlayerAvatar caster, EnemyVision vision)
        {
            EnemyDirector director = EnemyDirector.instance;
            if (director == null || DebugNoVision(director).Contains(SemiFunc.PlayerGetSteamID(caster)))
                return;
            if (!vision)
            {
                EnemyStateInvestigate investigation = EnemyInvestigation(enemy);
                if (investigation != null) investigation.Set(caster.transform.position, false);
                return;
            }
            vision.PlayerAdded(ViewId(caster));
            if (!EnemyUsesChase(enemy))
            {
                enemy.SetChaseTarget(caster);
                return;
            }
            // A chasing or looking-under enemy that switches to this caster from another target
            // restarts at ChaseBegin; one already on the caster keeps its current state.
            bool restart = ChaseTarget(enemy) != caster
                && ChaseState(enemy) is EnemyState.Chase or EnemyState.LookUnder;
            SetChase(enemy, caster);
            if (restart) ChaseState(enemy) = EnemyState.ChaseBegin;
        }

        /// <summary>
        /// Plays the local charge hum and one cue per new stage. Both sources are created on first
        /// use, and everything stops when the volume setting is 0.
        /// </summary>
        private void UpdateCastAudio(float elapsed, int stage)
        {
            float volume = castCueVolume.Value;
            if (volume <= 0f)
            {
                StopCastAudio();
                return;
            }
            if (!castHumSource)
                castHumSource = CreateCastSource(true);
            if (!castCueSource)
                castCueSource = CreateCastSource(false);
            UpdateCastHum(castHumSource, elapsed,
                Mathf.Clamp01(elapsed / LocalCastChargeCap), localCastDark, volume, LocalActor);
            // lastCueStage is reset only by CancelLocalCast, so each stage's cue sounds once per
            // charge.
            if (stage <= lastCueStage) return;
            lastCueStage = stage;
            SetSkillAudioVolume(castCueSource, 1f, false, LocalActor);
            castCueSource.PlayOneShot(CastStageCue(stage, localCastDark),
                CastStageVolume(stage, volume));
        }

        /// <summary>
        /// Cue loudness per stage: meteor times 4.25, stage 4 times 1.85, others times 1.4, clamped
        /// to 1. The default 0.2 gives 0.85 for a meteor.
        /// </summary>
        private static float CastStageVolume(int stage, float volume)
            => Mathf.Clamp01(volume * (stage == 8 ? 4.25f
                : stage == 4 ? 1.85f : 1.4f));

        /// <summary>
        /// Pitch rises with charge progress over a narrower range for dark casts. Volume eases in
        /// over the first 0.35 seconds to volume times 2 times 0.58, which is 0.232 at the default
        /// setting.
        /// </summary>
        private void UpdateCastHum(AudioSource source, float elapsed, float progress,
            bool dark, float volume, int ownerActor = 0)
        {
            AudioClip clip = ChargeHum(dark);
            source.pitch = dark
                ? Mathf.Lerp(.92f, 1.12f, progress)
                : Mathf.Lerp(0.81f, 1.32f, progress);
            SetSkillAudioVolume(source, Mathf.Clamp01(volume * 2f
                * Mathf.SmoothStep(0f, 0.58f, elapsed / 0.35f)),
                false, ownerActor);
            // The clip is restarted only when it stopped or the dark state changed the clip, so a
            // running hum is not retriggered each frame.
            if (!source.isPlaying || source.clip != clip)
            {
                source.clip = clip;
                source.Play();
            }
        }

        /// <summary>
        /// Builds a fully 3D source on the given object with no Doppler and linear falloff from 3.5
        /// to 24 units.
        /// </summary>
        private static AudioSource CreateSpatialCastSource(GameObject origin, int ownerActor)
        {
            AudioSource source = origin.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 3.5f;
            source.maxDistance = 24f;
            SetSkillAudioVolume(source, 1f, false, ownerActor);
            return source;
        }

        /// <summary>
        /// Remote version of the charge audio, driven by the published charge visual. The looping
        /// hum lives on the caster's avatar and stops when the volume setting is 0.
        /// </summary>
        private void UpdateRemoteCastAudio(CasterChargeVisualState visual, PlayerAvatar avatar, float elapsed)
        {
            float volume = castCueVolume.Value;
            if (volume <= 0f)
            {
                if (visual.HumSource && visual.HumSource.isPlaying) visual.HumSource.Stop();
                return;
            }
            if (!visual.HumSource)
            {
                visual.HumSource = CreateSpatialCastSource(avatar.gameObject, Actor(avatar));
                visual.HumSource.loop = true;
            }
            // Uses the same 8-second ultimate cap or per-stage charge time as LocalCastChargeCap,
            // so remote hum pitch tracks the local one.
            float cap = visual.UltimatePose
                ? 8f
                : CastRules.ChargeSeconds(visual.SpellStage);
            UpdateCastHum(visual.HumSource, elapsed, Mathf.Clamp01(elapsed / cap),
                visual.Dark, volume, Actor(avatar));
            PlayRemoteReadyCue(visual, avatar, CastRules.Stage(elapsed,
                visual.UltimatePose, visual.SpellStage), volume);
        }

        /// <summary>
        /// Plays each new stage's cue once on its own temporary source, which is destroyed 0.1
        /// seconds after the clip ends; ReadySource keeps the latest one.
        /// </summary>
        private void PlayRemoteReadyCue(CasterChargeVisualState visual, PlayerAvatar avatar,
            int stage, float volume)
        {
            if (stage <= visual.LastAudioStage || volume <= 0f) return;
            visual.LastAudioStage = stage;
            AudioClip clip = CastStageCue(stage, visual.Dark);
            AudioSource source = CreateSpatialCastSource(avatar.gameObject, Actor(avatar));
            source.PlayOneShot(clip, CastStageVolume(stage, volume));
            Destroy(source, clip.length + .1f);
            visual.ReadySource = source;
        }
    }
}
