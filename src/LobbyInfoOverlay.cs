using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LobbyPlus;

/// <summary>The screen corner the lobby info box goes in.</summary>
internal enum InfoCorner { TopLeft, TopRight, BottomLeft, BottomRight }

/// <summary>
/// A small box with the player count, the Steam lobby limit and whether people can join
/// right now. Drawn in the lobby menu, the truck and the shop, and also during levels
/// when that is turned on.
/// </summary>
internal static class LobbyInfoOverlay
{
    private const string Green = "#7CFC7C";
    private const string Yellow = "#FFD54A";
    private const string Red = "#FF6B6B";
    private const string Grey = "#B8B8B8";

    /// <summary>
    /// The styles are built lazily because GUI.skin can only be read inside OnGUI. They are rebuilt
    /// only when the font size changes.
    /// </summary>
    private static GUIStyle? boxStyle;
    private static GUIStyle? textStyle;
    private static int styledFontSize;

    /// <summary>
    /// One list is reused and cleared on every build, so drawing each frame allocates no new list.
    /// </summary>
    private static readonly List<string> lines = new List<string>();

    /// <summary>Part of the screen height kept free above the box outside the lobby menu.</summary>
    private const float HudHeightFraction = 0.17f;

    /// <summary>Called from OnGUI.</summary>
    internal static void Draw()
    {
        // OnGUI runs several times a frame, once for each layout and input event. Building and
        // drawing only on Repaint does the work once a frame, and an early return on the other
        // events draws nothing.
        if (Event.current.type != EventType.Repaint || !Plugin.ShowLobbyInfo.Value)
            return;

        if (GameManager.instance == null || !GameManager.Multiplayer() ||
            !PhotonNetwork.InRoom || RunManager.instance == null)
            return;

        Room? room = PhotonNetwork.CurrentRoom;
        if (room == null)
            return;

        Level level = RunManager.instance.levelCurrent;
        // Only in the lobby menu, the truck and the shop, unless levels are turned on.
        if (!SemiFunc.RunIsLobbyMenu() && !LateJoin.IsTruck(level) && !LateJoin.IsShop(level) &&
            !Plugin.ShowDuringLevels.Value)
            return;

        BuildLines(room, level);
        Render();
    }

    private static void BuildLines(Room room, Level level)
    {
        lines.Clear();
        bool host = PhotonNetwork.IsMasterClient;
        int steamLimit = PlayerLimit.SteamLimit;

        lines.Add("<b>LobbyPlus</b>");
        lines.Add($"Players: <b>{room.PlayerCount} / {room.MaxPlayers}</b>");
        // SteamLimit is -1 when there is no valid Steam lobby, and then both Steam lines are left
        // out.
        if (steamLimit > 0)
        {
            // Photon would take more players than Steam lets in. With a room of 10 and a Steam
            // limit of 8, this says player 9 can't join.
            if (steamLimit < room.MaxPlayers)
            {
                // This is what actually decides how many friends can get in.
                lines.Add(Color(Red, $"Steam lobby limit: <b>{steamLimit}</b>. Player {steamLimit + 1} can't join!"));
                lines.Add(Color(Red, host
                    ? "Go back to the main menu and host again."
                    : "Ask the host to host again."));
            }
            else
            {
                lines.Add(Color(Green, $"Steam lobby limit: {steamLimit}"));
            }
        }

        if (host)
        {
            int desired = PlayerLimit.Desired(PlayerLimit.IsPublicSession);
            // With a setting of 12 and a room created at 8, the hint shows. Only a new room picks
            // up the setting.
            if (room.MaxPlayers < desired)
                lines.Add(Color(Yellow, $"Your setting is {desired}; host again to use it."));
        }

        lines.Add(JoinLine(room, level));

        if (Plugin.MorePlayersSimpleLoaded)
        {
            lines.Add(Color(Red, "MorePlayersSimple is also installed. Turn it off:"));
            lines.Add(Color(Red, "LobbyPlus replaces it."));
        }
    }

    private static string JoinLine(Room room, Level level)
    {
        string where = LateJoin.Where(level);
        // OPEN is checked first. A closed room in the lobby menu is shown as about to open, not as
        // closed.
        if (room.IsOpen)
            return Color(Green, "Joining: <b>OPEN</b> (" + where + ")");
        if (SemiFunc.RunIsLobbyMenu())
            return Color(Yellow, "Joining: opening...");
        if (LateJoin.IsTruck(level) || LateJoin.IsShop(level))
        {
            if (!Plugin.LateJoinEnabled.Value || !LateJoin.IsJoinableLevel(level))
                return Color(Grey, "Joining: closed (late join is off for the " + where + ")");
            if (LateJoin.BlockReason != null)
                return Color(Yellow, "Joining: paused this level (see log)");
            return Color(Yellow, "Joining: opening once everyone has loaded...");
        }
        return Color(Grey, "Joining: closed (" + where + ")");
    }

    private static string Color(string hex, string text) => "<color=" + hex + ">" + text + "</color>";

    private static void Render()
    {
        // Scale with the screen: 1/48 of its height, between 12 and 30 px.
        int fontSize = Mathf.Clamp(Screen.height / 48, 12, 30);
        if (boxStyle == null || styledFontSize != fontSize)
            CreateStyles(fontSize);

        // Measure each line with the font the label actually uses.
        float width = 0f;
        float height = 0f;
        Vector2[] sizes = new Vector2[lines.Count];
        for (int i = 0; i < lines.Count; i++)
        {
            // textStyle is non-null here because CreateStyles sets both styles together.
            sizes[i] = textStyle!.CalcSize(new GUIContent(lines[i]));
            width = Mathf.Max(width, sizes[i].x);
            height += sizes[i].y;
        }

        float pad = fontSize * 0.6f;
        float margin = fontSize;

        // In the lobby menu the box sits at the top; elsewhere it starts lower down.
        float top = SemiFunc.RunIsLobbyMenu()
            ? margin
            : Mathf.Max(margin, Screen.height * HudHeightFraction);
        // The size is the widest line by the summed line heights, plus the padding on each side.
        Rect box = new Rect(0f, 0f, width + pad * 2f, height + pad * 2f);
        switch (Plugin.LobbyInfoCorner.Value)
        {
            case InfoCorner.TopRight:
                box.x = Screen.width - box.width - margin;
                box.y = margin;
                break;
            case InfoCorner.BottomLeft:
                box.x = margin;
                box.y = Screen.height - box.height - margin;
                break;
            case InfoCorner.BottomRight:
                box.x = Screen.width - box.width - margin;
                box.y = Screen.height - box.height - margin;
                break;
            // This covers TopLeft and any other value. Only this corner uses the lowered top.
            default:
                box.x = margin;
                box.y = top;
                break;
        }

        GUI.Box(box, GUIContent.none, boxStyle);

        float y = box.y + pad;
        for (int i = 0; i < lines.Count; i++)
        {
            GUI.Label(new Rect(box.x + pad, y, sizes[i].x + 2f, sizes[i].y), lines[i], textStyle);
            y += sizes[i].y;
        }
    }

    private static void CreateStyles(int fontSize)
    {
        styledFontSize = fontSize;
        // A rebuild replaces the old background, so it is freed here rather than left behind.
        if (boxStyle != null)
            Object.Destroy(boxStyle.normal.background);

        // HideAndDontSave keeps the texture from being unloaded with scenes, so boxStyle's
        // background stays valid.
        Texture2D background = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
        // Black at 62% opacity, so the game shows through behind the text.
        background.SetPixel(0, 0, new UnityEngine.Color(0f, 0f, 0f, 0.62f));
        background.Apply();

        boxStyle = new GUIStyle(GUI.skin.box);
        boxStyle.normal.background = background;

        textStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = fontSize,
            richText = true,
            wordWrap = false,
            alignment = TextAnchor.UpperLeft,
        };
        textStyle.normal.textColor = UnityEngine.Color.white;
    }
}
