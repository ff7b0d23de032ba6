// Stand-in for the host game's EnemySlowWalker, its animation and SlowWalkerAttack (global namespace): a slow giant whose strike sucks players and objects in and crushes them.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class EnemySlowWalker : MonoBehaviour
{
    public enum State
    {
        Spawn, Idle, Notice, GoToPlayer, GoToPlayerOver, GoToPlayerUnder, Sneak, Attack, StuckAttack, LookUnderStart,
        LookUnderIntro, LookUnder, LookUnderAttack, LookUnderStop
    }

    const float AttackRange = 3f, SneakRange = 8f, MoveSpeed = 1.5f;

    public State currentState;
    public EnemySlowWalkerAnim animator;
    private Enemy enemy;
    private PlayerAvatar targetPlayer;
    private PhotonView photonView;

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        photonView = GetComponent<PhotonView>();
        if (!animator) animator = GetComponentInChildren<EnemySlowWalkerAnim>();
    }

    void Update()
    {
        if (!targetPlayer)
        {
            if (currentState is State.Notice or State.GoToPlayer or State.Sneak) UpdateState(State.Idle);
            return;
        }
        if (currentState == State.Notice) UpdateState(State.GoToPlayer);
        else if (currentState == State.GoToPlayer) StateGoToPlayer();
        else if (currentState == State.Sneak) StateSneak();
        if (currentState is State.GoToPlayer or State.Sneak) RotationLogic();
    }

    private void UpdateState(State _state) => currentState = _state;

    private void TargetPlayerRPC(int _playerID, PhotonMessageInfo _info)
    {
        targetPlayer = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID);
        if (targetPlayer && currentState == State.Idle) UpdateState(State.Notice);
    }

    private void StateGoToPlayer()
    {
        transform.position = Vector3.MoveTowards(transform.position, targetPlayer.transform.position, MoveSpeed * Time.deltaTime);
        if (Vector3.Distance(transform.position, targetPlayer.transform.position) <= SneakRange) UpdateState(State.Sneak);
    }

    private void StateSneak()
    {
        transform.position = Vector3.MoveTowards(transform.position, targetPlayer.transform.position, MoveSpeed * 0.5f * Time.deltaTime);
        if (Vector3.Distance(transform.position, targetPlayer.transform.position) > AttackRange) return;
        UpdateState(State.Attack);
        if (animator) animator.attackImpulse = true;
    }

    private void RotationLogic()
    {
        Vector3 look = targetPlayer.transform.position - transform.position;
        look.y = 0f;
        if (look != Vector3.zero) transform.rotation = Quaternion.LookRotation(look);
    }
}

public class EnemySlowWalkerAnim : MonoBehaviour
{
    private Enemy enemy;
    private SlowWalkerAttack slowWalkerAttack;
    private Animator animator;
    private bool delayAttackImpulse;
    internal bool attackImpulse;
    private bool chargeAttackImpulse;
    private bool lookUnderAttackImpulse;
    private bool stuckAttackImpulse;
    private int animAttack = Animator.StringToHash("Attack");
    private int animLookUnderAttack = Animator.StringToHash("LookUnderAttack");
    private int animStuckAttack = Animator.StringToHash("StuckAttack");

    void Awake()
    {
        enemy = GetComponentInParent<Enemy>();
        slowWalkerAttack = enemy ? enemy.GetComponentInChildren<SlowWalkerAttack>(true) : null;
        animator = GetComponent<Animator>();
    }

    // Each pending impulse starts its animation; the attack animation starts the strike.
    void Update()
    {
        if (animator)
        {
            if (attackImpulse || delayAttackImpulse || chargeAttackImpulse) animator.SetBool(animAttack, true);
            if (lookUnderAttackImpulse) animator.SetBool(animLookUnderAttack, true);
            if (stuckAttackImpulse) animator.SetBool(animStuckAttack, true);
        }
        if (attackImpulse || delayAttackImpulse || chargeAttackImpulse || lookUnderAttackImpulse || stuckAttackImpulse) AttackStart();
        delayAttackImpulse = attackImpulse = chargeAttackImpulse = lookUnderAttackImpulse = stuckAttackImpulse = false;
    }

    public void AttackStart()
    {
        if (slowWalkerAttack) slowWalkerAttack.suckTimer = SlowWalkerAttack.SuckTime;
    }
}

// The strike: for a moment everything in range is drawn in, then the implosion hits it.
public class SlowWalkerAttack : MonoBehaviour
{
    internal const float SuckTime = 1f;
    const float Range = 4f, PullSpeed = 3f;

    public Enemy enemy;
    private List<PlayerTumble> playerTumbles = new List<PlayerTumble>();
    private List<PhysGrabObject> physGrabObjects = new List<PhysGrabObject>();
    private HurtCollider hurtCollider;
    internal float suckTimer;

    void Awake()
    {
        enemy = GetComponentInParent<Enemy>();
        hurtCollider = GetComponentInChildren<HurtCollider>(true);
    }

    void Update()
    {
        if (suckTimer <= 0f) return;
        SuckInListUpdate();
        SuckInListPlayerUpdate();
        if ((suckTimer -= Time.deltaTime) <= 0f) StateImplosion();
    }

    private void SuckInListUpdate()
    {
        foreach (PhysGrabObject item in SemiFunc.PhysGrabObjectGetAllWithinRange(Range, transform.position, false, SemiFunc.LayerMaskGetVisionObstruct(), null))
            if (!physGrabObjects.Contains(item)) physGrabObjects.Add(item);
        foreach (PhysGrabObject item in physGrabObjects)
            if (item) item.transform.position = Vector3.MoveTowards(item.transform.position, transform.position, PullSpeed * Time.deltaTime);
    }

    // Players in range fall into their tumble bodies, which are then drawn in with the objects.
    private void SuckInListPlayerUpdate()
    {
        foreach (PlayerAvatar player in SemiFunc.PlayerGetAllPlayerAvatarWithinRange(Range, transform.position, false, SemiFunc.LayerMaskGetVisionObstruct()))
        {
            PlayerTumble tumble = player.GetComponentInChildren<PlayerTumble>();
            if (!tumble || playerTumbles.Contains(tumble)) continue;
            playerTumbles.Add(tumble);
            tumble.TumbleRequest(true, false);
        }
    }

    private void StateImplosion()
    {
        foreach (PlayerTumble tumble in playerTumbles)
            if (tumble && hurtCollider) hurtCollider.PlayerHurt(tumble.playerAvatar);
        foreach (PhysGrabObject item in physGrabObjects)
            if (item && hurtCollider) hurtCollider.PhysObjectHurt(item);
        playerTumbles.Clear();
        physGrabObjects.Clear();
    }
}
