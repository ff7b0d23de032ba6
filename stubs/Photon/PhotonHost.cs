// Host-facing controls of the Photon stand-in (not part of PUN): the example host and tests join
// or leave a room, play the other players (join, leave, master switch, their events, as the server
// would deliver them) and read what this client sent.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace Photon.Pun
{
    public static class PhotonHost
    {
        public static readonly List<SentEvent> SentEvents = new();
        public static readonly List<SentRpc> SentRpcs = new();

        // The local player joins a new room as its master (actor 1), or as actor 2 under a master
        // played by the host (actor 1).
        public static Room JoinRoom(bool asMaster = true)
        {
            var room = new Room();
            PhotonNetwork.CurrentRoom = room;
            if (!asMaster) Add(room);
            Player local = PhotonNetwork.LocalPlayer;
            local.ActorNumber = room.NextActor++;
            room.Players[local.ActorNumber] = local;
            room.MasterClientId = asMaster ? local.ActorNumber : 1;
            return room;
        }

        public static void LeaveRoom()
        {
            PhotonNetwork.CurrentRoom = null;
            PhotonNetwork.LocalPlayer.ActorNumber = -1;
        }

        public static Player AddPlayer()
        {
            Player player = Add(PhotonNetwork.CurrentRoom);
            PhotonNetwork.Notify<IInRoomCallbacks>(target => target.OnPlayerEnteredRoom(player));
            return player;
        }

        // An inactive player keeps its place in the room. A leaving master is followed by the
        // active player with the lowest actor number.
        public static void RemovePlayer(int actorNumber, bool becomeInactive = false)
        {
            Room room = PhotonNetwork.CurrentRoom;
            Player player = room.Players[actorNumber];
            if (becomeInactive) player.IsInactive = true;
            else room.Players.Remove(actorNumber);
            PhotonNetwork.Notify<IInRoomCallbacks>(target => target.OnPlayerLeftRoom(player));
            if (room.MasterClientId == actorNumber)
                SwitchMaster(room.Players.Values.Where(p => !p.IsInactive).Min(p => p.ActorNumber));
        }

        public static void SwitchMaster(int actorNumber)
        {
            Room room = PhotonNetwork.CurrentRoom;
            room.MasterClientId = actorNumber;
            Player master = room.GetPlayer(actorNumber);
            PhotonNetwork.Notify<IInRoomCallbacks>(target => target.OnMasterClientSwitched(master));
        }

        // An event from the given actor reaches this client's OnEvent targets.
        public static void Deliver(int sender, byte code, object content)
        {
            var photonEvent = new EventData { Code = code, Sender = sender, CustomData = content };
            PhotonNetwork.Notify<IOnEventCallback>(target => target.OnEvent(photonEvent));
        }

        // An RPC that the given actor called on a view reaches this client.
        public static void DeliverRpc(int sender, PhotonView view, string method, params object[] parameters) =>
            view.Receive(method, parameters, PhotonNetwork.CurrentRoom.GetPlayer(sender));

        private static Player Add(Room room)
        {
            var player = new Player(room.NextActor++);
            room.Players[player.ActorNumber] = player;
            return player;
        }
    }

    public sealed record SentEvent(byte Code, object Content, RaiseEventOptions Options, SendOptions SendOptions);

    public sealed record SentRpc(PhotonView View, string Method, RpcTarget Target, object[] Parameters);
}
