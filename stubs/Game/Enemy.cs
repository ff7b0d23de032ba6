// Stand-in for the host game's Enemy (global namespace): the hub component of a monster, holding its parts, chase target and state.
using UnityEngine;

public enum EnemyState
{
    Spawn, Roaming, ChaseBegin, Chase, ChaseSlow, ChaseEnd, Investigate, LookUnder, SearchEnd, Stunned, Grab,
    Despawn, ItemHold, Attack, Attack2, Attack3, ChargeAttack, RetriggerBehind, RevealMaybe
}

public class Enemy : MonoBehaviour
{
    const float ChaseTime = 10f;

    public Transform CenterTransform;
    internal EnemyParent EnemyParent;
    internal EnemyHealth Health;
    internal EnemyVision Vision;
    internal EnemyOnScreen OnScreen;
    internal EnemyRigidbody Rigidbody;
    internal EnemyNavMeshAgent NavMeshAgent;
    internal EnemyStateStunned StateStunned;
    internal EnemyStateInvestigate StateInvestigate;
    internal EnemyAttackStuckPhysObject AttackStuckPhysObject;
    internal EnemyState CurrentState;
    internal PlayerAvatar TargetPlayerAvatar;
    internal int TargetPlayerViewID;
    private bool HasVision;
    private bool HasStateChase;
    private float DisableChaseTimer;
    private float chaseTimer;

    void Awake()
    {
        if (!CenterTransform) CenterTransform = transform;
        EnemyParent = GetComponentInParent<EnemyParent>();
        if (EnemyParent) EnemyParent.Enemy = this;
        Health = GetComponent<EnemyHealth>();
        Vision = GetComponent<EnemyVision>();
        OnScreen = GetComponent<EnemyOnScreen>();
        Rigidbody = GetComponentInChildren<EnemyRigidbody>();
        NavMeshAgent = GetComponent<EnemyNavMeshAgent>();
        StateStunned = GetComponent<EnemyStateStunned>();
        StateInvestigate = GetComponent<EnemyStateInvestigate>();
        AttackStuckPhysObject = GetComponent<EnemyAttackStuckPhysObject>();
        HasVision = Vision;
        // A monster that sees players chases what it sees.
        HasStateChase = HasVision;
    }

    public void Update()
    {
        if (DisableChaseTimer > 0f) DisableChaseTimer -= Time.deltaTime;
        if (chaseTimer > 0f && (chaseTimer -= Time.deltaTime) <= 0f && CurrentState is EnemyState.ChaseBegin or EnemyState.Chase or EnemyState.ChaseSlow)
            CurrentState = EnemyState.ChaseEnd;
    }

    public bool IsStunned() => StateStunned && StateStunned.stunTimer > 0f;

    public void DisableChase(float time) => DisableChaseTimer = time;

    public void SetChaseTimer() => chaseTimer = ChaseTime;

    public void SetChaseTarget(PlayerAvatar player)
    {
        if (!player || DisableChaseTimer > 0f || IsStunned()) return;
        TargetPlayerAvatar = player;
        TargetPlayerViewID = player.photonView ? player.photonView.ViewID : 0;
        if (HasStateChase && CurrentState is EnemyState.Roaming or EnemyState.Investigate or EnemyState.ChaseEnd or EnemyState.SearchEnd)
            CurrentState = EnemyState.ChaseBegin;
        SetChaseTimer();
    }
}
