// Stand-in for the host game's EnemyGnome and EnemyGnomeDirector (global namespace): a pack of gnomes that its director sends at a player or a valuable.
using System.Collections.Generic;
using UnityEngine;

public class EnemyGnome : MonoBehaviour
{
    public enum State { Instant, Delay, Flick, HurtStart, Notice, Chase, MoveUnder, MoveOver, AttackMove, Attack, Own, Despawn }

    public Enemy enemy;
    public State currentState;
    private bool stateImpulse;
    internal bool overlapCheckPrevious;

    void Awake() => enemy = GetComponent<Enemy>();

    void Start()
    {
        EnemyGnomeDirector director = EnemyGnomeDirector.instance;
        if (director && !director.gnomes.Contains(this)) director.gnomes.Add(this);
    }

    void Update()
    {
        EnemyGnomeDirector director = EnemyGnomeDirector.instance;
        if (currentState is State.MoveUnder or State.MoveOver or State.AttackMove && director && director.CanAttack(this)) UpdateState(State.Attack);
        if (stateImpulse && currentState == State.Despawn && enemy && enemy.EnemyParent) enemy.EnemyParent.Despawn();
        stateImpulse = false;
    }

    // The gnome turns toward the spot its director told it to attack.
    void FixedUpdate()
    {
        if (currentState is State.AttackMove or State.Attack) RotationLogic();
    }

    private void UpdateState(State _state)
    {
        if (currentState == _state) return;
        currentState = _state;
        stateImpulse = true;
    }

    private void OnVision()
    {
        EnemyGnomeDirector director = EnemyGnomeDirector.instance;
        if (director && enemy && enemy.Vision && enemy.Vision.onVisionTriggeredPlayer) director.SetTarget(enemy.Vision.onVisionTriggeredPlayer);
        UpdateState(State.Notice);
    }

    private void RotationLogic()
    {
        EnemyGnomeDirector director = EnemyGnomeDirector.instance;
        if (!director) return;
        Vector3 look = director.attackPosition - transform.position;
        look.y = 0f;
        if (look != Vector3.zero) transform.rotation = Quaternion.LookRotation(look);
    }

    private Vector3 AttackVisionPosition()
    {
        EnemyGnomeDirector director = EnemyGnomeDirector.instance;
        return director ? director.attackVisionPosition : transform.position;
    }
}

public class EnemyGnomeDirector : MonoBehaviour
{
    // 5 is the attack on a player; 6 the attack on a valuable.
    public enum State { Roam, Instant1, Attack, Cooldown, AttackPlayer = 5 }

    const float AttackRange = 1.5f;

    public static EnemyGnomeDirector instance;
    public List<EnemyGnome> gnomes = new List<EnemyGnome>();
    public State currentState;
    private PlayerAvatar playerTarget;
    private PhysGrabObject valuableTarget;
    internal Vector3 attackPosition;
    internal Vector3 attackVisionPosition;

    void Awake() => instance = this;

    void Update()
    {
        if (currentState == State.AttackPlayer)
        {
            if (!playerTarget) { UpdateState(State.Roam); return; }
            attackPosition = playerTarget.transform.position;
            attackVisionPosition = playerTarget.PlayerVisionTarget ? playerTarget.PlayerVisionTarget.VisionTransform.position : attackPosition;
        }
        else if (currentState == (State)6 && valuableTarget) attackPosition = attackVisionPosition = valuableTarget.transform.position;
    }

    private void UpdateState(State _state) => currentState = _state;

    public void SetTarget(PlayerAvatar _player)
    {
        if (!_player) return;
        playerTarget = _player;
        if (currentState is State.Roam or State.Instant1) UpdateState(State.AttackPlayer);
    }

    // A gnome may strike when it reaches the attack point and no valuable stands in its way.
    internal bool CanAttack(EnemyGnome _gnome) =>
        Vector3.Distance(_gnome.transform.position, attackPosition) <= AttackRange
        && Vector3.Distance(_gnome.transform.position, attackVisionPosition) <= AttackRange * 2f && !_gnome.overlapCheckPrevious;
}
