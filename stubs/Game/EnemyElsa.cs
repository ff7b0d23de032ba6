// Stand-in for the host game's EnemyElsa (global namespace): a monster with a small loose form and a big form that chases, pounces and casts.
using Photon.Pun;
using UnityEngine;

public class EnemyElsa : MonoBehaviour
{
    // 18, 19, 21 and 22 are the big form's pursuit states.
    public enum State
    {
        Idle, IdleLoose, ChaseLoose, PounceLoose, NetAttackLoose, SpellGridLoose, SpellTeleportLoose, SpellGreenGrid,
        SpellExplodeGreenGrid, SpellTeleport, SpellTeleportPounce, SpellTeleportAttack, Pounce, NetAttack, SpellFogGrid,
        GoToPlayerBig = 18, GoToPlayerOverBig, Chase = 21, PounceStart
    }

    const float StunSmallTime = 1f;

    public Enemy enemy;
    public State currentState;
    private PlayerAvatar playerTarget;
    private PhotonView photonView;

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        photonView = GetComponent<PhotonView>();
    }

    void Update()
    {
        if (currentState is State.GoToPlayerBig or State.GoToPlayerOverBig or State.Chase or State.PounceStart && !playerTarget) UpdateState(State.Idle);
        RotationLogic();
    }

    private void UpdateState(State _state) => currentState = _state;

    private void UpdatePlayerTargetRPC(int _playerID, PhotonMessageInfo _info) => playerTarget = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID);

    // Faces the target while pursuing it, otherwise the way the walker turns.
    private void RotationLogic()
    {
        if (playerTarget && currentState is State.GoToPlayerBig or State.GoToPlayerOverBig or State.Chase or State.PounceStart)
            FollowTargetRotation(playerTarget.transform.position);
        else FollowControllerRotation();
    }

    private void FollowControllerRotation()
    {
        if (enemy && enemy.NavMeshAgent) transform.rotation = enemy.NavMeshAgent.transform.rotation;
    }

    private void FollowTargetRotation(Vector3 _position)
    {
        Vector3 look = _position - transform.position;
        look.y = 0f;
        if (look != Vector3.zero) transform.rotation = Quaternion.LookRotation(look);
    }

    // A small hit knocks the monster back into its idle for a moment.
    public void StateStunSmall()
    {
        if (enemy && enemy.StateStunned) enemy.StateStunned.Set(StunSmallTime);
        UpdateState(currentState is State.Idle or >= State.Pounce ? State.Idle : State.IdleLoose);
    }

    // Being hurt turns it on the nearest player.
    public void OnHurt()
    {
        PlayerAvatar nearest = null;
        float best = float.MaxValue;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            float distance = player ? Vector3.Distance(player.transform.position, transform.position) : best;
            if (distance < best) (best, nearest) = (distance, player);
        }
        if (!nearest) return;
        playerTarget = nearest;
        UpdateState(State.Chase);
    }
}
