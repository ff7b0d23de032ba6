using Photon.Pun;
using UnityEngine.InputSystem;
using Xunit;

namespace RepoClassMod.Tests;

public class RolePickTests : PluginTest
{
    public RolePickTests() : base(multiplayer: true)
    {
    }

    [Fact]
    public void HostPicksInLobbyAndPublishesRoster()
    {
        World.JoinRoom(asMaster: true);
        Frames();
        PickInLobby(Role.Caster);
        // The entry at the role's index holds the actor: Caster is index 3 and the host is actor
        // 1.
        Assert.Equal(new[] { 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 }, RoomRoster);
    }

    [Fact]
    public void ClientSendsItsPickToTheHost()
    {
        World.JoinRoom(asMaster: false);
        Frames();
        Press(Key.F6);
        Press(Key.F7);
        // A client sends its pick only to the master and never writes the room roster.
        var pick = Assert.Single(PhotonHost.SentEvents, sent => sent.Options?.Receivers == Photon.Realtime.ReceiverGroup.MasterClient);
        Assert.Equal("local.repoclassmod.v3", ((object[])pick.Content)[0]);
        Assert.Null(RoomRoster);
    }
}
