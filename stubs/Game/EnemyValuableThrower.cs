// Stand-in for the host game's EnemyValuableThrower (global namespace): a monster that picks up a valuable and throws it at a player.
using Photon.Pun;
using UnityEngine;

public class EnemyValuableThrower : MonoBehaviour
{
    public enum State { Roaming, TargetPlayer, Chase, ValuableScan, ValuableCarry, ValuableReady1, ValuableThrow, ValuableUnable, Deactivate }

    const float ScanRange = 6f, ThrowSpeed = 15f, HoldHeight = 2f;

    public State currentState;
    private Enemy enemy;
    private PlayerAvatar playerTarget;
    private PhysGrabObject valuableTarget;
    private bool stateImpulse;
    private PhotonView photonView;

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        photonView = GetComponent<PhotonView>();
    }

    void Update()
    {
        stateImpulse = false;
        if (!playerTarget && currentState is not (State.Roaming or State.Deactivate))
        {
            valuableTarget = null;
            UpdateState(State.Roaming);
            return;
        }
        if (currentState is State.TargetPlayer or State.Chase) UpdateState(State.ValuableScan);
        else if (currentState == State.ValuableScan)
        {
            foreach (PhysGrabObject item in SemiFunc.PhysGrabObjectGetAllWithinRange(ScanRange, transform.position, false, SemiFunc.LayerMaskGetVisionObstruct(), null))
            {
                valuableTarget = item;
                break;
            }
            UpdateState(valuableTarget ? State.ValuableCarry : State.ValuableUnable);
        }
        else if (currentState == State.ValuableCarry) UpdateState(State.ValuableReady1);
        else if (currentState == State.ValuableReady1) UpdateState(State.ValuableThrow);
        else if (currentState == State.ValuableThrow) Throw();
        else if (currentState is State.ValuableUnable or State.Deactivate) UpdateState(State.Roaming);
    }

    // A carried valuable is held over the monster's head.
    void FixedUpdate()
    {
        if (valuableTarget && currentState is State.ValuableCarry or State.ValuableReady1 or State.ValuableThrow)
            valuableTarget.transform.position = transform.position + Vector3.up * HoldHeight;
    }

    private void UpdateState(State _state)
    {
        currentState = _state;
        stateImpulse = true;
    }

    private void UpdatePlayerTargetRPC(int _playerID, PhotonMessageInfo _info)
    {
        playerTarget = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID);
        if (playerTarget && currentState == State.Roaming) UpdateState(State.Chase);
    }

    // The valuable leaves the monster's hands toward the target.
    private void Throw()
    {
        if (valuableTarget && playerTarget && valuableTarget.rb)
            valuableTarget.rb.linearVelocity = (playerTarget.transform.position - valuableTarget.transform.position).normalized * ThrowSpeed;
        valuableTarget = null;
        UpdateState(State.Roaming);
    }
}
