// Stand-in for the host game's EnemyHeartHugger and its gas guider (global namespace): a monster whose gas draws players in before it charges and bites.
using System.Collections.Generic;
using UnityEngine;

public class EnemyHeartHugger : MonoBehaviour
{
    public enum State
    {
        Idle, Roam, ChargeEnter, Charge, ChargeAttack, ChargeEnd, ChargeLost, Attack, AttackHold, AttackEnd, Blocked,
        ReturningHome, Leave, Stunned, Despawn, Despawned
    }

    private class PlayersInGas
    {
        public PlayerAvatar playerAvatar;
    }

    const float GasRange = 5f, BiteRange = 1.5f, ChargeSpeed = 4f;

    public State currentState;
    private Enemy enemy;
    private PlayerAvatar currentTarget;
    private bool hasTarget;
    private PlayerAvatar networkTargetPending;
    private int networkTargetViewID = -1;
    private bool networkTargetDirty;
    private List<PlayersInGas> playersInGas = new List<PlayersInGas>();
    private List<PlayerAvatar> playersInGasClient = new List<PlayerAvatar>();
    private GameObject biteHurtCollider;
    private bool doDespawn;

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        HurtCollider bite = GetComponentInChildren<HurtCollider>(true);
        if (bite) biteHurtCollider = bite.gameObject;
    }

    void Update()
    {
        if (networkTargetDirty)
        {
            networkTargetDirty = false;
            currentTarget = networkTargetPending;
            networkTargetPending = null;
            hasTarget = currentTarget;
            networkTargetViewID = hasTarget && currentTarget.photonView ? currentTarget.photonView.ViewID : -1;
        }
        if (currentState is State.Idle or State.Roam)
        {
            foreach (PlayerAvatar player in SemiFunc.PlayerGetAllPlayerAvatarWithinRange(GasRange, transform.position, false, SemiFunc.LayerMaskGetVisionObstruct()))
                if (!PlayerIsOnCooldown(player)) PlayerInGas(player);
            if (!hasTarget && playersInGas.Count > 0)
            {
                currentTarget = playersInGas[0].playerAvatar;
                hasTarget = true;
                StateSet(State.ChargeEnter);
            }
        }
        if (playersInGas.Count > 0)
        {
            PhysGrabberDisable();
            OverrideVisualToEnchantedForAllCapturedLocalPlayers();
        }
        if (currentState == State.ChargeEnter) StateSet(State.Charge);
        else if (currentState == State.Charge && !currentTarget) StateSet(State.ChargeLost);
        else if (currentState == State.ChargeAttack)
        {
            JumpScareAtChompStart();
            JumpScareAtChompStartForceLookAtHead();
            StateSet(State.Attack);
        }
        else if (currentState == State.Attack)
        {
            HurtCollider bite = biteHurtCollider ? biteHurtCollider.GetComponent<HurtCollider>() : null;
            if (bite && currentTarget) bite.PlayerHurt(currentTarget);
            StateSet(State.AttackEnd);
        }
        else if (currentState is State.ChargeLost or State.AttackEnd)
        {
            if (currentTarget) RemovePlayerFromGas(currentTarget);
            currentTarget = null;
            hasTarget = false;
            StateSet(State.Idle);
        }
        else if (currentState == State.Despawn) StateDegrow();
    }

    // The charge carries the monster to its target.
    void FixedUpdate()
    {
        if (currentState != State.Charge || !currentTarget) return;
        transform.position = Vector3.MoveTowards(transform.position, currentTarget.transform.position, ChargeSpeed * Time.fixedDeltaTime);
        if (Vector3.Distance(transform.position, currentTarget.transform.position) <= BiteRange) StateSet(State.ChargeAttack);
    }

    private void StateSet(State _state) => currentState = _state;

    // A player already held by the gas is not caught again.
    private bool PlayerIsOnCooldown(PlayerAvatar _player) => playersInGas.Exists(gas => gas.playerAvatar == _player);

    private void PlayerInGas(PlayerAvatar _player)
    {
        playersInGas.Add(new PlayersInGas { playerAvatar = _player });
        if (!playersInGasClient.Contains(_player)) playersInGasClient.Add(_player);
        EnemyHeartHuggerGasGuider guider = new GameObject("GasGuider").AddComponent<EnemyHeartHuggerGasGuider>();
        guider.enemyHeartHugger = this;
        guider.player = _player;
    }

    public void RemovePlayerFromGas(PlayerAvatar _player)
    {
        playersInGas.RemoveAll(gas => gas.playerAvatar == _player);
        playersInGasClient.Remove(_player);
        if (_player && _player.physGrabber) _player.physGrabber.enabled = true;
        foreach (EnemyHeartHuggerGasGuider guider in FindObjectsByType<EnemyHeartHuggerGasGuider>(FindObjectsSortMode.None))
            if (guider.enemyHeartHugger == this && guider.player == _player) Destroy(guider.gameObject);
        if (currentTarget != _player) return;
        currentTarget = null;
        hasTarget = false;
    }

    private void DespawnStart()
    {
        doDespawn = true;
        StateSet(State.Despawn);
    }

    // Shrinking away; when it leads to a despawn the monster leaves the level.
    private void StateDegrow()
    {
        if (!doDespawn) return;
        doDespawn = false;
        StateSet(State.Despawned);
        if (enemy && enemy.EnemyParent) enemy.EnemyParent.Despawn();
    }

    private void PhysGrabberDisable()
    {
        foreach (PlayersInGas gas in playersInGas)
            if (gas.playerAvatar && gas.playerAvatar.isLocal && gas.playerAvatar.physGrabber) gas.playerAvatar.physGrabber.enabled = false;
    }

    private void JumpScareAtChompStart()
    {
        if (currentTarget && currentTarget.isLocal && CameraGlitch.Instance) CameraGlitch.Instance.PlayShort();
    }

    private void JumpScareAtChompStartForceLookAtHead()
    {
        if (currentTarget && currentTarget.isLocal && CameraAim.Instance) CameraAim.Instance.AimTargetSet(transform.position, 0.5f, 4f, gameObject, 90);
    }

    private void OverrideVisualToEnchantedForAllCapturedLocalPlayers()
    {
        foreach (PlayersInGas gas in playersInGas)
            if (gas.playerAvatar && gas.playerAvatar.isLocal) gas.playerAvatar.OverridePupilSize(2f, 5, 1f, 1f, 1f, 1f, 0.25f);
    }
}

// Pulls one gassed player toward the monster until the gas lets go.
public class EnemyHeartHuggerGasGuider : MonoBehaviour
{
    const float PullSpeed = 1f;

    internal EnemyHeartHugger enemyHeartHugger;
    internal PlayerAvatar player;

    void Update()
    {
        if (!enemyHeartHugger || !player || player.isDisabled) Destroy(gameObject);
    }

    void FixedUpdate()
    {
        if (enemyHeartHugger && player)
            player.transform.position = Vector3.MoveTowards(player.transform.position, enemyHeartHugger.transform.position, PullSpeed * Time.fixedDeltaTime);
    }
}
