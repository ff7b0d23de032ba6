/*
 * Harmony patches that stop enemies from noticing players under Stealth. The patches cover vision
 * scans, on-screen gaze checks, noise from players and held objects, contact attacks, held-object
 * contact events and the player searches used by several enemies. Most transpilers swap one game
 * call for a static helper that takes the same stack arguments plus one extra value, such as the
 * instance, its enemy or its grab object. The helper forwards to the original call only when the
 * stealth predicates allow it. Prefixes either skip the original method or change its arguments.
 * On the authority, HeldObjectAggro records are refreshed each enemy Update and whenever a grab
 * ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace RepoClassMod;

public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
{
	private static partial class StealthCaptureRelease
	{
		[HarmonyPatch(typeof(EnemySlowMouth), "StateDetach")]
		private static class DetachWithoutNewTumble
		{
			/// <summary>
			/// Replaces the TumbleRequest call in StateDetach with RequestTumble. The stack already
			/// holds the tumble and its two bools, so pushing ldarg_0 adds the EnemySlowMouth as a
			/// fourth argument. Labels and exception blocks move onto the new first instruction so
			/// that branches into the old call still land on it.
			/// </summary>
			private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
			{
				MethodInfo tumble = AccessTools.Method(typeof(PlayerTumble), nameof(PlayerTumble.TumbleRequest));
				int replaced = 0;
				foreach (var instruction in instructions)
				{
					if (!instruction.Calls(tumble)) { yield return instruction; continue; }
					replaced++;
					yield return new CodeInstruction(OpCodes.Ldarg_0)
						.MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
					yield return CodeInstruction.Call(typeof(DetachWithoutNewTumble), nameof(RequestTumble));
				}
				// This check runs only after Harmony has drained the iterator. If the call appears
				// zero times or more than once, patching fails with this exception instead of
				// patching the wrong call or none.
				if (replaced != 1)
					throw new InvalidOperationException(
						"Expected the single Slow Mouth detach tumble request.");
			}

			/// <summary>
			/// Skips the tumble when RetiredMouthVictim reports the tumbling player for this mouth.
			/// Otherwise the request passes through unchanged.
			/// </summary>
			private static void RequestTumble(PlayerTumble tumble, bool active, bool force,
				EnemySlowMouth mouth)
			{
				if (!RetiredMouthVictim(mouth, TumblePlayer(tumble)))
					tumble.TumbleRequest(active, force);
			}
		}
	}

	/// <summary>
	/// Links one holder and held item to an enemy's rigidbody, along with a StealthUntil time.
	/// Pairs keeps the colliders that touched, keyed by their entity ids.
	/// </summary>
	private sealed class HeldObjectAggro
	{
		internal readonly PlayerAvatar Holder;
		internal readonly PhysGrabObject Item;
		internal readonly Rigidbody EnemyRigidbody, ItemRigidbody;
		internal readonly EntityId EnemyBody, ItemBody;
		internal readonly double StealthUntil;
		internal readonly Dictionary<(EntityId, EntityId), (Collider, Collider)> Pairs = new();

		public HeldObjectAggro(PlayerAvatar holder, PhysGrabObject item, Rigidbody enemyBody, Rigidbody itemBody, double stealthUntil)
		{
			Holder = holder;
			Item = item;
			EnemyRigidbody = enemyBody;
			ItemRigidbody = itemBody;
			// The entity ids are read once here, so later code compares stored ids instead of
			// querying the rigidbodies again.
			EnemyBody = enemyBody.GetEntityId();
			ItemBody = itemBody.GetEntityId();
			StealthUntil = stealthUntil;
		}

		/// <summary>
		/// Assigning through the indexer overwrites a repeated collider pair, so each pair is
		/// stored only once however many contact frames report it.
		/// </summary>
		internal void Remember(Collider enemyCollider, Collider itemCollider)
		{
			Pairs[(enemyCollider.GetEntityId(), itemCollider.GetEntityId())] = (enemyCollider, itemCollider);
		}
	}

	[HarmonyPatch(typeof(EnemyRigidbody), nameof(EnemyRigidbody.OnCollisionStay))]
	private static class StealthContactEvents
	{
		/// <summary>
		/// Records held-object contacts only when combat is available and this client is the
		/// authority. The original OnCollisionStay still runs after this.
		/// </summary>
		private static void Prefix(Enemy ___enemy, Collision __0)
		{
			var plugin = Active;
			if (plugin?.CombatAvailable == true && plugin.IsAuthority)
				plugin.RecordHeldObjectContact(___enemy, __0);
		}

		/// <summary>
		/// Finds each UnityEvent.Invoke whose preceding instruction loads onTouchPlayer and
		/// replaces it with NotifyContact. The event is already on the stack; the inserted loads
		/// push the enemy field and then onTouchPlayerAvatar. The i == 0 guard keeps code[i - 1] in
		/// range. Other Invoke calls are left untouched.
		/// </summary>
		private static IEnumerable<CodeInstruction> Transpiler(
			IEnumerable<CodeInstruction> instructions)
		{
			var code = instructions.ToList();
			var invoke = AccessTools.Method(typeof(UnityEngine.Events.UnityEvent), nameof(UnityEngine.Events.UnityEvent.Invoke));
			var bodyEvent = AccessTools.Field(typeof(EnemyRigidbody), nameof(EnemyRigidbody.onTouchPlayer));
			var bodyPlayer = AccessTools.Field(typeof(EnemyRigidbody), nameof(EnemyRigidbody.onTouchPlayerAvatar));
			var enemy = AccessTools.Field(typeof(EnemyRigidbody), "enemy");
			for (int i = 0; i < code.Count; i++)
			{
				var instruction = code[i];
				if (i == 0 || !instruction.Calls(invoke) || !code[i - 1].LoadsField(bodyEvent))
				{
					yield return instruction;
					continue;
				}
				yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
				yield return new CodeInstruction(OpCodes.Ldfld, enemy);
				yield return new CodeInstruction(OpCodes.Ldarg_0);
				yield return new CodeInstruction(OpCodes.Ldfld, bodyPlayer);
				yield return CodeInstruction.Call(typeof(StealthContactEvents), nameof(NotifyContact));
			}
		}

		private static void NotifyContact(UnityEngine.Events.UnityEvent contact, Enemy enemy, PlayerAvatar player)
		{
			// The touch event fires only when the touched avatar is not hidden from this enemy.
			if (!IsHiddenFrom(enemy, player)) contact.Invoke();
		}
	}

	[HarmonyPatch(typeof(Enemy), nameof(Enemy.Update))]
	private static class HeldObjectChaseCleanup
	{
		private static void Prefix(Enemy __instance)
		{
			var plugin = Active;
			// The cast to object makes this a plain reference null check. Only enemies that
			// already have aggro entries are refreshed each frame.
			if ((object)plugin != null && plugin.IsAuthority &&
				plugin.heldObjectAggro.TryGetValue(__instance, out var aggros))
				plugin.RefreshEnemyHeldObjectAggro(__instance, aggros);
		}
	}

	[HarmonyPatch]
	private static class HeldObjectGrabRelease
	{
		private static IEnumerable<MethodBase> TargetMethods()
		{
			// Both ways a grab can end re-check the aggro tied to that object, so aggro entries do
			// not outlive the grab.
			yield return AccessTools.Method(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabEnded));
			yield return AccessTools.Method(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabPlayerRemoveRPC));
		}

		private static void Postfix(PhysGrabObject __instance) => Active?.RefreshHeldObjectAggro(__instance);
	}

	// Stealth invalidates only the vision result of the enemy's vision scan;
	// hearing and proximity rules run unchanged.
	[HarmonyPatch]
	private static class StealthVisionScan
	{
		private static MethodBase TargetMethod()
		{
			// Vision is a coroutine, so its logic lives in the MoveNext of its enumerator, and
			// that method is the one patched.
			return AccessTools.EnumeratorMoveNext(
				AccessTools.Method(typeof(EnemyVision), nameof(EnemyVision.Vision)));
		}

		private static IEnumerable<CodeInstruction> Transpiler(
			IEnumerable<CodeInstruction> instructions, MethodBase original)
		{
			var disabled = AccessTools.Field(typeof(PlayerAvatar), nameof(PlayerAvatar.isDisabled));
			var code = new List<CodeInstruction>(instructions);
			// Only the last read of isDisabled is changed. The player is already on the stack, and
			// the field load becomes a call that returns a bool. If no read exists, the method is
			// left as it was.
			int use = code.FindLastIndex(instruction => instruction.LoadsField(disabled));
			if (use < 0) return code;
			var enemyVision = AccessTools.Field(original.DeclaringType!, "<>4__this");
			// If the enumerator has no field holding its EnemyVision, the enemy cannot be reached,
			// so the player-only SkipStealthPlayer check is used instead.
			if (enemyVision == null || enemyVision.FieldType != typeof(EnemyVision))
			{
				code[use] = CodeInstruction.Call(typeof(ClassModPlugin), nameof(SkipStealthPlayer))
					.MoveLabelsFrom(code[use]).MoveBlocksFrom(code[use]);
				return code;
			}
			var enemy = AccessTools.Field(typeof(EnemyVision), nameof(EnemyVision.Enemy));
			var original0 = code[use];
			// Stack trace of the inserted code: [player] then [player, enumerator] then [player,
			// vision] then [player, enemy], and SkipForEnemy leaves [bool] where isDisabled used
			// to be.
			code[use] = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(original0)
				.MoveBlocksFrom(original0);
			code.Insert(use + 1, new CodeInstruction(OpCodes.Ldfld, enemyVision));
			code.Insert(use + 2, new CodeInstruction(OpCodes.Ldfld, enemy));
			code.Insert(use + 3, CodeInstruction.Call(typeof(StealthVisionScan),
				nameof(SkipForEnemy)));
			return code;
		}

		private static bool SkipForEnemy(PlayerAvatar player, Enemy enemy)
		{
			// Returning true makes the scan treat a hidden player exactly like a disabled one.
			return StealthPlayerDisabled(player) || IsHiddenFrom(enemy, player);
		}
	}

	// Vision-backed player checks; a hidden player is excluded only where its
	// avatar is the operand inspected.
	[HarmonyPatch(typeof(EnemyOnScreen), nameof(EnemyOnScreen.GetOnScreen))]
	private static class StealthGaze
	{
		/// <summary>
		/// StealthGazePrefix returns the prefix's run-original flag. When it returns false, the
		/// value it set in __result becomes the method's result.
		/// </summary>
		private static bool Prefix(Enemy ___Enemy, PlayerAvatar __0, ref bool __result) =>
			StealthGazePrefix(__0, ref __result, ___Enemy);
	}

	[HarmonyPatch(typeof(EnemySnatcher), nameof(EnemySnatcher.PlayerVisible))]
	private static class StealthSnatcherSight
	{
		private static bool Prefix(Enemy ___enemy, PlayerAvatar __0, ref bool __result) =>
			StealthGazePrefix(__0, ref __result, ___enemy);
	}

	[HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.PlayerVisionCheckPosition))]
	private static class StealthVisionPosition
	{
		/// <summary>
		/// The checked avatar is the method's fourth parameter. No enemy is available here, so null
		/// is passed.
		/// </summary>
		private static bool Prefix(PlayerAvatar __3, ref bool __result) =>
			StealthGazePrefix(__3, ref __result, null);
	}

	[HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.EnemyLookUnderCondition))]
	private static class StealthLookUnder
	{
		private static bool Prefix(PlayerAvatar __3, ref bool __result) =>
			StealthGazePrefix(__3, ref __result, null);
	}

	// The local player's gaze is read inside the Logic enumerator; the first
	// read of the local avatar is filtered there.
	[HarmonyPatch]
	private static class StealthLocalGaze
	{
		private static MethodBase TargetMethod()
		{
			return AccessTools.EnumeratorMoveNext(
				AccessTools.Method(typeof(EnemyOnScreen), "Logic"));
		}

		private static IEnumerable<CodeInstruction> Transpiler(
			IEnumerable<CodeInstruction> instructions)
		{
			// Only the first load of PlayerAvatar.instance is filtered. Right after that load,
			// VisibleObserver replaces the value on the stack, and later loads in the enumerator
			// are left as they are.
			var local = AccessTools.Field(typeof(PlayerAvatar), nameof(PlayerAvatar.instance));
			bool first = true;
			foreach (var instruction in instructions)
			{
				yield return instruction;
				if (!first || !instruction.LoadsField(local)) continue;
				first = false;
				yield return CodeInstruction.Call(typeof(StealthLocalGaze),
					nameof(VisibleObserver));
			}
		}

		/// <summary>
		/// Swaps the local avatar for null when it is a stealth target, and otherwise returns it
		/// unchanged.
		/// </summary>
		private static PlayerAvatar VisibleObserver(PlayerAvatar player) =>
			IsStealthTarget(player) ? null : player;
	}

	[HarmonyPatch(typeof(EnemyOnScreen), nameof(EnemyOnScreen.OnScreenPlayerUpdateRPC))]
	private static class StealthRemoteGaze
	{
		private static void Prefix(Enemy ___Enemy, ref bool __0, PhotonMessageInfo __2)
		{
			// An incoming on-screen report is turned to false before the RPC body runs when the
			// sender's avatar is hidden from this enemy. A report that is already false, or one
			// without a sender, is left alone.
			if (__0 && __2.Sender != null && IsHiddenFrom(___Enemy,
				SemiFunc.PlayerAvatarGetFromPhotonPlayer(__2.Sender)))
				__0 = false;
		}
	}

	// Footstep, landing, and speaking all feed SetInvestigate. Stealth
	// therefore removes only that request for targeted players.
	// Player noises (footstep, landing, voice chat) investigate at avatar scope, not the grab object.
	[HarmonyPatch]
	private static class StealthPlayerNoise
	{
		private static IEnumerable<MethodBase> TargetMethods()
		{
			yield return AccessTools.Method(typeof(PlayerAvatar), nameof(PlayerAvatar.Footstep));
			yield return AccessTools.Method(typeof(PlayerAvatar), nameof(PlayerAvatar.LandRPC));
			yield return AccessTools.Method(typeof(PlayerVoiceChat), "Update");
		}

		/// <summary>
		/// Each SetInvestigate call becomes Investigate. The stack already holds the director,
		/// position, radius and pathfindOnly. For the PlayerAvatar methods, ldarg_0 is the avatar
		/// itself. For voice chat, the instance's playerAvatar field is loaded, so the speaker
		/// becomes the fifth argument.
		/// </summary>
		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
		{
			var investigate = AccessTools.Method(typeof(EnemyDirector), nameof(EnemyDirector.SetInvestigate));
			bool voiceChat = original.DeclaringType == typeof(PlayerVoiceChat);
			var speaker = voiceChat ? AccessTools.Field(typeof(PlayerVoiceChat), nameof(PlayerVoiceChat.playerAvatar)) : null;
			foreach (var code in instructions)
			{
				if (!code.Calls(investigate)) { yield return code; continue; }
				yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code).MoveBlocksFrom(code);
				if (speaker != null) yield return new CodeInstruction(OpCodes.Ldfld, speaker);
				yield return CodeInstruction.Call(typeof(StealthPlayerNoise), nameof(Investigate));
			}
		}

		private static void Investigate(EnemyDirector director, Vector3 position, float radius, bool pathfindOnly, PlayerAvatar player)
		{
			// The investigate request is dropped only for a stealth target. Everyone else's noise
			// reaches the director unchanged.
			if (!IsStealthTarget(player)) director.SetInvestigate(position, radius, pathfindOnly);
		}
	}

	// Omits an object-derived noise request only when it belongs to Stealth grabbers.
	[HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.EnemyInvestigate), new[] { typeof(float), typeof(Vector3) })]
	private static class StealthHeldObjectNoise
	{
		// playerGrabbing is empty for a thrown object; fall back to the last grabber.
		private static bool Prefix(PhysGrabObject ___physGrabObject)
		{
			// Returning false skips EnemyInvestigate. A missing or destroyed grab object lets the
			// original run.
			return !___physGrabObject || !NoiseBelongsToStealth(___physGrabObject);
		}

		private static bool NoiseBelongsToStealth(PhysGrabObject item)
		{
			// While the object is held, the noise is suppressed only if OnlyStealthedGrabbers
			// holds for the whole grabber list. With nobody holding it, LastGrabber decides alone.
			if (item.playerGrabbing.Count > 0) return OnlyStealthedGrabbers(item.playerGrabbing);
			return IsStealthTarget(LastGrabber(item));
		}
	}

	// The audible remainder of player- and object-derived SetInvestigate calls
	// in four common attached tools. Do not suppress their direct vision checks.
	[HarmonyPatch]
	private static class StealthNoisyTools
	{
		private static IEnumerable<MethodBase> TargetMethods()
		{
			yield return AccessTools.Method(typeof(FireExtinguisherValuable), "GrabTriggerLogic");
			yield return AccessTools.Method(typeof(FlamethrowerValuable), "GrabTriggerLogic");
			yield return AccessTools.Method(typeof(JackhammerValuable), "StateActive");
			yield return AccessTools.Method(typeof(MusicalValuableLogic), "MusicKeyPressedRPC");
		}

		/// <summary>
		/// Handles both the instance SetInvestigate and the static SemiFunc.EnemyInvestigate. Each
		/// call gets the tool's physGrabObject field appended, which is looked up by name on the
		/// patched type, and goes to the matching helper with the same leading arguments.
		/// </summary>
		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
		{
			var investigate = AccessTools.Method(typeof(EnemyDirector), nameof(EnemyDirector.SetInvestigate));
			var investigateStatic = AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.EnemyInvestigate));
			var item = AccessTools.Field(original.DeclaringType!, "physGrabObject");
			foreach (var code in instructions)
			{
				bool usesStatic = code.Calls(investigateStatic);
				if (!usesStatic && !code.Calls(investigate)) { yield return code; continue; }
				yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code).MoveBlocksFrom(code);
				yield return new CodeInstruction(OpCodes.Ldfld, item);
				yield return CodeInstruction.Call(typeof(StealthNoisyTools),
					usesStatic ? nameof(InvestigateStatic) : nameof(Investigate));
			}
		}

		private static bool Audible(PhysGrabObject item)
		{
			// Unlike the impact-noise prefix, this has no last-grabber fallback. An object nobody
			// is holding is judged only by its empty grabber list, and a missing object is always
			// audible.
			return !item || !OnlyStealthedGrabbers(item.playerGrabbing);
		}

		private static void Investigate(EnemyDirector director, Vector3 position,
			float radius, bool pathfindOnly, PhysGrabObject item)
		{
			if (Audible(item)) director.SetInvestigate(position, radius, pathfindOnly);
		}

		private static void InvestigateStatic(Vector3 position, float radius,
			bool pathfindOnly, PhysGrabObject item)
		{
			if (Audible(item)) SemiFunc.EnemyInvestigate(position, radius, pathfindOnly);
		}
	}

	// Contact attacks ignore a hidden player and objects held only by Stealth players.
	[HarmonyPatch(typeof(EnemyTriggerAttack), "OnTriggerStay")]
	private static class StealthProximity
	{
		/// <summary>
		/// Without a plugin or without combat, the original always runs. The collider's own
		/// PlayerTrigger is checked first. After that, a PhysGrabObject in its parents is checked,
		/// then a StaticGrabObject. A collider with none of these is attacked normally.
		/// </summary>
		private static bool Prefix(Enemy ___Enemy, Collider __0)
		{
			var plugin = Active;
			if (plugin == null || !plugin.CombatAvailable) return true;
			if (__0.TryGetComponent<PlayerTrigger>(out var behavior))
				return !IsHiddenFrom(___Enemy, behavior.PlayerAvatar);
			var grabbed = __0.GetComponentInParent<PhysGrabObject>();
			if (grabbed) return !OnlyStealthedGrabbers(grabbed.playerGrabbing);
			var fixedObject = __0.GetComponentInParent<StaticGrabObject>();
			return !fixedObject || !OnlyStealthedGrabbers(fixedObject.playerGrabbing);
		}

		/// <summary>
		/// Every Dictionary&lt;int, bool&gt;.TryGetValue call in the method is rerouted. The stack
		/// holds the dictionary, the key and the out address, and the enemy field is appended as a
		/// fourth argument.
		/// </summary>
		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
		{
			var readVision = AccessTools.Method(typeof(Dictionary<int, bool>), nameof(Dictionary<int, bool>.TryGetValue));
			var enemy = AccessTools.Field(typeof(EnemyTriggerAttack), nameof(EnemyTriggerAttack.Enemy));
			foreach (var instruction in instructions)
			{
				if (!instruction.Calls(readVision)) { yield return instruction; continue; }
				yield return new CodeInstruction(OpCodes.Ldarg_0)
					.MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
				yield return new CodeInstruction(OpCodes.Ldfld, enemy);
				yield return CodeInstruction.Call(typeof(StealthProximity),
					nameof(VisibleForAttack));
			}
		}

		private static bool VisibleForAttack(Dictionary<int, bool> vision, int view,
			out bool visible, Enemy enemy)
		{
			// A held-object aggro on the chased player counts as visible.
			if (enemy && ChaseView(enemy) == view && HasHeldObjectAggro(enemy,
				ChaseTarget(enemy)))
			{
				visible = true;
				return true;
			}
			// Every other case behaves exactly like the original dictionary lookup.
			return vision.TryGetValue(view, out visible);
		}
	}

	// The remaining robot targeters differ less than their aggro fields: a
	// source list, one target loop, or a nearest-player helper. Preserve their
	// own vision/range/line-of-sight calls, arithmetic, ordering, and fallbacks;
	// merely remove Stealth from the candidates they return.
	[HarmonyPatch]
	private static class StealthMonsterSearches
	{
		private static IEnumerable<MethodBase> TargetMethods()
		{
			yield return AccessTools.Method(typeof(EnemyShadow), "GetNearestPlayer");
			yield return AccessTools.Method(typeof(EnemyBirthdayBoy), "PlayerNearby");
			yield return AccessTools.Method(typeof(EnemyOogly), "CheckSinglePlayerNearby");
			yield return AccessTools.Method(typeof(EnemyOogly), "FindLevelPointAndCreateCeilingRoamPoints");
			yield return AccessTools.Method(typeof(EnemyOogly), nameof(EnemyOogly.StateCeilingRoam));
			yield return AccessTools.Method(typeof(EnemyOogly), "OnInvestigate");
			yield return AccessTools.Method(typeof(EnemyStateInvestigate), nameof(EnemyStateInvestigate.Set));
			yield return AccessTools.Method(typeof(EnemyElsa), nameof(EnemyElsa.StateStunSmall));
			yield return AccessTools.Method(typeof(EnemyElsa), nameof(EnemyElsa.OnHurt));
			yield return AccessTools.Method(typeof(EnemyHeadGrabber), nameof(EnemyHeadGrabber.StateBackToNavmesh));
			yield return AccessTools.Method(typeof(EnemyTricycle), nameof(EnemyTricycle.StateIdle));
			yield return AccessTools.Method(typeof(EnemyTricycle), nameof(EnemyTricycle.StateRoamAggro));
			yield return AccessTools.Method(typeof(EnemyTricycle), nameof(EnemyTricycle.StateStateBeforeAttack));
			yield return AccessTools.Method(typeof(EnemyTricycle), nameof(EnemyTricycle.StateAttackDive));
			yield return AccessTools.Method(typeof(EnemyTick), "RideHonkPlayerInFront");
			yield return AccessTools.Method(typeof(Larva), "PlayerTargetFind");
		}

		/// <summary>
		/// Each wrapper has the same parameters and return type as the SemiFunc query it replaces,
		/// so only the call operand changes. The instruction keeps its labels and blocks, and the
		/// stack shape stays the same.
		/// </summary>
		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
		{
			var getList = AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.PlayerGetList));
			var within = AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.PlayerGetAllPlayerAvatarWithinRange));
			var withVision = AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.PlayerGetAllPlayerAvatarWithinRangeAndVision));
			var nearest = AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.PlayerGetNearestPlayerAvatarWithinRange));
			foreach (var instruction in instructions)
			{
				if (instruction.Calls(getList))
				{
					instruction.operand = AccessTools.Method(typeof(StealthMonsterSearches), nameof(PlayerCandidates));
				}
				else if (instruction.Calls(within))
				{
					instruction.operand = AccessTools.Method(typeof(StealthMonsterSearches), nameof(PlayersWithin));
				}
				else if (instruction.Calls(nearest))
				{
					instruction.operand = AccessTools.Method(typeof(StealthMonsterSearches), nameof(NearestPlayer));
				}
				else if (instruction.Calls(withVision))
				{
					instruction.operand = AccessTools.Method(typeof(StealthMonsterSearches), nameof(PlayersInView));
				}
				yield return instruction;
			}
		}

		// The shared list is returned unchanged unless a Stealth player is in it.
		private static List<PlayerAvatar> PlayerCandidates()
		{
			// The Exists check avoids allocating a new list when no one is stealthed. FindAll
			// returns a filtered copy, so the list from PlayerGetList is not modified.
			var players = SemiFunc.PlayerGetList();
			if (!players.Exists(IsStealthTarget)) return players;
			return players.FindAll(player => !IsStealthTarget(player));
		}

		private static List<PlayerAvatar> PlayersWithin(float range, Vector3 position,
			bool lineOfSight, LayerMask layers)
		{
			var queried = SemiFunc.PlayerGetAllPlayerAvatarWithinRange(range, position,
				lineOfSight, layers);
			// RemoveAll removes stealth targets from the list the range query returned, in place.
			queried.RemoveAll(IsStealthTarget);
			return queried;
		}

		private static List<PlayerAvatar> PlayersInView(float range, Vector3 position,
			PhysGrabObject obstacle)
		{
			var queried = SemiFunc.PlayerGetAllPlayerAvatarWithinRangeAndVision(range,
				position, obstacle);
			queried.RemoveAll(IsStealthTarget);
			return queried;
		}

		private static PlayerAvatar NearestPlayer(float range, Vector3 position,
			bool lineOfSight, LayerMask layers)
		{
			PlayerAvatar nearest = null;
			// The nearest player is found again over the filtered list instead of calling the
			// original helper. Distance is measured to each player's vision transform.
			foreach (var player in PlayersWithin(range, position, lineOfSight, layers))
			{
				float distance = Vector3.Distance(position,
					player.PlayerVisionTarget.VisionTransform.position);
				// Range shrinks to every closer distance found, so only strictly closer players
				// replace the current choice. For example, with range 10 and players at 6 then 4,
				// the first sets range to 6 and the second, at 4, wins. On a tie the player seen
				// first is kept, and null is returned when no one is inside the range.
				if (distance >= range) continue;
				range = distance;
				nearest = player;
			}
			return nearest;
		}
	}

	[HarmonyPatch]
	private static partial class StealthSnatcherProximity
	{
		private static IEnumerable<MethodBase> TargetMethods()
		{
			yield return AccessTools.Method(typeof(EnemySnatcher), "BackKickSenseTick");
			yield return AccessTools.Method(typeof(EnemySnatcher), "DefensiveAttackLogic");
		}
	}
}
