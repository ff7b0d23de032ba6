// Stand-in for the host game's StatsManager and StatsUI (global namespace): the run's per-player
// stats keyed by Steam ID (health, upgrade counts) and the panel that shows the local upgrades.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;

    public Dictionary<string, int> playerHealth = new();
    public Dictionary<string, int> playerUpgradeHealth = new();
    public Dictionary<string, int> playerUpgradeStamina = new();
    public Dictionary<string, int> playerUpgradeSpeed = new();
    public Dictionary<string, int> playerUpgradeStrength = new();
    public Dictionary<string, int> playerUpgradeLaunch = new();
    public Dictionary<string, int> playerUpgradeCrouchRest = new();

    void Awake() => instance = this;

    // Each health upgrade adds 20 to the player's maximum.
    public int GetPlayerMaxHealth(string steamID) => 20 * Count(playerUpgradeHealth, steamID);

    public void SetPlayerHealth(string steamID, int health, bool setInShop)
    {
        if (!string.IsNullOrEmpty(steamID)) playerHealth[steamID] = health;
    }

    // The player's upgrade counts by upgrade name (a fresh dictionary).
    public Dictionary<string, int> FetchPlayerUpgrades(string steamID) => new()
    {
        ["playerUpgradeHealth"] = Count(playerUpgradeHealth, steamID),
        ["playerUpgradeStamina"] = Count(playerUpgradeStamina, steamID),
        ["playerUpgradeSpeed"] = Count(playerUpgradeSpeed, steamID),
        ["playerUpgradeStrength"] = Count(playerUpgradeStrength, steamID),
        ["playerUpgradeLaunch"] = Count(playerUpgradeLaunch, steamID),
        ["playerUpgradeCrouchRest"] = Count(playerUpgradeCrouchRest, steamID),
    };

    static int Count(Dictionary<string, int> upgrades, string steamID) =>
        steamID != null && upgrades.TryGetValue(steamID, out int count) ? count : 0;
}

// The upgrades panel: one "name: count" line per upgrade the local player has.
public class StatsUI : MonoBehaviour
{
    public string text = "";

    void Update() => Fetch();

    void Fetch()
    {
        PlayerAvatar player = PlayerAvatar.instance;
        if (!StatsManager.instance || !player) return;
        var lines = new StringBuilder();
        foreach (var upgrade in StatsManager.instance.FetchPlayerUpgrades(player.steamID))
            if (upgrade.Value > 0) lines.Append(upgrade.Key).Append(": ").Append(upgrade.Value).Append('\n');
        text = lines.ToString();
    }
}
