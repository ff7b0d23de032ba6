// Stand-in for the host game's smaller player parts (global namespace): the death head, the body
// visuals, the voice, the collision and trigger bodies, the point monsters look at, and the
// room check that knows whether the player stands in the truck.
using UnityEngine;

// Shown where its player died; it goes below the avatar and stays hidden while the player lives.
public class PlayerDeathHead : MonoBehaviour
{
    void Awake()
    {
        GetComponentInParent<PlayerAvatar>().playerDeathHead = this;
        gameObject.SetActive(false);
    }
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public GameObject meshParent;
    public Transform bodyTopFlatTransform;
    float headTilt;

    void Awake()
    {
        GetComponentInParent<PlayerAvatar>().playerAvatarVisuals = this;
        if (!meshParent) meshParent = gameObject;
        if (!bodyTopFlatTransform) bodyTopFlatTransform = transform;
    }

    void Update() => headTilt = Mathf.MoveTowards(headTilt, 0f, 20f * Time.deltaTime);

    // Tips the head by the given angle; it settles back over time.
    public void HeadTiltImpulse(float amount) => headTilt += amount;
}

// A talking player is heard by the monsters around; clipLoudness is how loud the microphone is.
public class PlayerVoiceChat : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public float clipLoudness;
    float pitchMultiplier = 1f, pitchTimer;

    void Awake() => playerAvatar = GetComponentInParent<PlayerAvatar>();

    void Update()
    {
        if (pitchTimer > 0f && (pitchTimer -= Time.deltaTime) <= 0f) pitchMultiplier = 1f;
        if (clipLoudness > 0.1f && playerAvatar && !playerAvatar.isDisabled && EnemyDirector.instance)
            EnemyDirector.instance.SetInvestigate(playerAvatar.transform.position, 5f + clipLoudness * 10f, false);
    }

    public void OverridePitch(float multiplier, float timeIn, float timeOut, float overrideTimer,
        float oscillation, float oscillationSpeed)
    {
        pitchMultiplier = multiplier;
        pitchTimer = overrideTimer;
    }
}

// The player's body capsule; it goes on the avatar's object, after the capsule.
public class PlayerAvatarCollision : MonoBehaviour
{
    public CapsuleCollider Collider;

    void Awake() => Collider = GetComponentInChildren<CapsuleCollider>();
}

// The trigger volume around a player that monsters' attack triggers touch.
public class PlayerTrigger : MonoBehaviour
{
    public PlayerAvatar PlayerAvatar;

    void Awake() => PlayerAvatar = GetComponentInParent<PlayerAvatar>();
}

// The point (the eyes) that monsters' vision aims at.
public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;

    void Awake()
    {
        GetComponentInParent<PlayerAvatar>().PlayerVisionTarget = this;
        if (!VisionTransform) VisionTransform = transform;
    }
}

// Which room volume the player stands in, and whether that is the truck.
public class RoomVolumeCheck : MonoBehaviour
{
    internal bool inTruck;

    void Awake() => GetComponentInParent<PlayerAvatar>().RoomVolumeCheck = this;

    void Update() => inTruck = SemiFunc.GetRoomVolumeAtPosition(transform.position, out RoomVolume room, out _) && room.Truck;
}
