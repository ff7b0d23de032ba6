// Stand-in for the host game's EnemyHidden (global namespace): an unseen monster that sneaks up on a player, picks them up and carries them off.
using Photon.Pun;
using UnityEngine;

public class EnemyHidden : MonoBehaviour
{
    // 9 to 12 are the carry: pickup, move, release and the wait after it.
    public enum State { Idle, Spotted, PlayerNotice, PlayerGoTo, PlayerPickup = 9, PlayerMove, PlayerRelease, PlayerReleaseWait }

    const float PickupRange = 1.5f, CarryTime = 3f;

    public State currentState;
    private Enemy enemy;
    private PlayerAvatar playerTarget;
    private PhotonView photonView;
    private float stateTimer;

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        photonView = GetComponent<PhotonView>();
    }

    void Update()
    {
        stateTimer -= Time.deltaTime;
        if (!playerTarget && currentState is State.PlayerNotice or State.PlayerGoTo or State.PlayerPickup or State.PlayerMove)
        {
            UpdateState(State.Idle);
            return;
        }
        if (currentState == State.PlayerNotice) UpdateState(State.PlayerGoTo);
        else if (currentState == State.PlayerGoTo && Vector3.Distance(transform.position, playerTarget.transform.position) <= PickupRange) UpdateState(State.PlayerPickup);
        else if (currentState == State.PlayerPickup)
        {
            PlayerTumbleLogic();
            UpdateState(State.PlayerMove);
        }
        else if (currentState == State.PlayerMove && stateTimer <= 0f) UpdateState(State.PlayerRelease);
        else if (currentState == State.PlayerRelease) UpdateState(State.PlayerReleaseWait);
        else if (currentState == State.PlayerReleaseWait && stateTimer <= 0f) UpdateState(State.Idle);
    }

    void FixedUpdate()
    {
        if (currentState == State.PlayerMove && playerTarget) PlayerPickupTransformLogic();
    }

    private void UpdateState(State _state)
    {
        currentState = _state;
        stateTimer = CarryTime;
    }

    private void UpdatePlayerTargetRPC(int _playerID, PhotonMessageInfo _info)
    {
        playerTarget = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID);
        if (playerTarget && currentState == State.Idle) UpdateState(State.PlayerNotice);
    }

    private void StateDespawn()
    {
        if (enemy && enemy.EnemyParent) enemy.EnemyParent.Despawn();
    }

    // The picked-up player is knocked into their tumble body.
    private void PlayerTumbleLogic()
    {
        PlayerTumble tumble = playerTarget.GetComponentInChildren<PlayerTumble>();
        if (tumble) tumble.TumbleRequest(true, false);
    }

    // While carried, the player is held just in front of the monster.
    private void PlayerPickupTransformLogic() => playerTarget.transform.position = transform.position + transform.forward + Vector3.up;
}
