// Stand-in for the host game's EnemyCeilingEye (global namespace): an eye on the ceiling that locks onto a player looking at it and hurts them while they keep looking.
using Photon.Pun;
using UnityEngine;

public class EnemyCeilingEye : MonoBehaviour
{
    public enum State { EndBeam, HasTarget, Beam }

    const float DamageInterval = 1f;
    const int Damage = 5;

    public State currentState;
    private Enemy enemy;
    private PlayerAvatar targetPlayer;
    private float eyeDamageTimer;
    private float eyeDamageWaitTimer;

    void Awake() => enemy = GetComponent<Enemy>();

    void Update()
    {
        if (currentState is State.HasTarget or State.Beam && !targetPlayer) UpdateState(State.EndBeam);
        if (currentState == State.HasTarget) StateHasTarget();
        if (!targetPlayer || currentState != State.Beam || !targetPlayer.isLocal) return;
        // The stared-at local player's eyes, voice and pupils are pulled to the eye.
        SemiFunc.PlayerEyesOverride(targetPlayer, transform.position, 0.1f, gameObject);
        foreach (PlayerVoiceChat voice in FindObjectsByType<PlayerVoiceChat>(FindObjectsSortMode.None))
            if (voice.playerAvatar == targetPlayer) voice.OverridePitch(0.8f, 0.5f, 0.5f, 0.1f, 0f, 0f);
        targetPlayer.OverridePupilSize(0.5f, 4, 1f, 1f, 1f, 1f, 0.1f);
        if (targetPlayer.playerHealth) targetPlayer.playerHealth.EyeMaterialOverride(PlayerHealth.EyeOverrideState.CeilingEye, 0.25f, 50);
    }

    private void UpdateState(State _state) => currentState = _state;

    private void TargetPlayerRPC(int _playerID, PhotonMessageInfo _info)
    {
        targetPlayer = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID);
        eyeDamageWaitTimer = DamageInterval;
        UpdateState(targetPlayer ? State.HasTarget : State.EndBeam);
        // A local target feels the stare at once.
        if (targetPlayer && targetPlayer.isLocal) targetPlayer.OverridePupilSize(0.5f, 4, 1f, 1f, 1f, 1f, DamageInterval);
    }

    // After a first wait the target takes damage every interval, and the beam starts.
    private void StateHasTarget()
    {
        if ((eyeDamageWaitTimer -= Time.deltaTime) > 0f) return;
        if ((eyeDamageTimer -= Time.deltaTime) > 0f) return;
        eyeDamageTimer = DamageInterval;
        if (targetPlayer.playerHealth) targetPlayer.playerHealth.HurtOther(Damage, transform.position, false, SemiFunc.EnemyGetIndex(enemy), false);
        UpdateState(State.Beam);
    }
}
