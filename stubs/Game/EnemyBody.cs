// Stand-in for the host game's EnemyRigidbody and EnemyNavMeshAgent (global namespace): a monster's physical body and its walker.
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

public class EnemyRigidbody : MonoBehaviour
{
    public Collider playerCollision;
    public UnityEvent onTouchPlayer = new UnityEvent();
    public PlayerAvatar onTouchPlayerAvatar;
    public Enemy enemy;
    private Rigidbody rb;
    private PhysGrabObjectImpactDetector impactDetector;
    internal PlayerAvatar onGrabbedPlayerAvatar;
    private float followPositionDisabled, followRotationDisabled;

    void Awake()
    {
        enemy = GetComponentInParent<Enemy>();
        if (enemy) enemy.Rigidbody = this;
        rb = GetComponent<Rigidbody>();
        impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
    }

    // While following is on, the body is kept on the enemy's position and facing.
    void FixedUpdate()
    {
        followPositionDisabled -= Time.fixedDeltaTime;
        followRotationDisabled -= Time.fixedDeltaTime;
        if (!enemy || transform == enemy.transform) return;
        if (followPositionDisabled <= 0f) transform.position = enemy.transform.position;
        if (followRotationDisabled <= 0f) transform.rotation = enemy.transform.rotation;
    }

    public void DisableFollowPosition(float time, float resetSpeed) => followPositionDisabled = time;

    public void DisableFollowRotation(float time, float resetSpeed) => followRotationDisabled = time;

    public void OnCollisionStay(Collision other)
    {
        PlayerAvatar player = other.collider ? other.collider.GetComponentInParent<PlayerAvatar>() : null;
        if (!player) return;
        onTouchPlayerAvatar = player;
        onTouchPlayer.Invoke();
    }
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    private float stopTimer;

    void Awake()
    {
        Enemy enemy = GetComponentInParent<Enemy>();
        if (enemy) enemy.NavMeshAgent = this;
    }

    void Update() => stopTimer -= Time.deltaTime;

    public void Stop(float time) => stopTimer = time;

    public void Warp(Vector3 position, bool force) => transform.position = position;

    public bool OnNavmesh(Vector3 position, float range, bool checkPit) =>
        NavMesh.SamplePosition(position, out NavMeshHit hit, range, NavMesh.AllAreas);
}
