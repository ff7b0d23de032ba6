// The example host's world: the stand-in scene the game would have around the plug-in (managers,
// levels, a floor, rooms, players, monsters, valuables), and the plug-in itself, created on a
// GameObject as the BepInEx loader does.
using System;
using System.Collections.Generic;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoClassMod.Example;

public sealed class World
{
    public ClassModPlugin Plugin { get; private set; }
    public PlayerAvatar Local { get; private set; }
    public readonly SortedDictionary<int, PlayerAvatar> Players = new();
    public readonly List<Enemy> Enemies = new();
    public readonly List<PhysGrabObject> Valuables = new();
    readonly RunManager run;
    readonly Dictionary<string, Level> levels = new();
    int nextViewId = 5000;

    public World(string configRoot, bool multiplayer = false)
    {
        Paths.BepInExRootPath = configRoot;
        EngineLoop.Reset();
        PhotonHost.LeaveRoom();
        PhotonHost.SentEvents.Clear();
        PhotonHost.SentRpcs.Clear();
        Make("Game Manager").AddComponent<GameManager>().gameMode = multiplayer ? 1 : 0;
        run = Make("Run Manager").AddComponent<RunManager>();
        run.levelMainMenu = NewLevel("menu");
        run.levelLobbyMenu = NewLevel("lobbymenu");
        run.levelLobby = NewLevel("lobby");
        run.levelShop = NewLevel("shop");
        run.levelArena = NewLevel("arena");
        run.levels.Add(NewLevel("level"));
        Make("Level Generator").AddComponent<LevelGenerator>().Generated = true;
        Make("Stats Manager").AddComponent<StatsManager>();
        Make("Menu Manager").AddComponent<MenuManager>();
        Make("Enemy Director").AddComponent<EnemyDirector>();
        var floor = Make("Floor").AddComponent<BoxCollider>();
        floor.size = new Vector3(80f, 1f, 80f);
        floor.transform.position = new Vector3(0f, -.5f, 0f);
        AddRoom("Truck", new Vector3(0f, 1.5f, -20f), new Vector3(8f, 3f, 8f), true);
        AddRoom("Hall", new Vector3(0f, 2f, 5f), new Vector3(40f, 4f, 30f), false);
        Local = AddAvatar(1, Vector3.zero);
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.transform.SetParent(Local.PlayerVisionTarget.transform, false);
        SetLevel("lobby", 0);
    }

    public string Level { get; private set; }

    // As BepInEx does: a manager object with the plug-in added, which runs Awake and OnEnable. The
    // game wakes the local player's controller later, when it lays a level, under the plug-in's patches.
    public ClassModPlugin StartPlugin()
    {
        Plugin = Make("BepInEx_Manager").AddComponent<ClassModPlugin>();
        if (!Local.GetComponent<PlayerController>()) Local.gameObject.AddComponent<PlayerController>();
        return Plugin;
    }

    public void SetLevel(string name, int completed)
    {
        if (!levels.TryGetValue(name, out var level)) throw new ArgumentException("unknown level " + name);
        run.levelCurrent = level;
        run.levelsCompleted = completed;
        Level = name;
        EngineLoop.LoadScene();
    }

    // The local player hosts a room (actor 1) or joins one under a master played by the host.
    public void JoinRoom(bool asMaster)
    {
        Players.Remove(Local.photonView.OwnerActorNr);
        PhotonHost.JoinRoom(asMaster);
        Local.photonView.OwnerActorNr = PhotonNetwork.LocalPlayer.ActorNumber;
        Players[Local.photonView.OwnerActorNr] = Local;
        if (!asMaster) AddAvatar(1, new Vector3(2f, 0f, 2f));
    }

    public PlayerAvatar AddPlayer(Vector3 position)
    {
        Player player = PhotonHost.AddPlayer();
        return AddAvatar(player.ActorNumber, position);
    }

    public void RemovePlayer(int actor)
    {
        PhotonHost.RemovePlayer(actor);
        if (Players.Remove(actor, out var avatar)) UnityEngine.Object.Destroy(avatar.gameObject);
    }

    // A player's object: its PhotonView first, then the avatar, then the parts that look it up.
    PlayerAvatar AddAvatar(int actor, Vector3 position)
    {
        var root = new GameObject("Player " + actor) { layer = LayerMask.NameToLayer("Player") };
        root.transform.position = position;
        var view = root.AddComponent<PhotonView>();
        view.OwnerActorNr = actor;
        view.ViewID = actor * 1000 + 1;
        root.AddComponent<Rigidbody>();
        var body = root.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0f, .9f, 0f);
        body.height = 1.8f;
        body.radius = .35f;
        var avatar = root.AddComponent<PlayerAvatar>();
        avatar.steamID = "steam-" + actor;
        avatar.playerName = "Player " + actor;
        root.AddComponent<PlayerHealth>();
        root.AddComponent<PhysGrabber>();
        root.AddComponent<PlayerAvatarVisuals>();
        root.AddComponent<PlayerVoiceChat>();
        root.AddComponent<RoomVolumeCheck>();
        var eyes = Child(root, "Vision", new Vector3(0f, 1.6f, 0f));
        eyes.AddComponent<PlayerVisionTarget>();
        var neck = Child(root, "Neck", new Vector3(0f, 1.4f, -.45f)); // the back of the neck, out of the body
        neck.AddComponent<SphereCollider>().radius = .2f;
        neck.AddComponent<StaticGrabObject>();
        neck.AddComponent<PlayerHealthGrab>();
        var tumble = Child(root, "Tumble", Vector3.zero);
        tumble.AddComponent<PhotonView>();
        tumble.AddComponent<Rigidbody>().isKinematic = true;
        tumble.AddComponent<PhysGrabObject>();
        tumble.AddComponent<PlayerTumble>();
        // The head left behind on death: a loose object others can grab.
        var head = Child(root, "Death Head", Vector3.zero);
        head.AddComponent<PhotonView>();
        head.AddComponent<Rigidbody>();
        head.AddComponent<SphereCollider>().radius = .25f;
        head.AddComponent<PhysGrabObject>();
        head.AddComponent<PlayerDeathHead>();
        Players[actor] = avatar;
        return avatar;
    }

    // A monster of the given kind (an Enemy* class name), spawned by its EnemyParent.
    public Enemy AddEnemy(string kind, Vector3 position)
    {
        Type type = typeof(Enemy).Assembly.GetType(kind) ?? throw new ArgumentException("unknown monster " + kind);
        var root = new GameObject(kind);
        root.transform.position = position;
        var host = Child(root, "Enemy", Vector3.zero);
        host.SetActive(false);
        host.AddComponent<PhotonView>().ViewID = nextViewId++;
        host.AddComponent<EnemyHealth>();
        var enemy = host.AddComponent<Enemy>();
        enemy.CenterTransform = Child(host, "Center", new Vector3(0f, 1f, 0f)).transform;
        host.AddComponent<EnemyStateStunned>();
        host.AddComponent<EnemyVision>();
        host.AddComponent<EnemyOnScreen>();
        host.AddComponent<EnemyNavMeshAgent>();
        // The body follows the monster's feet (EnemyRigidbody), so its box stands on them.
        var body = Child(host, "Rigidbody", Vector3.zero);
        body.layer = LayerMask.NameToLayer("Enemy");
        body.AddComponent<Rigidbody>();
        var box = body.AddComponent<BoxCollider>();
        box.size = new Vector3(.8f, 1.6f, .8f);
        box.center = new Vector3(0f, 1f, 0f);
        body.AddComponent<EnemyRigidbody>();
        // Its attack: the hurt collider its kind strikes with (kinds find it among their children).
        var strike = Child(host, "Hurt Collider", new Vector3(0f, 1f, .8f));
        var reach = strike.AddComponent<BoxCollider>();
        reach.size = new Vector3(.8f, 1f, .8f);
        reach.isTrigger = true;
        var hurt = strike.AddComponent<HurtCollider>();
        hurt.enemyHost = enemy;
        hurt.playerDamage = 25;
        typeof(GameObject).GetMethod(nameof(GameObject.AddComponent)).MakeGenericMethod(type).Invoke(host, null);
        root.AddComponent<EnemyParent>();
        host.SetActive(true);
        Enemies.Add(enemy);
        return enemy;
    }

    // A loose valuable worth the given amount, which players can grab (and casters cast through).
    public PhysGrabObject AddValuable(Vector3 position, float value)
    {
        var item = new GameObject("Valuable " + value) { tag = "Phys Grab Object", layer = LayerMask.NameToLayer("PhysGrabObject") };
        item.transform.position = position;
        item.AddComponent<PhotonView>().ViewID = nextViewId++;
        item.AddComponent<Rigidbody>();
        item.AddComponent<BoxCollider>().size = new Vector3(.4f, .4f, .4f);
        var grab = item.AddComponent<PhysGrabObject>();
        item.AddComponent<PhysGrabObjectImpactDetector>();
        item.AddComponent<ValuableObject>().dollarValueOriginal = value;
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) // the master, played here, sets its value for everyone
            PhotonHost.DeliverRpc(PhotonNetwork.CurrentRoom.MasterClientId, item.GetComponent<PhotonView>(), "DollarValueSetRPC", value);
        Valuables.Add(grab);
        return grab;
    }

    // A loose item of the given kind (an Item* class name, e.g. ItemMelee), which players can grab.
    public PhysGrabObject AddItem(string kind, Vector3 position)
    {
        Type type = typeof(ItemAttributes).Assembly.GetType(kind) ?? throw new ArgumentException("unknown item " + kind);
        var item = new GameObject(kind) { tag = "Phys Grab Object", layer = LayerMask.NameToLayer("PhysGrabObject") };
        item.transform.position = position;
        item.AddComponent<PhotonView>().ViewID = nextViewId++;
        item.AddComponent<Rigidbody>();
        item.AddComponent<BoxCollider>().size = new Vector3(.3f, .3f, .8f);
        var grab = item.AddComponent<PhysGrabObject>();
        item.AddComponent<ItemAttributes>();
        item.AddComponent<ItemToggle>();
        if (kind is "ItemMelee" or "ItemGun") // the blade, or the bullet the gun moves to where its shot ends
        {
            var blade = Child(item, "Hurt Collider", new Vector3(0f, 0f, .5f)).AddComponent<HurtCollider>();
            blade.enemyDamage = 10;
            blade.playerDamageCooldown = .5f;
        }
        typeof(GameObject).GetMethod(nameof(GameObject.AddComponent)).MakeGenericMethod(type).Invoke(item, null);
        return grab;
    }

    // Stamina upgrades as the upgrade item gives them: counted in the run's stats, +10 stamina each.
    public void UpgradeStamina(PlayerAvatar player, int count)
    {
        var upgrades = StatsManager.instance.playerUpgradeStamina;
        upgrades[player.steamID] = upgrades.GetValueOrDefault(player.steamID) + count;
        if (player == Local) PlayerController.instance.EnergyStart += 10f * count;
    }

    // Shows a menu page as the game's MenuManager does: as the current page, or on top of it.
    public MenuPage OpenMenu(MenuPageIndex index, bool onTop = false)
    {
        var page = Make(index + " page").AddComponent<MenuPage>();
        page.menuPageIndex = index;
        MenuManager.instance.PageOpen(page, onTop);
        return page;
    }

    // The local player is hurt here; another player is hurt on its own machine, and its new
    // health reaches this client as the game's health update. At 0 it dies there, and every client sees it.
    public void Hurt(PlayerAvatar player, int damage)
    {
        if (player.photonView.IsMine) { player.playerHealth.Hurt(damage, false); return; }
        var health = Math.Max(0, HarmonyLib.AccessTools.FieldRefAccess<PlayerHealth, int>("health")(player.playerHealth) - damage);
        var max = HarmonyLib.AccessTools.FieldRefAccess<PlayerHealth, int>("maxHealth")(player.playerHealth);
        PhotonHost.DeliverRpc(player.photonView.OwnerActorNr, player.photonView, "UpdateHealthRPC", health, max, false, true);
        if (health == 0) player.PlayerDeath(-1);
    }

    public void Move(PlayerAvatar player, Vector3 position)
    {
        player.transform.position = position;
        if (player.TryGetComponent(out Rigidbody body)) body.position = position;
    }

    // Turns the player and tilts its eyes (and the camera on them) up or down.
    public void Look(PlayerAvatar player, float yaw, float pitch)
    {
        player.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        player.PlayerVisionTarget.transform.localRotation = Quaternion.Euler(-pitch, 0f, 0f);
    }

    static GameObject Make(string name) => new(name);

    static GameObject Child(GameObject parent, string name, Vector3 local)
    {
        var child = new GameObject(name) { layer = parent.layer };
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = local;
        return child;
    }

    Level NewLevel(string name)
    {
        var level = new Level { name = "Level - " + name };
        levels[name] = level;
        return level;
    }

    static void AddRoom(string name, Vector3 center, Vector3 size, bool truck)
    {
        var room = new GameObject(name) { layer = LayerMask.NameToLayer("RoomVolume") };
        room.transform.position = center;
        var box = room.AddComponent<BoxCollider>();
        box.size = size;
        box.isTrigger = true;
        room.AddComponent<RoomVolume>().Truck = truck;
        // The room's solid shell, off the RoomVolume layer: the ranged support's barrier raises its walls on its faces.
        var shell = new GameObject(name + " shell") { layer = LayerMask.NameToLayer("Ignore Raycast") };
        shell.transform.SetParent(room.transform, false);
        shell.AddComponent<BoxCollider>().size = size;
    }
}
