// Stand-in for the host game's EnemyHunter (global namespace): a monster that listens for players and shoots at the point it locked its aim on.
using Photon.Pun;
using UnityEngine;

public class EnemyHunter : MonoBehaviour
{
    public enum State { Investigate, Notice, Hunt }

    const float InvestigateRange = 6f, ShotInterval = 2f, ShotRange = 30f, ShotRadius = 0.3f, HitboxOffset = 0.25f, HitRadius = 1f;

    public Enemy enemy;
    public HurtCollider hurtCollider;
    public Transform gunAimTransform;
    public State currentState;
    private bool investigatePointHasTransform;
    private Transform investigatePointTransform;
    private bool stateImpulse;
    private float shotTimer;
    private PhotonView photonView;

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        photonView = GetComponent<PhotonView>();
        if (!hurtCollider) hurtCollider = GetComponentInChildren<HurtCollider>(true);
        if (!gunAimTransform) gunAimTransform = enemy ? enemy.CenterTransform : transform;
    }

    void Update()
    {
        // The shot's hit box is live for one frame.
        if (hurtCollider && hurtCollider.gameObject.activeSelf) hurtCollider.gameObject.SetActive(false);
        if (investigatePointHasTransform && !investigatePointTransform) investigatePointHasTransform = false;
        shotTimer -= Time.deltaTime;
        if (stateImpulse) shotTimer = 0f;
        stateImpulse = false;
        if (currentState == State.Investigate) InvestigateTransformGet();
        if (currentState is State.Investigate or State.Notice && investigatePointHasTransform) UpdateState(State.Hunt);
        else if (currentState == State.Hunt && !investigatePointHasTransform) UpdateState(State.Investigate);
        else if (currentState == State.Hunt && shotTimer <= 0f)
        {
            // While hunting it fires at the locked aim point every few seconds.
            gunAimTransform.LookAt(investigatePointTransform.position);
            StateShoot();
            shotTimer = ShotInterval;
        }
    }

    private void UpdateState(State _state)
    {
        currentState = _state;
        stateImpulse = true;
    }

    // Locks the aim on a player heard or seen near the monster.
    private void InvestigateTransformGet()
    {
        foreach (Collider hit in Physics.OverlapSphere(transform.position, InvestigateRange, SemiFunc.LayerMaskGetShouldHits()))
        {
            PlayerAvatar player = hit.GetComponentInParent<PlayerAvatar>();
            if (!player || !player.PlayerVisionTarget) continue;
            investigatePointTransform = player.PlayerVisionTarget.VisionTransform;
            investigatePointHasTransform = true;
            return;
        }
    }

    public void StateShoot()
    {
        Vector3 endPosition;
        Vector3 origin = gunAimTransform.position, direction = gunAimTransform.forward;
        Vector3 impact = origin + direction * ShotRange;
        float nearest = ShotRange;
        foreach (RaycastHit hit in Physics.SphereCastAll(origin, ShotRadius, direction, ShotRange, SemiFunc.LayerMaskGetShouldHits()))
            if (hit.distance < nearest && hit.collider.GetComponentInParent<Enemy>() != enemy) (nearest, impact) = (hit.distance, hit.point);
        endPosition = impact - direction * HitboxOffset;
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(ShootRPC), RpcTarget.All, endPosition);
        else ShootRPC(endPosition);
    }

    private void ShootRPC(Vector3 _endPosition)
    {
        hurtCollider.transform.position = _endPosition;
        hurtCollider.gameObject.SetActive(true);
        if (!hurtCollider.gameObject.activeSelf) return;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetAllPlayerAvatarWithinRange(HitRadius, _endPosition, false, SemiFunc.LayerMaskGetVisionObstruct()))
            hurtCollider.PlayerHurt(player);
    }

    // Being picked up makes the monster notice the grabber.
    private void OnGrabbed() => UpdateState(State.Notice);
}
