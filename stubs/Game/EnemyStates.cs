// Stand-in for the host game's EnemyStateStunned and EnemyStateInvestigate (global namespace): the shared stun and investigate states of a monster.
using UnityEngine;

public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;
    private Enemy enemy;

    void Awake()
    {
        enemy = GetComponentInParent<Enemy>();
        if (enemy) enemy.StateStunned = this;
    }

    void Update()
    {
        if (stunTimer <= 0f) return;
        if ((stunTimer -= Time.deltaTime) <= 0f && enemy && enemy.CurrentState == EnemyState.Stunned) enemy.CurrentState = EnemyState.Roaming;
    }

    public void Set(float time)
    {
        stunTimer = time;
        if (enemy) enemy.CurrentState = EnemyState.Stunned;
    }
}

public class EnemyStateInvestigate : MonoBehaviour
{
    private Enemy enemy;
    private Vector3 onInvestigateTriggeredPosition;

    void Awake()
    {
        enemy = GetComponentInParent<Enemy>();
        if (enemy) enemy.StateInvestigate = this;
    }

    public void Set(Vector3 position, bool pathfindOnly)
    {
        onInvestigateTriggeredPosition = position;
        if (enemy && !enemy.IsStunned() && enemy.CurrentState is EnemyState.Roaming or EnemyState.ChaseEnd or EnemyState.SearchEnd)
            enemy.CurrentState = EnemyState.Investigate;
    }
}
