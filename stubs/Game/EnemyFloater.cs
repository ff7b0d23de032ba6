// Stand-in for the host game's EnemyFloater, its animation, FloaterAttackLogic and FloaterLine (global namespace): a floating monster that lifts the players and objects around it and smashes them down.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class EnemyFloater : MonoBehaviour
{
    // 9 to 11 are the attack: capture, lift and smash.
    public enum State { Searching, GoToPlayer, Sneak, TargetCharging, TargetCharged, FlyTowards, TargetArrived, Attack = 9, Attacking, Attacked }

    const float AttackRange = 4f;

    public Enemy enemy;
    public State currentState;
    private PlayerAvatar targetPlayer;
    private EnemyFloaterAnim animator;
    private PhotonView photonView;

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        animator = GetComponentInChildren<EnemyFloaterAnim>();
        photonView = GetComponent<PhotonView>();
    }

    void Update()
    {
        if (!targetPlayer)
        {
            if (currentState is not (State.Searching or State.Attack or State.Attacking or State.Attacked)) UpdateState(State.Searching);
            return;
        }
        if (currentState == State.GoToPlayer) StateGoToPlayer();
        else if (currentState == State.Sneak) StateSneak();
        if (currentState is State.GoToPlayer or State.Sneak) RotationLogic();
    }

    private void UpdateState(State _state) => currentState = _state;

    private void TargetPlayerRPC(int _playerID, PhotonMessageInfo _info)
    {
        targetPlayer = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID);
        if (targetPlayer && currentState == State.Searching) UpdateState(State.GoToPlayer);
    }

    private void StateGoToPlayer()
    {
        if (Vector3.Distance(transform.position, targetPlayer.transform.position) <= AttackRange * 2f) UpdateState(State.Sneak);
    }

    private void StateSneak()
    {
        if (Vector3.Distance(transform.position, targetPlayer.transform.position) <= AttackRange) UpdateState(State.Attack);
    }

    private void RotationLogic()
    {
        Vector3 look = targetPlayer.transform.position - transform.position;
        look.y = 0f;
        if (look != Vector3.zero) transform.rotation = Quaternion.LookRotation(look);
    }
}

public class EnemyFloaterAnim : MonoBehaviour
{
    private FloaterAttackLogic attackLogic;

    void Awake() => attackLogic = GetComponentInChildren<FloaterAttackLogic>();
}

// The attack runs with the floater's states: capture on Attack, lift while Attacking, smash on Attacked.
public class FloaterAttackLogic : MonoBehaviour
{
    const float Range = 4f, LiftSpeed = 1.5f, SmashSpeed = 12f;

    public EnemyFloater controller;
    private List<PlayerAvatar> capturedPlayerAvatars = new List<PlayerAvatar>();
    private List<PhysGrabObject> capturedPhysGrabObjects = new List<PhysGrabObject>();
    private List<FloaterLine> floaterLines = new List<FloaterLine>();
    private EnemyFloater.State lastState;

    void Awake() => controller = GetComponentInParent<EnemyFloater>();

    void Update()
    {
        if (!controller) return;
        EnemyFloater.State state = controller.currentState;
        bool entered = state != lastState;
        lastState = state;
        if (state == EnemyFloater.State.Attack && entered) GetAllWithinRange();
        else if (state == EnemyFloater.State.Attack) StateLevitate();
        else if (state == EnemyFloater.State.Attacking) StateStop();
        else if (state == EnemyFloater.State.Attacked && entered) StateSmash();
    }

    void FixedUpdate()
    {
        if (!controller) return;
        if (controller.currentState == EnemyFloater.State.Attack) StateLevitateFixed();
        else if (controller.currentState == EnemyFloater.State.Attacking) StateStopFixed();
    }

    private void GetAllWithinRange()
    {
        foreach (PlayerAvatar player in SemiFunc.PlayerGetAllPlayerAvatarWithinRange(Range, transform.position, true, SemiFunc.LayerMaskGetVisionObstruct()))
            if (!capturedPlayerAvatars.Contains(player)) PlayerTumble(player);
        foreach (PhysGrabObject item in SemiFunc.PhysGrabObjectGetAllWithinRange(Range, transform.position, true, SemiFunc.LayerMaskGetVisionObstruct(), null))
            if (!capturedPhysGrabObjects.Contains(item))
            {
                capturedPhysGrabObjects.Add(item);
                FloaterLine line = new GameObject("FloaterLine").AddComponent<FloaterLine>();
                line.Attach(item.transform, item);
                floaterLines.Add(line);
            }
    }

    // A captured player falls into their tumble body, which is lifted from then on.
    private void PlayerTumble(PlayerAvatar _player)
    {
        capturedPlayerAvatars.Add(_player);
        PlayerTumble tumble = _player.GetComponentInChildren<PlayerTumble>();
        if (!tumble) return;
        tumble.TumbleRequest(true, false);
        PhysGrabObject body = tumble.GetComponent<PhysGrabObject>();
        if (body && !capturedPhysGrabObjects.Contains(body)) capturedPhysGrabObjects.Add(body);
    }

    private void StateLevitate()
    {
        capturedPlayerAvatars.RemoveAll(player => !player || player.isDisabled);
        capturedPhysGrabObjects.RemoveAll(item => !item);
    }

    private void StateLevitateFixed() => SetVelocity(Vector3.up * LiftSpeed);

    private void StateStop() => floaterLines.RemoveAll(line => !line);

    private void StateStopFixed() => SetVelocity(Vector3.zero);

    private void StateSmash()
    {
        SetVelocity(Vector3.down * SmashSpeed);
        foreach (FloaterLine line in floaterLines)
            if (line) line.outro = true;
        floaterLines.Clear();
        capturedPlayerAvatars.Clear();
        capturedPhysGrabObjects.Clear();
    }

    private void SetVelocity(Vector3 velocity)
    {
        foreach (PhysGrabObject item in capturedPhysGrabObjects)
            if (item && item.rb) item.rb.linearVelocity = velocity;
    }
}

// A line from the floater to one lifted object; once in its outro it goes away.
public class FloaterLine : MonoBehaviour
{
    private Transform lineTarget;
    private PhysGrabObject physGrabObject;
    internal bool outro;

    internal void Attach(Transform target, PhysGrabObject item) => (lineTarget, physGrabObject) = (target, item);

    void Update()
    {
        if (outro || !lineTarget) Destroy(gameObject);
    }
}
