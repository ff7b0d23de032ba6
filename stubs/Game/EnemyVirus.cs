// Stand-in for the host game's EnemyVirus (global namespace): a monster that stalks the player it saw and kills them on reaching them.
using Photon.Pun;
using UnityEngine;

public class EnemyVirus : MonoBehaviour
{
    public enum State { Reset, Vision, Noticed, GoToPlayer, Sneak, Chase, KillPlayer }

    const float SneakRange = 6f, KillRange = 1f, MoveSpeed = 2f;
    const int KillDamage = 999;

    public State currentState;
    private Enemy enemy;
    private PlayerAvatar targetPlayer;
    private bool stateImpulse;
    private PhotonView photonView;

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        photonView = GetComponent<PhotonView>();
    }

    void Update()
    {
        stateImpulse = false;
        if (!targetPlayer)
        {
            if (currentState != State.Reset) UpdateState(State.Reset);
            return;
        }
        if (currentState == State.Vision) UpdateState(State.Noticed);
        else if (currentState == State.Noticed) UpdateState(State.GoToPlayer);
        else if (currentState == State.GoToPlayer) StateGoToPlayer();
        else if (currentState == State.Sneak) StateSneak();
        else if (currentState == State.Chase && Vector3.Distance(transform.position, targetPlayer.transform.position) <= KillRange) UpdateState(State.KillPlayer);
        else if (currentState == State.KillPlayer)
        {
            if (targetPlayer.playerHealth) targetPlayer.playerHealth.Hurt(KillDamage, false, SemiFunc.EnemyGetIndex(enemy), false);
            UpdateState(State.Reset);
        }
        if (currentState is State.GoToPlayer or State.Sneak or State.Chase) RotationLogic();
    }

    private void UpdateState(State _state)
    {
        currentState = _state;
        stateImpulse = true;
    }

    private void TargetPlayerRPC(int _playerID, PhotonMessageInfo _info)
    {
        targetPlayer = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID);
        if (targetPlayer && currentState == State.Reset) UpdateState(State.Vision);
    }

    private void StateGoToPlayer()
    {
        transform.position = Vector3.MoveTowards(transform.position, targetPlayer.transform.position, MoveSpeed * Time.deltaTime);
        if (Vector3.Distance(transform.position, targetPlayer.transform.position) <= SneakRange) UpdateState(State.Sneak);
    }

    private void StateSneak()
    {
        transform.position = Vector3.MoveTowards(transform.position, targetPlayer.transform.position, MoveSpeed * 0.5f * Time.deltaTime);
        if (Vector3.Distance(transform.position, targetPlayer.transform.position) <= SneakRange * 0.5f) UpdateState(State.Chase);
    }

    private void RotationLogic()
    {
        Vector3 look = targetPlayer.transform.position - transform.position;
        look.y = 0f;
        if (look != Vector3.zero) transform.rotation = Quaternion.LookRotation(look);
    }
}
