using BepInEx;
using HarmonyLib;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
namespace RepoClassMod
{
	public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
	{
		[HarmonyPatch(typeof(PlayerTumble), "TumbleRequest")]
		private static class InvulnerableTumbleRequest
		{
			private static bool Prefix(PlayerTumble __instance, bool __0, bool __1)
			{
				// Only a call whose first argument is true and second is false reaches the
				// protection check. Any other call runs unchanged.
				return !__0 || __1 || !RejectProtectedHit(TumblePlayer(__instance), extendAlreadyTumbling: false);
			}
		}

		[HarmonyPatch(typeof(PlayerTumble), "TumbleSet")]
		private static class InvulnerableTumbleSet
		{
			private static bool Prefix(PlayerTumble __instance, bool __0, bool __1)
			{
				return !__0 || __1 || !RejectProtectedHit(TumblePlayer(__instance), extendAlreadyTumbling: false);
			}
		}

		[HarmonyPatch(typeof(PlayerTumble), "TumbleOverride")]
		private static class InvulnerableForcedTumble
		{
			private static bool Prefix(PlayerTumble __instance, bool __0)
			{
				// Only a call with a true first argument is checked. Unlike the request and set
				// patches, this one passes extendAlreadyTumbling: true.
				return !__0 || !RejectProtectedHit(TumblePlayer(__instance), extendAlreadyTumbling: true);
			}
		}

		[HarmonyPatch]
		private static class InvulnerableTumbleImpulse
		{
			private static IEnumerable<MethodBase> TargetMethods()
			{
				yield return AccessTools.Method(typeof(PlayerTumble), "TumbleForce", null, null);
				yield return AccessTools.Method(typeof(PlayerTumble), "TumbleTorque", null, null);
			}

			private static bool Prefix(PlayerTumble __instance, Vector3 __0)
			{
				// A zero vector passes through, so only a real impulse reaches the protection
				// check.
				return __0 == Vector3.zero || !RejectProtectedHit(TumblePlayer(__instance), extendAlreadyTumbling: false);
			}
		}

		[HarmonyPatch]
		private static class InvulnerableTumbleDuration
		{
			private static IEnumerable<MethodBase> TargetMethods()
			{
				yield return AccessTools.Method(typeof(PlayerTumble), "TumbleOverrideTime", null, null);
				yield return AccessTools.Method(typeof(PlayerTumble), "TumbleStunTime", null, null);
			}

			private static bool Prefix(PlayerTumble __instance, float __0)
			{
				// Zero or negative durations pass through unchecked.
				return __0 <= 0f || !RejectProtectedHit(TumblePlayer(__instance), extendAlreadyTumbling: true);
			}
		}

		[HarmonyPatch(typeof(EnemySnatcher), "TonguePlayerContact")]
		private static class InvulnerableTongueContact
		{
			private static bool Prefix(Enemy ___enemy, PlayerAvatar __0)
			{
				// Because of short-circuiting, a suppressed enemy or a barrier cancels the call
				// before RejectProtectedHit runs. Its effects therefore happen only when neither
				// applies.
				return !EnemyOffenseSuppressed(___enemy) && !BarrierBlocks(___enemy, __0) && !RejectProtectedHit(__0);
			}
		}

		[HarmonyPatch(typeof(EnemySnatcher), "SetStateGrabNow")]
		private static class InvulnerableSnatcherGrab
		{
			private static bool Prefix(Enemy ___enemy, PlayerAvatar __1)
			{
				return !EnemyOffenseSuppressed(___enemy) && !BarrierBlocks(___enemy, __1) && !RejectProtectedHit(__1);
			}
		}

		[HarmonyPatch(typeof(EnemySnatcher), "SetStateTonguePlayerNow")]
		private static class InvulnerableSnatcherTongue
		{
			private static bool Prefix(Enemy ___enemy, PlayerAvatar __0)
			{
				return !EnemyOffenseSuppressed(___enemy) && !BarrierBlocks(___enemy, __0) && !RejectProtectedHit(__0);
			}
		}

		[HarmonyPatch]
		private static class InvulnerableMonsterGrab
		{
			private static IEnumerable<MethodBase> TargetMethods()
			{
				yield return AccessTools.Method(typeof(EnemySpinny), "LockInPlayer", null, null);
				yield return AccessTools.Method(typeof(EnemyThinMan), "StateDamage", null, null);
				yield return AccessTools.Method(typeof(EnemySnatcher), "PlayerHoldLogic", null, null);
			}

			private static bool Prefix(Enemy ___enemy, PlayerAvatar ___playerTarget)
			{
				return !EnemyOffenseSuppressed(___enemy) && !BarrierBlocks(___enemy, ___playerTarget) && !RejectProtectedHit(___playerTarget, extendAlreadyTumbling: true);
			}
		}

		[HarmonyPatch]
		private static class InvulnerableHiddenGrab
		{
			private static readonly FieldInfo State = AccessTools.Field(typeof(EnemyHidden), "currentState");

			private static IEnumerable<MethodBase> TargetMethods()
			{
				yield return AccessTools.Method(typeof(EnemyHidden), "PlayerTumbleLogic", null, null);
				yield return AccessTools.Method(typeof(EnemyHidden), "PlayerPickupTransformLogic", null, null);
			}

			private static bool Prefix(EnemyHidden __instance, Enemy ___enemy, PlayerAvatar ___playerTarget)
			{
				if (EnemyOffenseSuppressed(___enemy))
				{
					return false;
				}
				bool blocked = BarrierBlocks(___enemy, ___playerTarget);
				// An unblocked, unprotected target runs the original method untouched. The `!=
				// true` test also treats a missing Active plugin as unprotected.
				if (!blocked && Active?.PlayerProtected(___playerTarget) != true)
				{
					return true;
				}
				// The state is matched by its string name, so renaming PlayerPickup, PlayerMove or
				// PlayerRelease quietly disables this guard. A null state never matches, so the
				// original method runs.
				string state = State.GetValue(__instance)?.ToString();
				// Outside these three states, a protected or barrier-blocked target is still
				// handled by the original method.
				if (state != "PlayerPickup" && state != "PlayerMove" && state != "PlayerRelease")
				{
					return true;
				}
				// Inside them, a barrier block cancels the call without consulting
				// RejectProtectedHit.
				return !blocked && !RejectProtectedHit(___playerTarget, extendAlreadyTumbling: true);
			}
		}

		[HarmonyPatch]
		private static class InvulnerableSnatcherStrikes
		{
			private static IEnumerable<MethodBase> TargetMethods()
			{
				yield return AccessTools.Method(typeof(EnemySnatcher), "BackKickHitApply", null, null);
				yield return AccessTools.Method(typeof(EnemySnatcher), "FrontPunchHitApply", null, null);
				yield return AccessTools.Method(typeof(EnemySnatcher), "DeathZapPlayerApply", null, null);
			}

			private static bool Prefix(Enemy ___enemy, PlayerAvatar __0)
			{
				return !EnemyOffenseSuppressed(___enemy) && !BarrierBlocks(___enemy, __0) && !RejectProtectedHit(__0);
			}
		}

		[HarmonyPatch(typeof(EnemySlowMouth), "SpawnPlayerJaw")]
		private static class InvulnerableJaw
		{
			private static bool Prefix(Enemy ___enemy, PlayerAvatar __0)
			{
				return !EnemyOffenseSuppressed(___enemy) && !BarrierBlocks(___enemy, __0) && !RejectProtectedHit(__0);
			}
		}

		[HarmonyPatch(typeof(EnemySlowMouth), "PlayerEffects")]
		private static class InvulnerableAttachedJaw
		{
			private static bool Prefix(Enemy ___enemy, PlayerAvatar ___playerTarget)
			{
				return !EnemyOffenseSuppressed(___enemy) && !BarrierBlocks(___enemy, ___playerTarget) && !RejectProtectedHit(___playerTarget, extendAlreadyTumbling: true);
			}
		}

		[HarmonyPatch(typeof(EnemyOogly), "StateWrestlePlayer")]
		private static class InvulnerableWrestleStart
		{
			private static bool Prefix(Enemy ___enemy, PlayerAvatar ___targetPlayer, PlayerAvatar ___grabbedPlayer)
			{
				// The grabbed player takes precedence once one exists. Unity's object test falls
				// back to the target when that reference is destroyed.
				PlayerAvatar target = (___grabbedPlayer ? ___grabbedPlayer : ___targetPlayer);
				return !EnemyOffenseSuppressed(___enemy) && !BarrierBlocks(___enemy, target) && !RejectProtectedHit(target, extendAlreadyTumbling: true);
			}
		}

		[HarmonyPatch(typeof(EnemyOogly), "WrestlePlayerPhysics")]
		private static class InvulnerableWrestle
		{
			private static bool Prefix(Enemy ___enemy, PlayerAvatar ___grabbedPlayer)
			{
				return !EnemyOffenseSuppressed(___enemy) && !BarrierBlocks(___enemy, ___grabbedPlayer) && !RejectProtectedHit(___grabbedPlayer, extendAlreadyTumbling: true);
			}
		}

		[HarmonyPatch(typeof(EnemyHeartHuggerGasGuider), "FixedUpdate")]
		private static class InvulnerableGasPull
		{
			private static bool Prefix(EnemyHeartHugger ___enemyHeartHugger, PlayerAvatar ___player)
			{
				// A missing hugger leaves enemy null, and that null still goes to the suppression
				// and barrier checks.
				Enemy enemy = (___enemyHeartHugger ? GasEnemy(___enemyHeartHugger) : null);
				return !EnemyOffenseSuppressed(enemy) && !BarrierBlocks(enemy, ___player) && !RejectProtectedHit(___player, extendAlreadyTumbling: true);
			}
		}

		private sealed partial class MeteorSpriteBatch
		{
			private struct Sprite
			{
				public Vector3 Position;

				public Vector3 SurfaceNormal;

				public float Width;

				public float Height;

				public float Roll;

				public float Depth;

				public int Tile;

				public Color32 Tint;
			}

			private sealed class SpriteDepth : IComparer<Sprite>
			{
				public static readonly SpriteDepth Instance = new SpriteDepth();

				public int Compare(Sprite a, Sprite b)
				{
					// Comparing b to a sorts by descending depth, so the farthest sprite draws
					// first and transparent quads blend back to front.
					return b.Depth.CompareTo(a.Depth);
				}
			}

			public void Draw(Vector3 eye, Vector3 right, Vector3 up, bool sort)
			{
				// An empty batch hides the renderer rather than leaving the previous mesh visible.
				renderer.enabled = count != 0;
				if (count == 0)
				{
					return;
				}
				if (sort)
				{
					for (int i = 0; i < count; i++)
					{
						// Squared distance is enough for ordering. The fade below takes the root.
						sprites[i].Depth = (sprites[i].Position - eye).sqrMagnitude;
					}
					Array.Sort(sprites, 0, count, SpriteDepth.Instance);
				}
				Vector3 position = anchor.position;
				for (int j = 0; j < count; j++)
				{
					ref Sprite sprite = ref sprites[j];
					float cos = Mathf.Cos(sprite.Roll);
					float sin = Mathf.Sin(sprite.Roll);
					Vector3 center = sprite.Position - position;
					Vector3 axisRight = right;
					Vector3 axisUp = up;
					// A non-zero normal lays the quad on that surface, using world forward as the
					// reference, instead of facing the camera axes.
					if (sprite.SurfaceNormal.sqrMagnitude > 0f)
					{
						axisRight = Vector3.Cross(sprite.SurfaceNormal, Vector3.forward).normalized;
						axisUp = Vector3.Cross(axisRight, sprite.SurfaceNormal);
					}
					// The half extents are rotated by Roll radians within the quad plane. A Roll
					// of 0 keeps the width along axisRight.
					Vector3 halfWidth = (axisRight * cos + axisUp * sin) * (sprite.Width * 0.5f);
					Vector3 halfHeight = (axisUp * cos - axisRight * sin) * (sprite.Height * 0.5f);
					int vertex = 4 * j;
					vertices[vertex] = center - halfWidth - halfHeight;
					vertices[vertex + 1] = center + halfWidth - halfHeight;
					vertices[vertex + 2] = center + halfWidth + halfHeight;
					vertices[vertex + 3] = center - halfWidth + halfHeight;
					// This is a 4 by 4 atlas with Tile 0 to 15 counted row by row from the top.
					// Tile 6 is column 2, row 1, giving tileU 0.5 and tileV 0.5, since V counts up
					// from the bottom.
					float tileU = (sprite.Tile % 4) * 0.25f;
					float tileV = (3 - sprite.Tile / 4) * 0.25f;
					// Each corner moves in by 1/384 of the texture so filtering does not pick up
					// the neighbouring tile.
					uv[vertex] = new Vector2(tileU + 0.0026041667f, tileV + 0.0026041667f);
					uv[vertex + 1] = new Vector2(tileU + 0.25f - 0.0026041667f, tileV + 0.0026041667f);
					uv[vertex + 2] = new Vector2(tileU + 0.25f - 0.0026041667f, tileV + 0.25f - 0.0026041667f);
					uv[vertex + 3] = new Vector2(tileU + 0.0026041667f, tileV + 0.25f - 0.0026041667f);
					Color32 color = sprite.Tint;
					// The fade applies only when sorting, because Depth is current only then.
					if (sort)
					{
						float size = Mathf.Max(sprite.Width, sprite.Height);
						float distance = Mathf.Sqrt(sprite.Depth);
						// Alpha is zero within 0.32 × size and full from 0.92 × size. For size 2
						// it fades in between 0.64 and 1.84 units from the eye.
						color.a = (byte)(color.a * Mathf.SmoothStep(0f, 1f, (distance - size * 0.32f) / (size * 0.6f)));
					}
					colors[vertex] = (colors[vertex + 1] = (colors[vertex + 2] = (colors[vertex + 3] = color)));
				}
				// Clear comes first because old triangles can index past a shorter vertex list
				// when count drops, and setting the vertices alone would then fail.
				Mesh.Clear();
				Mesh.SetVertices(vertices, 0, count * 4, MeshUpdateFlags.DontRecalculateBounds);
				Mesh.SetUVs(0, uv, 0, count * 4);
				Mesh.SetColors(colors, 0, count * 4);
				// indices must already hold at least count * 6 entries, laid out six per quad.
				Mesh.SetTriangles(indices, 0, count * 6, 0, false, 0);
				// Bounds are not recalculated, so this fixed 96-unit cube around the mesh origin
				// is all that culling sees. Quads more than 48 units out on any axis can be culled
				// while still in view.
				Mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 96f);
			}
		}

		private sealed class HolyParticles
		{
			internal ParticleSystem Stars;

			internal ParticleSystem Dust;

			internal ParticleSystem Crosses;

			internal readonly float SparkleOpacity;

			internal HolyParticles(float sparkleOpacity)
			{
				SparkleOpacity = sparkleOpacity;
			}
		}

		private sealed class HolyAura
		{
			internal GameObject Root;

			internal MeshRenderer Seal;

			internal MeshRenderer Bloom;

			internal MeshRenderer Cross;

			internal MeshRenderer Halo;

			internal MeshRenderer[] Shafts;

			internal float Began;

			internal float NextMote;

			internal float NextCross;

			internal float GoldGlow;
		}

		private sealed class HolyField
		{
			internal readonly PlayerAvatar Healer;

			internal readonly GameObject Root;

			internal MeshRenderer Seal;

			internal MeshRenderer SealGlow;

			internal MeshRenderer InteriorLight;

			internal HealingSigilTint SealTint;

			internal Light Light;

			internal HolyParticles Particles;

			internal HolyAura Caster;

			/// <summary>
			/// Unscaled time keeps the start independent of time-scale changes.
			/// </summary>
			internal readonly float Began = Time.unscaledTime;

			internal readonly Dictionary<PlayerAvatar, HolyAura> Allies = new Dictionary<PlayerAvatar, HolyAura>();

			internal float NextMote;

			internal float NextCross;

			/// <summary>
			/// FloatingTints and Floating run parallel to HealingFloatingParts, one slot per part.
			/// </summary>
			internal readonly HealingSigilTint[] FloatingTints = new HealingSigilTint[HealingFloatingParts.Length];

			internal readonly MeshRenderer[] Floating = new MeshRenderer[HealingFloatingParts.Length];

			internal readonly MeshRenderer[] RimGlints = new MeshRenderer[12];

			internal readonly MeshRenderer[] Columns = new MeshRenderer[10];

			internal VisualOpeningClock Opening;

			internal float Ended = -1f;

			internal HolyField(PlayerAvatar healer, GameObject root)
			{
				Healer = healer;
				Root = root;
			}
		}

		private sealed class HealingSigilTint
		{
			internal readonly Mesh Mesh;

			private readonly (float Angle, Color Tint)[] tintPoints;

			private readonly Color32[] colors;

			/// <summary>
			/// Each vertex gets a phase from its angle in the XZ plane plus 3 per unit of radius,
			/// so the glint sweeps as a spiral. Without layerColor, the colour comes from radius
			/// bands.
			/// </summary>
			internal HealingSigilTint(Mesh mesh, Color? layerColor = null)
			{
				Mesh = mesh;
				Mesh.MarkDynamic();
				Vector3[] vertices = mesh.vertices;
				tintPoints = new (float, Color)[vertices.Length];
				colors = new Color32[vertices.Length];
				for (int index = 0; index < vertices.Length; index++)
				{
					float magnitude = vertices[index].magnitude;
					float angle = Mathf.Atan2(0f - vertices[index].z, vertices[index].x);
					tintPoints[index] = (Angle: angle + magnitude * 3f, Tint: layerColor ?? FloorColor(magnitude));
				}
			}

			private HealingSigilTint(Mesh mesh, (float Angle, Color Tint)[] tintPoints)
			{
				Mesh = mesh;
				Mesh.MarkDynamic();
				this.tintPoints = tintPoints;
				colors = new Color32[tintPoints.Length];
			}

			/// <summary>
			/// The clone gets its own mesh copy and colour buffer but shares tintPoints, which
			/// nothing here writes after construction.
			/// </summary>
			internal HealingSigilTint Clone()
			{
				return new HealingSigilTint(UnityEngine.Object.Instantiate(Mesh), tintPoints);
			}

			/// <summary>
			/// Later lerps win: the centre light overrides the leaf band, which overrides the
			/// champagne-to-gold ramp. For example, radius 0.2 comes out fully HealingLeafGold.
			/// </summary>
			private static Color FloorColor(float radius)
			{
				float center = 1f - SmoothRange(0.045f, 0.085f, radius);
				float leaf = SmoothRange(0.115f, 0.174f, radius) * (1f - SmoothRange(0.25f, 0.323f, radius));
				float gold = SmoothRange(0.298f, 0.39f, radius);
				return Color.Lerp(Color.Lerp(Color.Lerp(HealingChampagne, HealingGold, gold), HealingLeafGold, leaf), HealingCenterLight, center);
			}

			private static float SmoothRange(float from, float to, float radius)
			{
				return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(from, to, radius));
			}

			/// <summary>
			/// Only vertices in the top tenth of the cosine wave glint, and squaring the glint caps
			/// the blend toward HealingCenterLight at 38%.
			/// </summary>
			internal void Animate(float phase)
			{
				for (int index = 0; index < tintPoints.Length; index++)
				{
					(float Angle, Color Tint) point = tintPoints[index];
					float wave = Mathf.Cos(point.Angle - phase);
					float glint = Mathf.InverseLerp(0.9f, 1f, wave);
					colors[index] = (Color32)Color.Lerp(point.Tint, HealingCenterLight, glint * glint * 0.38f);
				}
				// The whole colour array is uploaded on every call, which is the frequent-update
				// case MarkDynamic is set for.
				Mesh.colors32 = colors;
			}
		}

		private sealed class FlowingLight
		{
			internal readonly LineRenderer Core;

			internal readonly LineRenderer Halo;

			internal readonly LineRenderer Bloom;

			internal MeshRenderer Leaf;

			internal readonly Vector3[] Points = new Vector3[81];

			internal FlowingLight(LineRenderer core, LineRenderer halo, LineRenderer bloom)
			{
				Core = core;
				Halo = halo;
				Bloom = bloom;
			}
		}

		private sealed class BuffFloorTrace
		{
			internal readonly Transform Root;

			internal readonly Transform Circulation;

			internal readonly Mesh Shape;

			internal readonly MeshRenderer Ring;

			internal readonly MeshRenderer IgnitionRing;

			internal readonly MeshRenderer Halo;

			internal readonly MeshRenderer IgnitionHalo;

			internal readonly MeshRenderer Catchlight;

			internal readonly (LineRenderer Line, float Phase)[] Streaks;

			internal Vector3 SampledFeet;

			internal Vector3 GroundPoint;

			internal Vector3 GroundNormal;

			internal float NextSample;

			internal bool Grounded;

			internal BuffFloorTrace(Transform root, Transform circulation, Mesh shape, MeshRenderer ring, MeshRenderer ignitionRing, MeshRenderer halo, MeshRenderer ignitionHalo, MeshRenderer catchlight, (LineRenderer Line, float Phase)[] streaks)
			{
				Root = root;
				Circulation = circulation;
				Shape = shape;
				Ring = ring;
				IgnitionRing = ignitionRing;
				Halo = halo;
				IgnitionHalo = ignitionHalo;
				Catchlight = catchlight;
				Streaks = streaks;
			}
		}

		private sealed class MeleeBuffParticles
		{
			internal ParticleSystem Ignition;

			internal ParticleSystem Rising;

			internal ParticleSystem Embers;

			internal ParticleSystem Flares;

			internal int PulseIndex;

			internal float NextPulse;

			internal int IgnitionSlice = -1;
		}

		private sealed class MeleeBuffSurfaceSet
		{
			internal readonly List<VfxEmissionSurface> Rims = new List<VfxEmissionSurface>();

			internal readonly List<(Renderer Renderer, MeshRenderer Cloak, Mesh Source)> SharedMeshes = new List<(Renderer, MeshRenderer, Mesh)>();
		}

		private sealed class MeleeBuffVisual
		{
			internal readonly GameObject Root;

			internal readonly double Until;

			internal Transform Body;

			internal Transform Burst;

			internal Transform Floor;

			internal Transform Shafts;

			internal Transform Crest;

			internal Transform CrestChevrons;

			internal MeshRenderer Sword;

			internal Mesh SwordMesh;

			internal MeleeBuffParticles Particles;

			internal BuffFloorTrace SustainedFloor;

			internal Light BodyLight;

			internal Light GripLight;

			internal Transform WeaponSource;

			internal readonly List<(LineRenderer Line, float Phase, bool CutoutBackdrop)> FloorLines = new List<(LineRenderer, float, bool)>();

			internal readonly List<(LineRenderer Line, float Phase, bool CutoutBackdrop)> CrestLines = new List<(LineRenderer, float, bool)>();

			internal readonly List<(LineRenderer Line, float Phase)> Columns = new List<(LineRenderer, float)>();

			internal readonly List<(Transform Orbit, LineRenderer Line)> BurstOrbits = new List<(Transform, LineRenderer)>();

			internal readonly List<(Transform Transform, LineRenderer Ribbon, Vector3 Axis)> Orbits = new List<(Transform, LineRenderer, Vector3)>();

			internal readonly List<(MeshRenderer Star, float Size, float Phase)> CrestStars = new List<(MeshRenderer, float, float)>();

			internal readonly List<(MeshRenderer Star, float Size, float Phase)> FloorStars = new List<(MeshRenderer, float, float)>();

			internal readonly MeleeBuffSurfaceSet Suit = new MeleeBuffSurfaceSet();

			internal readonly MeleeBuffSurfaceSet Weapon = new MeleeBuffSurfaceSet();

			internal float NextSurfaceScan;

			internal float NextSurfacePose;

			internal VisualOpeningClock Opening;

			internal float Ended = -1f;

			internal MeleeBuffVisual(GameObject root, double until, float age)
			{
				Root = root;
				Until = until;
				Opening = new VisualOpeningClock(age);
			}
		}

		private sealed class MeleeThrownValuableSource
		{
			internal readonly Enemy Enemy;

			internal readonly PhysGrabObject Item;

			internal readonly string Stamp;

			internal readonly int Scene;

			public MeleeThrownValuableSource(Enemy enemy, PhysGrabObject item, string stamp, int scene)
			{
				Enemy = enemy;
				Item = item;
				Stamp = stamp;
				Scene = scene;
			}
		}

		private sealed class MeleeDashAttackDamageSnapshot
		{
			internal double Until;

			internal readonly string Stamp;

			internal readonly int Scene;

			public MeleeDashAttackDamageSnapshot(double until, string stamp, int scene)
			{
				Until = until;
				Stamp = stamp;
				Scene = scene;
			}
		}

		[HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
		private static class MeleeDashColliderProtection
		{
			/// <summary>
			/// 800 is Harmony's Priority.First, so this prefix runs ahead of normal-priority
			/// prefixes on the same method.
			/// </summary>
			[HarmonyPriority(800)]
			private static bool Prefix(HurtCollider __instance)
			{
				return !MeleeDashColliderDamageControlled(__instance);
			}
		}

		[HarmonyPatch(typeof(HurtCollider), "PhysObjectHurt")]
		private static class MeleeDashTumbledPlayerColliderProtection
		{
			[HarmonyPriority(800)]
			private static bool Prefix(HurtCollider __instance, PhysGrabObject __0)
			{
				// Only objects carrying a PlayerTumble are checked. A null object or any other
				// object is hurt as usual.
				return !__0 || !__0.TryGetComponent<PlayerTumble>(out var _) || !MeleeDashColliderDamageControlled(__instance);
			}
		}

		[HarmonyPatch(typeof(HurtCollider), "OnEnable")]
		private static class MeleeDashClearReusedAttackSnapshot
		{
			private static void Prefix(HurtCollider __instance)
			{
				// Colliders are re-enabled across attacks, and dropping the snapshot here keeps an
				// earlier attack's record from applying to the new one.
				MeleeDashAttackSnapshots.Remove(__instance);
			}
		}

		[HarmonyPatch(typeof(EnemyValuableThrower), "Throw")]
		private static class MeleeDashTrackThrownValuable
		{
			[HarmonyPriority(800)]
			private static bool Prefix(Enemy ___enemy, PhysGrabObject ___valuableTarget, PlayerAvatar ___playerTarget, out MeleeThrownValuableSource __state)
			{
				__state = null;
				if (MeleeDashControlled(___enemy))
				{
					// A dash-controlled enemy never throws. __state stays null, so the postfix
					// records nothing.
					return false;
				}
				ClassModPlugin active = Active;
				// The source is recorded only when combat is available and the enemy, item and
				// target are all present. It is stamped with the current combat stamp and scene
				// handle.
				__state = (((object)active != null && active.CombatAvailable && ___enemy && ___valuableTarget && ___playerTarget) ? new MeleeThrownValuableSource(___enemy, ___valuableTarget, CombatStamp, SceneManager.GetActiveScene().handle) : null);
				return true;
			}

			private static void Postfix(PhysGrabObject ___valuableTarget, MeleeThrownValuableSource __state)
			{
				// The record is stored only if Throw cleared valuableTarget while the item still
				// exists, that is, when this call released it.
				if (__state != null && !___valuableTarget && (bool)__state.Item)
				{
					// Remove comes first because Add throws on an existing key, so a rethrown item
					// replaces its older record.
					MeleeThrownValuables.Remove(__state.Item);
					MeleeThrownValuables.Add(__state.Item, __state);
				}
			}
		}

		[HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "ImpactGetPlayer")]
		private static class MeleeDashThrownImpactProtection
		{
			private static bool Prefix(PhysGrabObjectImpactDetector __instance, ref PlayerAvatar __result)
			{
				if (!MeleeDashDamageControlled(MeleeDashImpactEnemy(__instance)))
				{
					return true;
				}
				// A null player, with the original method skipped, makes the impact hit nobody.
				__result = null;
				return false;
			}
		}

		[HarmonyPatch(typeof(PhysGrabObject), "GrabStarted")]
		private static class MeleeDashClearThrownOwnerOnLocalGrab
		{
			private static void Postfix(PhysGrabObject __instance, PhysGrabber __0)
			{
				// A grab by a local player drops the item's thrown-valuable record.
				if ((bool)__0 && (bool)__0.playerAvatar && __instance.grabbedLocal)
				{
					MeleeThrownValuables.Remove(__instance);
				}
			}
		}
	}
}
