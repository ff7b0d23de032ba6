using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Photon.Pun;
using RepoClassMod.Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RepoClassMod.Tests;

/// <summary>
/// Each test gets a fresh example-host world (its own config folder) with the plug-in started on
/// it, as BepInEx would, and drives it with frames, keys and other players' events.
/// </summary>
public abstract class PluginTest : IDisposable
{
    protected readonly string ConfigRoot = Path.Combine(Path.GetTempPath(), "repoclassmod-test-" + Guid.NewGuid().ToString("N"));
    protected World World;
    readonly StringWriter log = new();
    readonly TextWriter console = Console.Out;

    protected PluginTest(bool multiplayer = false, bool start = true)
    {
        Console.SetOut(log);
        World = new World(ConfigRoot, multiplayer);
        if (start) World.StartPlugin();
    }

    public void Dispose()
    {
        EngineLoop.Reset();
        PhotonHost.LeaveRoom();
        Console.SetOut(console);
        if (Directory.Exists(ConfigRoot)) Directory.Delete(ConfigRoot, true);
    }

    protected string Log => log.ToString();

    protected static void Frames(int count = 1)
    {
        for (int i = 0; i < count; i++) EngineLoop.RunFrame();
    }

    protected static void Wait(float seconds) => Frames(Mathf.CeilToInt(seconds * 60f));

    protected static void Press(params Key[] keys)
    {
        foreach (Key key in keys) Keyboard.current[key].Press();
        Frames();
        foreach (Key key in keys) Keyboard.current[key].Release();
        Frames();
    }

    /// <summary>The text the plug-in's OnGUI drew in the last frame.</summary>
    protected static string Hud => string.Join(" | ", GUI.Drawn.Where(call => call.Kind != "DrawTexture").Select(call => call.Text));

    /// <summary>The payloads of the class events (173) this client sent with the given action.</summary>
    protected static List<object[]> Sent(string action) => PhotonHost.SentEvents
        .Where(sent => sent.Code == 173 && sent.Content is object[] data && data.Length > 1 && data[1] as string == action)
        .Select(sent => (object[])sent.Content).ToList();

    protected static int[] RoomRoster => PhotonNetwork.CurrentRoom?.CustomProperties["local.repoclassmod.roster.v2"] as int[];

    protected static int Health(PlayerAvatar player) => HarmonyLib.AccessTools.FieldRefAccess<PlayerHealth, int>("health")(player.playerHealth);

    protected static float Stamina
    {
        get => PlayerController.instance.EnergyCurrent;
        set => PlayerController.instance.EnergyCurrent = value;
    }

    /// <summary>Picks a role in the lobby: F6 moves the candidate, F7 confirms it.</summary>
    private protected static void PickInLobby(Role role)
    {
        for (int i = 0; i < (int)role; i++) Press(Key.F6);
        Press(Key.F7);
    }

    /// <summary>Picks the role in the lobby and goes to the first level.</summary>
    private protected void PlayAs(Role role)
    {
        PickInLobby(role);
        World.SetLevel("level", 1);
        Frames(2);
    }
}
