// Stand-in for the chat-command mod: a BepInEx plug-in that binds the chat-command range from its
// own config file, which the plug-in reads through its Instance.
using BepInEx;
using BepInEx.Configuration;

namespace LethalBotsCommands
{
    [BepInPlugin("LethalBotsCommands", "LethalBotsCommands", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance;

        public ConfigEntry<float> cRangeMeters;
        public ConfigEntry<bool> cRequireRange;

        private void Awake()
        {
            Instance = this;
            cRangeMeters = Config.Bind("General", "RangeMeters", 20f, "How far a chat command reaches a bot.");
            cRequireRange = Config.Bind("General", "RequireRange", true, "Off: chat commands reach every bot, however far away.");
        }
    }
}
