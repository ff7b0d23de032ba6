// Stand-in for the host game's EnemyRunner and its animation (global namespace): a fast monster that sneaks up on a player and runs them down.
using Photon.Pun;
using UnityEngine;

public class EnemyRunner : MonoBehaviour
{
    public enum State
    {
        Spawn, Idle, Notice, GoToPlayer, Sneak, Leap, AttackPlayer, AttackPlayerOver, LookUnderAttack, NavToAttack, Attacking,
        StuckAttack, StuckAttackOver
    }

    const float AttackRange = 2f, SneakRange = 6f, MoveSpeed = 5f, HitTime = 0.5f;

    public State currentState;
    public EnemyRunnerAnim animator;
    private Enemy enemy;
    private PlayerAvatar targetPlayer;
    private float hurtColliderTimer;
    private HurtCollider hurtCollider;
    private PhotonView photonView;

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        photonView = GetComponent<PhotonView>();
        hurtCollider = GetComponentInChildren<HurtCollider>(true);
        if (!animator) animator = GetComponentInChildren<EnemyRunnerAnim>();
    }

    void Update()
    {
        // The hurt collider strikes whatever target is in reach while its timer runs.
        if (hurtColliderTimer > 0f && (hurtColliderTimer -= Time.deltaTime) > 0f && hurtCollider && targetPlayer
            && Vector3.Distance(transform.position, targetPlayer.transform.position) <= AttackRange)
            hurtCollider.PlayerHurt(targetPlayer);
        if (!targetPlayer)
        {
            if (currentState is State.Notice or State.GoToPlayer or State.Sneak or State.AttackPlayer) UpdateState(State.Idle);
            return;
        }
        if (currentState == State.Notice) UpdateState(State.GoToPlayer);
        else if (currentState == State.GoToPlayer && Vector3.Distance(transform.position, targetPlayer.transform.position) <= SneakRange) UpdateState(State.Sneak);
        else if (currentState == State.Sneak) StateSneak();
        else if (currentState == State.AttackPlayer) StateAttackPlayer();
        else if (currentState == State.AttackPlayerOver) StateAttackPlayerOver();
    }

    private void UpdateState(State _state) => currentState = _state;

    private void TargetPlayerRPC(int _playerID, PhotonMessageInfo _info)
    {
        targetPlayer = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID);
        if (targetPlayer && currentState == State.Idle) UpdateState(State.Notice);
    }

    private void StateSneak()
    {
        transform.position = Vector3.MoveTowards(transform.position, targetPlayer.transform.position, MoveSpeed * 0.5f * Time.deltaTime);
        if (Vector3.Distance(transform.position, targetPlayer.transform.position) <= AttackRange) UpdateState(State.AttackPlayer);
    }

    private void StateAttackPlayer()
    {
        transform.position = Vector3.MoveTowards(transform.position, targetPlayer.transform.position, MoveSpeed * Time.deltaTime);
        hurtColliderTimer = HitTime;
        UpdateState(State.AttackPlayerOver);
    }

    // The run carries on past the target before it turns around.
    private void StateAttackPlayerOver()
    {
        if (hurtColliderTimer > 0f) return;
        UpdateState(Vector3.Distance(transform.position, targetPlayer.transform.position) <= SneakRange ? State.Sneak : State.GoToPlayer);
    }
}

public class EnemyRunnerAnim : MonoBehaviour
{
    private int animAttacking = Animator.StringToHash("attacking");
    private EnemyRunner controller;
    private Animator animator;

    void Awake()
    {
        controller = GetComponentInParent<EnemyRunner>();
        animator = GetComponent<Animator>();
    }

    void Update()
    {
        if (controller && animator) animator.SetBool(animAttacking, controller.currentState is EnemyRunner.State.AttackPlayer or EnemyRunner.State.AttackPlayerOver);
    }
}
