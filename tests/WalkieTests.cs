/*
 * Runs the walkie plug-in through the host in Program.cs and asserts, for holders at given
 * distances, whether switching a walkie on and push-to-talk go through. Each test first calls
 * Load, which writes both config files, removes patches owned by the plug-in's GUID, runs both
 * plug-ins' Awake and starts a fresh round. The plug-ins and the round are static, so tests run
 * one at a time. Distances lie on the x-axis from the local player at the origin, and the tests
 * expect a bot at or within the range to be blocked and one beyond it to pass.
 */
using System;
using System.IO;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The plug-in's state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class WalkieTests
{
    /// <summary>
    /// Names both the config file the stub loader reads and the Harmony owner the patch test looks
    /// for.
    /// </summary>
    private const string Guid = "Lanbevik.LethalBotsWalkieProximity";

    // Writes the config files a user edits, then loads the plug-ins and starts a round as the
    // example does. Each test is a fresh game, so the last test's patches are taken off first.
    internal static void Load(string pluginCfg = "", string commandsCfg = "")
    {
        Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
        // The header puts every key a test passes into the General section, where the plug-ins
        // bind them.
        File.WriteAllText(Path.Combine("BepInEx", "config", Guid + ".cfg"), "[General]\n" + pluginCfg);
        File.WriteAllText(Path.Combine("BepInEx", "config", "LethalBotsCommands.cfg"), "[General]\n" + commandsCfg);
        // Removes only patches with this owner, so an earlier test's patches don't stay on beside
        // the new ones.
        new Harmony(Guid).UnpatchAll(Guid);
        Host.Load(typeof(LethalBotsCommands.Plugin), typeof(Lanbevik.LethalBotsWalkieProximity.Plugin));
        // A new manager, so bots spawned by an earlier test are gone.
        Host.StartRound();
    }

    [Fact]
    public void AwakePatchesTurnOnAndPushToTalk()
    {
        Load();
        // The prefix sits on the base class's method, so any item goes through it, while
        // push-to-talk is patched on the walkie's override.
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(GrabbableObject), "ItemInteractLeftRightOnClient")).Prefixes, p => p.owner == Guid);
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(WalkieTalkie), "UseItemOnClient")).Prefixes, p => p.owner == Guid);
    }

    [Fact]
    public void BotInRangeCantSwitchWalkieOn()
    {
        Load();
        // The default command range is 20 m: 5 is inside and blocked, 40 is outside and switches
        // on.
        Assert.False(Host.TryWalkie(5f).on);
        Assert.True(Host.TryWalkie(40f).on);
    }

    [Fact]
    public void BotInRangeCantTransmit()
    {
        Load();
        // TryWalkie forces the walkie on before pressing, so this checks push-to-talk apart from
        // switching on.
        Assert.False(Host.TryWalkie(5f).transmits);
        Assert.True(Host.TryWalkie(40f).transmits);
    }

    [Fact]
    public void CommandRangeIsTheThreshold()
    {
        Load(commandsCfg: "RangeMeters = 10\n");
        Assert.False(Host.TryWalkie(9.9f).on);
        Assert.True(Host.TryWalkie(10.1f).on);
        // With range not required, commands reach every bot, so even a bot 1000 m away is blocked.
        Load(commandsCfg: "RequireRange = false\n");
        Assert.False(Host.TryWalkie(1000f).on);
    }

    [Fact]
    public void EarshotIsTheThresholdWithoutCommandRange()
    {
        Load("UseCommandRange = false\nEarshotMeters = 30\n");
        Assert.False(Host.TryWalkie(29.9f).on);
        Assert.True(Host.TryWalkie(30.1f).on);
        // LethalBotsCommands absent: the default earshot, 25 m, rules instead of its 20 m.
        Load();
        // Cleared after Awake has run, so the test expects the command range to be looked up when
        // the walkie is used.
        LethalBotsCommands.Plugin.Instance = null;
        Assert.False(Host.TryWalkie(24.9f).on);
        Assert.True(Host.TryWalkie(25.1f).on);
    }

    [Fact]
    public void AlwaysSuppressSilencesEveryBot()
    {
        Load("Mode = AlwaysSuppress\n");
        Assert.False(Host.TryWalkie(1000f).on);
    }

    [Fact]
    public void DisabledBlocksNothing()
    {
        Load("Enabled = false\n");
        // The bot at 5 m both switches on and transmits.
        Assert.Equal((true, true), Host.TryWalkie(5f));
    }

    [Fact]
    public void DiagnosticLoggingLogsEachBlock()
    {
        Load("DiagnosticLogging = true\n");
        var log = new StringWriter();
        TextWriter console = Console.Out;
        // The stub logger writes to the console; the finally restores it even if TryWalkie throws.
        Console.SetOut(log);
        try { Host.TryWalkie(5f); }
        finally { Console.SetOut(console); }
        Assert.Contains("blocked walkie turn-on", log.ToString());
        Assert.Contains("blocked walkie PTT transmit", log.ToString());
    }

    [Fact]
    public void PlayersWhoAreNotBotsKeepTheirWalkie()
    {
        Load();
        var otherPlayer = new PlayerControllerB();
        otherPlayer.transform.position = new Vector3(5f, 0f, 0f);
        // Neither holder is in the bot list, so both are expected to transmit though they stand at
        // 0 m and 5 m.
        foreach (var player in new[] { StartOfRound.Instance.localPlayerController, otherPlayer })
        {
            var walkie = new WalkieTalkie { playerHeldBy = player };
            walkie.ItemInteractLeftRightOnClient(true);
            walkie.UseItemOnClient(true);
            Assert.True(walkie.isTransmitting);
        }
    }

    [Fact]
    public void BotInRangeCanStillSwitchOffAndRelease()
    {
        Load();
        PlayerControllerB bot = Host.SpawnBot(40f);
        var walkie = new WalkieTalkie { playerHeldBy = bot };
        walkie.ItemInteractLeftRightOnClient(true);
        walkie.UseItemOnClient(true);
        // The bot walks into range while transmitting, then lets go and switches off.
        bot.transform.position = new Vector3(5f, 0f, 0f);
        // Releasing the button and switching off are expected to work even in range.
        walkie.UseItemOnClient(false);
        Assert.False(walkie.isTransmitting);
        walkie.ItemInteractLeftRightOnClient(true);
        Assert.False(walkie.isBeingUsed);
    }

    [Fact]
    public void RangeItselfCountsAsInRange()
    {
        Load();
        // The exact range, 20 m by command range and 25 m by earshot, counts as in range.
        Assert.False(Host.TryWalkie(20f).on);
        Load("UseCommandRange = false\n");
        Assert.False(Host.TryWalkie(25f).on);
    }

    [Fact]
    public void ItemThatIsNotAWalkieStillSwitches()
    {
        Load();
        // A plain item held by a bot at 5 m toggles both ways, so only walkies are expected to be
        // blocked.
        var item = new GrabbableObject { playerHeldBy = Host.SpawnBot(5f) };
        item.ItemInteractLeftRightOnClient(true);
        Assert.True(item.isBeingUsed);
        item.ItemInteractLeftRightOnClient(true);
        Assert.False(item.isBeingUsed);
    }
}
