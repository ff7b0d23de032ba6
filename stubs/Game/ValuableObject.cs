// Stand-in for the host game's ValuableObject (global namespace): a valuable's dollar value, set
// once by the master (from its starting value) and lowered by hard hits and by whoever the master tells.
using Photon.Pun;
using UnityEngine;

public class ValuableObject : MonoBehaviour
{
    public float dollarValueOriginal = 1000f;
    PhotonView photonView;
    float dollarValueCurrent;
    bool dollarValueSet;

    void Awake() => photonView = GetComponent<PhotonView>();

    // The master sets the value for everyone.
    void Start()
    {
        if (dollarValueSet || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (GameManager.Multiplayer()) photonView.RPC(nameof(DollarValueSetRPC), RpcTarget.All, dollarValueOriginal);
        else DollarValueSetRPC(dollarValueOriginal, default);
    }

    public void DollarValueSetRPC(float value, PhotonMessageInfo info)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        dollarValueCurrent = value;
        dollarValueSet = true;
    }

    // A hard hit knocks off the given share of the original value; at nothing left the valuable breaks.
    internal void ImpactBreak(float share)
    {
        if (!dollarValueSet || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        float value = Mathf.Max(0f, dollarValueCurrent - dollarValueOriginal * share);
        if (GameManager.Multiplayer()) photonView.RPC(nameof(DollarValueSetRPC), RpcTarget.All, value);
        else DollarValueSetRPC(value, default);
        if (value <= 0f && TryGetComponent(out PhysGrabObject item)) item.DestroyPhysGrabObject();
    }
}
