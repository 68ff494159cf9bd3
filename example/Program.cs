// The host's part, since the mod loader inside the game can't run here: loads the plug-ins the
// way the loader does, then plays the game's part for bots at the distances given.
using System;
using System.Globalization;
using System.Reflection;
using GameNetcodeStuff;
using LethalBots.Managers;
using UnityEngine;

public static class Host
{
    // The loader creates each plug-in and runs its Awake, as Unity does for a new component.
    public static void Load(params Type[] plugins)
    {
        foreach (Type plugin in plugins)
            plugin.GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Activator.CreateInstance(plugin), null);
    }

    // A round with the local player at the origin.
    public static void StartRound()
    {
        StartOfRound.Instance = new StartOfRound { localPlayerController = new PlayerControllerB() };
        LethalBotManager.Instance = new LethalBotManager();
    }

    public static PlayerControllerB SpawnBot(float metres)
    {
        var bot = new PlayerControllerB();
        bot.transform.position = new Vector3(metres, 0f, 0f);
        LethalBotManager.Instance.bots.Add(bot);
        return bot;
    }

    // A bot that far away tries to switch its walkie on, then presses to talk on a walkie that is on.
    public static (bool on, bool transmits) TryWalkie(float metres)
    {
        var walkie = new WalkieTalkie { playerHeldBy = SpawnBot(metres) };
        walkie.ItemInteractLeftRightOnClient(true);
        bool on = walkie.isBeingUsed;
        walkie.isBeingUsed = true;                  // as if switched on earlier, while out of range
        walkie.UseItemOnClient(true);
        return (on, walkie.isTransmitting);
    }

    public static void Main(string[] args)
    {
        Load(typeof(LethalBotsCommands.Plugin), typeof(Lanbevik.LethalBotsWalkieProximity.Plugin));
        StartRound();
        foreach (string arg in args)
        {
            var (on, transmits) = TryWalkie(float.Parse(arg, CultureInfo.InvariantCulture));
            Console.WriteLine($"bot at {arg} m: walkie {(on ? "on" : "off")}, push-to-talk {(transmits ? "transmits" : "silent")}");
        }
    }
}
