// Stand-in for the host game's EnemyHealth (global namespace): a monster's hit points; Hurt lowers them and Death despawns through EnemyParent.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class EnemyHealth : MonoBehaviour
{
    // The monster's full health, which it starts with.
    public int health = 100;
    private Enemy enemy;
    internal int healthCurrent;
    private float damageResistance;
    private List<Material> instancedMaterials = new List<Material>();

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        if (enemy) enemy.Health = this;
        healthCurrent = health;
    }

    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (healthCurrent <= 0) return;
        healthCurrent -= (int)(_damage * (1f - damageResistance));
        if (healthCurrent <= 0) Death(_hurtDirection);
    }

    public void Death(Vector3 _deathDirection) => DeathRPC(_deathDirection, default);

    private void DeathRPC(Vector3 _deathDirection, PhotonMessageInfo _info)
    {
        if (enemy && enemy.EnemyParent) enemy.EnemyParent.Despawn();
    }
}
