using System;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace RepoClassMod.Tests;

/// <summary>Solo runs in the first level: the player stands at the origin looking along +z.</summary>
public class MeleeCasterTests : PluginTest, IDisposable
{
    static readonly AccessTools.FieldRef<EnemyHealth, int> MonsterHp = AccessTools.FieldRefAccess<EnemyHealth, int>("healthCurrent");
    static readonly AccessTools.FieldRef<ValuableObject, float> Value = AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
    /// <summary>
    /// Its own Harmony id lets Dispose remove just this patch and leave the plug-in's patches in
    /// place.
    /// </summary>
    readonly Harmony dice = new("tests.meleecast.dice");
    /// <summary>
    /// This is static because the Harmony prefix is static, and it outlives each test, so the
    /// constructor resets it.
    /// </summary>
    static float roll = .5f;

    // Random.value answers `roll`, so a cast's 15% shatter chance is decided by the test.
    public MeleeCasterTests()
    {
        roll = .5f;
        // The prefix returns false and so skips the real getter: every Random.value read gets
        // roll.
        dice.Patch(AccessTools.PropertyGetter(typeof(UnityEngine.Random), nameof(UnityEngine.Random.value)),
            prefix: new HarmonyMethod(typeof(MeleeCasterTests), nameof(Roll)));
    }

    static bool Roll(ref float __result)
    {
        __result = roll;
        return false;
    }

    void IDisposable.Dispose()
    {
        // The patch is removed before the base tear-down, so later tests get real random values.
        dice.UnpatchAll(dice.Id);
        Dispose();
    }

    internal static int Hp(Enemy monster) => MonsterHp(monster.GetComponent<EnemyHealth>());

    static float Stun(Enemy monster) => monster.GetComponent<EnemyStateStunned>().stunTimer;

    static Rigidbody Body(Enemy monster) => monster.GetComponentInChildren<EnemyRigidbody>().GetComponent<Rigidbody>();

    static float Worth(PhysGrabObject valuable) => Value(valuable.GetComponent<ValuableObject>());

    Vector3 Feet => World.Local.transform.position;

    internal static void Grab()
    {
        Mouse.current.leftButton.Press();
        Frames(2);
    }

    static void Drop()
    {
        Mouse.current.leftButton.Release();
        Frames(2);
    }

    static float Spent(Key key)
    {
        // One press and release takes two frames.
        float before = Stamina;
        Press(key);
        return before - Stamina;
    }

    internal static float Charge(Key key, float seconds)
    {
        float before = Stamina;
        Keyboard.current[key].Press();
        // Wait rounds up to whole frames at 60 a second, so 1.1 s is 66 frames.
        Wait(seconds);
        Keyboard.current[key].Release();
        Frames();
        return before - Stamina;
    }

    static void Swing()
    {
        Mouse.current.rightButton.Press();
        Frames();
        Mouse.current.rightButton.Release();
        // The half second lets the hit land before HP is read.
        Wait(.5f);
    }

    [Fact]
    public void MeleeBuffCutAndDashRunFromTheKeys()
    {
        PlayAs(Role.Melee);
        // Eleven upgrades raise the cap to the 150 that the cut needs.
        World.UpgradeStamina(World.Local, 11);
        var duck = World.AddEnemy("EnemyDuck", new Vector3(0f, 0f, 3f));
        var sword = World.AddItem("ItemMelee", new Vector3(0f, 1.6f, 1.2f));
        Press(Key.R);
        // The buff shows its 8 s timer.
        Assert.Contains("00:08", Hud);

        Grab();
        Stamina = 150f;
        Press(Key.F);
        Assert.True(Stamina < .1f);
        Assert.Contains("스테미나 회복 0.4배", Hud);
        Wait(1.5f);
        Assert.True(duck.gameObject.activeInHierarchy);
        // After 1.5 s the player has been carried to z 4 and the duck at z 3 is still there. It is
        // gone a second later.
        Assert.Equal(4f, Feet.z, 2);
        Wait(1f);
        Assert.False(duck.gameObject.activeInHierarchy);

        Stamina = 40f;
        // The first dash costs 6 and carries the player 8 units, from z 4 to 12. The held sword
        // stays 1.2 ahead, at 13.2.
        Assert.Equal(6f, Spent(Key.C), 0);
        Wait(.5f);
        Assert.Equal(12f, Feet.z, 2);
        Assert.Equal(13.2f, sword.transform.position.z, 1);
    }

    [Fact]
    public void MeleeBuffDoublesWeaponDamageForEightSecondsOnAFifteenSecondCooldown()
    {
        PlayAs(Role.Melee);
        var duck = World.AddEnemy("EnemyDuck", new Vector3(0f, 0f, 2f));
        MonsterHp(duck.GetComponent<EnemyHealth>()) = 1000;
        World.AddItem("ItemMelee", new Vector3(0f, 1.6f, 1f));
        Grab();
        // Pitch −30 aims the swing down at the duck 2 m ahead.
        World.Look(World.Local, 0f, -30f);
        Frames(10);
        // A blade of 10: ×2 for a melee weapon, ×1.2 while the monster targets the player, +20.
        Swing();
        // 1000 − 44 = 956.
        Assert.Equal(956, Hp(duck));
        Press(Key.R);
        Swing();
        // The buff doubles only the multiplied part: 10 × 2 × 2 × 1.2 + 20 = 68, and 956 − 68 =
        // 888.
        Assert.Equal(888, Hp(duck));
        Press(Key.R);
        Assert.Contains("전용 스킬 재사용 대기 중", Hud);
        Wait(8f);
        Swing();
        // The buff has ended, so the hit is 44 again: 888 − 44 = 844.
        Assert.Equal(844, Hp(duck));
        // With the swing's half second, this puts just over 15 s since the buff began, so R works
        // again.
        Wait(6.5f);
        Press(Key.R);
        Assert.Contains("00:08", Hud);
    }

    [Fact]
    public void DashCostRisesOnRepeatsWithinTenSeconds()
    {
        PlayAs(Role.Melee);
        // Each repeat within 10 s costs 2 more: 6, then 8, then 10.
        foreach (float cost in new[] { 6f, 8f, 10f })
        {
            // The player goes back to the origin so every dash is measured from z 0.
            World.Move(World.Local, Vector3.zero);
            Assert.Equal(cost, Spent(Key.C), 0);
            Assert.Equal(0f, Spent(Key.C), 0); // the dash still runs
            Wait(1f);
            Assert.Equal(8f, Feet.z, 2);
        }
        World.Move(World.Local, Vector3.zero);
        // The fourth dash would cost 12, so 11 is refused and the player stays put.
        Stamina = 11f;
        Assert.Equal(0f, Spent(Key.C), 0);
        Assert.Contains("돌진에 스테미나 12 필요", Hud);
        Assert.Equal(0f, Feet.z, 2);
        Wait(10f);
        // Ten seconds without a dash bring the cost back to 6.
        Assert.Equal(6f, Spent(Key.C), 0);
    }

    [Fact]
    public void DashControlsPullsAndKnocksDownMonstersNearItsEnd()
    {
        PlayAs(Role.Melee);
        var blocker = World.AddEnemy("EnemyDuck", new Vector3(0f, 0f, 4f));
        var near = World.AddEnemy("EnemyDuck", new Vector3(2f, 0f, 3f));
        var far = World.AddEnemy("EnemyDuck", new Vector3(5f, 0f, 3f));
        Press(Key.C);
        Assert.InRange(Stun(blocker), 2.4f, 2.5f);
        Wait(1f);
        // The dash stops short of the blocker at z 4 instead of running its full 8 units.
        Assert.Equal(3.33f, Feet.z, 2);
        Vector3 landing = Feet;
        // The monster 2 m to the side is pulled to 0.8 from the landing point, spun and stunned.
        // The one 5 m to the side is untouched.
        Assert.Equal(.8f, Vector3.Distance(landing, Body(near).position), 2);
        Assert.NotEqual(Vector3.zero, Body(near).angularVelocity);
        Assert.InRange(Stun(near), 1.5f, 2f);
        Assert.Equal(new Vector3(5f, 0f, 3f), Body(far).position);
        Assert.Equal(0f, Stun(far));
        Wait(2f);
        // Both stuns run out within the 3 s waited.
        Assert.False(blocker.IsStunned());
        Assert.False(near.IsStunned());
    }

    [Fact]
    public void CutNeedsFullStaminaAndAWeaponAndSlowsRecovery()
    {
        PlayAs(Role.Melee);
        World.UpgradeStamina(World.Local, 11);
        World.AddItem("ItemMelee", new Vector3(0f, 1.6f, 1.2f));
        Stamina = 149f;
        Press(Key.F);
        Assert.Contains("절단에 스테미나 150 필요", Hud);
        Stamina = 150f;
        // Full stamina without a held weapon is refused and not charged. Recovery since then keeps
        // stamina above 149.
        Press(Key.F);
        Assert.Contains("조건이 충족 되지 않아 발동 불가합니다.", Hud);
        Assert.True(Stamina > 149f);
        Grab();
        Press(Key.F);
        Wait(1f);
        Stamina = 0f;
        Wait(5f);
        // Only 4 is recovered in 5 s because recovery runs at 0.4×. The cooldown reads 1:2x.
        Assert.Equal(4f, Stamina, 1);
        Assert.Contains("01:2", Hud);
    }

    [Fact]
    public void CasterCastsStageTwoAndFourThroughAValuable()
    {
        PlayAs(Role.Caster);
        // Two upgrades allow the 110 stamina that the test sets.
        World.UpgradeStamina(World.Local, 2);
        var duck = World.AddEnemy("EnemyDuck", new Vector3(0f, 0f, 8f));
        var gem = World.AddValuable(new Vector3(0f, 1.6f, 1.2f), 1000f);
        Grab();
        Stamina = 110f;
        // A stage-2 cast held 1.1 s costs 30 and takes 200 off the valuable's worth.
        Assert.Equal(30f, Charge(Key.R, 1.1f), 0);
        Assert.Equal(800f, Worth(gem));
        Wait(1f);
        // roll stays at .5, above the 15% shatter chance, so the valuable survives both casts.
        Assert.Equal(50, Hp(duck));
        Stamina = 110f;
        // Stage 4 released at 2.5 s is not ready and costs nothing. Held 3.1 s, it costs 100 and
        // takes another 200.
        Assert.Equal(0f, Charge(Key.F, 2.5f), 0);
        Assert.Equal(100f, Charge(Key.F, 3.1f), 0);
        Assert.Equal(600f, Worth(gem));
        Wait(1f);
        Assert.False(duck.gameObject.activeInHierarchy);
    }

    [Fact]
    public void MediumRulesRefuseAndShatter()
    {
        PlayAs(Role.Caster);
        Press(Key.F);
        Assert.Contains("블레이즈와 메테오는 매개체가 필요합니다.", Hud);
        // Stage 2 may be cast bare-handed, and 40 − 30 leaves 10.
        Assert.Equal(30f, Charge(Key.R, 1.1f), 0);
        Stamina = 20f;
        Assert.Equal(0f, Charge(Key.R, 1.1f), 0);
        Assert.Contains("스테미나 부족", Hud);

        Stamina = 80f;
        var cheap = World.AddValuable(new Vector3(0f, 1.6f, 1.2f), 110f);
        Grab();
        // A valuable worth 110 pays for the cast and is destroyed by it.
        Charge(Key.R, 1.1f);
        Assert.True(cheap == null);
        Drop();
        var spent = World.AddValuable(new Vector3(0f, 1.6f, 1.2f), 90f);
        Grab();
        // A valuable worth 90 breaks before the cast, which is cancelled with no stamina spent.
        Assert.Equal(0f, Charge(Key.R, 1.1f), 0);
        Assert.Contains("귀중품이 파괴되어 시전 취소", Hud);
        Assert.True(spent == null);
        Drop();
        // .1 is under the 15% chance, so even a valuable worth 1000 shatters.
        roll = .1f;
        var unlucky = World.AddValuable(new Vector3(0f, 1.6f, 1.2f), 1000f);
        Grab();
        Charge(Key.R, 1.1f);
        Assert.True(unlucky == null);
    }

    [Fact]
    public void MeteorNeedsEightSecondsLookingUpAndSpendsEverything()
    {
        PlayAs(Role.Caster);
        World.UpgradeStamina(World.Local, 2);
        var duck = World.AddEnemy("EnemyDuck", new Vector3(3f, 0f, 10f));
        MonsterHp(duck.GetComponent<EnemyHealth>()) = 1000;
        var gem = World.AddValuable(new Vector3(0f, 1.6f, 1.2f), 1000f);
        Grab();
        World.Look(World.Local, 0f, 85f);
        Frames(2);
        Stamina = 110f;
        // Released at 7.5 s, the charge counts only as stage 2: it spends 30 and keeps the
        // valuable.
        Assert.Equal(30f, Charge(Key.R, 7.5f), 0);
        Assert.True(gem != null);
        Stamina = 110f;
        // Held past 8 s, the meteor spends all stamina and the valuable and sets a two-minute
        // cooldown.
        Charge(Key.R, 8.1f);
        Assert.True(Stamina < .1f);
        Assert.True(gem == null);
        Assert.Contains("02:00", Hud);
        Wait(4f);
        Assert.Equal(1000 - 275, Hp(duck));
    }
}

/// <summary>The local player hosts a room, or joins one as actor 2 under master 1, in the first level.</summary>
public class MeleeCasterRoomTests : PluginTest
{
    /// <summary>
    /// The stamp must name the current level, and events carrying another stamp are dropped.
    /// </summary>
    const string Protocol = "local.repoclassmod.v3", Stamp = "Level - level/1";

    public MeleeCasterRoomTests() : base(multiplayer: true)
    {
    }

    static void From(int actor, params object[] data)
    {
        // 173 is the class event code, and every payload starts with the protocol string.
        PhotonHost.Deliver(actor, 173, new object[] { Protocol }.Concat(data).ToArray());
        Frames();
    }

    /// <summary>
    /// The arguments are the claimed stamina first and the level stamp last.
    /// </summary>
    static void Request(int actor, float stamina, string stamp = Stamp) =>
        From(actor, "combat", "melee-dash", stamina, 0, Vector3.forward, 0f, stamp);

    // The stamina the host charged to the actor for its dashes.
    static float[] ChargedTo(int actor) => PhotonHost.SentEvents
        .Where(sent => sent.Options.TargetActors?.SequenceEqual(new[] { actor }) == true)
        .Select(sent => (object[])sent.Content).Where(data => data[1] as string == "combat-effect").Select(data => (float)data[3]).ToArray();

    static string[] CircleOwners => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
        .Where(t => t.name.EndsWith("caster charge circles", StringComparison.OrdinalIgnoreCase)).Select(t => t.parent.name).ToArray();

    // As a client in the level, with the roster the host published.
    void JoinLevelAs(int[] roster)
    {
        World.JoinRoom(asMaster: false);
        World.AddPlayer(new Vector3(-2f, 0f, 2f));
        Frames();
        PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { "local.repoclassmod.roster.v2", roster } });
        World.SetLevel("level", 1);
        Frames(2);
    }

    [Fact]
    public void HostRunsARemoteDashOnlyForAValidClaim()
    {
        World.JoinRoom(asMaster: true);
        World.AddPlayer(new Vector3(2f, 0f, 2f));
        World.AddPlayer(new Vector3(-2f, 0f, 2f));
        Frames();
        // The payload is a role and the level the client claims to be at, where 0 is the lobby.
        From(2, (int)Role.Melee, 0);
        From(3, (int)Role.Tank, 0);
        World.SetLevel("level", 1);
        Frames(2);
        Request(2, 40f);
        // The second request arrives mid-dash, so it yields a single dash and a single stop.
        Request(2, 40f);
        Wait(.5f);
        var stop = Assert.Single(Sent("melee-dash-stop"));
        // Actor 2 started at (2, 0, 2), and 8 units along +z ends at z 10.
        Assert.Equal(new Vector3(2f, 0f, 10f), (Vector3)stop[4]);
        Wait(.5f);
        // Four requests are refused: stamina above the cap, a stale stamp, a Tank asking to dash,
        // and 7 against the 8 the next dash costs.
        Request(2, 500f);
        Request(2, 40f, "Level - level/0");
        Request(3, 40f);
        Request(2, 7f);
        Assert.Equal(new[] { 6f }, ChargedTo(2));
        Assert.Equal("돌진에 스테미나 8 필요", ((object[])PhotonHost.SentEvents.Last().Content)[1]);
        Request(2, 40f);
        // Within 10 s the cost has risen from 6 to 8.
        Assert.Equal(new[] { 6f, 8f }, ChargedTo(2));
    }

    [Fact]
    public void ClientDashWaitsForTheHost()
    {
        // Index 2, Melee, holds actor 2, which is this client.
        JoinLevelAs(new[] { 0, 0, 2, 0, 0, 0, 0, 0, 0, 0 });
        Press(Key.C);
        var request = Assert.Single(Sent("combat"));
        Assert.Equal("melee-dash", request[2]);
        // A client dash spends nothing until the master's effect arrives. Effects from anyone else
        // are ignored.
        Assert.Equal(40f, Stamina);
        From(3, "combat-effect", "energy", 6f, Vector3.zero, Stamp);
        Assert.Equal(40f, Stamina);
        From(1, "combat-effect", "energy", 6f, Vector3.zero, Stamp);
        Assert.Equal(34f, Stamina, 1);
    }

    [Fact]
    public void DarkCastThroughADeathHeadHealsAndCurses()
    {
        World.JoinRoom(asMaster: true);
        var mate = World.AddPlayer(new Vector3(3f, 0f, 0f));
        Frames();
        PlayAs(Role.Caster);
        var duck = World.AddEnemy("EnemyDuck", new Vector3(0f, 0f, 8f));
        mate.PlayerDeath(-1);
        Frames();
        // The dead teammate's head is placed where a held item sits, so the grab takes it as the
        // medium.
        mate.GetComponentInChildren<PlayerDeathHead>().transform.position = new Vector3(0f, 1.6f, 1.2f);
        World.Local.playerHealth.Hurt(50, false);
        MeleeCasterTests.Grab();
        Keyboard.current[Key.R].Press();
        Wait(.5f);
        Assert.Equal(new[] { "Player 1" }, CircleOwners);
        Wait(.6f);
        Keyboard.current[Key.R].Release();
        Wait(2f);
        Assert.Equal(25, MeleeCasterTests.Hp(duck));
        // The player was hurt to 50 and the cast heals to 72.
        Assert.Equal(72, Health(World.Local));
        Assert.Contains("저주 · 받는 피해 1.5배", Hud);
        World.Local.playerHealth.Hurt(10, false);
        Frames();
        // The curse turns 10 damage into 15: 72 − 15 = 57.
        Assert.Equal(57, Health(World.Local));
    }

    [Fact]
    public void RemoteChargeShowsOnTheCasterUntilItsLeaseEnds()
    {
        JoinLevelAs(new[] { 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 });
        double now = PhotonNetwork.Time;
        // Actor 1's charge without a medium: stage 2 may be bare-handed, stage 4 may not.
        object[] Charge(int stage) => new object[] { "caster-charge", 1, now, stage, false, false, 0, now + 2d, Vector3.forward, false, Stamp };
        // This charge comes from actor 3, not the master, so it is ignored.
        From(3, Charge(2));
        From(1, Charge(4));
        Frames(5);
        Assert.Empty(CircleOwners);
        From(1, Charge(2));
        Frames(5);
        // The lease ends at now + 2, so the circles go after 2 s.
        Assert.Equal(new[] { "Player 1" }, CircleOwners);
        Assert.Contains(World.Players[1].GetComponentsInChildren<AudioSource>(), source => source.isPlaying);
        Wait(2f);
        Assert.Empty(CircleOwners);
    }
}
