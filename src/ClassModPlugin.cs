/*
 * Declares the fields of a BepInEx plugin that BepInEx loads only into REPO.exe. The plugin also
 * receives Photon custom events and in-room callbacks. Game internals are reached through Harmony
 * AccessTools field references, a few plain reflection handles, and two open delegates over game
 * methods. ConditionalWeakTable fields attach extra records to game objects such as hurt
 * colliders, enemy parents, projectiles and grabbed objects. ThreadStatic fields carry per-thread
 * context from one call to the next. The remaining fields hold config entries, HUD layout numbers,
 * timers, and cached meshes, materials, textures and audio for the role abilities' visuals and
 * sounds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace RepoClassMod;

[BepInPlugin(Id, "레포 직업 모드", "0.7.74")]
[BepInProcess("REPO.exe")]
public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
{
    private Mesh runeQuad;
    /// <summary>
    /// A MaterialPropertyBlock lets one shared material be drawn with per-draw values such as a
    /// tint, without creating a material copy for each draw.
    /// </summary>
    private MaterialPropertyBlock runeTint;
    /// <summary>
    /// The "_TintColor" property. Shader.PropertyToID returns the same ID for the same name, so
    /// VfxColor equals CasterCoreTint; both refer to "_Color".
    /// </summary>
    private static readonly int VfxTintColor;
    private static readonly int VfxColor;
    /// <summary>
    /// Barrier timings in seconds: pursuit contact is .8, obstacle contact is 4, and attack windup
    /// is 4.5, so the windup outlasts obstacle contact by half a second.
    /// </summary>
    private const float BarrierPursuitContactSeconds = .8f;
    private const float BarrierObstacleContactSeconds = 4f;
    private const float BarrierAttackWindupSeconds = 4.5f;
    /// <summary>
    /// ConditionalWeakTable holds its keys weakly, so a record tied to a HurtCollider goes away
    /// once that managed collider object is garbage collected. These tables therefore need no
    /// manual removal when game objects are freed.
    /// </summary>
    private static readonly ConditionalWeakTable<HurtCollider, BangBarrierBlast> BangBarrierBlasts;
    private static readonly ConditionalWeakTable<HurtCollider, BeamerBeam> BeamerBeams;
    /// <summary>
    /// Each AccessTools.FieldRef returns a ref to one named field of the instance passed in.
    /// Callers can read and write private game fields, such as the beamer's target player and
    /// laser, without a reflection lookup on every call.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnemyBeamer, Enemy> BeamerEnemy;
    private static readonly AccessTools.FieldRef<EnemyBeamer, PlayerAvatar> BeamerPlayerTarget;
    private static readonly AccessTools.FieldRef<EnemyBeamer, SemiLaser> BeamerLaser;
    private static readonly AccessTools.FieldRef<EnemyBeamer, Transform> BeamerLaserStart;
    private static readonly AccessTools.FieldRef<EnemyBeamer, Vector3> BeamerHitPosition;
    private static readonly AccessTools.FieldRef<EnemyBeamer, bool> BeamerHitImpact;
    private static readonly AccessTools.FieldRef<SemiLaser, HurtCollider> BeamHurtCollider;
    private static readonly ConditionalWeakTable<HurtCollider, TrudgeHit> TrudgeHits;
    private static readonly AccessTools.FieldRef<HurtCollider, Collider> AttackCollider;
    private static readonly AccessTools.FieldRef<EnemyParent, Enemy> ParentEnemy;
    private static readonly AccessTools.FieldRef<PlayerController, float> SprintRechargeAmount;
    private static readonly AccessTools.FieldRef<PlayerAvatar, float> CrouchRestUpgrade;
    /// <summary>
    /// A BepInEx config entry: its Value is loaded from and saved to the plugin's config file, so
    /// players can change it without rebuilding.
    /// </summary>
    private ConfigEntry<float> barrierMaxHp;
    private float pendingBarrierStamina;
    /// <summary>
    /// Stored as a double, like nextHeartbeat and the other next-time stamps. A float has 24 bits
    /// of mantissa, so near 100,000 its step is 1/128, about .0078, while a double keeps
    /// sub-millisecond precision at the same size.
    /// </summary>
    private double nextBarrierRecovery;

    /// <summary>
    /// [ThreadStatic] gives each thread its own copy, which stays null on any thread that never
    /// assigns it. A value set before a call is visible only to code that runs on that same thread.
    /// </summary>
    [ThreadStatic] private static EnemyParent barrierDespawnBypass;
    private static readonly object InstantEnemyDeath;
    /// <summary>
    /// The value type is plain object, so an entry can mark an EnemyParent without carrying data.
    /// The mark disappears together with the collected EnemyParent.
    /// </summary>
    private static readonly ConditionalWeakTable<EnemyParent, object> instantEnemyDeaths;
    private static readonly AccessTools.FieldRef<Enemy, EnemyAttackStuckPhysObject> HeadObstacleCheck;
    private static readonly AccessTools.FieldRef<EnemyAttackStuckPhysObject, PhysGrabObject> HeadObstacleTarget;
    private static readonly AccessTools.FieldRef<EnemyHeadAnimationSystem, bool> HeadIdleBite;
    /// <summary>
    /// Reaches the same EnemyTriggerAttack.Attack field as MeleeDashHeadAttackRequested.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnemyTriggerAttack, bool> HeadChaseBite;
    private static readonly AccessTools.FieldRef<EnemyHeartHugger, Enemy> GasEnemy;
    /// <summary>
    /// The clearance of .12 is twenty times the stop skin of .006.
    /// </summary>
    private const float BarrierBodyClearance = 0.12f;
    private const float BarrierStopSkin = .006f;
    private ConfigEntry<float> castCueVolume;
    private int lastCueStage;
    private bool localCastDark;
    private bool localUltimatePose;
    /// <summary>
    /// A plain field rather than a ConfigEntry, so it starts as F2 on every run unless code assigns
    /// it. Its values are UnityEngine.InputSystem Key members.
    /// </summary>
    private Key localCastKey = Key.F2;
    private double nextCastVisualHeartbeat;
    private bool lastSentCastUltimatePose;
    private PhysGrabObject localMedium;
    private int localCastGrabRevision;

    private static readonly AccessTools.FieldRef<Enemy, bool> EnemyUsesVision;
    private static readonly AccessTools.FieldRef<Enemy, bool> EnemyUsesChase;
    private static readonly AccessTools.FieldRef<Enemy, float> ChaseDisabledTime;
    private static readonly AccessTools.FieldRef<EnemyVision, float> VisionDisabledTime;
    /// <summary>
    /// The ref yields the director's List&lt;string&gt; object itself, so adding or removing
    /// entries through it changes the same list the director holds.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnemyDirector, List<string>> DebugNoVision;

    /// <summary>
    /// At 22050 samples per second, a one-second clip at this rate holds 22050 samples and a
    /// .5-second clip holds 11025.
    /// </summary>
    private const int SpellAudioRate = 22050;
    private AudioSource castHumSource;
    private AudioSource castCueSource;
    private AudioClip castHum;
    private AudioClip castBreakSpark;
    /// <summary>
    /// The 2-second lease spans five heartbeat periods of .4 seconds.
    /// </summary>
    private const double CastVisualHeartbeatSeconds = .4;
    private const double CastVisualLeaseSeconds = 2;
    private CasterChargeVisualState activeCasterChargeVisuals;

    /// <summary>
    /// Same ID as VfxColor, since both are looked up from "_Color".
    /// </summary>
    private static readonly int CasterCoreTint;
    private MaterialPropertyBlock casterCoreProperties;
    private Material crystalSparkMaterial;
    private Material crystalCloudMaterial;
    private Material crystalActivationMaterial;
    private static readonly AccessTools.FieldRef<ValuableObject, float> ValueNow;
    private static readonly AccessTools.FieldRef<ValuableObject, bool> ValueSet;
    private static readonly AccessTools.FieldRef<ValuableObject, PhotonView> ValueView;
    /// <summary>
    /// Reads an int on PhysGrabber. localCastGrabRevision is declared as the same type.
    /// </summary>
    private static readonly AccessTools.FieldRef<PhysGrabber, int> GripRevision;

    private const int FirstCasterIcon = 11;
    private static readonly string[] CasterIconAssets;

    private static readonly string[] FireChargeGroundAssets;
    /// <summary>
    /// Tuple element names such as Flame and Top exist only at compile time; at runtime they are
    /// Item1 to Item7. Initializers fill them by position, so reordering this declaration changes
    /// which value each name reads.
    /// </summary>
    private static readonly (bool Flame, float Top, float Outer, float Inner, float Width, float End, float Hot)[] FireChargeOrbitArt;
    /// <summary>
    /// Turning speeds of the four charge marks, in degrees per second.
    /// </summary>
    private static readonly float[] FireChargeMarkSpeeds;
    private const float FireChargeOrbitFeather = 6f;
    private const float FireChargeOrbitPadding = 1.4f;
    private const float FireChargeArcInnerRadius = .14f;
    /// <summary>
    /// Inner radius .14 and outer radius .5 give an arc band .36 thick.
    /// </summary>
    private const float FireChargeArcOuterRadius = .5f;
    private const float FireChargeDetailPadding = 1.12f;
    private const float FireChargeUpgradeDuration = .43f;
    private static readonly float[] MeteorAftershockBeats;

    private bool lastLocalSpellDark;
    private Material casterCircleMaterial;
    private static readonly AccessTools.FieldRef<ParticlePrefabExplosion, PlayerAvatar> CasterExplosionPlayer;
    private static readonly AccessTools.FieldRef<ItemAttributes, SemiFunc.itemType> CasterPhysicalItemType;
    /// <summary>
    /// The ring band runs from 91.5 to 96.5, which is 5 units wide. Its outer diameter of 193 fits
    /// inside the 228-unit texture with 17.5 to spare on each side.
    /// </summary>
    private const float CastRingRadius = 91.5f;
    private const float CastRingOuterRadius = 96.5f;
    private const float CastRingTextureSize = 228f;
    private const float CastLabelWidth = 204f;
    private const float CastLabelTop = 101f;
    private const float CastLabelHeight = 67f;
    private const int CastRingResolution = 256;
    private const int CastRingColorBands = 256;
    private Texture2D castRingTexture;
    private Texture2D castStarTexture;
    private Texture2D castCaptionStarTexture;
    private Texture2D spellCastStarTexture;
    private Texture2D spellCaptionStarTexture;
    private static readonly Color ReviveRingGold;
    private static readonly Color ReviveTimerGold;
    private static readonly Color FireCastAccent;
    private static readonly Color FireCastLight;
    private static readonly Color DarkCastAccent;
    private static readonly Color DarkCastLight;
    private Color32[] castRingPixels;
    /// <summary>
    /// A per-pixel record: Pixel is an int and Bin an int alongside four float shape values. The
    /// array is rebuilt only where code assigns it.
    /// </summary>
    private (int Pixel, int Bin, float Turn, float Along, float Across, float Halo)[] castRingSamples;
    private const int CastGlyphCell = 96;
    /// <summary>
    /// Keyed by char, so each glyph is one UTF-16 code unit. Hangul syllables and Latin letters are
    /// one unit each, but a character outside the Basic Multilingual Plane would split into two
    /// keys.
    /// </summary>
    private Dictionary<char, (Rect Cell, float Advance)> castGlyphs;
    private Material effectHaloMaterial;
    private Texture2D effectHaloTexture;
    /// <summary>
    /// These constants concatenate at compile time. RosterKey becomes
    /// "local.repoclassmod.roster.v2" and Protocol becomes "local.repoclassmod.v3", so changing Id
    /// changes them, DuplicateRolesKey, and the BepInPlugin GUID together.
    /// </summary>
    private const string Id = "local.repoclassmod";
    private const string RosterKey = Id + ".roster.v2";
    private const string Protocol = Id + ".v3";
    /// <summary>
    /// Photon reserves event codes 200 and above for itself, so a custom event code such as 173
    /// must stay below 200.
    /// </summary>
    private const byte EventCode = 173;
    private const int RandomChoice = 5;
    private const float OfferDuration = 30;
    /// <summary>
    /// One declaration creates four separate config entries, each bound on its own.
    /// </summary>
    private ConfigEntry<Key> cycleKey, confirmKey, acceptKey, declineKey;
    private ConfigEntry<float> opacity, scale, offsetX, offsetY;
    private Room room;
    private int candidate;
    private bool soloInGame;
    private string incomingId;
    private Role incomingRole;
    /// <summary>
    /// Two float stamps share a declaration. They are kept apart from the double-based schedule
    /// fields such as nextWorldTick.
    /// </summary>
    private float incomingUntil, statusUntil;
    private static readonly Color HudGold, HudInk;
    private static readonly string MeleeCutRecoveryLabel;
    private const int FirstRevealIcon = 22;
    private static readonly string[] RevealIconAssets;
    /// <summary>
    /// The tile layout uses fixed units. Each tile is 90 wide and tiles step by 106, which leaves a
    /// 16-unit gap between neighbours. An icon of 50 leaves 32 of the 82-unit tile height for the
    /// rest.
    /// </summary>
    private const float RoleBadgeHeight = 70, AbilityTileWidth = 90, AbilityTileHeight = 82, AbilityTileIconHeight = 50;
    /// <summary>
    /// The key label is 50 by 17 and sits 3 units in from the tile edge, so it spans 53 of the
    /// tile's 90-unit width.
    /// </summary>
    private const float AbilityTileKeyWidth = 50, AbilityTileKeyHeight = 17, AbilityTileKeyInset = 3;
    private const float AbilityTileStep = 106, AbilityTileRightInset = 43, AbilityTileTopInset = 124, AbilityGuideClearance = 147;
    private GUIStyle hudLabel;

    /// <summary>
    /// Rows are 34 high and step by 40, which leaves 6 units between penalty rows.
    /// </summary>
    private const float PenaltyBodyWidth = 264, PenaltyRowHeight = 34, PenaltyRowStep = 40;
    private const float PenaltyDiamondSide = 11.313708f;
    private const int MeleeSprintUpgradeBonus = 1, MeleeTumbleLaunchUpgradeBonus = 2;
    /// <summary>
    /// At .4, a recovery of 10 scales to 4.
    /// </summary>
    private const float MeleeCutRecoveryMultiplier = .4f;
    private static readonly AccessTools.FieldRef<PlayerController, float> OriginalMoveSpeed;
    private static readonly AccessTools.FieldRef<PlayerTumble, PlayerAvatar> TumblePlayer;
    private static readonly AccessTools.FieldRef<PlayerAvatar, PlayerTumble> PlayerTumbleField;
    private static readonly AccessTools.FieldRef<PlayerHealth, PlayerAvatar> HealthOwner;
    private PlayerController passiveController;
    private float energyBonus;
    private bool localStealthBroken;
    /// <summary>
    /// Static and not readonly, so one value is shared by every instance of the plugin and outlives
    /// any single instance.
    /// </summary>
    private static float baseEnergy;

    /// <summary>
    /// Four minutes is 240 seconds once converted.
    /// </summary>
    private const int TankUltimateCooldownMinutes = 4;
    private const float TankGuardStamina = 3f;
    private ConfigEntry<Key> skillKey, ultimateKey, meleeDashKey;
    /// <summary>
    /// A Harmony instance groups the patches applied through it, so they can be removed as a set
    /// with UnpatchSelf.
    /// </summary>
    private Harmony combatHarmony;
    private double nextHeartbeat, nextTankGuardDrain;
    private float dashTimer;
    private double nextWorldTick, localNextHeal;
    private bool stopRequested;
    private bool lastInCombat;
    private AudioClip darkChargeHum, darkMeteorDescent;
    private static readonly AccessTools.FieldRef<PhysGrabObjectImpactDetector, PhysGrabCart> DashCargoCurrentCart;
    private static readonly AccessTools.FieldRef<PhysGrabObjectImpactDetector, float> DashCargoCartTimer;
    private static readonly AccessTools.FieldRef<PhysGrabObjectImpactDetector, PhysGrabObject> DashCargoImpactObject;
    /// <summary>
    /// The cart finish time is .12 seconds with a tolerance of .02, which allows a window from .10
    /// to .14 seconds.
    /// </summary>
    private const float DashCartFinishSeconds = .12f, DashCartFinishTolerance = .02f;
    /// <summary>
    /// With steps of .125, it takes 32 steps to cover DashDistance 4. DashStepUp .3 is the largest
    /// height change a single step may climb.
    /// </summary>
    private const float DashDuration = .16f, DashStep = .125f, DashStepUp = .3f, DashSkin = .04f, DashHeightEpsilon = .0001f;
    /// <summary>
    /// At .125 per step, 160 route points cover 20 units.
    /// </summary>
    private const int DashRoutePointLimit = 160;
    private const float DashDropThreshold = .36f;
    /// <summary>
    /// -100 is a world height, not a distance.
    /// </summary>
    private const float WorldFallLimit = -100f;
    private DashRoute localDashRoute;
    private float localDashLaunchAt;
    private bool localDashPrepared;
    private DashBody localDashBody;
    private static readonly Color FireDartAmber;
    private static readonly Color FireDartGold;
    private static readonly Color FireDartIvory;
    /// <summary>
    /// Seven opaque stops run from dark red to pale yellow.
    /// </summary>
    private static readonly Color32[] FireHeatColors;
    private const int FireWakeCoils = 3;
    private Material darkProjectileRibbonMaterial;
    private Texture2D darkProjectileRibbonTexture;

    /// <summary>
    /// 33 samples give 32 spans, so the arc's two ends are both sampled.
    /// </summary>
    private const int ImpactArcSamples = 33;
    private const int ImpactFlameTiles = 4;
    private static readonly Color ImpactRingTint;
    /// <summary>
    /// Embers start fading at 2.35 and the aftermath ends at 6, which leaves 3.65 seconds of fade.
    /// </summary>
    private const float FireMeteorAftermath = 6f, MeteorEmberFadeStart = 2.35f;
    private Mesh fireMeteorStone;
    private int nextSpellFlight;
    /// <summary>
    /// A double, unlike the float aftermath times. The fall of 2.55 seconds is longer than the
    /// 2.35-second ember fade start.
    /// </summary>
    private const double MeteorFallSeconds = 2.55;
    private Material fireMaterial, nativeSpellMaterial, meteorMaterial;
    private Texture2D emberTexture;
    private Mesh meteorMesh;
    private AudioClip meteorImpactSound, projectileImpactSound, burstImpactSound, meteorDescentSound;
    private Material deathSmokeMaterial, deathEmberMaterial;

    private static readonly Color GlassMint, GlassTextWhite;
    private static readonly Color GlassPenalty;
    private static readonly Color MeleeHudAccent, MeleeHudKey;
    private static readonly Color MeleeHudEdge;
    private GUIStyle glassLabel;
    private const int HealerRoleIcon = 23;
    /// <summary>
    /// The badge is 228 wide, the same number as CastRingTextureSize.
    /// </summary>
    private const float RoleBadgeWidth = 228f;
    private static readonly Color HealerCombatGold, HealerTitleGold, HealerFooterGold;
    private const string SingleHealTitle = "단일 치유";
    private const string SingleHealGuide = "동료를 회복시킬 때 우클릭을 함께 누르면 체력 대신\n스태미나를 이용하여 회복.\n초당 스태미나 20 소모. 체력 20 회복.\n치유 중 스태미나 자연 회복 정지.";
    private const string ReviveTitle = "부활";
    private const float RoleGuideSectionInset = 22, RoleGuideHintWidth = 505, RoleGuideIconHeight = 50;
    private const float RoleGuideIconColumnWidth = 72, RoleGuideIconTopPadding = 6, RoleGuideHeaderRuleY = 41;
    private const float RoleGuideHeaderRuleHeight = .9f, RoleGuideIntroTop = 41.9f, RoleGuideIntroPadding = 12.5f;
    /// <summary>
    /// -4 + 12 folds to 8 at compile time.
    /// </summary>
    private const float RoleGuideDividerHeight = 12f, RoleGuideDividerOffset = -4f + 12f;
    private const float RoleGuideBodyTop = 34f, RoleGuideSectionSpacing = 50, RoleGuideFooterSpace = 50;
    /// <summary>
    /// The guide takes .95 and the hint .84 of the HUD scale.
    /// </summary>
    private const float RoleGuideHudRatio = .95f, RoleGuideHintHudRatio = .84f;
    /// <summary>
    /// 56 / 2160 is about .02593, the same proportion as 28 out of 1080.
    /// </summary>
    private const float RoleGuideTopFraction = 56f / 2160f;
    private const float RoleGuideRightInset = 40;
    private Vector2 roleGuideScroll;
    private Role? scrolledGuideRole;
    private bool scrolledGuideDark;
    private const float RoleNameSlant = .1f;

    private const int HealerSingleIcon = 19;
    private const int HealerAreaIcon = 20;
    private const int HealerReviveIcon = 21;
    private const float HolyRingRadiusInTexture = .455f;
    private HealingSigilTint healingSealTint;
    /// <summary>
    /// The long rim glint of 13.5 is about 7 percent of the rim art radius of 191.
    /// </summary>
    private const float HealingRimArtRadius = 191f, HealingRimLongGlint = 13.5f, HealingFieldAuraGlow = .82f;
    private static readonly float[] HealingRimAngleNudges;
    private static readonly Color HealingCenterLight;
    private static readonly Color HealingChampagne, HealingGold, HealingLeafGold, HealingRimGlintTint;
    private Texture2D hudGlyphAtlas;
    private bool triedHudGlyphAtlas;
    /// <summary>
    /// Digit separators spell 8,000,000. At 1920 by 1080, one frame covers 2,073,600 pixels, so
    /// this equals a little under four such frames.
    /// </summary>
    private const int HudFramePixelBudget = 8_000_000;
    private int hudFramePixels;

    private AudioClip immunityPing;
    private AudioSource immunityAudio;
    private static readonly AccessTools.FieldRef<MenuCursor, GameObject> NativeCursorMesh;
    private GameObject hiddenLobbyCursorMesh;
    private Texture2D lobbyCursorTexture;
    /// <summary>
    /// Reads the menu manager's current page index, while VisibleNativeMenuPage further down reads
    /// a MenuPage object.
    /// </summary>
    private static readonly AccessTools.FieldRef<MenuManager, MenuPageIndex> CurrentMenuPageIndex;

    private Mesh luminousSphere, luminousDiamond, luminousLeaf;
    private Material luminousMoteMaterial;
    private Texture2D luminousMoteRamp;
    private MaterialPropertyBlock flowingLightProperties;

    /// <summary>
    /// 360 + 198 = 558 degrees per second, which is one full turn about every .645 seconds.
    /// </summary>
    private const float BuffFloorRadius = .92f, BuffFloorDegreesPerSecond = 360 + 198;
    private static readonly Color BuffVividRed, BuffHotEdge;
    private MaterialPropertyBlock meleeBuffRibbonTint;
    private const float BuffSparkAngle = 2.399963f;
    private Material meleeBuffNeedleInk, meleeBuffEmberInk, meleeBuffFlareInk;
    private Texture2D meleeBuffNeedleTexture, meleeBuffEmberTexture;
    private Mesh meleeBuffNeedleMesh;
    private const float MeleeBuffDuration = 8f;
    /// <summary>
    /// The burst of .56 seconds is 7 percent of the 8-second buff.
    /// </summary>
    private const float MeleeBuffBurstDuration = .56f;
    private static readonly Color BuffScarlet, BuffCoral, BuffWhite;
    private Material meleeBuffEmberMaterial;

    /// <summary>
    /// Static but not readonly, unlike most tables here, so the whole table can be replaced by
    /// assignment, which drops every entry at once.
    /// </summary>
    private static ConditionalWeakTable<PhysGrabObject, MeleeThrownValuableSource> MeleeThrownValuables;
    /// <summary>
    /// Also reassignable. Each snapshot is keyed weakly by a HurtCollider.
    /// </summary>
    private static ConditionalWeakTable<HurtCollider, MeleeDashAttackDamageSnapshot> MeleeDashAttackSnapshots;
    private static readonly AccessTools.FieldRef<EnemyBombThrower, Enemy> MeleeBombThrowerEnemy;
    private const float MeleeDashContactSkin = .02f;
    private int nextMeleeDashCastId;
    private const double MeleeDashControlMaxLease = 3;
    /// <summary>
    /// The prediction lease of .35 seconds is far shorter than the 3-second maximum control lease.
    /// </summary>
    private const double MeleeDashPredictionLease = .35;
    /// <summary>
    /// Caps a control batch at 64 entries, the same number as PendingMonsterReactionLimit.
    /// </summary>
    private const int MeleeDashControlBatchLimit = 64;
    private static readonly AccessTools.FieldRef<EnemyStateStunned, float> MeleeDashNativeStunTimer;
    private const float DashCutFreezeSeconds = 2.0f;

    private static readonly AccessTools.FieldRef<Enemy, EnemyStateStunned> MonsterStunState;
    /// <summary>
    /// MethodDelegate binds Set once as an open delegate: the first argument is the
    /// EnemyStateStunned to act on and the second is the float Set takes. Calls then skip
    /// reflection.
    /// </summary>
    private static readonly Action<EnemyStateStunned, float> StartMonsterStun;
    private static readonly AccessTools.FieldRef<PhysGrabObject, bool> DashHeldFrozen;
    private static readonly AccessTools.FieldRef<PhysGrabObject, float> DashHeldFrozenTimer;
    private static readonly AccessTools.FieldRef<PhysGrabObjectImpactDetector, float> DashHeldImpactTimer;
    private int nextDashHeldToken;
    private static readonly AccessTools.FieldRef<EnemyShadow, Enemy> MeleeDashShadowEnemy;
    private static readonly AccessTools.FieldRef<EnemyTriggerAttack, bool> MeleeDashHeadAttackRequested;
    private const int MeleeDashIcon = 28;
    private const int MeleeDashBaseCost = 6;
    /// <summary>
    /// A double window of 10 for repeats, measured against double stamps.
    /// </summary>
    private const double MeleeDashRepeatWindow = 10;
    private const float MeleeDashDistance = 8f;
    /// <summary>
    /// The pull radius of 3 with a stop distance of .8 leaves up to 2.2 units of travel for a
    /// pulled target.
    /// </summary>
    private const float MeleePullRadius = 3f;
    private const float MeleePullDuration = .5f;
    private const float MeleeKnockdownDuration = 2f;
    private const float MeleePullStopDistance = .8f;
    private static readonly string MeleeDashGuide;
    private static readonly AccessTools.FieldRef<EnemyRigidbody, PhysGrabObjectImpactDetector> MeleePullImpactDetector;
    private float localMeleeDashUntil;
    private const float MeleePullDashImpactDuration = .5f;

    private const int PullWaveSegments = 80;
    /// <summary>
    /// The wave radius of 3.13 reaches .13 beyond MeleePullRadius.
    /// </summary>
    private const float PullWaveRadius = 3.13f;
    private static readonly Color PullWaveRed;
    private static readonly (float Angle, float InnerEdge, float Streak, float Origin, float Travel)[] PullWaveProfile;

    private const float MeleePullDashTrailRelease = .2f;
    /// <summary>
    /// 17 samples give 16 trail segments.
    /// </summary>
    private const int MeleePullDashTrailSamples = 17;
    private static readonly Color MeleePullTrailRed, MeleePullTrailHotRed;
    /// <summary>
    /// Only the last two rows have End set.
    /// </summary>
    private static readonly (float Height, float Length, float Width, float Start, float Wobble, float Phase, bool End)[] MeleePullDashStreaks;
    /// <summary>
    /// 5 samples give 4 body-trail segments.
    /// </summary>
    private const int SlashBodyTrailSamples = 5;
    private const float SlashBodyTrailRelease = .18f, SlashBodyCoreFeatherScale = 1.48f;
    private static readonly (float Angle, float Length, float Width, float Start, float Wobble, float Phase, float End)[] SlashBodyStreaks;
    /// <summary>
    /// Distances rise from -.76 to .21, with zero alpha at both ends.
    /// </summary>
    private static readonly (float Distance, Color Color)[] OpeningBladeBands;
    private static readonly (float Distance, Color Color)[] OpeningVeilBands;
    private Material meleeSlashTraceMaterial;
    private Texture2D meleeSlashTraceMask;
    private static readonly Color SlashSparkRed;
    private static readonly Color SlashRed, SlashCoral, SlashWhite;
    /// <summary>
    /// Within the 1.12-second slash visual, the sweep draws for .16 seconds and fading begins at
    /// .22. The windup of .4 is a separate span.
    /// </summary>
    private const float SlashWindupSeconds = .4f, SlashTraceHeight = .62f, SlashVisualDuration = 1.12f, SlashSweepDrawDuration = .16f, SlashSweepFadeStart = .22f;
    private MeleeSlashVisual dashCutVisual;
    private Mesh meleeSlashMesh;
    private const int MeleeBuffIcon = 9, MeleeUltimateIcon = 10;
    private static readonly Color MeleeRed, MeleeOrange, MeleeHot;
    private Material meleeVisualMaterial;
    private AudioClip meteorEmberSound;
    /// <summary>
    /// The ember sound lags by .3 seconds.
    /// </summary>
    private const float MeteorEmberSoundDelay = .3f;
    private Camera meteorLightingCamera;
    private int meteorLightingScene;
    private Color meteorBaseAmbient;
    /// <summary>
    /// Three fog values are saved next to meteorBaseAmbient, keeping a set of scene lighting
    /// values.
    /// </summary>
    private float meteorBaseFogStart, meteorBaseFogEnd, meteorBaseFogDensity;
    private static readonly (float Start, float Lateral, float Vertical, float Radius, float Spin, float Arc)[] MeteorAccentOrbits;
    /// <summary>
    /// Orbits carry 22 sparks each, plus 26 stray sparks.
    /// </summary>
    private const int ReadySparksPerOrbit = 22, ReadyStraySparks = 26;
    /// <summary>
    /// 6.2831855 is 2π as a float, one full turn in radians, and equals TankGuardOrbitTurn.
    /// </summary>
    private const float ReadySparkTau = 6.2831855f;
    private static readonly (float Start, float Lateral, float Vertical, float Radius, float Spin)[] ReadySparkOrbits;
    private static readonly (float Offset, float Width, float Alpha, float Bloom)[] ReadySparkRows;
    private static readonly (float Side, float Alpha, float Bloom)[] ReadySparkColumns;
    private static readonly Color DarkMeteorEdge, DarkMeteorViolet, DarkMeteorHighlight;

    private static readonly AccessTools.FieldRef<EnemyParent, float> MonsterValuableSpawnTimer;
    private static readonly object RoleKillMarker;
    [ThreadStatic] private static EnemyHealth spellDamageTarget;
    [ThreadStatic] private static EnemyHealth roleExecutionTarget;
    /// <summary>
    /// An instance table that is neither static nor readonly, unlike most others. It can be
    /// replaced when respawnPaceChecked is reset.
    /// </summary>
    private ConditionalWeakTable<EnemyParent, object> respawnPacePlayerKills;
    private bool respawnPaceChecked;

    private const float MonsterReactionOpacity = .35f;
    private const double MonsterReactionDuration = 1.9;
    /// <summary>
    /// Caps pending reactions at 64.
    /// </summary>
    private const int PendingMonsterReactionLimit = 64;
    private static readonly int MonsterOverlayColor;
    private static readonly int MonsterOverlayAmount;
    /// <summary>
    /// Returns the EnemyHealth's own List&lt;Material&gt;, so edits through it change that list.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnemyHealth, List<Material>> MonsterReactionMaterials;
    private Camera monsterReactionCamera;
    private bool monsterReactionPassActive;
    /// <summary>
    /// Ordered from 2 up to 12 metres.
    /// </summary>
    private static readonly float[] RangeMarks;
    private const float RangePreviewHeaderY = 18, RangePreviewHeaderHeight = 52;
    /// <summary>
    /// 18 + 52 = 70, the header's lower edge.
    /// </summary>
    private const float RangePreviewHeaderBottom = RangePreviewHeaderY + RangePreviewHeaderHeight;
    private ConfigEntry<bool> rangePreviewEnabled;
    private bool rangePreview;
    private Vector3 rangeOrigin, rangeDirection;
    private Camera rangeCamera;

    /// <summary>
    /// A 3.5-second cast. Moving more than .06 from localReviveCastOrigin counts against the cast's
    /// tolerance.
    /// </summary>
    private const float ReviveCastSeconds = 3.5f, ReviveCastMoveTolerance = .06f;
    /// <summary>
    /// Gives 3 seconds of grace beyond the cast, as a double.
    /// </summary>
    private const double ReviveCastConfirmationGrace = 3;
    private const string ReviveCastCanceled = "시전 취소";
    private double localReviveCastUntil;
    private int localReviveCastToken;
    private Vector3 localReviveCastOrigin;

    /// <summary>
    /// The same 22050-per-second rate as SpellAudioRate.
    /// </summary>
    private const int ReviveCastCueRate = 22050;
    private AudioClip reviveCastCue;
    private const float ReviveChargeRadius = 1.1f;
    private static readonly Color ReviveChargeGold, ReviveChargeIvory;
    /// <summary>
    /// The seal radius of 1.67 is larger than ReviveChargeRadius of 1.1. Rim close (.24) and open
    /// (.04) are separate thresholds.
    /// </summary>
    private const float ReviveSealRadius = 1.67f, ReviveBloomScale = 1.12f, ReviveRimCloseAt = .24f, ReviveRimOpenAt = .04f;

    private const string DuplicateRolesKey = Id + ".allowDuplicateRoles.v1";
    private ConfigEntry<bool> allowDuplicateRoles;
    private bool roleSettingsRetryValue;
    private float roleSettingsRetryAt;
    private ConfigEntry<Key> guideKey;
    private ConfigEntry<bool> showAbilityHints;
    /// <summary>
    /// Nullable Role fields: null means no role is held, which is distinct from any enum value.
    /// </summary>
    private Role? lastGuideRole;
    private bool guidePinned;
    private float guideUntil;
    private Role? revealedRole;
    private float revealStarted;
    private const float RevealDuration = 2.8f;
    private const string HealerCasterStaminaGuide = "스태미나 업그레이드 효과 1.5배.";
    /// <summary>
    /// 15 per upgrade against StaminaPerUpgrade 10 is a ratio of 1.5, the same 1.5 written in
    /// HealerCasterStaminaGuide. Change both together.
    /// </summary>
    private const int HealerCasterStaminaPerUpgrade = 15;
    private AbilityHint? currentHint;
    private float hintUntil, lastHintEvent;
    private Font guideFont;
    private GUIStyle guideTitle, supportGuideBody;

    private const string MeteorImpactGuide = "전방에 운석이 떨어져 벽을 무시하고 넓은 범위에 피해를 입힌다.";
    private static readonly string DarkLifeStealGuide;
    private static readonly AccessTools.FieldRef<MenuManager, MenuPage> VisibleNativeMenuPage;
    private static readonly AccessTools.FieldRef<MenuManager, List<MenuPage>> NativeMenuOverlays;
    private static readonly AccessTools.FieldRef<MenuPage, MenuPage.PageState> NativeMenuPageState;
    private ConfigEntry<Key> rolePanelKey;
    private ConfigEntry<bool> showRolePanel;
    /// <summary>
    /// The SlowProjectile key is weak, but the PlayerAvatar value is held strongly for as long as
    /// the projectile lives.
    /// </summary>
    private static readonly ConditionalWeakTable<SlowProjectile, PlayerAvatar> VoidStaffCasters;
    private ConfigEntry<float> ownSkillEffectsVolume, otherSkillEffectsVolume;
    private AudioSource localSkillCueSource;
    /// <summary>
    /// Unity has layers 0 to 31, so 31 is the highest valid index.
    /// </summary>
    private const int WarmupLayer = 31;
    private GameObject skillRendererRoot;
    private Camera skillRendererCamera;
    private RenderTexture skillRendererTarget;
    private LineRenderer skillRendererLine;
    private ParticleSystem skillRendererParticles;
    private bool skillRendererWarmupFailed;
    private GameObject skillAudioProbe;
    private AudioClip skillAudioSilence;
    /// <summary>
    /// An IEnumerator&lt;Action&gt; hands out one Action per MoveNext through Current, so the
    /// warmup work can be spread across calls by advancing it one step at a time.
    /// </summary>
    private IEnumerator<Action> skillWarmup;
    /// <summary>
    /// A CommandBuffer records rendering commands that run only when it is executed or attached to
    /// a camera.
    /// </summary>
    private CommandBuffer skillWarmupCommands;
    private RenderTexture skillWarmupTarget;
    private Mesh skillWarmupQuad;
    private bool skillGpuWarmupFailed;
    private Material spellFlameMaterial;
    private Texture2D spellFlameTexture;
    /// <summary>
    /// A 14 by 14 grid has 196 cells. Up to 3 spells and 4 patches are drawn.
    /// </summary>
    private const int SpellFogGrid = 14, SpellFogSpellLimit = 3, SpellFogPatchLimit = 4;
    private Camera spellFogCamera, spellFogSource;
    private RenderTexture spellFogTexture;
    private Material spellFogMaterial;
    private Rect spellFogViewport;
    /// <summary>
    /// The far clip is saved with the fog camera fields, separate from the source camera.
    /// </summary>
    private float spellFogFarClip;
    private bool spellFogRenderFailed;
    private int displayedSpellStage;
    private static readonly Color DarkSpellLight, DarkSpellCore;
    /// <summary>
    /// Fractions climb from 0 to 1 in order.
    /// </summary>
    private static readonly (float Fraction, Color32 Color)[] DarkHeatColors;
    private static readonly (float Fraction, Color32 Color)[] DarkProjectileHeatColors;
    /// <summary>
    /// 256 entries, built from DarkHeatColors.
    /// </summary>
    private static readonly Color32[] DarkTextureRamp;
    private static readonly Color32[] DarkDartTextureRamp;
    /// <summary>
    /// Reads "isDisabled", the same field as Disabled.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> StealthPlayerDisabled;
    private static readonly AccessTools.FieldRef<Enemy, EnemyVision> StealthVision;
    /// <summary>
    /// Refs to the vision dictionaries themselves, so changes made through them reach the
    /// EnemyVision's own dictionaries.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnemyVision, Dictionary<int, int>> StealthVisionCount;
    private static readonly AccessTools.FieldRef<EnemyVision, Dictionary<int, bool>> StealthVisionTriggered;
    private static readonly AccessTools.FieldRef<EnemyVision, PlayerAvatar> StealthVisionPlayer;
    private static readonly AccessTools.FieldRef<Enemy, EnemyOnScreen> StealthOnScreen;
    private static readonly AccessTools.FieldRef<EnemyOnScreen, Dictionary<int, bool>> StealthObservers;
    /// <summary>
    /// Records are keyed weakly by balloon. Each AnonymousBalloonPop lives as long as its balloon.
    /// </summary>
    private static readonly ConditionalWeakTable<BirthdayBoyBalloon, AnonymousBalloonPop> AnonymousBalloonPops;
    private static readonly ConditionalWeakTable<PlayerAvatar, StealthContactProbe> StealthContactProbes;
    private const float BarrierNearbyCueDistance = 10;
    private float localBarrierHitUntil, localBarrierContactUntil;
    private static readonly Color BarrierFloorMint, BarrierLineTeal, BarrierLineMint, BarrierLimeLight, BarrierGoldLight, BarrierIvoryLight, BarrierWhiteCyan;
    /// <summary>
    /// Bands run from .055 to .365, a span of .31.
    /// </summary>
    private const float BarrierBandNear = .055f, BarrierBandFar = .365f;
    private static readonly Color BarrierInteriorTeal;
    private Material barrierInteriorMaterial;
    private const float SupportSigilSize = 2.55f;
    /// <summary>
    /// 21 glint samples across the sigil.
    /// </summary>
    private const int SupportSigilGlintResolution = 21;
    private static readonly Color SupportWardMint, SupportSparkMint;
    private Material barrierMaterial, barrierCore, barrierFilm;
    private Texture2D barrierTexture, barrierCoreTexture, barrierFilmTexture, stealthGradient;
    private AudioClip effectOffCue;
    private bool wasCloaked;
    private bool hadLocalBarrier;
    private float effectCueUntil;
    private Color effectCueColor;
    private AudioClip healingStartCue;
    private AudioClip reviveCue;
    private const float ReviveCueDuration = 4.1f;
    private const int GlassGlyphCell = 104;
    /// <summary>
    /// The glyph cell is 104, which leaves 32 units around a 72-unit em. Tracking adds 1.5 units
    /// and a word space adds 16.
    /// </summary>
    private const float GlassGlyphEm = 72f, GlassGlyphTracking = 1.5f, GlassWordSpace = 16;
    private bool triedGlassType;

    private const int SupportBarrierIcon = 17, SupportStealthIcon = 18;
    private static readonly Color SupportStealthJade;
    private static readonly AccessTools.FieldRef<PlayerAvatarVisuals, GameObject> SupportMeshParent;
    private Material stealthLines;
    private const float BarrierRiseDuration = .28f;

    private static readonly Color TankEnergyBlue, TankEnergyCyan, TankEnergyWhite;
    private const float TankGuardActivationDuration = .36f;
    /// <summary>
    /// The five floats are unnamed, so code reads them as Item1 to Item5 in initializer order.
    /// </summary>
    private static readonly (float, float, float, float, float)[] TankGuardActivationPaths;
    private const float TankGuardAggroRange = 8f;
    private const float TankGuardCircleScale = .6f;
    private const float TankGuardCircleRadius = 1.38f;
    private Mesh tankGuardCircleMesh;
    private Material tankGuardCircleMaterial;
    private Color32[] tankGuardCircleColors;
    private GuardCircleVertex[] tankGuardCircleVertices;
    private static readonly Color TankGuardMoteBlue, TankGuardMoteReflection;
    private static readonly Vector3 TankGuardMoteLight;
    private static readonly Vector3[] TankGuardMoteOutline;
    /// <summary>
    /// Seven unnamed elements, with a Vector3 sixth.
    /// </summary>
    private static readonly (float, float, float, float, float, Vector3, float)[] TankGuardMotePaths;
    private Mesh tankGuardMoteMesh;
    private Material tankGuardMoteMaterial;
    private static readonly AccessTools.FieldRef<EnemyGnomeDirector, PlayerAvatar> GnomeChaseTarget;
    private static readonly AccessTools.FieldRef<EnemyBangDirector, PlayerAvatar> GuardBangTarget;
    /// <summary>
    /// Plain FieldInfo and MethodInfo handles. Each use goes through reflection, unlike the
    /// FieldRef delegates.
    /// </summary>
    private static readonly FieldInfo GuardLoomAnnoyed;
    private static readonly FieldInfo GuardBeamerDestination;
    private static readonly MethodInfo GuardBeamerQueueTarget;
    /// <summary>
    /// Looked up by exact runtime Type, so an enemy subclass does not match an entry stored under
    /// its base type.
    /// </summary>
    private static readonly Dictionary<Type, GuardNativePursuit> GuardNativePursuits;
    private const float TankGuardOrbitTurn = 6.2831855f;
    private static readonly Color TankGuardOrbitBlue, TankGuardOrbitWhite, TankGuardOrbitLilac, TankGuardOrbitHighlight;
    private const float GuardShellRadius = .71f, GuardShellHeight = .77f;
    private static readonly Color GuardShellBlue, GuardShellLilac, GuardShellReflection;
    private static readonly float[] GuardShellFacetCuts;
    private static readonly (float, float, float, float, float, Vector2)[] GuardShellPatches;
    private Mesh tankGuardShellMesh;
    private Material tankGuardShellMaterial;
    private const float TankGuardBurstEmissionTime = .24f;
    private const float TankGuardGroundGlowRadius = .84000003f;
    private static readonly Color TankGuardSustainBlue;
    private Material tankGuardGroundMaterial, tankGuardStreakMaterial, tankGuardParticleMaterial, tankGuardFloorRingMaterial;
    private Texture2D tankGuardGroundTexture, tankGuardParticleTexture, tankGuardFloorRingTexture;
    /// <summary>
    /// At a ratio of .6, 100 incoming damage would give 60.
    /// </summary>
    private const float TankGuardReflectionRatio = .6f;
    private const int TankReflectionKnockdownPercent = 10;
    private const float TankReflectionKnockdownSeconds = 3f;
    /// <summary>
    /// Age limits in seconds, as doubles: up to 5 in the past and .5 in the future.
    /// </summary>
    private const double TankReflectionMaximumAge = 5, TankReflectionFutureTolerance = .5;
    private static readonly AccessTools.FieldRef<EnemyDirector, List<EnemyParent>> TankReflectionSpawnedEnemies;
    private static readonly AccessTools.FieldRef<EnemyHealth, float> TankReflectionResistance;
    /// <summary>
    /// Per-thread reflection state. The depth is an int counter that starts at 0 on each thread.
    /// </summary>
    [ThreadStatic] private static int tankReflectionDepth;
    [ThreadStatic] private static EnemyHealth tankReflectionTarget;
    [ThreadStatic] private static int tankReflectionInput;
    [ThreadStatic] private static bool tankReflectionFinalPending;
    /// <summary>
    /// A long instance counter, so it would take 2^63 increments to overflow.
    /// </summary>
    private long tankReflectionSequence;
    [ThreadStatic] private static Enemy tankDamageSource;
    [ThreadStatic] private static bool tankDamageSourceSuppressed;
    private const int TankTrackingIcon = 27;
    /// <summary>
    /// Tracking lasts 15 seconds with a 2-second cooldown. Names show for 2 seconds.
    /// </summary>
    private const float TankTrackingDuration = 15f, TankTrackingCooldown = 2f, TrackingNameDuration = 2f;
    private const float TrackingProbeStride = .24f, TrackingStepHeight = .65f, TrackingArrowLift = .027f;
    private const float TrackingHeightRange = 2.4f, TrackingHeightDifference = .9f, TrackingTrailScale = .7f;
    /// <summary>
    /// The lead gap of 1.68 exceeds the minimum visible spacing of 1.24 by .44.
    /// </summary>
    private const float TrackingLeadGap = 1.68f, TrackingMinimumVisibleSpacing = 1.24f;
    private static readonly AccessTools.FieldRef<AssetManager, Vector3> DisabledHeadPosition;
    private static readonly Vector2[] TrackingArrowFootprint;
    private ConfigEntry<Key> trackingKey, trackingTargetKey;
    private PlayerAvatar trackingTarget;
    private float trackingUntil, trackingReady, trackingNameUntil;
    private Transform trackingDisplay;
    private TrackingMarker trackingLead, trackingHeightMarker;
    private Vector3 trackingTrailFrom, trackingTrailTarget, trackingFirstBearing;
    private float trackingNextTrailUpdate, trackingTrailStart;
    /// <summary>
    /// The marker spans .497 forward and .496 back, .993 in length, and .512 in width.
    /// </summary>
    private const float TrackingMarkerHalfWidth = .256f, TrackingMarkerFront = .497f, TrackingMarkerBack = .496f;
    private Mesh trackingMarkerMesh;
    /// <summary>
    /// A 10-unit trail at a spacing of 1.95 fits five marks, since 10 / 1.95 is about 5.1.
    /// </summary>
    private const float TrackingTrailSpacing = 1.95f, TrackingTrailLength = 10f, TrackingTrailTargetClearance = .35f;
    private const float TrackingNavSnapRange = .7f, TrackingNavSnapHeight = .42f;
    /// <summary>
    /// NavMesh.CalculatePath fills an existing NavMeshPath, so one cached instance can be refilled
    /// instead of allocating a new one.
    /// </summary>
    private NavMeshPath trackingNavPath;
    private static readonly Color TankUltimateGlowBlue;
    private const int BeltEdgeSteps = 8;
    private static readonly Color TauntRed;
    private Material tankUltimateStarMaterial;
    private Texture2D tankUltimateStarTexture;

    private const int TankDefenseIcon = 7, TankUltimateIcon = 8;
    private const float SupportGunRangeMultiplier = 1.4f;
    /// <summary>
    /// Applied to a hit of 50, these multipliers would give 40 for tank and 30 for caster.
    /// </summary>
    private const float TankShopWeaponDamageMultiplier = .8f, CasterWeaponDamageMultiplier = .6f;
    /// <summary>
    /// A base of 50 for the headbutt.
    /// </summary>
    private const int MeleeHeadbuttBaseDamage = 50;
    private static readonly ConditionalWeakTable<HurtCollider, AttackTag> AttackTags;
    private static readonly AccessTools.FieldRef<HurtCollider, PlayerAvatar> DamagePlayer;
    private static readonly AccessTools.FieldRef<HurtCollider, PlayerAvatar> DamagePlayerOverride;
    private static readonly AccessTools.FieldRef<PhysGrabObject, PlayerAvatar> LastGrabber;
    private static readonly AccessTools.FieldRef<ItemGun, HurtCollider> BulletCollider;
    private static readonly AccessTools.FieldRef<SemiLaser, HurtCollider> LaserCollider;
    private static readonly AccessTools.FieldRef<ItemGun, ItemToggle> GunToggle;
    private static readonly AccessTools.FieldRef<ItemGun, PhysGrabObject> GunGrab;
    private static readonly AccessTools.FieldRef<ItemToggle, int> ToggleView;
    private static readonly AccessTools.FieldRef<ItemMelee, HurtCollider> MeleeCollider;
    private static readonly AccessTools.FieldRef<PhysGrabObjectImpactDetector, PhysGrabObject> ImpactObject;
    private static readonly AccessTools.FieldRef<EnemyHealth, Enemy> HealthEnemy;
    /// <summary>
    /// Per-thread attack context, null on threads that never assign it.
    /// </summary>
    [ThreadStatic] private static AttackTag currentAttack;
    [ThreadStatic] private static int flatDamage = -1;
    /// <summary>
    /// "isDisabled", the same field StealthPlayerDisabled reads.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> Disabled;
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> Dead;
    private static readonly AccessTools.FieldRef<PlayerAvatar, PlayerDeathHead> DeathHead;
    private static readonly AccessTools.FieldRef<PlayerHealth, int> Health;
    private static readonly AccessTools.FieldRef<PlayerHealth, int> MaxHealth;
    private static readonly AccessTools.FieldRef<PlayerHealth, bool> HealthReady;
    private static readonly AccessTools.FieldRef<PlayerHealth, PhotonView> HealthView;
    private static readonly AccessTools.FieldRef<PlayerHealth, float> Invincible;
    private static readonly AccessTools.FieldRef<PhysGrabber, StaticGrabObject> StaticGrab;
    private static readonly AccessTools.FieldRef<PlayerHealthGrab, StaticGrabObject> NeckGrab;
    private static readonly AccessTools.FieldRef<PhysGrabber, PhysGrabObject> PhysicalGrab;
    private static readonly AccessTools.FieldRef<Enemy, PlayerAvatar> ChaseTarget;
    private static readonly AccessTools.FieldRef<Enemy, int> ChaseView;
    private static readonly AccessTools.FieldRef<Enemy, EnemyState> ChaseState;
    private static readonly AccessTools.FieldRef<Enemy, EnemyParent> HearingEnemyParent;
    private static readonly AccessTools.FieldRef<EnemyParent, bool> HearingEnemySpawned;
    private static readonly AccessTools.FieldRef<Enemy, EnemyStateInvestigate> EnemyInvestigation;
    /// <summary>
    /// Chained refs reach from Enemy to EnemyHealth to its int hp.
    /// </summary>
    private static readonly AccessTools.FieldRef<Enemy, EnemyHealth> MonsterHealth;
    private static readonly AccessTools.FieldRef<EnemyHealth, int> MonsterHp;
    private static readonly AccessTools.FieldRef<Enemy, EnemyNavMeshAgent> MonsterAgent;
    private static readonly AccessTools.FieldRef<Enemy, EnemyRigidbody> MonsterBody;
    private static readonly AccessTools.FieldRef<EnemyRigidbody, Rigidbody> MonsterRigidbody;
    private static readonly AccessTools.FieldRef<PlayerController, Rigidbody> ControllerBody;
    /// <summary>
    /// Same pattern for Death. The first argument is the EnemyHealth instance and the second is
    /// the Vector3 Death takes.
    /// </summary>
    private static readonly Action<EnemyHealth, Vector3> KillMonster;
    /// <summary>
    /// The area is 3 wide around the healer and spans from 2 below to 5 above, a vertical band of
    /// 7.
    /// </summary>
    private const float AreaHealRadius = 3, AreaHealAbove = 5, AreaHealBelow = 2;
    private const float ReviveHearingRadius = 2;
    /// <summary>
    /// A tick window of 1.15 seconds, as a double.
    /// </summary>
    private const double HealTickWindow = 1.15;
    /// <summary>
    /// The short dash covers 4 with a width of 2, against MeleeDashDistance 8.
    /// </summary>
    private const float DashDistance = 4, DashWidth = 2;
    private double localNextHealHold;
    private bool localHealing;
    private double localSingleHealUntil;

    private const int StaminaPerUpgrade = 10;

    private double nextWorldEffectStateRequest;
    /// <summary>
    /// Starts with 2 requests for world effect state. nextWorldEffectStateRequest holds when the
    /// next one is due.
    /// </summary>
    private const int InitialWorldEffectStateRequests = 2;
}
