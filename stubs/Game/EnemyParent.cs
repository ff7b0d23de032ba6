// Stand-in for the host game's EnemyParent (global namespace): the spawn root of a monster; spawning and despawning switch its Enemy on and off.
using Photon.Pun;

public class EnemyParent : UnityEngine.MonoBehaviour
{
    internal Enemy Enemy;
    internal bool Spawned;
    private float valuableSpawnTimer;

    void Awake() => Enemy = GetComponentInChildren<Enemy>(true);

    void Start() => SpawnRPC(default);

    public void Despawn() => DespawnRPC(default);

    private void DespawnRPC(PhotonMessageInfo _info)
    {
        Spawned = false;
        if (Enemy) Enemy.gameObject.SetActive(false);
    }

    private void SpawnRPC(PhotonMessageInfo _info)
    {
        Spawned = true;
        if (Enemy) Enemy.gameObject.SetActive(true);
        EnemyDirector director = EnemyDirector.instance;
        if (director && !director.enemiesSpawned.Contains(this)) director.enemiesSpawned.Add(this);
    }
}
