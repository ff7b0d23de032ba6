/*
 * Hosts a room as master in the first level and uses the tank, healer and support skills on
 * teammates and monsters. Each test checks health, stamina, monster targets, HUD text and the
 * combat-state and combat-effect events the host sends. Private game fields are read through
 * Harmony field references. LastState is the latest combat-state payload, and its element 4 is
 * true while a tank guard is up. The last test sends a remote tank's requests as actor 2 to check
 * how the host rules on guard stamina and reflection.
 */
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Xunit;

namespace RepoClassMod.Tests;

/// <summary>The local player hosts a room in the first level; teammates and monsters stand in the hall.</summary>
public class TankHealerTests : PluginTest
{
    /// <summary>
    /// Harmony references to private game fields, so the tests can read monster health, chase
    /// targets, max health and tumbling directly.
    /// </summary>
    static readonly AccessTools.FieldRef<EnemyHealth, int> MonsterHealth = AccessTools.FieldRefAccess<EnemyHealth, int>("healthCurrent");
    static readonly AccessTools.FieldRef<Enemy, PlayerAvatar> ChaseTarget = AccessTools.FieldRefAccess<Enemy, PlayerAvatar>("TargetPlayerAvatar");
    static readonly AccessTools.FieldRef<PlayerHealth, int> MaxHealth = AccessTools.FieldRefAccess<PlayerHealth, int>("maxHealth");
    static readonly AccessTools.FieldRef<PlayerTumble, bool> Tumbling = AccessTools.FieldRefAccess<PlayerTumble, bool>("isTumbling");

    public TankHealerTests() : base(multiplayer: true) => World.JoinRoom(asMaster: true);

    static int Hp(Enemy monster) => MonsterHealth(monster.GetComponent<EnemyHealth>());

    static object[] LastState => Sent("combat-state").Last();

    static ButtonControl Left => Mouse.current.leftButton;

    static ButtonControl Right => Mouse.current.rightButton;

    // The healer stands behind the teammate, looking down at the back of its neck.
    PlayerAvatar MateInReach()
    {
        var mate = World.AddPlayer(new Vector3(0f, 0f, 1.2f));
        World.Look(World.Local, 0f, -15f);
        return mate;
    }

    /// <summary>
    /// Last combat-effect payload whose element 2 names the effect, or null if there is none.
    /// </summary>
    static object[] OwnerEffect(string effect) => Sent("combat-effect").LastOrDefault(sent => (string)sent[2] == effect);

    /// <summary>
    /// The same payload shape as the roster tests: protocol prefix, event 173, then one frame.
    /// </summary>
    static void From(int actor, params object[] data)
    {
        PhotonHost.Deliver(actor, 173, new object[] { "local.repoclassmod.v3" }.Concat(data).ToArray());
        Frames();
    }

    [Fact]
    public void TankGuardTakesAggroCutsDamageAndReflects()
    {
        World.Move(World.Local, new Vector3(15f, 0f, 15f));
        var mate = World.AddPlayer(new Vector3(-10f, 0f, -9f));
        PlayAs(Role.Tank);
        // The tank role raises both current and maximum health to 150.
        Assert.Equal(150, Health(World.Local));
        Assert.Equal(150, MaxHealth(World.Local.playerHealth));
        var animal = World.AddEnemy("EnemyAnimal", new Vector3(-10f, 0f, 0f));
        var bystander = World.AddEnemy("EnemyAnimal", new Vector3(15f, 0f, -8f));
        Wait(.5f);
        // The animal runs at the teammate; the tank steps within 8 m of it and raises the guard.
        World.Move(World.Local, new Vector3(-10f, 0f, 5f));
        Press(Key.R);
        // Raising the guard costs 3 of 40 stamina and sends a combat-state with the guard on. It
        // also sends one monster-reaction, for the animal near the teammate and not the bystander.
        Assert.Equal(37f, Stamina, 0);
        Assert.True((bool)LastState[4]);
        var reaction = Assert.Single(Sent("monster-reaction"));
        Assert.Equal(animal.GetComponent<PhotonView>().ViewID, reaction[2]);
        Wait(2f);
        // 25 × 0.2 = 5 taken, 60 % of it (3) reflected onto the attacker only.
        Assert.Equal(145, Health(World.Local));
        Assert.Equal(97, Hp(animal));
        Assert.Equal(100, Hp(bystander));
        Assert.Equal(100, Health(mate));
    }

    [Fact]
    public void GuardCostsRefusalsExhaustionAndCooldown()
    {
        World.AddPlayer(new Vector3(5f, 0f, 5f));
        PlayAs(Role.Tank);
        World.Hurt(World.Local, 25);
        // Without the guard the tank takes 18 of a 25 hit; with it, 5.
        Assert.Equal(132, Health(World.Local));
        Stamina = 2f;
        Press(Key.R);
        // With 2 stamina the guard is refused and nothing is sent.
        Assert.Contains("방어 태세에 스테미나 3 필요", Hud);
        Assert.Empty(Sent("combat-state"));
        Stamina = 6f;
        Press(Key.R);
        Assert.Equal(3f, Stamina, 0);
        World.Hurt(World.Local, 25);
        Assert.Equal(127, Health(World.Local));
        // 3 per second against a recovery halved to 1 per second: the second tick can't be paid.
        Wait(2.2f);
        // The guard has dropped for lack of stamina, and the next 25 hit costs 18 again.
        Assert.False((bool)LastState[4]);
        World.Hurt(World.Local, 25);
        Assert.Equal(109, Health(World.Local));
        Stamina = 40f;
        Wait(2.5f);
        // 2.5 s later the skill is still cooling down. 2.6 s after that the guard rises, and
        // pressing R again lowers it.
        Press(Key.R);
        Assert.Contains("전용 스킬 재사용 대기 중", Hud);
        Wait(2.6f);
        Press(Key.R);
        Assert.True((bool)LastState[4]);
        Press(Key.R);
        Assert.False((bool)LastState[4]);
    }

    [Fact]
    public void TauntNeedsLivingTeammateInRoomAndHoldsMonsters()
    {
        var mate = World.AddPlayer(new Vector3(0f, 0f, -20f));
        PlayAs(Role.Tank);
        // One monster stands in the hall and one near the teammate at z = -20. The hall monster is
        // set to chase the teammate, who is outside the room.
        var hall = World.AddEnemy("EnemyAnimal", new Vector3(18f, 0f, 18f));
        var truck = World.AddEnemy("EnemyAnimal", new Vector3(2f, 0f, -22f));
        Frames();
        hall.SetChaseTarget(mate);
        // The teammate is not in the room, so the taunt is refused. Once the teammate is in the
        // hall but dead, it is refused without any combat-state.
        Press(Key.F);
        Assert.Contains("같은 방에 살아 있는 동료가 있을 시 발동 가능", Hud);
        World.Move(mate, new Vector3(-18f, 0f, 18f));
        mate.PlayerDeath(-1);
        Press(Key.F);
        Assert.Empty(Sent("combat-state"));
        mate.Revive(false);
        Press(Key.F);
        // Elements 7 and 8 are the taunt's end time and its ready time, 225 s apart.
        double until = (double)LastState[7], ready = (double)LastState[8];
        Assert.Equal(225d, ready - until, 3);
        // Only the hall monster switches to the tank; the other keeps chasing the teammate.
        Assert.Same(World.Local, ChaseTarget(hall));
        Assert.Same(mate, ChaseTarget(truck));
        Wait(3f);
        // Re-aiming the hall monster at the teammate 3 s in is undone within 0.2 s while the taunt
        // lasts.
        hall.SetChaseTarget(mate);
        Wait(.2f);
        Assert.Same(World.Local, ChaseTarget(hall));
        Assert.Contains("00:1", Hud);
        Wait(13f);
        // After about 16 s the taunt has ended, and F reports the ultimate cooldown.
        Press(Key.F);
        Assert.Contains("궁극기 재사용 대기 중", Hud);
    }

    [Fact]
    public void TrackingFollowsNearestTeammateCyclesAndCoolsDown()
    {
        PlayAs(Role.Tank);
        Press(Key.C);
        Assert.Contains("추적할 수 있는 동료가 없습니다.", Hud);
        World.AddPlayer(new Vector3(10f, 0f, 10f));
        World.AddPlayer(new Vector3(3f, 0f, 3f));
        Frames();
        // C picks the nearest teammate, Player 3 at about 4.2 m rather than Player 2 at about 14
        // m, and Z moves on to the other one.
        Press(Key.C);
        Assert.Contains("추적 중 · Player 3", Hud);
        Press(Key.Z);
        Assert.Contains("추적 중 · Player 2", Hud);
        // Pressing C again stops tracking and starts a cooldown. Within 2 s tracking resumes on
        // Player 2, the last one chosen, and it ends on its own within 15 s.
        Press(Key.C);
        Assert.DoesNotContain("추적 중", Hud);
        Press(Key.C);
        Assert.Contains("추적 재사용 대기 중", Hud);
        Wait(2f);
        Press(Key.C);
        Assert.Contains("추적 중 · Player 2", Hud);
        Wait(15f);
        Assert.DoesNotContain("추적 중", Hud);
    }

    [Fact]
    public void SingleHealTradesStaminaForHealthAndReplacesNeckHeal()
    {
        var mate = MateInReach();
        PlayAs(Role.Healer);
        // The healer starts with 80 stamina.
        Assert.Equal(80f, Stamina, 0);
        World.Hurt(mate, 50);
        Left.Press();
        Right.Press();
        // Holding both buttons heals 20 per second for 20 stamina, at no cost to the healer's
        // health: 50 → 70 at once, then 90 a second later.
        Frames(3);
        Assert.Equal(70, Health(mate));
        Assert.Equal(60f, Stamina, 0);
        Wait(1f);
        Assert.Equal(90, Health(mate));
        Assert.Equal(40f, Stamina, 0);
        Assert.Equal(100, Health(World.Local));
        // The left button alone is the game's own neck heal: 10 of the healer's health a second.
        Right.Release();
        Wait(1.1f);
        Assert.Equal(100, Health(mate));
        Assert.Equal(90, Health(World.Local));
        // On a full-health teammate the single heal spends nothing, and stamina recovers.
        Right.Press();
        Wait(1.1f);
        Assert.Equal(100, Health(mate));
        Assert.True(Stamina > 40f);
        World.Hurt(mate, 50);
        // With 15 stamina, under the 20 needed, the heal is refused and the teammate stays at 50.
        Stamina = 15f;
        Wait(1.1f);
        Assert.Contains("단일 치유에 스테미나 20 필요", Hud);
        Assert.Equal(50, Health(mate));
    }

    [Fact]
    public void HealingFieldHealsTeammatesWithinThreeMetres()
    {
        // near is about 2.8 m away, inside 3 m; far is 5 m away.
        var near = World.AddPlayer(new Vector3(2f, 0f, 2f));
        var far = World.AddPlayer(new Vector3(5f, 0f, 0f));
        PlayAs(Role.Healer);
        World.Hurt(near, 30);
        World.Hurt(far, 30);
        // R is held down, not released, for the whole field.
        Keyboard.current[Key.R].Press();
        Frames(2);
        // Each tick heals 6 to teammates in range for 10 stamina, and the first tick comes at
        // once.
        Assert.Equal(76, Health(near));
        Assert.Equal(70, Health(far));
        Assert.Equal(70f, Stamina, 0);
        Wait(1f);
        Assert.Equal(82, Health(near));
        Assert.Equal(60f, Stamina, 0);
        // Under 10 stamina the tick is refused and nothing more is healed.
        Stamina = 5f;
        Wait(1f);
        Assert.Contains("광역 치유에 스테미나 10 필요", Hud);
        Assert.Equal(82, Health(near));
    }

    [Fact]
    public void ResurrectionRevivesFallenForHealersHealthAndProtects()
    {
        var mate = World.AddPlayer(new Vector3(3f, 0f, 3f));
        PlayAs(Role.Healer);
        // With no fallen teammate the cast is refused.
        Press(Key.F);
        Assert.Contains("쓰러진 동료 없음", Hud);
        mate.PlayerDeath(-1);
        // At 15 health, under the 20 required, the cast is refused.
        World.Hurt(World.Local, 85);
        Press(Key.F);
        Assert.Contains("부활에 체력 20 이상 필요", Hud);
        World.Local.playerHealth.HealOther(85, false);
        Press(Key.F);
        // Moving half a metre cancels the cast, and the teammate stays down.
        World.Move(World.Local, new Vector3(0f, 0f, .5f));
        Frames(2);
        Assert.Contains("시전 취소", Hud);
        Wait(4f);
        Assert.True(mate.isDisabled);
        // Health is checked again when the cast completes.
        Press(Key.F);
        // Dropping to 15 health during the 3.7 s cast makes the check at completion fail.
        World.Hurt(World.Local, 85);
        Wait(3.7f);
        Assert.Contains("부활에 체력 20 이상 필요", Hud);
        Assert.True(mate.isDisabled);
        World.Local.playerHealth.HealOther(85, false);
        Press(Key.F);
        // A full cast revives the teammate and leaves the healer at 1 health; the revive effect's
        // element 3 is 79.
        Wait(3.7f);
        Assert.False(mate.isDisabled);
        Assert.Equal(1, Health(World.Local));
        Assert.Equal(79f, (float)OwnerEffect("revive")[3]);
        // The revived teammate can't be knocked down for 3 s.
        var tumble = mate.GetComponentInChildren<PlayerTumble>();
        tumble.TumbleRequest(true, false);
        Assert.False(Tumbling(tumble));
        Assert.NotNull(OwnerEffect("immune-ping"));
        Wait(3f);
        tumble.TumbleRequest(true, false);
        Assert.True(Tumbling(tumble));
    }

    [Fact]
    public void TankUltimateShieldsFromMonsterStrikeAndTumbleUntilItEnds()
    {
        World.AddPlayer(new Vector3(15f, 0f, 15f));
        PlayAs(Role.Tank);
        // The ultimate goes up before the monster spawns 1.5 m away.
        Press(Key.F);
        World.AddEnemy("EnemyThinMan", new Vector3(0f, 0f, 1.5f));
        var tumble = World.Local.GetComponentInChildren<PlayerTumble>();
        Wait(3f);
        // For the first 3 s the monster's strikes neither hurt nor tumble the tank. By 15.5 s the
        // shield has ended, the tank has tumbled and has lost 28.
        Assert.Equal(150, Health(World.Local));
        Assert.False(Tumbling(tumble));
        Wait(12.5f);
        Assert.True(Tumbling(tumble));
        Assert.Equal(122, Health(World.Local));
    }

    [Fact]
    public void StealthShieldsOnlyItsFirstThreeSeconds()
    {
        PlayAs(Role.RangedSupport);
        Press(Key.F);
        var tumble = World.Local.GetComponentInChildren<PlayerTumble>();
        // In the first 3 s both a hit tumble and 30 damage are blocked.
        tumble.TumbleRequest(true, false);
        tumble.TumbleOverrideTime(2f);
        World.Hurt(World.Local, 30);
        Assert.False(Tumbling(tumble));
        Assert.Equal(100, Health(World.Local));
        // The player's own tumble is not a hit.
        tumble.TumbleRequest(true, true);
        Assert.True(Tumbling(tumble));
        tumble.TumbleRequest(false, true);
        // After 3 s a hit tumble gets through again.
        Wait(3f);
        tumble.TumbleRequest(true, false);
        Assert.True(Tumbling(tumble));
    }

    [Fact]
    public void HostRulesRemoteTankGuardAndReflection()
    {
        World.AddPlayer(new Vector3(3f, 0f, 3f));
        Frames();
        // Actor 2 takes Tank, so the host, playing Melee, judges its guard requests.
        From(2, (int)Role.Tank, 0);
        PlayAs(Role.Melee);
        var monster = World.AddEnemy("EnemyAnimal", new Vector3(18f, 0f, 18f));
        Frames();
        int view = monster.GetComponent<PhotonView>().ViewID;
        const string stamp = "Level - level/1";
        // The host checks the reported stamina: 500 is refused, while 40 raises the guard and
        // starts it with 3 spent.
        From(2, "combat", "skill", 500f, 0, Vector3.zero, 0f, stamp);
        Assert.Empty(Sent("combat-state"));
        From(2, "combat", "skill", 40f, 0, Vector3.zero, 0f, stamp);
        Assert.True((bool)LastState[4]);
        Assert.Equal(3f, (float)OwnerEffect("tank-guard-start")[3]);
        double hitAt = PhotonNetwork.Time;
        // Reflection reports carry the monster's view id, a 0, a sequence number, the damage and
        // the hit time. A reflected 10 becomes 6 damage to the monster.
        From(2, "tank-reflection", view, 0, 1L, 10, hitAt, stamp);
        Assert.Equal(94, Hp(monster));
        // A repeated sequence number, 101 damage and an unknown view id all leave the monster at
        // 94.
        From(2, "tank-reflection", view, 0, 1L, 10, hitAt, stamp);
        From(2, "tank-reflection", view, 0, 2L, 101, hitAt, stamp);
        From(2, "tank-reflection", view + 1, 0, 3L, 10, hitAt, stamp);
        Assert.Equal(94, Hp(monster));
        // A report of 37 stamina lowers the guard.
        From(2, "combat", "skill", 37f, 0, Vector3.zero, 0f, stamp);
        Assert.False((bool)LastState[4]);
        // A hit from the guard's time still counts when reported late; one after it doesn't.
        From(2, "tank-reflection", view, 0, 4L, 5, PhotonNetwork.Time + .3, stamp);
        From(2, "tank-reflection", view, 0, 5L, 5, hitAt, stamp);
        // Only the report with the guard-time hit counts: a reflected 5 becomes 3, which takes 94
        // to 91.
        Assert.Equal(91, Hp(monster));
        // Without a lease the host drops the guard after 3 s.
        Wait(5f);
        From(2, "combat", "skill", 40f, 0, Vector3.zero, 0f, stamp);
        Assert.True((bool)LastState[4]);
        Wait(3.2f);
        Assert.False((bool)LastState[4]);
    }
}
