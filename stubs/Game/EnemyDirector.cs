// Stand-in for the host game's EnemyDirector (global namespace): the level's monster roster; SetInvestigate sends nearby monsters to a noise.
using System.Collections.Generic;
using UnityEngine;

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    internal List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    private List<string> debugNoVision = new List<string>();

    void Awake() => instance = this;

    public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly)
    {
        foreach (EnemyParent parent in enemiesSpawned)
        {
            Enemy enemy = parent ? parent.Enemy : null;
            if (parent.Spawned && enemy && enemy.StateInvestigate && Vector3.Distance(enemy.transform.position, position) <= radius)
                enemy.StateInvestigate.Set(position, pathfindOnly);
        }
    }
}
