/*
 * Sets up the mod when BepInEx loads it: binds the config entries that the other classes read
 * through their Value, starts the session log, applies the player limit and late join patches, and
 * creates a hidden object carrying LobbyPlusController. Awake fixes the order: Log first, then
 * config, then session log, then patches, then the controller. It also offers a cached check for
 * the MorePlayersSimple plugin, which the lobby info box reads on every repaint.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LobbyPlus;

[BepInPlugin(Guid, Name, Version)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "LobbyPlus";
    public const string Name = "LobbyPlus";
    public const string Version = "1.0.0";

    /// <summary>Another mod that also changes the player limit.</summary>
    internal const string MorePlayersSimpleGuid = "examplemodder.MorePlayersSimple";

    /// <summary>
    /// Assigned at the start of Awake; PatchClass and MorePlayersSimpleLoaded log through it, so
    /// they must not run before Awake.
    /// </summary>
    internal static ManualLogSource Log = null!;

    /// <summary>
    /// All entries stay null until BindConfig runs in Awake; code that reads them earlier would
    /// throw.
    /// </summary>
    internal static ConfigEntry<int> PrivateMaxPlayers = null!;
    internal static ConfigEntry<int> PublicMaxPlayers = null!;
    internal static ConfigEntry<bool> LateJoinEnabled = null!;
    internal static ConfigEntry<bool> LateJoinInTruck = null!;
    internal static ConfigEntry<bool> LateJoinInShop = null!;
    internal static ConfigEntry<bool> ShowLobbyInfo = null!;
    internal static ConfigEntry<bool> ShowDuringLevels = null!;
    internal static ConfigEntry<InfoCorner> LobbyInfoCorner = null!;
    internal static ConfigEntry<int> KeepSessionLogs = null!;
    internal static ConfigEntry<KeyCode> LogMarkerKey = null!;

    /// <summary>
    /// Null means not checked yet; it stays null while Chainloader.PluginInfos is null, so a later
    /// read tries again.
    /// </summary>
    private static bool? morePlayersSimpleLoaded;

    internal static bool MorePlayersSimpleLoaded
    {
        get
        {
            // Once a lookup has stored true or false, this block is skipped, so the warning below
            // is logged at most once per game.
            if (morePlayersSimpleLoaded == null && Chainloader.PluginInfos != null)
            {
                morePlayersSimpleLoaded = Chainloader.PluginInfos.ContainsKey(MorePlayersSimpleGuid);
                if (morePlayersSimpleLoaded == true)
                {
                    Log.LogWarning("MorePlayersSimple is also installed. LobbyPlus replaces it; " +
                                   "turn MorePlayersSimple off so only one mod controls the player limit.");
                }
            }
            // Maps the unchecked null state to false.
            return morePlayersSimpleLoaded == true;
        }
    }

    private void Awake()
    {
        // Assigned before anything else because PatchClass logs through Log when a patch class
        // fails.
        Log = Logger;

        BindConfig();
        SessionLog.Start();

        // Both patch classes share this one Harmony instance, identified by the plugin Guid.
        Harmony harmony = new Harmony(Guid);
        PatchClass(harmony, typeof(PlayerLimitPatches));
        PatchClass(harmony, typeof(LateJoinPatches));

        // DontDestroyOnLoad keeps the controller alive across scene loads, and HideAndDontSave
        // keeps the object out of the hierarchy and out of saved scenes.
        GameObject host = new GameObject(Name);
        DontDestroyOnLoad(host);
        host.hideFlags = HideFlags.HideAndDontSave;
        host.AddComponent<LobbyPlusController>();

        Log.LogInfo(Name + " " + Version + " loaded. Private lobby limit " + PrivateMaxPlayers.Value +
                    ", public lobby limit " + PublicMaxPlayers.Value + ", " +
                    (LateJoinEnabled.Value
                        ? "late join on (truck: " + LateJoinInTruck.Value + ", shop: " + LateJoinInShop.Value + ")"
                        : "late join off") + ".");
    }

    /// <summary>One broken patch (a game update) must not disable the rest. Logs which class failed.</summary>
    private static void PatchClass(Harmony harmony, System.Type patchClass)
    {
        // Each class is patched inside its own try, so an exception from one is logged and the
        // other class is still patched.
        try
        {
            harmony.CreateClassProcessor(patchClass).Patch();
        }
        catch (System.Exception error)
        {
            Log.LogError("Couldn't apply " + patchClass.Name +
                         " (a game update may have changed the code it patches): " + error);
        }
    }

    private void BindConfig()
    {
        // The range keeps the value between 1 and 20; PlayerLimit.Desired then also caps it at the
        // game manager's Photon maximum. For example, 20 with a Photon maximum of 10 gives 10.
        PrivateMaxPlayers = Config.Bind("Player Limit", "Private Lobby Max Players", 20,
            new ConfigDescription(
                "Most players allowed in a private (invite) lobby. Applied when a lobby is created, so host again after changing it.",
                new AcceptableValueRange<int>(1, 20)));
        PublicMaxPlayers = Config.Bind("Player Limit", "Public Lobby Max Players", 20,
            new ConfigDescription(
                "Most players allowed in a public (server list) lobby. Applied when a lobby is created, so host again after changing it.",
                new AcceptableValueRange<int>(1, 20)));

        // Read by LobbyInfoOverlay.JoinLine to report joining as closed when it is false.
        LateJoinEnabled = Config.Bind("Late Join", "Enabled", true,
            "Let friends join a run that's already started, while the crew is in the truck or the shop. Only the host's setting matters for opening the lobby.");
        LateJoinInTruck = Config.Bind("Late Join", "Allow In Truck", true,
            "Allow joining while the crew is in the truck between levels.");
        LateJoinInShop = Config.Bind("Late Join", "Allow In Shop", true,
            "Allow joining while the crew is in the shop. When someone joins there, the shop reloads for everyone so they can load in: it restocks, and items not yet bought (on the checkout too) are gone. Turn it off to only allow joining in the truck.");

        ShowLobbyInfo = Config.Bind("Lobby Info", "Show Lobby Info", true,
            "Show a small box with the player count, the real Steam lobby limit and whether friends can join right now.");
        ShowDuringLevels = Config.Bind("Lobby Info", "Show During Levels", false,
            "Also show the box while you're out in a level. Off by default so it only shows in the lobby menu, truck and shop.");
        // Any value other than the three other corners falls into the default branch of
        // LobbyInfoOverlay.Render, which places the box at the top left.
        LobbyInfoCorner = Config.Bind("Lobby Info", "Corner", InfoCorner.TopLeft,
            "Which corner of the screen the box goes in.");

        KeepSessionLogs = Config.Bind("Session Logs", "Keep Logs", 10,
            new ConfigDescription(
                "Keep a log of each game session (everything the game and mods log, with times) in BepInEx\\LobbyPlus\\logs, and keep this many. BepInEx's own LogOutput.log is replaced every time the game starts. 0 turns it off. Applies the next time the game starts.",
                new AcceptableValueRange<int>(0, 50)));
        LogMarkerKey = Config.Bind("Session Logs", "Marker Key", KeyCode.F10,
            "Press this when something goes wrong: it marks the moment in your session log and " +
            "in the logs of everyone else in the game who has LobbyPlus.");
    }
}
