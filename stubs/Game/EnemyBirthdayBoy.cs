// Stand-in for the host game's EnemyBirthdayBoy, its animation and BirthdayBoyBalloon (global namespace): a monster that hangs balloons and attacks whoever pops them.
using System.Collections.Generic;
using UnityEngine;

public class EnemyBirthdayBoy : MonoBehaviour
{
    public enum State
    {
        Idle, Walk, Detect, Peek11, Peek10, Peek01, TriggerWait11, TriggerWait10, TriggerWait01,
        GoToPlayerAngry, Attack, Cooldown, Leave, RetreatMove, Stunned, Despawn
    }

    const float NearbyRange = 4f, AttackRange = 2f;

    public State currentState;
    public EnemyBirthdayBoyAnim anim;
    private Enemy enemy;
    private PlayerAvatar playerTarget;
    private Dictionary<Vector3, GameObject> balloons = new Dictionary<Vector3, GameObject>();

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        if (!anim) anim = GetComponentInChildren<EnemyBirthdayBoyAnim>();
        foreach (BirthdayBoyBalloon balloon in GetComponentsInChildren<BirthdayBoyBalloon>(true))
            balloons[balloon.transform.position] = balloon.gameObject;
    }

    void Update()
    {
        CheckForPoppedBalloons();
        if (currentState == State.GoToPlayerAngry) StateGoToPlayerAngry();
        else if (currentState == State.Attack) StateAttack();
    }

    void FixedUpdate()
    {
        if (anim) anim.lookTarget = playerTarget;
    }

    private void UpdateState(State _state) => currentState = _state;

    private void UpdatePlayerTarget(PlayerAvatar _player) => playerTarget = _player;

    // A popped balloon makes its popper the target.
    private void CheckForPoppedBalloons()
    {
        foreach (GameObject item in balloons.Values)
        {
            BirthdayBoyBalloon balloon = item ? item.GetComponentInChildren<BirthdayBoyBalloon>() : null;
            if (!balloon || !balloon.popped || !balloon.popper) continue;
            UpdatePlayerTarget(balloon.popper);
            UpdateState(State.GoToPlayerAngry);
            balloon.popper = null;
        }
    }

    // How strongly players around a balloon spot react to a pop there: 1 when one stands close by.
    private float CheckIfPlayersNearbyPop(Vector3 _balloonPosition) =>
        SemiFunc.PlayerGetList().Exists(player => player && Vector3.Distance(player.transform.position, _balloonPosition) <= NearbyRange) ? 1f : 0f;

    private bool PlayerNearby() =>
        SemiFunc.PlayerGetList().Exists(player => player && Vector3.Distance(player.transform.position, transform.position) <= NearbyRange);

    private void StateGoToPlayerAngry()
    {
        if (!playerTarget) { UpdateState(State.Leave); return; }
        if (Vector3.Distance(transform.position, playerTarget.transform.position) <= AttackRange) UpdateState(State.Attack);
    }

    private void StateAttack()
    {
        if (!playerTarget) { UpdateState(State.Cooldown); return; }
        Vector3 look = playerTarget.transform.position - transform.position;
        look.y = 0f;
        if (look != Vector3.zero) transform.rotation = Quaternion.LookRotation(look);
    }
}

public class EnemyBirthdayBoyAnim : MonoBehaviour
{
    public Animator animator;
    public PlayerAvatar lookTarget;

    void Awake() => animator = GetComponent<Animator>();
}

public class BirthdayBoyBalloon : MonoBehaviour
{
    public bool popped;
    public PlayerAvatar popper;

    private void OnTriggerEnter(Collider other)
    {
        PlayerAvatar player = other.GetComponentInParent<PlayerAvatar>();
        if (popped || !player) return;
        popped = true;
        popper = player;
    }
}
