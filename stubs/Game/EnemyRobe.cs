// Stand-in for the host game's EnemyRobe and its animation (global namespace): a monster that must not be looked at, which hunts and strikes its target.
using Photon.Pun;
using UnityEngine;

public class EnemyRobe : MonoBehaviour
{
    // 11 is the attack on something stuck in its way.
    public enum State
    {
        Spawn, Idle, Investigate, Observe, ObserveSpotted, LostPlayer, SeekPlayer, TargetPlayer, Hunt, HuntPrep, HuntDelay,
        StuckAttack, HuntAttack, HuntDelayAttack, Attack, LookUnderStart, LookUnder, LookUnderAttack, LookUnderStop
    }

    const float AttackRange = 1.5f, MoveSpeed = 3f, ChaseTime = 10f;

    public State currentState;
    public EnemyRobeAnim robeAnim;
    private Enemy enemy;
    private PlayerAvatar targetPlayer;
    private float chaseTimer;
    private bool isOnScreen;
    internal bool attackImpulse;
    internal bool lookUnderAttackImpulse;
    private PhotonView photonView;

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        photonView = GetComponent<PhotonView>();
        if (!robeAnim) robeAnim = GetComponentInChildren<EnemyRobeAnim>();
    }

    void Update()
    {
        // Looking at the robe is felt by the local player.
        isOnScreen = enemy && enemy.OnScreen && enemy.OnScreen.GetOnScreen(PlayerAvatar.instance);
        if (isOnScreen) SemiFunc.DoNotLookEffect(gameObject, true, true, true, true, true, true);
        if (currentState != State.TargetPlayer) return;
        if (!targetPlayer || (chaseTimer -= Time.deltaTime) <= 0f) UpdateState(State.LostPlayer);
        else StateTargetPlayer();
    }

    private void UpdateState(State _state) => currentState = _state;

    private void TargetPlayerRPC(int _playerID, PhotonMessageInfo _info)
    {
        targetPlayer = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID);
        chaseTimer = ChaseTime;
    }

    private void AttackImpulseRPC() => attackImpulse = true;

    private void LookUnderAttackImpulseRPC() => lookUnderAttackImpulse = true;

    private void OnVision()
    {
        PlayerAvatar seen = enemy && enemy.Vision ? enemy.Vision.onVisionTriggeredPlayer : null;
        if (!seen) return;
        targetPlayer = seen;
        chaseTimer = ChaseTime;
        UpdateState(State.TargetPlayer);
    }

    // Whoever picks the robe up becomes its target.
    private void OnGrabbed()
    {
        PlayerAvatar grabber = enemy && enemy.Rigidbody ? enemy.Rigidbody.onGrabbedPlayerAvatar : null;
        if (!grabber) return;
        targetPlayer = grabber;
        chaseTimer = ChaseTime;
        UpdateState(State.TargetPlayer);
    }

    private void MoveTowardPlayer() =>
        transform.position = Vector3.MoveTowards(transform.position, targetPlayer.transform.position, MoveSpeed * Time.deltaTime);

    private void StateTargetPlayer()
    {
        MoveTowardPlayer();
        if (Vector3.Distance(transform.position, targetPlayer.transform.position) > AttackRange) return;
        UpdateState(State.Attack);
        AttackImpulseRPC();
    }
}

public class EnemyRobeAnim : MonoBehaviour
{
    private EnemyRobe controller;
    private Animator animator;

    void Awake()
    {
        controller = GetComponentInParent<EnemyRobe>();
        animator = GetComponent<Animator>();
    }

    // A pending impulse starts its attack animation once.
    void Update()
    {
        if (!controller || !animator) return;
        if (controller.attackImpulse) animator.SetBool("attack", true);
        if (controller.lookUnderAttackImpulse) animator.SetBool("LookUnderAttack", true);
        controller.attackImpulse = controller.lookUnderAttackImpulse = false;
    }
}
