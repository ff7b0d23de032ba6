// The example host's start: lays the world, creates the plug-in as BepInEx does, then reads commands
// (from the files named on the command line, or from stdin) that press keys, move players, change
// levels, deliver other players' events and run frames. After each command it prints what the
// plug-in did: events it sent, room properties, the local player's health and stamina, and the
// HUD text its OnGUI drew. Its own log lines reach the console through the BepInEx logger.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RepoClassMod.Example;

public static class Program
{
    static World world;
    static readonly HarmonyLib.AccessTools.FieldRef<PlayerHealth, int> Health = HarmonyLib.AccessTools.FieldRefAccess<PlayerHealth, int>("health");
    static readonly HarmonyLib.AccessTools.FieldRef<PlayerHealth, int> MaxHealth = HarmonyLib.AccessTools.FieldRefAccess<PlayerHealth, int>("maxHealth");
    static readonly HarmonyLib.AccessTools.FieldRef<EnemyHealth, int> MonsterHealth = HarmonyLib.AccessTools.FieldRefAccess<EnemyHealth, int>("healthCurrent");
    static readonly HarmonyLib.AccessTools.FieldRef<ValuableObject, float> Worth = HarmonyLib.AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
    static int sentShown;
    static string roomShown = "", vitalsShown = "", hudShown = "";

    public static int Main(string[] args)
    {
        // A multiplayer world is requested by the --multiplayer flag anywhere among the arguments;
        // without it the game mode is solo.
        bool multiplayer = args.Contains("--multiplayer");
        // The word after --config names the config root; with no such word, a fixed folder under
        // the system temp path is used.
        string config = args.SkipWhile(arg => arg != "--config").Skip(1).FirstOrDefault() ?? Path.Combine(Path.GetTempPath(), "repoclassmod-example");
        // Every other argument not starting with -- is a command file. A word equal to the config
        // path is left out so the --config value is not read as a file.
        var files = args.Where(arg => !arg.StartsWith("--") && arg != config).ToList();
        world = new World(config, multiplayer);
        Console.WriteLine($"> world: {(multiplayer ? "multiplayer" : "solo")}, level lobby, config {config}");
        // The plug-in is created only after the world has laid its managers, players and lobby
        // level.
        world.StartPlugin();
        Console.WriteLine($"  combat patches on {HarmonyLib.Harmony.GetAllPatchedMethods().Count()} game methods");
        // This first report prints the starting vitals and HUD, because the shown strings start
        // empty.
        Report();
        // Both sources are read lazily, so each command runs before the next line is read.
        var lines = files.Count > 0 ? files.SelectMany(File.ReadLines) : ReadStdin();
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            // Blank lines and # lines are skipped entirely, with no report after them.
            if (line.Length == 0 || line.StartsWith('#')) continue;
            Console.WriteLine("> " + line);
            // Repeated spaces are tolerated because empty words are dropped. The caught exceptions
            // are the ones bad input raises: a missing word, an unparsable number, an unknown enum
            // name or an unknown actor. They are printed, and reading continues.
            try { Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
            catch (Exception error) when (error is ArgumentException or FormatException or KeyNotFoundException or IndexOutOfRangeException)
            {
                Console.WriteLine("  ? " + error.Message);
            }
            // The report also follows a failed command, so any partial effects it had are still
            // shown.
            Report();
        }
        return 0;
    }

    static IEnumerable<string> ReadStdin()
    {
        // Lines are yielded until ReadLine returns null at the end of input.
        for (string line; (line = Console.ReadLine()) != null;) yield return line;
    }

    /// <summary>
    /// The first word is the command and the rest are its arguments, read by position.
    /// </summary>
    static void Run(string[] w)
    {
        switch (w[0])
        {
            case "room":
                // Any second word other than leave or host joins a room as a non-master.
                if (w[1] == "leave") Photon.Pun.PhotonHost.LeaveRoom(); else world.JoinRoom(w[1] == "host");
                Frames(1);
                break;
            case "player":
                // With no coordinates, a new player stands at (2, 0, 2), because the fallback is
                // 2. Any second word other than add removes the actor named in the third word.
                if (w[1] == "add") Console.WriteLine("  actor " + world.AddPlayer(Vec(w, 2, 2f)).photonView.OwnerActorNr + " joined");
                else world.RemovePlayer(int.Parse(w[2]));
                Frames(1);
                break;
            case "master": PhotonHost.SwitchMaster(int.Parse(w[1])); Frames(1); break;
            case "level": world.SetLevel(w[1], w.Length > 2 ? int.Parse(w[2]) : 0); Frames(2); break;
            case "press":
                // Keys joined by + are pressed together, e.g. press LeftShift+Q. They are held for
                // one frame, then released with one more frame, so the plug-in sees both edges.
                var keys = w[1].Split('+').Select(Enum.Parse<Key>).ToList();
                keys.ForEach(key => Keyboard.current[key].Press());
                Frames(1);
                keys.ForEach(key => Keyboard.current[key].Release());
                Frames(1);
                break;
            case "hold": Keyboard.current[Enum.Parse<Key>(w[1])].Press(); Frames(1); break;
            case "release": Keyboard.current[Enum.Parse<Key>(w[1])].Release(); Frames(1); break;
            case "mouse":
                var button = w[1] == "right" ? Mouse.current.rightButton : Mouse.current.leftButton;
                if (w[2] == "down") button.Press(); else button.Release();
                Frames(1);
                break;
            case "click":
                // The command gives y from the top of the screen, as OnGUI lays out the HUD, while
                // the mouse position counts from the bottom.
                Mouse.current.position = new Vector2(Num(w[1]), Screen.height - Num(w[2]));
                Mouse.current.leftButton.Press();
                Frames(1);
                Mouse.current.leftButton.Release();
                Frames(1);
                break;
            case "menu": world.OpenMenu(Enum.Parse<MenuPageIndex>(w[1]), w.Length > 2 && w[2] == "top"); Frames(1); break;
            case "frames": Frames(w.Length > 1 ? int.Parse(w[1]) : 1); break;
            // Seconds are turned into frames at 60 per second and rounded up: wait 0.5 runs 30
            // frames, and wait 0.01 still runs one.
            case "wait": Frames(Mathf.CeilToInt(Num(w[1]) * 60f)); break;
            // The actor is word 4, so a player can be picked only after three coordinates. move 1
            // 2 gives (1, 0, 2) for the local player; move 1 0 2 3 gives (1, 0, 2) for actor 3.
            case "move": world.Move(Avatar(w, 4), Vec(w, 1, 0f)); Frames(1); break;
            case "look": world.Look(Avatar(w, 3), Num(w[1]), Num(w[2])); Frames(1); break;
            case "stamina": PlayerController.instance.EnergyCurrent = Num(w[1]); Frames(1); break;
            // Because w[2] must exist here, word 1 is always taken as the actor number.
            case "hurt": world.Hurt(Avatar(w, 1), int.Parse(w[2])); Frames(1); break;
            // The printed number is the count before adding, which is the index the hurtenemy
            // command uses for this monster.
            case "enemy": Console.WriteLine($"  monster {world.Enemies.Count}: {world.AddEnemy(w[1], Vec(w, 2, 0f)).name}"); Frames(1); break;
            case "hurtenemy": world.Enemies[int.Parse(w[1])].GetComponent<EnemyHealth>().Hurt(int.Parse(w[2]), Vector3.forward); Frames(1); break;
            case "item": Console.WriteLine($"  item {world.AddItem(w[1], Vec(w, 2, 0f)).name}"); Frames(1); break;
            case "upgrade": world.UpgradeStamina(Avatar(w, 2), int.Parse(w[1])); Frames(1); break;
            // The last word is the value and is cut off before Vec reads coordinates. valuable 3 4
            // 250 gives (3, 0, 4) worth 250. The printed index is the list count before adding.
            case "valuable": Console.WriteLine($"  valuable {world.Valuables.Count}"); world.AddValuable(Vec(w[..^1], 1, 0f), Num(w[^1])); Frames(1); break;
            case "deliver": PhotonHost.Deliver(int.Parse(w[1]), 173, Payload(string.Join(' ', w.Skip(2)))); Frames(1); break;
            case "property": // the master, played here, sets a room property
                (PhotonNetwork.CurrentRoom ?? throw new ArgumentException("no room")).SetCustomProperties(new Hashtable { [w[1]] = Payload(string.Join(' ', w.Skip(2)))[0] });
                Frames(1);
                break;
            case "show": Show(); break;
            default: throw new ArgumentException("unknown command " + w[0]);
        }
    }

    static void Frames(int count)
    {
        for (int i = 0; i < count; i++) EngineLoop.RunFrame();
    }

    /// <summary>
    /// With no actor word, the local avatar is used. An unknown actor throws KeyNotFoundException,
    /// which Main reports.
    /// </summary>
    static PlayerAvatar Avatar(string[] w, int index) => w.Length > index ? world.Players[int.Parse(w[index])] : world.Local;

    /// <summary>
    /// Invariant culture makes "1.5" parse the same under any system locale.
    /// </summary>
    static float Num(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    // x and z from the words at index (y = 0 on the floor), or x y z when three numbers follow.
    static Vector3 Vec(string[] w, int index, float fallback)
    {
        // Only the run of numeric words right after index is taken; the first non-number ends it.
        var numbers = w.Skip(index).TakeWhile(word => float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out _)).Select(Num).ToArray();
        // A single number gives (n, 0, 0). Four or more numbers use only the first three.
        return numbers.Length switch
        {
            0 => new Vector3(fallback, 0f, fallback),
            1 or 2 => new Vector3(numbers[0], 0f, numbers.Length > 1 ? numbers[1] : 0f),
            _ => new Vector3(numbers[0], numbers[1], numbers[2]),
        };
    }

    // An event's content: "text" or a bare word, 12 (int), 1.5f, 1.5d, true/false, v(x,y,z), [1,2,3] (int[]).
    static object[] Payload(string text) =>
        Regex.Matches(text, "\"[^\"]*\"|v\\([^)]*\\)|\\[[^\\]]*\\]|\\S+").Select(match => Token(match.Value)).ToArray();

    static object Token(string token)
    {
        // Quoted text loses its quotes. A bare word falls through to the last return as a string.
        if (token.StartsWith('"')) return token.Trim('"');
        if (token.StartsWith("v(")) { var p = token[2..^1].Split(',').Select(Num).ToArray(); return new Vector3(p[0], p[1], p[2]); }
        if (token.StartsWith('[')) return token.Trim('[', ']').Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
        if (token is "true" or "false") return token == "true";
        // Integers are tried before the f and d suffixes, so 12 is an int and 1.5f becomes a
        // float.
        if (int.TryParse(token, out int whole)) return whole;
        if (token.EndsWith('f')) return Num(token[..^1]);
        if (token.EndsWith('d')) return double.Parse(token[..^1], CultureInfo.InvariantCulture);
        return token;
    }

    static void Report()
    {
        // Only the events raised since the previous report are printed.
        foreach (var sent in PhotonHost.SentEvents.Skip(sentShown))
            Console.WriteLine($"  sent {sent.Code} to {Receivers(sent.Options)}: {Format(sent.Content)}");
        sentShown = PhotonHost.SentEvents.Count;
        // With no room, the text is empty and nothing prints unless a room existed before.
        string room = PhotonNetwork.CurrentRoom == null ? "" : string.Join(", ",
            PhotonNetwork.CurrentRoom.CustomProperties.Select(entry => $"{entry.Key} = {Format(entry.Value)}"));
        if (room != roomShown) Console.WriteLine("  room: " + (room.Length > 0 ? room : "(no properties)"));
        roomShown = room;
        Shown(ref vitalsShown, Vitals(), "  you: ");
        Shown(ref hudShown, Hud(), "  hud: ");
    }

    static void Show()
    {
        Console.WriteLine("  you: " + Vitals());
        Console.WriteLine("  hud: " + Hud());
        // Players print in actor-number order, because the map is a SortedDictionary.
        foreach (var (actor, avatar) in world.Players)
            Console.WriteLine($"  player {actor}: health {Health(avatar.playerHealth)}/{MaxHealth(avatar.playerHealth)}{(avatar.isDisabled ? " (dead)" : "")}");
        for (int i = 0; i < world.Enemies.Count; i++)
            Console.WriteLine($"  monster {i}: {world.Enemies[i].transform.parent.name}, health {MonsterHealth(world.Enemies[i].GetComponent<EnemyHealth>())}{(world.Enemies[i].gameObject.activeInHierarchy ? "" : " (despawned)")}");
        // Every ValuableObject in the scene, minus the listed ones still alive, gives the count
        // that monsters dropped. Destroyed entries test false through Unity's object check.
        int drops = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Length - world.Valuables.Count(item => item);
        if (drops > 0) Console.WriteLine($"  valuables dropped by monsters: {drops}");
        for (int i = 0; i < world.Valuables.Count; i++)
            Console.WriteLine($"  valuable {i}: " + (world.Valuables[i] ? "worth " + Worth(world.Valuables[i].GetComponent<ValuableObject>()) : "shattered"));
    }

    static void Shown(ref string shown, string now, string label)
    {
        // Printing only on change keeps repeated frames quiet. The stored value is updated either
        // way.
        if (now != shown) Console.WriteLine(label + now);
        shown = now;
    }

    static string Vitals()
    {
        var controller = PlayerController.instance;
        var health = world.Local.playerHealth;
        // The format 0.# prints at most one decimal, e.g. 37.25 prints as 37.3.
        return $"health {Health(health)}/{MaxHealth(health)}, stamina {controller.EnergyCurrent:0.#}/{controller.EnergyStart:0.#}";
    }

    // The text the plug-in's OnGUI drew in the last frame, each piece once.
    static string Hud() => string.Join(" | ", GUI.Drawn.Where(call => call.Kind != "DrawTexture").Select(call => call.Text?.Replace('\n', ' ').Trim())
        .Where(text => !string.IsNullOrEmpty(text)).Distinct());

    /// <summary>
    /// Target actors take precedence over the receiver group. Null options print as Others.
    /// </summary>
    static string Receivers(Photon.Realtime.RaiseEventOptions options) =>
        options?.TargetActors != null ? "actors " + string.Join(",", options.TargetActors) : options?.Receivers.ToString() ?? "Others";

    /// <summary>
    /// The string case comes before IEnumerable, so text prints quoted rather than as a list of
    /// characters. int[] payloads print as bracketed lists, formatted recursively.
    /// </summary>
    static string Format(object value) => value switch
    {
        null => "null",
        string text => '"' + text + '"',
        float number => number.ToString("0.###", CultureInfo.InvariantCulture),
        double number => number.ToString("0.###", CultureInfo.InvariantCulture),
        Vector3 v => FormattableString.Invariant($"({v.x:0.##}, {v.y:0.##}, {v.z:0.##})"),
        System.Collections.IEnumerable items => "[" + string.Join(", ", items.Cast<object>().Select(Format)) + "]",
        _ => value.ToString(),
    };
}
