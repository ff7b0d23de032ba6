// Stand-in for the host game's shop items (global namespace): ItemAttributes (the item's kind),
// ItemToggle (the holder's use button: the right mouse button, remembering who pressed it), the
// guns (a traced bullet or a laser), the melee weapons (a swing, a whip crack, an exploding
// hammer), the C.A.R.T. laser and cannon, the staffs (they fire SlowProjectiles), and the items
// the code only recognises by kind.
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

public class ItemAttributes : MonoBehaviour
{
    public SemiFunc.itemType itemType;
}

public class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    int playerTogglePhotonID;
    PhysGrabObject physGrabObject;
    PhotonView photonView;
    // A use not yet acted on by the item.
    bool toggleImpulse;

    void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        photonView = GetComponent<PhotonView>();
    }

    // The local player holding the item uses it with the right mouse button.
    void Update()
    {
        if (!physGrabObject || !physGrabObject.grabbedLocal || !Mouse.current.rightButton.wasPressedThisFrame) return;
        PlayerAvatar player = PlayerAvatar.instance;
        int viewID = player && player.photonView ? player.photonView.ViewID : 0;
        if (GameManager.Multiplayer()) photonView.RPC(nameof(ToggleItemRPC), RpcTarget.All, !toggleState, viewID);
        else ToggleItemRPC(!toggleState, viewID);
    }

    void ToggleItemRPC(bool toggle, int player)
    {
        toggleState = toggle;
        playerTogglePhotonID = player;
        toggleImpulse = true;
    }

    // True once for each use.
    internal bool TakeImpulse()
    {
        bool impulse = toggleImpulse;
        toggleImpulse = false;
        return impulse;
    }
}

// Each use fires one bullet along the barrel (forward), up to gunRange.
public class ItemGun : MonoBehaviour
{
    const float BulletRadius = 0.3f;

    public float gunRange = 30f;
    HurtCollider hurtCollider;
    ItemToggle itemToggle;
    PhysGrabObject physGrabObject;
    PhotonView photonView;
    ItemGunLaser laser;
    Vector3 bulletEnd;
    bool bulletPending;

    void Awake()
    {
        itemToggle = GetComponent<ItemToggle>();
        physGrabObject = GetComponent<PhysGrabObject>();
        photonView = GetComponent<PhotonView>();
        laser = GetComponent<ItemGunLaser>();
        hurtCollider = GetComponentInChildren<HurtCollider>(true);
    }

    // The bullet's collider hurts where the shot ended on the frame after it.
    void Update()
    {
        if (bulletPending)
        {
            bulletPending = false;
            HurtArea.Hit(hurtCollider, bulletEnd, BulletRadius);
        }
        if (laser || !itemToggle || !itemToggle.TakeImpulse()) return;
        if (GameManager.Multiplayer()) photonView.RPC(nameof(ShootRPC), RpcTarget.All);
        else ShootRPC(default);
    }

    void ShootRPC(PhotonMessageInfo info)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        bool hit = HurtArea.Trace(transform, gunRange, out Vector3 end);
        if (GameManager.Multiplayer()) photonView.RPC(nameof(ShootBulletRPC), RpcTarget.All, transform.position, end, hit, BulletRadius);
        else ShootBulletRPC(transform.position, end, hit, BulletRadius, default);
    }

    void ShootBulletRPC(Vector3 startPosition, Vector3 endPosition, bool hit, float radius, PhotonMessageInfo info)
    {
        if (!hit || !hurtCollider) return;
        hurtCollider.transform.position = endPosition;
        bulletEnd = endPosition;
        bulletPending = true;
    }
}

// A laser gun: each use keeps the beam on along the barrel for a while.
public class ItemGunLaser : MonoBehaviour
{
    const float ShootTime = 2f;

    public SemiLaser semiLaser;
    ItemGun itemGun;
    ItemToggle itemToggle;
    float shootTimer;

    void Awake()
    {
        itemGun = GetComponent<ItemGun>();
        itemToggle = GetComponent<ItemToggle>();
        if (!semiLaser) semiLaser = GetComponentInChildren<SemiLaser>(true);
    }

    void Update()
    {
        if (itemToggle && itemToggle.TakeImpulse()) OnStateShootStart();
        if (shootTimer <= 0f) return;
        shootTimer -= Time.deltaTime;
        bool hit = HurtArea.Trace(transform, itemGun.gunRange, out Vector3 end);
        semiLaser.LaserActive(transform.position, end, hit);
    }

    void OnStateShootStart() => shootTimer = ShootTime;
}

// A use swings the weapon: for a moment its hurt collider strikes what is around it.
public class ItemMelee : MonoBehaviour
{
    const float SwingTime = 0.3f;
    const float Reach = 0.6f;

    HurtCollider hurtCollider;
    ItemToggle itemToggle;
    float swingTimer;

    void Awake()
    {
        itemToggle = GetComponent<ItemToggle>();
        hurtCollider = GetComponentInChildren<HurtCollider>(true);
    }

    void Update()
    {
        if (itemToggle && itemToggle.TakeImpulse()) swingTimer = SwingTime;
        if (swingTimer <= 0f) return;
        swingTimer -= Time.deltaTime;
        StateSwinging();
    }

    void StateSwinging()
    {
        if (hurtCollider) HurtArea.Hit(hurtCollider, hurtCollider.transform.position, Reach);
    }
}

// A use cracks the whip: its crack collider strikes where the tip is.
public class ItemMeleeWhip : MonoBehaviour
{
    const float Reach = 0.5f;

    public HurtCollider crackHurtCollider;
    PlayerAvatar holder;
    ItemToggle itemToggle;
    PhysGrabObject physGrabObject;

    void Awake()
    {
        itemToggle = GetComponent<ItemToggle>();
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    void Update()
    {
        holder = physGrabObject && physGrabObject.playerGrabbing.Count > 0 ? physGrabObject.playerGrabbing[0].playerAvatar : null;
        if (itemToggle && itemToggle.TakeImpulse()) CrackImpactPlay();
    }

    void CrackImpactPlay()
    {
        if (crackHurtCollider) HurtArea.Hit(crackHurtCollider, crackHurtCollider.transform.position, Reach);
    }
}

// A use makes the hammer's head burst in a small explosion.
public class ItemMeleeInflatableHammer : MonoBehaviour
{
    ParticleScriptExplosion particleScriptExplosion;
    ItemToggle itemToggle;
    PhotonView photonView;

    void Awake()
    {
        particleScriptExplosion = GetComponent<ParticleScriptExplosion>();
        itemToggle = GetComponent<ItemToggle>();
        photonView = GetComponent<PhotonView>();
    }

    void Update()
    {
        if (!itemToggle || !itemToggle.TakeImpulse()) return;
        if (GameManager.Multiplayer()) photonView.RPC(nameof(ExplosionRPC), RpcTarget.All);
        else ExplosionRPC();
    }

    void ExplosionRPC()
    {
        ParticlePrefabExplosion blast = particleScriptExplosion.Spawn(transform.position, 1f, 0, 25);
        blast.transform.rotation = transform.rotation;
    }
}

// The C.A.R.T. laser: a use keeps its beam on along the cart's front for a while.
public class ItemCartLaser : MonoBehaviour
{
    const float ShootTime = 3f;
    const float Range = 15f;

    public SemiLaser semiLaser;
    ItemToggle itemToggle;
    float shootTimer;
    bool stateStart;

    void Awake() => itemToggle = GetComponent<ItemToggle>();

    void Update()
    {
        if (itemToggle && itemToggle.TakeImpulse())
        {
            shootTimer = ShootTime;
            stateStart = true;
        }
        if (shootTimer <= 0f) return;
        shootTimer -= Time.deltaTime;
        StateShooting();
    }

    void StateShooting()
    {
        stateStart = false;
        if (!semiLaser) return;
        bool hit = HurtArea.Trace(transform, Range, out Vector3 end);
        semiLaser.LaserActive(transform.position, end, hit);
    }
}

// The C.A.R.T. cannon: a use fires a shell whose hurt collider (a child) strikes where it lands.
public class ItemCartCannon : MonoBehaviour
{
    const float Range = 30f;
    const float BlastRadius = 1.5f;

    ItemToggle itemToggle;
    PhotonView photonView;

    void Awake()
    {
        itemToggle = GetComponent<ItemToggle>();
        photonView = GetComponent<PhotonView>();
    }

    void Update()
    {
        if (!itemToggle || !itemToggle.TakeImpulse()) return;
        if (GameManager.Multiplayer()) photonView.RPC(nameof(ShootBulletRPC), RpcTarget.All);
        else ShootBulletRPC();
    }

    public void ShootBulletRPC()
    {
        HurtArea.Trace(transform, Range, out Vector3 end);
        HurtCollider shell = GetComponentInChildren<HurtCollider>(true);
        if (!shell) return;
        shell.transform.position = end;
        HurtArea.Hit(shell, end, BlastRadius);
    }
}

// A staff fires its projectile along its front on each use.
public abstract class ItemStaff : MonoBehaviour
{
    public SlowProjectile projectilePrefab;
    ItemToggle itemToggle;

    void Awake() => itemToggle = GetComponent<ItemToggle>();

    void Update()
    {
        if (!projectilePrefab || !itemToggle || !itemToggle.TakeImpulse()) return;
        SlowProjectile projectile = Instantiate(projectilePrefab);
        projectile.transform.SetPositionAndRotation(transform.position + transform.forward * 0.5f, transform.rotation);
        projectile.SetSpawner(gameObject);
    }
}

public class ItemStaffTorque : ItemStaff { }
public class ItemStaffVoid : ItemStaff { }
public class ItemStaffZeroGravity : ItemStaff { }

// Items the code tells apart only by their kind.
public class ItemCartCannonMain : MonoBehaviour { }
public class ItemGrenade : MonoBehaviour { }
public class ItemMine : MonoBehaviour { }
public class ItemMineStun : MonoBehaviour { }
public class ItemLeafBlower : MonoBehaviour { }
public class ItemRubberDuck : MonoBehaviour { }
