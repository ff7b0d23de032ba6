// Stand-in for Photon.Pun.PhotonView, PhotonMessageInfo and RpcTarget (Photon network host): a
// networked object's id and owner. RPC records each call (PhotonHost.SentRpcs) and, when the
// target includes the local player, invokes the named method on this GameObject's behaviours,
// with a PhotonMessageInfo appended where the method takes one.
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> views = new();
        private int viewId;

        public int ViewID
        {
            get => viewId;
            set
            {
                if (views.TryGetValue(viewId, out PhotonView known) && ReferenceEquals(known, this)) views.Remove(viewId);
                viewId = value;
                if (value > 0) views[value] = this;
            }
        }

        // 0 for a room object, which the master client controls.
        public int OwnerActorNr { get; set; }

        // Outside a room every view is this client's, as in offline mode.
        public bool IsMine => !PhotonNetwork.InRoom
            || (OwnerActorNr == 0 ? PhotonNetwork.IsMasterClient : OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber);

        public static PhotonView Find(int viewID) => views.TryGetValue(viewID, out PhotonView view) && view ? view : null;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            PhotonHost.SentRpcs.Add(new SentRpc(this, methodName, target, parameters));
            if (target != RpcTarget.Others) Receive(methodName, parameters, PhotonNetwork.LocalPlayer);
        }

        // An RPC from the sender arriving at this client.
        internal void Receive(string methodName, object[] parameters, Player sender)
        {
            object[] withInfo = [.. parameters, new PhotonMessageInfo(sender)];
            bool found = false;
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
                foreach (MethodInfo method in behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name != methodName) continue;
                    ParameterInfo[] taken = method.GetParameters();
                    if (taken.Length == parameters.Length) method.Invoke(behaviour, parameters);
                    else if (taken.Length == withInfo.Length && taken[^1].ParameterType == typeof(PhotonMessageInfo)) method.Invoke(behaviour, withInfo);
                    else continue;
                    found = true;
                }
            if (!found) Console.WriteLine($"[Error  :       PUN] RPC method '{methodName}' not found on the object of PhotonView {viewId}.");
        }
    }

    public struct PhotonMessageInfo
    {
        internal PhotonMessageInfo(Player sender) { Sender = sender; }

        public Player Sender { get; }
    }

    public enum RpcTarget
    {
        All,
        Others,
    }
}
