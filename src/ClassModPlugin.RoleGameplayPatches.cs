/*
 * Harmony patches that change the game's player, enemy and stamina code by role (Tank, Melee,
 * Caster), plus the state classes that the rest of the partial plugin keeps per player and per
 * cast. Each patch reads the shared plugin through Active, and most of them fall back to the
 * game's own behaviour when it is null or when combat is unavailable. The transpilers search for a
 * fixed IL shape, rewrite or extend it, and throw InvalidOperationException when that shape is
 * absent, so the patch fails to apply instead of editing the wrong instructions. DashRoute turns a
 * list of points into a path measured by horizontal travel, which dash code can sample, cut short
 * or hit-test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Object = UnityEngine.Object;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// Wraps each read of PlayerAvatar.isLocal in EnemyUpscream.Update, so the local attack
        /// effects also stay off while a barrier separates the player from this enemy.
        /// </summary>
        [HarmonyPatch(typeof(EnemyUpscream), "Update")]
        private static class UpscreamBarrierLocalEffects
        {
            private static readonly FieldInfo LocalPlayerFlag = AccessTools.Field(typeof(PlayerAvatar), "isLocal");
            private static readonly FieldInfo UpscreamEnemy = AccessTools.Field(typeof(EnemyUpscream), "enemy");

            /// <summary>
            /// After an ldfld of isLocal the stack holds that bool. This pushes this.enemy and
            /// calls AllowLocalEffects(bool, Enemy), which leaves a single bool, so the original
            /// branch now tests the combined result. Exactly two such reads must be found. The
            /// check runs only after every instruction has been yielded, so any other count makes
            /// Harmony's enumeration throw.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                int guarded = 0;
                foreach (var instruction in instructions)
                {
                    yield return instruction;
                    if (!instruction.LoadsField(LocalPlayerFlag)) continue;
                    ++guarded;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldfld, UpscreamEnemy);
                    yield return CodeInstruction.Call(typeof(UpscreamBarrierLocalEffects), nameof(AllowLocalEffects));
                }
                if (guarded != 2)
                    throw new InvalidOperationException("Could not locate both Upscream local attack effect guards.");
            }

            /// <summary>
            /// A non-local player is rejected before any barrier check. When no PlayerController
            /// instance exists, the avatar passed to BarrierBlocks is null.
            /// </summary>
            private static bool AllowLocalEffects(bool isLocal, Enemy enemy)
            {
                if (!isLocal) return false;
                var player = PlayerController.instance;
                var avatar = player ? player.playerAvatarScript : null;
                return !BarrierBlocks(enemy, avatar);
            }
        }
        /// <summary>
        /// Holds the objects and timers of one Caster charge visual: circle and ground renderers,
        /// lights, particles, orbit and mark meshes, audio sources, and the current stage, aim and
        /// pose. GroundStage, OutgoingStage and MediumReadyAt start at -1 rather than 0.
        /// TracePoints is a fixed buffer of 97 points, and MeteorReadyAuras has two slots.
        /// </summary>
        private sealed class CasterChargeVisualState
        {
            internal GameObject Circles;
            internal LineRenderer[] CircleLines;
            internal MeshRenderer GroundRune;
            internal (MeshRenderer Line, MeshRenderer Flame)[] Ground;
            internal int GroundStage = -1;
            internal float UpgradeAt;
            internal float GroundBlend = 1f;
            internal float GroundSize;
            internal int OutgoingStage = -1;
            internal float OutgoingGroundSize;
            internal float OutgoingOpacity = 1f;
            internal Light IgnitionLight;
            internal ParticleSystem Sparks;
            internal float NextSparks;
            internal (MeshRenderer Renderer, Mesh Mesh, Color32[] Colors, float[] Position, Vector3[] Velocity)[] Orbits;
            internal float OrbitSpread;
            internal (MeshRenderer Renderer, Mesh Mesh)[] Marks;
            internal LineRenderer[] UpgradeTrace;
            internal readonly Vector3[] TracePoints = new Vector3[97];
            internal ParticleSystem MediumAura;
            internal ParticleSystem MediumCloud;
            internal Light MediumLight;
            internal float NextMediumParticle;
            internal AudioSource HumSource;
            internal AudioSource ReadySource;
            internal int LastAudioStage;
            internal double Started;
            internal float MediumReadyAt = -1f;
            internal bool Dark;
            internal bool UltimatePose;
            internal int SpellStage;
            internal Vector3 Aim;
            internal readonly MeteorReadyVisual[] MeteorReadyAuras = new MeteorReadyVisual[2];
        }
        /// <summary>
        /// Pairs a grabbed object with the grab revision and a float value, as recorded by
        /// ObserveValuableGrip.
        /// </summary>
        private sealed class ValuableGrip
        {
            internal PhysGrabObject Medium;
            internal int Revision;
            internal float Value;
        }
        [HarmonyPatch(typeof(PhysGrabber), "StartGrabbingPhysObject")]
        private static class CaptureLocalValuableGrip
        {
            /// <summary>
            /// Runs after the local grabber starts holding an object and passes that grabber to the
            /// plugin, if one is active.
            /// </summary>
            private static void Postfix(PhysGrabber __instance)
            {
                Active?.ObserveValuableGrip(__instance);
            }
        }
        [HarmonyPatch(typeof(PhysGrabObject), "GrabLinkRPC")]
        private static class CaptureNetworkValuableGrip
        {
            /// <summary>
            /// __0 is a PhotonView id and __5 a grab revision. The link is recorded only when the
            /// view resolves to a PhysGrabber whose current revision equals __5 and whose physical
            /// grab is this object. A link RPC that is stale or arrives out of order is therefore
            /// dropped. Revisions of zero or below are ignored outright.
            /// </summary>
            private static void Postfix(PhysGrabObject __instance, int __0, int __5)
            {
                var plugin = Active;
                if (plugin == null || !plugin.CombatAvailable || __5 <= 0) return;
                var view = PhotonView.Find(__0);
                if (!view || !view.TryGetComponent<PhysGrabber>(out var grabber)
                    || GripRevision(grabber) != __5
                    || PhysicalGrab(grabber) != __instance) return;
                plugin.ObserveValuableGrip(grabber);
            }
        }
        [HarmonyPatch(typeof(ParticleScriptExplosion), "Spawn")]
        private static class CasterExplosiveWeaponDamage
        {
            /// <summary>
            /// Only explosions whose spawner counts as a Caster weapon object and whose prefab has
            /// a HurtCollider are tagged. The owner comes from the explosion first and then from
            /// the shop weapon user. It may still be null when it is passed to TagCasterOnlyWeapon.
            /// </summary>
            private static void Postfix(ParticleScriptExplosion __instance, ParticlePrefabExplosion __result)
            {
                if (!__result || !__result.HurtCollider || !IsCasterWeaponObject(__instance.gameObject)) return;
                var owner = CasterExplosionPlayer(__result);
                if (!owner) owner = ShopWeaponUser(__instance.gameObject);
                TagCasterOnlyWeapon(__result.HurtCollider, owner);
            }
        }
        /// <summary>
        /// A role swap offer from one actor to a target, tied to a shop value. Id is a new GUID in
        /// the "N" format: 32 hex digits with no hyphens.
        /// </summary>
        private sealed class SwapOffer
        {
            internal readonly string Id = Guid.NewGuid().ToString("N");
            internal readonly int Actor;
            internal readonly Role From;
            internal readonly int Target;
            internal readonly Role To;
            internal readonly int Shop;
            /// <summary>
            /// Expiry is 30 seconds after construction, measured in unscaled time, so the time
            /// scale has no effect on it.
            /// </summary>
            internal readonly float ExpiresAt = Time.unscaledTime + 30f;
            internal SwapOffer(int actor, Role from, int target, Role to, int shop)
            {
                Actor = actor; From = from; Target = target; To = to; Shop = shop;
            }
        }
        /// <summary>
        /// Carries a float strength bonus.
        /// </summary>
        private sealed class StrengthMarker
        {
            internal float Bonus;
        }
        [HarmonyPatch(typeof(StatsUI), "Fetch")]
        private static class MeleeUpgradeDisplayPatch
        {
            /// <summary>
            /// Replaces StatsManager.FetchPlayerUpgrades inside StatsUI.Fetch. For a local Melee
            /// player it adds 3 to strength, 1 to speed and 2 to launch in the returned dictionary,
            /// so a stored strength of 2 shows as 5.
            /// </summary>
            private static Dictionary<string, int> FetchDisplayUpgrades(StatsManager stats, string playerId)
            {
                var upgrades = stats.FetchPlayerUpgrades(playerId);
                // A missing key reads as 0, so the key is added with just the bonus.
                void AddBonus(string key, int bonus)
                {
                    upgrades.TryGetValue(key, out var current);
                    upgrades[key] = current + bonus;
                }
                if (Active?.LocalRole == Role.Melee)
                {
                    AddBonus("playerUpgradeStrength", 3);
                    AddBonus("playerUpgradeSpeed", 1);
                    AddBonus("playerUpgradeLaunch", 2);
                }
                return upgrades;
            }

            /// <summary>
            /// The instance call leaves (StatsManager, string) on the stack, which matches the
            /// parameters of the static FetchDisplayUpgrades. Switching the opcode to Call and
            /// swapping the operand therefore needs no other IL change.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var fetch = AccessTools.Method(typeof(StatsManager), nameof(StatsManager.FetchPlayerUpgrades));
                var display = AccessTools.Method(typeof(MeleeUpgradeDisplayPatch), nameof(FetchDisplayUpgrades));
                foreach (var instruction in instructions)
                {
                    if (instruction.Calls(fetch)) { instruction.opcode = OpCodes.Call; instruction.operand = display; }
                    yield return instruction;
                }
            }
        }

        /// <summary>
        /// Applied to both TumbleSet and TumbleSetRPC, so the local path and the RPC path see the
        /// same launch level.
        /// </summary>
        [HarmonyPatch(typeof(PlayerTumble))]
        private static class MeleeTumbleLaunchPatch
        {
            /// <summary>
            /// Reads the raw tumbleLaunch field directly, because the patched methods no longer
            /// read it themselves.
            /// </summary>
            private static readonly AccessTools.FieldRef<PlayerTumble, int> TumbleLaunchLevel =
                AccessTools.FieldRefAccess<PlayerTumble, int>("tumbleLaunch");

            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(PlayerTumble), "TumbleSet");
                yield return AccessTools.Method(typeof(PlayerTumble), "TumbleSetRPC");
            }

            /// <summary>
            /// Melee players get 2 launch levels on top of the game's value, so a value of 1
            /// becomes 3. A tumble with no resolved player keeps the game's value.
            /// </summary>
            private static int LaunchLevel(PlayerTumble tumble)
            {
                var player = TumblePlayer(tumble);
                var vanillaLaunch = TumbleLaunchLevel(tumble);
                return vanillaLaunch + (player && Active?.RoleFor(player) == Role.Melee ? 2 : 0);
            }

            /// <summary>
            /// Each ldfld tumbleLaunch already has the PlayerTumble instance on the stack.
            /// Replacing it with a call to LaunchLevel(PlayerTumble) consumes that instance and
            /// returns an int in its place.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var field = AccessTools.Field(typeof(PlayerTumble), "tumbleLaunch");
                var replacement = AccessTools.Method(typeof(MeleeTumbleLaunchPatch), nameof(LaunchLevel));
                foreach (var instruction in instructions)
                {
                    if (instruction.LoadsField(field))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = replacement;
                    }
                    yield return instruction;
                }
            }
        }
        /// <summary>
        /// Empty marker type.
        /// </summary>
        private sealed class TankMarker {}

        [HarmonyPatch(typeof(PlayerController), "Awake")]
        private static class BaseEnergyPatch
        {
            /// <summary>
            /// Stores the player's starting energy in baseEnergy. A value of zero or below leaves
            /// the earlier value in place.
            /// </summary>
            private static void Postfix(PlayerController __instance)
            {
                if (__instance.EnergyStart > 0f) baseEnergy = __instance.EnergyStart;
            }
        }

        [HarmonyPatch(typeof(PlayerController), "Update")]
        private static class NaturalRecoveryPatch
        {
            /// <summary>
            /// Expects the first store to EnergyCurrent to be fed by "... mul, add".
            /// ScaleNaturalRecovery goes between the mul and the add, so only the recovery
            /// increment is scaled before it is added. It then looks backwards for the last
            /// EnergyStart load before the mul that is followed by bge.un, and passes that limit
            /// through BarrierRecoveryThreshold before the comparison.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var list = new List<CodeInstruction>(instructions);
                var currentField = AccessTools.Field(typeof(PlayerController), "EnergyCurrent");
                int store = list.FindIndex(instruction => instruction.StoresField(currentField));
                if (store < 2 || list[store - 1].opcode != OpCodes.Add || list[store - 2].opcode != OpCodes.Mul)
                    throw new InvalidOperationException("Could not locate the game's natural stamina recovery.");
                var maxEnergy = AccessTools.Field(typeof(PlayerController), "EnergyStart");
                int thresholdLoad = list.FindLastIndex(store - 2, instruction => instruction.LoadsField(maxEnergy));
                if (thresholdLoad < 0 || list[thresholdLoad + 1].opcode != OpCodes.Bge_Un_S && list[thresholdLoad + 1].opcode != OpCodes.Bge_Un)
                    throw new InvalidOperationException("Could not locate the game's stamina recovery threshold.");
                // This insert sits at a higher index than thresholdLoad + 1, so doing it first
                // leaves thresholdLoad still pointing at the right instruction for the next
                // insert.
                list.Insert(store - 1, CodeInstruction.Call(typeof(ClassModPlugin), nameof(ScaleNaturalRecovery)));
                list.Insert(thresholdLoad + 1, CodeInstruction.Call(typeof(ClassModPlugin), nameof(BarrierRecoveryThreshold)));
                return list;
            }
        }

        [HarmonyPatch(typeof(PlayerAvatar), "CrouchRestUpgrade")]
        private static class CrouchRecoveryPatch
        {
            /// <summary>
            /// Expects the stored value to be Mathf.Min(current + a * b, cap). The Min call is at
            /// store - 1, the cap load at store - 2, the add at store - 3 and the mul at store - 4.
            /// ScaleNaturalRecovery goes after the mul, so crouch-rest recovery is scaled by the
            /// same hook as normal recovery before the cap is applied.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var list = new List<CodeInstruction>(instructions);
                var energy = AccessTools.Field(typeof(PlayerController), "EnergyCurrent");
                var clamp = AccessTools.Method(typeof(Mathf), nameof(Mathf.Min), new[] { typeof(float), typeof(float) });
                int store = list.FindIndex(instruction => instruction.StoresField(energy));
                if (store < 4 || !list[store - 1].Calls(clamp) || list[store - 3].opcode != OpCodes.Add || list[store - 4].opcode != OpCodes.Mul)
                    throw new InvalidOperationException("Could not locate the game's crouch stamina recovery.");
                list.Insert(store - 3, CodeInstruction.Call(typeof(ClassModPlugin), nameof(ScaleNaturalRecovery)));
                return list;
            }
        }

        [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
        private static class MovementPatch
        {
            /// <summary>
            /// Every load of MoveSpeed or CrouchSpeed in FixedUpdate passes through Scale, and
            /// every load of SprintSpeed passes through ScaleSprint. Each of these fields is read
            /// at its patched value.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var move = AccessTools.Field(typeof(PlayerController), "MoveSpeed");
                var crouch = AccessTools.Field(typeof(PlayerController), "CrouchSpeed");
                var sprint = AccessTools.Field(typeof(PlayerController), "SprintSpeed");
                foreach (var instruction in instructions)
                {
                    yield return instruction;
                    if (instruction.LoadsField(move) || instruction.LoadsField(crouch))
                        yield return CodeInstruction.Call(typeof(MovementPatch), nameof(Scale));
                    else if (instruction.LoadsField(sprint))
                        yield return CodeInstruction.Call(typeof(MovementPatch), nameof(ScaleSprint));
                }
            }

            private static float Scale(float speed) => speed * (Active?.MovementMultiplier() ?? 1f);
            /// <summary>
            /// Melee gets +1 sprint before the multiplier. With a sprint speed of 5 and a
            /// multiplier of 1.2, the result is (5 + 1) * 1.2 = 7.2.
            /// </summary>
            private static float ScaleSprint(float speed) => Scale(speed + (Active?.LocalRole == Role.Melee ? 1 : 0));

            /// <summary>
            /// Runs after each physics step so that cast release and revive movement are checked
            /// against this frame's controller state.
            /// </summary>
            private static void Postfix(PlayerController __instance)
            {
                Active?.CheckLocalCastRelease(__instance);
                Active?.CheckReviveMovement(__instance);
            }
        }

        [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
        private static class IncomingDamagePatch
        {
            /// <summary>
            /// __0 is the damage, which is rewritten through ref. The tank reflection snapshot is
            /// taken first, even on the paths that return early. Damage is left alone when no
            /// plugin is active, combat is off, the owner is missing, __3 is set, damage is zero or
            /// below, or, in multiplayer, the health view is absent or not owned here. A protected
            /// hit skips the original entirely.
            /// </summary>
            private static bool Prefix(PlayerHealth __instance, ref int __0, int __2, bool __3, out TankReflectionHit __state)
            {
                var plugin = Active;
                __state = plugin == null ? default : plugin.CaptureTankReflection(__instance, __0, __3, __2);
                var player = HealthOwner(__instance);
                if (plugin == null || !plugin.CombatAvailable || !player || __3 || __0 <= 0
                    || GameManager.Multiplayer() && (!HealthView(__instance) || !HealthView(__instance).IsMine))
                    return true;
                var role = plugin.RoleFor(player);
                var state = plugin.GetState(plugin.Actor(player));
                var now = plugin.Now;
                if (plugin.BlockProtectedHit(player))
                    return false;
                // Tank damage is multiplied by 0.2 while its toggle is on and no stop is
                // requested, and by 0.7 otherwise, with a minimum of 1. So 10 becomes 2 or 7, and
                // 1 stays 1.
                if (role == Role.Tank)
                    __0 = Mathf.Max(1, Mathf.RoundToInt(__0 *
                        (state != null && state.Toggle && !plugin.stopRequested ? .2f : 0.7f)));
                // A cursed Caster takes 1.5 times the damage, so 10 becomes 15.
                if (role == Role.Caster && state != null && now < state.CurseUntil) __0 = Mathf.RoundToInt(__0 * 1.5f);
                return __0 > 0;
            }

            /// <summary>
            /// Does nothing unless health actually fell below the value captured in the prefix. In
            /// that case it reflects and publishes the tank guard hit. If the player was cloaked,
            /// it also breaks local stealth and sends break-stealth so that other clients see it.
            /// </summary>
            private static void Postfix(PlayerHealth __instance, TankReflectionHit __state)
            {
                var plugin = Active;
                if (plugin == null || Health(__instance) >= __state.HpBefore) return;
                var player = HealthOwner(__instance);
                plugin.ReflectTankGuardHit(player, __state, Health(__instance));
                plugin.PublishTankGuardHit(player);
                if (!plugin.Cloaked(player)) return;
                plugin.localStealthBroken = true;
                if (PlayerController.instance) plugin.SendAction("break-stealth", PlayerController.instance, 0, default, 0f);
            }
        }

        [HarmonyPatch(typeof(PlayerTumble), "HitEnemy")]
        private static class MeleeHeadbuttRecoilPatch
        {
            /// <summary>
            /// Skips the game's headbutt handling for Melee players while combat is available.
            /// Every other case runs the original.
            /// </summary>
            private static bool Prefix(PlayerTumble __instance)
            {
                var plugin = Active;
                var player = TumblePlayer(__instance);
                return plugin == null || !plugin.CombatAvailable || !player || plugin.RoleFor(player) != Role.Melee;
            }
        }

        [HarmonyPatch(typeof(PlayerAvatar), "ReviveRPC")]
        private static class FinishRevivePatch
        {
            private static void Postfix(PlayerAvatar __instance)
            {
                Active?.FinishRevive(__instance);
            }
        }

        [HarmonyPatch(typeof(EnemyVision), "VisionTrigger")]
        private static class EnemyVisionPatch
        {
            /// <summary>
            /// ___Enemy is the patched instance's private Enemy field and __1 the player. The
            /// trigger is skipped when the player is hidden from this enemy. For an EnemyOogly it
            /// is also skipped when a barrier separates the two. A null plugin counts as not
            /// separated.
            /// </summary>
            private static bool Prefix(Enemy ___Enemy, PlayerAvatar __1)
            {
                var plugin = Active;
                if (IsHiddenFrom(___Enemy, __1)) return false;
                return (!___Enemy || !___Enemy.TryGetComponent<EnemyOogly>(out _)
                    || plugin?.SeparatedByBarrier(___Enemy, __1) != true);
            }
        }

        [HarmonyPatch(typeof(Enemy), "SetChaseTarget")]
        private static class EnemyChasePatch
        {
            /// <summary>
            /// A hidden player can never be set as this enemy's chase target.
            /// </summary>
            private static bool Prefix(Enemy __instance, PlayerAvatar __0) => !IsHiddenFrom(__instance, __0);
        }

        [HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
        private static class TankKnockbackPatch
        {
            /// <summary>
            /// Low priority makes this prefix run after higher-priority ones. For a Tank it zeroes
            /// the hit, tumble and torque forces for the duration of the original and saves the old
            /// values in __state. A protected hit skips the original.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static bool Prefix(HurtCollider __instance, PlayerAvatar __0, out (float Hit, float Tumble, float Torque)? __state)
            {
                __state = null;
                var plugin = Active;
                if (plugin == null || !plugin.CombatAvailable) return true;
                if (plugin.BlockProtectedHit(__0)) return false;
                if (plugin.RoleFor(__0) != Role.Tank) return true;
                __state = (__instance.playerHitForce, __instance.playerTumbleForce, __instance.playerTumbleTorque);
                __instance.playerHitForce = 0;
                __instance.playerTumbleForce = 0;
                __instance.playerTumbleTorque = 0;
                return true;
            }

            /// <summary>
            /// A finalizer runs even when the original throws, so the collider's forces are always
            /// restored after a Tank hit. __state is null on every other path, so nothing changes
            /// there.
            /// </summary>
            private static void Finalizer(HurtCollider __instance, (float Hit, float Tumble, float Torque)? __state)
            {
                if (__state is (var hitForce, var tumbleForce, var torque)) {
                    __instance.playerHitForce = hitForce;
                    __instance.playerTumbleForce = tumbleForce;
                    __instance.playerTumbleTorque = torque;
                }
            }
        }

        [HarmonyPatch(typeof(PlayerHealthGrab), "Update")]
        private static class NeckHealPatch
        {
            /// <summary>
            /// Finds the first load of PhysGrabber.playerAvatar, which must be stored straight into
            /// a local, the donor. The instruction two before that load must be a blt.un, and its
            /// target label is reused. After the store, the code loads the donor, calls Allow, and
            /// on false jumps to that same label.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var list = new List<CodeInstruction>(instructions);
                var owner = AccessTools.Field(typeof(PhysGrabber), "playerAvatar");
                int load = list.FindIndex(instruction => instruction.LoadsField(owner));
                if (load < 0 || list[load + 1].opcode != OpCodes.Stloc_S)
                    throw new InvalidOperationException("Could not locate the game's neck-heal donor.");
                if (list[load - 2].opcode != OpCodes.Blt_Un && list[load - 2].opcode != OpCodes.Blt_Un_S)
                    throw new InvalidOperationException("Could not locate the game's neck-heal loop.");
                var loopEnd = list[load - 2].operand;
                list.InsertRange(load + 2, new[] {
                    new CodeInstruction(OpCodes.Ldloc_S, list[load + 1].operand),
                    CodeInstruction.Call(typeof(NeckHealPatch), nameof(Allow)),
                    new CodeInstruction(OpCodes.Brfalse, loopEnd)
                });
                return list;
            }

            /// <summary>
            /// With no active plugin, the game's neck heal is always allowed.
            /// </summary>
            private static bool Allow(PlayerAvatar player) => Active?.UseVanillaNeckHeal(player) ?? true;
        }

        /// <summary>
        /// Per-actor combat state for one role. The double timestamps are compared with the
        /// plugin's Now clock. CastStarted starts at -1 and CastSpellStage at 2.
        /// </summary>
        private sealed class CombatState
        {
            internal readonly Role Role;
            internal bool Toggle;
            internal double SkillUntil;
            internal double SkillReady;
            internal double UltimateUntil;
            internal double UltimateReady;
            internal double PenaltyUntil;
            internal double CurseUntil;
            internal double Lease;
            internal double TankGuardStartedAt;
            internal double TankGuardEndedAt;
            internal double DashMoveUntil;
            internal double MeleeDashUntil;
            internal int LastMeleeDashCost;
            internal double MeleeDashCostResetAt;
            internal double NextHeal;
            internal double HealHoldUntil;
            internal int HealTarget;
            internal double ReviveCastUntil;
            internal Vector3 ReviveCastOrigin;
            internal int ReviveCastToken;
            internal bool ReviveCastConfirmed;
            internal PhysGrabObject CastMedium;
            internal bool CastUsesMedium;
            internal int CastGrabRevision;
            internal double CastStarted = -1;
            internal int CastSpellStage = 2;
            internal bool CastDark;
            internal bool CastUltimatePose;
            internal int CastMediumViewId;
            internal double CastVisualLease;
            internal Vector3 CastVisualAim;
            internal RoomVolume Barrier;
            internal Collider[] BarrierVolumes;
            internal BarrierWall[] BarrierWalls;
            internal BarrierRuntime BarrierRuntime;
            internal Vector3 BarrierAnchor;
            internal bool HasBarrierHp;
            internal float BarrierHp;
            internal double BarrierRecoveryAt;
            internal float BarrierRecoveryCredit;
            internal CombatState(Role role) { Role = role; }
        }

        private sealed class DashCartMotion
        {
            internal readonly Vector3 InitialBodyPosition;
            internal readonly Vector3 InitialRoutePosition;
            internal readonly RigidbodyInterpolation OriginalInterpolation;
            internal Vector3 TargetPosition;
            internal float FinishDeadline;
            internal bool TargetReady;
            internal bool FinishStarted;
            internal bool InterpolationChanged;

            /// <summary>
            /// Captures the body's position and interpolation mode at the start of a dash, with the
            /// route's start point kept separately. TargetPosition begins at the body position.
            /// </summary>
            internal DashCartMotion(Rigidbody body, Vector3 start)
            {
                InitialBodyPosition = body.position;
                InitialRoutePosition = start;
                TargetPosition = InitialBodyPosition;
                OriginalInterpolation = body.interpolation;
            }
        }

        /// <summary>
        /// A dash path as a polyline. Travel[i] is the distance up to Points[i], and Total is the
        /// last entry, so the route needs at least one point.
        /// </summary>
        private sealed class DashRoute
        {
            internal Vector3[] Points;
            internal float[] Travel;
            internal float Total => Travel[Travel.Length - 1];
            internal bool FatalFall;
            internal float MotionProgress = -1f;
            internal float MotionCompletedAt;
            internal MeleePullTiming PullTiming;

            internal DashRoute(Vector3[] points, bool fatalFall = false)
            {
                Points = points;
                FatalFall = fatalFall;
                Travel = new float[points.Length];
                for (int i = 1; i < points.Length; i++)
                {
                    var delta = points[i] - points[i - 1];
                    var horizontal = new Vector2(delta.x, delta.z).magnitude;
                    // Travel holds the cumulative horizontal distance. A near-vertical segment
                    // counts only its height, capped at 0.23, or at 0.42 for the
                    // last segment of a fatal fall. Points (0,0,0), (3,0,4), (3,2,4) give 0, 5,
                    // 5.23.
                    var allowedHeight = fatalFall && i == points.Length - 1 ? .42f : 0.23f;
                    Travel[i] = Travel[i - 1] + (horizontal < DashHeightEpsilon ? Mathf.Min(allowedHeight, Mathf.Abs(delta.y)) : horizontal);
                }
            }

            internal Vector3 Position(float fraction)
            {
                // Converts the fraction to a distance and interpolates inside the first segment
                // that ends past it. For (0,0,0), (3,0,4), (3,2,4), with Travel 0, 5, 5.23, a
                // fraction of 0.5 gives 2.615, so t = 0.523 and the result is (1.569, 0, 2.092).
                // Zero-length segments are never selected, so the division is never by zero. A
                // fraction of 1 or an all-zero route returns the last point.
                float target = Mathf.Clamp01(fraction) * Total;
                for (int i = 1; i < Points.Length; i++)
                    if (target < Travel[i])
                        return Vector3.Lerp(Points[i - 1], Points[i], (target - Travel[i - 1]) / (Travel[i] - Travel[i - 1]));
                return Points[Points.Length - 1];
            }

            internal void StopAt(float fraction, Vector3 position, float stoppedAt)
            {
                // Cuts the route at the stop. It keeps the start and every point already passed,
                // then appends the actual stop position rather than the sampled one, and
                // recomputes Travel as a non-fatal route. The motion is marked complete at
                // stoppedAt.
                float target = Mathf.Clamp01(fraction) * Total;
                var points = new System.Collections.Generic.List<Vector3> { Points[0] };
                for (int i = 1; i < Points.Length && Travel[i] < target; i++) points.Add(Points[i]);
                points.Add(position);
                var stopped = new DashRoute(points.ToArray());
                Points = stopped.Points; Travel = stopped.Travel;
                FatalFall = false; MotionProgress = 1f; MotionCompletedAt = stoppedAt;
            }

            internal void RecordMotion(float progress)
            {
                // Ignored while MotionProgress is still at its initial -1. Once tracking has
                // started, the first progress value of 1 or more records the completion time.
                if (MotionProgress < 0f) return;
                if (progress >= 1f && MotionProgress < 1f) MotionCompletedAt = Time.time;
                MotionProgress = progress;
            }

            internal bool TryHit(Vector3 position, out float fraction, out float height)
            {
                // Projects the position onto each segment's horizontal direction and skips
                // near-vertical segments. It accepts the first segment where the projection lies
                // within the segment and the 3D distance is at most 1. On route (0,0,0) to
                // (3,0,4), the position (1.5,0.5,2) gives along = 0.5, distance² = 0.25, fraction
                // 0.5 and height 0.
                for (int i = 1; i < Points.Length; i++)
                {
                    var start = Points[i - 1];
                    var segment = Points[i] - start;
                    var flat = new Vector3(segment.x, 0, segment.z);
                    if (flat.sqrMagnitude < 0.000001f) continue;
                    float along = Vector3.Dot(position - start, flat) / flat.sqrMagnitude;
                    if (along < 0 || along > 1) continue;
                    if ((position - (start + segment * along)).sqrMagnitude > 1f) continue;
                    fraction = Mathf.Lerp(Travel[i - 1], Travel[i], along) / Total;
                    height = start.y + segment.y * along;
                    return true;
                }
                fraction = height = 0;
                return false;
            }
        }
    }
}
