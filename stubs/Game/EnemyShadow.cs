// Stand-in for the host game's EnemyShadow and its animation (global namespace): a shadow that follows the player who annoyed it and lashes out with a wave.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class EnemyShadow : MonoBehaviour
{
    public enum State { Idle, Normal, Follow, Attack, Attacking, Grabbing, Repair, Disappear, Disappeared, Death, Despawn, DespawnRPC }

    const float AttackRange = 2f, WaveDelay = 0.5f, WaveTime = 0.3f;

    public State currentState;
    public EnemyShadowAnim anim;
    private Enemy enemy;
    private PlayerAvatar playerTarget;
    private PlayerAvatar actualPlayerTarget;
    private bool annoyed;
    private GameObject hurtCollider;
    private GameObject hurtColliderWave;
    private float waveColliderActiveTime;

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        if (!anim) anim = GetComponentInChildren<EnemyShadowAnim>();
        HurtCollider[] colliders = GetComponentsInChildren<HurtCollider>(true);
        if (colliders.Length > 0) hurtCollider = colliders[0].gameObject;
        if (colliders.Length > 1) hurtColliderWave = colliders[1].gameObject;
    }

    void Update()
    {
        if (waveColliderActiveTime > 0f && (waveColliderActiveTime -= Time.deltaTime) <= 0f && hurtColliderWave) hurtColliderWave.SetActive(false);
        if (annoyed && actualPlayerTarget && !playerTarget)
        {
            UpdatePlayerTarget(actualPlayerTarget);
            UpdateState(State.Follow);
        }
        if (currentState == State.Normal && !playerTarget) StateChooseTarget();
        else if (currentState == State.Follow && playerTarget && Vector3.Distance(transform.position, playerTarget.transform.position) <= AttackRange)
        {
            UpdateState(State.Attack);
            StartCoroutine(EnableWaveColliderDelayed());
        }
        else if (currentState == State.Attack) UpdateState(State.Attacking);
        if (currentState is State.Attack or State.Attacking) HurtColliderLogic();
    }

    private void UpdateState(State _state) => currentState = _state;

    private void UpdatePlayerTarget(PlayerAvatar _player) => playerTarget = _player;

    private void ResetNavMesh()
    {
        if (enemy && enemy.NavMeshAgent) enemy.NavMeshAgent.Stop(0f);
    }

    private void StateChooseTarget()
    {
        List<PlayerAvatar> players = SemiFunc.PlayerGetList();
        if (players.Count == 0) return;
        PlayerAvatar chosen = players[Random.Range(0, players.Count)];
        if (chosen) UpdatePlayerTarget(chosen);
    }

    // Annoying the shadow makes that player its real target.
    public void GetAnnoyed(PlayerAvatar _player)
    {
        annoyed = true;
        actualPlayerTarget = _player;
    }

    private PlayerAvatar GetNearestPlayer()
    {
        PlayerAvatar nearest = null;
        float best = float.MaxValue;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            float distance = player ? Vector3.Distance(player.transform.position, transform.position) : best;
            if (distance < best) (best, nearest) = (distance, player);
        }
        return nearest;
    }

    private IEnumerator EnableWaveColliderDelayed()
    {
        if (anim) anim.ToggleWooshLines(true);
        yield return new WaitForSeconds(WaveDelay);
        if (anim) anim.ToggleWooshLines(false);
        if (!hurtColliderWave) yield break;
        hurtColliderWave.SetActive(true);
        waveColliderActiveTime = WaveTime;
        PlayerAvatar nearest = GetNearestPlayer();
        HurtCollider wave = hurtColliderWave.GetComponent<HurtCollider>();
        if (wave && nearest && Vector3.Distance(nearest.transform.position, transform.position) <= AttackRange * 2f) wave.PlayerHurt(nearest);
    }

    // The hit box is live while attacking, and strikes the target in reach.
    private void HurtColliderLogic()
    {
        if (!hurtCollider) return;
        bool live = currentState == State.Attacking && playerTarget && Vector3.Distance(transform.position, playerTarget.transform.position) <= AttackRange;
        hurtCollider.SetActive(live);
        if (live) hurtCollider.GetComponent<HurtCollider>().PlayerHurt(playerTarget);
    }

    private void OnSpawn()
    {
        playerTarget = actualPlayerTarget = null;
        annoyed = false;
        UpdateState(State.Idle);
    }
}

public class EnemyShadowAnim : MonoBehaviour
{
    private ParticleSystem wooshLines;

    void Awake() => wooshLines = GetComponentInChildren<ParticleSystem>(true);

    public void ToggleWooshLines(bool _active)
    {
        if (!wooshLines) return;
        if (_active) wooshLines.Play();
        else wooshLines.Stop();
    }
}
