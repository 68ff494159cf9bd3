/*
 * Keeps LethalBots bots from using their walkie-talkies while they are near the local player, by
 * adding Harmony prefixes to the walkie's turn-on and push-to-talk client methods. Awake binds the
 * config, resolves the game and LethalBots types and members by reflection, and applies the
 * patches only if every required piece resolves. Both prefixes ask Plugin whether to block, and
 * both checks share NearBotHoldsWalkie. That method confirms the holder is a bot other than the
 * local player, then compares its distance with the LethalBotsCommands chat range or the
 * EarshotMeters fallback. Any missing piece or exception means no block, so the original method
 * runs.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace Lanbevik.LethalBotsWalkieProximity
{
    // LethalBots respects the chat range from LethalBotsCommands but not the walkie: a bot in chat
    // range can still have its walkie on. This makes the walkie respect the SAME range.
    //
    // Two entry points:
    //  (a) ItemInteractLeftRightOnClient(bool) — the walkie turn-on.                 => Patch (prefix)
    //  (b) UseItemOnClient(bool) — push-to-talk transmit (WalkieTalkie's own, or the
    //      GrabbableObject one when WalkieTalkie doesn't declare it).                => TransmitPatch (prefix)
    //
    // When blocked, the bot keeps its radio and is heard by plain voice instead.
    [BepInPlugin("Lanbevik.LethalBotsWalkieProximity", "LethalBotsWalkieProximity", "2.3.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake; the prefixes still use ?. on it in case they run before Awake has assigned
        /// it.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// These stay null until Awake binds them, which is why the checks below test for null
        /// before reading Value.
        /// </summary>
        internal static ConfigEntry<bool> cEnabled, cUseCommandRange, cDiag;
        internal static ConfigEntry<float> cEarshot;
        internal static ConfigEntry<string> cMode;

        // types / members, resolved via reflection (no compile-time reference needed)
        private static Type _walkieType;
        /// <summary>
        /// Instance fields of GrabbableObject, read from whatever object Harmony passes in as
        /// __instance.
        /// </summary>
        private static FieldInfo _isBeingUsed, _playerHeldBy;
        private static PropertyInfo _sorInstance, _botMgrInstance;
        private static FieldInfo _localPlayer, _isInsideFactory;
        private static MethodInfo _isLocalOrBot;

        // LethalBotsCommands settings (the same source of truth that gates their chat commands)
        private static FieldInfo _cmdInstance, _cmdRangeEntry, _cmdRequireEntry;
        /// <summary>
        /// The Value properties of the LethalBotsCommands config entry types, read by reflection so
        /// this plugin needs no compile-time reference to that mod.
        /// </summary>
        private static PropertyInfo _entryValueF, _entryValueB;

        /// <summary>
        /// Set only after the turn-on patch is applied. While it is false, both Should* checks
        /// return false, so the patched methods run normally.
        /// </summary>
        private static bool _ready;

        private void Awake()
        {
            Log = Logger;
            cEnabled = Config.Bind("General", "Enabled", true, "Master toggle.");
            cUseCommandRange = Config.Bind("General", "UseCommandRange", true,
                "Tie the threshold to LethalBotsCommands: a bot uses its walkie exactly when it's OUT of chat-command range (in range it can reply in chat, so it stays quiet). Turn off to use EarshotMeters below.");
            cEarshot = Config.Bind("General", "EarshotMeters", 25f,
                new ConfigDescription("Fallback threshold, used only when UseCommandRange is off or LethalBotsCommands isn't present. Within this distance the bot won't turn its walkie on to talk.", new AcceptableValueRange<float>(1f, 200f)));
            cMode = Config.Bind("General", "Mode", "SuppressWhenNear",
                new ConfigDescription("SuppressWhenNear = bot turns on its walkie only when out of range. AlwaysSuppress = a bot never turns on its walkie to talk.", new AcceptableValueList<string>("SuppressWhenNear", "AlwaysSuppress")));
            cDiag = Config.Bind("General", "DiagnosticLogging", false, "Log each time a bot's walkie turn-on is suppressed. Off by default.");

            try
            {
                // TypeByName returns null for a type that isn't loaded. A null for any of these
                // five stops setup with nothing patched.
                _walkieType = AccessTools.TypeByName("WalkieTalkie");
                var gr = AccessTools.TypeByName("GrabbableObject");
                var sor = AccessTools.TypeByName("StartOfRound");
                var pcb = AccessTools.TypeByName("GameNetcodeStuff.PlayerControllerB");
                var bm = AccessTools.TypeByName("LethalBots.Managers.LethalBotManager");
                if (_walkieType == null || gr == null || sor == null || pcb == null || bm == null)
                {
                    Log.LogWarning("Missing a required type. Not active.");
                    return;
                }

                _isBeingUsed = gr.GetField("isBeingUsed", BindingFlags.Instance | BindingFlags.Public);
                _playerHeldBy = gr.GetField("playerHeldBy", BindingFlags.Instance | BindingFlags.Public);
                _sorInstance = sor.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                _localPlayer = sor.GetField("localPlayerController", BindingFlags.Instance | BindingFlags.Public);
                _isInsideFactory = pcb.GetField("isInsideFactory", BindingFlags.Instance | BindingFlags.Public);
                _botMgrInstance = bm.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                // The lookup asks for the PlayerControllerB overload. NearBotHoldsWalkie rules out
                // the local player before calling it, so a true result there means a bot.
                _isLocalOrBot = AccessTools.Method(bm, "IsPlayerLocalOrLethalBot", new Type[] { pcb });

                // DeclaredMethod finds the method only if WalkieTalkie declares it itself.
                // Otherwise the GrabbableObject version is patched, which every grabbable item
                // shares, so the blocking checks must confirm the instance is a WalkieTalkie.
                MethodInfo onClick = AccessTools.DeclaredMethod(_walkieType, "ItemInteractLeftRightOnClient", new Type[] { typeof(bool) })
                                  ?? AccessTools.Method(gr, "ItemInteractLeftRightOnClient", new Type[] { typeof(bool) });

                // push-to-talk: WalkieTalkie's override if present, otherwise the base method.
                MethodInfo transmit = AccessTools.DeclaredMethod(_walkieType, "UseItemOnClient", new Type[] { typeof(bool) })
                                  ?? AccessTools.Method(gr, "UseItemOnClient", new Type[] { typeof(bool) });

                // transmit is not required here. Without it, only the turn-on patch is applied.
                if (_isBeingUsed == null || _playerHeldBy == null || _sorInstance == null || _localPlayer == null ||
                    _isInsideFactory == null || _botMgrInstance == null || _isLocalOrBot == null || onClick == null)
                {
                    Log.LogWarning("Couldn't resolve a required member (esp. ItemInteractLeftRightOnClient). Not active.");
                    return;
                }

                // optional: link to LethalBotsCommands' range
                var cmdType = AccessTools.TypeByName("LethalBotsCommands.Plugin");
                // Without LethalBotsCommands these fields stay null, TryGetCommandRange returns
                // false, and EarshotMeters is used instead.
                if (cmdType != null)
                {
                    _cmdInstance = cmdType.GetField("Instance", BindingFlags.Static | BindingFlags.Public);
                    _cmdRangeEntry = cmdType.GetField("cRangeMeters", BindingFlags.Instance | BindingFlags.Public);
                    _cmdRequireEntry = cmdType.GetField("cRequireRange", BindingFlags.Instance | BindingFlags.Public);
                    // Value is looked up on the field's declared type, the generic config entry
                    // type, rather than on a known class.
                    if (_cmdRangeEntry != null) _entryValueF = _cmdRangeEntry.FieldType.GetProperty("Value");
                    if (_cmdRequireEntry != null) _entryValueB = _cmdRequireEntry.FieldType.GetProperty("Value");
                }

                var harmony = new Harmony("Lanbevik.LethalBotsWalkieProximity");
                harmony.Patch(onClick, prefix: new HarmonyMethod(typeof(Patch).GetMethod(nameof(Patch.Prefix))));
                // This is set after the turn-on patch is applied, so a call that lands between
                // those two steps simply isn't blocked.
                _ready = true;
                string xmitTarget = "not found";
                if (transmit != null)
                {
                    harmony.Patch(transmit, prefix: new HarmonyMethod(typeof(TransmitPatch).GetMethod(nameof(TransmitPatch.Prefix))));
                    xmitTarget = transmit.DeclaringType.Name + ".UseItemOnClient";
                }
                Log.LogInfo($"LethalBotsWalkieProximity v2.3.0: silencing bot walkie within chat range (turn-on patch on {onClick.DeclaringType.Name}.ItemInteractLeftRightOnClient; PTT patch on {xmitTarget}; " +
                            $"command-range link {(_cmdInstance != null && _entryValueF != null ? "available" : "not found")}).");
            }
            catch (Exception e) { Log.LogError("Setup failed: " + e); }
        }

        // Chat-command range from LethalBotsCommands: a distance if set, or "whole facility" if
        // RequireRange is off. Returns false when it can't be determined.
        private static bool TryGetCommandRange(out float range, out bool alwaysInRange)
        {
            // Both out values are given defaults first so every return path, including the catch,
            // leaves them defined.
            range = 0f; alwaysInRange = false;
            try
            {
                if (_cmdInstance == null || _cmdRangeEntry == null || _entryValueF == null) return false;
                object inst = _cmdInstance.GetValue(null); if (inst == null) return false;
                object rangeEntry = _cmdRangeEntry.GetValue(inst); if (rangeEntry == null) return false;
                // If the value isn't a float, the cast throws and the catch reports the range as
                // undetermined.
                range = (float)_entryValueF.GetValue(rangeEntry, null);
                if (_cmdRequireEntry != null && _entryValueB != null)
                {
                    object reqEntry = _cmdRequireEntry.GetValue(inst);
                    // Only an explicit RequireRange of false makes the bot count as always in
                    // range. A missing or null require entry leaves the distance test in charge.
                    if (reqEntry != null && !(bool)_entryValueB.GetValue(reqEntry, null)) alwaysInRange = true;
                }
                return true;
            }
            catch { return false; }
        }

        // True when the walkie is held by a bot whose range from us says it can hear a chat command.
        private static bool NearBotHoldsWalkie(object walkie)
        {
            // The type check repeats the caller's because the patch may sit on the GrabbableObject
            // base method.
            if (walkie == null || !_walkieType.IsInstanceOfType(walkie)) return false;

            object holderObj = _playerHeldBy.GetValue(walkie);             // PlayerControllerB
            if (holderObj == null) return false;
            var holder = holderObj as Component;
            if (holder == null) return false;
            object sorObj = _sorInstance.GetValue(null, null);
            if (sorObj == null) return false;
            var local = _localPlayer.GetValue(sorObj) as Component;
            if (local == null) return false;

            // The local player's own walkie is never blocked.
            if (holder == local) return false;                              // that's the player

            object bmObj = _botMgrInstance.GetValue(null, null);
            if (bmObj == null) return false;
            bool isBot;
            // A failed invoke is treated as "not a bot", so the radio is left alone.
            try { isBot = (bool)_isLocalOrBot.Invoke(bmObj, new object[] { holderObj }); } catch { return false; }
            if (!isBot) return false;                                       // some other player's radio

            // AlwaysSuppress skips the distance test entirely.
            if (cMode != null && cMode.Value == "AlwaysSuppress") return true;

            // What radius does a chat command reach? (LethalBotsCommands is the source of truth here.)
            float dist2 = (holder.transform.position - local.transform.position).sqrMagnitude;
            float range; bool alwaysIn;
            // The command range is used only when the option is on and the range can actually be
            // read. Otherwise control falls through to EarshotMeters.
            if (cUseCommandRange != null && cUseCommandRange.Value && TryGetCommandRange(out range, out alwaysIn))
            {
                if (alwaysIn) return true;                                  // facility-wide: stay out of the radio
                return dist2 <= range * range;                              // in range -> bot can hear chat; don't shout over it
            }
            // The config entry limits this to between 1 and 200 metres.
            float rng = cEarshot.Value;                                      // fallback
            return dist2 <= rng * rng;
        }

        /// <summary>
        /// Decides whether a turn-on click should be dropped. It returns false on any failure so
        /// the game's own behaviour continues.
        /// </summary>
        internal static bool ShouldBlockTurnOn(object walkie)
        {
            try
            {
                if (!_ready || cEnabled == null || !cEnabled.Value) return false;
                if (walkie == null || !_walkieType.IsInstanceOfType(walkie)) return false;
                // A walkie that is already on is not blocked here, so this click on it still runs
                // the original method.
                if ((bool)_isBeingUsed.GetValue(walkie)) return false;       // already on
                return NearBotHoldsWalkie(walkie);
            }
            catch { return false; }
        }

        /// <summary>
        /// Unlike the turn-on check, this one ignores isBeingUsed, so a near bot's transmit is
        /// blocked whether or not the walkie is already on.
        /// </summary>
        internal static bool ShouldBlockTransmit(object walkie)
        {
            try
            {
                if (!_ready || cEnabled == null || !cEnabled.Value) return false;
                return NearBotHoldsWalkie(walkie);
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// The prefix for ItemInteractLeftRightOnClient, applied in Awake.
    /// </summary>
    public static class Patch
    {
        // ItemInteractLeftRightOnClient(bool) prefix. If we block it, the walkie stays off.
        public static bool Prefix(object __instance)
        {
            // A Harmony prefix that returns false skips the original method. Returning true lets
            // it run unchanged.
            if (Plugin.ShouldBlockTurnOn(__instance))
            {
                if (Plugin.cDiag != null && Plugin.cDiag.Value) Plugin.Log?.LogInfo("[walkieprox] bot in chat range: blocked walkie turn-on (plain voice).");
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// The prefix for UseItemOnClient, applied only when that method was found.
    /// </summary>
    public static class TransmitPatch
    {
        // UseItemOnClient(bool) prefix: block a near bot's walkie push-to-talk broadcast.
        public static bool Prefix(object __instance, bool __0)
        {
            // __0 binds the method's first bool argument by position. Only calls passing true are
            // considered for blocking, and calls passing false always reach the original method.
            if (__0 && Plugin.ShouldBlockTransmit(__instance))
            {
                if (Plugin.cDiag != null && Plugin.cDiag.Value) Plugin.Log?.LogInfo("[walkieprox] bot in chat range: blocked walkie PTT transmit (plain voice).");
                return false;
            }
            return true;
        }
    }
}
