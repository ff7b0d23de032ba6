/*
 * Runs the role guide card, the short ability hints, the shared duplicate-role setting and the
 * shop role picker panel. The Initialize methods bind config entries. The Update methods run each
 * frame to move timers and flip toggles on key presses. The Draw methods only read that state
 * (guideUntil, guidePinned, currentHint, hintUntil, revealedRole) and render it with IMGUI. The
 * authority writes the duplicate-role flag into the room's custom properties, and other clients
 * read it back through AllowsDuplicateRoles.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace RepoClassMod;

public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
{
    /// <summary>
    /// Binds the duplicate-role switch with a default of false; the text is the player-facing
    /// description shown with the config entry.
    /// </summary>
    private void InitializeRoleAssignmentSettings()
    {
        allowDuplicateRoles = Config.Bind("General", "직업 중복 허용", false,
            "체크하면 인원수와 빈 직업 유무에 관계없이 여러 명이 같은 직업을 선택할 수 있습니다. " +
            "체크를 해제하면 새 중복 선택을 금지합니다. 이미 배정된 직업은 강제로 바뀌지 않습니다. " +
            "멀티플레이에서는 방장의 설정을 따릅니다. 직업을 바꿀 수 있는 시점과 횟수는 기존 규칙을 따릅니다.");
    }

    /// <summary>
    /// Inside a room a non-authority client uses the room's shared value, and a missing or non-bool
    /// property counts as false; the authority, and any play outside a room, uses the local config
    /// value.
    /// </summary>
    private bool AllowsDuplicateRoles => room != null && !IsAuthority
        ? room.CustomProperties[DuplicateRolesKey] is bool enabled && enabled : allowDuplicateRoles.Value;

    /// <summary>
    /// Copies the authority's config value into the room properties and resends at most once per
    /// second while the room still shows a different value.
    /// </summary>
    private void SynchronizeRoleAssignmentSettings()
    {
        if (room == null || !IsAuthority) return;
        var enabled = allowDuplicateRoles.Value;
        // Once the room holds the same value, the retry timer is cleared so a later change is sent
        // at once.
        if (room.CustomProperties[DuplicateRolesKey] is bool shared && shared == enabled)
        {
            roleSettingsRetryAt = 0f;
            return;
        }
        // SetCustomProperties is asynchronous, so the room can still read the old value right
        // after a send; this waits a second before resending the same value. Example: sending true
        // at 10.0 blocks another true until 11.0, but switching to false at 10.3 sends immediately
        // because the retry value differs.
        if (roleSettingsRetryValue == enabled && Time.unscaledTime < roleSettingsRetryAt) return;
        roleSettingsRetryValue = enabled;
        roleSettingsRetryAt = Time.unscaledTime + 1f;
        room.SetCustomProperties(new Hashtable { { DuplicateRolesKey, enabled } });
    }

    /// <summary>
    /// True for RevealDuration seconds after revealStarted, and only while a role has been
    /// recorded.
    /// </summary>
    private bool RevealingRole => revealedRole.HasValue && Time.unscaledTime < revealStarted + RevealDuration;

    private void InitializeRoleGuide()
    {
        guideKey = Config.Bind("Input", "ToggleRoleGuide", Key.F5, "직업 안내를 열거나 닫습니다.");
        showAbilityHints = Config.Bind("HUD", "ShowAbilityDescriptionsOnUse", false, "스킬 발동에 성공하면 짧은 설명을 표시합니다.");
    }

    /// <summary>
    /// Clears all guide and hint state; UpdateRoleGuide calls it whenever the player is out of game
    /// or has no role, so the next role gets a fresh reveal.
    /// </summary>
    private void ResetRoleGuide()
    {
        lastGuideRole = null;
        revealedRole = null;
        lastGuideScene = -1;
        guidePinned = false;
        guideUntil = 0;
        currentHint = null;
        hintUntil = 0;
    }

    private void UpdateRoleGuide()
    {
        if (!InGame || LocalRole is not { } role) { ResetRoleGuide(); return; }
        var now = Time.unscaledTime;
        // The first role seen starts the reveal at now. A role change backdates revealStarted by
        // RevealDuration, so RevealingRole is already false and the reveal is skipped.
        if (revealedRole is null) revealStarted = now;
        else if (revealedRole != role) revealStarted = now - RevealDuration;
        revealedRole = role;
        if (InCombat)
        {
            // The scene handle serves as the scene's identity: entering a new scene or getting a
            // new role reopens the guide once. Example: for a role first seen this frame,
            // guideUntil becomes now + RevealDuration + 12.
            var scene = (int)SceneManager.GetActiveScene().handle;
            if (scene != lastGuideScene || lastGuideRole != role)
            {
                lastGuideScene = scene;
                lastGuideRole = role;
                // The guide stays open until the reveal finishes, then for 12
                // more seconds. Clearing currentHint stops an older hint from sharing the card.
                guideUntil = Mathf.Max(now, revealStarted + RevealDuration) + 12f;
                currentHint = null;
            }
        }

        // If the guide is visible, whether pinned or timed, the key hides it; if hidden, the key
        // pins it open. Clearing guideUntil ends any timed display either way. Presses are ignored
        // while a blocking menu or a text input is active.
        if (!RoleUiBlockedByMenu && SemiFunc.NoTextInputsActive() && Pressed(guideKey.Value))
        {
            var visible = guidePinned || now < guideUntil;
            guidePinned = !visible;
            guideUntil = 0;
        }
    }

    private void NotifyAbility(int actor, AbilityHint hint)
    {
        // The local actor's hint is shown directly. Other actors get a network message carrying
        // the hint as an int and the CombatStamp. Outside a room, hints for other actors are
        // dropped.
        if (actor == LocalActor) ShowAbilityHint(hint);
        else if (room != null) SendToActor(actor, ["ability-help", (int)hint, CombatStamp]);
    }

    private void ShowAbilityHint(AbilityHint hint)
    {
        // With hints disabled nothing is recorded, including lastHintEvent.
        if (!showAbilityHints.Value) return;
        var now = Time.unscaledTime;
        // Only heal-type hints are de-duplicated: SingleHeal, or Skill when the local role is
        // Healer. lastHintEvent moves even for suppressed events, so hints repeating every second
        // stay suppressed. Example: events at 0, 1.0 and 2.0 show only the first, which expires at
        // 4.0.
        var duplicate = (hint == AbilityHint.SingleHeal || (hint == AbilityHint.Skill && LocalRole == Role.Healer))
            && currentHint == hint && now - lastHintEvent < 1.4f;
        lastHintEvent = now;
        if (duplicate) return;
        currentHint = hint;
        hintUntil = now + 4f;
    }

    /// <summary>
    /// The default arm covers every Role value not listed above.
    /// </summary>
    private static string RoleName(Role role) => role switch
    {
        Role.Tank => "탱커",
        Role.Healer => "힐러",
        Role.Melee => "근딜",
        Role.Caster => "캐스터",
        _ => "서포터",
    };

    private static string CasterWeaponPenaltyGuide => "무기로 주는 피해량 0.6배. (카트 대포·수류탄·지뢰 제외)\n";

    /// <summary>
    /// Multipliers come from CastRules with invariant culture and "0.#", so 2.5 prints as "2.5" and
    /// 3.0 as "3".
    /// </summary>
    private static string MeteorCostGuide(bool dark) =>
        FormattableString.Invariant($"스테미나를 전부 소모해 소모량의 {CastRules.MeteorDamageMultiplier(dark, false):0.#}배만큼 피해를 준다. 스테미나가 가득 차 있었다면 {CastRules.MeteorDamageMultiplier(dark, true):0.#}배의 피해를 준다.");

    /// <summary>
    /// Only the first line uses invariant formatting; stage 2 picks the first wording and every
    /// other stage the second.
    /// </summary>
    private static string CasterSpellGuide(int stage, bool dark) =>
        FormattableString.Invariant($"시전 시간 {CastRules.ChargeSeconds(stage):0.#}초. 소모 스태미나 {CastRules.ProjectileCost(stage)}. 피해 {CastRules.ProjectileDamage(stage, dark)}.\n") +
        $"타격 대상에게 {(stage == 2 ? "작은" : "넓은")} 폭발을 일으키는 원거리 투사체 발사.\n" +
        $"{(dark ? "충전한 키를 놓으면 해당 마법이 발동" : "충전한 키를 놓으면 해당 마법이 발동.")}";

    private static string CasterMeteorGuide(bool dark) =>
        "어느 마법이든 8초 이상 충전한 뒤 위를 본 상태에서 키를 놓으면 " +
        $"{(dark ? "발동\n" : "발동.\n")}스태미나를 전부 소모하여 전방에 운석을 떨어트린다.\n" +
        $"벽을 무시하고 넓은 범위에 피해를 입힌다.\n" +
        FormattableString.Invariant($"스태미나 소모량의 {CastRules.MeteorDamageMultiplier(dark, false):0.#}배만큼 피해를 준다.\n스태미나가 가득 차 있었다면 {CastRules.MeteorDamageMultiplier(dark, true):0.#}배의 피해를 준다.\n") +
        "발동 후 120초간 스태미나 회복 속도 0.4배.";

    /// <summary>
    /// Returns the six text fields of a role's guide card; dark only changes the Caster entry. The
    /// default entry embeds the live barrierMaxHp config value and has an empty Notice.
    /// </summary>
    private (string Flavor, string First, string FirstAction, string Second, string SecondAction, string Notice) GuideFor(Role role, bool dark = false) => role switch
    {
        Role.Tank => (
            "기본 체력 150 시작. 체력 업그레이드 효과 1.5배.\n" +
            "받는 피해 30% 감소, 피격 시 넉백 무시.",
            "방어 태세",
            "기본 받는 피해 감소율이 30%에서 80%로 증가.\n" +
            "몬스터에게 입은 피해의 60%를 반사. (최소 1)\n" +
            "반사 피해 적중 시 10% 확률로 넘어트린다.\n" +
            "발동하는 순간 반경 8미터 이내에 동료를 추격하던 몬스터가\n" +
            "있을 시 어그로를 빼앗는다.\n" +
            "초당 소모 스태미나 3. (시전 즉시 소모 시작)\n" +
            "유지 시간 동안 스태미나 회복 속도 0.5배.",
            "도발",
            "같은 방에 생존한 동료가 있어야 발동 가능. 15초간 무적 상태.\n" +
            "같은 방에 존재하는 몬스터의 공격 대상이 탱커로 고정.\n" +
            "재사용 대기시간 4분.",
            "상점 무기로 적에게 주는 피해량 0.8배.\n(수류탄, 지뢰류 제외)"
        ),
        Role.Healer => (
            "기본 스태미나 80 시작.\n" +
            "스태미나 업그레이드 효과 1.5배.",
            "광역 치유",
            "반경 3m 이내의 본인을 제외한 부상 동료의 체력을 회복.\n" +
            "초당 스태미나 10 소모. 체력 6 회복.\n" +
            "치유 중 스태미나 자연 회복 정지.\n" +
            "어그로에 끌리지 않은 상태의 몬스터가 치유 영역에 닿을 경우\n" +
            "어그로가 끌린다.",
            ReviveTitle,
            "자신의 체력을 1만 남기고 스테이지 내의 죽은 동료를 전원 부활.\n" +
            "부활한 동료는 소모한 체력의 80%를 나눠서 분배 받는다.\n" +
            "부활 직후 3초간 무적.\n" +
            "체력 20 미만일 시 시전 불가.\n" +
            FormattableString.Invariant($"캐스팅 {ReviveCastSeconds:0.0}초\n부활이 발동된 시점에 몬스터가 힐러의 2m 이내에 있을 경우\n힐러에게 어그로가 끌린다."),
            "기본 스태미나 회복 속도 0.5배\n" +
            "무기로 주는 피해량 0.8배"
        ),
        Role.Melee => (
            "기본 힘 3단계, 달리기 속도 1단계,\n" +
            "데굴 돌진 증강 2단계 시작.\n" +
            "근접 무기 피해량 2배 + 추가 데미지 20.\n귀중품 타격 피해량 3.5배. + 추가 피해 20.\n" +
            $"박치기 기본 피해 {MeleeHeadbuttBaseDamage} + 추가 피해 15.\n" +
            "몬스터에게 박치기를 가했을 때 받는 반동 피해 5 무시.\n" +
            "몬스터의 어그로 대상이거나 몬스터 정면인 상태에서\n" +
            "근접 무기 혹은 박치기 타격 시 피해량 각각 20% 증가.",
            "근접 강화",
            "8초간 근접 무기와 박치기의 기본 피해 2배 강화.\n재사용 15초.",
            "절단",
            "무기를 들고 전방으로 짧게 돌진.\n" +
            "경로상의 몬스터는 2초 동안 행동불능 뒤 즉사.\n" +
            "스태미나 150 이상일 시 발동 가능.\n" +
            "스태미나 전량 소모.\n" +
            "발동 이후 90초간 스태미나 회복 속도 0.4배",
            "원거리 무기로 적에게 주는 피해량 0.4배."
        ),
        Role.Caster => dark
            ? (
                "기본 스태미나 80 시작. 이동 속도 0.8배.\n" +
                "스태미나 업그레이드 효과 1.5배.\n" +
                "모든 흑마법은 쓰러진 동료의 시체를 잡고 있어야 시전 가능.\n" +
                "캐스팅 중 이동 속도가 80% 감소.\n" +
                "흑마법으로 몬스터에게 실제로 준 피해의 30%만큼 체력을 회복.",
                CasterSpellName(2, true),
                CasterSpellGuide(2, true),
                CasterSpellName(4, true),
                CasterSpellGuide(4, true),
                CasterWeaponPenaltyGuide + "캐스팅 중 스태미나 자연 회복 정지.\n" + "흑마법을 사용할 시 40초간 받는 피해가 1.5배."
            )
            : (
                "블레이즈와 메테오는 매개체를 잡고 있어야 시전 가능.\n" +
                "캐스팅 중 이동 속도가 80% 감소.\n" +
                "기본 스태미나 80 시작. 이동 속도 0.8배.\n" +
                "스태미나 업그레이드 효과 1.5배.",
                CasterSpellName(2, false),
                CasterSpellGuide(2, false),
                CasterSpellName(4, false),
                CasterSpellGuide(4, false),
                CasterWeaponPenaltyGuide + "캐스팅 중 스태미나 자연 회복 정지.\n" + "주문의 매개체로 귀중품을 사용 시 가치의 20%를 차감.\n" + "또한 매개체로 사용한 귀중품이 15%의 확률로 파괴되며,\n" + "가치가 100원 미만이거나 메테오의 매개체로 사용 시 무조건 파괴."
            ),
        _ => (
            "원거리 무기 사거리 1.4배.",
            "방어막",
            "현재 방에 몬스터가 통과할 수 없는 방어막을 생성.\n" +
            "방어막을 통해 플레이어와 분리되어 있는 몬스터의 공격과\n부가 효과는 플레이어에게 닿지 않는다.\n" +
            "트러지의 철퇴는 방어막 체력을 깎지 않는다.\n" +
            "방어막 받는 피해 감소 90%.\n" +
            FormattableString.Invariant($"방어막 체력 {barrierMaxHp.Value:0.#}.\n") +
            "초당 소모 스테미나 2.\n" +
            "방어막 유지 중 스태미나 자연 회복 정지.\n" +
            "방어막을 끄면 남은 체력이 유지되며\n" +
            "스태미나 회복 속도의 0.4배로 방어막의 체력 회복.\n" +
            "방어막이 파괴되거나 스태미나 부족으로 방어막이 꺼지면\n" +
            "15초간 이동 속도가 0.8배로 감소.",
            "은신",
            "30초간 은신하고 이동속도 1.2배.\n" +
            "발동 즉시 몬스터의 추적이 풀리며, 처음 3초간 무적 상태.\n" +
            $"은신 중 몬스터의 시야·빛·소리 감지·시선 반응·접촉 판정 무시.\n" +
            $"무기를 사용하거나, 피격될 경우 은신 해제.\n" +
            $"들고 있는 물건이 닿을 경우 어그로가 끌리고,\n" +
            $"물건을 놓거나 물건이 몬스터에게서 떨어질 때까지\n" +
            $"일시적으로 해당 몬스터에게 은신 상태가 통하지 않는다.\n" +
            "재사용 대기시간 3분.",
            ""
        )
    };

    /// <summary>
    /// Uses the same visibility rule as the key toggle in UpdateRoleGuide.
    /// </summary>
    private bool GuideVisible => guidePinned || Time.unscaledTime < guideUntil;

    private void DrawRoleGuide(Role role)
    {
        var visible = GuideVisible;
        // A hint needs combat, hints enabled, a current hint and an unexpired hintUntil.
        var hintVisible = InCombat && showAbilityHints.Value && currentHint is not null && Time.unscaledTime < hintUntil;
        // A Healer's Skill hint also needs the local state's SkillUntil to be in the future, so it
        // vanishes when the skill ends even before its 4 seconds. This check uses Now rather than
        // Time.unscaledTime.
        if (role == Role.Healer && currentHint == AbilityHint.Skill) hintVisible &= GetState(LocalActor) is { } state && state.SkillUntil > Now;
        // Returns before creating styles when nothing at all is visible.
        if (!visible && !hintVisible && !RevealingRole) return;
        EnsureGuideStyles();

        DrawRoleGuideCard(role, visible, hintVisible);
    }

    /// <summary>
    /// Arms are matched in order: stages 2 and 4 get their own names, and any other stage falls to
    /// a meteor name chosen by dark.
    /// </summary>
    private static string CasterSpellName(int stage, bool dark) => (stage, dark) switch
    {
        (2, false) => "파이어",
        (2, true) => "다크 파이어",
        (4, true) => "다크 블레이즈",
        (4, false) => "블레이즈",
        (_, true) => "다크 메테오",
        _ => "메테오",
    };

    private static string CasterProjectileGuide(int stage, bool dark) {
        var damage = $"스테미나 {CastRules.ProjectileCost(stage)} 소모 · 피해 {CastRules.ProjectileDamage(stage, dark)}의 {(stage == 2 ? "작은" : "넓은")} 원거리 폭발.";
        return damage;
    }

    private static (string Title, string Body, int Icon) CasterGuideHint(int stage, bool dark)
    {
        var title = CasterSpellName(stage, dark);
        // Stage 8 is treated as the meteor, with no charge time in the heading; any other stage is
        // prefixed with its charge seconds and gets the projectile text.
        var heading = stage == 8
            ? title
            : FormattableString.Invariant($"{CastRules.ChargeSeconds(stage):0.#}초 {title}");

        var body = stage == 8
            ? $"전방에 운석이 떨어져 벽을 무시하고 넓은 범위에 피해를 입힌다.\n" + MeteorCostGuide(dark)
            : CasterProjectileGuide(stage, dark);
        // Dark variants append DarkLifeStealGuide to the body.
        return (heading, body + (dark ? DarkLifeStealGuide : ""), CasterIcon(stage, dark));
    }

    private void EnsureGuideStyles()
    {
        // guideTitle doubles as the created flag, so styles and fonts are built only once.
        if (guideTitle != null) return;
        guideFont = Font.CreateDynamicFontFromOSFont(["Malgun Gothic", "맑은 고딕", "Noto Sans CJK KR"],
            15);
        var label = new GUIStyle(GUI.skin.label) { font = guideFont, fontSize = 22, wordWrap = false, richText = true };
        guideTitle = new GUIStyle(label) { fontSize = 25, fontStyle = FontStyle.Bold };
        var bodyFont = Font.CreateDynamicFontFromOSFont(["Noto Sans KR", "Malgun Gothic", "맑은 고딕"], 16);
        // If the body font cannot be created, the Unity null check falls back to guideFont.
        supportGuideBody = new GUIStyle(label)
        {
            font = bodyFont ? bodyFont : guideFont,
            fontSize = 14,
            richText = false,
            wordWrap = true,
            padding = new RectOffset(),
            alignment = TextAnchor.UpperLeft,
            clipping = TextClipping.Clip
        };
    }

    private float MeasureGuideText(string text, float width)
    {
        // Rounded up so a rect sized from this height is never shorter than the text; the style
        // clips anything that overflows.
        return Mathf.Ceil(supportGuideBody.CalcHeight(new GUIContent(text), width));
    }

    private void DrawGuideText(Rect rect, string text, TextAnchor align)
    {
        // This mutates the shared supportGuideBody style, so its alignment and white colour
        // persist for later users of the style.
        var style = supportGuideBody;
        style.alignment = align;
        style.normal.textColor = new Color(0.014f, 0.038f, 0.042f, 0.78f);
        // First draws a dark, translucent copy offset by (0.5, 0.9) as a shadow, then the white
        // text over it.
        GUI.Label(new Rect(rect.x + 0.5f, rect.y + 0.9f, rect.width, rect.height), text, style);
        style.normal.textColor = GlassTextWhite;
        GUI.Label(rect, text, style);
    }

    /// <summary>
    /// Finds the bounding box of pixels with alpha of at least 110 and caches it per texture in
    /// roleIconBounds as a normalized rect.
    /// </summary>
    private void CacheRoleIconBounds(Texture2D texture)
    {
        var width = texture.width;
        var height = texture.height;
        var pixels = texture.GetPixels32();
        var left = width;
        var right = -1;
        var bottom = height;
        var top = -1;
        // GetPixels32 lists rows from the bottom, so the vertical range is flipped with 1 - value.
        // Example: on a 64x64 icon with opaque x 10..53 and y 4..59, the rect spans x 0.156..0.844
        // and y 0.0625..0.9375. A fully transparent texture gives the whole 0..1 rect.
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                if (pixels[y * width + x].a >= 110) // Ignore stray, faint texture antialiasing.
                {
                    left = Mathf.Min(left, x);
                    right = Mathf.Max(right, x);
                    bottom = Mathf.Min(bottom, y);
                    top = Mathf.Max(top, y);
                }
        roleIconBounds[texture] = right >= left && top >= bottom
            ? Rect.MinMaxRect((float)left / width, 1f - (top + 1f) / height,
                (right + 1f) / width, 1f - (float)bottom / height)
            : new Rect(0, 0, 1, 1);
    }

    /// <summary>
    /// Binds the panel hotkey and the persisted panel visibility flag.
    /// </summary>
    private void InitializeRolePanelVisibility()
    {
        rolePanelKey = Config.Bind("Input", "ToggleRolePanel", Key.Home,
            "왼쪽 직업 배지와 후보·교환 패널을 켜거나 끕니다. None이면 단축키를 사용하지 않습니다. " +
            "오른쪽 스킬 HUD와 F5 안내는 별도로 표시됩니다.");
        showRolePanel = Config.Bind("HUD", "ShowRolePanel", true,
            "왼쪽 직업 배지와 후보·교환 패널의 표시 여부입니다. 단축키로 변경한 상태를 저장합니다. " +
            "게임 메뉴와 커스터마이징 중에는 이 설정과 별개로 HUD를 자동으로 숨깁니다.");
    }

    /// <summary>
    /// True when the visible native menu page, or any overlay page, is in a blocking state; the
    /// pages are read through the Invoke accessors.
    /// </summary>
    private static bool RoleUiBlockedByMenu
    {
        get
        {
            var menu = MenuManager.instance;
            // With no menu manager nothing blocks.
            if (!menu) return false;
            if (IsBlockingRoleUiMenuPage(VisibleNativeMenuPage.Invoke(menu))) return true;
            var overlays = NativeMenuOverlays.Invoke(menu);
            if (overlays != null) foreach (var page in overlays)
                if (IsBlockingRoleUiMenuPage(page)) return true;
            return false;
        }
    }

    // MenuManager.currentPage can retain the last MenuLobbyJoin after a screen is completely closed.
    private static bool IsBlockingRoleUiMenuPage(MenuPage page) =>
        page && page.gameObject.activeInHierarchy && page.menuPageIndex != MenuPageIndex.Lobby &&
        NativeMenuPageState.Invoke(page) is MenuPage.PageState.Opening or MenuPage.PageState.Active or MenuPage.PageState.Activating;

    /// <summary>
    /// In the multiplayer lobby menu the picker shows regardless of the user setting, but a
    /// blocking menu always hides it.
    /// </summary>
    private bool RoleSelectionUiVisible => !RoleUiBlockedByMenu && (InMultiplayerLobbyMenu || showRolePanel.Value);

    private void UpdateRolePanelVisibility()
    {
        // Only acts in a game with no blocking menu or text input, and only on the hotkey press.
        if (!HasGame || RoleUiBlockedByMenu || !SemiFunc.NoTextInputsActive() || !Pressed(rolePanelKey.Value)) return;
        // The toggled flag is saved right away, so it survives a restart.
        showRolePanel.Value = !showRolePanel.Value;
        Config.Save();
    }

    private void DrawShopRolePicker(Role? assigned, bool selectable, bool hasOffer, bool showStatus)
    {
        // Draws only on Repaint events and handles no input; layout and input events are skipped.
        if (Event.current.type != EventType.Repaint) return;
        // A single assignment uses only the collapsed badge.
        var badgeOnly = !selectable && !hasOffer && !showStatus && assigned.HasValue;
        // Each section adds to the height: 83 for selection, 83 for an offer, 36 for status.
        // Example: selectable plus status gives 78+83+36 = 197.
        var width = badgeOnly ? 228f : 406f;
        var height = badgeOnly ? 70f : 78f + (selectable ? 83f : 0f) +
                     (hasOffer ? 83f : 0f) + (showStatus ? 36f : 0f);
        // The user scale is clamped to 0.6–2, then shrunk so the panel plus a 12-pixel margin fits
        // the screen width and 80% of its height. Example: on an 800x600 screen with scale 1.5 and
        // height 197, the limits are 1.91 and 2.30, so 1.5 stands.
        var roleScale = Mathf.Min(Mathf.Clamp(scale.Value, .6f, 2f), Screen.width / (width + 12f), Screen.height * .8f / (height + 12f));
        // Keeps the scaled panel's right edge on screen; Max(0, ...) pins it to the left when the
        // panel is wider than the screen.
        var left = Mathf.Clamp(offsetX.Value, 0, Mathf.Max(0, Screen.width - width * roleScale));
        var top = HudPanelTop(height * roleScale);
        // candidate counts as a role only in 0..4; any other value shows the random-role row.
        Role? offered = candidate is >= 0 and < 5 ? (Role)candidate : null;
        // The theme comes from the assigned role, then the offered one, and falls back to the
        // Healer theme.
        var theme = (assigned ?? offered) is { } themeRole ? RoleGlassTheme(themeRole) : GlassTheme.Healer;
        var oldMatrix = GUI.matrix;
        var oldColor = GUI.color;
        // The matrix translates and scales, so every rect below is in unscaled panel units; the
        // finally block restores matrix and colour, including on the badge-only early return.
        GUI.matrix = Matrix4x4.TRS(new Vector3(left, top, 0), Quaternion.identity, new Vector3(roleScale, roleScale, 1));
        GUI.color = Color.white;
        try
        {
            EnsureGuideStyles();
            if (badgeOnly)
            {
                DrawRoleBadge(0, 0, assigned!.Value, theme);
                return;
            }

            DrawGlass(new Rect(0, 0, width, height), GlassArt.HealerPanel, theme: theme);
            var assignedRect = new Rect(98f, 13f, width - 206f, 32f);
            if (assigned is { } badgeRole)
            {
                DrawHudGlyph(new Rect(20f, 3f, 54f, 54f), HudRoleGlyph(badgeRole), false);
                var line = GlassAccent(theme);
                line.a = .68f;
                FillRounded(new Rect(83f, 15f, 1.15f, 30), line, 0);
                DrawBadgeRoleName(assignedRect, badgeRole, GlassAccent(theme), 24, TextAnchor.MiddleLeft);
                DrawShopRoleShortcut(width - 102f, 19f, guideKey.Value, "안내", theme);
            }
            else
            {
                GlassLabel(new Rect(24f, 13f, width - 48f, 32f), "직업 선택", GlassKeyColor(theme), 24,
                    TextAnchor.MiddleLeft, true, false, 0, RoleNameSlant);
            }
            DrawGlass(new Rect(23f, 58f, width - 46f, RoleGuideDividerHeight), GlassArt.HealerDivider, theme: theme);
            var y = 64f;

            if (selectable)
            {
                if (offered is { } role)
                {
                    var detail = "선택 가능";
                    // Label precedence: own role, then a free role, then a taken role that this
                    // actor may still take, then a swap when the player holds a role and
                    // FindSwapOwner finds an owner, and otherwise taken.
                    if (role == assigned) detail = "내 직업";
                    else if (roster.OwnerCount(role) > 0)
                        detail = roster.CanAssign(LocalActor, role, AllowsDuplicateRoles) ? "중복 가능" :
                            assigned.HasValue && FindSwapOwner(role, SelectionWindow) != 0 ? "교환 요청" : "배정됨";
                    DrawShopRoleRow(y, role, detail);
                }
                else
                {
                    DrawShopRandomRoleRow(y, HasFreeRoleChoice(LocalActor, SelectionWindow), theme);
                }
                DrawShopRoleShortcut(83f, y + 53f, cycleKey.Value, "후보 변경", theme);
                DrawShopRoleShortcut(229f, y + 53f, confirmKey.Value, "선택", theme);
                y += 83f;
            }

            if (hasOffer)
            {
                // A divider is drawn only when a section above it was drawn.
                if (selectable) DrawGlass(new Rect(23f, y - 6f, width - 46f, RoleGuideDividerHeight), GlassArt.HealerDivider, theme: theme);
                DrawShopRoleRow(y, incomingRole, "받은 교환 요청");
                DrawShopRoleShortcut(83f, y + 53f, acceptKey.Value, "수락", theme);
                DrawShopRoleShortcut(229f, y + 53f, declineKey.Value, "거절", theme);
                y += 83f;
            }

            if (showStatus)
            {
                if (selectable || hasOffer) DrawGlass(new Rect(23f, y - 6f,
                    width - 46f, RoleGuideDividerHeight), GlassArt.HealerDivider, theme: theme);
                GlassLabel(new Rect(24f, y + 5f, width - 48f,
                        29f), status, GlassTextWhite, 16, TextAnchor.MiddleCenter, true, false, 0, RoleNameSlant);
            }
        }
        finally
        {
            GUI.matrix = oldMatrix;
            GUI.color = oldColor;
        }
    }

    private void DrawShopRoleRow(float y, Role role, string detail)
    {
        // Each row uses its own role's theme colours, not the panel theme.
        var accent = RoleGlassTheme(role);
        DrawHudGlyph(new Rect(23f, y + 4f, 49f, 49f), HudRoleGlyph(role), false);
        DrawBadgeRoleName(new Rect(83f, y + 12f,
            103f, 30), role, GlassAccent(accent), 24, TextAnchor.MiddleLeft);
        GlassLabel(new Rect(188f, y + 13f, 188f, 28f), detail,
            GlassKeyColor(accent), 16, TextAnchor.MiddleLeft, true, false, 0, RoleNameSlant);
    }
}
