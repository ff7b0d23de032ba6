// Stand-in for the host game's EnemyUpscream and its animation (global namespace): a monster that screams in a player's face and blasts them away.
using Photon.Pun;
using UnityEngine;

public class EnemyUpscream : MonoBehaviour
{
    public enum State { Idle, GoToPlayer, Screaming, Attack, Pounce, ExitAfterPounce }

    const float ScreamRange = 3f, ScreamTime = 1.5f;

    public State currentState;
    private Enemy enemy;
    internal PlayerAvatar targetPlayer;
    internal bool attackImpulse;
    private PhotonView photonView;
    private float stateTimer;

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        photonView = GetComponent<PhotonView>();
    }

    void Update()
    {
        stateTimer -= Time.deltaTime;
        if (!targetPlayer)
        {
            if (currentState != State.Idle) UpdateState(State.Idle);
            return;
        }
        // The local target hears the scream and is shaken by the blast.
        if (currentState == State.Screaming && targetPlayer.isLocal && CameraShake.Instance) CameraShake.Instance.Shake(2f, 0.2f);
        if (currentState == State.Attack && targetPlayer.isLocal && CameraGlitch.Instance) CameraGlitch.Instance.PlayShort();
        if (currentState == State.GoToPlayer) StateGoToPlayer();
        else if (currentState == State.Screaming && stateTimer <= 0f) UpdateState(State.Attack);
        else if (currentState == State.Attack) StateAttack();
        else if (currentState == State.Pounce && stateTimer <= 0f) UpdateState(State.ExitAfterPounce);
        else if (currentState == State.ExitAfterPounce) UpdateState(State.Idle);
    }

    private void UpdateState(State _state)
    {
        currentState = _state;
        stateTimer = ScreamTime;
    }

    private void TargetPlayerRPC(int _playerID, PhotonMessageInfo _info)
    {
        targetPlayer = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID);
        if (targetPlayer && currentState == State.Idle) UpdateState(State.GoToPlayer);
    }

    private void StateGoToPlayer()
    {
        if (Vector3.Distance(transform.position, targetPlayer.transform.position) <= ScreamRange) UpdateState(State.Screaming);
    }

    private void StateAttack()
    {
        Vector3 look = targetPlayer.transform.position - transform.position;
        look.y = 0f;
        if (look != Vector3.zero) transform.rotation = Quaternion.LookRotation(look);
        attackImpulse = true;
        UpdateState(State.Pounce);
    }
}

public class EnemyUpscreamAnim : MonoBehaviour
{
    const float BlastForce = 10f;
    const int BlastDamage = 10;

    public Enemy enemy;
    public EnemyUpscream controller;

    void Awake()
    {
        enemy = GetComponentInParent<Enemy>();
        controller = GetComponentInParent<EnemyUpscream>();
    }

    void Update()
    {
        if (!controller || !controller.attackImpulse) return;
        controller.attackImpulse = false;
        AttackImpulse();
    }

    // The scream's blast hurts the target and throws them back.
    private void AttackImpulse()
    {
        PlayerAvatar target = controller ? controller.targetPlayer : null;
        if (!target) return;
        if (target.playerHealth) target.playerHealth.Hurt(BlastDamage, false, SemiFunc.EnemyGetIndex(enemy), false);
        PlayerTumble tumble = target.GetComponentInChildren<PlayerTumble>();
        if (!tumble) return;
        tumble.TumbleRequest(true, false);
        tumble.TumbleForce((target.transform.position - controller.transform.position).normalized * BlastForce);
    }
}
