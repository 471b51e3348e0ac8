/*
 * Checks the mod's on-screen info box through GUI.Drawn, which each engine frame refills, and
 * through the lines BoxLines returns. Tests change the session or a config entry and run at least
 * one frame before asserting, so the box is drawn again from the new state.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static LobbyPlus.Tests.World;

namespace LobbyPlus.Tests;

public class OverlayTests
{
    [Fact]
    public void TheBoxInTheTruckShowsPlayersSteamLimitAndJoining()
    {
        Start();
        Host();
        ChangeLevel();
        Join("Alice");
        EngineLoop.Run(1.1f);

        Assert.Equal(new[]
        {
            "<b>LobbyPlus</b>",
            "Players: <b>2 / 20</b>",
            "<color=#7CFC7C>Steam lobby limit: 20</color>",
            "<color=#7CFC7C>Joining: <b>OPEN</b> (truck)</color>",
        }, BoxLines());
    }

    [Fact]
    public void ALowSteamLimitAndANewSettingGetTheirHints()
    {
        Start("[Player Limit]\nPrivate Lobby Max Players = 10\n");
        Host();
        Plugin.PrivateMaxPlayers.Value = 16;
        EngineLoop.Run(1.1f);
        // Raised to 16 once; a limit that drops again stays low.
        var lobby = GameAccess.CurrentLobby(SteamLobbyManager.instance);
        // With a limit of 8, the warning names player 9, the first one the lobby can't take.
        lobby.MaxMembers = 8;
        EngineLoop.Run(1.1f);

        string[] lines = BoxLines();
        Assert.Equal("<color=#FF6B6B>Steam lobby limit: <b>8</b>. Player 9 can't join!</color>", lines[2]);
        Assert.Equal("<color=#FF6B6B>Go back to the main menu and host again.</color>", lines[3]);
        Assert.Equal("<color=#FFD54A>Your setting is 16; host again to use it.</color>", lines[4]);

        // Once another player is master, the hint is worded for a guest and the setting line is
        // dropped.
        PhotonNetwork.SetMasterClient(PhotonNetwork.CurrentRoom.AddPlayer("Alice"));
        EngineLoop.Frame();
        Assert.Equal("<color=#FF6B6B>Ask the host to host again.</color>", BoxLines()[3]);
        Assert.DoesNotContain(BoxLines(), line => line.Contains("Your setting"));
    }

    [Fact]
    public void TheBoxIsHiddenInLevelsUnlessAskedAndWhenTurnedOff()
    {
        Start();
        Host();
        ChangeLevel();
        ChangeLevel();
        Assert.Empty(GUI.Drawn);

        Plugin.ShowDuringLevels.Value = true;
        EngineLoop.Frame();
        Assert.Equal("<color=#B8B8B8>Joining: closed (level)</color>", BoxLines().Last());

        Plugin.ShowLobbyInfo.Value = false;
        EngineLoop.Frame();
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void TheBoxGoesInTheConfiguredCorner()
    {
        Start();
        Host();
        Rect box = GUI.Drawn[0].rect;
        Assert.Equal((22f, 22f), (box.x, box.y));

        ChangeLevel();
        // Outside the lobby menu the top left box is lowered below the game's HUD.
        Assert.Equal(1080 * 0.17f, GUI.Drawn[0].rect.y, 0.01f);

        Plugin.LobbyInfoCorner.Value = InfoCorner.BottomRight;
        EngineLoop.Frame();
        box = GUI.Drawn[0].rect;
        // The far edges sit 22 pixels in from the 1920 by 1080 screen, at 1898 and 1058.
        Assert.Equal((1920f - 22f, 1080f - 22f), (box.x + box.width, box.y + box.height));
    }

    [Fact]
    public void AnotherPlayerLimitModIsWarnedAboutOnce()
    {
        // Passing MorePlayersSimple's guid to Start is what brings on the warning.
        Start("", Plugin.MorePlayersSimpleGuid);
        Host();

        Assert.Equal(1, Logged("MorePlayersSimple is also installed. LobbyPlus replaces it;"));
        Assert.Equal(new[]
        {
            "<color=#FF6B6B>MorePlayersSimple is also installed. Turn it off:</color>",
            "<color=#FF6B6B>LobbyPlus replaces it.</color>",
        }, BoxLines().Skip(4));
    }

    [Fact]
    public void ABrokenBoxTurnsItselfOffAndTheMarkerNoteStillShows()
    {
        Start();
        Host();
        GUI.skin = null;
        // A new screen size makes the box build its styles again, from the missing skin.
        Screen.height = 1200;
        // GUI.skin and Screen are static, so the finally block puts them back for later tests.
        try
        {
            // F10 sets a log marker, whose note is drawn apart from the box and still shows alone
            // once the box has turned off.
            Input.Press(KeyCode.F10);
            EngineLoop.Frame();
        }
        finally
        {
            GUI.skin = new GUISkin();
            Screen.height = 1080;
        }

        Assert.Equal(1, Logged("Lobby info error"));
        Assert.False(Plugin.ShowLobbyInfo.Value);
        Assert.Equal("<b>Log marker set, also in the others' logs</b>", Assert.Single(GUI.Drawn).text);
    }
}
