// Stand-in for Photon.Pun.PhotonNetwork (Photon network host): one local client, in no room or in
// one room. RaiseEvent records every event it sends (PhotonHost.SentEvents) and delivers it to
// this client's own OnEvent targets at once when the receivers include the local player.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        private static readonly List<object> callbackTargets = new();

        // Actor number -1 until the host joins a room.
        public static Player LocalPlayer { get; } = new(-1);
        public static Room CurrentRoom { get; internal set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        // The shared clock, in seconds: the engine's unscaled time.
        public static double Time => UnityEngine.Time.unscaledTimeAsDouble;

        public static void AddCallbackTarget(object target)
        {
            if (!callbackTargets.Contains(target)) callbackTargets.Add(target);
        }

        public static void RemoveCallbackTarget(object target) => callbackTargets.Remove(target);

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            PhotonHost.SentEvents.Add(new SentEvent(eventCode, eventContent, raiseEventOptions, sendOptions));
            bool toLocal = raiseEventOptions.TargetActors != null
                ? Array.IndexOf(raiseEventOptions.TargetActors, LocalPlayer.ActorNumber) >= 0
                : raiseEventOptions.Receivers == ReceiverGroup.All
                    || raiseEventOptions.Receivers == ReceiverGroup.MasterClient && IsMasterClient;
            if (toLocal) PhotonHost.Deliver(LocalPlayer.ActorNumber, eventCode, eventContent);
            return true;
        }

        internal static void Notify<T>(Action<T> call)
        {
            foreach (object target in callbackTargets.ToArray())
                if (target is T callbacks) call(callbacks);
        }
    }
}
