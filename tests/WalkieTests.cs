using System.IO;
using HarmonyLib;
using Xunit;

// The plug-in's state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class WalkieTests
{
    private const string Guid = "Lanbevik.LethalBotsWalkieProximity";

    // Writes the config files a user edits, then loads the plug-ins and starts a round as the
    // example does. Each test is a fresh game, so the last test's patches are taken off first.
    internal static void Load(string pluginCfg = "", string commandsCfg = "")
    {
        Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
        File.WriteAllText(Path.Combine("BepInEx", "config", Guid + ".cfg"), "[General]\n" + pluginCfg);
        File.WriteAllText(Path.Combine("BepInEx", "config", "LethalBotsCommands.cfg"), "[General]\n" + commandsCfg);
        new Harmony(Guid).UnpatchAll(Guid);
        Host.Load(typeof(LethalBotsCommands.Plugin), typeof(Lanbevik.LethalBotsWalkieProximity.Plugin));
        Host.StartRound();
    }

    [Fact]
    public void AwakePatchesTurnOnAndPushToTalk()
    {
        Load();
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(GrabbableObject), "ItemInteractLeftRightOnClient")).Prefixes, p => p.owner == Guid);
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(WalkieTalkie), "UseItemOnClient")).Prefixes, p => p.owner == Guid);
    }

    [Fact]
    public void BotInRangeCantSwitchWalkieOn()
    {
        Load();
        Assert.False(Host.TryWalkie(5f).on);
        Assert.True(Host.TryWalkie(40f).on);
    }

    [Fact]
    public void BotInRangeCantTransmit()
    {
        Load();
        Assert.False(Host.TryWalkie(5f).transmits);
        Assert.True(Host.TryWalkie(40f).transmits);
    }
}
