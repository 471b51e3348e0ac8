/*
 * Drives the mod's late-join handling on the test engine and network, where each test calls Start
 * (with optional config text), then Host and ChangeLevel, and then moves time with
 * EngineLoop.Frame and Run. Outcomes are read from the room and lobby flags, the buffered RPC
 * list, private fields read with Get and the count Logged returns for a message. Timed waits are
 * checked just before and just after their limit.
 */
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static LobbyPlus.Tests.World;

namespace LobbyPlus.Tests;

public class LateJoinTests
{
    /// <summary>
    /// These are fetched through GameAccess on every use, so each test sees the lobby and view of
    /// the current SteamLobbyManager and RunManager instances.
    /// </summary>
    private static Steamworks.Data.Lobby Lobby => GameAccess.CurrentLobby(SteamLobbyManager.instance);
    private static PhotonView RunView => GameAccess.RunManagerView(RunManager.instance);

    [Fact]
    public void JoiningOpensInTheTruckAndClosesOnALevelChange()
    {
        Start();
        Host();
        ChangeLevel();
        var room = PhotonNetwork.CurrentRoom;
        // In the truck a private session is joinable through the Steam lobby, while the Photon
        // room stays off the public list.
        Assert.True(room.IsOpen && Lobby.Joinable && !room.IsVisible);
        Assert.Equal(1, Logged("Joining is open: friends can join while you're in the truck."));

        // A plain change with no type given closes the room, its listing and the Steam lobby
        // together.
        RunManager.instance.ChangeLevel(false, false);
        Assert.False(room.IsOpen || room.IsVisible || Lobby.Joinable);
        Assert.Equal(2, Logged("Joining is closed (level change)."));
    }

    [Fact]
    public void APublicSessionIsListedAgainAndEachPlaceHasItsSwitch()
    {
        // Only the truck switch is off here, so the room stays closed in the truck and opens in
        // the shop, which is still allowed.
        Start("[Late Join]\nAllow In Truck = false\n");
        Host(publicLobby: true);
        ChangeLevel();
        Assert.False(PhotonNetwork.CurrentRoom.IsOpen);
        ChangeLevel(RunManager.ChangeLevelType.Shop);
        // A public session is reopened by listing the Photon room again, and the Steam lobby
        // itself stays unjoinable.
        Assert.True(PhotonNetwork.CurrentRoom.IsOpen && PhotonNetwork.CurrentRoom.IsVisible && !Lobby.Joinable);

        Start("[Late Join]\nAllow In Shop = false\n");
        Host();
        ChangeLevel(RunManager.ChangeLevelType.Shop);
        Assert.False(PhotonNetwork.CurrentRoom.IsOpen);
    }

    /// <summary>
    /// The patch below sets this from inside ChangeLevel, so the test can check a state that is
    /// undone before the call returns.
    /// </summary>
    private static bool persistentDuringChange;
    private static void SeePersistence() => persistentDuringChange = RunView.PersistAcrossSceneReset;

    [Fact]
    public void ALevelChangeClearsOldBufferedRpcsAndTheReloadTheRunObjects()
    {
        Start();
        Host();
        ChangeLevel();
        var door = new GameObject("Door").AddComponent<PhotonView>();
        var tumble = PhotonNetwork.Instantiate("PlayerTumble", new Vector3(), Quaternion.identity);
        int tumbleView = tumble.GetComponent<PhotonView>().ViewID;
        // There is one buffered call each for a plain scene view, for the run manager's view and
        // for an object made with PhotonNetwork.Instantiate.
        PhotonNetwork.BufferedRpcs.Add((door.ViewID, "OpenRPC", 1));
        PhotonNetwork.BufferedRpcs.Add((RunView.ViewID, "AllPlayersDeadRPC", 1));
        PhotonNetwork.BufferedRpcs.Add((tumbleView, "TumbleRPC", 1));
        // Runs right after LobbyPlus's prefix, inside the change.
        var harmony = new Harmony("tests");
        // UnpatchAll with this id removes only the test's own patch, so later tests run with the
        // mod's patches alone.
        harmony.Patch(AccessTools.Method(typeof(RunManager), "ChangeLevel"),
            prefix: new HarmonyMethod(typeof(LateJoinTests), nameof(SeePersistence)) { priority = Priority.Last });
        try { RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.Shop); }
        finally { harmony.UnpatchAll("tests"); }

        Assert.True(persistentDuringChange);
        Assert.False(RunView.PersistAcrossSceneReset);
        // The door's call and the old AllPlayersDeadRPC are gone, the tumble's call stays, and the
        // change itself buffered UpdateLevelRPC; sorting by name makes the check independent of
        // list order.
        Assert.Equal(new[] { (tumbleView, "TumbleRPC"), (RunView.ViewID, "UpdateLevelRPC") },
            PhotonNetwork.BufferedRpcs.Select(rpc => (rpc.viewId, rpc.methodName)).OrderBy(rpc => rpc.methodName));
        EngineLoop.Run(0.2f);
        Assert.True(tumble == null);
        Assert.Equal(2, Logged("Cleared old level objects"));
    }

    [Fact]
    public void AnUnconfirmedRoomCloseKeepsJoiningClosedForThatLevel()
    {
        Start();
        Host();
        ChangeLevel();
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.Shop);
        // Turning PhotonNetwork's persistentObjectsRoomClosed off after the change leaves the room
        // close unconfirmed, and half a second later joining is paused for this level.
        AccessTools.Field(typeof(PhotonNetwork), "persistentObjectsRoomClosed").SetValue(null, false);
        EngineLoop.Run(0.5f);
        Assert.False(PhotonNetwork.CurrentRoom.IsOpen);
        Assert.NotNull(LateJoin.BlockReason);
        Assert.Equal(1, Logged("Late join paused for this level"));
        Assert.Contains("Joining: paused this level (see log)", BoxLines().Last());

        // The confirmation comes late; the next level change tries again.
        AccessTools.Field(typeof(PhotonNetwork), "persistentObjectsRoomClosed").SetValue(null, true);
        // With the flag back on, this change clears the block and reopens the room.
        ChangeLevel();
        Assert.Null(LateJoin.BlockReason);
        Assert.True(PhotonNetwork.CurrentRoom.IsOpen);
    }

    [Fact]
    public void ALateJoinerInTheTruckIsPlacedWithAHeadAndTumble()
    {
        Start();
        Host();
        ChangeLevel();
        var avatar = Join("Alice");
        // The avatar is not placed 1.3 seconds after joining but is placed by 1.6, so the placing
        // wait ends between the two.
        EngineLoop.Run(1.3f);
        Assert.False(Get<bool>(avatar, "spawned"));

        EngineLoop.Run(0.3f);
        Assert.True(Get<bool>(avatar, "spawned"));
        Assert.Contains(avatar.transform.position.x, new[] { 2f, 4f });
        var head = Get<PlayerDeathHead>(avatar, "playerDeathHead");
        var tumble = Get<PlayerTumble>(avatar, "tumble");
        Assert.True(head.playerAvatar == avatar && tumble.playerAvatar == avatar);
        Assert.True(head.GetComponent<PhotonView>().isRuntimeInstantiated);
        Assert.Equal(-500f, tumble.transform.position.y);
        Assert.Equal(1, Logged("Alice joined mid-run and was placed in the truck."));
    }

    [Fact]
    public void PlacingSkipsSpawnedJoinersAndFallsBackToDebugSpawnPoints()
    {
        Start();
        Host();
        ChangeLevel();
        var bob = Join("Bob");
        EngineLoop.Frame();
        // Bob is marked spawned before the wait ends, so the mod treats Bob as placed by the game
        // and makes no head.
        Set(bob, "spawned", true);
        EngineLoop.Run(1.6f);
        Assert.Equal(1, Logged("Bob joined mid-run in the truck (the game placed them itself)."));
        Assert.Null(Get<PlayerDeathHead>(bob, "playerDeathHead"));

        var points = Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None);
        // Only the debug spawn points are left, and Carol is put on one of them at x = 0.
        foreach (var point in points.Where(point => !point.debug)) Object.Destroy(point.gameObject);
        var carol = Join("Carol");
        EngineLoop.Run(1.6f);
        Assert.True(Get<bool>(carol, "spawned"));
        Assert.Equal(0f, carol.transform.position.x);

        foreach (var point in points) Object.Destroy(point.gameObject);
        Join("Dan");
        EngineLoop.Run(1.6f);
        Assert.Equal(1, Logged("Couldn't place Dan: this level has no spawn points."));
    }

    [Fact]
    public void LateJoinersInAShopGetOneShopReload()
    {
        Start();
        Host();
        ChangeLevel();
        ChangeLevel(RunManager.ChangeLevelType.Shop);
        var shop = RunManager.instance.levelCurrent;
        var generator = LevelGenerator.Instance;
        Join("Alice");
        EngineLoop.Run(0.5f);
        Join("Bob");
        // Bob joins 0.5 seconds after Alice, and 0.4 seconds later (0.9 after Alice) no shop
        // reload has happened yet.
        EngineLoop.Run(0.4f);
        Assert.Equal(0, Logged("joined in the shop"));

        // By 2.1 seconds after Alice's join the shop has reloaded once under a new LevelGenerator,
        // and Bob's join during that wait brings no second reload.
        EngineLoop.Run(1.2f);
        Assert.Equal(1, Logged("Alice joined in the shop. Reloading the shop for everyone"));
        Assert.Equal(0, Logged("Bob joined in the shop"));
        Assert.True(LevelGenerator.Instance != generator && RunManager.instance.levelCurrent == shop);
        Assert.Null(Get<Level>(RunManager.instance, "debugLevel"));
        Assert.True(PhotonNetwork.CurrentRoom.IsOpen);
    }

    [Fact]
    public void ALevelChangeDoesNotWaitForJoinersStillLoading()
    {
        Start();
        Host();
        ChangeLevel();
        Join("Alice");
        // Two seconds on, Alice still counts as loading, and the level change goes ahead without
        // leaving RunManager restarting.
        EngineLoop.Run(2f);

        ChangeLevel();
        Assert.Equal(1, Logged("Alice is still loading, so the level change doesn't wait for them."));
        Assert.False(Get<bool>(RunManager.instance, "restarting"));
    }

    [Fact]
    public void AJoinerStuckLoadingMarksTheOthersDoneAfterThreeSeconds()
    {
        Start();
        Host();
        ChangeLevel();
        var alice = Join("Alice");
        EngineLoop.Frame();
        PhotonNetwork.SetMasterClient(PhotonNetwork.CurrentRoom.GetPlayer(2));
        Set(LoadingUI.instance, "levelAnimationCompleted", false);
        GameDirector.instance.currentState = GameDirector.gameState.Start;
        EngineLoop.Run(2.5f);
        // One frame out of that state starts the wait over.
        GameDirector.instance.currentState = GameDirector.gameState.Main;
        EngineLoop.Frame();
        GameDirector.instance.currentState = GameDirector.gameState.Start;
        EngineLoop.Run(2.5f);
        Assert.False(Get<bool>(alice, "levelAnimationCompleted"));

        // The others are not marked done 2.5 seconds after the reset but are done by 3.1, which
        // brackets the three-second limit.
        EngineLoop.Run(0.6f);
        Assert.True(Get<bool>(alice, "levelAnimationCompleted"));
        Assert.Equal(1, Logged("Joined mid-run: marked 1 player(s) as already in the truck"));
    }
}
