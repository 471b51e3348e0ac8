/*
 * Tests the per-session log files. Each Start begins a new file, and older files are pruned down
 * to the Keep Logs count. The marker key writes a local line, sends one Photon event to the other
 * players, and logs markers received from them.
 */
using System.IO;
using System.Linq;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using static LobbyPlus.Tests.World;

namespace LobbyPlus.Tests;

public class SessionLogTests
{
    private static readonly string Folder = Path.Combine(Paths.BepInExRootPath, "LobbyPlus", "logs");

    /// <summary>
    /// The file whose name sorts last is taken as the newest, so this relies on names ordering
    /// chronologically.
    /// </summary>
    private static string[] Newest() => File.ReadAllLines(Directory.GetFiles(Folder).Max());

    [Fact]
    public void EachGameStartWritesANewFileAndOnlyTheNewestStay()
    {
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        for (int start = 0; start < 3; start++)
            Start("[Session Logs]\nKeep Logs = 2\n");

        Assert.Equal(2, Directory.GetFiles(Folder).Length);
        Assert.Matches(@"^\d\d:\d\d:\d\d\.\d{3} \[Info: LobbyPlus\] LobbyPlus 1.0.0 loaded\.", Newest()[1]);

        // A keep count of 0 neither empties the folder nor lets it grow beyond the two files
        // already there.
        Start("[Session Logs]\nKeep Logs = 0\n");
        Assert.Equal(2, Directory.GetFiles(Folder).Length);
    }

    [Fact]
    public void AMarkerIsWrittenSentToTheOthersAndReceivedFromThem()
    {
        Start();
        Host();
        Input.Press(KeyCode.F10);
        EngineLoop.Frame();

        Assert.Contains("LOG MARKER (F10 pressed here)", Newest().Last());
        var (code, _, receivers) = Assert.Single(PhotonNetwork.SentEvents);
        Assert.Equal(ReceiverGroup.Others, receivers);
        Assert.Equal("<b>Log marker set, also in the others' logs</b>", GUI.Drawn.Last().text);

        Player alice = PhotonNetwork.CurrentRoom.AddPlayer("Alice");
        PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = code, Sender = alice.ActorNumber });
        // An event with the next code is not a marker, so only one line names Alice.
        PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = (byte)(code + 1), Sender = alice.ActorNumber });
        Assert.Single(Newest(), line => line.Contains("LOG MARKER from Alice"));
        EngineLoop.Frame();
        Assert.Equal("<b>Alice set a log marker</b>", GUI.Drawn.Last().text);
    }
}
