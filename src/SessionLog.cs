using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LobbyPlus;

/// <summary>
/// Keeps a log file of each game session, with everything the game and the mods log, and lets
/// a player mark the moment something went wrong, in their own log and in the others'.
/// </summary>
internal static class SessionLog
{
    /// <summary>The Photon event that carries a marker to the other players. Photon keeps 200 and up.</summary>
    private const byte MarkerEvent = 177;
    private const float ToastSeconds = 4f;

    private static string? toast;
    private static float toastUntil;

    /// <summary>
    /// Opens this session's file, named by its start time so the names sort by age, and removes
    /// the oldest files beyond "Keep Logs". With 0 nothing is written.
    /// </summary>
    internal static void Start()
    {
        int keep = Plugin.KeepSessionLogs.Value;
        if (keep <= 0)
            return;

        string folder = Path.Combine(Paths.BepInExRootPath, "LobbyPlus", "logs");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "session_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff") + ".log");
        // AutoFlush writes every line through at once, so a crash loses nothing.
        var file = new StreamWriter(path, true) { AutoFlush = true };

        string[] sessions = Directory.GetFiles(folder, "session_*.log").OrderBy(name => name, StringComparer.Ordinal).ToArray();
        foreach (string old in sessions.Take(sessions.Length - keep))
        {
            try { File.Delete(old); }
            catch (IOException error) { Plugin.Log.LogWarning("Couldn't delete the old session log " + old + ": " + error.Message); }
        }

        BepInEx.Logging.Logger.Listeners.Add(new Listener(file));
        Plugin.Log.LogInfo("Session log: " + path);
    }

    /// <summary>Called every frame. The marker key writes a marker here and sends it to the others in the room.</summary>
    internal static void Tick()
    {
        if (!Input.GetKeyDown(Plugin.LogMarkerKey.Value))
            return;

        Plugin.Log.LogInfo("========== LOG MARKER (" + Plugin.LogMarkerKey.Value + " pressed here) ==========");
        bool sent = PhotonNetwork.InRoom && PhotonNetwork.RaiseEvent(MarkerEvent, null,
            new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        ShowToast(sent ? "Log marker set, also in the others' logs" : "Log marker set");
    }

    /// <summary>A marker from another player is written with their name; other events are not ours.</summary>
    internal static void OnEvent(EventData photonEvent)
    {
        if (photonEvent.Code != MarkerEvent)
            return;

        Player? sender = PhotonNetwork.CurrentRoom?.GetPlayer(photonEvent.Sender);
        string name = sender != null ? sender.NickName : "player " + photonEvent.Sender;
        Plugin.Log.LogInfo("========== LOG MARKER from " + name + " ==========");
        ShowToast(name + " set a log marker");
    }

    /// <summary>Called from OnGUI. Shows the note for a few seconds after a marker.</summary>
    internal static void DrawToast()
    {
        if (toast == null || Event.current.type != EventType.Repaint || Time.unscaledTime > toastUntil)
            return;
        GUI.Label(new Rect(Screen.width / 2f - 200f, Screen.height * 0.08f, 400f, 30f), "<b>" + toast + "</b>");
    }

    private static void ShowToast(string text)
    {
        toast = text;
        toastUntil = Time.unscaledTime + ToastSeconds;
    }

    /// <summary>Gets every message that the mod loader logs, from the game and all mods.</summary>
    private sealed class Listener : ILogListener
    {
        private readonly StreamWriter file;

        internal Listener(StreamWriter file) => this.file = file;

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            // Messages can come from other threads.
            lock (file)
                file.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " [" + eventArgs.Level + ": " +
                               eventArgs.Source.SourceName + "] " + eventArgs.Data);
        }

        public void Dispose() => file.Dispose();
    }
}
