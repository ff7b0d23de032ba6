/*
 * Builds, once, the static lookups the ClassModPlugin partial class reads. These are Harmony
 * FieldRefAccess delegates that read and write named non-public fields of game types, a few
 * reflection handles and open-instance method delegates, Unity shader property IDs, weak side
 * tables keyed by game objects, and constant colors, gradient stops and tuple tables for effects
 * and HUD text. The steps run top to bottom, so values built from earlier ones, such as the
 * floating healing parts and the dark texture ramps, must stay below the fields they read. If any
 * lookup throws, the runtime wraps the error in a TypeInitializationException, and every later use
 * of the class's statics fails the same way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// An explicit static constructor runs exactly once, before the first access to any static
        /// member and before the first instance is created. Nothing here depends on a live scene,
        /// only on the game's types and their member names.
        /// </summary>
        static ClassModPlugin()
        {
            // Shader.PropertyToID maps a property name to an int that material setters accept. The
            // same name yields the same ID for the whole run, so VfxColor and CasterCoreTint, both
            // built from "_Color", hold equal values.
            VfxTintColor = Shader.PropertyToID("_TintColor");
            VfxColor = Shader.PropertyToID("_Color");
            // A ConditionalWeakTable holds its keys weakly. When a HurtCollider is
            // garbage-collected its entry goes with it, with no explicit removal, and the table
            // never keeps a key alive.
            BangBarrierBlasts = new ConditionalWeakTable<HurtCollider, BangBarrierBlast>();
            BeamerBeams = new ConditionalWeakTable<HurtCollider, BeamerBeam>();
            // Each FieldRefAccess call builds a delegate that takes an instance and returns a ref
            // to the named field. Callers can read and assign private game state through it
            // without per-call reflection. Each field name must exist on the given type, with the
            // field type written here.
            BeamerEnemy = AccessTools.FieldRefAccess<EnemyBeamer, Enemy>("enemy");
            BeamerPlayerTarget = AccessTools.FieldRefAccess<EnemyBeamer, PlayerAvatar>("playerTarget");
            BeamerLaser = AccessTools.FieldRefAccess<EnemyBeamer, SemiLaser>("laser");
            BeamerLaserStart = AccessTools.FieldRefAccess<EnemyBeamer, Transform>("laserStartTransform");
            BeamerHitPosition = AccessTools.FieldRefAccess<EnemyBeamer, Vector3>("hitPosition");
            BeamerHitImpact = AccessTools.FieldRefAccess<EnemyBeamer, bool>("hitPositionImpact");
            // BeamHurtCollider and LaserCollider further down both target SemiLaser.hurtCollider,
            // so they are two handles on one field.
            BeamHurtCollider = AccessTools.FieldRefAccess<SemiLaser, HurtCollider>("hurtCollider");
            TrudgeHits = new ConditionalWeakTable<HurtCollider, TrudgeHit>();
            AttackCollider = AccessTools.FieldRefAccess<HurtCollider, Collider>("Collider");
            ParentEnemy = AccessTools.FieldRefAccess<EnemyParent, Enemy>("Enemy");
            SprintRechargeAmount = AccessTools.FieldRefAccess<PlayerController, float>("sprintRechargeAmount");
            CrouchRestUpgrade = AccessTools.FieldRefAccess<PlayerAvatar, float>("upgradeCrouchRest");
            // A fresh object has identity only, so it can serve as a marker value that equals
            // nothing else. The table built next maps EnemyParent keys weakly to such object
            // values.
            InstantEnemyDeath = new object();
            instantEnemyDeaths = new ConditionalWeakTable<EnemyParent, object>();
            // HeadObstacleCheck and HeadObstacleTarget form a chain: the first returns an enemy's
            // EnemyAttackStuckPhysObject, and the second reads that component's TargetObject. The
            // second therefore needs a non-null result from the first as its instance.
            HeadObstacleCheck = AccessTools.FieldRefAccess<Enemy, EnemyAttackStuckPhysObject>("AttackStuckPhysObject");
            HeadObstacleTarget = AccessTools.FieldRefAccess<EnemyAttackStuckPhysObject, PhysGrabObject>("TargetObject");
            HeadIdleBite = AccessTools.FieldRefAccess<EnemyHeadAnimationSystem, bool>("IdleBiteTrigger");
            // Reads the same EnemyTriggerAttack.Attack field as MeleeDashHeadAttackRequested, so a
            // write through either handle is seen by both.
            HeadChaseBite = AccessTools.FieldRefAccess<EnemyTriggerAttack, bool>("Attack");
            GasEnemy = AccessTools.FieldRefAccess<EnemyHeartHugger, Enemy>("enemy");
            EnemyUsesVision = AccessTools.FieldRefAccess<Enemy, bool>("HasVision");
            EnemyUsesChase = AccessTools.FieldRefAccess<Enemy, bool>("HasStateChase");
            ChaseDisabledTime = AccessTools.FieldRefAccess<Enemy, float>("DisableChaseTimer");
            VisionDisabledTime = AccessTools.FieldRefAccess<EnemyVision, float>("DisableTimer");
            // Because the delegate returns a ref to the field itself, a caller can replace the
            // whole list, not just edit its contents.
            DebugNoVision = AccessTools.FieldRefAccess<EnemyDirector, List<string>>("debugNoVision");
            CasterCoreTint = Shader.PropertyToID("_Color");
            // These three handles all address the same ValuableObject instance: its current dollar
            // value, the flag for whether that value has been set, and its PhotonView.
            ValueNow = AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
            ValueSet = AccessTools.FieldRefAccess<ValuableObject, bool>("dollarValueSet");
            ValueView = AccessTools.FieldRefAccess<ValuableObject, PhotonView>("photonView");
            GripRevision = AccessTools.FieldRefAccess<PhysGrabber, int>("grabRevision");
            // Six icon file names, three fire then three dark, each group ordered as 2s, 4s,
            // meteor. The ground asset names that follow carry no file extension.
            CasterIconAssets = new[] { "caster_fire_2s.png", "caster_fire_4s.png", "caster_meteor_fire.png", "caster_dark_2s.png", "caster_dark_4s.png", "caster_meteor_dark.png" };
            FireChargeGroundAssets = new[] { "caster-fire-charge-orbit-rail", "caster-fire-charge-axis-clear", "caster-fire-charge-meteor-axis-clear" };

            // Each row is a seven-value tuple. The bool splits the rows into two groups. The last
            // value is zero in the first twelve rows and nonzero in the last eight.
            FireChargeOrbitArt = new (bool, float, float, float, float, float, float)[] {
                (false, 350f, 46f, 845f, 2.37f, 0.26f, 0f), (false, 36f, 71f, 570f, 1.82f, 0.74f, 0f), (false, 107f, 45f, 398f, 1.53f, 0.16f, 0f), (false, 152f, 73f, 224f, 1.08f, 0.50f, 0f),
                (false, 225f, 46f, 620f, 2.02f, 0.90f, 0f), (false, 271f, 79f, 302f, 1.19f, 0.34f, 0f), (true, 340f, 47f, 1008f, 2.72f, 0.13f, 0f), (true, 27f, 67f, 355f, 1.32f, .62f, 0f),
                (true, 94f, 67f, 492f, 1.64f, 0.31f, 0f), (true, 161f, 43, 760f, 2.25f, 0.86f, 0f), (true, 204f, 63f, 910f, 2.57f, 0.46f, 0f), (true, 267f, 73f, 685f, 2.12f, 0.03f, 0f),
                (false, 15f, 66f, 528f, 1.44f, 0.59f, 0.053f), (false, 106, 78f, 361f, 1.20f, .22f, 0.065f), (false, 202f, 53f, 817f, 2.08f, .82f, .06f), (false, 289f, 72f, 643f, 1.73f, 0.38f, 0.057f),
                (true, 43, 52, 931f, 2.48f, .06f, 0.108f), (true, 138f, 75f, 467f, 1.36f, 0.69f, 0.119f), (true, 230f, 63f, 701f, 1.94f, 0.47f, 0.105f), (true, 319f, 47f, 1090f, 2.68f, 0.94f, 0.116f)
            };
            // Four speeds in descending order, from 93 down to 42.
            FireChargeMarkSpeeds = new[] { 93f, 76f, 58f, 42f };
            // Five ascending times whose gaps widen from one beat to the next: 0.24, 0.29, 0.32,
            // then 0.35.
            MeteorAftershockBeats = new[] { 0.19f, .43f, 0.72f, 1.04f, 1.39f };
            CasterExplosionPlayer = AccessTools.FieldRefAccess<ParticlePrefabExplosion, PlayerAvatar>("playerCausingHurt");
            CasterPhysicalItemType = AccessTools.FieldRefAccess<ItemAttributes, SemiFunc.itemType>("itemType");
            // The three channels equal the byte values 250, 209 and 97 divided by 255.
            ReviveRingGold = new Color(0.98039216f, 0.81960785f, 0.38039216f, 1f);
            ReviveTimerGold = new Color(1f, .77f, 0.02f, 1f);
            // The three-argument Color constructor sets alpha to 1. These four colors therefore
            // match ones written with an explicit alpha of 1.
            FireCastAccent = new Color(1f, .53f, .09f);
            FireCastLight = new Color(1f, .94f, .58f);
            DarkCastAccent = new Color(.72f, .27f, .99f);
            DarkCastLight = new Color(1f, .73f, 1f);
            HudGold = new Color(1f, .8f, .23f);
            HudInk = new Color(.035f, .05f, .075f);

            // FormattableString.Invariant formats with the invariant culture, so the number always
            // prints with a period whatever the player's locale. The "0.#" pattern keeps at most
            // one decimal and drops a trailing zero, so 0.4 prints as "0.4" and 1.0 would print as
            // "1".
            MeleeCutRecoveryLabel = FormattableString.Invariant($"스테미나 회복 {0.4f:0.#}배");

            // Five icon names. Their order differs from the caster-only list above.
            RevealIconAssets = new[] { "tank.png", "healer.png", "melee.png", "caster.png", "support.png" };
            OriginalMoveSpeed = AccessTools.FieldRefAccess<PlayerController, float>("playerOriginalMoveSpeed");
            TumblePlayer = AccessTools.FieldRefAccess<PlayerTumble, PlayerAvatar>("playerAvatar");
            // TumblePlayer and PlayerTumbleField point in opposite directions, tumble to avatar
            // and avatar to tumble, so code can move either way between the two objects.
            PlayerTumbleField = AccessTools.FieldRefAccess<PlayerAvatar, PlayerTumble>("tumble");
            HealthOwner = AccessTools.FieldRefAccess<PlayerHealth, PlayerAvatar>("playerAvatar");

            baseEnergy = 100f;
            // DashCargoImpactObject and the later ImpactObject both target
            // PhysGrabObjectImpactDetector.physGrabObject.
            DashCargoCurrentCart = AccessTools.FieldRefAccess<PhysGrabObjectImpactDetector, PhysGrabCart>("currentCart");
            DashCargoCartTimer = AccessTools.FieldRefAccess<PhysGrabObjectImpactDetector, float>("timerInCart");
            DashCargoImpactObject = AccessTools.FieldRefAccess<PhysGrabObjectImpactDetector, PhysGrabObject>("physGrabObject");
            FireDartAmber = new Color(1f, .34f, .045f);
            FireDartGold = new Color(1f, .76f, .26f);
            FireDartIvory = new Color(1f, .94f, .69f);

            // Seven stops, from darkest to brightest.
            FireHeatColors = new[] {
                new Color32(103, 14, 3, 255), new Color32(195, 32, 3, 255), new Color32(249, 62, 3, 255), new Color32(255, 115, 8, 255),
                new Color32(255, 173, 28, 255), new Color32(255, 223, 100, 255), new Color32(255, 249, 212, 255)
            };
            // Alpha is written out as 1, which matches the default of the three-argument form used
            // just above.
            ImpactRingTint = new Color(1f, .44f, .2f, 1f);

            GlassMint = new Color(.83f, 1f, .89f, 1f);
            GlassTextWhite = new Color(.96f, 1f, .99f, 1f);

            // The three melee HUD colors are Color32 with byte channels from 0 to 255. Unity
            // converts them implicitly wherever a float Color is expected.
            GlassPenalty = new Color(.98f, .77f, 1f, 1f);
            MeleeHudAccent = new Color32(255, 122, 116, 255);
            MeleeHudKey = new Color32(255, 170, 164, 255);
            MeleeHudEdge = new Color32(242, 90, 85, 255);
            HealerCombatGold = new Color(.92f, .71f, .36f, .76f);
            HealerTitleGold = new Color(1f, .88f, .57f, 1f);
            HealerFooterGold = new Color(.96f, .89f, .71f, 1f);
            // Six small angle offsets of mixed sign. They sum to -1, so across all six they do not
            // cancel out.
            HealingRimAngleNudges = new[] { 2f, -2f, 1f, -4f, 3f, -1f };
            HealingCenterLight = new Color32(255, 239, 194, 255);
            HealingChampagne = new Color32(255, 214, 111, 255);
            HealingGold = new Color32(255, 178, 32, 255);
            HealingLeafGold = new Color32(255, 202, 73, 255);
            HealingRimGlintTint = new Color(1f, .95f, .73f, 1f);
            // Each row copies a Color struct by value at this moment. HealingLeafGold, HealingGold
            // and HealingChampagne must therefore be assigned above. If they were moved below,
            // these rows would keep the default all-zero, fully transparent black.
            HealingFloatingParts = new (FloatingSigilShape, float, float, Color)[] {
                (FloatingSigilShape.Default, .38f, .63f, HealingLeafGold),
                (FloatingSigilShape.OuterRing, .16f, .74f, HealingGold),
                (FloatingSigilShape.Cross, .26f, .92f, HealingChampagne),
                (FloatingSigilShape.HealerTickRing, .27f, .48f, HealingLeafGold),
                (FloatingSigilShape.HealerAccentArcs, .46f, .66f, HealingChampagne),
                (FloatingSigilShape.HealerLeafRingArcs, .22f, .81f, HealingLeafGold),
                (FloatingSigilShape.HealerOuterFlourishes, .52f, .82f, HealingGold)
            };
            NativeCursorMesh = AccessTools.FieldRefAccess<MenuCursor, GameObject>("mesh");
            CurrentMenuPageIndex = AccessTools.FieldRefAccess<MenuManager, MenuPageIndex>("currentMenuPageIndex");
            BuffVividRed = new Color(1f, .038f, .058f, 1f);
            BuffHotEdge = new Color(1f, .91f, .83f, 1f);
            BuffScarlet = new Color(1f, .045f, .021f, 1f);
            BuffCoral = new Color(1f, .31f, .18f, 1f);
            BuffWhite = new Color(1f, .94f, .86f, 1f);
            MeleeThrownValuables = new ConditionalWeakTable<PhysGrabObject, MeleeThrownValuableSource>();
            MeleeDashAttackSnapshots = new ConditionalWeakTable<HurtCollider, MeleeDashAttackDamageSnapshot>();

            MeleeBombThrowerEnemy = AccessTools.FieldRefAccess<EnemyBombThrower, Enemy>("enemy");
            MeleeDashNativeStunTimer = AccessTools.FieldRefAccess<EnemyStateStunned, float>("stunTimer");
            MonsterStunState = AccessTools.FieldRefAccess<Enemy, EnemyStateStunned>("StateStunned");
            // MethodDelegate over the instance method Set yields an open delegate. Its first
            // argument is the EnemyStateStunned to call Set on, and its second is the float passed
            // through.
            StartMonsterStun = AccessTools.MethodDelegate<Action<EnemyStateStunned, float>>(AccessTools.Method(typeof(EnemyStateStunned), "Set"));
            DashHeldFrozen = AccessTools.FieldRefAccess<PhysGrabObject, bool>("frozen");
            DashHeldFrozenTimer = AccessTools.FieldRefAccess<PhysGrabObject, float>("frozenTimer");
            DashHeldImpactTimer = AccessTools.FieldRefAccess<PhysGrabObjectImpactDetector, float>("impactDisabledTimer");
            MeleeDashShadowEnemy = AccessTools.FieldRefAccess<EnemyShadow, Enemy>("enemy");
            MeleeDashHeadAttackRequested = AccessTools.FieldRefAccess<EnemyTriggerAttack, bool>("Attack");
            // The guide is built from five pieces, each ending in a newline except the last.
            // Numbers are formatted with the invariant culture. The "0" pattern rounds to a whole
            // number, so 3f shows as "3", and a repeat window of 2.6 would show as "3".
            MeleeDashGuide = "이동 방향으로 돌진.\n제자리에서 시전 시 바라보는 방향 돌진.\n"
                + string.Format(CultureInfo.InvariantCulture, "반경 {0:0}m의 몬스터를 경직 시키며 끌어당긴 뒤 넘어트린다.\n", 3f)
                + "돌진 중 몬스터에 닿으면 곧바로 마무리 동작을 시전한다.\n"
                + string.Format(CultureInfo.InvariantCulture, "기본 소모 스태미나 {0}.\n", 6)
                + string.Format(CultureInfo.InvariantCulture, "{0:0}초 안에 재사용 시 직전 소모량의 1.2배 소모.", MeleeDashRepeatWindow);
            MeleePullImpactDetector = AccessTools.FieldRefAccess<EnemyRigidbody, PhysGrabObjectImpactDetector>("impactDetector");
            // Seven PullWave and MeleePullTrail colors use red as the dominant channel, with alpha
            // written out as 1.
            PullWaveRed = new Color(1f, .033f, .012f, 1f);

            // Eight rows ordered by their first value, which rises from -0.63 to 0.195. The last
            // three columns peak in the middle rows and are all zero in the final row.
            PullWaveProfile = new (float, float, float, float, float)[] {
                (-.63f, .012f, .12f, 0, 0), (-.42f, .028f, .85f, .16f, 0), (-.21f, .039f, 1f, .34f, .06f),
                (-.08f, .036f, .44f, .67f, .19f), (-.023f, .031f, .15f, .98f, .88f), (.015f, .022f, .03f, .82f, .44f),
                (.082f, .014f, 0, .31f, .04f), (.195f, .009f, 0, 0, 0)
            };

            MeleePullTrailRed = new Color(1f, .035f, .065f, 1f);
            MeleePullTrailHotRed = new Color(1f, .28f, .29f, 1f);
            // Eight streak rows. The bool is true only in the last two, which also have far larger
            // fifth values (0.23 and 0.17) than the others (at most 0.047).
            MeleePullDashStreaks = new (float, float, float, float, float, float, bool)[] {
                (.24f, -.24f, .15f, 4.05f, .047f, .95f, false), (.30f, .26f, .08f, 3.35f, .043f, .92f, false),
                (.41f, -.07f, .27f, 2.65f, .024f, .72f, false), (.47f, .33f, .31f, 2.75f, .029f, .77f, false),
                (.62f, -.36f, .21f, 2.49f, .027f, .69f, false), (.77f, .16f, .32f, 1.83f, .022f, .56f, false),
                (.07f, -.21f, .21f, 4.45f, .23f, .43f, true), (.09f, .25f, .15f, 3.72f, .17f, .35f, true)
            };

            // Eight rows whose first value rises from 0.34 to 1.05. The second value mixes signs,
            // which places the streaks on both sides.
            SlashBodyStreaks = new (float, float, float, float, float, float, float)[] {
                (.34f, -.18f, .07f, .99f, .019f, .74f, .1f), (.44f, .25f, .18f, 1.25f, .015f, .56f, .03f), (.53f, -.11f, .05f, 1.65f, .028f, .98f, .84f),
                (.59f, .2f, .1f, 1.34f, .021f, .82f, .32f), (.70f, -.26f, .15f, .98f, .012f, .57f, .06f), (.79f, .08f, .06f, 1.26f, .020f, .87f, .67f),
                (.93f, .22f, .12f, .85f, .014f, .66f, .14f), (1.05f, -.14f, .19f, .68f, .011f, .49f, .44f)
            };

            // Thirteen stops with ascending offsets from -0.76 to 0.21. Alpha is 0 at both ends
            // and reaches 1 only at the two stops nearest zero, -0.024 and 0.015.
            OpeningBladeBands = new (float, Color)[] {
                (-.76f, new Color(.76f, .015f, .014f, 0)), (-.59f, new Color(.91f, .022f, .016f, .17f)), (-.42f, new Color(1f, .035f, .020f, .36f)),
                (-.28f, new Color(1f, .061f, .035f, .58f)), (-.17f, new Color(1f, .110f, .061f, .73f)), (-.10f, new Color(1f, .26f, .15f, .89f)),
                (-.051f, new Color(1f, .73f, .67f, .98f)), (-.024f, new Color(1f, .98f, .95f, 1f)), (.015f, new Color(1f, 1f, .98f, 1f)),
                (.045f, new Color(1f, .92f, .87f, .97f)), (.077f, new Color(1f, .38f, .27f, .61f)), (.13f, new Color(1f, .1f, .067f, .25f)),
                (.21f, new Color(.84f, .02f, .018f, 0))
            };

            // Five stops spanning -1 to 1. Alpha is 0 at both ends and tops out at 0.35.
            OpeningVeilBands = new (float, Color)[] {
                (-1f, new Color(.76f, .025f, .022f, 0)), (-.46f, new Color(1f, .05f, .038f, .15f)), (.14f, new Color(1f, .105f, .076f, .22f)),
                (.68f, new Color(1f, .26f, .19f, .35f)), (1f, new Color(1f, .12f, .076f, 0))
            };

            SlashSparkRed = new Color(1f, .095f, .038f, 1f);

            SlashRed = new Color(1f, .03f, .021f, 1f);
            SlashCoral = new Color(1f, .27f, .18f, 1f);
            SlashWhite = new Color(1f, .98f, .96f, 1f);
            MeleeRed = new Color(1f, .13f, .21f, 1f);
            MeleeOrange = new Color(1f, .53f, .15f, 1f);
            MeleeHot = new Color(1f, .81f, .56f, 1f);

            // Three rows. The bare integers 82 and 22 convert implicitly to float, so they equal
            // 82f and 22f.
            MeteorAccentOrbits = new (float, float, float, float, float, float)[] {
                (23f, 48f, -28f, 1.065f, -11.7f, .46f), (63f, -37f, 27f, 1.026f, 13.4f, .55f), (82, 22, -17f, 1.076f, -9.6f, .42f)
            };

            // Seven orbit rows whose fifth value alternates in sign from one row to the next, from
            // -11.4 through -13.2.
            ReadySparkOrbits = new (float, float, float, float, float)[] {
                (25f, 12f, 27f, .91f, -11.4f), (57f, -31f, -14f, .98f, 13.7f), (75f, 39f, 31f, 1.07f, -10.8f),
                (31f, 83f, -43f, 1.13f, 12.5f), (44f, 153f, 17, .93f, -9.6f), (67f, 139f, -27f, 1.16f, 11.9f), (82, -66f, 12f, 1.01f, -13.2f)
            };

            // Six rows whose first value falls from 1 to -0.22. The other three columns are zero
            // in the first and last rows.
            ReadySparkRows = new (float, float, float, float)[] {
                (1f, 0f, 0f, 0f), (.64f, .33f, .53f, .03f), (.29f, .69f, .86f, .29f), (.06f, 1f, .98f, .92f), (-.09f, .68f, .83f, .70f), (-.22f, 0f, 0f, 0f)
            };

            // Five columns that mirror around the middle row. The first value runs -1 to 1,
            // mirrored rows share their other two values, and the centre row peaks at 1.
            ReadySparkColumns = new (float, float, float)[] {
                (-1f, 0f, 0f), (-.51f, .87f, .18f), (0f, 1f, 1f), (.51f, .87f, .18f), (1f, 0f, 0f)
            };

            DarkMeteorEdge = new Color(.4f, .025f, .98f, 1f);
            DarkMeteorViolet = new Color(.69f, .08f, 1f, 1f);
            DarkMeteorHighlight = new Color(.99f, .88f, 1f, 1f);
            MonsterValuableSpawnTimer = AccessTools.FieldRefAccess<EnemyParent, float>("valuableSpawnTimer");
            // Another identity-only marker object, distinct from InstantEnemyDeath, so the two can
            // never be mistaken for each other.
            RoleKillMarker = new object();
            MonsterOverlayColor = Shader.PropertyToID("_ColorOverlay");
            MonsterOverlayAmount = Shader.PropertyToID("_ColorOverlayAmount");
            // The accessor returns a ref to the enemy health's own material list, so any change to
            // it affects the materials the game itself holds in that list.
            MonsterReactionMaterials = AccessTools.FieldRefAccess<EnemyHealth, List<Material>>("instancedMaterials");
            // Four ascending distances: 2, 4, 8 and 12.
            RangeMarks = new[] { 2f, 4f, 8f, 12f };
            ReviveChargeGold = new Color(.98f, .74f, .17f, 1f);
            ReviveChargeIvory = new Color(.97f, .91f, .65f, 1f);
            // The leading newline lets this line be appended under another piece of text. Here 30
            // under the "0" pattern prints as "30".
            DarkLifeStealGuide = FormattableString.Invariant($"\n실제로 준 피해의 {30f:0}%만큼 체력을 회복.");
            VisibleNativeMenuPage = AccessTools.FieldRefAccess<MenuManager, MenuPage>("currentMenuPage");
            NativeMenuOverlays = AccessTools.FieldRefAccess<MenuManager, List<MenuPage>>("addedPagesOnTop");
            NativeMenuPageState = AccessTools.FieldRefAccess<MenuPage, MenuPage.PageState>("currentPageState");
            // Maps each projectile weakly to a player. The table keeps that PlayerAvatar reachable
            // only while the projectile key is still alive.
            VoidStaffCasters = new ConditionalWeakTable<SlowProjectile, PlayerAvatar>();
            DarkSpellLight = new Color(.56f, .026f, 1f, 1f);
            DarkSpellCore = new Color(.81f, .22f, 1f, 1f);

            // Eight (position, color) stops whose positions rise from 0 to 1 and whose colors
            // brighten with them.
            DarkHeatColors = new (float, Color32)[] {
                (0f, new Color32(19, 3, 40, 255)), (.15f, new Color32(59, 8, 127, 255)), (.32f, new Color32(112, 15, 211, 255)), (.49f, new Color32(145, 24, 255, 255)),
                (.68f, new Color32(185, 39, 255, 255)), (.84f, new Color32(216, 66, 255, 255)), (.93f, new Color32(239, 124, 255, 255)), (1f, new Color32(251, 237, 255, 255))
            };

            // Six stops over the same 0-to-1 range, spaced differently from the table above.
            DarkProjectileHeatColors = new (float, Color32)[] {
                (0f, new Color32(20, 3, 40, 255)), (.27f, new Color32(80, 9, 166, 255)), (.60f, new Color32(136, 16, 242, 255)), (.83f, new Color32(184, 34, 255, 255)),
                (.94f, new Color32(219, 66, 255, 255)), (1f, new Color32(251, 237, 255, 255))
            };

            // Both ramps must be built after the two tables they read. Static reference fields
            // start as null, so moving these calls above the table assignments would pass null.
            DarkTextureRamp = BuildDarkTextureRamp(DarkHeatColors);
            DarkDartTextureRamp = BuildDarkTextureRamp(DarkProjectileHeatColors);
            // Targets the same PlayerAvatar.isDisabled field as Disabled further down.
            StealthPlayerDisabled = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
            StealthVision = AccessTools.FieldRefAccess<Enemy, EnemyVision>("Vision");
            // Two per-enemy-vision dictionaries keyed by int, one holding counts and one holding
            // flags. Through these refs a caller can edit or replace them.
            StealthVisionCount = AccessTools.FieldRefAccess<EnemyVision, Dictionary<int, int>>("VisionsTriggered");
            StealthVisionTriggered = AccessTools.FieldRefAccess<EnemyVision, Dictionary<int, bool>>("VisionTriggered");
            StealthVisionPlayer = AccessTools.FieldRefAccess<EnemyVision, PlayerAvatar>("onVisionTriggeredPlayer");
            StealthOnScreen = AccessTools.FieldRefAccess<Enemy, EnemyOnScreen>("OnScreen");
            StealthObservers = AccessTools.FieldRefAccess<EnemyOnScreen, Dictionary<int, bool>>("OnScreenPlayer");
            AnonymousBalloonPops = new ConditionalWeakTable<BirthdayBoyBalloon, AnonymousBalloonPop>();
            StealthContactProbes = new ConditionalWeakTable<PlayerAvatar, StealthContactProbe>();
            BarrierFloorMint = new Color(.35f, 1f, .81f, 1f);
            BarrierLineTeal = new Color(.25f, .88f, .78f, 1f);
            BarrierLineMint = new Color(.73f, 1f, .78f, 1f);
            BarrierLimeLight = new Color(.86f, 1f, .34f, 1f);
            BarrierGoldLight = new Color(1f, .91f, .38f, 1f);
            BarrierIvoryLight = new Color(1f, 1f, .85f, 1f);
            BarrierWhiteCyan = new Color(.91f, 1f, 1f, 1f);
            BarrierInteriorTeal = new Color(.27f, .89f, .81f, 1f);
            SupportWardMint = new Color(.62f, 1f, .91f, 1f);
            SupportSparkMint = new Color(.89f, 1f, .98f, 1f);
            SupportStealthJade = new Color(.37f, 1f, .86f, 1f);
            // Gives access to the GameObject held in PlayerAvatarVisuals.meshParent.
            SupportMeshParent = AccessTools.FieldRefAccess<PlayerAvatarVisuals, GameObject>("meshParent");

            TankEnergyBlue = new Color(.02f, .21f, 1f, 1f);
            TankEnergyCyan = new Color(.22f, .82f, 1f, 1f);
            TankEnergyWhite = new Color(.85f, .98f, 1f, 1f);

            // Seven rows whose first value rises from -151 to 153, spreading the paths around a
            // full turn.
            TankGuardActivationPaths = new (float, float, float, float, float)[] {
                (-151f, 19f, 29f, 13f, .01f), (-93f, -26f, 24f, -15f, .034f), (-47f, 37f, 32f, 9f, 0f),
                (11f, -5f, 21f, 21f, .023f), (66f, 25f, 34f, -17f, .016f), (112f, -36f, 28f, 12f, .041f),
                (153f, 3f, 20f, -13f, .028f)
            };

            TankGuardMoteBlue = new Color(.30f, .37f, .69f, 1f);
            TankGuardMoteReflection = new Color(.71f, .81f, 1f, 1f);
            // The raw vector has length of about 1.0004 (the square root of 1.0009), so
            // normalizing barely changes it and only guarantees unit length.
            TankGuardMoteLight = new Vector3(-.42f, .82f, -.39f).normalized;

            // Nine points with z = 0, forming an outline in the XY plane.
            TankGuardMoteOutline = new[] {
                new Vector3(-.08f, .052f, 0), new Vector3(-.05f, .082f, 0), new Vector3(.047f, .086f, 0), new Vector3(.08f, .061f, 0),
                new Vector3(.058f, -.013f, 0), new Vector3(.028f, -.065f, 0), new Vector3(0, -.088f, 0), new Vector3(-.03f, -.063f, 0), new Vector3(-.056f, -.018f, 0)
            };

            // Five rows whose first value rises from 24 to 311. Each row carries a Vector3
            // alongside its float columns.
            TankGuardMotePaths = new (float, float, float, float, float, Vector3, float)[] {
                (24f, .96f, 1.02f, .74f, 5.6f, new Vector3(-29f, 64f, -32f), 13f), (103f, .45f, 1.08f, .61f, -4.3f, new Vector3(35f, -42f, 18), -16f),
                (169f, 1.02f, .54f, .70f, 3.8f, new Vector3(-18f, 123f, 41), 9f), (242f, .90f, 1.23f, .48f, -6.1f, new Vector3(54f, 15f, -28f), 21f),
                (311f, .46f, .51f, .56f, 4.7f, new Vector3(14f, -142f, -51f), -11f)
            };

            GnomeChaseTarget = AccessTools.FieldRefAccess<EnemyGnomeDirector, PlayerAvatar>("playerTarget");
            GuardBangTarget = AccessTools.FieldRefAccess<EnemyBangDirector, PlayerAvatar>("playerTarget");
            // AccessTools.Field returns a FieldInfo rather than a typed ref delegate, so its users
            // go through reflection GetValue and SetValue.
            GuardLoomAnnoyed = AccessTools.Field(typeof(EnemyShadow), "annoyed");
            GuardBeamerDestination = AccessTools.Field(typeof(EnemyBeamer), "seekDestination");
            // Passing the parameter-type array picks the NetworkTargetQueue overload that takes
            // exactly one PlayerAvatar.
            GuardBeamerQueueTarget = AccessTools.Method(typeof(EnemyBeamer), "NetworkTargetQueue", new[] { typeof(PlayerAvatar) });

            // Keyed by exact component type. The index-initializer syntax assigns through the
            // indexer, so a repeated key would silently replace the earlier entry instead of
            // throwing. The third argument is null for EnemyAnimal and EnemyBeamer, and the
            // remaining strings are passed through as given, one to three per entry.
            GuardNativePursuits = new Dictionary<Type, GuardNativePursuit> {
                [typeof(EnemyAnimal)] = new GuardNativePursuit(typeof(EnemyAnimal), "playerTarget", null, "GoToPlayer"),
                [typeof(EnemyBeamer)] = new GuardNativePursuit(typeof(EnemyBeamer), "playerTarget", null, "Seek"),
                [typeof(EnemyBombThrower)] = new GuardNativePursuit(typeof(EnemyBombThrower), "playerTarget", "UpdatePlayerTarget", "GotoPlayer"),
                [typeof(EnemyDuck)] = new GuardNativePursuit(typeof(EnemyDuck), "playerTarget", "UpdatePlayerTargetRPC", "ChaseNavmesh", "ChaseTowards"),
                [typeof(EnemyElsa)] = new GuardNativePursuit(typeof(EnemyElsa), "playerTarget", "UpdatePlayerTargetRPC", "GoToPlayerBig", "GoToPlayerOverBig"),
                [typeof(EnemyFloater)] = new GuardNativePursuit(typeof(EnemyFloater), "targetPlayer", "TargetPlayerRPC", "GoToPlayer", "Sneak"),
                [typeof(EnemyHeadGrabber)] = new GuardNativePursuit(typeof(EnemyHeadGrabber), "playerTarget", "UpdatePlayerTarget", "GotoPlayer", "GotoPlayerOver"),
                [typeof(EnemyHidden)] = new GuardNativePursuit(typeof(EnemyHidden), "playerTarget", "UpdatePlayerTargetRPC", "PlayerGoTo"),
                [typeof(EnemyRobe)] = new GuardNativePursuit(typeof(EnemyRobe), "targetPlayer", "TargetPlayerRPC", "TargetPlayer"),
                [typeof(EnemyRunner)] = new GuardNativePursuit(typeof(EnemyRunner), "targetPlayer", "TargetPlayerRPC", "Sneak", "AttackPlayer", "AttackPlayerOver"),
                [typeof(EnemyShadow)] = new GuardNativePursuit(typeof(EnemyShadow), "playerTarget", "UpdatePlayerTarget", "Follow"),
                [typeof(EnemySlowMouth)] = new GuardNativePursuit(typeof(EnemySlowMouth), "playerTarget", "UpdatePlayerTarget", "GoToPlayer", "GoToPlayerOver", "GoToPlayerUnder"),
                [typeof(EnemySlowWalker)] = new GuardNativePursuit(typeof(EnemySlowWalker), "targetPlayer", "TargetPlayerRPC", "GoToPlayer", "Sneak"),
                [typeof(EnemySnatcher)] = new GuardNativePursuit(typeof(EnemySnatcher), "playerTarget", "SetPlayerTarget", "Chase"),
                [typeof(EnemySpinny)] = new GuardNativePursuit(typeof(EnemySpinny), "playerTarget", "UpdatePlayerTargetRPC", "GoToPlayer"),
                [typeof(EnemyTumbler)] = new GuardNativePursuit(typeof(EnemyTumbler), "targetPlayer", "TargetPlayerRPC", "MoveToPlayer"),
                [typeof(EnemyUpscream)] = new GuardNativePursuit(typeof(EnemyUpscream), "targetPlayer", "TargetPlayerRPC", "GoToPlayer"),
                [typeof(EnemyValuableThrower)] = new GuardNativePursuit(typeof(EnemyValuableThrower), "playerTarget", "UpdatePlayerTargetRPC", "TargetPlayer"),
                [typeof(EnemyVirus)] = new GuardNativePursuit(typeof(EnemyVirus), "targetPlayer", "TargetPlayerRPC", "GoToPlayer", "Sneak"),
                [typeof(EnemyBirthdayBoy)] = new GuardNativePursuit(typeof(EnemyBirthdayBoy), "playerTarget", "UpdatePlayerTarget", "GoToPlayerAngry")
            };

            TankGuardOrbitBlue = new Color(.30f, .51f, 1f, 1f);
            TankGuardOrbitWhite = new Color(.70f, .84f, 1f, 1f);
            TankGuardOrbitLilac = new Color(.64f, .65f, 1f, 1f);
            TankGuardOrbitHighlight = new Color(.91f, .97f, 1f, 1f);

            GuardShellBlue = new Color(.2f, .44f, .87f, 1f);
            GuardShellLilac = new Color(.30f, .45f, .91f, 1f);
            GuardShellReflection = new Color(.77f, .90f, 1f, 1f);

            // Five ascending cut positions that span -1 to 1.
            GuardShellFacetCuts = new[] { -1f, -.41f, .12f, .61f, 1f };

            // Three patch rows, each ending in a Vector2 offset.
            GuardShellPatches = new (float, float, float, float, float, Vector2)[] {
                (-.78f, .46f, .72f, .35f, .48f, new Vector2(-.29f, .34f)), (1f, -.19f, .67f, .44f, -.55f, new Vector2(.37f, -.16f)),
                (-2.5f, -.47f, .63f, .34f, .51f, new Vector2(-.26f, .12f))
            };

            TankGuardSustainBlue = new Color(.46f, .61f, 1f, 1f);
            // Gives access to the enemy director's list of spawned enemy parents. Replacing it
            // through the ref would swap the list the director holds.
            TankReflectionSpawnedEnemies = AccessTools.FieldRefAccess<EnemyDirector, List<EnemyParent>>("enemiesSpawned");
            TankReflectionResistance = AccessTools.FieldRefAccess<EnemyHealth, float>("damageResistance");
            // Reads or writes the position stored in AssetManager.physDisabledPosition.
            DisabledHeadPosition = AccessTools.FieldRefAccess<AssetManager, Vector3>("physDisabledPosition");

            // Six points read as three pairs: one vertical pair from TrackingMarkerFront down to
            // -0.496, and two horizontal pairs at y = 0.2 and y = -0.12, each running from -0.256
            // to TrackingMarkerHalfWidth.
            TrackingArrowFootprint = new[] {
                new Vector2(0f, TrackingMarkerFront), new Vector2(0f, -.496f), new Vector2(-.256f, .2f),
                new Vector2(TrackingMarkerHalfWidth, .2f), new Vector2(-.256f, -.12f), new Vector2(TrackingMarkerHalfWidth, -.12f)
            };

            TankUltimateGlowBlue = new Color(.26f, .54f, 1f, 1f);
            TauntRed = new Color(1f, .075f, .16f, 1f);
            // Weak side table of AttackTag values keyed by HurtCollider, following the same rules
            // as the other collider tables above.
            AttackTags = new ConditionalWeakTable<HurtCollider, AttackTag>();
            DamagePlayer = AccessTools.FieldRefAccess<HurtCollider, PlayerAvatar>("playerCausingHurt");
            // A second causing-player field on HurtCollider, separate from playerCausingHurt
            // above. The two are read and written independently.
            DamagePlayerOverride = AccessTools.FieldRefAccess<HurtCollider, PlayerAvatar>("playerCausingHurtOverride");
            LastGrabber = AccessTools.FieldRefAccess<PhysGrabObject, PlayerAvatar>("lastPlayerGrabbing");
            BulletCollider = AccessTools.FieldRefAccess<ItemGun, HurtCollider>("hurtCollider");
            LaserCollider = AccessTools.FieldRefAccess<SemiLaser, HurtCollider>("hurtCollider");
            GunToggle = AccessTools.FieldRefAccess<ItemGun, ItemToggle>("itemToggle");
            GunGrab = AccessTools.FieldRefAccess<ItemGun, PhysGrabObject>("physGrabObject");
            ToggleView = AccessTools.FieldRefAccess<ItemToggle, int>("playerTogglePhotonID");
            MeleeCollider = AccessTools.FieldRefAccess<ItemMelee, HurtCollider>("hurtCollider");
            ImpactObject = AccessTools.FieldRefAccess<PhysGrabObjectImpactDetector, PhysGrabObject>("physGrabObject");
            HealthEnemy = AccessTools.FieldRefAccess<EnemyHealth, Enemy>("enemy");
            // Disabled and Dead read two different PlayerAvatar flags: isDisabled and deadSet.
            Disabled = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
            Dead = AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
            DeathHead = AccessTools.FieldRefAccess<PlayerAvatar, PlayerDeathHead>("playerDeathHead");
            // Health and MaxHealth are ints. Code using these refs must keep whatever relation
            // between them the game expects.
            Health = AccessTools.FieldRefAccess<PlayerHealth, int>("health");
            MaxHealth = AccessTools.FieldRefAccess<PlayerHealth, int>("maxHealth");
            HealthReady = AccessTools.FieldRefAccess<PlayerHealth, bool>("healthSet");
            HealthView = AccessTools.FieldRefAccess<PlayerHealth, PhotonView>("photonView");
            // The PlayerHealth invincibility timer is a float field and can be assigned directly
            // through this ref.
            Invincible = AccessTools.FieldRefAccess<PlayerHealth, float>("invincibleTimer");
            StaticGrab = AccessTools.FieldRefAccess<PhysGrabber, StaticGrabObject>("grabbedStaticGrabObject");
            NeckGrab = AccessTools.FieldRefAccess<PlayerHealthGrab, StaticGrabObject>("staticGrabObject");
            PhysicalGrab = AccessTools.FieldRefAccess<PhysGrabber, PhysGrabObject>("grabbedPhysGrabObject");
            // ChaseTarget and ChaseView address two separate Enemy fields, the target avatar and
            // its view ID. Writing one leaves the other as it was.
            ChaseTarget = AccessTools.FieldRefAccess<Enemy, PlayerAvatar>("TargetPlayerAvatar");
            ChaseView = AccessTools.FieldRefAccess<Enemy, int>("TargetPlayerViewID");
            ChaseState = AccessTools.FieldRefAccess<Enemy, EnemyState>("CurrentState");
            HearingEnemyParent = AccessTools.FieldRefAccess<Enemy, EnemyParent>("EnemyParent");
            HearingEnemySpawned = AccessTools.FieldRefAccess<EnemyParent, bool>("Spawned");
            EnemyInvestigation = AccessTools.FieldRefAccess<Enemy, EnemyStateInvestigate>("StateInvestigate");
            MonsterHealth = AccessTools.FieldRefAccess<Enemy, EnemyHealth>("Health");
            MonsterHp = AccessTools.FieldRefAccess<EnemyHealth, int>("healthCurrent");
            MonsterAgent = AccessTools.FieldRefAccess<Enemy, EnemyNavMeshAgent>("NavMeshAgent");
            MonsterBody = AccessTools.FieldRefAccess<Enemy, EnemyRigidbody>("Rigidbody");
            MonsterRigidbody = AccessTools.FieldRefAccess<EnemyRigidbody, Rigidbody>("rb");
            ControllerBody = AccessTools.FieldRefAccess<PlayerController, Rigidbody>("rb");
            // Another open-instance delegate: its first argument is the EnemyHealth to run Death
            // on, and its second is the Vector3 passed through.
            KillMonster = AccessTools.MethodDelegate<Action<EnemyHealth, Vector3>>(AccessTools.Method(typeof(EnemyHealth), "Death"));
        }
    }
}
