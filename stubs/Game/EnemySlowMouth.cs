// Stand-in for the host game's EnemySlowMouth and EnemySlowMouthAttaching (global namespace): a floating mouth that latches onto a player's face and drains them.
using UnityEngine;

public class EnemySlowMouth : MonoBehaviour
{
    // 5 is the charge at the target.
    public enum State
    {
        Spawn, Idle, Search, GoToPlayer, GoToPlayerOver, TargetCharge, GoToPlayerUnder, Attach, AttachIdle, Drain, Return,
        Sinking, Sunk, Stunned, Despawn
    }

    const float AttachRange = 1f, MoveSpeed = 3f, DrainTime = 5f;

    public State currentState;
    private Enemy enemy;
    private PlayerAvatar playerTarget;
    private Transform currentTarget;
    private EnemySlowMouthAttaching enemySlowMouthAttaching;
    private float stateTimer;

    void Awake() => enemy = GetComponent<Enemy>();

    void Update()
    {
        stateTimer -= Time.deltaTime;
        if ((!playerTarget || !currentTarget) && currentState is State.GoToPlayer or State.GoToPlayerOver or State.GoToPlayerUnder or State.TargetCharge)
            UpdateState(State.Search);
        else if (currentState is State.GoToPlayer or State.GoToPlayerOver or State.GoToPlayerUnder && Vector3.Distance(transform.position, currentTarget.position) <= AttachRange * 3f)
            UpdateState(State.TargetCharge);
        else if (currentState == State.TargetCharge && Vector3.Distance(transform.position, currentTarget.position) <= AttachRange)
        {
            SpawnPlayerJaw(playerTarget);
            UpdateState(State.Attach);
        }
        else if (currentState == State.Attach && enemySlowMouthAttaching)
        {
            enemySlowMouthAttaching.GoTime();
            UpdateState(State.AttachIdle);
        }
        else if (currentState == State.AttachIdle)
        {
            PlayerEffects();
            if (stateTimer <= 0f || !playerTarget || playerTarget.isDisabled) StateDetach();
        }
        else if (currentState == State.Despawn) StateDespawn();
    }

    // The mouth flies at its target, or sits on the face it is attached to.
    void FixedUpdate()
    {
        if (!currentTarget) return;
        if (currentState is State.AttachIdle or State.Drain) transform.position = currentTarget.position;
        else if (currentState is State.GoToPlayer or State.GoToPlayerOver or State.GoToPlayerUnder or State.TargetCharge)
            transform.position = Vector3.MoveTowards(transform.position, currentTarget.position, MoveSpeed * Time.fixedDeltaTime);
    }

    private void UpdateState(State _state)
    {
        currentState = _state;
        stateTimer = DrainTime;
    }

    private void UpdatePlayerTarget(PlayerAvatar _player)
    {
        playerTarget = _player;
        currentTarget = !_player ? null : _player.PlayerVisionTarget ? _player.PlayerVisionTarget.VisionTransform : _player.transform;
        if (_player && currentState is State.Idle or State.Search) UpdateState(State.GoToPlayer);
    }

    private void StateDespawn()
    {
        if (enemySlowMouthAttaching) enemySlowMouthAttaching.FinishAttack(true);
        if (enemy && enemy.EnemyParent) enemy.EnemyParent.Despawn();
    }

    // The jaw that holds onto the player's face.
    private void SpawnPlayerJaw(PlayerAvatar _player)
    {
        enemySlowMouthAttaching = new GameObject("SlowMouthAttaching").AddComponent<EnemySlowMouthAttaching>();
        enemySlowMouthAttaching.enemySlowMouth = this;
        enemySlowMouthAttaching.targetPlayerAvatar = _player;
    }

    // An attached player's pupils shrink while they are drained.
    private void PlayerEffects() => playerTarget.OverridePupilSize(0.5f, 3, 1f, 1f, 1f, 1f, 0.2f);

    // Lets go: the player is knocked into a tumble and the mouth flies back.
    private void StateDetach()
    {
        if (playerTarget)
        {
            PlayerTumble tumble = playerTarget.GetComponentInChildren<PlayerTumble>();
            if (tumble) tumble.TumbleRequest(true, false);
        }
        if (enemySlowMouthAttaching) enemySlowMouthAttaching.FinishAttack(true);
        enemySlowMouthAttaching = null;
        UpdateState(State.Return);
    }
}

public class EnemySlowMouthAttaching : MonoBehaviour
{
    internal EnemySlowMouth enemySlowMouth;
    internal PlayerAvatar targetPlayerAvatar;
    private bool isActive;

    private bool TargetIsLocal => targetPlayerAvatar && targetPlayerAvatar.isLocal;

    internal void GoTime()
    {
        isActive = true;
        if (TargetIsLocal && CameraGlitch.Instance) CameraGlitch.Instance.PlayLong();
    }

    // While attached it sits on the player's face and fills the local player's view.
    void Update()
    {
        if (!isActive || !targetPlayerAvatar) return;
        transform.position = targetPlayerAvatar.PlayerVisionTarget ? targetPlayerAvatar.PlayerVisionTarget.VisionTransform.position : targetPlayerAvatar.transform.position;
        if (!TargetIsLocal) return;
        if (CameraShake.Instance) CameraShake.Instance.Shake(1f, 0.1f);
        if (CameraAim.Instance) CameraAim.Instance.AimTargetSet(transform.position, 0.1f, 2f, gameObject, 50);
        if (CameraZoom.Instance) CameraZoom.Instance.OverrideZoomSet(50f, 0.1f, 1f, 1f, gameObject, 50);
    }

    private void Despawn()
    {
        isActive = false;
        if (TargetIsLocal)
        {
            if (CameraGlitch.Instance) CameraGlitch.Instance.PlayLong();
            if (CameraShake.Instance) CameraShake.Instance.Shake(3f, 0.2f);
            if (CameraShake.Instance) CameraShake.Instance.Shake(1f, 0.6f);
        }
        Destroy(gameObject);
    }

    // Ends the hold; with effects the jaw pops off, otherwise it just goes.
    internal void FinishAttack(bool _effects)
    {
        if (_effects) Despawn();
        else
        {
            isActive = false;
            Destroy(gameObject);
        }
    }
}
