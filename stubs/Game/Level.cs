// Stand-in for the host game's Level, LevelValuables, PrefabRef and LevelGenerator (global
// namespace): a level asset with its valuable presets, the prefab references they list by size, and
// the generator that says when the level has been built.
using System.Collections.Generic;
using UnityEngine;

public class Level : Object
{
    public List<LevelValuables> ValuablePresets = new();
}

public class LevelValuables : Object
{
    public List<PrefabRef> tiny = new();
    public List<PrefabRef> small = new();
    public List<PrefabRef> medium = new();
    public List<PrefabRef> big = new();
    public List<PrefabRef> wide = new();
    public List<PrefabRef> tall = new();
    public List<PrefabRef> veryTall = new();
}

public class PrefabRef
{
    public string ResourcePath;
    public GameObject Prefab;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    // Set once the level is built.
    public bool Generated;

    void Awake() => Instance = this;
}
