using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

// The tests share the engine's, Photon's and the loader's static state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LobbyPlus.Tests;

/// <summary>
/// A new game for each test: LobbyPlus loaded as the mod loader loads it, with the given .cfg
/// text, then the game's first scene. What LobbyPlus logs is kept in Log.
/// </summary>
internal static class World
{
    internal static readonly List<string> Log = new();

    internal static void Start(string settings = "", params string[] otherPlugins)
    {
        foreach (var gameObject in Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None))
            Object.Destroy(gameObject);
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        PhotonNetwork.LeaveRoom();
        foreach (var listener in BepInEx.Logging.Logger.Listeners) listener.Dispose();
        BepInEx.Logging.Logger.Listeners.Clear();
        BepInEx.Logging.Logger.Listeners.Add(new Recorder());
        Log.Clear();
        // The conflict check runs once a process, as the game is started once.
        AccessTools.Field(typeof(Plugin), "morePlayersSimpleLoaded").SetValue(null, null);

        Directory.CreateDirectory(Path.Combine(Paths.BepInExRootPath, "config"));
        File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "config", "LobbyPlus.cfg"), settings);
        Chainloader.PluginInfos.Clear();
        foreach (string guid in otherPlugins.Append(Plugin.Guid)) Chainloader.PluginInfos[guid] = new PluginInfo();
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        GameScene.Load();
        EngineLoop.Frame();
    }

    internal static void Host(bool publicLobby = false)
    {
        SteamLobbyManager.instance.HostLobby(publicLobby);
        EngineLoop.Run(1.1f);
    }

    internal static void ChangeLevel(RunManager.ChangeLevelType type = RunManager.ChangeLevelType.Normal)
    {
        RunManager.instance.ChangeLevel(false, false, type);
        EngineLoop.Run(0.2f);
    }

    internal static PlayerAvatar Join(string name) =>
        NetworkManager.instance.OnPlayerEnteredRoom(PhotonNetwork.CurrentRoom.AddPlayer(name));

    internal static T Get<T>(object instance, string field) => Traverse.Create(instance).Field(field).GetValue<T>();
    internal static void Set(object instance, string field, object value) => Traverse.Create(instance).Field(field).SetValue(value);

    internal static int Logged(string text) => Log.Count(line => line.Contains(text));

    /// <summary>The lines drawn inside the lobby box in the last frame.</summary>
    internal static string[] BoxLines()
    {
        Rect box = GUI.Drawn[0].rect;
        return GUI.Drawn.Skip(1).Where(drawn => drawn.rect.x < box.x + box.width).Select(drawn => drawn.text).ToArray();
    }

    private sealed class Recorder : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => Log.Add(eventArgs.Level + ": " + eventArgs.Data);
        public void Dispose() { }
    }
}
