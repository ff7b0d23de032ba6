using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Photon.Realtime;
using UnityEngine;

namespace RepoClassMod;

public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
{
	private static partial class StealthMeleeRelease
	{
		/// <summary>
		/// Stops horizontal travel and spin while keeping vertical velocity, so the body still
		/// falls or settles; for example, a velocity of (4, -2, 3) becomes (0, -2, 0). Kinematic
		/// bodies are left alone because their motion is not driven by velocity.
		/// </summary>
		private static void StopChargeMotion(Enemy enemy)
		{
			EnemyRigidbody body = MonsterBody(enemy);
			if (!body) return;
			Rigidbody rigidbody = MonsterRigidbody(body);
			// Both the plain null check and Unity's implicit bool are used, so a reference to a
			// destroyed Rigidbody is also skipped.
			if (rigidbody == null || !rigidbody || rigidbody.isKinematic) return;
			rigidbody.linearVelocity = new Vector3(0f, rigidbody.linearVelocity.y, 0f);
			rigidbody.angularVelocity = Vector3.zero;
		}

		private static void CloseBodyWindows(Enemy enemy)
		{
			// The entry is created with the current CombatStamp only on the first call for this
			// enemy. Later calls reuse it and keep its original stamp, even if CombatStamp has
			// changed since.
			ClosedBodyWindows windows = BodyWindows.GetValue(enemy, _ => new ClosedBodyWindows(CombatStamp));
			EnemyParent parent = HearingEnemyParent(enemy);
			if (!parent) return;
			foreach (HurtCollider hurt in parent.GetComponentsInChildren<HurtCollider>(true))
			{
				// Suction colliders belonging to SlowWalkerAttack are skipped. So are hurt
				// colliders on grabbable objects, unless that object is the enemy's own rigidbody
				// body.
				if (!hurt || hurt.GetComponentInParent<SlowWalkerAttack>()) continue;
				PhysGrabObject item = hurt.GetComponentInParent<PhysGrabObject>();
				if (item && !item.GetComponent<EnemyRigidbody>()) continue;
				// AttackCollider is tried first and the HurtCollider's own Collider is the
				// fallback. Only trigger colliders are closed, so solid collision shapes keep
				// working.
				Collider collider = AttackCollider(hurt);
				if (!collider) collider = hurt.GetComponent<Collider>();
				if (!collider || !collider.isTrigger) continue;
				// Each collider's enabled state is recorded only once. On a second close, the
				// (collider, false) left by the first close would otherwise overwrite the real
				// (collider, true) that RearmBodyWindows must restore.
				if (!windows.Colliders.Exists(entry => entry.Item1 == collider))
					windows.Colliders.Add(new ValueTuple<Collider, bool>(collider, collider.enabled));
				collider.enabled = false;
			}
		}

		private static void RearmBodyWindows(Enemy enemy, MonoBehaviour controller)
		{
			// This runs from the Update prefix every frame, so enemies that were never closed
			// return here at almost no cost.
			if (!BodyWindows.TryGetValue(enemy, out ClosedBodyWindows windows)) return;
			// A controller still in its Spawn state counts as spawning. Controller types not
			// listed never do.
			bool spawning = controller switch
			{
				EnemyRunner runner => runner.currentState == EnemyRunner.State.Spawn,
				EnemyRobe robe => robe.currentState == EnemyRobe.State.Spawn,
				EnemyAnimal animal => animal.currentState == EnemyAnimal.State.Spawn,
				EnemyTumbler tumbler => tumbler.currentState == EnemyTumbler.State.Spawn,
				EnemySlowWalker slow => slow.currentState == EnemySlowWalker.State.Spawn,
				EnemyTricycle bella => bella.currentState == EnemyTricycle.State.Spawn,
				_ => false
			};
			// Attacking requires both a live target and a state listed in OffensiveState. A target
			// alone, or an attack state with no target, does not reopen the windows.
			bool attacking = Target(controller) && OffensiveState(controller);
			// While the stamp is current and the enemy is neither spawning, attacking a world
			// obstacle nor attacking a target, the windows stay closed.
			if (windows.Stamp == CombatStamp && !spawning && !WorldObstacleAttack(controller) && !attacking)
			{
				// Colliders are disabled again each frame because the controller's own code may
				// re-enable them between frames.
				foreach (ValueTuple<Collider, bool> entry in windows.Colliders)
				{
					Collider collider = entry.Item1;
					if (collider) collider.enabled = false;
				}
				return;
			}
			// In any other case, such as a new stamp, a spawn, an obstacle attack or a real
			// attack, each collider gets back the enabled state it had before the first close.
			foreach (ValueTuple<Collider, bool> entry in windows.Colliders)
			{
				Collider collider = entry.Item1;
				bool wasEnabled = entry.Item2;
				if (collider) collider.enabled = wasEnabled;
			}
			// Dropping the entry lets the next CloseBodyWindows record fresh enabled states under
			// the then-current stamp.
			BodyWindows.Remove(enemy);
		}

		/// <summary>
		/// The named field on the component is read by reflection as an int Animator parameter
		/// hash. Nothing happens if the field is absent, is not an int, or the component has no
		/// Animator.
		/// </summary>
		private static void SetAnimBool(Component animation, string field, bool value)
		{
			if (!animation) return;
			Animator animator = animation.GetComponent<Animator>();
			FieldInfo hash = AccessTools.Field(animation.GetType(), field);
			if (animator && hash?.GetValue(animation) is int id) animator.SetBool(id, value);
		}

		private static void ResetAnimTrigger(Component animation, string field)
		{
			if (!animation) return;
			Animator animator = animation.GetComponent<Animator>();
			FieldInfo hash = AccessTools.Field(animation.GetType(), field);
			if (animator && hash?.GetValue(animation) is int id) animator.ResetTrigger(id);
		}

		/// <summary>
		/// Clears both pending attack impulse flags on the robe controller and cancels any queued
		/// attack triggers on its animator. This stops an attack that was already requested from
		/// playing out.
		/// </summary>
		private static void ClearRobePending(EnemyRobe robe)
		{
			RobeAttack(robe) = false;
			RobeUnderAttack(robe) = false;
			// robeAnim may be unset. In that case only the controller flags are cleared.
			Animator animator = robe.robeAnim ? robe.robeAnim.GetComponent<Animator>() : null;
			if (animator)
			{
				animator.ResetTrigger("attack");
				animator.ResetTrigger("LookUnderAttack");
			}
		}

		/// <summary>
		/// Every queued attack impulse flag on the slow walker animation component is set to false
		/// through reflection, and its three attack triggers are reset. Together these stop a
		/// delayed strike that had already been requested.
		/// </summary>
		private static void ClearSlowPending(EnemySlowWalkerAnim animation)
		{
			if (!animation) return;
			foreach (string impulse in new[] { "delayAttackImpulse", "attackImpulse", "chargeAttackImpulse", "lookUnderAttackImpulse", "stuckAttackImpulse" })
				AccessTools.Field(typeof(EnemySlowWalkerAnim), impulse).SetValue(animation, false);
			ResetAnimTrigger(animation, "animAttack");
			ResetAnimTrigger(animation, "animLookUnderAttack");
			ResetAnimTrigger(animation, "animStuckAttack");
		}

		/// <summary>
		/// Returns null when the slow walker has no animator, so HasSuctionVictim and
		/// RemoveSuctionVictim treat it as holding nobody.
		/// </summary>
		private static SlowWalkerAttack AttackFor(EnemySlowWalker slow) =>
			slow.animator ? SlowAttack(slow.animator) : null;

		/// <summary>
		/// A grabbed object belongs to the player when a PlayerTumble above it in the hierarchy
		/// resolves to that same player.
		/// </summary>
		private static bool BodyBelongsTo(PhysGrabObject item, PlayerAvatar player)
		{
			PlayerTumble tumble = item.GetComponentInParent<PlayerTumble>();
			return tumble && TumblePlayer(tumble) == player;
		}

		/// <summary>
		/// The player counts as captured if they appear in either suction list: directly as a
		/// PlayerTumble, or as a grab object under their tumble body.
		/// </summary>
		private static bool HasSuctionVictim(SlowWalkerAttack attack, PlayerAvatar player) =>
			attack && (SuctionPlayers(attack).Exists(body => body && TumblePlayer(body) == player)
				|| SuctionObjects(attack).Exists(item => item && BodyBelongsTo(item, player)));

		/// <summary>
		/// Both suction lists are filtered. Destroyed or null entries stay in the lists, because
		/// each predicate requires a live element before it can match.
		/// </summary>
		private static void RemoveSuctionVictim(SlowWalkerAttack attack, PlayerAvatar player)
		{
			if (!attack) return;
			SuctionPlayers(attack).RemoveAll(body => body && TumblePlayer(body) == player);
			SuctionObjects(attack).RemoveAll(item => item && BodyBelongsTo(item, player));
		}

		/// <summary>
		/// Lists the states in which each melee controller is actively striking. A tumbler counts
		/// as offensive only while tumbling, and unknown controller types never do.
		/// </summary>
		private static bool OffensiveState(MonoBehaviour controller) => controller switch
		{
			EnemyRunner runner => runner.currentState is EnemyRunner.State.AttackPlayer or EnemyRunner.State.AttackPlayerOver
				or EnemyRunner.State.LookUnderAttack or EnemyRunner.State.StuckAttack,
			EnemyRobe robe => robe.currentState is EnemyRobe.State.LookUnderAttack or EnemyRobe.State.Attack or EnemyRobe.State.StuckAttack,
			EnemyAnimal animal => animal.currentState == EnemyAnimal.State.Attack,
			EnemyTumbler tumbler => tumbler.currentState == EnemyTumbler.State.Tumble,
			EnemySlowWalker slow => slow.currentState is EnemySlowWalker.State.Attack or EnemySlowWalker.State.StuckAttack
				or EnemySlowWalker.State.LookUnderAttack,
			EnemyTricycle bella => bella.currentState is EnemyTricycle.State.AttackStart or EnemyTricycle.State.Attack
				or EnemyTricycle.State.AttackEnd or EnemyTricycle.State.StuckAttack or EnemyTricycle.State.BlockedAttack,
			_ => false
		};

		/// <summary>
		/// True only when a cancellation is recorded for this enemy under the current stamp, and
		/// the controller is neither attacking a world obstacle nor striking a live target. The
		/// Harmony prefixes below use it to suppress delayed attacks.
		/// </summary>
		private static bool PendingWasCancelled(Enemy enemy, MonoBehaviour controller) =>
			enemy && controller && Cancelled.TryGetValue(enemy, out CancelledVictim victim) && victim.Stamp == CombatStamp
				&& !WorldObstacleAttack(controller) && (!Target(controller) || !OffensiveState(controller));

		internal static bool BlocksRetiredMeleeHit(Enemy enemy)
		{
			// With no cancellation under the current stamp, nothing is blocked.
			if (!enemy || !Cancelled.TryGetValue(enemy, out CancelledVictim victim) || victim.Stamp != CombatStamp) return false;
			foreach (MonoBehaviour controller in enemy.GetComponents<MonoBehaviour>())
			{
				PlayerAvatar target = Target(controller);
				// A controller aimed at a different player is skipped, so hits on a new target are
				// never blocked by the old victim's record.
				if (target && target != victim.Player) continue;
				bool melee = controller is EnemyRunner or EnemyRobe or EnemyAnimal or EnemyTumbler or EnemySlowWalker or EnemyTricycle;
				// The first melee controller with no target decides the result. It blocks the hit
				// unless that controller is attacking a world obstacle.
				if (melee && !target) return !WorldObstacleAttack(controller);
				// A melee controller still aimed at the victim but no longer in an attack state
				// blocks the hit. One that is actively attacking falls through, and if no
				// controller decides, the hit is allowed.
				if (melee && !OffensiveState(controller)) return true;
			}
			return false;
		}

		private static void ReleaseCapturedPlayers(SlowWalkerAttack attack)
		{
			if (!attack.enemy) return;
			// Players are gathered into a set so that Release is called only once per player, even
			// if both their tumble body and a grabbed piece of it are in the lists.
			var players = new HashSet<PlayerAvatar>();
			foreach (PlayerTumble body in SuctionPlayers(attack))
			{
				if (!body) continue;
				PlayerAvatar player = TumblePlayer(body);
				if (player) players.Add(player);
			}
			foreach (PhysGrabObject item in SuctionObjects(attack))
			{
				if (!item) continue;
				// Grab objects count only when they sit under a PlayerTumble. Ordinary items in
				// the suction are ignored.
				PlayerTumble tumble = item.GetComponentInParent<PlayerTumble>();
				if (!tumble) continue;
				PlayerAvatar player = TumblePlayer(tumble);
				if (player) players.Add(player);
			}
			foreach (PlayerAvatar player in players)
				Release(attack.enemy, player);
		}

		/// <summary>
		/// Pairs the player whose attack was cancelled with the CombatStamp in force at that time.
		/// Readers ignore the entry once the stamp no longer matches.
		/// </summary>
		private sealed class CancelledVictim
		{
			internal readonly PlayerAvatar Player;
			internal readonly string Stamp;
			internal CancelledVictim(PlayerAvatar player, string stamp) { Player = player; Stamp = stamp; }
		}
		/// <summary>
		/// Holds every closed trigger collider with the enabled state it had when first closed,
		/// stamped with the CombatStamp at creation.
		/// </summary>
		private sealed class ClosedBodyWindows
		{
			internal readonly string Stamp;
			internal readonly List<ValueTuple<Collider, bool>> Colliders;
			internal ClosedBodyWindows(string stamp) { Stamp = stamp; Colliders = new List<ValueTuple<Collider, bool>>(); }
		}
		/// <summary>
		/// The weak table keys state by enemy without keeping the enemy alive, so an entry goes
		/// away with its enemy.
		/// </summary>
		private static readonly ConditionalWeakTable<Enemy, CancelledVictim> Cancelled
			= new ConditionalWeakTable<Enemy, CancelledVictim>();
		private static readonly ConditionalWeakTable<Enemy, ClosedBodyWindows> BodyWindows
			= new ConditionalWeakTable<Enemy, ClosedBodyWindows>();
		private static readonly AccessTools.FieldRef<EnemyRunner, PlayerAvatar> RunnerTarget = AccessTools.FieldRefAccess<EnemyRunner, PlayerAvatar>("targetPlayer");
		private static readonly AccessTools.FieldRef<EnemyRobe, PlayerAvatar> RobeTarget = AccessTools.FieldRefAccess<EnemyRobe, PlayerAvatar>("targetPlayer");
		private static readonly AccessTools.FieldRef<EnemyAnimal, PlayerAvatar> AnimalTarget = AccessTools.FieldRefAccess<EnemyAnimal, PlayerAvatar>("playerTarget");
		private static readonly AccessTools.FieldRef<EnemyTumbler, PlayerAvatar> TumblerTarget = AccessTools.FieldRefAccess<EnemyTumbler, PlayerAvatar>("targetPlayer");
		private static readonly AccessTools.FieldRef<EnemySlowWalker, PlayerAvatar> SlowTarget = AccessTools.FieldRefAccess<EnemySlowWalker, PlayerAvatar>("targetPlayer");
		private static readonly AccessTools.FieldRef<EnemyTricycle, PlayerAvatar> BellaTarget = AccessTools.FieldRefAccess<EnemyTricycle, PlayerAvatar>("playerTarget");
		/// <summary>
		/// This is the tricycle's second player reference, alongside BellaBlocked and
		/// BellaBlockTime.
		/// </summary>
		private static readonly AccessTools.FieldRef<EnemyTricycle, PlayerAvatar> BellaBlocker = AccessTools.FieldRefAccess<EnemyTricycle, PlayerAvatar>("isBlockedByPlayerAvatar");
		private static readonly AccessTools.FieldRef<EnemyTricycle, bool> BellaBlocked = AccessTools.FieldRefAccess<EnemyTricycle, bool>("isBlockedByPlayer");
		private static readonly AccessTools.FieldRef<EnemyTricycle, float> BellaBlockTime = AccessTools.FieldRefAccess<EnemyTricycle, float>("isBlockedByPlayerCheckLast");
		private static readonly AccessTools.FieldRef<EnemyTricycle, bool> BellaRetry = AccessTools.FieldRefAccess<EnemyTricycle, bool>("shouldRetryDestination");
		private static readonly AccessTools.FieldRef<EnemyTricycle, float> BellaVisualTimer = AccessTools.FieldRefAccess<EnemyTricycle, float>("attackVisualsTimer");
		private static readonly AccessTools.FieldRef<EnemyTricycle, float> BellaAttackTimer = AccessTools.FieldRefAccess<EnemyTricycle, float>("attackTimer");
		private static readonly AccessTools.FieldRef<EnemyTricycle, Transform> BellaHurt = AccessTools.FieldRefAccess<EnemyTricycle, Transform>("hurtColliderTransform");
		private static readonly AccessTools.FieldRef<EnemyRobe, float> RobeChase = AccessTools.FieldRefAccess<EnemyRobe, float>("chaseTimer");
		private static readonly AccessTools.FieldRef<EnemyRobe, bool> RobeOnScreen = AccessTools.FieldRefAccess<EnemyRobe, bool>("isOnScreen");
		private static readonly AccessTools.FieldRef<EnemyRobe, bool> RobeAttack = AccessTools.FieldRefAccess<EnemyRobe, bool>("attackImpulse");
		private static readonly AccessTools.FieldRef<EnemyRobe, bool> RobeUnderAttack = AccessTools.FieldRefAccess<EnemyRobe, bool>("lookUnderAttackImpulse");
		private static readonly AccessTools.FieldRef<EnemyAnimal, float> AnimalHavoc = AccessTools.FieldRefAccess<EnemyAnimal, float>("havocTimer");
		private static readonly AccessTools.FieldRef<EnemyRunner, float> RunnerHurtTimer = AccessTools.FieldRefAccess<EnemyRunner, float>("hurtColliderTimer");
		private static readonly AccessTools.FieldRef<EnemyTumbler, float> TumblerHurtTimer = AccessTools.FieldRefAccess<EnemyTumbler, float>("hurtColliderTimer");
		private static readonly AccessTools.FieldRef<EnemySlowWalkerAnim, SlowWalkerAttack> SlowAttack =
			AccessTools.FieldRefAccess<EnemySlowWalkerAnim, SlowWalkerAttack>("slowWalkerAttack");
		private static readonly AccessTools.FieldRef<SlowWalkerAttack, List<PlayerTumble>> SuctionPlayers =
			AccessTools.FieldRefAccess<SlowWalkerAttack, List<PlayerTumble>>("playerTumbles");
		private static readonly AccessTools.FieldRef<SlowWalkerAttack, List<PhysGrabObject>> SuctionObjects =
			AccessTools.FieldRefAccess<SlowWalkerAttack, List<PhysGrabObject>>("physGrabObjects");
		/// <summary>
		/// These are open-instance delegates to each controller's private state setter, called with
		/// virtual dispatch. The tricycle's setter is SetState rather than UpdateState.
		/// </summary>
		private static readonly Action<EnemyRunner, EnemyRunner.State> RunnerState =
			AccessTools.MethodDelegate<Action<EnemyRunner, EnemyRunner.State>>(AccessTools.Method(typeof(EnemyRunner), "UpdateState"), null, true);
		private static readonly Action<EnemyRobe, EnemyRobe.State> RobeState =
			AccessTools.MethodDelegate<Action<EnemyRobe, EnemyRobe.State>>(AccessTools.Method(typeof(EnemyRobe), "UpdateState"), null, true);
		private static readonly Action<EnemyAnimal, EnemyAnimal.State> AnimalState =
			AccessTools.MethodDelegate<Action<EnemyAnimal, EnemyAnimal.State>>(AccessTools.Method(typeof(EnemyAnimal), "UpdateState"), null, true);
		private static readonly Action<EnemyTumbler, EnemyTumbler.State> TumblerState =
			AccessTools.MethodDelegate<Action<EnemyTumbler, EnemyTumbler.State>>(AccessTools.Method(typeof(EnemyTumbler), "UpdateState"), null, true);
		private static readonly Action<EnemySlowWalker, EnemySlowWalker.State> SlowState =
			AccessTools.MethodDelegate<Action<EnemySlowWalker, EnemySlowWalker.State>>(AccessTools.Method(typeof(EnemySlowWalker), "UpdateState"), null, true);
		private static readonly Action<EnemyTricycle, EnemyTricycle.State> BellaState =
			AccessTools.MethodDelegate<Action<EnemyTricycle, EnemyTricycle.State>>(AccessTools.Method(typeof(EnemyTricycle), "SetState"), null, true);

		/// <summary>
		/// Runs before every Update of the six melee controllers and before the tricycle's
		/// FixedUpdate. It releases whichever players the controller currently references and then
		/// re-applies or restores the closed body windows.
		/// </summary>
		[HarmonyPatch]
		private static class TrackActualVictim
		{
			private static IEnumerable<MethodBase> TargetMethods()
			{
				yield return AccessTools.Method(typeof(EnemyRunner), "Update");
				yield return AccessTools.Method(typeof(EnemyRobe), "Update");
				yield return AccessTools.Method(typeof(EnemyAnimal), "Update");
				yield return AccessTools.Method(typeof(EnemyTumbler), "Update");
				yield return AccessTools.Method(typeof(EnemySlowWalker), "Update");
				yield return AccessTools.Method(typeof(EnemyTricycle), "Update");
				yield return AccessTools.Method(typeof(EnemyTricycle), "FixedUpdate");
			}
			/// <summary>
			/// Priority 800 places this prefix ahead of lower-priority prefixes on the same
			/// methods. The releases are therefore done before any of them run.
			/// </summary>
			[HarmonyPriority(800)]
			private static void Prefix(MonoBehaviour __instance, Enemy ___enemy)
			{
				PlayerAvatar target = Target(__instance);
				if (target) Release(___enemy, target);
				// Bella's blocker field is a second player reference on this
				// controller; it is released too when it is not the target.
				var bella = __instance as EnemyTricycle;
				if (bella != null)
				{
					PlayerAvatar blocker = BellaBlocker(bella);
					if (blocker && blocker != target) Release(___enemy, blocker);
				}
				// Re-arming comes after the releases, so it sees the controller's target as it
				// stands this frame.
				RearmBodyWindows(___enemy, __instance);
			}
		}

		[HarmonyPatch]
		private static class RobeDelayedImpulse
		{
			private static IEnumerable<MethodBase> TargetMethods()
			{
				yield return AccessTools.Method(typeof(EnemyRobe), "AttackImpulseRPC");
				yield return AccessTools.Method(typeof(EnemyRobe), "LookUnderAttackImpulseRPC");
			}
			/// <summary>
			/// Returning false skips the RPC, so an attack impulse that arrives after the
			/// cancellation is dropped.
			/// </summary>
			private static bool Prefix(EnemyRobe __instance, Enemy ___enemy) => !PendingWasCancelled(___enemy, __instance);
		}

		[HarmonyPatch(typeof(EnemyRobeAnim), "Update")]
		private static class RobePendingAnimation
		{
			private static void Prefix(EnemyRobe ___controller)
			{
				// The animation component reaches its Enemy through the controller. If the
				// controller has no Enemy, no cleanup is done.
				Enemy enemy = ___controller.GetComponent<Enemy>();
				// Clearing runs every animation frame while the cancellation holds, so impulses
				// set later in the same window are wiped as well.
				if (enemy && PendingWasCancelled(enemy, ___controller)) ClearRobePending(___controller);
			}
		}

		[HarmonyPatch(typeof(EnemySlowWalkerAnim), nameof(EnemySlowWalkerAnim.AttackStart))]
		private static class SlowWalkerDelayedStrike
		{
			private static bool Prefix(Enemy ___enemy)
			{
				// Without an EnemySlowWalker on the enemy, the original AttackStart runs
				// unchanged.
				EnemySlowWalker slow = ___enemy ? ___enemy.GetComponent<EnemySlowWalker>() : null;
				return !slow || !PendingWasCancelled(___enemy, slow);
			}
		}

		[HarmonyPatch(typeof(EnemySlowWalkerAnim), "Update")]
		private static class SlowWalkerPendingAnimation
		{
			private static void Prefix(EnemySlowWalkerAnim __instance, Enemy ___enemy)
			{
				EnemySlowWalker slow = ___enemy ? ___enemy.GetComponent<EnemySlowWalker>() : null;
				// This mirrors the robe cleanup: queued impulses and triggers are cleared each
				// frame while the cancellation is current.
				if (slow && PendingWasCancelled(___enemy, slow)) ClearSlowPending(__instance);
			}
		}

		/// <summary>
		/// Before the implosion acts on what the suction has caught, every captured player is
		/// released from this attack.
		/// </summary>
		[HarmonyPatch(typeof(SlowWalkerAttack), "StateImplosion")]
		private static class SlowWalkerCapturedForces
		{
			[HarmonyPriority(800)]
			private static void Prefix(SlowWalkerAttack __instance) => ReleaseCapturedPlayers(__instance);
		}

		/// <summary>
		/// Running as a postfix after each list refresh releases bodies that were newly pulled in,
		/// within the same update.
		/// </summary>
		[HarmonyPatch]
		private static class SlowWalkerNewCapturedBodies
		{
			private static IEnumerable<MethodBase> TargetMethods()
			{
				yield return AccessTools.Method(typeof(SlowWalkerAttack), "SuckInListUpdate");
				yield return AccessTools.Method(typeof(SlowWalkerAttack), "SuckInListPlayerUpdate");
			}
			private static void Postfix(SlowWalkerAttack __instance) => ReleaseCapturedPlayers(__instance);
		}
	}

	[HarmonyPatch]
	private static partial class StealthMiscRelease
	{
		/// <summary>
		/// Each of these twelve Update and FixedUpdate methods becomes a Harmony target of this
		/// patch class.
		/// </summary>
		private static IEnumerable<MethodBase> TargetMethods()
		{
			yield return AccessTools.Method(typeof(EnemyBang), "Update");
			yield return AccessTools.Method(typeof(EnemyGnome), "Update");
			yield return AccessTools.Method(typeof(EnemyGnome), "FixedUpdate");
			yield return AccessTools.Method(typeof(EnemyBangDirector), "Update");
			yield return AccessTools.Method(typeof(EnemyGnomeDirector), "Update");
			yield return AccessTools.Method(typeof(EnemyDuck), "Update");
			yield return AccessTools.Method(typeof(EnemyValuableThrower), "Update");
			yield return AccessTools.Method(typeof(EnemyValuableThrower), "FixedUpdate");
			yield return AccessTools.Method(typeof(EnemySpinny), "Update");
			yield return AccessTools.Method(typeof(EnemySpinny), "FixedUpdate");
			yield return AccessTools.Method(typeof(EnemyHeadController), "Update");
			yield return AccessTools.Method(typeof(EnemyVirus), "Update");
		}
	}
}
