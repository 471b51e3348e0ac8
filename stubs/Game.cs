// Stand-in for the game's own classes, which can't be had here. They do the plain game work that
// LobbyPlus relies on: hosting makes the Steam lobby and then the Photon room, a level change
// waits for every player's outro and reloads, and a reload generates the next level. The fields
// LobbyPlus reads through GameAccess are internal, so only reflection reaches them from outside.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using Steamworks.Data;
using UnityEngine;

public class Level : Object
{
    public Level(string name) => this.name = name;
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public int maxPlayers = 6;
    public int maxPlayersPhoton = 20;
    internal int gameMode;
    internal bool connectRandom;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    public static bool Multiplayer() => instance != null && instance.gameMode == 1;
    public void SetMaxPlayers(int players) => maxPlayers = players;
}

public class SteamLobbyManager : MonoBehaviour
{
    public static SteamLobbyManager instance;
    internal Lobby currentLobby;

    private void Awake() => instance = this;

    /// <summary>_open hosts a public session, listed for everyone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HostLobby(bool _open)
    {
        GameManager.instance.gameMode = 1;
        GameManager.instance.connectRandom = _open;
        currentLobby = SteamMatchmaking.CreateLobby(GameManager.instance.maxPlayers);
        new GameObject("Network Connect").AddComponent<NetworkConnect>();
    }

    public void LockLobby() => currentLobby.SetJoinable(false);

    // _open would also list the lobby for everyone; the stand-in keeps only the lock.
    public void UnlockLobby(bool _open) => currentLobby.SetJoinable(true);
}

public class NetworkConnect : MonoBehaviour
{
    // The stand-in reaches the master server at once.
    private void Start() => OnConnectedToMaster();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnConnectedToMaster()
    {
        PhotonNetwork.CreateRoom(GameManager.instance.maxPlayers, GameManager.instance.connectRandom);
        RunManager.instance.levelCurrent = RunManager.instance.levelLobbyMenu;
    }
}

public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, Shop }

    public static RunManager instance;
    public Level levelMainMenu = new Level("Main Menu");
    public Level levelLobbyMenu = new Level("Lobby Menu");
    public Level levelLobby = new Level("Truck");
    public Level levelArena = new Level("Arena");
    public List<Level> levelShop = new List<Level> { new Level("Shop") };
    public List<Level> levels = new List<Level> { new Level("Level 1") };
    public Level levelCurrent;
    internal bool restarting;
    internal Level debugLevel;
    internal RunManagerPUN runManagerPUN;

    private void Awake()
    {
        instance = this;
        levelCurrent = levelMainMenu;
        runManagerPUN = gameObject.AddComponent<RunManagerPUN>();
    }

    /// <summary>
    /// Picks the next level (the debug level when one is set) and tells everyone; the reload
    /// follows once every player's outro is done. From the truck a run goes on to a level, from
    /// anywhere else back to the truck.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        levelCurrent = debugLevel ?? (_changeLevelType == ChangeLevelType.Shop ? levelShop[0]
            : _levelFailed ? levelArena
            : levelCurrent == levelLobby ? levels[0] : levelLobby);
        restarting = true;
        GameDirector.instance.currentState = GameDirector.gameState.Outro;
        PhotonNetwork.BufferedRpcs.Add((runManagerPUN.photonView.ViewID, "UpdateLevelRPC", PhotonNetwork.LocalPlayer.ActorNumber));
    }

    private void Update()
    {
        if (restarting && GameDirector.instance.PlayerList.All(avatar => avatar == null || avatar.outroDone))
            PhotonNetwork.LoadLevel("Reload");
    }

    /// <summary>The scene reload: a new level generator, and everyone loading again.</summary>
    internal void Reload()
    {
        if (LevelGenerator.Instance != null) Destroy(LevelGenerator.Instance.gameObject);
        new GameObject("Level Generator").AddComponent<LevelGenerator>();
        GameDirector.instance.currentState = GameDirector.gameState.Start;
        LoadingUI.instance.levelAnimationCompleted = false;
        restarting = false;
    }
}

public class RunManagerPUN : MonoBehaviour
{
    internal PhotonView photonView;

    private void Awake() => photonView = gameObject.AddComponent<PhotonView>();
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public GameObject PlayerDeathHeadPrefab;
    public GameObject PlayerTumblePrefab;

    private void Awake()
    {
        Instance = this;
        PlayerDeathHeadPrefab = GameObject.Find("PlayerDeathHead");
        PlayerTumblePrefab = GameObject.Find("PlayerTumble");
    }

    // Generation takes one frame; then everyone in the room is placed and the level starts.
    private void Start()
    {
        foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList.Where(avatar => avatar != null))
        {
            avatar.spawned = true;
            avatar.levelAnimationCompleted = true;
            avatar.outroDone = false;
        }
        LoadingUI.instance.levelAnimationCompleted = true;
        Generated = true;
        GameDirector.instance.currentState = GameDirector.gameState.Main;
    }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro }

    public static GameDirector instance;
    public gameState currentState;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    private void Awake() => instance = this;
}

public class NetworkManager : MonoBehaviour
{
    public static NetworkManager instance;

    private void Awake() => instance = this;

    /// <summary>The objects made over the network during the run.</summary>
    public void DestroyRunObjects()
    {
        foreach (PhotonView view in PhotonNetwork.PhotonViewCollection.Where(view => view.isRuntimeInstantiated))
            Destroy(view.gameObject);
    }

    /// <summary>A joiner's own game makes their avatar; the stand-in makes it here for them.</summary>
    public PlayerAvatar OnPlayerEnteredRoom(Player newPlayer)
    {
        var body = new GameObject(newPlayer.NickName);
        body.AddComponent<PhotonView>().Owner = newPlayer;
        return body.AddComponent<PlayerAvatar>();
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;
    internal bool spawned;
    internal bool levelAnimationCompleted;
    internal bool outroDone;
    internal PlayerDeathHead playerDeathHead;
    internal PlayerTumble tumble;

    private void Awake() => photonView = GetComponent<PhotonView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => GameDirector.instance.PlayerList.Add(this);

    // A player whose level animation is done finishes the outro of a level change on their own.
    private void Update()
    {
        if (levelAnimationCompleted && RunManager.instance.restarting) outroDone = true;
    }

    public void Spawn(Vector3 position, Quaternion rotation, bool respawn)
    {
        transform.position = position;
        transform.rotation = rotation;
        spawned = true;
    }
}

public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;

    private void Awake() => instance = this;
}

public class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;
    internal bool levelAnimationCompleted;

    private void Awake() => instance = this;
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    internal Vector3 physDisabledPosition = new Vector3(0f, -500f, 0f);

    private void Awake() => instance = this;
}

public class SpawnPoint : MonoBehaviour
{
    public bool debug;
}

public static class SemiFunc
{
    public static bool RunIsLobbyMenu() => RunManager.instance.levelCurrent == RunManager.instance.levelLobbyMenu;
    public static bool IsLevelArena(Level level) => level == RunManager.instance.levelArena;
}

/// <summary>Stand-in only: the game's first scene, with what the game starts with.</summary>
public static class GameScene
{
    public static void Load()
    {
        SteamClient.Init(1);
        var managers = new GameObject("Managers");
        managers.AddComponent<GameManager>();
        managers.AddComponent<SteamLobbyManager>();
        managers.AddComponent<RunManager>();
        managers.AddComponent<GameDirector>();
        managers.AddComponent<NetworkManager>();
        managers.AddComponent<AssetManager>();
        managers.AddComponent<LoadingUI>();
        new GameObject("PlayerDeathHead").AddComponent<PlayerDeathHead>();
        new GameObject("PlayerTumble").AddComponent<PlayerTumble>();
        for (int i = 0; i < 3; i++)
        {
            var point = new GameObject("Spawn Point " + i).AddComponent<SpawnPoint>();
            point.transform.position = new Vector3(i * 2f, 0f, 0f);
            point.debug = i == 0;
        }

        var body = new GameObject("Local Avatar");
        body.AddComponent<PhotonView>().Owner = PhotonNetwork.LocalPlayer;
        var avatar = body.AddComponent<PlayerAvatar>();
        avatar.spawned = avatar.levelAnimationCompleted = true;
        managers.AddComponent<PlayerController>().playerAvatarScript = avatar;
    }
}
