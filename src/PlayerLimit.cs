using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LobbyPlus;

/// <summary>
/// Decides how many players a room and its Steam lobby are allowed to have, with
/// separate limits for public and private lobbies.
/// </summary>
internal static class PlayerLimit
{
    /// <summary>What the Steam lobby is actually limited to right now (from Steam, not from us).</summary>
    internal static int SteamLimit { get; private set; } = -1;

    /// <summary>
    /// Unscaled time keeps the one-second check running while time is slowed or paused.
    /// </summary>
    private static float nextCheck;
    private static ulong checkedLobbyId;
    private static bool fixAttempted;

    internal static bool IsPublicSession => GameAccess.IsPublicSession(GameManager.instance);

    /// <summary>
    /// How many players this lobby should allow: the configured limit, capped at the
    /// game's Photon maximum (20 when there is no game manager).
    /// </summary>
    internal static int Desired(bool publicLobby)
    {
        int photonCeiling = GameManager.instance != null ? GameManager.instance.maxPlayersPhoton : 20;
        int configured = publicLobby ? Plugin.PublicMaxPlayers.Value : Plugin.PrivateMaxPlayers.Value;
        // Max(1, ...) keeps the upper bound at or above the lower one if the ceiling is 0 or less.
        // A setting of 20 with a ceiling of 16 gives 16.
        return Mathf.Clamp(configured, 1, Mathf.Max(1, photonCeiling));
    }

    internal static void Apply(bool publicLobby, string when)
    {
        GameManager? manager = GameManager.instance;
        if (manager == null)
            return;

        int desired = Desired(publicLobby);
        // An unchanged limit returns early, so repeated calls don't log again.
        if (manager.maxPlayers == desired)
            return;

        manager.SetMaxPlayers(desired);
        Plugin.Log.LogInfo($"Player limit set to {desired} for a {(publicLobby ? "public" : "private")} lobby ({when}).");
    }

    /// <summary>
    /// Once a second, reads the limit Steam actually gave the lobby and, when this player
    /// owns the lobby and hosts the room, tries once per lobby to raise it if it is too low.
    /// </summary>
    internal static void Tick()
    {
        if (Time.unscaledTime < nextCheck)
            return;
        nextCheck = Time.unscaledTime + 1f;

        Steamworks.Data.Lobby lobby = GameAccess.CurrentLobby(SteamLobbyManager.instance);
        if (!lobby.Id.IsValid)
        {
            // -1 tells the overlay there is no Steam lobby to report.
            SteamLimit = -1;
            return;
        }

        SteamLimit = lobby.MaxMembers;

        // Steam lets only the lobby owner change its member limit.
        if (!Steamworks.SteamClient.IsValid || !lobby.IsOwnedBy(Steamworks.SteamClient.SteamId))
            return;
        if (!PhotonNetwork.IsMasterClient)
            return;

        int desired = Desired(IsPublicSession);

        if (lobby.Id.Value != checkedLobbyId)
        {
            // A new lobby: allow one fix attempt on it, whatever happened on the last one.
            checkedLobbyId = lobby.Id.Value;
            fixAttempted = false;
            if (SteamLimit >= desired)
                Plugin.Log.LogInfo($"Steam lobby limit is {SteamLimit}, as it should be.");
        }

        if (SteamLimit < desired && !fixAttempted)
        {
            // This is set before the change so a raise that doesn't take is not retried every
            // second. The next tick reads back whatever Steam kept.
            fixAttempted = true;
            Plugin.Log.LogWarning($"Steam lobby limit is {SteamLimit} but should be {desired}. " +
                                  "Trying to raise it; if it stays low, leave and host again.");
            lobby.MaxMembers = desired;
        }
    }
}

/// <summary>
/// Makes hosting use this player limit from the start.
/// </summary>
[HarmonyPatch]
internal static class PlayerLimitPatches
{
    /// <summary>
    /// Gives the active game manager the private lobby limit when it wakes.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameManager), "Awake")]
    private static void GameManagerAwake(GameManager __instance)
    {
        // The private limit is only a starting value. HostLobby and OnConnectedToMaster apply the
        // right one for the lobby type.
        if (GameManager.instance == __instance)
            __instance.maxPlayers = PlayerLimit.Desired(false);
    }

    /// <summary>The Steam lobby must be created with the limit the room is created with.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(SteamLobbyManager), "HostLobby")]
    private static void HostLobby(bool _open)
    {
        PlayerLimit.Apply(_open, "before creating the Steam lobby");
    }

    /// <summary>
    /// Applies the limit before the game's own OnConnectedToMaster work, which creates the room.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(NetworkConnect), "OnConnectedToMaster")]
    private static void OnConnectedToMaster()
    {
        PlayerLimit.Apply(PlayerLimit.IsPublicSession, "before creating the game room");
    }
}
