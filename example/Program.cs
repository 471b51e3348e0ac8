// The start: it does the host's part. It loads LobbyPlus as the mod loader does, then plays one
// short session through the stand-ins in stubs/, printing the mod's log as it goes and the lobby
// box's lines after each step. Settings come from BepInEx/config/LobbyPlus.cfg.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using LobbyPlus;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

// The mod loader puts the plugin on an object of its own, so Plugin.Awake runs; then the game starts.
Chainloader.PluginInfos[Plugin.Guid] = new PluginInfo();
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
GameScene.Load();

Player alice = null;
Step("Host a private lobby", () => SteamLobbyManager.instance.HostLobby(false), 2f);
Step("Start the run: into the truck", () => RunManager.instance.ChangeLevel(false, false), 2f);
Step("Alice joins late", () => alice = Join("Alice"), 2f);
Step("On to a level", () => RunManager.instance.ChangeLevel(false, false), 2f);
Step("Level done: into the shop", () => RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Shop), 2f);
Step("Bob joins in the shop", () => Join("Bob"), 3f);
Step("Press the marker key", () => Input.Press(Plugin.LogMarkerKey.Value), 0.5f);
// Alice's LobbyPlus sends the same event that this one sent.
Step("Alice presses hers", () => PhotonNetwork.NetworkingClient.OnEvent(
    new EventData { Code = PhotonNetwork.SentEvents.Last().code, Sender = alice.ActorNumber }), 0.5f);

string logs = Path.Combine(Paths.BepInExRootPath, "LobbyPlus", "logs");
if (Directory.Exists(logs))
{
    string newest = Directory.GetFiles(logs).Max();
    Console.WriteLine($"\nSession log {newest}: {File.ReadAllLines(newest).Length} lines, " +
                      $"{Directory.GetFiles(logs).Length} session file(s) kept.");
}

static void Step(string what, Action action, float seconds)
{
    Console.WriteLine($"\n== {what} ==");
    action();
    EngineLoop.Run(seconds);
    var box = GUI.Drawn.FirstOrDefault(drawn => drawn.text == "");
    Console.WriteLine(box.text == null ? "   (no lobby box)"
        : $"   lobby box at ({box.rect.x:0}, {box.rect.y:0}), {box.rect.width:0} x {box.rect.height:0}:");
    foreach (var (rect, text) in GUI.Drawn.Where(drawn => drawn.text != ""))
    {
        bool inBox = box.text != null && rect.y >= box.rect.y && rect.y < box.rect.y + box.rect.height;
        Console.WriteLine((inBox ? "   | " : "   note on screen: ") +
                          Regex.Replace(text, "</?b>|</color>", "").Replace("<color=", "[").Replace(">", "] "));
    }
}

static Player Join(string name)
{
    Player player = PhotonNetwork.CurrentRoom.AddPlayer(name);
    if (player == null)
        Console.WriteLine($"   {name} can't join: the room is closed or full.");
    else
        NetworkManager.instance.OnPlayerEnteredRoom(player);
    return player;
}
