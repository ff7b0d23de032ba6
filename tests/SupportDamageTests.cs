/*
 * Plays single-player rounds to check the ranged support's barrier, stealth and gun, each role's
 * weapon damage, and which kills drop valuables. Monster health is read straight from
 * EnemyHealth's private field, and items are spawned at eye level and used with the mouse. HUD
 * text shows the barrier's health and the timers. SkillAudioVolumeTests runs in a room and checks
 * cue volumes for delivered class-effect events.
 */
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace RepoClassMod.Tests;

public class SupportDamageTests : PluginTest
{
    /// <summary>
    /// Harmony field reference to EnemyHealth's private healthCurrent, so damage can be read
    /// exactly.
    /// </summary>
    static readonly AccessTools.FieldRef<EnemyHealth, int> MonsterHp = AccessTools.FieldRefAccess<EnemyHealth, int>("healthCurrent");

    static int Hp(Enemy monster) => MonsterHp(monster.GetComponent<EnemyHealth>());

    /// <summary>
    /// Counts valuables in the scene; each drop after a kill adds one.
    /// </summary>
    static int Drops => Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Length;

    // Holds the item in front of the eyes (left button) and uses it once (right button).
    static void Use()
    {
        Mouse.current.leftButton.Press();
        Frames(3);
        Mouse.current.rightButton.Press();
        Frames();
        Mouse.current.rightButton.Release();
        Frames(30);
        Mouse.current.leftButton.Release();
        Frames();
    }

    PhysGrabObject InHand(string kind) => World.AddItem(kind, new Vector3(0f, 1.6f, 1.2f));

    [Fact]
    public void BarrierTakesMonsterShotsKeepsMonstersOutAndRecovers()
    {
        // The barrier's maximum is set to 150 for this test, and the HUD figures below follow from
        // it.
        World.Plugin.Config.Bind("Balance", "BarrierMaxHP", 300f).Value = 150f;
        PlayAs(Role.RangedSupport);
        World.Move(World.Local, new Vector3(0f, 0f, 30f));
        // At z = 30 the barrier is refused with the room-only text, and no stamina is spent.
        Press(Key.R);
        Assert.Contains("방 안에서만 사용 가능", Hud);
        Assert.Equal(40f, Stamina);

        World.Move(World.Local, new Vector3(0f, 0f, 17f));
        // At z = 17 it goes up at its full 150.
        Press(Key.R);
        Assert.Contains("150 체력", Hud);
        // A hunter outside the hall shoots twice (25 each) at the player behind the wall.
        var hunter = World.AddEnemy("EnemyHunter", new Vector3(0f, 0f, 22f));
        Wait(3f);
        // Both shots land on the barrier, so the player keeps 100 and the barrier shows 145.
        // Holding the barrier costs stamina, which is between 33 and 35 after 3 s.
        Assert.Equal(100, Health(World.Local));
        Assert.Contains("145 체력", Hud);
        Assert.Contains("방어막 피격", Hud);
        Assert.InRange(Stamina, 33f, 35f);

        // A monster placed at z = 19 is pushed back past z = 20 within two frames.
        hunter.transform.position = new Vector3(0f, 0f, 19f);
        Frames(2);
        Assert.True(hunter.transform.position.z > 20f);

        Object.Destroy(hunter.transform.parent.gameObject);
        // With the hunter gone and stamina at zero, the HUD shows a 0.8 speed factor and a 15 s
        // timer. The barrier climbs back to 147 after 2 s and to 150 after 10 s.
        Stamina = 0f;
        Frames(3);
        Assert.Contains("이동속도 0.8배", Hud);
        Assert.Contains("00:15", Hud);
        Wait(2f);
        Assert.Contains("147 체력", Hud);
        Wait(8f);
        Assert.Contains("150 체력", Hud);
    }

    [Fact]
    public void StealthDropsTheHuntedPlayerFor30Seconds()
    {
        PlayAs(Role.RangedSupport);
        World.AddEnemy("EnemyHunter", new Vector3(0f, 0f, 4f));
        Wait(1f);
        // One hunter shot of 25 lands before stealth.
        Assert.Equal(75, Health(World.Local));
        Press(Key.F);
        Assert.Contains("00:30", Hud);
        // No shot lands during the 30 s, and by 32 s the hunter hits again.
        Wait(29f);
        Assert.Equal(75, Health(World.Local));
        Wait(3f);
        Assert.Equal(50, Health(World.Local));
        Press(Key.F);
        Assert.Contains("궁극기 재사용 대기 중", Hud);
    }

    [Fact]
    public void SupportGunReachesFartherEndsStealthAndItsKillDropsNothing()
    {
        PlayAs(Role.RangedSupport);
        var duck = World.AddEnemy("EnemyDuck", new Vector3(0f, 0f, 12.5f));
        var gun = InHand("ItemGun").GetComponent<ItemGun>();
        // The duck stands at 12.5 m, beyond the gun's 10 m range, yet the support's shot reaches
        // it.
        gun.gunRange = 10f;
        Frames(3);
        // 95 damage leaves 5, so the 10-damage shot kills at -5. Stealth is used first so the shot
        // can end it.
        duck.GetComponent<EnemyHealth>().Hurt(95, Vector3.forward);
        Press(Key.F);
        Use();
        Assert.Equal(-5, Hp(duck));
        Assert.False(duck.gameObject.activeInHierarchy);
        Assert.Equal(0, Drops);
        // After the shot the range is back to 10, no valuable has dropped, and the HUD shows
        // 03:00.
        Assert.Equal(10f, gun.gunRange);
        Assert.Contains("03:00", Hud);
    }

    // A 10-damage sword swing and a 10-damage gun shot that kills; kills by the support's gun drop no valuable.
    [Theory]
    [InlineData((int)Role.Tank, 8, 8, 1)]
    [InlineData((int)Role.Healer, 8, 10, 1)]
    [InlineData((int)Role.Melee, 44, 4, 1)]
    [InlineData((int)Role.Caster, 6, 6, 1)]
    [InlineData((int)Role.RangedSupport, 10, 10, 0)]
    public void WeaponDamageFollowsTheAttackersRole(int role, int sword, int gun, int drops)
    {
        PlayAs((Role)role);
        var near = World.AddEnemy("EnemyDuck", new Vector3(0f, 0f, 2f));
        var blade = InHand("ItemMelee");
        Frames(3);
        Use();
        // The duck starts at 100, so the sword's damage is 100 - hp.
        Assert.Equal(100 - sword, Hp(near));

        Object.Destroy(blade.gameObject);
        Object.Destroy(near.transform.parent.gameObject);
        var far = World.AddEnemy("EnemyDuck", new Vector3(0f, 0f, 6f));
        InHand("ItemGun");
        Frames(3);
        // 97 damage leaves 3, so any gun hit kills. Drops is 1 except when the support's gun makes
        // the kill.
        far.GetComponent<EnemyHealth>().Hurt(97, Vector3.forward);
        Use();
        Assert.Equal(3 - gun, Hp(far));
        Assert.False(far.gameObject.activeInHierarchy);
        Assert.Equal(drops, Drops);
    }

    [Fact]
    public void MonsterHitOnAPlayerBehindTheBarrierStrikesTheWall()
    {
        World.Plugin.Config.Bind("Balance", "BarrierMaxHP", 300f).Value = 150f;
        PlayAs(Role.RangedSupport);
        World.Move(World.Local, new Vector3(0f, 0f, 17f));
        Press(Key.R);
        var duck = World.AddEnemy("EnemyDuck", new Vector3(0f, 0f, 21f));
        // Turning the duck 180° about y makes it face -z, toward the player at z = 17.
        duck.transform.parent.rotation = Quaternion.Euler(0f, 180f, 0f);
        Frames(2);
        var strike = duck.GetComponentInChildren<HurtCollider>();
        // PlayerHurt is private, so it is invoked by reflection to aim the strike at the local
        // player. The barrier takes the hit and drops to 148, while the player's health stays 100.
        AccessTools.Method(typeof(HurtCollider), "PlayerHurt").Invoke(strike, new object[] { World.Local });
        Frames(2);
        Assert.Equal(100, Health(World.Local));
        Assert.Contains("148 체력", Hud);
    }
}

public class SkillAudioVolumeTests : PluginTest
{
    public SkillAudioVolumeTests() : base(multiplayer: true)
    {
    }

    /// <summary>
    /// Volumes of every skill audio source, sorted so the check does not depend on creation order.
    /// </summary>
    static float[] Cues => Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)
        .Where(source => source.name == "Class skill audio").Select(source => source.volume).OrderBy(v => v).ToArray();

    /// <summary>
    /// Delivers a class-effect from actor 1, the master, with the effect kind and the owner's actor
    /// number.
    /// </summary>
    static void Effect(int kind, int owner) => PhotonHost.Deliver(1, 173, new object[]
        { "local.repoclassmod.v3", "class-effect", kind, Vector3.zero, Vector3.zero, "Level - level/1", -1f, owner });

    [Fact]
    public void CuesFollowOwnAndOtherVolumesAndHalveTheDash()
    {
        World.Plugin.Config.Bind("Audio", "내 스킬 효과음 음량", 100f).Value = 80f;
        var others = World.Plugin.Config.Bind("Audio", "다른 플레이어 스킬 효과음 음량", 100f);
        others.Value = 50f;
        World.JoinRoom(asMaster: false);
        World.SetLevel("level", 1);
        Frames(2);
        int me = PhotonNetwork.LocalPlayer.ActorNumber;
        Effect(0, 1);
        Effect(0, me);
        Effect(12, 1);
        Effect(13, me);
        Frames();
        // Own volume is 80 % and others' 50 %. Other kind 0 gives .5, own kind 0 gives .8, other
        // kind 12 gives .25 and own kind 13 gives .4; the last two are halved.
        Assert.Equal(new[] { .25f, .4f, .5f, .8f }, Cues);
        // Lowering others' volume to 20 % updates cues already playing by the next frame, to .2
        // and .1.
        others.Value = 20f;
        Frames();
        Assert.Equal(new[] { .1f, .2f, .4f, .8f }, Cues);
    }
}
