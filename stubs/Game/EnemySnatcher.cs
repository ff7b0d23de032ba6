// Stand-in for the host game's EnemySnatcher (global namespace): a monster that grabs players with its tongue, punches, kicks and can be ridden.
using System.Collections.Generic;
using UnityEngine;

public class EnemySnatcher : MonoBehaviour
{
    // 11, 13, 14, 27, 33 and 34 are states in which it holds a player.
    public enum State
    {
        Idle, Chase, FrontPunch, FrontPunchHold, TongueGrab, FlingWave, FlingWaveEnd, FlingRotation, FlingRotationEnd, FlyHold,
        FlyHoldEnd, TongueEat, RotationHold = 13, RotationHoldEnd, JumpStart, JumpIdle, JumpEnd, Eject, EjectEnd,
        Mounted = 27, Throw1 = 33, Throw2
    }

    public enum TongueTargetType { None, Player, PhysGrabObject, Enemy }

    const float PunchRange = 2.5f, PunchRadius = 0.5f, KickRange = 2f, HoldDistance = 1.5f, ImpulseForce = 5f;
    const int KickDamage = 10, ZapDamage = 999;

    public Enemy enemy;
    public State currentState;
    public int frontPunchDamage = 25;
    private PlayerAvatar playerTarget;
    private TongueTargetType tongueTargetType;
    private int tongueTargetViewID;
    private int tongueCommandState;
    private SemiMounting mounting;
    private PlayerAvatar riderEjectPlayer;
    private readonly Collider[] punchHits = new Collider[16];

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        mounting = GetComponentInChildren<SemiMounting>();
    }

    void Update()
    {
        if (currentState == State.Chase && playerTarget)
        {
            RotationTrackPlayer();
            FrontPunchTry();
        }
        else if (currentState == State.FrontPunch) StateFrontPunch();
        else if (currentState == State.FrontPunchHold) UpdateState(State.Chase);
        else if (currentState is State.RotationHold or State.FlyHold or State.TongueEat) BackKickSenseTick();
        else if (currentState == State.Mounted) DefensiveAttackLogic();
        else if (currentState == State.Eject) RiderEjectKick();
    }

    void FixedUpdate()
    {
        if (!playerTarget) return;
        if (currentState is State.RotationHold or State.FlyHold or State.TongueEat) PlayerHoldLogic();
        else if (currentState is State.FlingWave or State.FlingRotation) PlayerTumbleForce();
    }

    private void UpdateState(State _state) => currentState = _state;

    private void PlayerTargetAssign(PlayerAvatar _player) => playerTarget = _player;

    public void SetPlayerTarget(PlayerAvatar _player)
    {
        PlayerTargetAssign(_player);
        if (_player && currentState == State.Idle) UpdateState(State.Chase);
    }

    public bool PlayerVisible(PlayerAvatar _player) =>
        _player && !_player.isDisabled && !Physics.Linecast(transform.position + Vector3.up, _player.transform.position + Vector3.up, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);

    private Vector3 PlayerTargetPosition() => playerTarget.isDisabled ? playerTarget.LastNavmeshPosition : playerTarget.transform.position;

    private void RotationTrackPlayer()
    {
        Vector3 look = playerTarget.transform.position - transform.position;
        look.y = 0f;
        if (look != Vector3.zero) transform.rotation = Quaternion.LookRotation(look);
    }

    // Starts a punch when the chased player is seen and within reach.
    public bool FrontPunchTry()
    {
        if (currentState != State.Chase || !playerTarget || !PlayerVisible(playerTarget)) return false;
        if (Vector3.Distance(transform.position, PlayerTargetPosition()) > PunchRange) return false;
        UpdateState(State.FrontPunch);
        return true;
    }

    private void StateFrontPunch()
    {
        Vector3 look = PlayerTargetPosition() - transform.position;
        look.y = 0f;
        if (look != Vector3.zero) transform.rotation = Quaternion.LookRotation(look);
        FrontPunchHurtTick();
        UpdateState(State.FrontPunchHold);
    }

    // Sweeps the fist in front of the monster; each player in it is hit once.
    public void FrontPunchHurtTick()
    {
        Vector3 start = transform.position + Vector3.up, end = start + transform.forward * PunchRange;
        int count = Physics.OverlapCapsuleNonAlloc(start, end, PunchRadius, punchHits, SemiFunc.LayerMaskGetShouldHits(), QueryTriggerInteraction.Collide);
        HashSet<PlayerAvatar> hit = new HashSet<PlayerAvatar>();
        for (int i = 0; i < count; i++)
        {
            PlayerAvatar player = punchHits[i].GetComponentInParent<PlayerAvatar>();
            if (!player || hit.Contains(player)) continue;
            hit.Add(player);
            FrontPunchHitApply(player);
        }
    }

    private void FrontPunchHitApply(PlayerAvatar _player)
    {
        if (_player.playerHealth) _player.playerHealth.Hurt(frontPunchDamage, false, SemiFunc.EnemyGetIndex(enemy), false);
    }

    private void BackKickHitApply(PlayerAvatar _player)
    {
        if (_player.playerHealth) _player.playerHealth.Hurt(KickDamage, false, SemiFunc.EnemyGetIndex(enemy), false);
        Push(_player, _player.transform.position - transform.position);
    }

    private void DeathZapPlayerApply(PlayerAvatar _player)
    {
        if (_player.playerHealth) _player.playerHealth.Hurt(ZapDamage, false, SemiFunc.EnemyGetIndex(enemy), false);
    }

    // Kicks back at a player other than the one it holds who comes close.
    private void BackKickSenseTick()
    {
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            if (player && !player.isDisabled && player != playerTarget && Vector3.Distance(player.transform.position, transform.position) <= KickRange)
                BackKickHitApply(player);
    }

    // A ridden snatcher zaps any other player who comes close.
    private void DefensiveAttackLogic()
    {
        PlayerAvatar rider = mounting ? mounting.Driver() : null;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            if (player && !player.isDisabled && player != rider && Vector3.Distance(player.transform.position, transform.position) <= KickRange)
                DeathZapPlayerApply(player);
    }

    private void TongueCommandSend(TongueTargetType _type, int _viewID, Vector3 _position)
    {
        tongueTargetType = _type;
        tongueTargetViewID = _viewID;
        tongueCommandState = _type == TongueTargetType.None ? 0 : 1;
    }

    private void TonguePlayerContact(PlayerAvatar _player) => SetStateTonguePlayerNow(_player);

    private bool SetStateTonguePlayerNow(PlayerAvatar _player)
    {
        if (!_player || _player.isDisabled) return false;
        TongueCommandSend(TongueTargetType.Player, _player.photonView ? _player.photonView.ViewID : 0, _player.transform.position);
        return SetStateGrabNow(true, _player);
    }

    private bool SetStateGrabNow(bool _tongue, PlayerAvatar _player)
    {
        if (!_player) return false;
        PlayerTargetAssign(_player);
        UpdateState(_tongue ? State.TongueEat : State.RotationHold);
        return true;
    }

    // A held player is kept in front of the mouth.
    private void PlayerHoldLogic() => playerTarget.transform.position = transform.position + transform.forward * HoldDistance + Vector3.up;

    private void PlayerTumbleForce() => Push(playerTarget, transform.forward);

    private void PlayerReleaseImpulseApply()
    {
        if (playerTarget) Push(playerTarget, transform.forward + Vector3.up);
    }

    private static void Push(PlayerAvatar _player, Vector3 _direction)
    {
        PlayerTumble tumble = _player.GetComponentInChildren<PlayerTumble>();
        if (!tumble) return;
        tumble.TumbleRequest(true, false);
        tumble.TumbleForce(_direction.normalized * ImpulseForce);
    }

    private void ReleaseGrabbedPlayer()
    {
        if (tongueCommandState == 0) return;
        PlayerReleaseImpulseApply();
        tongueCommandState = 0;
        if (currentState is State.RotationHold or State.FlyHold or State.TongueEat) UpdateState(State.Idle);
    }

    private void TongueFlingRotationReset()
    {
        if (currentState is State.FlingRotation or State.FlingRotationEnd) UpdateState(State.Idle);
    }

    private void TongueFlingWaveReset()
    {
        if (currentState is State.FlingWave or State.FlingWaveEnd) UpdateState(State.Idle);
    }

    // A rider is thrown off, kicked away when ejected.
    private void RiderDismount(bool _eject)
    {
        PlayerAvatar rider = mounting ? mounting.Driver() : null;
        if (!rider) return;
        if (_eject)
        {
            riderEjectPlayer = rider;
            UpdateState(State.Eject);
        }
        else UpdateState(State.Idle);
    }

    private void RiderEjectKick()
    {
        if (riderEjectPlayer) RiderEjectLaunch();
        UpdateState(State.EjectEnd);
    }

    private void RiderEjectLaunch()
    {
        Push(riderEjectPlayer, Vector3.up - transform.forward);
        riderEjectPlayer = null;
    }

    private void RiderEjectReset()
    {
        riderEjectPlayer = null;
        if (currentState is State.Eject or State.EjectEnd) UpdateState(State.Idle);
    }

    private void StateDespawn()
    {
        if (enemy && enemy.EnemyParent) enemy.EnemyParent.Despawn();
    }
}
