/*
 * Drives the class-role roster through a simulated Photon room and checks the room's roster
 * snapshot, the host's replies and the HUD text. Requests go in as event 173 payloads whose first
 * element is the protocol string. The host answers with two-element status events or four-element
 * swap offers sent to one actor, which Told and OfferTo pick out by target and content length. A
 * snapshot reads as ten slots, five role owners then five change levels, or as -1 followed by
 * actor, role and level triples once a role has several owners. Each delivery, click or property
 * change is followed by frames so the plugin handles it before the asserts.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace RepoClassMod.Tests;

public class RosterJobTests : PluginTest
{
    /// <summary>
    /// Every payload starts with Protocol, and the host and client both drop payloads with another
    /// prefix. RosterKey and Duplicates are the room property keys that clients read the roster and
    /// the duplicate-role setting from.
    /// </summary>
    const string Protocol = "local.repoclassmod.v3", RosterKey = "local.repoclassmod.roster.v2", Duplicates = "local.repoclassmod.allowDuplicateRoles.v1";

    public RosterJobTests() : base(multiplayer: true)
    {
    }

    /// <summary>
    /// Prepends Protocol and delivers the rest as event 173 from the given actor, then runs one
    /// frame. For example, From(2, (int)Role.Healer, 0) sends { Protocol, 1, 0 }, which asks for
    /// Healer at level 0.
    /// </summary>
    static void From(int actor, params object[] data)
    {
        PhotonHost.Deliver(actor, 173, new object[] { Protocol }.Concat(data).ToArray());
        Frames();
    }

    // The last status text the host sent to the actor.
    static string Told(int actor) => PhotonHost.SentEvents
        .Where(sent => sent.Options.TargetActors?.SequenceEqual(new[] { actor }) == true && sent.Content is object[] { Length: 2 })
        .Select(sent => ((object[])sent.Content)[1] as string).LastOrDefault();

    /// <summary>
    /// Swap offers are the four-element events sent to one actor. Element 1 is the offer id that
    /// the receiver echoes back with true to accept, and LastOrDefault gives null when no offer was
    /// sent.
    /// </summary>
    static string OfferTo(int actor) => PhotonHost.SentEvents
        .Where(sent => sent.Options.TargetActors?.SequenceEqual(new[] { actor }) == true && sent.Content is object[] { Length: 4 })
        .Select(sent => ((object[])sent.Content)[1] as string).LastOrDefault();

    /// <summary>
    /// Writes a room property the way a master's update reaches a client, then runs a frame so the
    /// plugin reacts.
    /// </summary>
    static void SetRoom(string key, object value)
    {
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { key, value } });
        Frames();
    }

    /// <summary>
    /// The value the master published, which can differ from the local config, as the client test
    /// shows.
    /// </summary>
    static object SharedDuplicates => PhotonNetwork.CurrentRoom.CustomProperties[Duplicates];

    /// <summary>
    /// Turns on duplicate roles in the local plugin config under General; the host republishes the
    /// setting to the room after a frame.
    /// </summary>
    void AllowDuplicatesInConfig() => World.Plugin.Config.Bind("General", "직업 중복 허용", false).Value = true;

    /// <summary>
    /// IMGUI rects measure y from the top of the screen, while the Input System measures the mouse
    /// from the bottom, so y is flipped against Screen.height. Press and release each get a frame
    /// so the GUI sees a separate down and up.
    /// </summary>
    static void Click(Vector2 point)
    {
        Mouse.current.position = new Vector2(point.x, Screen.height - point.y);
        Mouse.current.leftButton.Press();
        Frames();
        Mouse.current.leftButton.Release();
        Frames();
    }

    /// <summary>
    /// Centre of the first GUI call drawn with exactly this text; First throws if no such label was
    /// drawn.
    /// </summary>
    static Vector2 Where(string text) => GUI.Drawn.First(call => call.Text == text).Rect.center;

    // The local host is Tank, actor 2 Healer and actor 3 Melee; then the shop after the given level.
    void HostAtShop(int completed)
    {
        // As master the local player is actor 1, and the two added players become actors 2 and 3.
        // The slots then read 1, 2, 3 for Tank (0), Healer (1) and Melee (2), with no stamps.
        World.JoinRoom(asMaster: true);
        World.AddPlayer(new Vector3(2f, 0f, 2f));
        World.AddPlayer(new Vector3(-2f, 0f, 2f));
        Frames();
        PickInLobby(Role.Tank);
        From(2, (int)Role.Healer, 0);
        From(3, (int)Role.Melee, 0);
        World.SetLevel("shop", completed);
        Frames(2);
    }

    [Fact]
    public void LobbyMenuTilesPickWithTheMouse()
    {
        World.JoinRoom(asMaster: true);
        World.AddPlayer(new Vector3(2f, 0f, 2f));
        World.SetLevel("lobbymenu", 0);
        World.OpenMenu(MenuPageIndex.Lobby);
        Frames(2);
        // Tile positions are read once from the labels drawn in the lobby menu, before any click.
        Vector2 tank = Where("탱커"), healer = Where("힐러"), caster = Where("캐스터"), confirm = Where("선택 확정");
        // Actor 2 takes Tank first, so the host's Tank tile plus confirm leaves the host
        // unassigned: slot 0 holds 2 and no other slot is set.
        From(2, (int)Role.Tank, 0);
        Click(tank);
        Click(confirm);
        Assert.Equal(new[] { 2, 0, 0, 0, 0, 0, 0, 0, 0, 0 }, RoomRoster);
        Click(healer);
        Click(confirm);
        Assert.Equal(new[] { 2, 1, 0, 0, 0, 0, 0, 0, 0, 0 }, RoomRoster);
        Assert.Contains("내 직업 · 힐러", Hud);
        // Picking Caster while holding Healer moves the host: Healer's slot is freed to 0 and
        // Caster's slot (3) becomes 1.
        Click(caster);
        Click(confirm);
        Assert.Equal(new[] { 2, 0, 0, 1, 0, 0, 0, 0, 0, 0 }, RoomRoster);
        Assert.Contains("직업 변경 완료 · 캐스터", Hud);
        // With the escape menu opened on top, the picker is no longer drawn, clicks change nothing
        // and the roster keeps the host on Caster.
        World.OpenMenu(MenuPageIndex.Escape, onTop: true);
        Frames(2);
        Click(healer);
        Click(confirm);
        Assert.DoesNotContain("직업 선택", Hud);
        Assert.Equal(new[] { 2, 0, 0, 1, 0, 0, 0, 0, 0, 0 }, RoomRoster);
    }

    [Fact]
    public void RandomPickTakesOnlyAFreeRole()
    {
        World.JoinRoom(asMaster: true);
        for (int i = 0; i < 5; i++) World.AddPlayer(new Vector3(i, 0f, 2f));
        Frames();
        // Actors 2 to 5 take roles 0 to 3 (actor - 2), which leaves only slot 4 free.
        for (int actor = 2; actor <= 5; actor++) From(actor, actor - 2, 0);
        // Role value 5 is the random pick; with one role free it can only land on slot 4.
        PickInLobby((Role)5);
        Assert.Equal(new[] { 2, 3, 4, 5, 1, 0, 0, 0, 0, 0 }, RoomRoster);
        // Actor 6 asks for a random role with all five taken and is told none are left.
        From(6, 5, 0);
        Assert.Equal("남은 직업 없음", Told(6));
    }

    [Fact]
    public void ShopAllowsOneChangePerChangeLevel()
    {
        // Level 4 is not a change level, so the host's pick and actor 2's request are both refused
        // and the roster keeps 1, 2, 3.
        HostAtShop(4);
        PickInLobby(Role.Caster);
        From(2, (int)Role.Caster, 4);
        Assert.Equal("이 위치에서는 직업 선택 불가", Told(2));
        Assert.Equal(new[] { 1, 2, 3, 0, 0, 0, 0, 0, 0, 0 }, RoomRoster);
        World.SetLevel("shop", 3);
        Frames(2);
        // At level 3 the host moves from Tank to Caster, and Caster's level slot (8) is stamped
        // with 3.
        PickInLobby(Role.Caster);
        Assert.Contains("직업 변경 완료 · 캐스터", Hud);
        // A second host change at the same level is refused, so Tank stays free for actor 2.
        PickInLobby(Role.Tank);
        From(2, (int)Role.Tank, 3);
        // Actor 2 has already changed once at level 3, so its next request is refused with the
        // change-limit text.
        From(2, (int)Role.RangedSupport, 3);
        Assert.Equal("이번 상점에서 직업 변경 횟수 소진", Told(2));
        // A request naming level 2 while the shop is at level 3 gets the same refusal as a
        // non-change level.
        From(3, (int)Role.RangedSupport, 2);
        Assert.Equal("이 위치에서는 직업 선택 불가", Told(3));
        // Final owners are Tank actor 2, Healer free, Melee actor 3 and Caster the host; Tank and
        // Caster are stamped with 3.
        Assert.Equal(new[] { 2, 0, 3, 1, 0, 3, 0, 0, 3, 0 }, RoomRoster);
        // Returning to the lobby keeps the owners but clears every change stamp.
        World.SetLevel("lobby", 0);
        Frames(2);
        Assert.Equal(new[] { 2, 0, 3, 1, 0, 0, 0, 0, 0, 0 }, RoomRoster);
    }

    [Fact]
    public void SwapOfferToTheHostIsAnsweredWithKeys()
    {
        // Actor 2 (Healer) asks for the host's Tank. Instead of a refusal, the host gets a swap
        // offer and actor 2 is told it was sent.
        HostAtShop(1);
        From(2, (int)Role.Tank, 1);
        Assert.Equal("교환 요청 전송 완료", Told(2));
        Assert.Contains("받은 교환 요청", Hud);
        // F4 accepts on the host: Tank and Healer swap, and both get stamp 1.
        Press(Key.F4);
        Assert.Equal(new[] { 2, 1, 3, 0, 0, 1, 1, 0, 0, 0 }, RoomRoster);
        Assert.Equal("직업 교환 완료", Told(2));
        Assert.Contains("직업 교환 완료", Hud);
        // After that swap at level 1, actor 3's request for the host's new role is refused instead
        // of offered.
        From(3, (int)Role.Healer, 1);
        Assert.Equal("다른 플레이어에게 배정된 직업", Told(3));

        World.SetLevel("shop", 2);
        Frames(2);
        From(3, (int)Role.Healer, 2);
        // F9 declines the offer; actor 3 is told it was rejected and nothing moves.
        Press(Key.F9);
        Assert.Equal("교환 요청 거절", Told(3));
        From(3, (int)Role.Healer, 2);
        // After 31 s the second offer is gone from the HUD. A late F4 neither accepts it nor
        // reports it as expired, and the roster still shows only the level 1 swap.
        Wait(31f);
        Assert.DoesNotContain("받은 교환 요청", Hud);
        Press(Key.F4);
        Assert.DoesNotContain("교환 요청 만료", Hud);
        Assert.Equal(new[] { 2, 1, 3, 0, 0, 1, 1, 0, 0, 0 }, RoomRoster);
    }

    [Fact]
    public void SwapOfferToAnotherPlayerIsAnsweredByItsEvent()
    {
        HostAtShop(1);
        // Actor 2 (Healer) asks for Melee, which actor 3 owns, so the host forwards an offer with
        // a fresh id to actor 3.
        From(2, (int)Role.Melee, 1);
        string id = OfferTo(3);
        // The offer carries the role actor 3 would receive (Healer) and the level.
        Assert.Equal(new object[] { Protocol, id, (int)Role.Healer, 1 }, PhotonHost.SentEvents[^2].Content);
        // The host's own pick of Melee is refused while actor 3 still owns it.
        PickInLobby(Role.Melee);
        Assert.Contains("다른 플레이어에게 배정된 직업", Hud);
        // Only the receiver can accept. Actor 2 answering its own offer and actor 3 answering an
        // unknown id each get the expired text.
        From(2, id, true);
        Assert.Equal("교환 요청 만료", Told(2));
        From(3, "other", true);
        Assert.Equal("교환 요청 만료", Told(3));
        // Actor 3's acceptance swaps Melee and Healer between actors 2 and 3, stamps both at 1 and
        // tells each side.
        From(3, id, true);
        Assert.Equal(new[] { 1, 3, 2, 0, 0, 0, 1, 1, 0, 0 }, RoomRoster);
        Assert.Equal("직업 교환 완료", Told(2));
        Assert.Equal("직업 교환 완료", Told(3));

        World.SetLevel("shop", 2);
        Frames(2);
        From(2, (int)Role.Healer, 2);
        // Each offer gets a new id. This one is answered only after 31 s, so it has expired and
        // the roster is unchanged.
        string late = OfferTo(3);
        Assert.NotEqual(id, late);
        Wait(31f);
        From(3, late, true);
        Assert.Equal("교환 요청 만료", Told(3));
        Assert.Equal(new[] { 1, 3, 2, 0, 0, 0, 1, 1, 0, 0 }, RoomRoster);
    }

    [Fact]
    public void HostFreesDepartedRolesAndSharesDuplicateSetting()
    {
        World.JoinRoom(asMaster: true);
        World.AddPlayer(new Vector3(2f, 0f, 2f));
        World.AddPlayer(new Vector3(-2f, 0f, 2f));
        Frames();
        // The host has published its config default, false, before any pick.
        Assert.Equal(false, SharedDuplicates);
        PickInLobby(Role.Tank);
        From(2, (int)Role.Tank, 0);
        Assert.Equal("다른 플레이어에게 배정된 직업", Told(2));
        // Turning the setting on in config reaches the room property after a frame, and actor 2
        // can then share Tank with the host.
        AllowDuplicatesInConfig();
        Frames();
        Assert.Equal(true, SharedDuplicates);
        From(2, (int)Role.Tank, 0);
        From(3, (int)Role.Healer, 0);
        // With Tank held twice, the snapshot switches to the extended form: -1, then actor, role,
        // level triples for host Tank, actor 2 Tank and actor 3 Healer.
        Assert.Equal(new[] { -1, 1, 0, 0, 2, 0, 0, 3, 1, 0 }, RoomRoster);
        // Dropping actor 2 leaves one owner per role, so the snapshot returns to ten slots with
        // actor 3 on Healer.
        World.RemovePlayer(2);
        Frames();
        Assert.Equal(new[] { 1, 3, 0, 0, 0, 0, 0, 0, 0, 0 }, RoomRoster);
        // A player who goes inactive instead of leaving is freed the same way.
        PhotonHost.RemovePlayer(3, becomeInactive: true);
        Frames();
        Assert.Equal(new[] { 1, 0, 0, 0, 0, 0, 0, 0, 0, 0 }, RoomRoster);
    }

    [Fact]
    public void ClientFollowsRoomRosterAndNewMasterFreesDeparted()
    {
        World.JoinRoom(asMaster: false);
        World.AddPlayer(new Vector3(-2f, 0f, 2f));
        // The local config allows duplicates, but as a non-master the HUD follows the room
        // property instead.
        AllowDuplicatesInConfig();
        Frames();
        SetRoom(RosterKey, new[] { 1, 0, 3, 0, 0, 0, 0, 0, 0, 0 });
        SetRoom(Duplicates, false);
        Assert.Contains("배정됨", Hud);
        SetRoom(Duplicates, true);
        Assert.Contains("중복 가능", Hud);
        SetRoom(Duplicates, false);
        // Once the roster shows actor 2 on Healer, the HUD shows Healer and the 후보 변경 text is
        // absent.
        SetRoom(RosterKey, new[] { 1, 2, 3, 0, 0, 0, 0, 0, 0, 0 });
        Assert.Contains("힐러", Hud);
        Assert.DoesNotContain("후보 변경", Hud);
        // When master actor 1 leaves, the local client becomes master. It clears actor 1's slot
        // and publishes its own config value, true, as the duplicate setting.
        World.RemovePlayer(1);
        Frames();
        Assert.Equal(new[] { 0, 2, 3, 0, 0, 0, 0, 0, 0, 0 }, RoomRoster);
        Assert.Equal(true, SharedDuplicates);
    }

    [Fact]
    public void HostRunsOnlyWellFormedRequestsFromPresentPlayers()
    {
        World.JoinRoom(asMaster: true);
        World.AddPlayer(new Vector3(2f, 0f, 2f));
        Frames();
        // Each of these is dropped: an older protocol prefix, event code 172, a bare string, a
        // string role, an extra element, a missing level, and actor 9, who is not in the room.
        PhotonHost.Deliver(2, 173, new object[] { "local.repoclassmod.v2", 0, 0 });
        PhotonHost.Deliver(2, 172, new object[] { Protocol, 0, 0 });
        PhotonHost.Deliver(2, 173, Protocol);
        From(2, "0", 0);
        From(2, 0, 0, 0);
        From(2, 0);
        From(9, 0, 0);
        // None of them created a roster or sent a reply to a single actor.
        Assert.Null(RoomRoster);
        Assert.DoesNotContain(PhotonHost.SentEvents, sent => sent.Options.TargetActors != null);
        // The same request, well formed, makes actor 2 Tank.
        From(2, 0, 0);
        Assert.Equal(new[] { 2, 0, 0, 0, 0, 0, 0, 0, 0, 0 }, RoomRoster);

        World.SetLevel("level", 1);
        Frames(2);
        const string stamp = "Level - level/1";
        // Combat requests carry the sender's stamina third and end with the current level's stamp.
        // NaN or 500 stamina, a shop stamp, an int in place of the float, or a missing stamp are
        // each dropped without a combat-state.
        From(2, "combat", "skill", float.NaN, 0, Vector3.zero, 0f, stamp);
        From(2, "combat", "skill", 500f, 0, Vector3.zero, 0f, stamp);
        From(2, "combat", "skill", 40f, 0, Vector3.zero, 0f, "Level - shop/1");
        From(2, "combat", "skill", 40, 0, Vector3.zero, 0f, stamp);
        From(2, "combat", "skill", 40f, 0, Vector3.zero, 0f);
        Assert.Empty(Sent("combat-state"));
        // A valid request with stamina 2 is refused, and actor 2 is told the guard needs 3.
        From(2, "combat", "skill", 2f, 0, Vector3.zero, 0f, stamp);
        Assert.Equal("방어 태세에 스테미나 3 필요", Told(2));
        // With 40 stamina exactly one combat-state goes out, with element 4 true as the guard
        // rises.
        From(2, "combat", "skill", 40f, 0, Vector3.zero, 0f, stamp);
        Assert.Equal(true, Assert.Single(Sent("combat-state"))[4]);
    }

    [Fact]
    public void ClientFollowsOnlyTheMaster()
    {
        World.JoinRoom(asMaster: false);
        World.AddPlayer(new Vector3(-2f, 0f, 2f));
        World.SetLevel("level", 1);
        Frames(2);
        const string stamp = "Level - level/1";
        // As a client, combat effects count only when they come from the master, carry the
        // protocol prefix and have the current level's stamp; these three leave stamina at 40.
        PhotonHost.Deliver(1, 173, new object[] { "local.repoclassmod.v2", "combat-effect", "energy", 10f, Vector3.zero, stamp });
        From(3, "combat-effect", "energy", 10f, Vector3.zero, stamp);
        From(1, "combat-effect", "energy", 10f, Vector3.zero, "Level - shop/1");
        Assert.Equal(40f, Stamina);
        // The master's energy effect takes 10, which leaves stamina between 30 and 31 at the
        // check.
        From(1, "combat-effect", "energy", 10f, Vector3.zero, stamp);
        Assert.InRange(Stamina, 30f, 31f);
        // Even with actor 3 on Tank in the room roster, a client does not act on its combat
        // request.
        SetRoom(RosterKey, new[] { 3, 0, 0, 0, 0, 0, 0, 0, 0, 0 });
        From(3, "combat", "skill", 40f, 0, Vector3.zero, 0f, stamp);
        Assert.Empty(Sent("combat-state"));

        World.SetLevel("shop", 1);
        Frames(2);
        // Cleared so the checks below can assert that nothing at all is sent.
        PhotonHost.SentEvents.Clear();
        // In the shop, these all go unanswered and unshown: status text and offers from a
        // non-master, master offers naming the wrong level or role 7, and a role request sent to a
        // client.
        From(3, "status from a player");
        From(3, "id", (int)Role.Healer, 1);
        From(1, "id", (int)Role.Healer, 2);
        From(1, "id", 7, 1);
        From(3, (int)Role.Tank, 1);
        Assert.DoesNotContain("status from a player", Hud);
        Assert.DoesNotContain("받은 교환 요청", Hud);
        Assert.Empty(PhotonHost.SentEvents);
        From(1, "status from the host");
        Assert.Contains("status from the host", Hud);
        // A master offer at the current level shows up, and F4 answers it with { Protocol, id,
        // true } to the master client only.
        From(1, "id", (int)Role.Healer, 1);
        Assert.Contains("받은 교환 요청", Hud);
        Press(Key.F4);
        var answer = Assert.Single(PhotonHost.SentEvents);
        Assert.Equal(new object[] { Protocol, "id", true }, answer.Content);
        Assert.Equal(Photon.Realtime.ReceiverGroup.MasterClient, answer.Options.Receivers);
    }
}

public class SoloRosterJobTests : PluginTest
{
    [Fact]
    public void SoloPicksOnceInTheTruck()
    {
        // Without a room, the 후보 변경 text shows in the shop at level 4.
        World.SetLevel("shop", 4);
        Frames(2);
        Assert.Contains("후보 변경", Hud);
        World.SetLevel("level", 1);
        Frames(2);
        // After F7 at level 1 that text is gone.
        Press(Key.F7);
        Assert.DoesNotContain("후보 변경", Hud);
        World.Move(World.Local, new Vector3(0f, 0f, -20f));
        Frames(2);
        // At z = -20 the first pick goes through, and the later Tank pick leaves Melee in place.
        PickInLobby(Role.Melee);
        Assert.Contains("직업 배정  /  근딜", Hud);
        PickInLobby(Role.Tank);
        Assert.Contains("직업 배정  /  근딜", Hud);
        // Solo picks stay local: there is no room roster and no event is sent.
        Assert.Null(RoomRoster);
        Assert.Empty(PhotonHost.SentEvents);
    }
}
