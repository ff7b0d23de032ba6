// Stand-in for Photon PUN/Realtime (network host): skeleton of the types this plug-in names.

namespace ExitGames.Client.Photon
{
    public class EventData { }
    public class Hashtable { }
}

namespace ExitGames.Client.Photon.StructWrapping
{
}

namespace Photon.Pun
{
    public struct PhotonMessageInfo { }
    public class PhotonView { }
    public class PhotonNetwork { }
}

namespace Photon.Realtime
{
    public interface IInRoomCallbacks { }
    public interface IOnEventCallback { }
    public class Player { }
    public enum ReceiverGroup { }
    public class Room { }
}
