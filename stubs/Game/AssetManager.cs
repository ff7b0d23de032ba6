// Stand-in for the host game's AssetManager and RoomVolume (global namespace): the shared game
// assets (here the spot where disabled physics objects are parked) and a room of the level,
// whose child boxes on the "RoomVolume" layer mark its inside.
using UnityEngine;

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;

    Vector3 physDisabledPosition = new Vector3(0f, -1000f, 0f);

    void Awake() => instance = this;
}

public class RoomVolume : MonoBehaviour
{
    // The truck the players ride between levels.
    public bool Truck;
}
