/*
 * Tests the plugin's startup and player-limit behaviour through the World helpers. Each test calls
 * Start with optional config text, may host a lobby, advances the engine loop, then checks Photon,
 * the Steam lobby, the config file and the log. Start must run before Host, because hosting uses
 * the limits loaded at startup.
 */
using System.IO;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static LobbyPlus.Tests.World;

namespace LobbyPlus.Tests;

public class PluginTests
{
    [Fact]
    public void LoadsSettingsPatchesAndTheController()
    {
        // The private limit of 50 is out of range, so it is clamped to 20 and written back to the
        // config file, which also gains defaults for keys not given, such as the marker key.
        Start("[Player Limit]\nPrivate Lobby Max Players = 50\nPublic Lobby Max Players = 8\n");

        Assert.Equal(20, Plugin.PrivateMaxPlayers.Value);
        Assert.Equal(8, Plugin.PublicMaxPlayers.Value);
        string written = File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "config", "LobbyPlus.cfg"));
        Assert.Contains("Private Lobby Max Players = 20", written);
        Assert.Contains("Marker Key = F10", written);
        Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(GameManager), "Awake")).Owners);
        Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(RunManager), "ChangeLevel")).Owners);
        Assert.Equal(HideFlags.HideAndDontSave, LobbyPlusController.Instance.gameObject.hideFlags);
        Assert.Contains("Info: LobbyPlus 1.0.0 loaded. Private lobby limit 20, public lobby limit 8, " +
                        "late join on (truck: True, shop: True).", Log);
    }

    [Fact]
    public void HostingUsesTheLobbyTypesLimitCappedAtPhotonsMaximum()
    {
        const string settings = "[Player Limit]\nPrivate Lobby Max Players = 5\nPublic Lobby Max Players = 14\n";
        foreach (bool publicLobby in new[] { false, true })
        {
            Start(settings);
            GameManager.instance.maxPlayersPhoton = 12;
            Host(publicLobby);

            // For a private lobby, 5 stays 5 because it is under the Photon maximum of 12. For a
            // public lobby, 14 is capped to 12, and only that case logs the cap.
            int expected = publicLobby ? 12 : 5;
            Assert.Equal(expected, PhotonNetwork.CurrentRoom.MaxPlayers);
            Assert.Equal(expected, GameAccess.CurrentLobby(SteamLobbyManager.instance).MaxMembers);
            Assert.Equal(publicLobby ? 1 : 0, Logged("Player limit set to 12 for a public lobby (before creating the Steam lobby)."));
        }
    }

    [Fact]
    public void ATooLowSteamLimitIsRaisedOncePerLobby()
    {
        Start();
        // No lobby is hosted yet, so the periodic check leaves SteamLimit at -1.
        EngineLoop.Run(1.1f);
        Assert.Equal(-1, PlayerLimit.SteamLimit);

        Host();
        Assert.Equal(20, PlayerLimit.SteamLimit);
        var lobby = GameAccess.CurrentLobby(SteamLobbyManager.instance);
        lobby.MaxMembers = 8;
        EngineLoop.Run(1.1f);
        Assert.Equal(1, Logged("Steam lobby limit is 8 but should be 20."));
        EngineLoop.Run(1.1f);
        Assert.Equal(20, PlayerLimit.SteamLimit);

        // A second drop in the same lobby is not corrected: after two more intervals it is still 8
        // and no new warning appears.
        lobby.MaxMembers = 8;
        EngineLoop.Run(2.2f);
        Assert.Equal(8, PlayerLimit.SteamLimit);
        Assert.Equal(1, Logged("but should be"));
        Assert.Equal(1, Logged("Steam lobby limit is 20, as it should be."));
    }
}
