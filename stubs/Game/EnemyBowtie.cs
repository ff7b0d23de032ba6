// Stand-in for the host game's EnemyBowtie and its animation (global namespace): a monster that yells at the player it faces.
using UnityEngine;

public class EnemyBowtie : MonoBehaviour
{
    public enum State { Idle, YellStart, Yell, ScreamDelayStart, Scream }

    const float YellRange = 10f;

    public State currentState;
    private Enemy enemy;
    private PlayerAvatar playerTarget;
    private EnemyBowtieAnim anim;

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        anim = GetComponentInChildren<EnemyBowtieAnim>();
    }

    void Update()
    {
        if (!playerTarget && enemy) playerTarget = enemy.TargetPlayerAvatar;
        if (!playerTarget)
        {
            if (currentState != State.Idle) UpdateState(State.Idle);
            return;
        }
        HorizontalRotationLogic();
        bool inRange = Vector3.Distance(transform.position, playerTarget.transform.position) <= YellRange;
        if (currentState == State.Idle && inRange) UpdateState(State.YellStart);
        else if (currentState == State.YellStart) UpdateState(State.Yell);
        else if (currentState == State.Yell && !inRange) UpdateState(State.Idle);
    }

    private void UpdateState(State _state)
    {
        currentState = _state;
        if (anim && anim.animator) anim.animator.SetBool("yell", _state == State.Yell);
    }

    private void HorizontalRotationLogic()
    {
        Vector3 look = playerTarget.transform.position - transform.position;
        look.y = 0f;
        if (look != Vector3.zero) transform.rotation = Quaternion.LookRotation(look);
    }
}

public class EnemyBowtieAnim : MonoBehaviour
{
    internal Animator animator;
    private ParticleSystem particleYell;
    private ParticleSystem particleYellSmall;

    void Awake()
    {
        animator = GetComponent<Animator>();
        ParticleSystem[] particles = GetComponentsInChildren<ParticleSystem>(true);
        if (particles.Length > 0) particleYell = particles[0];
        if (particles.Length > 1) particleYellSmall = particles[1];
    }
}
