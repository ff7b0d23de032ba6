// Stand-in for Photon.Realtime.RaiseEventOptions and ReceiverGroup (Photon network host): who an
// event goes to; target actors, when set, take the place of the receiver group.
namespace Photon.Realtime
{
    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public enum ReceiverGroup
    {
        Others = 0,
        All = 1,
        MasterClient = 2,
    }
}
