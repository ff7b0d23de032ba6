// Stand-in for the host game's EnemyOogly (global namespace): a ceiling crawler that stares players down, drops on one and wrestles them.
using UnityEngine;

public class EnemyOogly : MonoBehaviour
{
    public enum State { Enable, Idle, Investigate, ChaseSetup, Chase, Held, Despawn }

    const float AttackRange = 8f, GrabRange = 1.5f, CeilingHeight = 3f, RoamSpeed = 2f, EvilEyesTime = 1f, WrestleTime = 4f;

    public State currentState;
    private Enemy enemy;
    private PlayerAvatar targetPlayer;
    private PlayerAvatar grabbedPlayer;
    private bool isAnimatedDespawn;
    private float evilEyesTimer, wrestleTimer;
    private Vector3 roamPoint;

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        roamPoint = transform.position;
    }

    public void Update()
    {
        UpdateEvilEyesTimer();
        if (currentState == State.Enable) StateSet(State.Idle);
        else if (currentState == State.Idle)
        {
            StateCeilingRoam();
            FindPlayerToAttack();
        }
        else if (currentState == State.Investigate) OnInvestigate();
        else if (currentState == State.ChaseSetup) StateSet(targetPlayer ? State.Chase : State.Idle);
        else if (currentState == State.Chase && targetPlayer && Vector3.Distance(transform.position, targetPlayer.transform.position) <= GrabRange)
        {
            grabbedPlayer = targetPlayer;
            wrestleTimer = WrestleTime;
            StateSet(State.Held);
        }
        else if (currentState == State.Held) StateWrestlePlayer();
        else if (currentState == State.Despawn) StateDespawn();
    }

    public void FixedUpdate()
    {
        if (currentState == State.Held && grabbedPlayer) WrestlePlayerPhysics();
    }

    public void StateSet(State _state) => currentState = _state;

    private void SetTarget(PlayerAvatar _player) => targetPlayer = _player;

    private void StateStartResets()
    {
        grabbedPlayer = null;
        wrestleTimer = 0f;
    }

    private void StateTeleportOut()
    {
        if (isAnimatedDespawn) StateSet(State.Despawn);
        else transform.position = roamPoint;
    }

    private void StateDespawn()
    {
        if (enemy && enemy.EnemyParent) enemy.EnemyParent.Despawn();
    }

    private void AnimatedDespawn()
    {
        isAnimatedDespawn = true;
        StateTeleportOut();
    }

    private void FindPlayerToAttack()
    {
        foreach (PlayerAvatar player in SemiFunc.PlayerGetAllPlayerAvatarWithinRangeAndVision(AttackRange, transform.position, null))
        {
            SetTarget(player);
            StateSet(State.ChaseSetup);
            return;
        }
    }

    // Every second of its stare the local target's pupils shrink.
    public void UpdateEvilEyesTimer()
    {
        if ((evilEyesTimer -= Time.deltaTime) > 0f || !targetPlayer || !targetPlayer.isLocal) return;
        evilEyesTimer = EvilEyesTime;
        targetPlayer.OverridePupilSize(0.3f, 5, 1f, 1f, 1f, 1f, EvilEyesTime);
    }

    private void StateWrestlePlayer()
    {
        if ((wrestleTimer -= Time.deltaTime) > 0f && grabbedPlayer && !grabbedPlayer.isDisabled) return;
        StateStartResets();
        StateSet(State.Investigate);
    }

    // The wrestled player is held against the monster.
    private void WrestlePlayerPhysics() => grabbedPlayer.transform.position = transform.position + transform.forward * 0.5f;

    private bool CheckSinglePlayerNearby()
    {
        int nearby = 0;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            if (player && !player.isDisabled && Vector3.Distance(player.transform.position, transform.position) <= AttackRange) nearby++;
        return nearby == 1;
    }

    // The next roam point is on the ceiling above a player.
    private void FindLevelPointAndCreateCeilingRoamPoints()
    {
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            if (player && !player.isDisabled)
            {
                roamPoint = player.transform.position + Vector3.up * CeilingHeight;
                return;
            }
    }

    public void StateCeilingRoam()
    {
        transform.position = Vector3.MoveTowards(transform.position, roamPoint, RoamSpeed * Time.deltaTime);
        if (transform.position == roamPoint) FindLevelPointAndCreateCeilingRoamPoints();
    }

    // A lone player nearby is hunted; otherwise the monster goes back to roaming.
    private void OnInvestigate()
    {
        StateSet(State.Idle);
        if (CheckSinglePlayerNearby()) FindPlayerToAttack();
    }
}
