// Stand-in for the host game's EnemyBeamer (global namespace): a monster that seeks a player, fires a laser from range and pushes up close.
using UnityEngine;

public class EnemyBeamer : MonoBehaviour
{
    public enum State { Idle, Seek, Follow, Activate, Precharge, BeamStart, Beam, BeamFire, Push, ReturnToSupport }

    const float MeleeRange = 2.5f, LaserCooldown = 5f;

    public State currentState;
    private Enemy enemy;
    private PlayerAvatar playerTarget;
    private PlayerAvatar networkTargetPending;
    private int networkTargetSentViewID = -1;
    private Vector3 seekDestination;
    private SemiLaser laser;
    private Transform laserStartTransform;
    private Vector3 hitPosition;
    private bool hitPositionImpact;
    private float laserCooldown;

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        laser = GetComponentInChildren<SemiLaser>(true);
        laserStartTransform = transform;
    }

    void Update()
    {
        laserCooldown -= Time.deltaTime;
        if (networkTargetPending)
        {
            playerTarget = networkTargetPending;
            networkTargetSentViewID = playerTarget.photonView ? playerTarget.photonView.ViewID : 0;
            networkTargetPending = null;
        }
        if (!playerTarget)
        {
            if (currentState != State.Idle) UpdateState(State.Idle);
            return;
        }
        if (currentState is State.Seek or State.Follow) seekDestination = playerTarget.transform.position;
        else if (currentState == State.BeamStart) StateAttackStart();
        else if (currentState is State.Beam or State.BeamFire) VerticalAimLogic();
        else if (currentState == State.Push) StateMeleeStart();
    }

    private void UpdateState(State _state) => currentState = _state;

    private void NetworkTargetQueue(PlayerAvatar _player) => networkTargetPending = _player;

    private void OnVision()
    {
        PlayerAvatar seen = enemy && enemy.Vision ? enemy.Vision.onVisionTriggeredPlayer : null;
        if (!seen) return;
        playerTarget = seen;
        NetworkTargetQueue(seen);
        if (Vector3.Distance(playerTarget.transform.position, transform.position) <= MeleeRange) UpdateState(State.Push);
        else if (laserCooldown <= 0f) UpdateState(State.Precharge);
        else UpdateState(State.Seek);
    }

    private void StateAttackStart()
    {
        hitPosition = playerTarget.transform.position;
        laserCooldown = LaserCooldown;
        UpdateState(State.Beam);
    }

    // The beam follows the target up and down.
    private void VerticalAimLogic()
    {
        hitPosition = playerTarget.transform.position;
        hitPositionImpact = !Physics.Linecast(laserStartTransform.position, hitPosition, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
    }

    private void StateMeleeStart()
    {
        hitPosition = playerTarget.transform.position;
        if (laserCooldown > 0f) return;
        MeleeTriggerRPC();
    }

    private void MeleeTriggerRPC()
    {
        if (playerTarget && Vector3.Distance(playerTarget.transform.position, transform.position) <= MeleeRange) UpdateState(State.ReturnToSupport);
    }
}
