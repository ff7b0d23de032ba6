// Stand-in for the host game's PlayerTumble (global namespace): the ragdoll body a player falls into;
// it keeps whether the player tumbles, launches on a tumble of its own (by the launch upgrade),
// takes impulses while tumbling, and head-butts with its hurt collider.
using Photon.Pun;
using UnityEngine;

public class PlayerTumble : MonoBehaviour
{
    const float LaunchForce = 4f;

    public PlayerAvatar playerAvatar;
    public HurtCollider hurtCollider;
    bool isTumbling;
    PhotonView photonView;
    Rigidbody rb;
    int tumbleLaunch;
    bool tumbleOverride;
    float tumbleOverrideTimer;
    float tumbleStunTimer;

    // Goes on the tumble body below the avatar, with its own Rigidbody and PhotonView.
    void Awake()
    {
        playerAvatar = GetComponentInParent<PlayerAvatar>();
        playerAvatar.tumble = this;
        photonView = GetComponent<PhotonView>();
        rb = GetComponent<Rigidbody>();
    }

    // The run's launch upgrade level for this player.
    void Start()
    {
        string steamID = playerAvatar.steamID;
        if (StatsManager.instance && steamID != null) StatsManager.instance.playerUpgradeLaunch.TryGetValue(steamID, out tumbleLaunch);
    }

    void Update()
    {
        if (tumbleOverrideTimer > 0f && (tumbleOverrideTimer -= Time.deltaTime) <= 0f) TumbleOverride(false);
        if (tumbleStunTimer > 0f) tumbleStunTimer -= Time.deltaTime;
        // The head-butt collider is live while the body flies.
        if (hurtCollider) hurtCollider.gameObject.SetActive(isTumbling && rb && rb.linearVelocity.sqrMagnitude > 4f);
    }

    // The player (or a monster) asks to start or stop tumbling; a forced or stunned tumble can't
    // be left by the player.
    public void TumbleRequest(bool isTumbling, bool playerInput)
    {
        if (!isTumbling && playerInput && (tumbleOverride || tumbleStunTimer > 0f)) return;
        TumbleSet(isTumbling, playerInput);
    }

    void TumbleSet(bool isTumbling, bool playerInput)
    {
        if (this.isTumbling == isTumbling) return;
        if (GameManager.Multiplayer()) photonView.RPC(nameof(TumbleSetRPC), RpcTarget.All, isTumbling, playerInput);
        else TumbleSetRPC(isTumbling, playerInput);
    }

    // A tumble of the player's own launches the body forward, harder with each launch upgrade.
    void TumbleSetRPC(bool isTumbling, bool playerInput)
    {
        this.isTumbling = isTumbling;
        if (isTumbling && playerInput && rb)
            rb.AddForce(playerAvatar.transform.forward * (tumbleLaunch * LaunchForce), ForceMode.VelocityChange);
    }

    public void TumbleOverride(bool active)
    {
        tumbleOverride = active;
        if (active) TumbleSet(true, false);
    }

    public void TumbleOverrideTime(float time)
    {
        tumbleOverrideTimer = time;
        TumbleOverride(true);
    }

    public void TumbleStunTime(float time)
    {
        tumbleStunTimer = Mathf.Max(tumbleStunTimer, time);
    }

    public void TumbleForce(Vector3 force)
    {
        if (isTumbling && rb) rb.AddForce(force, ForceMode.VelocityChange);
    }

    public void TumbleTorque(Vector3 torque)
    {
        if (isTumbling && rb) rb.AddTorque(torque, ForceMode.VelocityChange);
    }

    // A head-butt that hits a monster bounces the body back.
    public void HitEnemy()
    {
        if (rb) rb.linearVelocity = -rb.linearVelocity * 0.5f;
    }
}
