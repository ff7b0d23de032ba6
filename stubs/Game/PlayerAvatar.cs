// Stand-in for the host game's PlayerAvatar (global namespace): one player in the level, with its
// parts, its network view, its life state (disabled, dead) and the noises it makes.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

public class PlayerAvatar : MonoBehaviour
{
    // The local player's avatar.
    public static PlayerAvatar instance;
    // Every avatar in the level, in order of arrival: the list SemiFunc.PlayerGetList hands out.
    internal static readonly List<PlayerAvatar> All = new();

    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    public PlayerHealthGrab healthGrab;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerVisionTarget PlayerVisionTarget;
    public RoomVolumeCheck RoomVolumeCheck;
    public Transform playerTransform;
    public string steamID;
    public string playerName;
    public bool isLocal;
    public bool isDisabled;
    public Vector3 rbVelocityRaw;
    public Vector3 LastNavmeshPosition;
    bool deadSet;
    internal PlayerTumble tumble;
    internal PlayerDeathHead playerDeathHead;
    float upgradeCrouchRest;
    float pupilSizeMultiplier = 1f, pupilSizeTimer;

    // The PhotonView goes on the player's object before the avatar, so ownership is known here.
    void Awake()
    {
        photonView = GetComponent<PhotonView>();
        if (!playerTransform) playerTransform = transform;
        isLocal = !GameManager.Multiplayer() || (photonView && photonView.IsMine);
        if (isLocal) instance = this;
        All.Add(this);
    }

    // The run's crouch-rest upgrade level for this player.
    void Start()
    {
        if (StatsManager.instance && steamID != null && StatsManager.instance.playerUpgradeCrouchRest.TryGetValue(steamID, out int level))
            upgradeCrouchRest = level;
    }

    void OnDestroy()
    {
        All.Remove(this);
        if (instance == this) instance = null;
    }

    void Update()
    {
        if (pupilSizeTimer > 0f && (pupilSizeTimer -= Time.deltaTime) <= 0f) pupilSizeMultiplier = 1f;
        if (isDisabled) return;
        if (NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 1f, NavMesh.AllAreas))
            LastNavmeshPosition = hit.position;
        if (isLocal) CrouchRestUpgrade();
    }

    // The crouch-rest upgrade gives stamina back while the player stands still.
    void CrouchRestUpgrade()
    {
        PlayerController controller = PlayerController.instance;
        if (!controller || upgradeCrouchRest <= 0f || rbVelocityRaw.sqrMagnitude > 0.01f) return;
        float cap = controller.EnergyStart;
        controller.EnergyCurrent = Mathf.Min(controller.EnergyCurrent + upgradeCrouchRest * Time.deltaTime, cap);
    }

    // Dying: the avatar is switched off (its body no longer collides) and its death head takes its place.
    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet) return;
        deadSet = true;
        isDisabled = true;
        if (TryGetComponent(out Collider body)) body.enabled = false;
        if (!playerDeathHead) return;
        playerDeathHead.transform.position = transform.position;
        playerDeathHead.gameObject.SetActive(true);
    }

    public void Revive(bool revivedByTruck)
    {
        if (!deadSet) return;
        if (GameManager.Multiplayer()) photonView.RPC(nameof(ReviveRPC), RpcTarget.All, revivedByTruck);
        else ReviveRPC(revivedByTruck);
    }

    void ReviveRPC(bool revivedByTruck)
    {
        deadSet = false;
        isDisabled = false;
        if (TryGetComponent(out Collider body)) body.enabled = true;
        if (playerDeathHead)
        {
            transform.position = playerDeathHead.transform.position;
            playerDeathHead.gameObject.SetActive(false);
        }
        if (playerHealth) playerHealth.HealOther(1, false);
    }

    // A step is heard by the monsters around (the walk animation calls this).
    public void Footstep()
    {
        if (EnemyDirector.instance) EnemyDirector.instance.SetInvestigate(transform.position, 5f, false);
    }

    // Landing from a jump or a fall, heard further than a step.
    public void LandRPC()
    {
        if (EnemyDirector.instance) EnemyDirector.instance.SetInvestigate(transform.position, 10f, false);
    }

    public void OverridePupilSize(float multiplier, int priority, float springSpeedIn, float springDampIn,
        float springSpeedOut, float springDampOut, float time)
    {
        pupilSizeMultiplier = multiplier;
        pupilSizeTimer = time;
    }
}
