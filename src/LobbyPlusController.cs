using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace LobbyPlus;

/// <summary>
/// Lives for the whole game on a hidden object. Runs the lobby info box, the player limit
/// and late join checks and the session log, and listens for Photon events.
/// </summary>
internal sealed class LobbyPlusController : MonoBehaviour
{
    internal static LobbyPlusController? Instance;

    private void Awake()
    {
        Instance = this;
        // The handler is on the shared Photon client, so it is removed again in OnDestroy.
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
    }

    private void OnDestroy()
    {
        PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
    }

    private static void OnEvent(EventData photonEvent)
    {
        try
        {
            SessionLog.OnEvent(photonEvent);
        }
        catch (System.Exception error)
        {
            Plugin.Log.LogError("Network message error: " + error);
        }
    }

    private void Update()
    {
        // An exception in PlayerLimit.Tick skips both LateJoin ticks for that frame. It does not
        // stop the session log below.
        try
        {
            PlayerLimit.Tick();
            LateJoin.HostTick();
            LateJoin.ClientTick();
        }
        catch (System.Exception error)
        {
            Plugin.Log.LogError("Update error: " + error);
        }

        try
        {
            SessionLog.Tick();
        }
        catch (System.Exception error)
        {
            Plugin.Log.LogError("Session log error: " + error);
        }
    }

    private void OnGUI()
    {
        try
        {
            LobbyInfoOverlay.Draw();
        }
        catch (System.Exception error)
        {
            Plugin.Log.LogError("Lobby info error: " + error);
            // Don't draw a broken box again, and don't stop anything else.
            Plugin.ShowLobbyInfo.Value = false;
        }

        // This is kept separate so a failing lobby box doesn't hide the marker note.
        try
        {
            SessionLog.DrawToast();
        }
        catch (System.Exception error)
        {
            Plugin.Log.LogError("Marker note error: " + error);
        }
    }
}
