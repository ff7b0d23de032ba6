// Stand-in for the host game's EnemySpinny (global namespace): a monster that locks a player in front of its roulette wheel and hurts them by the result.
using Photon.Pun;
using UnityEngine;

public class EnemySpinny : MonoBehaviour
{
    public enum State { Roaming, Investigate, Chase, GoToPlayer, RouletteStart, Roulette, RouletteRotate, RouletteStop, RouletteResult, RouletteEnd }

    const float LockRange = 2f, SpinTime = 3f;
    const int SmallDamage = 10, BigDamage = 50;

    public State currentState;
    private Enemy enemy;
    private PlayerAvatar playerTarget;
    private bool stateImpulse;
    private PhotonView photonView;
    private ParticleScriptExplosion particleScriptExplosion;
    private Vector3 lockPoint;
    private float stateTimer;

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        photonView = GetComponent<PhotonView>();
        particleScriptExplosion = GetComponentInChildren<ParticleScriptExplosion>(true);
    }

    void Update()
    {
        stateTimer -= Time.deltaTime;
        stateImpulse = false;
        if (!playerTarget)
        {
            if (currentState is not (State.Roaming or State.Investigate or State.RouletteEnd)) UpdateState(State.RouletteEnd);
            else if (currentState == State.RouletteEnd) UpdateState(State.Roaming);
            return;
        }
        if (currentState is State.Chase or State.GoToPlayer && Vector3.Distance(transform.position, playerTarget.transform.position) <= LockRange)
        {
            LockInPlayer();
            UpdateState(State.RouletteStart);
        }
        else if (currentState == State.RouletteStart) UpdateState(State.Roulette);
        else if (currentState is State.Roulette or State.RouletteRotate)
        {
            OverrideTargetPlayerCameraAim();
            if (stateTimer <= 0f) UpdateState(currentState == State.Roulette ? State.RouletteRotate : State.RouletteStop);
        }
        else if (currentState == State.RouletteStop) UpdateState(State.RouletteResult);
        else if (currentState == State.RouletteResult)
        {
            // The wheel lands on a small or a big hurt.
            if (Random.Range(0, 2) == 0) playerTarget.playerHealth.Hurt(SmallDamage, true, SemiFunc.EnemyGetIndex(enemy), false);
            else playerTarget.playerHealth.Hurt(BigDamage, false, SemiFunc.EnemyGetIndex(enemy), false);
            UpdateState(State.RouletteEnd);
        }
        else if (currentState == State.RouletteEnd)
        {
            UpdatePlayerTarget(-1);
            UpdateState(State.Roaming);
        }
    }

    void FixedUpdate()
    {
        if (playerTarget && currentState is >= State.RouletteStart and < State.RouletteEnd) MovePlayerLockPoint();
    }

    private void UpdateState(State _state)
    {
        currentState = _state;
        stateImpulse = true;
        stateTimer = SpinTime;
    }

    private void UpdatePlayerTargetRPC(int _playerID, PhotonMessageInfo _info) => UpdatePlayerTarget(_playerID);

    // -1 clears the target.
    private void UpdatePlayerTarget(int _playerID)
    {
        playerTarget = _playerID == -1 ? null : SemiFunc.PlayerAvatarGetFromPhotonID(_playerID);
        if (playerTarget && currentState is State.Roaming or State.Investigate) UpdateState(State.Chase);
    }

    // Hurting the wheel mid-spin makes it blow up.
    private void InterruptExplosion()
    {
        if (currentState is >= State.RouletteStart and < State.RouletteEnd) InterruptExplosionRPC();
    }

    public void InterruptExplosionRPC()
    {
        if (particleScriptExplosion) particleScriptExplosion.Spawn(transform.position, 1f, 30, 0);
        UpdateState(State.RouletteEnd);
    }

    private void LockInPlayer() => lockPoint = transform.position + transform.forward * LockRange;

    private void MovePlayerLockPoint() => playerTarget.transform.position = lockPoint;

    private void OverrideTargetPlayerCameraAim()
    {
        if (playerTarget.isLocal && CameraAim.Instance) CameraAim.Instance.AimTargetSet(transform.position, 0.1f, 4f, gameObject, 80);
    }
}
