// Stand-in for the host game's EnemyVision and EnemyOnScreen (global namespace): which players a monster sees, and which players see it.
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class EnemyVision : MonoBehaviour
{
    const float VisionRange = 12f, VisionInterval = 0.2f;

    public Enemy Enemy;
    public Transform VisionTransform;
    private float DisableTimer;
    internal Dictionary<int, int> VisionsTriggered = new Dictionary<int, int>();
    internal Dictionary<int, bool> VisionTriggered = new Dictionary<int, bool>();
    internal PlayerAvatar onVisionTriggeredPlayer;

    void Awake()
    {
        Enemy = GetComponentInParent<Enemy>();
        if (Enemy) Enemy.Vision = this;
        if (!VisionTransform) VisionTransform = transform;
    }

    void Start() => StartCoroutine(Vision());

    public IEnumerator Vision()
    {
        while (true)
        {
            if (DisableTimer > 0f) DisableTimer -= VisionInterval;
            else
                foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
                {
                    if (!player || player.isDisabled) continue;
                    Vector3 eye = VisionTransform.position, target = player.PlayerVisionTarget ? player.PlayerVisionTarget.VisionTransform.position : player.transform.position;
                    if (Vector3.Distance(eye, target) <= VisionRange && !Physics.Linecast(eye, target, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
                        VisionTrigger(player.photonView ? player.photonView.ViewID : 0, player);
                }
            yield return new WaitForSeconds(VisionInterval);
        }
    }

    public void PlayerAdded(int playerID)
    {
        VisionsTriggered[playerID] = 0;
        VisionTriggered[playerID] = false;
    }

    private void VisionTrigger(int playerID, PlayerAvatar player)
    {
        VisionsTriggered.TryGetValue(playerID, out int count);
        VisionsTriggered[playerID] = count + 1;
        VisionTriggered[playerID] = true;
        onVisionTriggeredPlayer = player;
        if (Enemy) Enemy.SetChaseTarget(player);
    }
}

public class EnemyOnScreen : MonoBehaviour
{
    const float ViewCone = 0.5f, Interval = 0.25f;

    private Enemy Enemy;
    private Dictionary<int, bool> OnScreenPlayer = new Dictionary<int, bool>();

    void Awake()
    {
        Enemy = GetComponentInParent<Enemy>();
        if (Enemy) Enemy.OnScreen = this;
    }

    void Start() => StartCoroutine(Logic());

    // The local player's view is measured here; other players' views arrive through the RPC.
    private IEnumerator Logic()
    {
        while (true)
        {
            PlayerAvatar local = PlayerAvatar.instance;
            if (local)
            {
                Vector3 toEnemy = (transform.position - local.transform.position).normalized;
                OnScreenPlayerUpdateRPC(Vector3.Dot(local.transform.forward, toEnemy) >= ViewCone, local.photonView ? local.photonView.ViewID : 0, default);
            }
            yield return new WaitForSeconds(Interval);
        }
    }

    public bool GetOnScreen(PlayerAvatar player) =>
        player && OnScreenPlayer.TryGetValue(player.photonView ? player.photonView.ViewID : 0, out bool onScreen) && onScreen;

    public void OnScreenPlayerUpdateRPC(bool onScreen, int playerID, PhotonMessageInfo _info) => OnScreenPlayer[playerID] = onScreen;
}
