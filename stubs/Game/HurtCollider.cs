// Stand-in for the host game's HurtCollider (global namespace): an attack volume with its damage settings; it hurts the players, monsters and objects it is pointed at.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Hurts whatever touches the trigger: the toucher's parents are searched for a player, then a
/// monster, then a physics object, and only the first one found is hit. A cooldown table, emptied
/// on enable and shared by all three, lets each target be hit once per playerDamageCooldown.
/// Players may also tumble, a monster other than enemyHost dies, is hurt or is despawned, and
/// objects are pushed.
/// </summary>
public class HurtCollider : MonoBehaviour
{
    const int KillDamage = 999;

    public Enemy enemyHost;
    public bool playerLogic = true;
    public bool playerKill;
    public int playerDamage;
    public float playerDamageCooldown;
    public float playerHitForce;
    public float playerTumbleForce;
    public float playerTumbleTorque;
    public bool enemyKill;
    public int enemyDamage;
    private Collider Collider;
    private PlayerAvatar playerCausingHurt;
    private PlayerAvatar playerCausingHurtOverride;
    private readonly Dictionary<Object, float> hitTimes = new Dictionary<Object, float>();

    void Awake() => Collider = GetComponent<Collider>();

    private void OnEnable() => hitTimes.Clear();

    private void OnTriggerStay(Collider other)
    {
        PlayerAvatar player = other.GetComponentInParent<PlayerAvatar>();
        if (player) { PlayerHurt(player); return; }
        Enemy enemy = other.GetComponentInParent<Enemy>();
        if (enemy) { EnemyHurt(enemy); return; }
        PhysGrabObject item = other.GetComponentInParent<PhysGrabObject>();
        if (item) PhysObjectHurt(item);
    }

    // True when the target was hit less than playerDamageCooldown ago; otherwise the hit is recorded.
    private bool Cooling(Object target)
    {
        if (hitTimes.TryGetValue(target, out float at) && Time.time - at < playerDamageCooldown) return true;
        hitTimes[target] = Time.time;
        return false;
    }

    internal void PlayerHurt(PlayerAvatar _player)
    {
        if (!playerLogic || !_player || _player.isDisabled || Cooling(_player)) return;
        int enemyIndex = enemyHost ? SemiFunc.EnemyGetIndex(enemyHost) : -1;
        if (playerKill) _player.playerHealth.Hurt(KillDamage, false, enemyIndex, false);
        else if (playerDamage > 0) _player.playerHealth.Hurt(playerDamage, false, enemyIndex, false);
        if (playerTumbleForce <= 0f && playerTumbleTorque <= 0f) return;
        PlayerTumble tumble = _player.GetComponentInChildren<PlayerTumble>();
        if (!tumble) return;
        Vector3 push = (_player.transform.position - transform.position).normalized;
        tumble.TumbleRequest(true, false);
        tumble.TumbleForce(push * (playerTumbleForce + playerHitForce));
        tumble.TumbleTorque(Vector3.Cross(Vector3.up, push) * playerTumbleTorque);
    }

    internal bool EnemyHurt(Enemy _enemy)
    {
        if (!_enemy || _enemy == enemyHost || Cooling(_enemy)) return false;
        EnemyHealth health = _enemy.Health;
        Vector3 direction = (_enemy.transform.position - transform.position).normalized;
        if (!health)
        {
            // A monster without health can only be removed outright.
            if (!enemyKill || !_enemy.EnemyParent) return false;
            _enemy.EnemyParent.Despawn();
            return true;
        }
        if (enemyKill) health.Death(direction);
        else if (enemyDamage > 0) health.Hurt(enemyDamage, direction);
        else return false;
        return true;
    }

    internal void PhysObjectHurt(PhysGrabObject _physGrabObject)
    {
        if (!_physGrabObject || !_physGrabObject.rb || Cooling(_physGrabObject)) return;
        _physGrabObject.rb.AddForce((_physGrabObject.transform.position - transform.position).normalized * playerHitForce, ForceMode.VelocityChange);
    }
}
