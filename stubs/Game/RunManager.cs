// Stand-in for the host game's RunManager and GameManager (global namespace): the run (the level
// being played, the special levels it is compared with, the levels completed) and the game mode.
using System.Collections.Generic;
using UnityEngine;

public class RunManager : MonoBehaviour
{
    public static RunManager instance;

    public Level levelCurrent;
    public Level levelMainMenu;
    public Level levelLobbyMenu;
    public Level levelLobby;
    public Level levelShop;
    public Level levelArena;
    // The playable levels of the run.
    public List<Level> levels = new();
    public int levelsCompleted;

    void Awake() => instance = this;
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;

    // 0 single player, 1 multiplayer.
    public int gameMode;

    void Awake() => instance = this;

    public static bool Multiplayer() => instance && instance.gameMode == 1;
}
