// Stand-in for the host game's EnemyTricycle (global namespace): a monster on a tricycle that roams, chases a player, charges and dives at them.
using UnityEngine;

public class EnemyTricycle : MonoBehaviour
{
    // 14 is the recovery after a charge; 18 and 20 are its exits from the level.
    public enum State
    {
        Spawn, Roam, Notice, GoToPlayer, MoveToPlayer, Chase, ChaseLoop, RunChase, ChaseEnd, Sozin, Wait, WaitAction, Charging,
        Release, Recover, Post, AttackStart, Attack, AttackEnd = 19, StuckAttack = 21, BlockedAttack
    }

    const float NoticeRange = 10f, AttackRange = 2f, BlockRange = 1.5f, AttackTime = 1f, VisualsTime = 0.5f;

    public State currentState;
    private Enemy enemy;
    private PlayerAvatar playerTarget;
    private PlayerAvatar isBlockedByPlayerAvatar;
    private bool isBlockedByPlayer;
    private float isBlockedByPlayerCheckLast;
    private bool shouldRetryDestination;
    private float attackVisualsTimer;
    private float attackTimer;
    private Transform hurtColliderTransform;

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        HurtCollider hurt = GetComponentInChildren<HurtCollider>(true);
        if (hurt) hurtColliderTransform = hurt.transform;
    }

    void Update()
    {
        attackTimer -= Time.deltaTime;
        attackVisualsTimer -= Time.deltaTime;
        if (hurtColliderTransform) hurtColliderTransform.gameObject.SetActive(attackVisualsTimer > 0f);
        if (currentState == State.Roam) StateIdle();
        else if (currentState == State.Notice) StateRoamAggro();
        else if (currentState is State.GoToPlayer or State.MoveToPlayer or State.Chase or State.ChaseLoop or State.RunChase)
        {
            if (!playerTarget) SetState(State.ChaseEnd);
            else StateStateBeforeAttack();
        }
        else if (currentState == State.AttackStart && attackTimer <= 0f) StateAttackDive();
        else if (currentState is State.AttackEnd or State.ChaseEnd) SetState(State.Roam);
    }

    // Blocking players are noticed on the physics step; a new block asks for a fresh route.
    void FixedUpdate()
    {
        bool wasBlocked = isBlockedByPlayer;
        IsPlayerBlockingNavmeshPath();
        if (isBlockedByPlayer && !wasBlocked) shouldRetryDestination = true;
    }

    private void SetState(State _state) => currentState = _state;

    private void StateDespawn()
    {
        if (enemy && enemy.EnemyParent) enemy.EnemyParent.Despawn();
    }

    private void StateTeleportOut() => StateDespawn();

    private void AnimatedDespawn()
    {
        attackVisualsTimer = 0f;
        StateTeleportOut();
    }

    // A player standing on the navmesh right in front of it blocks its path.
    private void IsPlayerBlockingNavmeshPath()
    {
        EnemyNavMeshAgent agent = enemy ? enemy.NavMeshAgent : null;
        if (!agent) return;
        isBlockedByPlayer = false;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            if (player && agent.OnNavmesh(player.transform.position, BlockRange, false)
                && Vector3.Distance(player.transform.position, transform.position + transform.forward) <= BlockRange)
            {
                isBlockedByPlayerAvatar = player;
                isBlockedByPlayer = true;
                isBlockedByPlayerCheckLast = Time.time;
                return;
            }
    }

    public void StateIdle()
    {
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            if (player && !player.isDisabled && Vector3.Distance(player.transform.position, transform.position) <= NoticeRange)
            {
                playerTarget = player;
                SetState(State.Notice);
                return;
            }
    }

    public void StateRoamAggro()
    {
        PlayerAvatar nearest = SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(NoticeRange, transform.position, true, SemiFunc.LayerMaskGetVisionObstruct());
        if (nearest) playerTarget = nearest;
        SetState(playerTarget ? State.GoToPlayer : State.Roam);
    }

    public void StateStateBeforeAttack()
    {
        if (Vector3.Distance(transform.position, playerTarget.transform.position) > AttackRange) return;
        attackTimer = AttackTime;
        SetState(State.AttackStart);
    }

    // The dive hits whoever is within reach of the hurt collider.
    public void StateAttackDive()
    {
        attackVisualsTimer = VisualsTime;
        HurtCollider hurt = hurtColliderTransform ? hurtColliderTransform.GetComponent<HurtCollider>() : null;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetAllPlayerAvatarWithinRange(AttackRange, transform.position, false, SemiFunc.LayerMaskGetVisionObstruct()))
            if (hurt) hurt.PlayerHurt(player);
        SetState(State.AttackEnd);
    }
}
