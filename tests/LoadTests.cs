using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace RepoClassMod.Tests;

public class LoadTests : PluginTest
{
    /// <summary>
    /// Each test starts the plug-in itself, so a config file can be written before it loads.
    /// </summary>
    public LoadTests() : base(start: false)
    {
    }

    string ConfigFile => Path.Combine(ConfigRoot, "config", "local.repoclassmod.cfg");

    [Fact]
    public void AwakeBindsConfigAppliesPatchesAndLogs()
    {
        World.StartPlugin();
        Assert.Contains("직업 모드 0.7.74을 불러왔습니다.", Log);
        Assert.DoesNotContain("전투 기능을 적용하지 못했습니다", Log);
        Assert.Contains(Harmony.GetAllPatchedMethods(), method => method.DeclaringType == typeof(EnemyHealth));
        string config = File.ReadAllText(ConfigFile);
        foreach (string key in new[] { "CycleRole = F6", "ConfirmRole = F7", "AcceptSwap = F4", "DeclineSwap = F9",
            "ClassSkill = R", "ClassUltimate = F", "MeleeDash = C", "ToggleRoleGuide = F5", "ToggleRolePanel = Home" })
            Assert.Contains(key, config);
    }

    [Fact]
    public void StoredSettingsAreMigrated()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
        // Written before start. The stored AcceptSwap of F8 is expected back as F4, the old shared
        // volume of 40 moves to the other-players key, and 150 comes back as 100.
        File.WriteAllText(ConfigFile, "[Input]\nAcceptSwap = F8\n[Audio]\n스킬 효과음 음량 = 40\n내 스킬 효과음 음량 = 150\n");
        World.StartPlugin();
        string config = File.ReadAllText(ConfigFile);
        Assert.Contains("AcceptSwap = F4", config);
        // Only lines that begin with the old key count, because both new keys contain it mid-line.
        Assert.DoesNotContain("스킬 효과음 음량 = 40", config.Split('\n').Where(line => line.StartsWith("스킬")));
        Assert.Contains("내 스킬 효과음 음량 = 100", config);
        Assert.Contains("다른 플레이어 스킬 효과음 음량 = 40", config);
    }

    [Fact]
    public void DestroyReleasesPatches()
    {
        var plugin = World.StartPlugin();
        Object.Destroy(plugin.gameObject);
        Frames();
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains("local.repoclassmod.combat"));
    }

    [Fact]
    public void WarmupPreparesResourcesAndLogs()
    {
        World.StartPlugin();
        // 30 s is 1800 frames, which gives the warmup time to finish.
        Wait(30f);
        Assert.Contains("직업 스킬의 효과음과 이펙트 리소스 준비를 마쳤습니다.", Log);
        Assert.DoesNotContain("리소스를 읽을 수 없습니다", Log);
    }
}
