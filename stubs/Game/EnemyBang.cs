// Stand-in for the host game's EnemyBang and EnemyBangDirector (global namespace): a group of walking bombs led by one director.
using System.Collections.Generic;
using UnityEngine;

public class EnemyBang : MonoBehaviour
{
    public enum State { Move, MoveUnder, MoveOver, Attack1, Attack2, Attack2Start, Attack2Shoot, Attack2Stuck, Attack2StuckMouth, Attack2Reposition, Despawn }

    public State currentState;
    private Enemy enemy;
    private bool stateImpulse;
    private ParticleScriptExplosion particleScriptExplosion;

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        particleScriptExplosion = GetComponentInChildren<ParticleScriptExplosion>(true);
    }

    void Start()
    {
        EnemyBangDirector director = EnemyBangDirector.instance;
        if (director && !director.units.Contains(this)) director.units.Add(this);
    }

    void Update()
    {
        if (!stateImpulse) return;
        stateImpulse = false;
        if (currentState == State.Attack1) ExplodeRPC();
        else if (currentState == State.Despawn && enemy && enemy.EnemyParent) enemy.EnemyParent.Despawn();
    }

    private void UpdateState(State _state)
    {
        if (currentState == _state) return;
        currentState = _state;
        stateImpulse = true;
    }

    // The director's target becomes this unit's goal once it sees a player.
    private void OnVision()
    {
        EnemyBangDirector director = EnemyBangDirector.instance;
        if (director && enemy && enemy.Vision && enemy.Vision.onVisionTriggeredPlayer) director.SetTarget(enemy.Vision.onVisionTriggeredPlayer);
        UpdateState(State.Move);
    }

    public void ExplodeRPC()
    {
        if (particleScriptExplosion) particleScriptExplosion.Spawn(transform.position, 1f, 50, 100);
        UpdateState(State.Despawn);
    }

    public void OnDeath()
    {
        if (particleScriptExplosion) particleScriptExplosion.Spawn(transform.position, 1f, 50, 100);
    }
}

public class EnemyBangDirector : MonoBehaviour
{
    public enum State { Roam, Instant1, Attack, AttackPlayer, Cooldown }

    public static EnemyBangDirector instance;
    public List<EnemyBang> units = new List<EnemyBang>();
    public State currentState;
    private PlayerAvatar playerTarget;

    void Awake() => instance = this;

    void Update()
    {
        if (currentState is State.Attack or State.AttackPlayer && !playerTarget) UpdateState(State.Roam);
    }

    private void UpdateState(State _state) => currentState = _state;

    public void SetTarget(PlayerAvatar _player)
    {
        if (!_player) return;
        playerTarget = _player;
        if (currentState == State.Roam) UpdateState(State.AttackPlayer);
    }
}
