// Stand-in for Photon.Realtime.Room (Photon network host): the players by actor number, the
// master client and the shared custom properties.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    public class Room
    {
        internal int NextActor = 1;

        public Dictionary<int, Player> Players { get; } = new();
        public Hashtable CustomProperties { get; } = new();
        public int MasterClientId { get; internal set; }

        public Player GetPlayer(int id) => Players.TryGetValue(id, out Player player) ? player : null;

        // As the server would: the properties are merged (a null value deletes its key) and every
        // callback target hears of the change, this client included. Refused once the room is left.
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            if (PhotonNetwork.CurrentRoom != this) return false;
            var changed = new Hashtable();
            foreach (var pair in propertiesToSet)
            {
                if (pair.Value == null) CustomProperties.Remove(pair.Key);
                else CustomProperties[pair.Key] = pair.Value;
                changed[pair.Key] = pair.Value;
            }
            PhotonNetwork.Notify<IInRoomCallbacks>(target => target.OnRoomPropertiesUpdate(changed));
            return true;
        }
    }
}
