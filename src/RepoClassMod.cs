using System;
using System.Runtime.CompilerServices;
using BepInEx;
using ExitGames.Client.Photon;
using ExitGames.Client.Photon.StructWrapping;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using BepInExLogger = BepInEx.Logging.Logger;

namespace RepoClassMod;

public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
{
    private enum AbilityHint
    {
        Skill,
        Ultimate,
        SingleHeal,
        Fire,
        FireBurst,
        Meteor,
        Tracking,
        MeleeDash,
    }

    private enum AttackKind
    {
        Melee,
        Gun,
        Headbutt,
        Valuable,
        Whip,
        PhotonBeam,
        ShopWeapon,
        CartCannon,
        CasterWeapon,
    }

    private enum ClassEffect
    {
        Guard,
        Taunt,
        MeleePower,
        Dash,
        Barrier,
        Stealth,
        DashCut,
        MeleePowerHit,
        BarrierImpact,
        BarrierContact,
        ValuableCrack,
        ValuableShatter,
        MeleePullAir,
        MeleePullThud,
        SingleHealTick,
    }

    private enum DarkCue
    {
        Charge,
        Release,
        Impact,
        Descent,
    }

    private enum FloatingSigilShape
    {
        Default,
        OuterRing,
        Cross,
        HealerTickRing,
        HealerAccentArcs,
        HealerLeafRingArcs,
        HealerOuterFlourishes,
    }

    private enum GlassArt
    {
        BarrierIcon,
        StealthIcon,
        Type,
        TankBadgeTitle,
        HealerBadge,
        HealerPanel,
        HealerHint,
        HealerKey,
        HealerDivider,
        HealerCrest,
        HealerAssignment,
        RoleAssignment,
        HealerWarning,
        CastType,
        PenaltyFrame,
    }

    private enum GlassTheme
    {
        Support,
        Healer,
        Tank,
        Melee,
        Fire,
        Dark,
    }

    private enum MonsterReaction
    {
        TankAggro,
        MeleeDash,
    }
}

internal static class CastRules
{
    /// <summary>
    /// The meteor area is a square 25 m deep and 25 m wide. It starts at the caster and spans 12.5
    /// m to each side.
    /// </summary>
    internal const float MeteorRange = 25f, MeteorHalfWidth = 12.5f; // 플레이어 폭(약 0.5m)의 50배
    /// <summary>
    /// The centre of the square sits half a width ahead, 12.5 m in front of the caster.
    /// </summary>
    internal const float MeteorCenterDepth = MeteorHalfWidth;
    private const double DarkProjectileDamageMultiplier = 1.50;
    internal const float DarkLifeSteal = 0.30f;
    internal const int DarkCurseSeconds = 40;           // 게임 표시용
    internal const float ValuableCostRate = 0.20f;
    internal const float ValuableBreakChance = 0.15f;    // 돌진이 실제 타격에 성공했을 때 유물 파손 확률
    internal const float ValuableMinimum = 100f;         // 유물 최소 시장 가치
    /// <summary>
    /// These thresholds are in seconds of holding. Stage 2 needs 1 s, stage 4 needs 3 s and the
    /// meteor needs 8 s.
    /// </summary>
    internal const float FirstChargeSeconds = 1f, BurstChargeSeconds = 3f, MeteorChargeSeconds = 8f;
    // 마우스를 바닥에 붙여야 정밀하게 겨냥하는 느낌을 유지하기 위해 45도 보정은 쓰지 않는다.
    internal const float MeteorLookMinimumY = 0.9f;
    internal const float CastingMovementMultiplier = 0.2f; // 스킬 시전 중 이동 속도(정상의 20%)

    /// <summary>
    /// Stage 2 costs 30. Every other stage costs 100.
    /// </summary>
    internal static int ProjectileCost(int stage) => stage == 2 ? 30 : 100;
    /// <summary>
    /// The cast to int truncates. Dark stage 2 gives 50 × 1.5 = 75, and dark stage 4 gives 200 ×
    /// 1.5 = 300.
    /// </summary>
    internal static int ProjectileDamage(int stage, bool dark)
        => (int)((stage == 2 ? 50 : 200) * (dark ? DarkProjectileDamageMultiplier : 1));

    internal static double MeteorDamageMultiplier(bool dark, bool fullStamina)
        => dark ? fullStamina ? 3.50 : 3 : fullStamina ? 2.50 : 2;
    /// <summary>
    /// Stamina within 0.01 of capacity counts as full. Dark at 100 of 100 gives floor(100 × 3.5) =
    /// 350, and non-dark at 80 of 100 gives 160.
    /// </summary>
    internal static int MeteorDamage(float stamina, float capacity, bool dark)
        => (int)Math.Floor(stamina * MeteorDamageMultiplier(dark, stamina >= capacity - 0.01f));

    /// <summary>
    /// Stage 2 reaches 30 m and stage 4 reaches 18 m. Any other stage, including 8, uses the meteor
    /// range.
    /// </summary>
    internal static float Range(int stage) => stage switch { 2 => 30f, 4 => 18f, _ => MeteorRange };
    // 광역 타격은 주문 기희계획과 같은 비주얼 중앙부 기준으로 판정한다.
    // 화염 작열은 무기 쪽 앵커 때문에 충격 위치가 몇 발짝 앞으로 밀려 판정 반경도 보정한다.
    internal static float Radius(int stage, bool dark = false) => stage switch { 2 => 1f, 4 => dark ? 5f : 4f, _ => 5f };
    // 스킬 비주얼 기준 원점이 사거리 중간으로 묶인 사각형이라 피해 판정도 각자 크기의 하프 X 너비다.
    // 유령은 화염 승계 뒤에도 앞면 기준을 유지한다.
    internal static bool InMeteor(float forward, float lateral)
        => forward >= 0 && forward <= MeteorRange && Math.Abs(lateral) <= MeteorHalfWidth;

    // 도트 조작형 스킬의 용량별 1/3/8초 차징 계산. 궁극기 자세 시간은 시전 완료 시각으로 분리한다.
    internal static int Stage(float seconds, bool ultimatePose, int spellStage)
        => ultimatePose && seconds >= MeteorChargeSeconds ? 8
        : (spellStage is 2 or 4) && seconds >= ChargeSeconds(spellStage) ? spellStage : 0;
    /// <summary>
    /// Any stage other than 2 or 4 falls back to the 8 second meteor charge.
    /// </summary>
    internal static float ChargeSeconds(int stage) => stage switch { 4 => BurstChargeSeconds, 2 => FirstChargeSeconds, _ => MeteorChargeSeconds };

    // 유물 시전 비용은 레포 기획과 무관하게 그때의 현재 가치에서 즉시 차감한다.
    internal static float ValuableRemainder(float currentValue, float gripValue)
        => Math.Max(0, currentValue - gripValue * ValuableCostRate);
}
