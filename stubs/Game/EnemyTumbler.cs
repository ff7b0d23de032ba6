// Stand-in for the host game's EnemyTumbler and its animation (global namespace): a monster that walks up to a player and throws itself at them.
using Photon.Pun;
using UnityEngine;

public class EnemyTumbler : MonoBehaviour
{
    public enum State { Spawn, Idle, Investigate, Notice, MoveToPlayer, Wait, Trigger, StartTumble, Tumble }

    const float TumbleRange = 4f, TumbleSpeed = 8f, HitRange = 1f, TumbleTime = 1f;

    public State currentState;
    public EnemyTumblerAnim enemyTumblerAnim;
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
        if (!enemyTumblerAnim) enemyTumblerAnim = GetComponentInChildren<EnemyTumblerAnim>();
    }

    void Update()
    {
        if (!targetPlayer)
        {
            if (currentState is State.Notice or State.MoveToPlayer or State.Wait or State.Trigger) UpdateState(State.Idle);
            return;
        }
        if (currentState == State.Notice) UpdateState(State.MoveToPlayer);
        else if (currentState == State.MoveToPlayer) StateMoveToPlayer();
        else if (currentState == State.Wait) UpdateState(State.Trigger);
        else if (currentState == State.Trigger) UpdateState(State.StartTumble);
        else if (currentState == State.StartTumble)
        {
            hurtColliderTimer = TumbleTime;
            UpdateState(State.Tumble);
        }
        else if (currentState == State.Tumble) StateTumble();
    }

    private void UpdateState(State _state) => currentState = _state;

    private void TargetPlayerRPC(int _playerID, PhotonMessageInfo _info)
    {
        targetPlayer = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID);
        if (targetPlayer && currentState is State.Idle or State.Investigate) UpdateState(State.Notice);
    }

    private void StateMoveToPlayer()
    {
        if (Vector3.Distance(transform.position, targetPlayer.transform.position) <= TumbleRange) UpdateState(State.Wait);
    }

    // Rolls at the target, hurting it on contact, until the tumble runs out.
    private void StateTumble()
    {
        transform.position = Vector3.MoveTowards(transform.position, targetPlayer.transform.position, TumbleSpeed * Time.deltaTime);
        if (hurtCollider && Vector3.Distance(transform.position, targetPlayer.transform.position) <= HitRange) hurtCollider.PlayerHurt(targetPlayer);
        if ((hurtColliderTimer -= Time.deltaTime) <= 0f) UpdateState(State.Idle);
    }
}

public class EnemyTumblerAnim : MonoBehaviour
{
    private EnemyTumbler controller;
    private Animator animator;

    void Awake()
    {
        controller = GetComponentInParent<EnemyTumbler>();
        animator = GetComponent<Animator>();
    }

    void Update()
    {
        if (!controller || !animator) return;
        animator.SetBool("tell", controller.currentState is EnemyTumbler.State.Wait or EnemyTumbler.State.Trigger);
        animator.SetBool("tumble", controller.currentState is EnemyTumbler.State.StartTumble or EnemyTumbler.State.Tumble);
    }
}
