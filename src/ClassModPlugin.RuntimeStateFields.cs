/*
 * Holds the plugin's mutable runtime state and nothing else: only fields and their starting values
 * appear here, with no methods. The fields fall into a few groups: caches of generated textures,
 * meshes, materials and audio clips; tables keyed by an int id or by a Unity object that track
 * effects in progress; weak tables attached to game components; and reusable lists and fixed-size
 * arrays. Several int fields start at -1 and several string fields start empty. Every field is an
 * instance field, so each plugin instance has its own copies, while the HealingFloatingParts table
 * is static and shared.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using Photon.Realtime;
using UnityEngine;
namespace RepoClassMod;
public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
{
    /// <summary>
    /// Shape, radius offset, strength and tint of each floating part; the static constructor fills it.
    /// </summary>
    private static readonly (FloatingSigilShape Shape, float Radius, float Spin, Color Tint)[] HealingFloatingParts;

    /// <summary>
    /// The value names Texture and Material come from the field's declared type. The (Texture, Mat)
    /// names on the constructed dictionary are dropped when it is assigned, so code reads the
    /// value's Material element. Keys pair a name with a bool, so one name can hold two separate
    /// entries.
    /// </summary>
    private readonly Dictionary<(string Name, bool Lit), (Texture2D Texture, Material Material)> authoredVfx = new Dictionary<(string Name, bool Lit), (Texture2D Texture, Material Mat)>();
    /// <summary>
    /// This field is not readonly, so the whole table can be replaced with a fresh one. As a
    /// ConditionalWeakTable, it does not keep any HurtCollider alive, and an entry disappears once
    /// its key is collected.
    /// </summary>
    private ConditionalWeakTable<HurtCollider, HitCycle> barrierHits = new ConditionalWeakTable<HurtCollider, HitCycle>();
    private readonly List<(int Actor, CombatState State, BarrierRuntime Runtime)> barrierSweep = new List<(int, CombatState, BarrierRuntime)>();
    private readonly List<BarrierMonsterTrace> barrierTraces = new List<BarrierMonsterTrace>();
    private readonly List<Enemy> staleBarrierMonsters = new List<Enemy>();
    /// <summary>
    /// Starts as the shared empty array, so looping over it before any assignment does nothing and
    /// needs no null check.
    /// </summary>
    private Enemy[] barrierMonsterList = Array.Empty<Enemy>();
    private double localCastStarted = -1d;
    /// <summary>
    /// Starts at 2, the highest index that the three-slot castStages array allows.
    /// </summary>
    private int localCastSpellStage = 2;
    /// <summary>
    /// Enemy keys are held strongly, unlike in the weak tables, so an entry stays until it is
    /// removed, even after its Enemy object is destroyed.
    /// </summary>
    private readonly Dictionary<Enemy, (PlayerAvatar, int)> spellAggro = new Dictionary<Enemy, (PlayerAvatar, int)>();
    /// <summary>
    /// Has a fixed three slots, and any slot that is never assigned stays null.
    /// </summary>
    private readonly AudioClip[] castStages = new AudioClip[3];
    private readonly CasterChargeVisualState localCasterChargeVisuals = new CasterChargeVisualState();
    private readonly Dictionary<int, CasterChargeVisualState> remoteCasterChargeVisuals = new Dictionary<int, CasterChargeVisualState>();
    /// <summary>
    /// Shares the int key type of remoteCasterChargeVisuals and expiredRemoteCasterCharges. As a
    /// HashSet, it ignores a duplicate add.
    /// </summary>
    private readonly HashSet<int> visibleRemoteCasterCharges = new HashSet<int>();
    private readonly List<int> expiredRemoteCasterCharges = new List<int>();
    /// <summary>
    /// As a weak table, it keeps no PhysGrabber alive, and each grabber maps to at most one
    /// ValuableGrip.
    /// </summary>
    private readonly ConditionalWeakTable<PhysGrabber, ValuableGrip> valuableGrips = new ConditionalWeakTable<PhysGrabber, ValuableGrip>();
    private readonly Dictionary<(bool, bool, Color32), Texture2D> castGlassTextures = new Dictionary<(bool, bool, Color32), Texture2D>();
    /// <summary>
    /// castRingColors and castRingGlow both hold 256 entries, so any index valid in one is valid in
    /// the other.
    /// </summary>
    private readonly Color32[] castRingColors = new Color32[256];
    private readonly float[] castRingGlow = new float[256];
    private Roster roster = new Roster();
    private int previousWindow = -1;
    private readonly Dictionary<int, SwapOffer> offers = new Dictionary<int, SwapOffer>();
    private string status = "";
    private readonly Dictionary<ClassEffect, AudioClip> classCues = new Dictionary<ClassEffect, AudioClip>();
    private readonly Dictionary<int, Texture2D> hudIcons = new Dictionary<int, Texture2D>();
    private readonly Dictionary<Texture2D, Rect> abilityIconBounds = new Dictionary<Texture2D, Rect>();
    private readonly ConditionalWeakTable<PhysGrabber, StrengthMarker> strengthMarkers = new ConditionalWeakTable<PhysGrabber, StrengthMarker>();
    /// <summary>
    /// As a weak table, it keeps no PlayerHealth alive, and an entry goes when its key is
    /// collected.
    /// </summary>
    private readonly ConditionalWeakTable<PlayerHealth, TankMarker> tankHealth = new ConditionalWeakTable<PlayerHealth, TankMarker>();
    private readonly Dictionary<int, CombatState> combat = new Dictionary<int, CombatState>();
    private int combatScene = -1;
    /// <summary>
    /// Has three slots, like darkImpactCues and castStages, and any slot that is never assigned
    /// stays null.
    /// </summary>
    private readonly AudioClip[] darkStageCues = new AudioClip[3];
    private readonly AudioClip[] darkImpactCues = new AudioClip[3];
    private readonly List<(Collider, Collider)> dashIgnoredCollisions = new List<(Collider, Collider)>();
    private float localDashContactFraction = 1f;
    /// <summary>
    /// Has two fixed slots, each starting as a tuple of two nulls.
    /// </summary>
    private readonly (Material, Texture2D)[] fireballPalettes = new (Material, Texture2D)[2];
    private readonly Dictionary<GameObject, FireImpactWisps> fireImpactVolumes = new Dictionary<GameObject, FireImpactWisps>();
    private readonly HashSet<FireMeteorVisual> fireMeteors = new HashSet<FireMeteorVisual>();
    private readonly Dictionary<int, (GameObject visual, Mesh Mesh, ParticleSystem Sparks)> spellFlights = new Dictionary<int, (GameObject, Mesh, ParticleSystem)>();
    private readonly Dictionary<(string, FloatingSigilShape), Mesh> floatingSigilMeshes = new Dictionary<(string, FloatingSigilShape), Mesh>();
    private readonly Dictionary<(GlassArt, GlassTheme), Texture2D> glassTextures = new Dictionary<(GlassArt, GlassTheme), Texture2D>();
    private readonly HashSet<GameObject> healerGlyphs = new HashSet<GameObject>();
    /// <summary>
    /// Seeded with a fixed value, so each instance draws the same sequence on every run.
    /// meleeVisualRandom and tankVisualRandom take no seed, so their sequences differ between runs.
    /// </summary>
    private readonly System.Random holyRandom = new System.Random(1507);
    private readonly Dictionary<int, HolyField> healingFields = new Dictionary<int, HolyField>();
    private readonly List<int> expiredHealingFields = new List<int>();
    /// <summary>
    /// Its length is read from the static HealingFloatingParts table, giving one tint slot per
    /// entry. That table must already be assigned when an instance is built, because a null table
    /// makes this initializer throw.
    /// </summary>
    private readonly HealingSigilTint[] healingFloatingTints = new HealingSigilTint[HealingFloatingParts.Length];
    private readonly List<PlayerAvatar> expiredHolyAuras = new List<PlayerAvatar>();
    private readonly Dictionary<char, (Rect, int)> hudGlyphs = new Dictionary<char, (Rect, int)>();
    private readonly Dictionary<(int, int, int, int, Color32, Color32), (Texture2D, int)> hudFrames = new Dictionary<(int, int, int, int, Color32, Color32), (Texture2D, int)>();
    /// <summary>
    /// Stores one double per int id, matching the double-valued times held in the other
    /// until-tables.
    /// </summary>
    private readonly Dictionary<int, double> reviveProtectionUntil = new Dictionary<int, double>();
    /// <summary>
    /// The key joins an int with a bool, so each id keeps two independent last-cue times.
    /// </summary>
    private readonly Dictionary<(int, bool), float> lastBlockCue = new Dictionary<(int, bool), float>();
    /// <summary>
    /// Any finite time minus negative infinity is positive infinity, so an elapsed-time test
    /// against this starting value passes on first use.
    /// </summary>
    private float lastPlayedImmunityPing = float.NegativeInfinity;
    private readonly List<Renderer> hiddenLobbyCursorRenderers = new List<Renderer>();
    private readonly Dictionary<PlayerAvatar, MeleeBuffVisual> meleeBuffVisuals = new Dictionary<PlayerAvatar, MeleeBuffVisual>();
    private readonly Dictionary<int, MeleeDashRun> meleeDashRuns = new Dictionary<int, MeleeDashRun>();
    private readonly Dictionary<int, DashRoute> meleeDashRoutes = new Dictionary<int, DashRoute>();
    private readonly List<MeleeDashRun> meleeDashRunScratch = new List<MeleeDashRun>();
    private readonly Dictionary<Enemy, double> meleeDashControlUntil = new Dictionary<Enemy, double>();
    private readonly Dictionary<Enemy, double> meleeDashRetiredControlUntil = new Dictionary<Enemy, double>();
    private readonly Dictionary<Enemy, (DashRoute Route, double Until)> meleeDashPredictedControl = new Dictionary<Enemy, (DashRoute, double)>();
    private readonly Dictionary<int, double> pendingMeleeDashControl = new Dictionary<int, double>();
    private readonly List<Enemy> meleeDashControlScratch = new List<Enemy>();
    private readonly List<int> meleeDashControlViewScratch = new List<int>();
    private int meleeDashControlScene = -1;
    private string meleeDashControlStamp = "";
    private readonly Dictionary<Enemy, DashCutFreeze> dashCutFreezes = new Dictionary<Enemy, DashCutFreeze>();
    private readonly HashSet<MonoBehaviour> frozenDashCutBehaviours = new HashSet<MonoBehaviour>();
    private readonly Dictionary<PhysGrabObject, DashHeldState> dashHeldSpeeds = new Dictionary<PhysGrabObject, DashHeldState>();
    private readonly List<DashHeldState> dashHeldSpeedScratch = new List<DashHeldState>();
    private readonly Dictionary<Rigidbody, DashHeldState> dashHeldCollisionRestores = new Dictionary<Rigidbody, DashHeldState>();
    private readonly List<DashHeldState> dashHeldCollisionScratch = new List<DashHeldState>();
    private readonly List<MeleePullDashVisual> meleePullDashes = new List<MeleePullDashVisual>();
    private readonly List<MeleeSlashVisual> meleeSlashes = new List<MeleeSlashVisual>();
    private int meleeVisualScene = -1;
    private readonly List<PlayerAvatar> expiredMeleeBuffVisuals = new List<PlayerAvatar>();
    private readonly System.Random meleeVisualRandom = new System.Random();
    /// <summary>
    /// The value type is object, so the table acts as a weak set of EnemyHealth instances that does
    /// not keep them alive.
    /// </summary>
    private readonly ConditionalWeakTable<EnemyHealth, object> roleKills = new ConditionalWeakTable<EnemyHealth, object>();
    private readonly Dictionary<Enemy, MonsterReactionVisual> monsterReactions = new Dictionary<Enemy, MonsterReactionVisual>();
    private readonly Dictionary<int, double> pendingTankReactions = new Dictionary<int, double>();
    private readonly List<Enemy> monsterReactionScratch = new List<Enemy>();
    private readonly List<int> pendingReactionScratch = new List<int>();
    private readonly List<MonsterOverlaySnapshot> monsterOverlaySnapshots = new List<MonsterOverlaySnapshot>();
    private readonly HashSet<Material> monsterOverlayMaterials = new HashSet<Material>();
    /// <summary>
    /// Starts at -1, like the scene fields beside it.
    /// </summary>
    private int monsterReactionPassFrame = -1;
    private int monsterReactionScene = -1;
    private string monsterReactionStamp = "";
    private readonly Dictionary<int, AudioSource> reviveCastAudio = new Dictionary<int, AudioSource>();
    /// <summary>
    /// Stores an int and a double per id as a single tuple value.
    /// </summary>
    private readonly Dictionary<int, (int, double)> remoteReviveCharges = new Dictionary<int, (int, double)>();
    private readonly Dictionary<int, ReviveChargeDisplay> reviveChargeDisplays = new Dictionary<int, ReviveChargeDisplay>();
    private int lastGuideScene = -1;
    private readonly Dictionary<Texture2D, Rect> roleIconBounds = new Dictionary<Texture2D, Rect>();
    private readonly Dictionary<int, HolyLink> singleHealing = new Dictionary<int, HolyLink>();
    private readonly List<int> expiredSingleHealing = new List<int>();
    private readonly Dictionary<AudioSource, (float, bool, int)> skillAudioSources = new Dictionary<AudioSource, (float, bool, int)>();
    private readonly List<AudioSource> expiredSkillAudioSources = new List<AudioSource>();
    private readonly List<Light> spellFogLights = new List<Light>();
    /// <summary>
    /// Reserves room for four entries up front, and the list can still grow past that.
    /// </summary>
    private readonly List<(Rect bounds, int offset)> spellFogPatches = new List<(Rect, int)>(4);
    /// <summary>
    /// Has a fixed length of 900. Because the field is readonly, the array reference never changes,
    /// though its contents can.
    /// </summary>
    private readonly float[] spellFogWeights = new float[900];
    private readonly Dictionary<int, Texture2D> dormantSpellIcons = new Dictionary<int, Texture2D>();
    /// <summary>
    /// Two float slots that start at zero. spellMilestoneCast below starts at -1 instead.
    /// </summary>
    private readonly float[] spellMilestoneReachedAt = new float[2];
    private double spellMilestoneCast = -1d;
    /// <summary>
    /// Each Enemy maps to its own list, so one enemy can hold any number of HeldObjectAggro
    /// records.
    /// </summary>
    private readonly Dictionary<Enemy, List<HeldObjectAggro>> heldObjectAggro = new Dictionary<Enemy, List<HeldObjectAggro>>();
    /// <summary>
    /// Keyed by an enemy and player pair, so the same enemy can hold separate times for different
    /// players.
    /// </summary>
    private readonly Dictionary<(Enemy, PlayerAvatar), double> releasedStealthVictims = new Dictionary<(Enemy, PlayerAvatar), double>();
    /// <summary>
    /// Uses pairs of ints as keys, so it is tracked apart from the Unity-object-keyed table above.
    /// </summary>
    private readonly Dictionary<(int, int), double> receivedStealthReleases = new Dictionary<(int, int), double>();
    private readonly Dictionary<(int, int), double> sentStealthReleases = new Dictionary<(int, int), double>();
    private string stealthReleaseStamp = "";
    private int stealthReleaseScene = -1;
    private readonly Dictionary<Texture2D, Material> supportSigilLineMaterials = new Dictionary<Texture2D, Material>();
    private readonly Dictionary<string, Mesh> supportSigilGlintMeshes = new Dictionary<string, Mesh>();
    private readonly Dictionary<RoomVolume, SupportBarrierVisual> supportBarrierVisuals = new Dictionary<RoomVolume, SupportBarrierVisual>();
    private readonly Dictionary<int, SupportActorVisual> supportActorVisuals = new Dictionary<int, SupportActorVisual>();
    private readonly HashSet<RoomVolume> visibleBarrierRooms = new HashSet<RoomVolume>();
    private readonly List<RoomVolume> expiredSupportBarrierVisuals = new List<RoomVolume>();
    private readonly List<int> expiredSupportActorVisuals = new List<int>();
    private int supportVisualScene = -1;
    private readonly Dictionary<int, AudioSource> reviveAudioSources = new Dictionary<int, AudioSource>();
    private readonly Dictionary<char, (Rect, float)> glassGlyphs = new Dictionary<char, (Rect, float)>();
    /// <summary>
    /// These four arrays start empty and are not readonly, so each can be swapped for a larger
    /// array and has length zero until then.
    /// </summary>
    private Color32[] tankGuardMoteColors = Array.Empty<Color32>();
    private TankGuardMoteVertex[] tankGuardMoteVertices = Array.Empty<TankGuardMoteVertex>();
    private GuardShellVertex[] tankGuardShellVertices = Array.Empty<GuardShellVertex>();
    private Color32[] tankGuardShellColors = Array.Empty<Color32>();
    /// <summary>
    /// Stores one long per int id, so the value can count well past the int range.
    /// </summary>
    private readonly Dictionary<int, long> lastTankReflectionSequence = new Dictionary<int, long>();
    /// <summary>
    /// A fixed buffer of 15 hits that never grows, since the field is readonly.
    /// </summary>
    private readonly RaycastHit[] trackingFloorSamples = new RaycastHit[15];
    private readonly List<TrackingTrailPoint> trackingTrail = new List<TrackingTrailPoint>();
    private readonly List<(Vector3, Quaternion, float)> trackingTrailPlacements = new List<(Vector3, Quaternion, float)>();
    private readonly List<TrackingMarker> trackingTrailMarkers = new List<TrackingMarker>();
    private readonly Dictionary<int, TankActorVisual> tankActorVisuals = new Dictionary<int, TankActorVisual>();
    private readonly List<int> expiredTankActorVisuals = new List<int>();
    private int tankVisualScene = -1;
    private readonly System.Random tankVisualRandom = new System.Random();
    private readonly Dictionary<PlayerAvatar, int> reviveHealth = new Dictionary<PlayerAvatar, int>();
    /// <summary>
    /// An int counter that starts at 2 and is not readonly.
    /// </summary>
    private int worldEffectStateRequestsRemaining = 2;
    /// <summary>
    /// Keeps one double per int id, alongside the counter above.
    /// </summary>
    private readonly Dictionary<int, double> worldEffectStateRequestLimits = new Dictionary<int, double>();
}
