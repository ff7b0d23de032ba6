// Stand-in for the host game's damaging effects (global namespace): ParticleScriptExplosion (spawns
// explosions), ParticlePrefabExplosion (one blast that hurts what is around it, on the frame
// after it appears), SemiLaser (a beam kept alive by its owner, hurting where it ends),
// SlowProjectile (a staff's projectile: flies, bursts into its impact prefab), UraniumScript (a
// lasting harmful cloud) and SemiMounting (the seat a monster's rider sits in).
using UnityEngine;

// Applies a hurt collider once to every player, monster and loose object within a sphere (there
// is no physics step to raise trigger messages); traces a shot from a weapon's front.
static class HurtArea
{
    // Where a shot along the weapon's forward ends (the first thing not part of the weapon).
    internal static bool Trace(Transform weapon, float range, out Vector3 end)
    {
        float nearest = range;
        foreach (RaycastHit hit in Physics.RaycastAll(weapon.position, weapon.forward, range, SemiFunc.LayerMaskGetShouldHits(), QueryTriggerInteraction.Ignore))
            if (!hit.collider.transform.IsChildOf(weapon) && hit.distance < nearest) nearest = hit.distance;
        end = weapon.position + weapon.forward * nearest;
        return nearest < range;
    }

    internal static void Hit(HurtCollider hurt, Vector3 position, float radius)
    {
        foreach (Collider other in Physics.OverlapSphere(position, radius, ~0))
        {
            PlayerAvatar player = other.GetComponentInParent<PlayerAvatar>();
            Enemy enemy = player ? null : other.GetComponentInParent<Enemy>();
            PhysGrabObject item = player || enemy ? null : other.GetComponentInParent<PhysGrabObject>();
            if (player) hurt.PlayerHurt(player);
            else if (enemy) hurt.EnemyHurt(enemy);
            else if (item) hurt.PhysObjectHurt(item);
        }
    }
}

public class ParticleScriptExplosion : MonoBehaviour
{
    // A blast of the given size (radius in metres) hurting players and monsters by the given damage.
    public ParticlePrefabExplosion Spawn(Vector3 position, float size, int damage, int enemyDamage)
    {
        var blast = new GameObject("Explosion");
        blast.transform.position = position;
        HurtCollider hurt = blast.AddComponent<HurtCollider>();
        hurt.playerDamage = damage;
        hurt.enemyDamage = enemyDamage;
        ParticlePrefabExplosion explosion = blast.AddComponent<ParticlePrefabExplosion>();
        explosion.HurtCollider = hurt;
        explosion.explosionSize = size;
        return explosion;
    }
}

public class ParticlePrefabExplosion : MonoBehaviour
{
    public HurtCollider HurtCollider;
    internal float explosionSize = 1f;
    PlayerAvatar playerCausingHurt;
    bool exploded;

    void Update()
    {
        if (exploded) return;
        exploded = true;
        if (HurtCollider) HurtArea.Hit(HurtCollider, transform.position, explosionSize);
        Destroy(gameObject, 1f);
    }
}

public class SemiLaser : MonoBehaviour
{
    const float HitRadius = 0.5f;

    HurtCollider hurtCollider;
    bool isActive;
    float isActiveTimer;

    void Awake() => hurtCollider = GetComponentInChildren<HurtCollider>(true);

    void Update()
    {
        if (isActiveTimer > 0f && (isActiveTimer -= Time.deltaTime) <= 0f) isActive = false;
    }

    // Called every frame the beam should stay on; it hurts what stands where it ends.
    public void LaserActive(Vector3 startPosition, Vector3 endPosition, bool isHitting)
    {
        isActive = true;
        isActiveTimer = 0.1f;
        if (!hurtCollider || !isHitting) return;
        hurtCollider.transform.position = endPosition;
        HurtArea.Hit(hurtCollider, endPosition, HitRadius);
    }
}

public class SlowProjectile : MonoBehaviour
{
    const float Speed = 8f;
    const float AreaOfEffectRadius = 2f;

    // The projectile's own hit volume and the one its burst hurts with.
    public GameObject hurtCollider;
    public HurtCollider areaOfEffectHurtCollider;
    // What is left where the projectile bursts.
    public GameObject impactPrefab;
    GameObject spawner;
    float lifetime = 5f;
    bool done;

    public void SetSpawner(GameObject spawner) => this.spawner = spawner;

    // Flies straight on and bursts on the first thing it meets (not its own spawner).
    void Update()
    {
        if (done) return;
        float step = Speed * Time.deltaTime;
        foreach (RaycastHit hit in Physics.RaycastAll(transform.position, transform.forward, step, ~0, QueryTriggerInteraction.Ignore))
        {
            if (spawner && hit.collider.transform.IsChildOf(spawner.transform)) continue;
            transform.position = hit.point;
            ExplosionRPC();
            return;
        }
        transform.position += transform.forward * step;
        if ((lifetime -= Time.deltaTime) <= 0f) DestroyLogic();
    }

    public void ExplosionRPC()
    {
        done = true;
        if (areaOfEffectHurtCollider) HurtArea.Hit(areaOfEffectHurtCollider, transform.position, AreaOfEffectRadius);
        if (impactPrefab) Instantiate(impactPrefab).transform.position = transform.position;
        Destroy(gameObject);
    }

    // Out of time: the projectile fizzles where it is, leaving its impact.
    public void DestroyLogic()
    {
        done = true;
        if (impactPrefab) Instantiate(impactPrefab).transform.position = transform.position;
        Destroy(gameObject);
    }
}

public class UraniumScript : MonoBehaviour
{
    const float Radius = 2f;

    public HurtCollider hurtCollider;

    void Awake()
    {
        if (!hurtCollider) hurtCollider = GetComponentInChildren<HurtCollider>();
    }

    void Update()
    {
        if (hurtCollider) HurtArea.Hit(hurtCollider, hurtCollider.transform.position, Radius);
    }
}

public class SemiMounting : MonoBehaviour
{
    PlayerAvatar driver;

    public PlayerAvatar Driver() => driver;

    internal void Mount(PlayerAvatar player) => driver = player;

    internal void Dismount() => driver = null;
}
