/*
 * Harmony patches credit kills and shop-weapon damage to players for the plugin, alongside state
 * holders for its visuals and the logic that frees a player from grabbing enemies. Each damage
 * patch checks that Active is the authority with combat available, then passes a HurtCollider, its
 * user and an AttackKind to TagAttack. The Death prefix reads currentAttack, spellDamageTarget and
 * roleExecutionTarget to decide credit, and marks spell and RangedSupport gun kills in roleKills.
 * The Despawn prefix consumes that mark to hold the valuable spawn timer at 1 during Despawn, and
 * its finalizer restores it. VoidStaffCasters links the staff patches: SetSpawner must record the
 * caster before ExplosionRPC or DestroyLogic instantiates the impact, or that impact stays
 * untagged.
 */
using ExitGames.Client.Photon;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityCamera = UnityEngine.Camera;

namespace RepoClassMod;

public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
{
    private sealed partial class MeteorReadyVisual
    {
        /// <summary>
        /// Twelve fixed orbit rows, each giving an angle, radius, speed, jitter and life for one
        /// element of the ready visual.
        /// </summary>
        private static readonly (float Angle, float Radius, float Speed, float Jitter, float Life)[] Orbits =
        {
            (20f, 8f, 0.93f, -10.9f, 1.00f), (50f, 89f, 1.02f, 12.4f, 0.98f),
            (76f, 38f, 1.11f, -9.6f, 0.93f), (36f, 149f, 1.06f, 11.1f, 0.95f),
            (67f, 211f, 1.16f, -12.7f, 0.84f), (15f, 285f, 1.19f, 10.3f, 0.79f),
            (86f, 124f, 0.89f, -14.1f, 0.69f), (43f, 322f, 1.11f, 13.8f, 0.72f),
            (74f, 251f, 1.04f, 10.2f, 0.68f), (30f, 56f, 0.92f, -13.6f, 0.61f),
            (60f, 342f, 1.15f, 14.7f, 0.66f), (82f, 178f, 0.98f, -8.6f, 0.64f)
        };
        /// <summary>
        /// Ten profile points running from -1 to 1 across; width is zero at both edges and peaks at
        /// 1.00 near the centre (0.08 across).
        /// </summary>
        private static readonly (float Across, float Along, float Width)[] RibbonProfile =
        {
            (-1.00f, 0.00f, 0.00f), (-0.72f, 0.37f, 0.00f), (-0.47f, 0.90f, 0.05f),
            (-0.23f, 0.97f, 0.26f), (-0.07f, 1.00f, 0.94f), (0.08f, 1.00f, 1.00f),
            (0.23f, 0.99f, 0.55f), (0.47f, 0.87f, 0.12f), (0.72f, 0.33f, 0.00f),
            (1.00f, 0.00f, 0.00f)
        };

        /// <summary>
        /// Destroys the owned mesh and the three named objects, returns the particles through
        /// ReleaseMeteorReadyParticles, and destroys the root only while Unity still reports it
        /// alive.
        /// </summary>
        public void Dispose()
        {
            Destroy(ribbonMesh);
            Destroy(ink); Destroy(filament); Destroy(halo);
            ReleaseMeteorReadyParticles(particles);
            if (root) Destroy(root);
        }
    }

    [HarmonyPatch(typeof(EnemyHealth), nameof(EnemyHealth.Death))]
    private static class RoleMonsterDeathPatch
    {
        /// <summary>
        /// Runs before the game's Death logic, so a mark set here is already in roleKills when the
        /// enemy later despawns.
        /// </summary>
        private static void Prefix(EnemyHealth __instance)
        {
            ClassModPlugin plugin = Active;
            // Only the authority with combat available decides credit, and only for an enemy whose
            // HP is already at or below zero.
            if (plugin == null || !plugin.IsAuthority || !plugin.CombatAvailable
                || MonsterHp(__instance) > 0)
            {
                return;
            }
            bool spellKill = ReferenceEquals(__instance, spellDamageTarget);
            bool executeKill = ReferenceEquals(__instance, roleExecutionTarget);
            // A gun kill counts only when the tagged shooter's role is RangedSupport. Another
            // role's gun kill still records pace below but gets no mark.
            bool gunKill = currentAttack is { Kind: AttackKind.Gun } tag
                           && tag.Player
                           && plugin.RoleFor(tag.Player) == Role.RangedSupport;
            // Pace is recorded for spell and execution kills and for any tagged attack whose
            // player is a live object. An untagged kill from the environment records nothing.
            if (spellKill || executeKill
                || currentAttack is { Player: { } attacker } && attacker)
            {
                plugin.RecordRespawnPaceKill(__instance);
            }
            // Only spell and RangedSupport gun kills are marked. An execution kill records pace
            // but is not marked.
            if (spellKill || gunKill)
            {
                plugin.roleKills.GetValue(__instance, _ => RoleKillMarker);
            }
            else
            {
                // Any other death clears a mark left over from an earlier credited hit, so the
                // drop patch cannot act on stale credit.
                plugin.roleKills.Remove(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.Despawn))]
    private static class RoleMonsterDropPatch
    {
        /// <summary>
        /// __state stays null unless the timer is changed, which tells the finalizer whether
        /// anything needs restoring.
        /// </summary>
        private static void Prefix(EnemyParent __instance, out float? __state)
        {
            __state = null;
            ClassModPlugin plugin = Active;
            if (plugin is null || !plugin.IsAuthority)
            {
                return;
            }
            Enemy enemy = ParentEnemy(__instance);
            if (!enemy)
            {
                return;
            }
            EnemyHealth health = MonsterHealth(enemy);
            // Remove both tests and consumes the mark in one step, so a marked enemy is handled at
            // most once. The mark is gone even if a later check in this condition returns early.
            if (!health || !plugin.roleKills.Remove(health)
                || !HearingEnemySpawned(__instance) || MonsterHp(health) > 0)
            {
                return;
            }
            // A timer that is already positive is left untouched and nothing is stored for the
            // finalizer.
            float valuableTimer = MonsterValuableSpawnTimer(__instance);
            if (valuableTimer > 0f)
            {
                return;
            }
            // Example: a stored timer of 0 is kept in __state, the timer reads 1 while Despawn
            // runs, and the finalizer writes 0 back.
            __state = valuableTimer;
            MonsterValuableSpawnTimer(__instance) = 1f;
        }

        /// <summary>
        /// As a Harmony finalizer it runs even when Despawn throws, so the temporary timer value
        /// never remains.
        /// </summary>
        private static void Finalizer(EnemyParent __instance, float? __state)
        {
            // The restore is skipped if no value was stored or the EnemyParent was destroyed
            // during Despawn.
            if (__state is { } valuableTimer && __instance)
            {
                MonsterValuableSpawnTimer(__instance) = valuableTimer;
            }
        }
    }

    private sealed class MonsterReactionVisual
    {
        internal readonly Enemy Enemy;
        internal readonly EnemyHealth Health;
        internal MonsterReaction Kind;
        internal double Began;
        internal readonly List<Material> Materials = new();

        internal MonsterReactionVisual(Enemy enemy, EnemyHealth health)
        {
            Enemy = enemy;
            Health = health;
            // Keeps only materials that expose both overlay properties, so later overlay writes
            // never target a material without them.
            foreach (Material material in MonsterReactionMaterials(health))
            {
                if (material && material.HasProperty(MonsterOverlayColor)
                    && material.HasProperty(MonsterOverlayAmount))
                {
                    Materials.Add(material);
                }
            }
        }
    }

    /// <summary>
    /// Pairs one material with two colour and amount pairs: its native values and the values
    /// written to it.
    /// </summary>
    private readonly struct MonsterOverlaySnapshot
    {
        internal readonly Material Material;
        internal readonly Color NativeColor;
        internal readonly float NativeAmount;
        internal readonly Color WrittenColor;
        internal readonly float WrittenAmount;

        internal MonsterOverlaySnapshot(Material material, Color nativeColor,
                                        float nativeAmount, Color writtenColor,
                                        float writtenAmount)
        {
            Material = material;
            NativeColor = nativeColor;
            NativeAmount = nativeAmount;
            WrittenColor = writtenColor;
            WrittenAmount = writtenAmount;
        }
    }

    private sealed class ReviveChargeDisplay
    {
        internal readonly int Actor, Token;
        internal readonly double Deadline;
        internal readonly GameObject Root;
        internal readonly MeshRenderer Seal;
        internal readonly MeshRenderer FloorLight;
        internal readonly Quaternion Heading;
        internal bool AwaitingCompletion;
        /// <summary>
        /// ReleasedAt starts at -1 and AwaitingCompletion starts false. These two are the only
        /// fields that can change after construction.
        /// </summary>
        internal float ReleasedAt = -1f;

        internal ReviveChargeDisplay(int actor, int token, double deadline,
                                     GameObject root, MeshRenderer seal,
                                     MeshRenderer floorLight, Quaternion heading)
        { Actor = actor; Token = token; Deadline = deadline; Root = root; Seal = seal; FloorLight = floorLight; Heading = heading; }
    }

    [HarmonyPatch(typeof(ItemCartLaser), "StateShooting")]
    private static class CartLaserDamagePatch
    {
        private static void Prefix(ItemCartLaser __instance, bool ___stateStart)
        {
            // ___stateStart limits tagging to the first call of a StateShooting entry rather than
            // every frame of the shot.
            if (!___stateStart || Active is not { CombatAvailable: true, IsAuthority: true }
                || !__instance.semiLaser)
            {
                return;
            }
            HurtCollider collider = LaserCollider(__instance.semiLaser);
            if (collider)
            {
                TagAttack(collider, ShopWeaponUser(__instance.gameObject), AttackKind.ShopWeapon);
            }
        }
    }

    [HarmonyPatch(typeof(ItemCartCannon), nameof(ItemCartCannon.ShootBulletRPC))]
    private static class CartCannonDamagePatch
    {
        /// <summary>
        /// After each generic Component.GetComponentInChildren&lt;HurtCollider&gt; call, it inserts
        /// ldarg.0 and a call to TagCannonHit. The found collider stays on the stack, the cannon is
        /// pushed with it, and TagCannonHit hands the collider back.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            bool found = false;
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                if (instruction.operand is not MethodInfo method)
                {
                    continue;
                }
                // Only the Component-declared generic form is matched; a
                // GameObject.GetComponentInChildren call would not be found.
                bool genericHurtColliderLookup = method.DeclaringType == typeof(Component)
                                                 && method.Name == nameof(Component.GetComponentInChildren)
                                                 && method.IsGenericMethod
                                                 && method.GetGenericArguments()[0] == typeof(HurtCollider);
                if (!genericHurtColliderLookup)
                {
                    continue;
                }
                found = true;
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return CodeInstruction.Call(typeof(CartCannonDamagePatch),
                    nameof(TagCannonHit));
            }
            // Throwing makes the Harmony patch fail outright when the lookup is absent, instead of
            // leaving cannon hits without a tag.
            if (!found)
            {
                throw new System.InvalidOperationException(
                    "Could not locate the C.A.R.T. Cannon damage collider.");
            }
        }

        /// <summary>
        /// Returns the collider unchanged in every case, so the code after the patched call sees
        /// the same value it would have without the patch.
        /// </summary>
        private static HurtCollider TagCannonHit(HurtCollider collider, ItemCartCannon cannon)
        {
            if (collider && Active is { CombatAvailable: true, IsAuthority: true })
            {
                TagAttack(collider, ShopWeaponUser(cannon.gameObject), AttackKind.CartCannon);
            }
            return collider;
        }
    }

    [HarmonyPatch(typeof(ItemMeleeInflatableHammer), "ExplosionRPC")]
    private static class InflatableHammerDamagePatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            // The inserted call consumes the ParticlePrefabExplosion that Spawn returns and puts
            // the same object back on the stack.
            MethodInfo spawn = AccessTools.Method(typeof(ParticleScriptExplosion), nameof(ParticleScriptExplosion.Spawn));
            bool found = false;
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                if (!instruction.Calls(spawn))
                {
                    continue;
                }
                found = true;
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return CodeInstruction.Call(typeof(InflatableHammerDamagePatch),
                    nameof(TagHammerBlast));
            }
            if (!found)
            {
                throw new System.InvalidOperationException(
                    "Could not locate the Inflatable Hammer blast.");
            }
        }

        /// <summary>
        /// The blast and its HurtCollider must both exist, and the plugin must be the authority
        /// with combat available, before the hammer's user is tagged.
        /// </summary>
        private static ParticlePrefabExplosion TagHammerBlast(
            ParticlePrefabExplosion blast, ItemMeleeInflatableHammer hammer)
        {
            if (blast && blast.HurtCollider && Active is { CombatAvailable: true, IsAuthority: true })
            {
                TagAttack(blast.HurtCollider, ShopWeaponUser(hammer.gameObject),
                    AttackKind.ShopWeapon);
            }
            return blast;
        }
    }

    [HarmonyPatch(typeof(SlowProjectile), nameof(SlowProjectile.SetSpawner))]
    private static class StaffDamagePatch
    {
        /// <summary>
        /// __0 is the spawner GameObject passed to SetSpawner. Only Void, Torque and ZeroGravity
        /// staffs are handled.
        /// </summary>
        private static void Postfix(SlowProjectile __instance, GameObject __0)
        {
            if (Active is not { CombatAvailable: true, IsAuthority: true } || !__0)
            {
                return;
            }
            bool voidStaff = __0.TryGetComponent(out ItemStaffVoid _);
            if (!voidStaff && !__0.GetComponent<ItemStaffTorque>()
                && !__0.GetComponent<ItemStaffZeroGravity>())
            {
                return;
            }
            PlayerAvatar user = ShopWeaponUser(__0);
            // Add throws on an existing key, so any earlier entry for this projectile is removed
            // first. Only a Void Staff with a known user gets a new entry.
            VoidStaffCasters.Remove(__instance);
            if (voidStaff && user)
            {
                VoidStaffCasters.Add(__instance, user);
            }

            // The direct-hit collider and the area collider are tagged separately, and each only
            // if present. The user may be null for either.
            if (__instance.hurtCollider && __instance.hurtCollider.TryGetComponent(out HurtCollider projectileCollider))
            {
                TagAttack(projectileCollider, user, AttackKind.ShopWeapon);
            }
            if (__instance.areaOfEffectHurtCollider)
            {
                TagAttack(__instance.areaOfEffectHurtCollider, user, AttackKind.ShopWeapon);
            }
        }
    }

    // Only a prefab with Void Staff's SlowWalkerAttack component, and only
    // through the SetSpawner-recognized casters table, can be retagged here.
    [HarmonyPatch]
    private static class VoidStaffImpactDamagePatch
    {
        /// <summary>
        /// Both methods are patched by the same transpiler, so each of them must contain a matching
        /// Instantiate call or patching throws.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(SlowProjectile),
                nameof(SlowProjectile.ExplosionRPC));
            yield return AccessTools.Method(typeof(SlowProjectile),
                nameof(SlowProjectile.DestroyLogic));
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            bool found = false;
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                // Matches any call returning GameObject named Instantiate and declared on
                // UnityEngine.Object or PhotonNetwork. The && binds tighter, so it applies only to
                // the two declaring-type tests.
                if (instruction.operand is not MethodInfo method
                    || method.ReturnType != typeof(GameObject)
                    || method.Name != nameof(UnityEngine.Object.Instantiate)
                    || method.DeclaringType != typeof(UnityEngine.Object)
                       && method.DeclaringType != typeof(PhotonNetwork))
                {
                    continue;
                }
                found = true;
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return CodeInstruction.Call(typeof(VoidStaffImpactDamagePatch),
                    nameof(TagVoidStaffImpact));
            }
            if (!found)
            {
                throw new System.InvalidOperationException(
                    "Could not locate the Void Staff impact prefab.");
            }
        }

        /// <summary>
        /// GetComponentsInChildren(true) also tags HurtColliders on inactive children of the
        /// impact. The impact is returned unchanged.
        /// </summary>
        private static GameObject TagVoidStaffImpact(GameObject impact, SlowProjectile projectile)
        {
            if (impact && VoidStaffCasters.TryGetValue(projectile, out PlayerAvatar user)
                && impact.GetComponent<SlowWalkerAttack>())
            {
                foreach (HurtCollider collider in impact.GetComponentsInChildren<HurtCollider>(true))
                {
                    TagAttack(collider, user, AttackKind.ShopWeapon);
                }
            }
            return impact;
        }
    }

    private sealed class HolyThread
    {
        internal LineRenderer Core, Glow;
        /// <summary>
        /// Each thread has a fixed buffer of 36 positions shared by its two line renderers.
        /// </summary>
        internal readonly Vector3[] Points = new Vector3[36];
    }

    /// <summary>
    /// One link per healer and target. It has five flash renderers, three threads and three float
    /// fields for its timing.
    /// </summary>
    private sealed class HolyLink
    {
        internal PlayerAvatar Healer, Target;
        internal GameObject Root;
        internal HolyAura Aura;
        internal HolyParticles Particles;
        internal MeshRenderer Source, Contact;
        internal Light Light;
        internal MeshRenderer[] Flashes = new MeshRenderer[5];
        internal HolyThread[] Threads = new HolyThread[3];
        internal float Began, Until, NextSpark;
    }

    private static partial class StealthCaptureRelease
    {
        /// <summary>
        /// Builds an open-instance delegate for a method looked up by name on T, so it is called
        /// with the target object as its only argument.
        /// </summary>
        private static Action<T> NativeAction<T>(string name) =>
            AccessTools.MethodDelegate<Action<T>>(AccessTools.Method(typeof(T), name), null, true);

        /// <summary>
        /// True when the grabbed item is the PlayerTumble body belonging to the given player.
        /// </summary>
        private static bool SameBody(PhysGrabObject item, PlayerAvatar player) =>
            item && item.TryGetComponent(out PlayerTumble tumble) && TumblePlayer(tumble) == player;

        /// <summary>
        /// Returns null when the floater has no animator, so callers must test the result before
        /// using it.
        /// </summary>
        private static FloaterAttackLogic LiftFor(EnemyFloater floater)
        {
            EnemyFloaterAnim anim = FloaterAnimator(floater);
            return anim ? FloaterAttack(anim) : null;
        }

        /// <summary>
        /// These four states count as holding a victim. Any other mouth state is treated as a
        /// non-capture state in Release.
        /// </summary>
        private static bool MouthCaptureState(EnemySlowMouth.State state) => state switch
        {
            EnemySlowMouth.State.TargetCharge or EnemySlowMouth.State.Attach
                or EnemySlowMouth.State.AttachIdle or EnemySlowMouth.State.Drain => true,
            _ => false,
        };

        /// <summary>
        /// In AttachIdle with an active attaching component, the victim comes from that component.
        /// Otherwise it is the mouth's target.
        /// </summary>
        private static PlayerAvatar MouthVictim(EnemySlowMouth mouth)
        {
            EnemySlowMouthAttaching attaching = MouthAttaching(mouth);
            return mouth.currentState == EnemySlowMouth.State.AttachIdle && attaching
                   && AttachingActive(attaching)
                ? AttachingVictim(attaching) : MouthTarget(mouth);
        }

        /// <summary>
        /// Returns a player only when the tongue type reads 1 and the tongue command is nonzero.
        /// The player is looked up by the tongue's Photon view id.
        /// </summary>
        private static PlayerAvatar TongueVictim(EnemySnatcher snatcher)
        {
            if (Convert.ToInt32(TongueType.GetValue(snatcher)) != 1
                || Convert.ToInt32(TongueCommand.GetValue(snatcher)) == 0)
            {
                return null;
            }
            return SemiFunc.PlayerAvatarGetFromPhotonID(TongueView(snatcher));
        }

        /// <summary>
        /// Each grabbing component the enemy has is checked in turn. A broadcast goes out at most
        /// once, and only if at least one of them involved the player.
        /// </summary>
        internal static void Release(Enemy enemy, PlayerAvatar player)
        {
            if (!StealthCanRelease(enemy, player)) return;
            // An Oogly is handed entirely to StealthOoglyTracking, and none of the other checks or
            // the broadcast run.
            if (enemy.TryGetComponent(out EnemyOogly oogly))
            {
                StealthOoglyTracking.DropTarget(oogly, enemy, player);
                return;
            }
            bool changed = false;
            if (enemy.TryGetComponent(out EnemyHidden hidden) && HiddenTarget(hidden) == player)
            {
                EnemyHidden.State state = hidden.currentState;
                // Holding states move to PlayerRelease and approach states go to Idle. Any other
                // state is left as is but still counts as changed.
                if (state is EnemyHidden.State.PlayerPickup or EnemyHidden.State.PlayerMove
                         or EnemyHidden.State.PlayerReleaseWait)
                    HiddenState(hidden, EnemyHidden.State.PlayerRelease);
                else if (state is EnemyHidden.State.PlayerNotice or EnemyHidden.State.PlayerGoTo)
                    HiddenState(hidden, EnemyHidden.State.Idle);
                changed = true;
            }
            // A pending grab only counts as changed. The state is reset only when the player is
            // the actual target.
            if (enemy.TryGetComponent(out EnemyTick tick)
                && (TickTarget(tick) == player || TickPending(tick) == player))
            {
                if (TickTarget(tick) == player)
                {
                    if (tick.currentState is EnemyTick.State.PlayerGrabStart
                        or EnemyTick.State.PlayerGrab or EnemyTick.State.PlayerGrabEnd)
                        TickState(tick, EnemyTick.State.Lost);
                    else if (tick.currentState == EnemyTick.State.Wait)
                        TickState(tick, EnemyTick.State.Idle);
                }
                changed = true;
            }
            if (enemy.TryGetComponent(out EnemyFloater floater))
            {
                FloaterAttackLogic lift = LiftFor(floater);
                bool held = lift && (LiftPlayers(lift).Contains(player)
                                     || LiftObjects(lift).Exists(item => SameBody(item, player)));
                if (FloaterTarget(floater) == player || held)
                {
                    bool others = lift && (LiftPlayers(lift).Exists(other => other && other != player)
                                           || LiftObjects(lift).Exists(item => item && !SameBody(item, player)));
                    // The floater falls back to Searching only if it targeted this player and its
                    // lift holds no other player or object, so anyone else it carries stays
                    // caught.
                    if (FloaterTarget(floater) == player && !others && floater.currentState is
                            EnemyFloater.State.TargetCharging or EnemyFloater.State.TargetCharged
                            or EnemyFloater.State.FlyTowards or EnemyFloater.State.TargetArrived
                            or EnemyFloater.State.Attacking or EnemyFloater.State.Attacked)
                        FloaterState(floater, EnemyFloater.State.Searching);
                    changed = true;
                }
            }
            if (enemy.TryGetComponent(out EnemySlowMouth mouth) && MouthVictim(mouth) == player)
            {
                if (MouthCaptureState(mouth.currentState))
                {
                    // A capture is kept only when the MouthReleases entry belongs to this player
                    // and names the same attaching component. Otherwise the mouth is sent to
                    // Return.
                    bool ownered = MouthReleases.TryGetValue(mouth, out MouthRelease owner) && owner.Player == player;
                    EnemySlowMouthAttaching attaching = MouthAttaching(mouth);
                    if (!ownered || attaching && owner.Attaching != attaching)
                    {
                        MouthState(mouth, EnemySlowMouth.State.Return);
                        changed = true;
                    }
                }
                else
                {
                    // Outside capture states, Sinking, Sunk and Stunned go to Idle. Every
                    // non-capture case still counts as changed.
                    if (mouth.currentState is EnemySlowMouth.State.Sinking or EnemySlowMouth.State.Sunk
                        or EnemySlowMouth.State.Stunned)
                        MouthState(mouth, EnemySlowMouth.State.Idle);
                    changed = true;
                }
            }
            // The |= keeps any change already made by an earlier component when the snatcher
            // reports none.
            if (enemy.TryGetComponent(out EnemySnatcher snatcher))
                changed |= ReleaseSnatcher(snatcher, player);
            if (changed) PublishStealthRelease(enemy, player);
        }

        /// <summary>
        /// Returns false without changing anything when another player occupies the tongue, the
        /// mount or the eject, or when this player is not involved at all.
        /// </summary>
        private static bool ReleaseSnatcher(EnemySnatcher snatcher, PlayerAvatar player)
        {
            PlayerAvatar tongue = TongueVictim(snatcher);
            SemiMounting seat = SnatcherMount(snatcher);
            PlayerAvatar mount = seat ? seat.Driver() : null;
            PlayerAvatar eject = SnatcherEject(snatcher);
            if ((tongue && tongue != player) || (mount && mount != player)
                || (eject && eject != player)) return false;
            if (tongue != player && mount != player && eject != player
                && SnatcherTarget(snatcher) != player) return false;
            // With nobody held, a tongue type of 2 or 3 with a nonzero command also aborts the
            // release.
            bool clear = !tongue && !mount && !eject;
            if (clear)
            {
                int tongueType = Convert.ToInt32(TongueType.GetValue(snatcher));
                clear = tongueType is 2 or 3;
            }
            if (clear && Convert.ToInt32(TongueCommand.GetValue(snatcher)) != 0) return false;

            // The hold and both fling motions are stopped before the tongue RPC with
            // NoTongueTarget clears the target on every client.
            if (tongue == player)
            {
                StopHold(snatcher);
                StopFlingRotation(snatcher);
                StopFlingWave(snatcher);
                SendTongue.Invoke(snatcher, new object[] { NoTongueTarget, 0, Vector3.zero });
            }
            if (mount == player) Dismount(snatcher, false);
            if (eject == player) StopEject(snatcher);
            if (SnatcherTarget(snatcher) == player) SetSnatcherTarget(snatcher, null);

            // Example: a player riding the mount passes the checks, is dismounted, and a Mounted
            // state drops to Idle. States outside this list keep running.
            EnemySnatcher.State state = snatcher.currentState;
            bool handoff = state switch
            {
                EnemySnatcher.State.RotationHold or EnemySnatcher.State.RotationHoldEnd
                    or EnemySnatcher.State.FlyHold or EnemySnatcher.State.FlyHoldEnd
                    or EnemySnatcher.State.TongueEat or EnemySnatcher.State.Throw1
                    or EnemySnatcher.State.Throw2 or EnemySnatcher.State.FlingWave
                    or EnemySnatcher.State.FlingWaveEnd or EnemySnatcher.State.FlingRotation
                    or EnemySnatcher.State.FlingRotationEnd or EnemySnatcher.State.Chase
                    or EnemySnatcher.State.Mounted or EnemySnatcher.State.JumpStart
                    or EnemySnatcher.State.JumpIdle or EnemySnatcher.State.JumpEnd
                    or EnemySnatcher.State.Eject or EnemySnatcher.State.EjectEnd => true,
                _ => false,
            };
            if (handoff) SnatcherState(snatcher, EnemySnatcher.State.Idle);
            return true;
        }
    }
}
