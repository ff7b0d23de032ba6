// Stand-in for the host game's Larva (global namespace): a small creature that picks the nearest player as its target.
using UnityEngine;

public class Larva : MonoBehaviour
{
    const float TargetRange = 8f;

    private PlayerAvatar playerTarget;

    void Update() => PlayerTargetFind();

    private void PlayerTargetFind() =>
        playerTarget = SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(TargetRange, transform.position, true, SemiFunc.LayerMaskGetVisionObstruct());
}
