// Stand-in for Photon.Realtime.IOnEventCallback and IInRoomCallbacks (Photon network host): the
// callbacks PhotonNetwork calls on its registered targets.
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }
}
