// Stand-in for the host game's EnemyHeadGrabber and its animation (global namespace): a monster that peeks, sneaks up and snaps at a player's head.
using UnityEngine;

public class EnemyHeadGrabber : MonoBehaviour
{
    public enum State
    {
        Idle, Search, Peek2, Hide, GotoPlayer, GotoPlayerOver, StartMouthOpen, MouthOpen, IntroStop, Kill, Kill2, Kill3,
        Leave, Stunned, Despawn
    }

    const float AttackRange = 2f, SearchRange = 15f, LeadTime = 0.5f;

    public State currentState;
    private Enemy enemy;
    internal PlayerAvatar playerTarget;
    private EnemyHeadGrabberAnim anim;

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        anim = GetComponentInChildren<EnemyHeadGrabberAnim>();
    }

    void Update()
    {
        if (!playerTarget)
        {
            if (currentState is State.GotoPlayer or State.GotoPlayerOver or State.StartMouthOpen or State.MouthOpen) UpdateState(State.Search);
            return;
        }
        RotationLogic();
        if (currentState is State.GotoPlayer or State.GotoPlayerOver && Vector3.Distance(transform.position, playerTarget.transform.position) <= AttackRange)
            UpdateState(State.StartMouthOpen);
        else if (currentState == State.StartMouthOpen) UpdateState(State.MouthOpen);
        else if (currentState == State.MouthOpen) AttackSet(playerTarget.transform.position);
    }

    private void UpdateState(State _state) => currentState = _state;

    private void UpdatePlayerTarget(PlayerAvatar _player)
    {
        playerTarget = _player;
        if (_player && currentState is State.Idle or State.Search) UpdateState(State.GotoPlayer);
    }

    private void ResetAgent()
    {
        if (enemy && enemy.NavMeshAgent) enemy.NavMeshAgent.Stop(0f);
    }

    private void OnSpawn()
    {
        playerTarget = null;
        UpdateState(State.Idle);
    }

    // Snaps at the position when it is within reach; false when it is too far.
    private bool AttackSet(Vector3 _position)
    {
        if (Vector3.Distance(transform.position, _position) > AttackRange) return false;
        Vector3 look = _position - transform.position;
        look.y = 0f;
        if (look != Vector3.zero) transform.rotation = Quaternion.LookRotation(look);
        UpdateState(State.Kill);
        return true;
    }

    // Turns to where the target will be a moment from now.
    private void RotationLogic()
    {
        Vector3 look = playerTarget.transform.position + playerTarget.rbVelocityRaw * LeadTime - transform.position;
        look.y = 0f;
        if (look != Vector3.zero) transform.rotation = Quaternion.LookRotation(look);
    }

    // Back on its feet after a fall, it searches again, for the nearest player if one is close.
    public void StateBackToNavmesh()
    {
        PlayerAvatar nearest = SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(SearchRange, transform.position, true, SemiFunc.LayerMaskGetVisionObstruct());
        UpdateState(State.Search);
        if (nearest) UpdatePlayerTarget(nearest);
    }
}

public class EnemyHeadGrabberAnim : MonoBehaviour
{
    private Enemy enemy;
    private EnemyHeadGrabber controller;
    private Animator animator;
    private HurtCollider hurtCollider;
    private int animAttack01 = Animator.StringToHash("Attack01");
    private int animAttack02 = Animator.StringToHash("Attack02");
    private int animAttack03 = Animator.StringToHash("Attack03");

    void Awake()
    {
        enemy = GetComponentInParent<Enemy>();
        controller = GetComponentInParent<EnemyHeadGrabber>();
        animator = GetComponent<Animator>();
        hurtCollider = GetComponentInChildren<HurtCollider>(true);
    }

    // Animation events: the swipe and the drop-kick hit the grabber's target.
    private void EventAttackSwipe()
    {
        if (hurtCollider && controller && controller.playerTarget) hurtCollider.PlayerHurt(controller.playerTarget);
    }

    private void EventDropkickStart()
    {
        if (animator) animator.SetBool(animAttack03, true);
        EventAttackSwipe();
    }
}
