/*
 * Harmony patches on the game's weapon, tumble, impact and enemy-health code tag hurt colliders
 * with an attacking player and an AttackKind, then hold that tag in the static currentAttack while
 * EnemyHealth.Hurt runs so the plugin can rescale damage. Gun, beam, melee, whip and headbutt
 * patches call TagAttack on their colliders. The EnemyHurt and impact prefixes turn a stored tag
 * or a held item into currentAttack. Their finalizers restore the previous value, so nested calls
 * unwind correctly. EnemyDamagePatch scales the base damage in a prefix and adds flat damage
 * through a transpiler. VfxEmissionSurface keeps a glow mesh aligned with its source renderer.
 */
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        sealed partial class VfxEmissionSurface
        {
            /// <summary>
            /// Reused buffers: Read refills them from Mesh on every call instead of allocating new
            /// lists.
            /// </summary>
            internal readonly List<Vector3> Positions = new List<Vector3>(); internal readonly List<Vector3> Normals = new List<Vector3>();
            internal readonly List<Color32> Colors = new List<Color32>();
            internal VfxEmissionSurface(Renderer source, MeshRenderer glow, Mesh mesh) { Source = source; Glow = glow; Mesh = mesh; }
            /// <summary>
            /// Pushes each vertex along its normal. For example, a vertex at (0,1,0) with normal
            /// (0,1,0) and offset 0.02 moves to (0,1.02,0). If the counts differ or the offset is
            /// zero, the mesh is left untouched.
            /// </summary>
            internal void Read(float offset)
            {
                Mesh.GetVertices(Positions); Mesh.GetNormals(Normals);
                if (Positions.Count != Normals.Count || offset == 0f) return;
                for (int i = 0; i < Positions.Count; i++) Positions[i] += Normals[i] * offset;
                Mesh.SetVertices(Positions);
            }
            /// <summary>
            /// The glow copies the source's world position, rotation and lossy scale. Mesh is
            /// rebuilt only when bake is true and the source is skinned. Otherwise it keeps
            /// whatever vertices it already holds.
            /// </summary>
            internal void UpdatePose(bool bake, float offset)
            {
                Transform source = Source.transform;
                Glow.transform.SetPositionAndRotation(source.position, source.rotation);
                Glow.transform.localScale = source.lossyScale;
                SkinnedMeshRenderer skinned = Source as SkinnedMeshRenderer;
                if (bake && skinned != null) { skinned.BakeMesh(Mesh); Read(offset); }
            }
        }
        sealed class AttackTag
        {
            internal PlayerAvatar Player;
            internal AttackKind Kind;
            /// <summary>
            /// EnemyDamagePatch checks this before recording enemy HP for the melee power-hit
            /// effect.
            /// </summary>
            internal bool IsMeleeWeapon => Kind == AttackKind.Melee || Kind == AttackKind.Whip;
            /// <summary>
            /// PhotonBeam, Headbutt and CartCannon are the kinds outside this set.
            /// </summary>
            internal bool IsCasterWeapon => IsMeleeWeapon || Kind == AttackKind.Gun ||
                Kind == AttackKind.Valuable || Kind == AttackKind.ShopWeapon || Kind == AttackKind.CasterWeapon;
        }
        [HarmonyLib.HarmonyPatch(typeof(ItemGun), "ShootRPC")]
        static class GunRangePatch
        {
            /// <summary>
            /// Runs only for master-validated RPCs. __state holds the original range only when it
            /// was scaled, for example 10 becomes 14 during the call. The finalizer then restores
            /// it even if ShootRPC throws.
            /// </summary>
            static void Prefix(ItemGun __instance, PhotonMessageInfo __0, out float? __state)
            {
                __state = null;
                ClassModPlugin plugin = Active;
                if (plugin == null || !plugin.CombatAvailable || !SemiFunc.MasterOnlyRPC(__0))
                    return;
                PlayerAvatar player = GunUser(__instance);
                if (player == null || !player) return;
                plugin.OnWeaponUse(player);
                if (plugin.RoleFor(player) == Role.RangedSupport)
                { __state = __instance.gunRange; __instance.gunRange *= 1.4f; }
            }
            static void Finalizer(ItemGun __instance, float? __state)
            { if (__state.HasValue) __instance.gunRange = __state.Value; }
        }
        [HarmonyLib.HarmonyPatch(typeof(ItemGun), "ShootBulletRPC")]
        static class BulletTagPatch
        {
            /// <summary>
            /// The collider's own damage player takes priority. The gun's user is used only when
            /// that lookup gives nothing.
            /// </summary>
            static void Postfix(ItemGun __instance, PhotonMessageInfo __4)
            {
                if (Active == null || !Active.CombatAvailable || !SemiFunc.MasterOnlyRPC(__4)) return;
                HurtCollider hit = BulletCollider(__instance); if (!hit) return;
                PlayerAvatar player = DamagePlayer(hit); if (!player) player = GunUser(__instance);
                if (player) TagAttack(hit, player, AttackKind.Gun);
            }
        }
        [HarmonyLib.HarmonyPatch(typeof(ItemGunLaser), "OnStateShootStart")]
        static class PhotonBeamTagPatch
        {
            /// <summary>
            /// The beam is tagged even with no known user. ColliderAttackPatch may later replace
            /// the null player with the collider's damage player.
            /// </summary>
            static void Postfix(ItemGunLaser __instance, ItemGun ___itemGun)
            {
                SemiLaser beam = __instance.semiLaser;
                if (Active?.CombatAvailable != true || !beam) return;
                HurtCollider hit = LaserCollider(beam);
                if (hit) TagAttack(hit, ___itemGun ? GunUser(___itemGun) : null, AttackKind.PhotonBeam);
            }
        }
        [HarmonyLib.HarmonyPatch(typeof(ItemMelee), "StateSwinging")]
        static class MeleeTagPatch
        {
            /// <summary>
            /// Tags the swing collider before recording weapon use. Use is recorded even when no
            /// melee collider is found.
            /// </summary>
            static void Prefix(ItemMelee __instance)
            {
                ClassModPlugin plugin = Active; if (plugin == null || !plugin.CombatAvailable) return;
                PlayerAvatar user = HeldBy(__instance.GetComponentInParent<PhysGrabObject>()); if (!user) return;
                HurtCollider hit = MeleeCollider(__instance); if (hit) TagAttack(hit, user, AttackKind.Melee);
                plugin.OnWeaponUse(user);
            }
        }
        [HarmonyLib.HarmonyPatch(typeof(ItemMeleeWhip), "CrackImpactPlay")]
        static class WhipTagPatch
        {
            /// <summary>
            /// ___holder is the whip's private holder field, injected by Harmony.
            /// </summary>
            static void Prefix(ItemMeleeWhip __instance, PlayerAvatar ___holder)
            {
                HurtCollider hit = __instance.crackHurtCollider;
                if (Active?.CombatAvailable == true && hit) TagAttack(hit, ___holder, AttackKind.Whip);
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(PlayerTumble), "Update")]
        static class HeadbuttTagPatch
        {
            /// <summary>
            /// Runs every tumble frame, so the headbutt collider's tag is refreshed for as long as
            /// a player is found.
            /// </summary>
            static void Postfix(PlayerTumble __instance)
            {
                if (Active?.CombatAvailable == true && __instance.hurtCollider)
                {
                    PlayerAvatar player = TumblePlayer(__instance);
                    if (player != null && player) TagAttack(__instance.hurtCollider, player, AttackKind.Headbutt);
                }
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(HurtCollider), "EnemyHurt")]
        static class ColliderAttackPatch
        {
            /// <summary>
            /// Saves the outer currentAttack and clears it, so an untagged collider never inherits
            /// a stale tag. Valuable, ShopWeapon and CasterWeapon keep their tagged player. Other
            /// kinds prefer the override and then the collider's damage player. A differing player
            /// gets a fresh AttackTag, leaving the stored one unchanged.
            /// </summary>
            static void Prefix(HurtCollider __instance, out AttackTag __state)
            {
                __state = currentAttack; currentAttack = null;
                if (Active?.CombatAvailable != true) return;
                TagUnclassifiedCasterWeaponCollider(__instance);
                if (!AttackTags.TryGetValue(__instance, out AttackTag tag)) return;
                bool thrownOrCaster = tag.Kind == AttackKind.Valuable || tag.Kind == AttackKind.ShopWeapon || tag.Kind == AttackKind.CasterWeapon;
                PlayerAvatar damagePlayer = thrownOrCaster ? tag.Player : DamagePlayerOverride(__instance);
                if (!damagePlayer) damagePlayer = DamagePlayer(__instance);
                currentAttack = damagePlayer && damagePlayer != tag.Player ? new AttackTag { Player = damagePlayer, Kind = tag.Kind } : tag;
            }
            static void Finalizer(AttackTag __state) { currentAttack = __state; }
        }

        [HarmonyLib.HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay")]
        static class ValuableImpactPatch
        {
            /// <summary>
            /// A valuable held by any player counts as a Valuable attack. Other physical caster
            /// weapons count only when their user's role is Caster.
            /// </summary>
            static void Prefix(PhysGrabObjectImpactDetector __instance, out AttackTag __state)
            {
                __state = currentAttack; currentAttack = null;
                if (Active?.CombatAvailable != true) return;
                PhysGrabObject item = ImpactObject(__instance); if (!item) return;
                if (item.GetComponent<ValuableObject>())
                {
                    PlayerAvatar player = HeldBy(item);
                    if (player != null && player) currentAttack = new AttackTag { Player = player, Kind = AttackKind.Valuable };
                    return;
                }
                if (TryCasterPhysicalWeaponKind(item, out AttackKind kind))
                {
                    PlayerAvatar player = CasterPhysicalWeaponUser(item);
                    if (player != null && player && Active?.RoleFor(player) == Role.Caster)
                        currentAttack = new AttackTag { Player = player, Kind = kind };
                }
            }
            static void Finalizer(AttackTag __state) { currentAttack = __state; }
        }

        [HarmonyLib.HarmonyPatch(typeof(EnemyHealth), "Hurt")]
        static class EnemyDamagePatch
        {
            /// <summary>
            /// __state keeps the outer flatDamage so a nested Hurt cannot lose it. Scaling is
            /// skipped for non-authority, tank reflection, missing tag, player or enemy, and a
            /// Caster hitting spellDamageTarget.
            /// </summary>
            static void Prefix(EnemyHealth __instance, ref int __0,
                out (int Flat, int? Before, int Player) __state)
            {
                __state = (flatDamage, null, 0); flatDamage = 0;
                ClassModPlugin plugin = Active;
                if (plugin == null || !plugin.CombatAvailable || !plugin.IsAuthority || IsTankReflection) return;
                AttackTag tag = currentAttack;
                if (tag == null || !tag.Player) return;
                Enemy target = HealthEnemy(__instance);
                if (target == null || !target) return;
                if (plugin.RoleFor(tag.Player) == Role.Caster && ReferenceEquals(__instance, spellDamageTarget))
                    return;
                // HP is recorded only for melee-weapon hits by a Melee-role player whose skill
                // window is still open.
                if (tag.IsMeleeWeapon)
                {
                    CombatState state = plugin.GetState(plugin.Actor(tag.Player));
                    if (state != null && state.Role == Role.Melee && plugin.Now < state.SkillUntil)
                    { __state.Before = MonsterHp(__instance); __state.Player = plugin.Actor(tag.Player); }
                }
                // Returns the scaled base damage. It also sets flatDamage, which the injected
                // AddFlat adds at the subtraction.
                __0 = plugin.DamageMultiplier(__0, target, tag, out flatDamage);
            }
            static void Postfix(EnemyHealth __instance, (int Flat, int? Before, int Player) __state)
            {
                // The effect fires only when HP actually dropped during this call.
                if (__state.Before.HasValue && MonsterHp(__instance) < __state.Before.Value) Active?.PublishClassEffect(ClassEffect.MeleePowerHit, __instance.transform.position, ownerActor: __state.Player);
            }
            /// <summary>
            /// Finds the first store into healthCurrent and requires conv.i4 and sub just before
            /// it. It inserts ldarg.0 and a call to AddFlat ahead of the sub. The stack is then
            /// healthCurrent, damage, this, and the value subtracted becomes AddFlat(damage, this).
            /// Labels and blocks move to the inserted ldarg.0, so branches that targeted the sub
            /// still run the call.
            /// </summary>
            static IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
                IEnumerable<HarmonyLib.CodeInstruction> instructions)
            {
                List<HarmonyLib.CodeInstruction> code = new List<HarmonyLib.CodeInstruction>(instructions);
                FieldInfo hp = HarmonyLib.AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
                int store = code.FindIndex(instruction => instruction.StoresField(hp));
                // If the expected shape is not found, throwing makes the patch fail instead of
                // injecting at the wrong spot.
                if (store < 2 || code[store - 1].opcode != System.Reflection.Emit.OpCodes.Sub ||
                    code[store - 2].opcode != System.Reflection.Emit.OpCodes.Conv_I4)
                    throw new InvalidOperationException("Could not locate the game's final monster damage.");
                HarmonyLib.CodeInstruction target = new HarmonyLib.CodeInstruction(
                    System.Reflection.Emit.OpCodes.Ldarg_0).MoveLabelsFrom(code[store - 1]).MoveBlocksFrom(code[store - 1]);
                code.InsertRange(store - 1, new[] { target,
                    HarmonyLib.CodeInstruction.Call(typeof(EnemyDamagePatch), nameof(AddFlat)) });
                return code;
            }
            /// <summary>
            /// For example, damage 20 with flatDamage 5 passes 25 to FinishTankReflectionDamage,
            /// whose result is what gets subtracted.
            /// </summary>
            static int AddFlat(int damage, EnemyHealth target) =>
                FinishTankReflectionDamage(damage + flatDamage, target);
            static void Finalizer((int Flat, int? Before, int Player) __state) { flatDamage = __state.Flat; }
        }
    }
}
