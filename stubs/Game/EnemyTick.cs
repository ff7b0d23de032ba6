// Stand-in for the host game's EnemyTick and its animation (global namespace): a small monster that clings to a player and sucks their health.
using UnityEngine;

public class EnemyTick : MonoBehaviour
{
    // 8 to 12 are the grab and the tumble after being knocked off; 13 leaves the level.
    public enum State { Idle, Wait, Lost, Bite, PlayerGrabStart = 8, PlayerGrab, PlayerGrabEnd, Tumble, TumbleFall, TumbleEnd = 14 }

    const float GrabRange = 1f, SuckInterval = 1f, TumbleTime = 1f;
    const int SuckDamage = 5;

    public State currentState;
    private Enemy enemy;
    private PlayerAvatar playerTarget;
    private PlayerAvatar networkTargetPending;
    private int networkTargetSentViewID;
    private bool instantSuck;
    private float stateTimer;

    void Awake() => enemy = GetComponent<Enemy>();

    void Update()
    {
        stateTimer -= Time.deltaTime;
        if (networkTargetPending)
        {
            playerTarget = networkTargetPending;
            networkTargetSentViewID = playerTarget.photonView ? playerTarget.photonView.ViewID : 0;
            networkTargetPending = null;
            if (currentState == State.Idle) UpdateState(State.Wait);
        }
        if (currentState == State.Wait && playerTarget && Vector3.Distance(transform.position, playerTarget.transform.position) <= GrabRange)
        {
            UpdateState(State.PlayerGrabStart);
            if (instantSuck) Suck();
        }
        else if (currentState == State.PlayerGrabStart) UpdateState(State.PlayerGrab);
        else if (currentState == State.PlayerGrab)
        {
            if (!playerTarget || playerTarget.isDisabled) UpdateState(State.PlayerGrabEnd);
            else if (stateTimer <= 0f)
            {
                Suck();
                stateTimer = SuckInterval;
            }
        }
        else if (currentState == State.PlayerGrabEnd) UpdateState(State.Lost);
        else if (currentState == State.Bite) StateBite();
        else if (currentState == State.Tumble) StateTumble();
        else if (currentState == State.TumbleEnd) StateTumbleEnd();
        else if (currentState == (State)13 && enemy && enemy.EnemyParent) enemy.EnemyParent.Despawn();
    }

    private void UpdateState(State _state)
    {
        currentState = _state;
        stateTimer = _state == State.PlayerGrab ? SuckInterval : TumbleTime;
    }

    private void Suck()
    {
        if (playerTarget && playerTarget.playerHealth)
            playerTarget.playerHealth.HurtOther(SuckDamage, transform.position, false, SemiFunc.EnemyGetIndex(enemy), false);
    }

    private void StateBite()
    {
        Suck();
        UpdateState(State.PlayerGrab);
    }

    // Knocked off its player, it falls for a moment and gets up again.
    private void StateTumble()
    {
        if (stateTimer <= 0f) UpdateState(State.TumbleEnd);
    }

    private void StateTumbleEnd()
    {
        playerTarget = null;
        UpdateState(State.Idle);
    }

    // Honks at a player right in front of it, who becomes its target.
    private void RideHonkPlayerInFront()
    {
        PlayerAvatar ahead = SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(2f, transform.position + transform.forward, false, SemiFunc.LayerMaskGetVisionObstruct());
        if (ahead) networkTargetPending = ahead;
    }
}

public class EnemyTickAnim : MonoBehaviour
{
    private Enemy enemy;
    private EnemyTick controller;
    private Animator animator;

    void Awake()
    {
        enemy = GetComponentInParent<Enemy>();
        controller = GetComponentInParent<EnemyTick>();
        animator = GetComponent<Animator>();
    }

    void Update()
    {
        if (controller && animator) animator.SetBool("grab", controller.currentState is EnemyTick.State.PlayerGrab or EnemyTick.State.PlayerGrabStart);
    }
}
