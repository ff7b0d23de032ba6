// Stand-in for the host game's PlayerHealth and PlayerHealthGrab (global namespace): a player's
// health out of its maximum (hurt to 0 kills), and the neck a teammate grabs to hand over health.
using Photon.Pun;
using UnityEngine;

public class PlayerHealth : MonoBehaviour
{
    public enum EyeOverrideState { None, CeilingEye }

    PlayerAvatar playerAvatar;
    PhotonView photonView;
    internal int health;
    internal int maxHealth;
    bool healthSet;
    float invincibleTimer;
    EyeOverrideState eyeOverride;
    float eyeOverrideTimer;
    int eyeOverridePriority;

    // Goes on the avatar's object (or below it), after the avatar.
    void Awake()
    {
        playerAvatar = GetComponentInParent<PlayerAvatar>();
        playerAvatar.playerHealth = this;
        photonView = playerAvatar.photonView;
    }

    // The run's stats give the starting health: 100 plus the health upgrades.
    void Start()
    {
        int upgrades = StatsManager.instance ? StatsManager.instance.GetPlayerMaxHealth(SemiFunc.PlayerGetSteamID(playerAvatar)) : 0;
        maxHealth = 100 + upgrades;
        health = maxHealth;
        healthSet = true;
    }

    void Update()
    {
        if (invincibleTimer > 0f) invincibleTimer -= Time.deltaTime;
        if (eyeOverrideTimer > 0f && (eyeOverrideTimer -= Time.deltaTime) <= 0f)
        {
            eyeOverride = EyeOverrideState.None;
            eyeOverridePriority = 0;
        }
    }

    // Only the owner's copy takes damage; the others hear the new value. A saving-grace hit
    // leaves a player who had more than 1 health alive at 1.
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtByHeal = false)
    {
        if (!healthSet || health <= 0 || damage <= 0 || (invincibleTimer > 0f && !hurtByHeal)) return;
        if (GameManager.Multiplayer() && !photonView.IsMine) return;
        int before = health;
        health = Mathf.Max(0, health - damage);
        if (savingGrace && health == 0 && before > 1) health = 1;
        Publish();
        if (health == 0) playerAvatar.PlayerDeath(enemyIndex);
    }

    // Damage from another machine's code (a monster's direct attack); it can pierce invincibility.
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool ignoreInvincibility)
    {
        if (ignoreInvincibility) invincibleTimer = 0f;
        Hurt(damage, savingGrace, enemyIndex);
    }

    // Raises health by the amount, up to the maximum; a disabled (dead) player is not healed.
    public void HealOther(int healAmount, bool effect)
    {
        if (!healthSet || playerAvatar.isDisabled || healAmount <= 0) return;
        health = Mathf.Min(maxHealth, health + healAmount);
        Publish();
    }

    void UpdateHealthRPC(int healthNew, int healthMax, bool effect, bool hurt)
    {
        health = healthNew;
        maxHealth = healthMax;
        healthSet = true;
    }

    public void EyeMaterialOverride(EyeOverrideState state, float time, int priority)
    {
        if (eyeOverrideTimer > 0f && priority < eyeOverridePriority) return;
        eyeOverride = state;
        eyeOverrideTimer = time;
        eyeOverridePriority = priority;
    }

    void Publish()
    {
        if (StatsManager.instance) StatsManager.instance.SetPlayerHealth(SemiFunc.PlayerGetSteamID(playerAvatar), health, false);
        if (GameManager.Multiplayer()) photonView.RPC(nameof(UpdateHealthRPC), RpcTarget.Others, health, maxHealth, false, false);
    }
}

public class PlayerHealthGrab : MonoBehaviour
{
    const float HealInterval = 1f;
    const int HealAmount = 10;

    public Transform followTransform;
    StaticGrabObject staticGrabObject;
    PlayerAvatar playerAvatar;
    float grabbingTimer;

    // Goes on its own object below the avatar, with the StaticGrabObject that teammates hold.
    void Awake()
    {
        playerAvatar = GetComponentInParent<PlayerAvatar>();
        playerAvatar.healthGrab = this;
        staticGrabObject = GetComponent<StaticGrabObject>();
    }

    // Each teammate holding the neck hands over 10 health per second held, while it has more
    // than 10 and this player is hurt; the hand-over costs the donor as a heal-hurt.
    void Update()
    {
        if (followTransform) transform.position = followTransform.position;
        PlayerHealth receiver = playerAvatar.playerHealth;
        if (!staticGrabObject || staticGrabObject.playerGrabbing.Count == 0 || !receiver)
        {
            grabbingTimer = 0f;
            return;
        }
        grabbingTimer += Time.deltaTime;
        var grabbers = staticGrabObject.playerGrabbing;
        for (int i = 0; i < grabbers.Count; i++)
        {
            PhysGrabber grabber = grabbers[i];
            if (grabbingTimer >= HealInterval && grabber.playerAvatar is PlayerAvatar donor && donor != playerAvatar
                && donor.playerHealth && donor.playerHealth.health > HealAmount && receiver.health < receiver.maxHealth)
            {
                donor.playerHealth.Hurt(HealAmount, false, -1, true);
                receiver.HealOther(HealAmount, true);
            }
        }
        if (grabbingTimer >= HealInterval) grabbingTimer = 0f;
    }
}
