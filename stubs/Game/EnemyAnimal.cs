// Stand-in for the host game's EnemyAnimal (global namespace): a wild animal that wreaks havoc and charges the player it noticed.
using UnityEngine;

public class EnemyAnimal : MonoBehaviour
{
    public enum State { Spawn, Idle, Notice, GoToPlayer, Attack }

    const float AttackRange = 1.5f, MoveSpeed = 4f, HavocTime = 2f;

    public State currentState;
    private Enemy enemy;
    private PlayerAvatar playerTarget;
    private float havocTimer;
    private HurtCollider hurtCollider;

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        hurtCollider = GetComponentInChildren<HurtCollider>(true);
    }

    void Update()
    {
        havocTimer -= Time.deltaTime;
        if (currentState == State.Spawn) UpdateState(State.Idle);
        if (!playerTarget && enemy && enemy.TargetPlayerAvatar && currentState == State.Idle)
        {
            playerTarget = enemy.TargetPlayerAvatar;
            UpdateState(State.Notice);
        }
        if (!playerTarget)
        {
            if (currentState is State.Notice or State.GoToPlayer or State.Attack) UpdateState(State.Idle);
            return;
        }
        if (currentState == State.Notice) UpdateState(State.GoToPlayer);
        else if (currentState == State.GoToPlayer) StateGoToPlayer();
        else if (currentState == State.Attack && havocTimer <= 0f)
        {
            if (hurtCollider) hurtCollider.PlayerHurt(playerTarget);
            havocTimer = HavocTime;
            UpdateState(State.GoToPlayer);
        }
    }

    private void UpdateState(State _state) => currentState = _state;

    private void StateGoToPlayer()
    {
        transform.position = Vector3.MoveTowards(transform.position, playerTarget.transform.position, MoveSpeed * Time.deltaTime);
        if (Vector3.Distance(transform.position, playerTarget.transform.position) <= AttackRange) UpdateState(State.Attack);
    }
}
