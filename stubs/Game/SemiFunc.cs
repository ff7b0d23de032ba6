// Stand-in for the host game's SemiFunc (global namespace): the game's static helpers; each question
// is answered from the stand-ins' own state (RunManager's level, GameManager, the avatars that
// exist, the Photon room, the keyboard).
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

public static class SemiFunc
{
    public enum itemType { melee, gun_pistol, gun_shotgun, gun_shotgun_pump, cart_cannon }

    public static bool IsMultiplayer() => GameManager.Multiplayer();

    public static bool IsMasterClientOrSingleplayer() => !GameManager.Multiplayer() || PhotonNetwork.IsMasterClient;

    // An RPC counts only when the master client sent it (or in single player).
    public static bool MasterOnlyRPC(PhotonMessageInfo info) =>
        !GameManager.Multiplayer() || (info.Sender != null && PhotonNetwork.InRoom && info.Sender.ActorNumber == PhotonNetwork.CurrentRoom.MasterClientId);

    static Level LevelCurrent => RunManager.instance ? RunManager.instance.levelCurrent : null;

    static bool RunIs(Level level) => LevelCurrent && LevelCurrent == level;

    public static bool RunIsLobbyMenu() => RunIs(RunManager.instance?.levelLobbyMenu);
    public static bool RunIsLobby() => RunIs(RunManager.instance?.levelLobby);
    public static bool RunIsShop() => RunIs(RunManager.instance?.levelShop);
    public static bool RunIsArena() => RunIs(RunManager.instance?.levelArena);
    public static bool RunIsLevel() => LevelCurrent && RunManager.instance.levels.Contains(LevelCurrent);
    public static bool MenuLevel() => RunIs(RunManager.instance?.levelMainMenu) || RunIsLobbyMenu();
    public static int RunGetLevelsCompleted() => RunManager.instance ? RunManager.instance.levelsCompleted : 0;
    public static bool LevelGenDone() => LevelGenerator.Instance && LevelGenerator.Instance.Generated;

    // Typing in a menu text field keeps the game's keys from acting.
    public static bool NoTextInputsActive() => !(MenuManager.instance && MenuManager.instance.textInputActive);

    // W/S and A/D, each -1..1.
    public static float InputMovementX() => Axis(Key.D, Key.A);
    public static float InputMovementY() => Axis(Key.W, Key.S);
    public static Vector2 InputMovement() => new Vector2(InputMovementX(), InputMovementY());

    static float Axis(Key positive, Key negative)
    {
        Keyboard keyboard = Keyboard.current;
        return (keyboard[positive].isPressed ? 1f : 0f) - (keyboard[negative].isPressed ? 1f : 0f);
    }

    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject");
    public static LayerMask LayerMaskGetShouldHits() => LayerMask.GetMask("Default", "Player", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject", "Enemy");

    public static List<PlayerAvatar> PlayerGetList() => PlayerAvatar.All;

    public static string PlayerGetSteamID(PlayerAvatar player) => player.steamID;
    public static string PlayerGetName(PlayerAvatar player) => player.playerName;

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int viewID) =>
        PlayerAvatar.All.Find(player => player.photonView && player.photonView.ViewID == viewID);

    public static PlayerAvatar PlayerAvatarGetFromPhotonPlayer(Player photonPlayer) =>
        PlayerAvatar.All.Find(player => player.photonView && player.photonView.OwnerActorNr == photonPlayer.ActorNumber);

    // Every player in the room: all of them in the truck.
    public static bool PlayersAllInTruck() =>
        PlayerAvatar.All.TrueForAll(player => player.isDisabled || (player.RoomVolumeCheck && player.RoomVolumeCheck.inTruck));

    // Living players whose eyes are within range; with doRaycastCheck, only those in plain sight.
    public static List<PlayerAvatar> PlayerGetAllPlayerAvatarWithinRange(float range, Vector3 position, bool doRaycastCheck, LayerMask layerMask)
    {
        var found = new List<PlayerAvatar>();
        foreach (PlayerAvatar player in PlayerAvatar.All)
        {
            if (player.isDisabled) continue;
            Vector3 eyes = Eyes(player);
            float distance = Vector3.Distance(position, eyes);
            if (distance > range) continue;
            if (doRaycastCheck && Physics.Raycast(position, eyes - position, distance, layerMask, QueryTriggerInteraction.Ignore)) continue;
            found.Add(player);
        }
        return found;
    }

    static Vector3 Eyes(PlayerAvatar player) =>
        player.PlayerVisionTarget ? player.PlayerVisionTarget.VisionTransform.position : player.transform.position;

    public static PlayerAvatar PlayerGetNearestPlayerAvatarWithinRange(float range, Vector3 position, bool doRaycastCheck, LayerMask layerMask)
    {
        PlayerAvatar nearest = null;
        foreach (PlayerAvatar player in PlayerGetAllPlayerAvatarWithinRange(range, position, doRaycastCheck, layerMask))
        {
            float distance = Vector3.Distance(position, Eyes(player));
            if (distance > range) continue;
            range = distance;
            nearest = player;
        }
        return nearest;
    }

    // Players within range with nothing but the given object between them and the position.
    public static List<PlayerAvatar> PlayerGetAllPlayerAvatarWithinRangeAndVision(float range, Vector3 position, PhysGrabObject physGrabObject)
    {
        var found = new List<PlayerAvatar>();
        foreach (PlayerAvatar player in PlayerGetAllPlayerAvatarWithinRange(range, position, false, default))
            if (InPlainSight(position, Eyes(player), range, player, physGrabObject))
                found.Add(player);
        return found;
    }

    // True when the player is within range of the start and no obstruction stands between.
    public static bool PlayerVisionCheckPosition(Vector3 startPosition, Vector3 endPosition, float range, PlayerAvatar player, bool previouslySeen) =>
        InPlainSight(startPosition, endPosition, range, player, null);

    static bool InPlainSight(Vector3 startPosition, Vector3 endPosition, float range, PlayerAvatar player, PhysGrabObject ignore)
    {
        if (!player || player.isDisabled) return false;
        Vector3 delta = endPosition - startPosition;
        if (delta.magnitude > range) return false;
        foreach (RaycastHit hit in Physics.RaycastAll(startPosition, delta, delta.magnitude, LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            if (!ignore || hit.collider.GetComponentInParent<PhysGrabObject>() != ignore) return false;
        return true;
    }

    // A monster looks under something for its target once its state has run a second and the
    // player is crouched out of reach within the minimum distance.
    public static bool EnemyLookUnderCondition(Enemy enemy, float stateTimer, float minDistance, PlayerAvatar playerTarget) =>
        stateTimer <= 0f && playerTarget && !playerTarget.isDisabled
        && Vector3.Distance(enemy.transform.position, playerTarget.transform.position) <= minDistance;

    // Where the nearest loose object is, for a monster that wants to break it; zero when none.
    public static Vector3 EnemyGetNearestPhysObject(Enemy enemy)
    {
        Vector3 nearest = Vector3.zero;
        float best = float.MaxValue;
        foreach (PhysGrabObject item in Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None))
        {
            float distance = Vector3.Distance(enemy.transform.position, item.centerPoint);
            if (distance >= best) continue;
            best = distance;
            nearest = item.centerPoint;
        }
        return nearest;
    }

    public static List<PhysGrabObject> PhysGrabObjectGetAllWithinRange(float range, Vector3 position, bool doRaycastCheck, LayerMask layerMask, PhysGrabObject ignore)
    {
        var found = new List<PhysGrabObject>();
        foreach (PhysGrabObject item in Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None))
        {
            if (item == ignore || item.dead) continue;
            Vector3 delta = item.centerPoint - position;
            if (delta.magnitude > range) continue;
            if (doRaycastCheck && Physics.Raycast(position, delta, delta.magnitude, layerMask, QueryTriggerInteraction.Ignore)) continue;
            found.Add(item);
        }
        return found;
    }

    public static void EnemyInvestigate(Vector3 position, float range, bool pathfindOnly = false)
    {
        if (EnemyDirector.instance) EnemyDirector.instance.SetInvestigate(position, range, pathfindOnly);
    }

    // The local player's eyes are drawn to the position for a while.
    public static void PlayerEyesOverride(PlayerAvatar player, Vector3 position, float time, GameObject obj)
    {
        if (player && player.isLocal && CameraAim.Instance) CameraAim.Instance.AimTargetSet(position, time, 2f, obj, 0);
    }

    // The camera effects of looking at what must not be looked at.
    public static void DoNotLookEffect(GameObject obj, bool vignette = true, bool zoom = true, bool saturation = true,
        bool contrast = true, bool shake = true, bool glitch = true)
    {
        if (zoom && CameraZoom.Instance) CameraZoom.Instance.OverrideZoomSet(40f, 0.1f, 0.5f, 1f, obj, 50);
        if (shake && CameraShake.Instance) CameraShake.Instance.Shake(2f, 0.1f);
        if (glitch && CameraGlitch.Instance) CameraGlitch.Instance.PlayShort();
    }

    // The room volume whose box holds the position, and that box's centre.
    public static bool GetRoomVolumeAtPosition(Vector3 position, out RoomVolume room, out Vector3 center)
    {
        int layer = LayerMask.NameToLayer("RoomVolume");
        foreach (RoomVolume volume in Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
            foreach (Collider box in volume.GetComponentsInChildren<Collider>())
                if (box.gameObject.layer == layer && box.bounds.Contains(position))
                {
                    room = volume;
                    center = box.bounds.center;
                    return true;
                }
        room = null;
        center = Vector3.zero;
        return false;
    }

    // Enemies are numbered by their place in the director's list of spawned enemies.
    public static Enemy EnemyGetFromIndex(int index)
    {
        var spawned = EnemyDirector.instance ? EnemyDirector.instance.enemiesSpawned : null;
        return spawned != null && index >= 0 && index < spawned.Count && spawned[index] ? spawned[index].Enemy : null;
    }

    public static int EnemyGetIndex(Enemy enemy)
    {
        var spawned = EnemyDirector.instance ? EnemyDirector.instance.enemiesSpawned : null;
        return spawned == null ? -1 : spawned.FindIndex(parent => parent && parent.Enemy == enemy);
    }
}
