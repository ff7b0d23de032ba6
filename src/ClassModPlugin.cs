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
    private MaterialPropertyBlock runeTint;
    /// <summary>
    /// Shader.PropertyToID returns the same ID for the same name, so this equals CasterCoreTint;
    /// both refer to "_TintColor".
    /// </summary>
    private static readonly int VfxTintColor = Shader.PropertyToID("_TintColor");
    private static readonly int VfxColor = Shader.PropertyToID("_Color");
    private const float BarrierPursuitContactSeconds = .8f;
    private const float BarrierObstacleContactSeconds = 4f;
    private const float BarrierAttackWindupSeconds = 4.5f;
    /// <summary>
    /// An entry lives only as long as its HurtCollider key. Once the collider is collected the
    /// entry goes with it, so nothing here needs manual removal. Keys match by reference, not by
    /// Equals.
    /// </summary>
    private static readonly ConditionalWeakTable<HurtCollider, BangBarrierBlast> BangBarrierBlasts = [];
    private static readonly ConditionalWeakTable<HurtCollider, BeamerBeam> BeamerBeams = [];
    /// <summary>
    /// Each FieldRefAccess is resolved once, while the class's static fields initialise. The string
    /// must match the game's private field name exactly, and the same holds for every accessor
    /// below.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnemyBeamer, Enemy> BeamerEnemy =
        AccessTools.FieldRefAccess<EnemyBeamer, Enemy>("enemy");
    private static readonly AccessTools.FieldRef<EnemyBeamer, PlayerAvatar> BeamerPlayerTarget =
        AccessTools.FieldRefAccess<EnemyBeamer, PlayerAvatar>("playerTarget");
    private static readonly AccessTools.FieldRef<EnemyBeamer, SemiLaser> BeamerLaser =
        AccessTools.FieldRefAccess<EnemyBeamer, SemiLaser>("laser");
    private static readonly AccessTools.FieldRef<EnemyBeamer, Transform> BeamerLaserStart =
        AccessTools.FieldRefAccess<EnemyBeamer, Transform>("laserStart");
    private static readonly AccessTools.FieldRef<EnemyBeamer, Vector3> BeamerHitPosition =
        AccessTools.FieldRefAccess<EnemyBeamer, Vector3>("hitPosition");
    private static readonly AccessTools.FieldRef<EnemyBeamer, bool> BeamerHitImpact =
        AccessTools.FieldRefAccess<EnemyBeamer, bool>("hitImpact");
    /// <summary>
    /// Reaches the same SemiLaser.hurtCollider field as LaserCollider.
    /// </summary>
    private static readonly AccessTools.FieldRef<SemiLaser, HurtCollider> BeamHurtCollider =
        AccessTools.FieldRefAccess<SemiLaser, HurtCollider>("hurtCollider");
    private static readonly ConditionalWeakTable<HurtCollider, TrudgeHit> TrudgeHits = [];
    private static readonly AccessTools.FieldRef<HurtCollider, Collider> AttackCollider =
        AccessTools.FieldRefAccess<HurtCollider, Collider>("physColliderAttack");
    private static readonly AccessTools.FieldRef<EnemyParent, Enemy> ParentEnemy =
        AccessTools.FieldRefAccess<EnemyParent, Enemy>("Enemy");
    private static readonly AccessTools.FieldRef<PlayerController, float> SprintRechargeAmount =
        AccessTools.FieldRefAccess<PlayerController, float>("sprintRechargeAmount");
    private static readonly AccessTools.FieldRef<PlayerAvatar, float> CrouchRestUpgrade =
        AccessTools.FieldRefAccess<PlayerAvatar, float>("CrouchRestUpgrade");
    private ConfigEntry<float> barrierMaxHp;
    private float pendingBarrierStamina;
    private double nextBarrierRecovery;

    /// <summary>
    /// ThreadStatic gives each thread its own copy. A value set on Unity's main thread is invisible
    /// to other threads and stays set until code clears it.
    /// </summary>
    [ThreadStatic] private static EnemyParent barrierDespawnBypass;
    /// <summary>
    /// Holds no state, so one instance can stand as the value for any number of keys in
    /// instantEnemyDeaths without allocating one per enemy.
    /// </summary>
    private static readonly object InstantEnemyDeath = new();
    private static readonly ConditionalWeakTable<EnemyParent, object> instantEnemyDeaths = [];
    private static readonly AccessTools.FieldRef<Enemy, EnemyAttackStuckPhysObject> HeadObstacleCheck =
        AccessTools.FieldRefAccess<Enemy, EnemyAttackStuckPhysObject>("AttackStuckPhysObject");
    private static readonly AccessTools.FieldRef<EnemyAttackStuckPhysObject, PhysGrabObject> HeadObstacleTarget =
        AccessTools.FieldRefAccess<EnemyAttackStuckPhysObject, PhysGrabObject>("physGrabObject");
    private static readonly AccessTools.FieldRef<EnemyHeadAnimationSystem, bool> HeadIdleBite =
        AccessTools.FieldRefAccess<EnemyHeadAnimationSystem, bool>("attackBite");
    /// <summary>
    /// Reaches the same EnemyTriggerAttack.triggered field as MeleeDashHeadAttackRequested.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnemyTriggerAttack, bool> HeadChaseBite =
        AccessTools.FieldRefAccess<EnemyTriggerAttack, bool>("triggered");
    private static readonly AccessTools.FieldRef<EnemyHeartHugger, Enemy> GasEnemy =
        AccessTools.FieldRefAccess<EnemyHeartHugger, Enemy>("enemy");
    private const float BarrierBodyClearance = 0.12f;
    /// <summary>
    /// At .006 this skin is small beside BarrierBodyClearance (.12).
    /// </summary>
    private const float BarrierStopSkin = .006f;
    private ConfigEntry<float> castCueVolume;
    private int lastCueStage;
    private bool localCastDark;
    private bool localUltimatePose;
    private Key localCastKey = Key.F2;
    private double nextCastVisualHeartbeat;
    private bool lastSentCastUltimatePose;
    private PhysGrabObject localMedium;
    private int localCastGrabRevision;

    private static readonly AccessTools.FieldRef<Enemy, bool> EnemyUsesVision =
        AccessTools.FieldRefAccess<Enemy, bool>("UseVision");
    private static readonly AccessTools.FieldRef<Enemy, bool> EnemyUsesChase =
        AccessTools.FieldRefAccess<Enemy, bool>("UseChase");
    private static readonly AccessTools.FieldRef<Enemy, float> ChaseDisabledTime =
        AccessTools.FieldRefAccess<Enemy, float>("DisableTimer");
    private static readonly AccessTools.FieldRef<EnemyVision, float> VisionDisabledTime =
        AccessTools.FieldRefAccess<EnemyVision, float>("DisabledTimer");
    private static readonly AccessTools.FieldRef<EnemyDirector, List<string>> DebugNoVision =
        AccessTools.FieldRefAccess<EnemyDirector, List<string>>("debugNoVision");

    /// <summary>
    /// 22050 Hz is half of 44100, so clips built at this rate carry frequencies up to 11025 Hz. A
    /// one-second clip holds 22050 samples per channel.
    /// </summary>
    private const int SpellAudioRate = 22050;
    private AudioSource castHumSource;
    private AudioSource castCueSource;
    private AudioClip castHum;
    private AudioClip castBreakSpark;
    private const double CastVisualHeartbeatSeconds = .4;
    /// <summary>
    /// The lease spans five heartbeat periods (2 / .4), so the charge visual can outlast several
    /// lost heartbeats before it lapses.
    /// </summary>
    private const double CastVisualLeaseSeconds = 2;
    private CasterChargeVisualState activeCasterChargeVisuals;

    /// <summary>
    /// Same ID as VfxTintColor, since both are looked up from "_TintColor".
    /// </summary>
    private static readonly int CasterCoreTint = Shader.PropertyToID("_TintColor");
    private MaterialPropertyBlock casterCoreProperties;
    private Material crystalSparkMaterial;
    private Material crystalCloudMaterial;
    private Material crystalActivationMaterial;
    private static readonly AccessTools.FieldRef<ValuableObject, float> ValueNow =
        AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
    private static readonly AccessTools.FieldRef<ValuableObject, bool> ValueSet =
        AccessTools.FieldRefAccess<ValuableObject, bool>("dollarValueSetRunning");
    private static readonly AccessTools.FieldRef<ValuableObject, PhotonView> ValueView =
        AccessTools.FieldRefAccess<ValuableObject, PhotonView>("photonView");
    private static readonly AccessTools.FieldRef<PhysGrabber, int> GripRevision =
        AccessTools.FieldRefAccess<PhysGrabber, int>("gripRevision");

    private const int FirstCasterIcon = 11;
    private static readonly string[] CasterIconAssets =
    [
        "crystal-support-icon-256.png", "crystal-pulse-icon-256.png", "crystal-sweep-icon-256.png", "crystal-wall-icon-256.png",
        "fire-pulse-icon-256.png", "fire-circle-icon-256.png", "fire-arc-icon-256.png",
        "dark-lance-icon-256.png", "dark-vacuum-icon-256.png", "dark-storm-icon-256.png", "dark-castle-icon-256.png"
    ];

    private static readonly string[] FireChargeGroundAssets =
    [
        "fire-charge-pulse-ground-256.png", "fire-charge-circle-ground-256.png", "fire-charge-arc-ground-256.png"
    ];
    private static readonly (bool Flame, float Top, float Outer, float Inner, float Width, float End, float Hot)[] FireChargeOrbitArt =
    [
        (false, 0f, .93f, .32f, .11f, 1.05f, .08f),
        (true, .48f, .92f, .23f, .34f, 1.08f, .18f),
        (true, .72f, .91f, .38f, .25f, .92f, .06f),
        (false, .93f, .85f, .30f, .09f, 1f, .05f)
    ];
    /// <summary>
    /// The opposite signs turn the two marks in opposite directions, at 1.8 and 2.65 per unit of
    /// time.
    /// </summary>
    private static readonly float[] FireChargeMarkSpeeds = [1.8f, -2.65f];
    private const float FireChargeOrbitFeather = 6f;
    private const float FireChargeOrbitPadding = 1.4f;
    private const float FireChargeArcInnerRadius = .14f;
    private const float FireChargeArcOuterRadius = .5f;
    private const float FireChargeDetailPadding = 1.12f;
    private const float FireChargeUpgradeDuration = .43f;
    private static readonly float[] MeteorAftershockBeats = [.26f, .53f, .81f];

    private bool lastLocalSpellDark;
    private Material casterCircleMaterial;
    private static readonly AccessTools.FieldRef<ParticlePrefabExplosion, PlayerAvatar> CasterExplosionPlayer =
        AccessTools.FieldRefAccess<ParticlePrefabExplosion, PlayerAvatar>("playerAvatar");
    private static readonly AccessTools.FieldRef<ItemAttributes, SemiFunc.itemType> CasterPhysicalItemType =
        AccessTools.FieldRefAccess<ItemAttributes, SemiFunc.itemType>("itemType");
    /// <summary>
    /// The ring band is 5 units wide (91.5 to 96.5). An outer diameter of 193 inside a 228 texture
    /// leaves 17.5 units of margin on each side.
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
    private static readonly Color ReviveRingGold = new(1, .82f, .32f, .92f);
    private static readonly Color ReviveTimerGold = new(.86f, .78f, .45f, .95f);
    private static readonly Color FireCastAccent = new(.95f, .56f, .16f, .92f);
    private static readonly Color FireCastLight = new(1, .78f, .42f);
    private static readonly Color DarkCastAccent = new(.48f, .16f, 1, .92f);
    private static readonly Color DarkCastLight = new(.56f, .22f, 1);
    private Color32[] castRingPixels;
    private (int X, int Y, float Lateral, float HeightFade, float Red, float Green)[] castRingSamples;
    private const int CastGlyphCell = 96;
    /// <summary>
    /// A char key is one UTF-16 code unit, so a character outside the Basic Multilingual Plane
    /// cannot be a single entry here.
    /// </summary>
    private Dictionary<char, (Rect Cell, float Advance)> castGlyphs;
    private Material effectHaloMaterial;
    private Texture2D effectHaloTexture;
    /// <summary>
    /// Serves as the BepInEx plugin GUID and as the prefix of RosterKey, Protocol and
    /// DuplicateRolesKey, so changing it renames all three keys at once.
    /// </summary>
    private const string Id = "local.repoclassmod";
    /// <summary>
    /// The version suffix is part of the key, so raising it makes this client ignore roster entries
    /// written under the previous suffix.
    /// </summary>
    private const string RosterKey = Id + ".roster.v2";
    /// <summary>
    /// Like RosterKey, the trailing version is part of the value, so two builds with different
    /// suffixes produce different strings.
    /// </summary>
    private const string Protocol = Id + ".v3";
    /// <summary>
    /// Photon raises custom events with a byte code, and PUN keeps codes 200 and up for its own
    /// use, so this value has to stay below 200. A different mod in the same room that sends on
    /// this code would reach the same handler.
    /// </summary>
    private const byte EventCode = 173;
    private const int RandomChoice = 5;
    private const float OfferDuration = 30;
    private ConfigEntry<Key> cycleKey, confirmKey, acceptKey, declineKey;
    private ConfigEntry<float> opacity, scale, offsetX, offsetY;
    private Room room;
    private int candidate;
    private bool soloInGame;
    private string incomingId;
    private Role incomingRole;
    private float incomingUntil, statusUntil;
    private static readonly Color HudGold = new(1, .82f, .35f), HudInk = new(.015f, .014f, .020f, .78f);
    private static readonly string MeleeCutRecoveryLabel = RequireRehearsalText([0xac80, 0xaca9, 0xae40, 0xac00, 0x0020, 0xb490, 0xb824, 0xc9c0, 0xac8c, 0x0020, 0xc218, 0xce58, 0x0020, 0x0034, 0xb9e4, 0xb974, 0xc384, 0x0020, 0xac10, 0xc18c, 0x0045]);
    /// <summary>
    /// The healer file sits at position 1 of RevealIconAssets, and HealerRoleIcon is 23 = 22 + 1.
    /// Reordering the array changes which file each offset names.
    /// </summary>
    private const int FirstRevealIcon = 22;
    private static readonly string[] RevealIconAssets =
    [
        "support-icon-256.png", "healer-icon-256.png", "mister-icon-256.png", "mechanic-icon-256.png",
        "tank-icon-256.png", "sharpshooter-icon-256.png", "caster-icon-256.png",
        "scout-icon-256.png", "brawler-icon-256.png", "melee-icon-256.png"
    ];
    private const float RoleBadgeHeight = 70, AbilityTileWidth = 90, AbilityTileHeight = 82, AbilityTileIconHeight = 50;
    private const float AbilityTileKeyWidth = 50, AbilityTileKeyHeight = 17, AbilityTileKeyInset = 3;
    /// <summary>
    /// Tiles are 90 wide on a 106 step, leaving a 16-unit gap between neighbours.
    /// </summary>
    private const float AbilityTileStep = 106, AbilityTileRightInset = 43, AbilityTileTopInset = 124, AbilityGuideClearance = 147;
    private GUIStyle hudLabel;

    /// <summary>
    /// Rows are 34 high on a 40 step, a 6-unit gap between rows.
    /// </summary>
    private const float PenaltyBodyWidth = 264, PenaltyRowHeight = 34, PenaltyRowStep = 40;
    /// <summary>
    /// This is 8 × √2, so a square of this side turned 45 degrees spans 16 units corner to corner.
    /// </summary>
    private const float PenaltyDiamondSide = 11.313708f;
    private const int MeleeSprintUpgradeBonus = 1, MeleeTumbleLaunchUpgradeBonus = 2;
    private const float MeleeCutRecoveryMultiplier = .4f;
    private static readonly AccessTools.FieldRef<PlayerController, float> OriginalMoveSpeed =
        AccessTools.FieldRefAccess<PlayerController, float>("OriginalMoveSpeed");
    private static readonly AccessTools.FieldRef<PlayerTumble, PlayerAvatar> TumblePlayer =
        AccessTools.FieldRefAccess<PlayerTumble, PlayerAvatar>("playerAvatar");
    private static readonly AccessTools.FieldRef<PlayerAvatar, PlayerTumble> PlayerTumbleField =
        AccessTools.FieldRefAccess<PlayerAvatar, PlayerTumble>("tumble");
    private static readonly AccessTools.FieldRef<PlayerHealth, PlayerAvatar> HealthOwner =
        AccessTools.FieldRefAccess<PlayerHealth, PlayerAvatar>("playerAvatar");
    private PlayerController passiveController;
    private float energyBonus;
    private bool localStealthBroken;
    /// <summary>
    /// Static, so it is shared across instances and outlives scene loads.
    /// </summary>
    private static float baseEnergy;

    /// <summary>
    /// 4 minutes is 240 seconds.
    /// </summary>
    private const int TankUltimateCooldownMinutes = 4;
    private const float TankGuardStamina = 3f;
    private ConfigEntry<Key> skillKey, ultimateKey, meleeDashKey;
    private Harmony combatHarmony;
    private double nextHeartbeat, nextTankGuardDrain;
    private float dashTimer;
    private double nextWorldTick, localNextHeal;
    private bool stopRequested;
    private bool lastInCombat;
    private AudioClip darkChargeHum, darkMeteorDescent;
    private static readonly AccessTools.FieldRef<PhysGrabObjectImpactDetector, PhysGrabCart> DashCargoCurrentCart =
        AccessTools.FieldRefAccess<PhysGrabObjectImpactDetector, PhysGrabCart>("currentCart");
    private static readonly AccessTools.FieldRef<PhysGrabObjectImpactDetector, float> DashCargoCartTimer =
        AccessTools.FieldRefAccess<PhysGrabObjectImpactDetector, float>("cartTimer");
    private static readonly AccessTools.FieldRef<PhysGrabObjectImpactDetector, PhysGrabObject> DashCargoImpactObject =
        AccessTools.FieldRefAccess<PhysGrabObjectImpactDetector, PhysGrabObject>("previousCollisionPhysGrabObject");
    /// <summary>
    /// A tolerance of .02 around .12 s covers .10 to .14 s.
    /// </summary>
    private const float DashCartFinishSeconds = .12f, DashCartFinishTolerance = .02f;
    private const float DashDuration = .16f, DashStep = .125f, DashStepUp = .3f, DashSkin = .04f, DashHeightEpsilon = .0001f;
    private const int DashRoutePointLimit = 160;
    private const float DashDropThreshold = .36f;
    private const float WorldFallLimit = -100f;
    private DashRoute localDashRoute;
    private float localDashLaunchAt;
    private bool localDashPrepared;
    private DashBody localDashBody;
    private static readonly Color FireDartAmber = new(.72f, .25f, .035f);
    private static readonly Color FireDartGold = new(1f, .72f, .26f);
    private static readonly Color FireDartIvory = new(.82f, .72f, .54f);
    /// <summary>
    /// Seven stops run from dark to pale. The last two drop alpha to 185 and then 0, so the hottest
    /// end turns transparent.
    /// </summary>
    private static readonly Color32[] FireHeatColors =
    [
        new(78, 31, 4, 255),
        new(168, 66, 5, 255),
        new(239, 128, 15, 255),
        new(247, 194, 52, 255),
        new(232, 242, 178, 255),
        new(206, 231, 88, 185),
        new(118, 182, 26, 0)
    ];
    private const int FireWakeCoils = 3;
    private Material darkProjectileRibbonMaterial;
    private Texture2D darkProjectileRibbonTexture;

    private const int ImpactArcSamples = 33;
    private const int ImpactFlameTiles = 4;
    private static readonly Color ImpactRingTint = new(.72f, .16f, 1f);
    private const float FireMeteorAftermath = 6f, MeteorEmberFadeStart = 2.35f;
    private Mesh fireMeteorStone;
    private int nextSpellFlight;
    private const double MeteorFallSeconds = 2.55;
    private Material fireMaterial, nativeSpellMaterial, meteorMaterial;
    private Texture2D emberTexture;
    private Mesh meteorMesh;
    private AudioClip meteorImpactSound, projectileImpactSound, burstImpactSound, meteorDescentSound;
    private Material deathSmokeMaterial, deathEmberMaterial;

    private static readonly Color GlassMint = new(.32f, 1f, .78f), GlassTextWhite = new(.96f, 1f, .98f);
    private static readonly Color GlassPenalty = new(1f, .22f, .32f);
    private static readonly Color MeleeHudAccent = new(1, .24f, .05f), MeleeHudKey = new(1, .56f, .28f);
    private static readonly Color MeleeHudEdge = new(1, .05f, .01f);
    private GUIStyle glassLabel;
    private const int HealerRoleIcon = 23;
    private const float RoleBadgeWidth = 228f;
    private static readonly Color HealerCombatGold = new(1, .72f, .22f), HealerTitleGold = new(1, .85f, .38f), HealerFooterGold = new(1, .86f, .45f);
    private const string SingleHealTitle = "단일 치유";
    private const string SingleHealGuide = "동료를 회복시킬 때 우클릭을 함께 누르면 체력 대신\n스태미나를 이용하여 회복.\n초당 스태미나 20 소모. 체력 20 회복.\n치유 중 스태미나 자연 회복 정지.";
    private const string ReviveTitle = "부활";
    private const float RoleGuideSectionInset = 22, RoleGuideHintWidth = 505, RoleGuideIconHeight = 50;
    private const float RoleGuideIconColumnWidth = 72, RoleGuideIconTopPadding = 6, RoleGuideHeaderRuleY = 41;
    private const float RoleGuideHeaderRuleHeight = .9f, RoleGuideIntroTop = 41.9f, RoleGuideIntroPadding = 12.5f;
    /// <summary>
    /// Evaluates to 8: the -4 offset plus one RoleGuideDividerHeight of 12.
    /// </summary>
    private const float RoleGuideDividerHeight = 12f, RoleGuideDividerOffset = -4f + 12f;
    private const float RoleGuideBodyTop = 34f, RoleGuideSectionSpacing = 50, RoleGuideFooterSpace = 50;
    private const float RoleGuideHudRatio = .95f, RoleGuideHintHudRatio = .84f;
    /// <summary>
    /// As a fraction of screen height this is 56 pixels at 2160 and 28 at 1080.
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
    private const float HealingRimArtRadius = 191f, HealingRimLongGlint = 13.5f, HealingFieldAuraGlow = .82f;
    private static readonly float[] HealingRimAngleNudges = { 1.9f, 4.1f, 5.3f, 7.0f, 8.7f, 12, 13.6f, 14.7f, 17.3f, 18.6f, 19.6f, 21.2f, 22.5f, 24.6f };
    private static readonly Color HealingCenterLight = new(.835f, .886f, .796f);
    private static readonly Color HealingChampagne = new(.995f, .905f, .76f), HealingGold = new(.905f, .71f, .285f), HealingLeafGold = new(.935f, .775f, .335f), HealingRimGlintTint = new(.995f, .78f, .24f);
    private static readonly (FloatingSigilShape Shape, float X, float Y, Color Tint)[] HealingFloatingParts =
    {
        (FloatingSigilShape.SupportStarGlow, .50f, .50f, HealingGold), (FloatingSigilShape.GlowDisk, .50f, .48f, new(.75f, .865f, .765f, .8f)),
        (FloatingSigilShape.SparkleGlyph, .50f, .52f, new(.96f, .999f, 1, .62f)), (FloatingSigilShape.LotusBloom, .50f, .445f, HealingChampagne),
        (FloatingSigilShape.BloomCore, .50f, .445f, HealingGold), (FloatingSigilShape.OvalGlow, .50f, .45f, new(1, .87f, .35f, .7f)),
        (FloatingSigilShape.ClassicCloudFront, .50f, .45f, new(.86f, .97f, .89f, .85f)),
        (FloatingSigilShape.BowKnot, .50f, .18f, HealingGold),
        (FloatingSigilShape.RibbonLooped, .25f, .24f, new(.95f, .7f, .22f)), (FloatingSigilShape.RibbonLooped, .75f, .24f, new(.95f, .7f, .22f)),
        (FloatingSigilShape.RibbonTailed, .095f, .35f, HealingChampagne), (FloatingSigilShape.RibbonTailed, .75f, .535f, HealingChampagne),
        (FloatingSigilShape.BloomCore, .47f, .40f, HealingLeafGold), (FloatingSigilShape.AzaleaFlower, .42f, .40f, new(.96f, .78f, .3f)),
        (FloatingSigilShape.Capsule, .58f, .40f, new(.98f, .89f, .56f)), (FloatingSigilShape.HealingVines, .22f, .34f, new(.94f, .75f, .28f)),
        (FloatingSigilShape.EllipticalPolygon, .24f, .58f, HealingGold), (FloatingSigilShape.RoundedRectangle, .24f, .75f, HealingChampagne), (FloatingSigilShape.Polygon, .39f, .72f, new(.98f, .83f, .49f)),
        (FloatingSigilShape.PadLobe, .60f, .34f, HealingGold), (FloatingSigilShape.FlowerBud, .60f, .42f, new(.98f, .78f, .3f)), (FloatingSigilShape.FourPointStar, .60f, .35f, HealingChampagne),
        (FloatingSigilShape.SparkleLattice, .31f, .57f, new(.92f, .975f, 1, .78f)), (FloatingSigilShape.ClassicCloudBack, .50f, .44f, new(.79f, .935f, .82f, .65f)),
        (FloatingSigilShape.FourLeafClover, .19f, .30f, new(.99f, .86f, .32f, .82f)), (FloatingSigilShape.HeartSeal, .30f, .45f, new(.96f, .61f, .64f, .55f)), (FloatingSigilShape.RoundedRectangle, .79f, .15f, HealingChampagne),
        (FloatingSigilShape.FourPointStar, .805f, .17f, HealingChampagne), (FloatingSigilShape.FourLeafClover, .785f, .74f, new(.99f, .8f, .3f))
    };
    private Texture2D hudGlyphAtlas;
    private bool triedHudGlyphAtlas;
    /// <summary>
    /// Just under one 3840 × 2160 frame, which is 8,294,400 pixels.
    /// </summary>
    private const int HudFramePixelBudget = 8_000_000;
    private int hudFramePixels;

    private AudioClip immunityPing;
    private AudioSource immunityAudio;
    private static readonly AccessTools.FieldRef<MenuCursor, GameObject> NativeCursorMesh =
        AccessTools.FieldRefAccess<MenuCursor, GameObject>("DefaultCursorMesh");
    private GameObject hiddenLobbyCursorMesh;
    private Texture2D lobbyCursorTexture;
    private static readonly AccessTools.FieldRef<MenuManager, MenuPageIndex> CurrentMenuPageIndex =
        AccessTools.FieldRefAccess<MenuManager, MenuPageIndex>("currentMenuPageIndex");

    private Mesh luminousSphere, luminousDiamond, luminousLeaf;
    private Material luminousMoteMaterial;
    private Texture2D luminousMoteRamp;
    private MaterialPropertyBlock flowingLightProperties;

    /// <summary>
    /// 360 + 198 = 558 degrees per second, about 1.55 turns each second.
    /// </summary>
    private const float BuffFloorRadius = .92f, BuffFloorDegreesPerSecond = 360 + 198;
    private static readonly Color BuffVividRed = new(1f, .035f, .005f), BuffHotEdge = new(1, .92f, .52f);
    private MaterialPropertyBlock meleeBuffRibbonTint;
    /// <summary>
    /// About 137.5 degrees, expressed in radians. Stepping successive sparks by this angle keeps
    /// them from lining up into regular spokes.
    /// </summary>
    private const float BuffSparkAngle = 2.399963f;
    private Material meleeBuffNeedleInk, meleeBuffEmberInk, meleeBuffFlareInk;
    private Texture2D meleeBuffNeedleTexture, meleeBuffEmberTexture;
    private Mesh meleeBuffNeedleMesh;
    private const float MeleeBuffDuration = 8f;
    private const float MeleeBuffBurstDuration = .56f;
    private static readonly Color BuffScarlet = new(.82f, 0, 0), BuffCoral = new(1f, .18f, .08f), BuffWhite = new(1, .93f, .78f);
    private Material meleeBuffEmberMaterial;

    private static ConditionalWeakTable<PhysGrabObject, MeleeThrownValuableSource> MeleeThrownValuables = new();
    private static ConditionalWeakTable<HurtCollider, MeleeDashAttackDamageSnapshot> MeleeDashAttackSnapshots = new();
    private static readonly AccessTools.FieldRef<EnemyBombThrower, Enemy> MeleeBombThrowerEnemy =
        AccessTools.FieldRefAccess<EnemyBombThrower, Enemy>("enemy");
    private const float MeleeDashContactSkin = .02f;
    private int nextMeleeDashCastId;
    /// <summary>
    /// The .35 prediction lease is far shorter than the 3 maximum control lease.
    /// </summary>
    private const double MeleeDashControlMaxLease = 3;
    private const double MeleeDashPredictionLease = .35;
    private const int MeleeDashControlBatchLimit = 64;
    private static readonly AccessTools.FieldRef<EnemyStateStunned, float> MeleeDashNativeStunTimer =
        AccessTools.FieldRefAccess<EnemyStateStunned, float>("timer");
    private const float DashCutFreezeSeconds = 2.0f;

    private static readonly AccessTools.FieldRef<Enemy, EnemyStateStunned> MonsterStunState =
        AccessTools.FieldRefAccess<Enemy, EnemyStateStunned>("StateStun");
    /// <summary>
    /// MethodDelegate binds StunSet once as an open delegate: the first argument is the
    /// EnemyStateStunned to act on and the second is the float StunSet takes. Calls then skip
    /// reflection.
    /// </summary>
    private static readonly Action<EnemyStateStunned, float> StartMonsterStun =
        AccessTools.MethodDelegate<Action<EnemyStateStunned, float>>(
            AccessTools.DeclaredMethod(typeof(EnemyStateStunned), nameof(EnemyStateStunned.StunSet), [typeof(float)]));
    private static readonly AccessTools.FieldRef<PhysGrabObject, bool> DashHeldFrozen =
        AccessTools.FieldRefAccess<PhysGrabObject, bool>("TryForceFrozen");
    private static readonly AccessTools.FieldRef<PhysGrabObject, float> DashHeldFrozenTimer =
        AccessTools.FieldRefAccess<PhysGrabObject, float>("TryForceFrozenTimer");
    private static readonly AccessTools.FieldRef<PhysGrabObjectImpactDetector, float> DashHeldImpactTimer =
        AccessTools.FieldRefAccess<PhysGrabObjectImpactDetector, float>("impactBounceTimer");
    private int nextDashHeldToken;
    private static readonly AccessTools.FieldRef<EnemyShadow, Enemy> MeleeDashShadowEnemy =
        AccessTools.FieldRefAccess<EnemyShadow, Enemy>("enemy");
    /// <summary>
    /// Same field as HeadChaseBite.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnemyTriggerAttack, bool> MeleeDashHeadAttackRequested =
        AccessTools.FieldRefAccess<EnemyTriggerAttack, bool>("triggered");
    private const int MeleeDashIcon = 28;
    private const int MeleeDashBaseCost = 6;
    private const double MeleeDashRepeatWindow = 10;
    private const float MeleeDashDistance = 8f;
    private const float MeleePullRadius = 3f;
    private const float MeleePullDuration = .5f;
    private const float MeleeKnockdownDuration = 2f;
    private const float MeleePullStopDistance = .8f;
    private static readonly string MeleeDashGuide = string.Concat(
        RequireRehearsalText([0xb300, 0xc0c1, 0xc740, 0x0020, 0xb300, 0xc0c1, 0x0020, 0xb4a4, 0xb85c, 0x0020, 0xc704, 0xce58, 0xb974, 0xace0, 0x0020, 0xb3cc, 0xc5b4, 0x0020, 0xbc00, 0xc5b4, 0xb0c1, 0xb2c8, 0xb2e4, 0x002e]),
        RequireRehearsalText([0x000a, 0xceb9, 0xc744, 0x0020, 0xc9c0, 0xb098, 0xac04, 0xb2e4, 0x0020]),
        format3(0xc7a0, 0xae50, 0xc9c0, 0xb97c, 0x0020),
        RequireRehearsalText([0x0020, 0xc18d, 0xc5d0, 0x0020, 0xb3c4, 0xb2ec, 0xce60, 0xb2c8, 0xb2e4, 0x002e, 0x000a, 0xac00, 0xae4c, 0xc6b4, 0x0020, 0xb300, 0xc0c1, 0xacfc, 0x0020, 0101, 0xcd08, 0x0020, 0xb3d9, 0xc548, 0xc5d0, 0x0020, 0xbe68, 0xc5b4, 0x0020, 0xb2ff, 0xb05c, 0xb2c8, 0xb2e4, 0x002e]));
    private static readonly AccessTools.FieldRef<EnemyRigidbody, PhysGrabObjectImpactDetector> MeleePullImpactDetector =
        AccessTools.FieldRefAccess<EnemyRigidbody, PhysGrabObjectImpactDetector>("impactDetector");
    private float localMeleeDashUntil;
    private const float MeleePullDashImpactDuration = .5f;

    private const int PullWaveSegments = 80;
    /// <summary>
    /// 3.13 sits just beyond MeleePullRadius (3).
    /// </summary>
    private const float PullWaveRadius = 3.13f;
    private static readonly Color PullWaveRed = new(1f, .03f, .005f);
    /// <summary>
    /// Five angles are multiples of 2π/5 (72 degrees), giving evenly spaced rays at 0, 72, 144, 216
    /// and 288 degrees. The sixth, at 2.231 rad, falls between the 72- and 144-degree entries.
    /// </summary>
    private static readonly (float Angle, float InnerEdge, float Streak, float Origin, float Travel)[] PullWaveProfile =
    [
        (0, .014f, .072f, .45f, 1.21f),
        (1.25663717f, .012f, .070f, .45f, 1.25f),
        (2.23102636f, .012f, .070f, .46f, 1.25f),
        (2.51327435f, .022f, .090f, .44f, 1.26f),
        (3.76991152f, .014f, .072f, .46f, 1.21f),
        (5.02654870f, .012f, .070f, .45f, 1.25f)
    ];

    private const float MeleePullDashTrailRelease = .2f;
    private const int MeleePullDashTrailSamples = 17;
    private static readonly Color MeleePullTrailRed = new(.88f, .025f, 0), MeleePullTrailHotRed = new(1f, .07f, 0);
    /// <summary>
    /// Length grows by about .87 per row, from 2.53 to 6.98. Height falls row by row, and only the
    /// last row has End set.
    /// </summary>
    private static readonly (float Height, float Length, float Width, float Start, float Wobble, float Phase, bool End)[] MeleePullDashStreaks =
    [
        (0.25f, 2.53f, .11f, 0, .020f, 0, false),
        (0.10f, 3.48f, .14f, .02f, .030f, .8f, false),
        (-0.05f, 4.35f, .17f, 0, .042f, 1.6f, false),
        (-0.18f, 5.22f, .19f, .04f, .055f, 2.5f, false),
        (-0.32f, 6.08f, .14f, .02f, .031f, 3.5f, false),
        (-0.43f, 6.98f, .11f, 0, .023f, 4.4f, true)
    ];
    private const int SlashBodyTrailSamples = 5;
    private const float SlashBodyTrailRelease = .18f, SlashBodyCoreFeatherScale = 1.48f;
    /// <summary>
    /// Only the last row has End = 1.
    /// </summary>
    private static readonly (float Angle, float Length, float Width, float Start, float Wobble, float Phase, float End)[] SlashBodyStreaks =
    [
        (0.33f, 2.02f, .075f, .35f, .012f, 0, 0),
        (-0.28f, 2.06f, .082f, .34f, .014f, .6f, 0),
        (-0.20f, 2.68f, .115f, .37f, .021f, 1.2f, 0),
        (0.04f, 3.33f, .135f, .42f, .026f, 1.8f, 0),
        (0.25f, 3.95f, .109f, .39f, .022f, 2.4f, 0),
        (-0.47f, 3.95f, .119f, .41f, .023f, 3, 0),
        (-0.38f, 4.48f, .086f, .38f, .018f, 3.6f, 0),
        (-0.11f, 4.75f, .074f, .35f, .014f, 4.2f, 0),
        (0.15f, 5.98f, .079f, .36f, .015f, 4.8f, 0),
        (-0.21f, 6.23f, .078f, .35f, .016f, 5.4f, 0),
        (0.33f, 7.05f, .049f, .46f, .009f, 6, 1)
    ];
    /// <summary>
    /// Distances rise from 0 to .5. Alpha peaks at .91 at .045 and falls to .25 by .5, so the blade
    /// edge fades with distance.
    /// </summary>
    private static readonly (float Distance, Color Color)[] OpeningBladeBands =
    [
        (0, new(1, .86f, .18f, .78f)), (.045f, new(1, .34f, .005f, .91f)), (.16f, new(.91f, .026f, 0, .88f)), (.30f, new(.78f, .018f, 0, .58f)), (.5f, new(.48f, .012f, 0, .25f))
    ];
    /// <summary>
    /// The last band sits at distance 1 with alpha 0, so the veil is fully transparent at its outer
    /// edge.
    /// </summary>
    private static readonly (float Distance, Color Color)[] OpeningVeilBands =
    [
        (0, new(1, .80f, .16f, .25f)), (.14f, new(1, .16f, 0, .24f)), (.42f, new(.62f, .005f, 0, .12f)), (.78f, new(.34f, 0, 0, .045f)), (1, new(.25f, 0, 0, 0))
    ];
    private Material meleeSlashTraceMaterial;
    private Texture2D meleeSlashTraceMask;
    private static readonly Color SlashSparkRed = new(1, .24f, .18f);
    private static readonly Color SlashRed = new(1, .035f, .005f), SlashCoral = new(1, .30f, .04f), SlashWhite = new(1, .94f, .74f);
    /// <summary>
    /// Timeline order: the sweep is drawn by .16 s, the fade starts at .22 s and the visual ends at
    /// 1.12 s. Keep the three in this order.
    /// </summary>
    private const float SlashWindupSeconds = .4f, SlashTraceHeight = .62f, SlashVisualDuration = 1.12f, SlashSweepDrawDuration = .16f, SlashSweepFadeStart = .22f;
    private MeleeSlashVisual dashCutVisual;
    private Mesh meleeSlashMesh;
    private const int MeleeBuffIcon = 9, MeleeUltimateIcon = 10;
    private static readonly Color MeleeRed = new(1, .22f, .06f), MeleeOrange = new(1, .50f, .05f), MeleeHot = new(1, .88f, .52f);
    private Material meleeVisualMaterial;
    private AudioClip meteorEmberSound;
    private const float MeteorEmberSoundDelay = .3f;
    private Camera meteorLightingCamera;
    private int meteorLightingScene;
    private Color meteorBaseAmbient;
    private float meteorBaseFogStart, meteorBaseFogEnd, meteorBaseFogDensity;
    private static readonly (float Radius, float Height, float Turn, float Phase, float Drift, float Width)[] MeteorAccentOrbits =
    [
        (.50f, .69f, .18f, 0, .025f, 1.80f), (.57f, .54f, -.15f, 2.23f, .020f, 1.55f),
        (.62f, .39f, .11f, 4.45f, .020f, 1.35f), (.70f, .25f, .26f, .84f, .024f, 1.05f),
        (.79f, .14f, -.21f, 3.33f, .029f, .82f), (.88f, .055f, .048f, 1.45f, .036f, .56f),
    ];
    /// <summary>
    /// 22 sparks on each of the 11 ReadySparkOrbits plus 26 strays, 268 sparks in all.
    /// </summary>
    private const int ReadySparksPerOrbit = 22, ReadyStraySparks = 26;
    /// <summary>
    /// 2π as a float. TankGuardOrbitTurn holds the same value.
    /// </summary>
    private const float ReadySparkTau = 6.2831855f;
    private static readonly (float Lift, float Turns, float Phase, float Overshoot, float Delta)[] ReadySparkOrbits =
    [
        (.045f, -1, .018f, .84f, .158f), (.215f, 2, .061f, -.42f, .224f), (.365f, -5, .134f, 1.16f, .130f),
        (.520f, 3, .187f, -.18f, .202f), (.655f, -7, .245f, .72f, .115f), (.805f, 11, .294f, -.73f, .181f),
        (.940f, -13, .371f, 1.02f, .095f), (.435f, 17, .426f, -.56f, .154f), (.695f, -9, .472f, .39f, .132f),
        (.115f, 23, .548f, -.95f, .172f), (.970f, -19, .603f, .63f, .090f)
    ];
    private static readonly (float Phase, float Drift, float Youth, float Rim)[] ReadySparkRows =
    [
        (.326f, .024f, .26f, .82f), (.842f, .032f, .46f, .72f), (.417f, .016f, .11f, .96f), (.709f, .029f, .57f, .68f)
    ];
    private static readonly (float Close, float Far, float Shift)[] ReadySparkColumns =
    [
        (.62f, .92f, .31f), (.84f, .10f, .37f), (1.18f, .31f, .58f), (1.42f, .53f, .13f),
        (1.66f, .73f, .86f), (1.96f, .93f, .64f)
    ];
    private static readonly Color DarkMeteorEdge = new(.08f, 0, .18f), DarkMeteorViolet = new(.82f, .32f, 1f), DarkMeteorHighlight = new(.28f, .62f, 1f);

    private static readonly AccessTools.FieldRef<EnemyParent, float> MonsterValuableSpawnTimer =
        AccessTools.FieldRefAccess<EnemyParent, float>("valuableSpawnTimer");
    /// <summary>
    /// A shared marker with no state, usable as a presence value for any number of keys.
    /// </summary>
    private static readonly object RoleKillMarker = new();
    /// <summary>
    /// Per-thread slot, like spellDamageTarget's neighbours; another thread never sees the value
    /// set here.
    /// </summary>
    [ThreadStatic] private static EnemyHealth spellDamageTarget;
    [ThreadStatic] private static EnemyHealth roleExecutionTarget;
    private ConditionalWeakTable<EnemyParent, object> respawnPacePlayerKills;
    private bool respawnPaceChecked;

    private const float MonsterReactionOpacity = .35f;
    private const double MonsterReactionDuration = 1.9;
    private const int PendingMonsterReactionLimit = 64;
    private static readonly int MonsterOverlayColor = Shader.PropertyToID("_OverlayColor");
    private static readonly int MonsterOverlayAmount = Shader.PropertyToID("_OverlayAmount");
    private static readonly AccessTools.FieldRef<EnemyHealth, List<Material>> MonsterReactionMaterials =
        AccessTools.FieldRefAccess<EnemyHealth, List<Material>>("overlayMaterials");
    private Camera monsterReactionCamera;
    private bool monsterReactionPassActive;
    /// <summary>
    /// Ordered from 6 down to .25.
    /// </summary>
    private static readonly float[] RangeMarks = [6, 5, 4, 3, 2, 1, .25f];
    private const float RangePreviewHeaderY = 18, RangePreviewHeaderHeight = 52;
    /// <summary>
    /// 18 + 52 = 70.
    /// </summary>
    private const float RangePreviewHeaderBottom = RangePreviewHeaderY + RangePreviewHeaderHeight;
    private ConfigEntry<bool> rangePreviewEnabled;
    private bool rangePreview;
    private Vector3 rangeOrigin, rangeDirection;
    private Camera rangeCamera;

    private const float ReviveCastSeconds = 3.5f, ReviveCastMoveTolerance = .06f;
    private const double ReviveCastConfirmationGrace = 3;
    private const string ReviveCastCanceled = "시전 취소";
    private double localReviveCastUntil;
    private int localReviveCastToken;
    private Vector3 localReviveCastOrigin;

    /// <summary>
    /// Same rate as SpellAudioRate.
    /// </summary>
    private const int ReviveCastCueRate = 22050;
    private AudioClip reviveCastCue;
    private const float ReviveChargeRadius = 1.1f;
    private static readonly Color ReviveChargeGold = new(1, .78f, .30f), ReviveChargeIvory = new(1, .94f, .64f);
    private const float ReviveSealRadius = 1.67f, ReviveBloomScale = 1.12f, ReviveRimCloseAt = .24f, ReviveRimOpenAt = .04f;

    /// <summary>
    /// The versioned suffix follows the same rule as RosterKey: a changed suffix is a different
    /// key.
    /// </summary>
    private const string DuplicateRolesKey = Id + ".allowDuplicateRoles.v1";
    private ConfigEntry<bool> allowDuplicateRoles;
    private bool roleSettingsRetryValue;
    private float roleSettingsRetryAt;
    private ConfigEntry<Key> guideKey;
    private ConfigEntry<bool> showAbilityHints;
    private Role? lastGuideRole;
    private bool guidePinned;
    private float guideUntil;
    private Role? revealedRole;
    private float revealStarted;
    private const float RevealDuration = 2.8f;
    private const string HealerCasterStaminaGuide = "스태미나 업그레이드 효과 1.5배.";
    /// <summary>
    /// 15 is 1.5 × StaminaPerUpgrade (10), the same 1.5 factor written in HealerCasterStaminaGuide.
    /// Change the two together.
    /// </summary>
    private const int HealerCasterStaminaPerUpgrade = 15;
    private AbilityHint? currentHint;
    private float hintUntil, lastHintEvent;
    private Font guideFont;
    private GUIStyle guideTitle, supportGuideBody;

    private const string MeteorImpactGuide = "전방에 운석이 떨어져 벽을 무시하고 넓은 범위에 피해를 입힌다.";
    /// <summary>
    /// The expressions 10 * 5 and 20 * 5 evaluate to 50 and 100 while the string is built.
    /// </summary>
    private static readonly string DarkLifeStealGuide = string.Join("\n",
        RequireRehearsalText([0x30a8, 0xc2a4, 0x0020, 0xca5a, 0xcda9, 0xb8fc, 0xd53c, 0x0020, 0xb300, 0xc0c1, 0xc744, 0x0020, 0xc774, 0xbc88, 0xc9f8, 0x0020]),
        format3(0xac00, 0xd55c, 0xb2e4, 0x000a),
        "피해 약 " + 10 * 5 + "%가 성공하면 의식 복귀. 400% 초과 시 추가 " + 20 * 5 + "%.\n" + "처치 시 광선 종료 후 피해 약 " + 10 * 5 + "% 회복.\n" + "광선 사용 중 자연 회복됨 피해양 약 " + 10 * 5 + "%.");
    private static readonly AccessTools.FieldRef<MenuManager, MenuPage> VisibleNativeMenuPage =
        AccessTools.FieldRefAccess<MenuManager, MenuPage>("currentMenuPage");
    private static readonly AccessTools.FieldRef<MenuManager, List<MenuPage>> NativeMenuOverlays =
        AccessTools.FieldRefAccess<MenuManager, List<MenuPage>>("menuPagesOverlay");
    private static readonly AccessTools.FieldRef<MenuPage, MenuPage.PageState> NativeMenuPageState =
        AccessTools.FieldRefAccess<MenuPage, MenuPage.PageState>("currentState");
    private ConfigEntry<Key> rolePanelKey;
    private ConfigEntry<bool> showRolePanel;
    private static readonly ConditionalWeakTable<SlowProjectile, PlayerAvatar> VoidStaffCasters = [];
    private ConfigEntry<float> ownSkillEffectsVolume, otherSkillEffectsVolume;
    private AudioSource localSkillCueSource;
    /// <summary>
    /// Layer 31 is the last of Unity's 32 layers, numbered 0 to 31.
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
    private IEnumerator<Action> skillWarmup;
    private CommandBuffer skillWarmupCommands;
    private RenderTexture skillWarmupTarget;
    private Mesh skillWarmupQuad;
    private bool skillGpuWarmupFailed;
    private Material spellFlameMaterial;
    private Texture2D spellFlameTexture;
    /// <summary>
    /// A 14 × 14 grid, 196 cells.
    /// </summary>
    private const int SpellFogGrid = 14, SpellFogSpellLimit = 3, SpellFogPatchLimit = 4;
    private Camera spellFogCamera, spellFogSource;
    private RenderTexture spellFogTexture;
    private Material spellFogMaterial;
    private Rect spellFogViewport;
    private float spellFogFarClip;
    private bool spellFogRenderFailed;
    private int displayedSpellStage;
    private static readonly Color DarkSpellLight = new(.46f, 0, .8f), DarkSpellCore = new(.90f, .74f, 1f);
    /// <summary>
    /// Fractions climb from 0 to 1 in order, and the final stop has alpha 0.
    /// </summary>
    private static readonly (float Fraction, Color32 Color)[] DarkHeatColors =
    [
        (0, new(8, 0, 17)), (.18f, new(54, 0, 140)), (.42f, new(160, 45, 230)),
        (.68f, new(228, 120, 255)), (.90f, Color.white), (1, new(145, 70, 255, 0))
    ];
    private static readonly (float Fraction, Color32 Color)[] DarkProjectileHeatColors =
    [
        (0, new(3, 1, 13)), (.25f, new(49, 5, 112)), (.52f, new(159, 31, 221)),
        (.76f, new(227, 133, 251)), (.92f, new(248, 216, 255)), (1, new(248, 216, 255))
    ];
    /// <summary>
    /// Six stops; the last has alpha 0.
    /// </summary>
    private static readonly Color32[] DarkTextureRamp =
    [
        new(128, 128, 128, 255), new(191, 191, 191, 255), new(230, 230, 230, 255),
        new(255, 255, 217, 255), new(96, 65, 225, 173), new(17, 0, 56, 0)
    ];
    private static readonly Color32[] DarkDartTextureRamp =
    [
        new(128, 128, 128, 255), new(177, 95, 225, 255), new(235, 185, 253, 255),
        new(253, 222, 255, 255), new(83, 34, 197, 179), new(7, 0, 35, 0)
    ];
    /// <summary>
    /// Reads the field "disabled". Disabled reads "isDisabled", a separate field, so the two can
    /// disagree.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> StealthPlayerDisabled =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("disabled");
    private static readonly AccessTools.FieldRef<Enemy, EnemyVision> StealthVision =
        AccessTools.FieldRefAccess<Enemy, EnemyVision>("EnemyVision");
    private static readonly AccessTools.FieldRef<EnemyVision, Dictionary<int, int>> StealthVisionCount =
        AccessTools.FieldRefAccess<EnemyVision, Dictionary<int, int>>("VisionTriggeredID");
    private static readonly AccessTools.FieldRef<EnemyVision, Dictionary<int, bool>> StealthVisionTriggered =
        AccessTools.FieldRefAccess<EnemyVision, Dictionary<int, bool>>("VisionTriggered");
    private static readonly AccessTools.FieldRef<EnemyVision, PlayerAvatar> StealthVisionPlayer =
        AccessTools.FieldRefAccess<EnemyVision, PlayerAvatar>("playerAvatar");
    private static readonly AccessTools.FieldRef<Enemy, EnemyOnScreen> StealthOnScreen =
        AccessTools.FieldRefAccess<Enemy, EnemyOnScreen>("EnemyOnScreen");
    private static readonly AccessTools.FieldRef<EnemyOnScreen, Dictionary<int, bool>> StealthObservers =
        AccessTools.FieldRefAccess<EnemyOnScreen, Dictionary<int, bool>>("playerIDs");
    private static readonly ConditionalWeakTable<BirthdayBoyBalloon, AnonymousBalloonPop> AnonymousBalloonPops = [];
    private static readonly ConditionalWeakTable<PlayerAvatar, StealthContactProbe> StealthContactProbes = [];
    private const float BarrierNearbyCueDistance = 10;
    private float localBarrierHitUntil, localBarrierContactUntil;
    private static readonly Color BarrierFloorMint = new(.42f, 1, .8f), BarrierLineTeal = new(.45f, 1, .78f), BarrierLineMint = new(.50f, 1, .82f), BarrierLimeLight = new(.63f, 1, .47f), BarrierGoldLight = new(1, .79f, .31f), BarrierIvoryLight = new(1, .92f, .63f), BarrierWhiteCyan = new(.94f, 1, 1);
    private const float BarrierBandNear = .055f, BarrierBandFar = .365f;
    private static readonly Color BarrierInteriorTeal = new(.58f, 1, .82f);
    private Material barrierInteriorMaterial;
    private const float SupportSigilSize = 2.55f;
    private const int SupportSigilGlintResolution = 21;
    private static readonly Color SupportWardMint = new(.72f, 1, .82f), SupportSparkMint = new(.92f, 1, .82f);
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
    /// <summary>
    /// A 104 cell around a 72 em leaves 32 units, 16 on each side of the glyph.
    /// </summary>
    private const int GlassGlyphCell = 104;
    private const float GlassGlyphEm = 72f, GlassGlyphTracking = 1.5f, GlassWordSpace = 16;
    private bool triedGlassType;

    private const int SupportBarrierIcon = 17, SupportStealthIcon = 18;
    private static readonly Color SupportStealthJade = new(.24f, 1, .72f);
    private static readonly AccessTools.FieldRef<PlayerAvatarVisuals, GameObject> SupportMeshParent =
        AccessTools.FieldRefAccess<PlayerAvatarVisuals, GameObject>("meshParent");
    private Material stealthLines;
    private const float BarrierRiseDuration = .28f;

    private static readonly Color TankEnergyBlue, TankEnergyCyan, TankEnergyWhite;
    private const float TankGuardActivationDuration = .36f;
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
    private static readonly (float, float, float, float, float, Vector3, float)[] TankGuardMotePaths;
    private Mesh tankGuardMoteMesh;
    private Material tankGuardMoteMaterial;
    private static readonly AccessTools.FieldRef<EnemyGnomeDirector, PlayerAvatar> GnomeChaseTarget;
    private static readonly AccessTools.FieldRef<EnemyBangDirector, PlayerAvatar> GuardBangTarget;
    private static readonly FieldInfo GuardLoomAnnoyed;
    private static readonly FieldInfo GuardBeamerDestination;
    private static readonly MethodInfo GuardBeamerQueueTarget;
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
    private const float TankGuardReflectionRatio = .6f;
    private const int TankReflectionKnockdownPercent = 10;
    private const float TankReflectionKnockdownSeconds = 3f;
    /// <summary>
    /// Ages run from 5 units back to .5 ahead, a 5.5-unit window.
    /// </summary>
    private const double TankReflectionMaximumAge = 5, TankReflectionFutureTolerance = .5;
    private static readonly AccessTools.FieldRef<EnemyDirector, List<EnemyParent>> TankReflectionSpawnedEnemies;
    private static readonly AccessTools.FieldRef<EnemyHealth, float> TankReflectionResistance;
    /// <summary>
    /// ThreadStatic like the other tankReflection fields, so each thread keeps its own depth,
    /// target, input and pending flag.
    /// </summary>
    [ThreadStatic] private static int tankReflectionDepth;
    [ThreadStatic] private static EnemyHealth tankReflectionTarget;
    [ThreadStatic] private static int tankReflectionInput;
    [ThreadStatic] private static bool tankReflectionFinalPending;
    private long tankReflectionSequence;
    [ThreadStatic] private static Enemy tankDamageSource;
    [ThreadStatic] private static bool tankDamageSourceSuppressed;
    private const int TankTrackingIcon = 27;
    private const float TankTrackingDuration = 15f, TankTrackingCooldown = 2f, TrackingNameDuration = 2f;
    private const float TrackingProbeStride = .24f, TrackingStepHeight = .65f, TrackingArrowLift = .027f;
    private const float TrackingHeightRange = 2.4f, TrackingHeightDifference = .9f, TrackingTrailScale = .7f;
    /// <summary>
    /// The lead gap of 1.68 is larger than the 1.24 minimum spacing.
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
    /// With these bounds the marker is .512 wide and .993 long, front to back.
    /// </summary>
    private const float TrackingMarkerHalfWidth = .256f, TrackingMarkerFront = .497f, TrackingMarkerBack = .496f;
    private Mesh trackingMarkerMesh;
    /// <summary>
    /// A 10-unit trail at 1.95 spacing fits five markers (10 / 1.95 ≈ 5.1).
    /// </summary>
    private const float TrackingTrailSpacing = 1.95f, TrackingTrailLength = 10f, TrackingTrailTargetClearance = .35f;
    private const float TrackingNavSnapRange = .7f, TrackingNavSnapHeight = .42f;
    private NavMeshPath trackingNavPath;
    private static readonly Color TankUltimateGlowBlue;
    private const int BeltEdgeSteps = 8;
    private static readonly Color TauntRed;
    private Material tankUltimateStarMaterial;
    private Texture2D tankUltimateStarTexture;

    private const int TankDefenseIcon = 7, TankUltimateIcon = 8;
    private const float SupportGunRangeMultiplier = 1.4f;
    /// <summary>
    /// A hit of 50 becomes 40 for tank shop weapons and 30 for caster weapons.
    /// </summary>
    private const float TankShopWeaponDamageMultiplier = .8f, CasterWeaponDamageMultiplier = .6f;
    private const int MeleeHeadbuttBaseDamage = 50;
    private static readonly ConditionalWeakTable<HurtCollider, AttackTag> AttackTags = [];
    private static readonly AccessTools.FieldRef<HurtCollider, PlayerAvatar> DamagePlayer =
        AccessTools.FieldRefAccess<HurtCollider, PlayerAvatar>("playerAvatar");
    private static readonly AccessTools.FieldRef<HurtCollider, PlayerAvatar> DamagePlayerOverride =
        AccessTools.FieldRefAccess<HurtCollider, PlayerAvatar>("playerAvatarOverride");
    private static readonly AccessTools.FieldRef<PhysGrabObject, PlayerAvatar> LastGrabber =
        AccessTools.FieldRefAccess<PhysGrabObject, PlayerAvatar>("lastPlayerGrabbing");
    private static readonly AccessTools.FieldRef<ItemGun, HurtCollider> BulletCollider =
        AccessTools.FieldRefAccess<ItemGun, HurtCollider>("bulletHurtCollider");
    /// <summary>
    /// Same field as BeamHurtCollider.
    /// </summary>
    private static readonly AccessTools.FieldRef<SemiLaser, HurtCollider> LaserCollider =
        AccessTools.FieldRefAccess<SemiLaser, HurtCollider>("hurtCollider");
    private static readonly AccessTools.FieldRef<ItemGun, ItemToggle> GunToggle =
        AccessTools.FieldRefAccess<ItemGun, ItemToggle>("itemToggle");
    private static readonly AccessTools.FieldRef<ItemGun, PhysGrabObject> GunGrab =
        AccessTools.FieldRefAccess<ItemGun, PhysGrabObject>("physGrabObject");
    private static readonly AccessTools.FieldRef<ItemToggle, int> ToggleView =
        AccessTools.FieldRefAccess<ItemToggle, int>("PhotonViewID");
    private static readonly AccessTools.FieldRef<ItemMelee, HurtCollider> MeleeCollider =
        AccessTools.FieldRefAccess<ItemMelee, HurtCollider>("headHurtCollider");
    private static readonly AccessTools.FieldRef<PhysGrabObjectImpactDetector, PhysGrabObject> ImpactObject =
        AccessTools.FieldRefAccess<PhysGrabObjectImpactDetector, PhysGrabObject>("physGrabObject");
    private static readonly AccessTools.FieldRef<EnemyHealth, Enemy> HealthEnemy =
        AccessTools.FieldRefAccess<EnemyHealth, Enemy>("enemy");
    [ThreadStatic] private static AttackTag currentAttack;
    [ThreadStatic] private static int flatDamage = -1;
    /// <summary>
    /// "isDisabled", not the "disabled" field read through StealthPlayerDisabled.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> Disabled =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> Dead =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
    private static readonly AccessTools.FieldRef<PlayerAvatar, PlayerDeathHead> DeathHead =
        AccessTools.FieldRefAccess<PlayerAvatar, PlayerDeathHead>("playerDeathHead");
    private static readonly AccessTools.FieldRef<PlayerHealth, int> Health =
        AccessTools.FieldRefAccess<PlayerHealth, int>("health");
    private static readonly AccessTools.FieldRef<PlayerHealth, int> MaxHealth =
        AccessTools.FieldRefAccess<PlayerHealth, int>("maxHealth");
    private static readonly AccessTools.FieldRef<PlayerHealth, bool> HealthReady =
        AccessTools.FieldRefAccess<PlayerHealth, bool>("healthReady");
    private static readonly AccessTools.FieldRef<PlayerHealth, PhotonView> HealthView =
        AccessTools.FieldRefAccess<PlayerHealth, PhotonView>("photonView");
    private static readonly AccessTools.FieldRef<PlayerHealth, float> Invincible =
        AccessTools.FieldRefAccess<PlayerHealth, float>("invincible");
    private static readonly AccessTools.FieldRef<PhysGrabber, StaticGrabObject> StaticGrab =
        AccessTools.FieldRefAccess<PhysGrabber, StaticGrabObject>("lastHoldGrab");
    private static readonly AccessTools.FieldRef<PlayerHealthGrab, StaticGrabObject> NeckGrab =
        AccessTools.FieldRefAccess<PlayerHealthGrab, StaticGrabObject>("staticGrabObject");
    private static readonly AccessTools.FieldRef<PhysGrabber, PhysGrabObject> PhysicalGrab =
        AccessTools.FieldRefAccess<PhysGrabber, PhysGrabObject>("lastPhysGrabObject");
    private static readonly AccessTools.FieldRef<Enemy, PlayerAvatar> ChaseTarget =
        AccessTools.FieldRefAccess<Enemy, PlayerAvatar>("TargetPlayerAvatar");
    private static readonly AccessTools.FieldRef<Enemy, int> ChaseView =
        AccessTools.FieldRefAccess<Enemy, int>("TargetPlayerViewID");
    private static readonly AccessTools.FieldRef<Enemy, EnemyState> ChaseState =
        AccessTools.FieldRefAccess<Enemy, EnemyState>("CurrentState");
    private static readonly AccessTools.FieldRef<Enemy, EnemyParent> HearingEnemyParent =
        AccessTools.FieldRefAccess<Enemy, EnemyParent>("EnemyParent");
    private static readonly AccessTools.FieldRef<EnemyParent, bool> HearingEnemySpawned =
        AccessTools.FieldRefAccess<EnemyParent, bool>("Spawned");
    private static readonly AccessTools.FieldRef<Enemy, EnemyStateInvestigate> EnemyInvestigation =
        AccessTools.FieldRefAccess<Enemy, EnemyStateInvestigate>("StateInvestigate");
    private static readonly AccessTools.FieldRef<Enemy, EnemyHealth> MonsterHealth =
        AccessTools.FieldRefAccess<Enemy, EnemyHealth>("EnemyHealth");
    private static readonly AccessTools.FieldRef<EnemyHealth, int> MonsterHp =
        AccessTools.FieldRefAccess<EnemyHealth, int>("health");
    private static readonly AccessTools.FieldRef<Enemy, EnemyNavMeshAgent> MonsterAgent =
        AccessTools.FieldRefAccess<Enemy, EnemyNavMeshAgent>("NavMeshAgent");
    private static readonly AccessTools.FieldRef<Enemy, EnemyRigidbody> MonsterBody =
        AccessTools.FieldRefAccess<Enemy, EnemyRigidbody>("EnemyRigidbody");
    private static readonly AccessTools.FieldRef<EnemyRigidbody, Rigidbody> MonsterRigidbody =
        AccessTools.FieldRefAccess<EnemyRigidbody, Rigidbody>("rb");
    private static readonly AccessTools.FieldRef<PlayerController, Rigidbody> ControllerBody =
        AccessTools.FieldRefAccess<PlayerController, Rigidbody>("rb");
    /// <summary>
    /// Same pattern for HurtEnd. The first argument is the EnemyHealth instance and the second is
    /// the Vector3 HurtEnd takes.
    /// </summary>
    private static readonly Action<EnemyHealth, Vector3> KillMonster =
        AccessTools.MethodDelegate<Action<EnemyHealth, Vector3>>(
            AccessTools.Method(typeof(EnemyHealth), "HurtEnd", [typeof(Vector3)]));
    /// <summary>
    /// The heal volume is a cylinder of radius 3 reaching 5 above and 2 below its center, 7 tall in
    /// all.
    /// </summary>
    private const float AreaHealRadius = 3, AreaHealAbove = 5, AreaHealBelow = 2;
    private const float ReviveHearingRadius = 2;
    private const double HealTickWindow = 1.15;
    private const float DashDistance = 4, DashWidth = 2;
    private double localNextHealHold;
    private bool localHealing;
    private double localSingleHealUntil;

    private const int StaminaPerUpgrade = 10;

    private double nextWorldEffectStateRequest;
    private const int InitialWorldEffectStateRequests = 2;
}
