// Stand-in for the host game's EnemyBombThrower, its throwable head and its animation (global namespace): a monster that throws its exploding head at players.
using UnityEngine;

public class EnemyBombThrower : MonoBehaviour
{
    public enum State { Idle, Follow, GotoPlayer, ChasePlayer, SeekPlayer, Surprised, Attack, Melee }

    const float ThrowRange = 8f, MeleeRange = 2f;

    private Enemy enemy;
    private PlayerAvatar playerTarget;
    private State currentState;
    private EnemyBombThrowerHead head;

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        head = GetComponentInChildren<EnemyBombThrowerHead>(true);
        if (head) head.controller = this;
    }

    void Update()
    {
        if (!playerTarget)
        {
            if (currentState != State.Idle) UpdateState(State.Idle);
            return;
        }
        float distance = Vector3.Distance(transform.position, playerTarget.transform.position);
        if (distance <= MeleeRange) UpdateState(State.Melee);
        else if (distance <= ThrowRange && currentState is State.GotoPlayer or State.ChasePlayer) UpdateState(State.Attack);
    }

    private void UpdateState(State _state) => currentState = _state;

    private void UpdatePlayerTarget(PlayerAvatar _player)
    {
        playerTarget = _player;
        if (head) head.UpdatePlayerTarget(_player);
        if (_player && currentState == State.Idle) UpdateState(State.GotoPlayer);
    }
}

public class EnemyBombThrowerHead : MonoBehaviour
{
    const float FuseTime = 3f;

    public EnemyBombThrower controller;
    private PlayerAvatar playerTarget;
    private ParticleScriptExplosion particleScriptExplosion;
    private float fuseTimer;

    void Awake() => particleScriptExplosion = GetComponentInChildren<ParticleScriptExplosion>(true);

    void Update()
    {
        if (fuseTimer > 0f && (fuseTimer -= Time.deltaTime) <= 0f) ExplodeRPC();
    }

    // A thrown head flies toward its target.
    void FixedUpdate()
    {
        if (fuseTimer > 0f && playerTarget) transform.position = Vector3.MoveTowards(transform.position, playerTarget.transform.position, 8f * Time.fixedDeltaTime);
    }

    // A fresh head picks the nearest player when nobody is targeted yet, and lights its fuse.
    internal void StateSpawn()
    {
        fuseTimer = FuseTime;
        if (playerTarget) return;
        float best = float.MaxValue;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            float distance = player ? Vector3.Distance(player.transform.position, transform.position) : best;
            if (distance < best) (best, playerTarget) = (distance, player);
        }
    }

    internal void UpdatePlayerTarget(PlayerAvatar _player) => playerTarget = _player;

    public void ExplodeRPC()
    {
        fuseTimer = 0f;
        if (particleScriptExplosion) particleScriptExplosion.Spawn(transform.position, 1f, 50, 100);
        gameObject.SetActive(false);
    }
}

public class EnemyBombThrowerAnim : MonoBehaviour
{
    private Enemy enemy;
    private EnemyBombThrowerHead head;

    void Awake()
    {
        enemy = GetComponentInParent<Enemy>();
        head = enemy ? enemy.GetComponentInChildren<EnemyBombThrowerHead>(true) : null;
    }

    // The throw frame of the attack animation releases the head.
    private void EventAttack()
    {
        if (!head) return;
        head.gameObject.SetActive(true);
        head.StateSpawn();
    }
}
