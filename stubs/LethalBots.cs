// Stand-in for the bot mod: its manager, which knows the local player and the bots it holds.
using System.Collections.Generic;
using GameNetcodeStuff;

namespace LethalBots.Managers
{
    public class LethalBotManager
    {
        public static LethalBotManager Instance { get; set; }

        public readonly List<PlayerControllerB> bots = new List<PlayerControllerB>();

        public bool IsPlayerLocalOrLethalBot(PlayerControllerB player)
        {
            return player == StartOfRound.Instance?.localPlayerController || bots.Contains(player);
        }
    }
}
