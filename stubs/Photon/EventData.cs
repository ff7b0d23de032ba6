// Stand-in for ExitGames.Client.Photon.EventData and SendOptions (Photon network host): a received
// event (code, sending actor, content) and the delivery mode of a sent one.
namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public int Sender { get; internal set; }
        public object CustomData { get; internal set; }
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new() { Reliability = true };

        public bool Reliability;
    }
}
