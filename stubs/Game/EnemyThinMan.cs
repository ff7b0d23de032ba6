// Stand-in for the host game's EnemyThinMan and its animation (global namespace): a monster that appears next to a player who saw it and strikes when looked at too long.
using UnityEngine;

public class EnemyThinMan : MonoBehaviour
{
    public enum State
    {
        Idle, Stunned, Investigate, Hearing, Notice, Detect, Pause, MoveToTarget, ViewTarget, StuckNearTarget, MoveToPlayer,
        Stuck, Attack, Damage, Flee, Despawn
    }

    const float AttackRange = 2f, DamageTime = 0.5f;
    const int Damage = 40;

    public State currentState;
    private Enemy enemy;
    private PlayerAvatar playerTarget;
    private float stateTimer;

    void Awake() => enemy = GetComponent<Enemy>();

    void Update()
    {
        stateTimer -= Time.deltaTime;
        // It goes for the player its Enemy has noticed.
        if (!playerTarget && enemy && enemy.TargetPlayerAvatar) SetTarget(enemy.TargetPlayerAvatar);
        if (playerTarget) LocalEffect();
        if (!playerTarget)
        {
            if (currentState is State.Notice or State.MoveToTarget or State.Attack or State.Damage) UpdateState(State.Idle);
        }
        else if (currentState == State.Notice)
        {
            EnemyThinManAnim anim = GetComponentInChildren<EnemyThinManAnim>();
            if (anim && playerTarget.isLocal) anim.NoticeSet();
            UpdateState(State.MoveToTarget);
        }
        else if (currentState == State.MoveToTarget && Vector3.Distance(transform.position, playerTarget.transform.position) <= AttackRange) UpdateState(State.Attack);
        else if (currentState == State.Attack) UpdateState(State.Damage);
        else if (currentState == State.Damage) StateDamage();
        else if (currentState == State.Flee && stateTimer <= 0f) UpdateState(State.Despawn);
        if (currentState == State.Despawn && enemy && enemy.EnemyParent) enemy.EnemyParent.Despawn();
    }

    void FixedUpdate()
    {
        if (currentState == State.Damage && playerTarget) StateDamageFixed();
    }

    private void UpdateState(State _state)
    {
        currentState = _state;
        stateTimer = DamageTime;
    }

    private void SetTarget(PlayerAvatar _player)
    {
        playerTarget = _player;
        if (_player && currentState is State.Idle or State.Investigate or State.Hearing) UpdateState(State.Notice);
    }

    // The local player it targets must not look at it.
    public void LocalEffect()
    {
        if (playerTarget.isLocal) SemiFunc.DoNotLookEffect(gameObject, true, true, true, true, false, false);
    }

    private void StateDamage()
    {
        if (stateTimer > 0f) return;
        if (playerTarget.playerHealth) playerTarget.playerHealth.Hurt(Damage, false, SemiFunc.EnemyGetIndex(enemy), false);
        UpdateState(State.Flee);
    }

    // The struck player is thrown back.
    private void StateDamageFixed()
    {
        PlayerTumble tumble = playerTarget.GetComponentInChildren<PlayerTumble>();
        if (!tumble) return;
        tumble.TumbleRequest(true, false);
        tumble.TumbleForce((playerTarget.transform.position - transform.position).normalized * 5f);
    }
}

public class EnemyThinManAnim : MonoBehaviour
{
    private Enemy enemy;

    void Awake() => enemy = GetComponentInParent<Enemy>();

    // Being noticed jolts the local camera toward the monster.
    public void NoticeSet()
    {
        if (CameraGlitch.Instance) CameraGlitch.Instance.PlayShort();
        if (CameraAim.Instance) CameraAim.Instance.AimTargetSet(transform.position, 0.3f, 4f, gameObject, 90);
        if (CameraZoom.Instance) CameraZoom.Instance.OverrideZoomSet(30f, 0.3f, 2f, 1f, gameObject, 90);
    }
}
