// Stand-in for Photon.Realtime.Player (Photon network host): a client in the room, known by its
// actor number; an inactive player has left but keeps its place in the room.
namespace Photon.Realtime
{
    public class Player
    {
        internal Player(int actorNumber) { ActorNumber = actorNumber; }

        public int ActorNumber { get; internal set; }
        public bool IsInactive { get; internal set; }
    }
}
