// Stand-in for the host game's head-monster parts (global namespace): EnemyHeadController, EnemyHeadAnimationSystem, EnemyTriggerAttack and EnemyAttackStuckPhysObject.
using Photon.Pun;
using UnityEngine;

public class EnemyHeadController : MonoBehaviour
{
    public EnemyHeadAnimationSystem AnimationSystem;
    public Transform LookAtTransform;
    private Enemy Enemy;

    void Awake()
    {
        Enemy = GetComponentInParent<Enemy>();
        if (!AnimationSystem) AnimationSystem = GetComponentInChildren<EnemyHeadAnimationSystem>();
    }

    void Update()
    {
        if (Enemy && LookAtTransform && Enemy.TargetPlayerAvatar) LookAtTransform.LookAt(Enemy.TargetPlayerAvatar.transform.position);
    }
}

public class EnemyHeadAnimationSystem : MonoBehaviour
{
    public Enemy Enemy;
    public EnemyTriggerAttack EnemyTriggerAttack;
    private bool IdleBiteTrigger;
    private HurtCollider biteHurtCollider;

    void Awake()
    {
        Enemy = GetComponentInParent<Enemy>();
        if (!EnemyTriggerAttack && Enemy) EnemyTriggerAttack = Enemy.GetComponentInChildren<EnemyTriggerAttack>();
        biteHurtCollider = GetComponentInChildren<HurtCollider>(true);
    }

    void Update()
    {
        if (EnemyTriggerAttack && EnemyTriggerAttack.Attack)
        {
            EnemyTriggerAttack.Attack = false;
            ChaseBiteTrigger();
        }
        if (IdleBiteTrigger)
        {
            IdleBiteTrigger = false;
            IdleBite();
        }
    }

    // A bite at whatever is stuck in front of the head.
    public void AttackStuckPhysObject() => IdleBiteTrigger = true;

    private void ChaseBiteTrigger() => ChaseBiteTriggerRPC(default);

    private void ChaseBiteTriggerRPC(PhotonMessageInfo _info) => PlayChaseBiteImpact();

    private void PlayChaseBiteImpact()
    {
        if (biteHurtCollider && Enemy && Enemy.TargetPlayerAvatar) biteHurtCollider.PlayerHurt(Enemy.TargetPlayerAvatar);
    }

    private void IdleBite() => IdleBiteRPC(default);

    private void IdleBiteRPC(PhotonMessageInfo _info) => IdleBiteImpact();

    private void IdleBiteImpact()
    {
        PhysGrabObject stuck = Enemy && Enemy.AttackStuckPhysObject ? Enemy.AttackStuckPhysObject.TargetObject : null;
        if (biteHurtCollider && stuck) biteHurtCollider.PhysObjectHurt(stuck);
    }
}

public class EnemyTriggerAttack : MonoBehaviour
{
    public Enemy Enemy;
    internal bool Attack;

    void Awake() => Enemy = GetComponentInParent<Enemy>();

    // A player inside the trigger is attacked once this monster has seen them.
    private void OnTriggerStay(Collider other)
    {
        PlayerTrigger trigger = other.GetComponent<PlayerTrigger>();
        if (!trigger || !trigger.PlayerAvatar || !Enemy || !Enemy.Vision) return;
        PhotonView view = trigger.PlayerAvatar.photonView;
        if (Enemy.Vision.VisionTriggered.TryGetValue(view ? view.ViewID : 0, out bool seen) && seen) Attack = true;
    }
}

public class EnemyAttackStuckPhysObject : MonoBehaviour
{
    public float Range = 1f;
    private Enemy Enemy;
    private bool Active;
    internal PhysGrabObject TargetObject;

    void Awake()
    {
        Enemy = GetComponentInParent<Enemy>();
        if (Enemy) Enemy.AttackStuckPhysObject = this;
    }

    void Update()
    {
        if (Active) Active = TargetObject;
        else Active = Check();
    }

    // Looks for a grabbable object within Range of the monster's centre.
    private bool Check()
    {
        TargetObject = null;
        if (Active || !Enemy) return false;
        foreach (Collider hit in Physics.OverlapSphere(Enemy.CenterTransform.position, Range, ~0))
        {
            TargetObject = hit.GetComponentInParent<PhysGrabObject>();
            if (TargetObject) return true;
        }
        return false;
    }
}
