// Stand-in for the host game's EnemyDuck (global namespace): a harmless-looking duck that turns into a lunging biter once annoyed.
using Photon.Pun;
using UnityEngine;

public class EnemyDuck : MonoBehaviour
{
    // 13 and 14 are the two chase states.
    public enum State
    {
        Idle, Vision, Noticed, Investigate, Chase, LookUnder, Jumpscare, PlungerStart, Plunge, PlungeEnd, Stunned, Despawn,
        ChaseNavmesh = 13, ChaseTowards
    }

    const float LungeRange = 3f, LungeSpeed = 4f;

    public Enemy enemy;
    public State currentState;
    private PlayerAvatar playerTarget;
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
        if (currentState is State.ChaseNavmesh or State.ChaseTowards && !playerTarget) { UpdateState(State.Idle); return; }
        if (currentState == State.ChaseNavmesh) StateChaseNavmesh();
        else if (currentState == State.ChaseTowards) StateChaseTowards();
        if (currentState is State.ChaseNavmesh or State.ChaseTowards) RotationLogic();
    }

    private void UpdateState(State _state)
    {
        if (currentState == _state) return;
        currentState = _state;
        stateImpulse = true;
    }

    private void UpdatePlayerTargetRPC(int _playerID, PhotonMessageInfo _info) => playerTarget = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID);

    // Walks toward the target until it is close enough to lunge.
    private void StateChaseNavmesh()
    {
        if (Vector3.Distance(transform.position, playerTarget.transform.position) <= LungeRange) UpdateState(State.ChaseTowards);
    }

    // Lunges straight at the target.
    private void StateChaseTowards()
    {
        Vector3 step = (playerTarget.transform.position - transform.position).normalized * (LungeSpeed * Time.deltaTime);
        transform.position = transform.position + step;
        if (Vector3.Distance(transform.position, playerTarget.transform.position) > LungeRange * 2f) UpdateState(State.ChaseNavmesh);
    }

    private void RotationLogic()
    {
        Vector3 look = playerTarget.transform.position - transform.position;
        look.y = 0f;
        if (look != Vector3.zero) transform.rotation = Quaternion.LookRotation(look);
    }
}
