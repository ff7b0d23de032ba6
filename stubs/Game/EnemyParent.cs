// Stand-in for the host game's EnemyParent (global namespace): the spawn root of a monster; spawning and despawning switch its Enemy on and off; a killed one drops a valuable.
using Photon.Pun;

public class EnemyParent : UnityEngine.MonoBehaviour
{
    internal Enemy Enemy;
    internal bool Spawned;
    private float valuableSpawnTimer;

    void Awake() => Enemy = GetComponentInChildren<Enemy>(true);

    void Start() => SpawnRPC(default);

    // A killed monster leaves a valuable where it stood, unless its drop timer is still running.
    public void Despawn()
    {
        if (Enemy && Enemy.Health && Enemy.Health.healthCurrent <= 0 && valuableSpawnTimer <= 0f)
        {
            var drop = new UnityEngine.GameObject("Enemy Valuable");
            drop.transform.position = Enemy.CenterTransform.position;
            drop.AddComponent<ValuableObject>();
        }
        DespawnRPC(default);
    }

    private void DespawnRPC(PhotonMessageInfo _info)
    {
        Spawned = false;
        if (Enemy) Enemy.gameObject.SetActive(false);
    }

    private void SpawnRPC(PhotonMessageInfo _info)
    {
        Spawned = true;
        // The spawn animation is skipped: a spawned monster starts roaming at once.
        if (Enemy) { Enemy.gameObject.SetActive(true); Enemy.CurrentState = EnemyState.Roaming; }
        EnemyDirector director = EnemyDirector.instance;
        if (director && !director.enemiesSpawned.Contains(this)) director.enemiesSpawned.Add(this);
    }
}
