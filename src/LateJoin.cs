using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LobbyPlus;

// Lets friends join while the host is in the truck lobby or one of the shops.
//
// Opening the door is not enough by itself: a late joiner would be replayed buffered level RPCs
// and would load old scene objects. So on every level change joining is closed and old buffered
// RPCs are dropped; before the reload into a truck or shop the old run objects are destroyed, and
// joining opens again once the level is up.
internal static class LateJoin
{
    static bool openedByUs;          // we opened joining ourselves
    static bool cleanupPending;      // before the next reload: purge old level data
    static bool blockedThisLevel;    // the cleanup could not be done; don't open joining this level
    static float clientStuckTimer;   // joiner-side timer for the stuck-animation workaround
    static PhotonView taggedRunView; // RunManager view tagged persistent for the level change

    /// <summary>
    /// Actor numbers of remote players whose avatar started after the level was generated. The set
    /// is emptied whenever the LevelGenerator instance changes.
    /// </summary>
    static readonly HashSet<int> lateJoiners = new();
    /// <summary>
    /// Players already logged as skipped this level, so each is logged once.
    /// </summary>
    static readonly HashSet<int> outroSkipped = new();
    static LevelGenerator lateJoinersLevel;
    static bool shopReloadQueued;

    // Why late join is off right now (null when it isn't blocked).
    internal static string BlockReason { get; private set; }

    /// <summary>
    /// Only the master client of a multiplayer room opens and closes joining.
    /// </summary>
    static bool HostActive =>
        Plugin.LateJoinEnabled.Value && GameManager.instance != null && GameManager.Multiplayer()
        && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;

    internal static bool IsTruck(Level level) =>
        level != null && RunManager.instance != null && level == RunManager.instance.levelLobby;

    internal static bool IsShop(Level level) =>
        level != null && RunManager.instance != null
        && RunManager.instance.levelShop != null && RunManager.instance.levelShop.Contains(level);

    internal static bool IsJoinableLevel(Level level) =>
        (IsTruck(level) && Plugin.LateJoinInTruck.Value) || (IsShop(level) && Plugin.LateJoinInShop.Value);

    internal static string Where(Level level)
    {
        if (level == null || RunManager.instance == null) return "loading";
        if (level == RunManager.instance.levelLobbyMenu) return "lobby menu";
        if (IsTruck(level)) return "truck";
        if (IsShop(level)) return "shop";
        if (SemiFunc.IsLevelArena(level)) return "arena";
        return "level";
    }

    // ---------------- host side ----------------

    internal static void HostTick()
    {
        // The flag is dropped once this client stops hosting, so it doesn't carry over to another
        // room.
        if (!HostActive) { openedByUs = false; return; }
        var run = RunManager.instance;
        var levelGenerator = LevelGenerator.Instance;
        var director = GameDirector.instance;
        var room = PhotonNetwork.CurrentRoom;

        // This runs before the restart check, so the joiner set always belongs to the current
        // generator.
        TrackLevel(levelGenerator);

        // While a level change is in progress, don't let it wait on players who are still loading.
        if (run != null && director != null && GameAccess.IsRestarting(run))
        {
            SkipOutroWaitForLoadingJoiners(director);
            return;
        }

        if (run == null || levelGenerator == null || director == null || room == null) return;

        // Joining opens only once the level is generated and in Main state. The room must not
        // already be open, so this runs once per level and not every tick.
        if (IsJoinableLevel(run.levelCurrent)
            && levelGenerator.Generated && director.currentState == GameDirector.gameState.Main
            && !blockedThisLevel && !room.IsOpen)
        {
            OpenJoining(run.levelCurrent);
        }
    }

    static void TrackLevel(LevelGenerator generator)
    {
        // A new generator instance means a new level, so the old joiners and the queued shop
        // reload are forgotten.
        if (generator != lateJoinersLevel)
        {
            lateJoinersLevel = generator;
            lateJoiners.Clear();
            outroSkipped.Clear();
            shopReloadQueued = false;
        }
    }

    // A player still in the loading screen won't send the outro-done message, so the level change
    // would wait for them. Mark their avatars as done so the change goes through.
    static void SkipOutroWaitForLoadingJoiners(GameDirector director)
    {
        if (lateJoiners.Count == 0) return;
        foreach (var avatar in director.PlayerList)
        {
            var owner = avatar != null && avatar.photonView != null ? avatar.photonView.Owner : null;
            if (owner == null || !lateJoiners.Contains(owner.ActorNumber)) continue;
            // Players whose level animation finished are past loading and can send their outro
            // message themselves.
            if (GameAccess.AvatarLevelAnimationDone(avatar)) continue;
            // Add returns false for a repeat, so each player is logged once per level.
            if (GameAccess.MarkOutroDone(avatar) && outroSkipped.Add(owner.ActorNumber))
                Plugin.Log.LogInfo(owner.NickName + " is still loading, so the level change doesn't wait for them.");
        }
    }

    static void OpenJoining(Level level)
    {
        PhotonNetwork.SetRoomOpen(true);

        // A public session is re-listed through the Photon room's visibility. A friends session
        // unlocks the Steam lobby instead.
        if (PlayerLimit.IsPublicSession)
            PhotonNetwork.CurrentRoom.IsVisible = true;
        else if (SteamLobbyManager.instance != null)
            SteamLobbyManager.instance.UnlockLobby(false);

        openedByUs = true;
        Plugin.Log.LogInfo("Joining is open: friends can join while you're in the " + Where(level) + ".");
    }

    static void CloseJoining(string why)
    {
        var room = PhotonNetwork.CurrentRoom;
        // Nothing to do if the room is closed and we didn't open it. If we opened it, the lobby is
        // locked again even when the room already reads closed.
        if (room == null || (!room.IsOpen && !openedByUs)) return;

        PhotonNetwork.SetRoomOpen(false);
        room.IsVisible = false;
        if (SteamLobbyManager.instance != null)
            SteamLobbyManager.instance.LockLobby();
        openedByUs = false;
        Plugin.Log.LogInfo("Joining is closed (" + why + ").");
    }

    // Called right before RunManager.ChangeLevel (host only).
    internal static void BeforeLevelChange(RunManager run)
    {
        // Does nothing when ChangeLevel is called while a restart is already in progress.
        if (!HostActive || GameAccess.IsRestarting(run)) return;

        // Joining closes before the purge, so nobody can join and be handed old buffered RPCs in
        // between.
        CloseJoining("level change");
        ClearOldBufferedMessages(run);

        // Every level change starts unblocked; BeforeLoad may block it again for the coming level.
        blockedThisLevel = false;
        BlockReason = null;
        cleanupPending = false;

        // Keep the RunManager's view across the scene reset of this level change;
        // it is switched back off right after the change.
        var view = GameAccess.RunManagerView(run);
        if (view != null && GameAccess.CanSetPersistent)
        {
            GameAccess.SetPersistent(view, true);
            taggedRunView = view;
        }
    }

    // Called right after RunManager.ChangeLevel (host only).
    internal static void AfterLevelChange(RunManager run)
    {
        if (taggedRunView != null)
        {
            // Switched off even if this client is no longer hosting, so the view never stays
            // persistent.
            GameAccess.SetPersistent(taggedRunView, false);

            // When this level change goes back to the main menu or the lobby menu, clear the
            // RunManager's buffered level messages so nobody gets handed a finished run's level.
            if (run != null && (run.levelCurrent == run.levelLobbyMenu || run.levelCurrent == run.levelMainMenu)
                && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
            {
                PhotonNetwork.RemoveBufferedRPCs(taggedRunView.ViewID, "UpdateLevelRPC", null);
                PhotonNetwork.RemoveBufferedRPCs(taggedRunView.ViewID, "AllPlayersDeadRPC", null);
            }

            taggedRunView = null;
        }
        // The restart flag set by ChangeLevel means a reload follows. BeforeLoad consumes this
        // flag on the next LoadLevel.
        if (HostActive && GameAccess.IsRestarting(run) && IsJoinableLevel(run.levelCurrent))
            cleanupPending = true;
    }

    // Drop the RunManager's buffered level messages and every buffered RPC of scene objects
    // (other than the RunManager's own view), so a late joiner isn't replayed an old level.
    static void ClearOldBufferedMessages(RunManager run)
    {
        var view = GameAccess.RunManagerView(run);
        if (view != null)
        {
            PhotonNetwork.RemoveBufferedRPCs(view.ViewID, "UpdateLevelRPC", null);
            PhotonNetwork.RemoveBufferedRPCs(view.ViewID, "AllPlayersDeadRPC", null);
        }
        var oldScenes = new List<int>();
        foreach (var photonView in PhotonNetwork.PhotonViewCollection)
        {
            // Only views that belong to a scene are purged. Invalid IDs, runtime-instantiated
            // objects and the RunManager's own view are skipped; that view's level RPCs were
            // removed by name above.
            if (photonView == null || photonView.ViewID <= 0 || photonView == view || photonView.isRuntimeInstantiated)
                continue;
            // Views in a scene with build index -1 (not a build scene) are kept.
            if (photonView.gameObject.scene.buildIndex != -1) oldScenes.Add(photonView.ViewID);
        }
        foreach (var viewId in oldScenes)
            PhotonNetwork.RemoveBufferedRPCs(viewId, null);
    }

    // Runs before PhotonNetwork.LoadLevel(string). After a level change into the truck or shop,
    // destroy the old run objects before the reload.
    internal static void BeforeLoad(string sceneName)
    {
        if (!cleanupPending) return;
        // The flag is consumed on the first load after the change, whether or not that load is the
        // reload.
        cleanupPending = false;
        if (!HostActive || sceneName != "Reload") return;

        // A null result (field not found) is treated like "not confirmed" and blocks late join for
        // this level.
        if (GameAccess.RoomCloseConfirmed != true)
        {
            blockedThisLevel = true;
            BlockReason = "the server didn't confirm the room was closed in time, so old level data couldn't be cleared";
            Plugin.Log.LogWarning("Late join paused for this level: " + BlockReason + ". It will try again next level.");
            return;
        }

        if (NetworkManager.instance == null)
        {
            blockedThisLevel = true;
            BlockReason = "the game's network manager wasn't found";
            Plugin.Log.LogWarning("Late join paused for this level: " + BlockReason + ".");
            return;
        }

        NetworkManager.instance.DestroyRunObjects();
        Plugin.Log.LogInfo("Cleared old level objects so late joiners only load the truck or shop.");
    }

    // When a player's avatar appears that isn't this client's own. We also record the player
    // so the loading-screen workaround knows whom to watch.
    internal static void OnPlayerAvatarStart(PlayerAvatar avatar)
    {
        // The local client's own avatar is never a late joiner.
        if (!HostActive || avatar == null || avatar.photonView == null || avatar.photonView.IsMine) return;
        var generator = LevelGenerator.Instance;
        var run = RunManager.instance;
        // Avatars that start before generation finishes belong to the normal level load.
        if (generator == null || !generator.Generated || run == null) return;
        TrackLevel(generator);

        // Recorded before the restart check, so SkipOutroWaitForLoadingJoiners can see them during
        // a change.
        if (avatar.photonView.Owner != null) lateJoiners.Add(avatar.photonView.Owner.ActorNumber);

        if (LobbyPlusController.Instance == null || GameAccess.IsRestarting(run)) return;

        if (IsShop(run.levelCurrent) && Plugin.LateJoinInShop.Value)
        {
            // In a shop, reload the level once so the joiner loads in together with everyone.
            if (!shopReloadQueued)
            {
                shopReloadQueued = true;
                LobbyPlusController.Instance.StartCoroutine(ReloadShopForJoiner(avatar));
            }
        }
        else if (IsTruck(run.levelCurrent) && Plugin.LateJoinInTruck.Value)
            LobbyPlusController.Instance.StartCoroutine(PlaceLateJoiner(avatar));
    }

    static IEnumerator ReloadShopForJoiner(PlayerAvatar avatar)
    {
        var name = avatar != null && avatar.photonView != null && avatar.photonView.Owner != null
            ? avatar.photonView.Owner.NickName
            : "a player";

        // Let the joiner finish loading first.
        yield return new WaitForSecondsRealtime(1f);

        var run = RunManager.instance;
        if (!HostActive || run == null || GameAccess.IsRestarting(run) || !IsShop(run.levelCurrent)
            || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
        {
            // Cleared so a later joiner in this same shop can queue a reload.
            shopReloadQueued = false;
            yield break;
        }
        // The reload depends on skipping the outro wait for players still loading, which needs the
        // outroDone field.
        if (!GameAccess.CanMarkOutroDone)
        {
            Plugin.Log.LogWarning(name + " joined in the shop, but the shop can't be reloaded for them "
                + "(game update?). They'll be stuck loading until they press Escape.");
            yield break;
        }

        Plugin.Log.LogInfo(name + " joined in the shop. Reloading the shop for everyone so they can load in with you "
            + "(it restocks).");

        // The current level is set as the debug level for the duration of the shop change,
        // so the change loads this same level again.
        // The debug level is reset in finally even if ChangeLevel throws, and only when it was
        // actually set.
        var steered = GameAccess.SetDebugLevel(run, run.levelCurrent);
        try { run.ChangeLevel(false, false, RunManager.ChangeLevelType.Shop); }
        finally { if (steered) GameAccess.SetDebugLevel(run, null); }
    }

    static IEnumerator PlaceLateJoiner(PlayerAvatar avatar)
    {
        // The name is read before the wait. The avatar may be destroyed during the wait, which is
        // checked after it.
        var name = avatar.photonView.Owner != null ? avatar.photonView.Owner.NickName : "a player";

        // Give the joiner time to download the level and place themselves.
        yield return new WaitForSecondsRealtime(1.5f);
        if (avatar == null || !HostActive || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) yield break;

        // Unknown spawn state counts as spawned (see IsSpawned), so nothing is placed twice.
        if (GameAccess.IsSpawned(avatar))
        {
            Plugin.Log.LogInfo(name + " joined mid-run in the " + Where(RunManager.instance.levelCurrent) + " (the game placed them itself).");
            yield break;
        }

        // Spawn the joiner at a random spawn point, preferring non-debug ones.
        var spawnPoints = Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None);
        // Debug spawn points are used only when a level has no other kind.
        var spots = spawnPoints.Where(p => p != null && !p.debug).ToList();
        if (spots.Count == 0)
            spots = spawnPoints.Where(p => p != null).ToList();
        if (spots.Count == 0)
        {
            Plugin.Log.LogWarning("Couldn't place " + name + ": this level has no spawn points.");
            yield break;
        }

        // The int overload excludes the maximum: with 4 spots the index is 0 to 3.
        var pick = spots[Random.Range(0, spots.Count)];
        avatar.Spawn(pick.transform.position, pick.transform.rotation, false);
        GiveHeadAndTumble(avatar, name);
        Plugin.Log.LogInfo(name + " joined mid-run and was placed in the " + Where(RunManager.instance.levelCurrent) + ".");
    }

    // Give a placed joiner a death head and tumble object if they don't have one yet.
    static void GiveHeadAndTumble(PlayerAvatar avatar, string name)
    {
        var generator = LevelGenerator.Instance;
        if (generator == null || !GameAccess.CanCheckHeadAndTumble)
        {
            Plugin.Log.LogWarning("Couldn't give " + name + " a death head and tumble; dying or being knocked over may not work for them this level.");
            return;
        }

        if (GameAccess.DeathHead(avatar) == null && generator.PlayerDeathHeadPrefab != null)
        {
            // Created through Photon at the parking spot so every client gets the object.
            var head = PhotonNetwork.Instantiate(generator.PlayerDeathHeadPrefab.name, GameAccess.ParkingSpot(), Quaternion.identity, 0)
                .GetComponent<PlayerDeathHead>();
            head.playerAvatar = avatar;
            GameAccess.SetDeathHead(avatar, head);
        }
        if (GameAccess.Tumble(avatar) == null && generator.PlayerTumblePrefab != null)
        {
            var tumble = PhotonNetwork.Instantiate(generator.PlayerTumblePrefab.name, GameAccess.ParkingSpot(), Quaternion.identity, 0)
                .GetComponent<PlayerTumble>();
            tumble.playerAvatar = avatar;
            GameAccess.SetTumble(avatar, tumble);
        }
    }

    // ---------------- joiner side ----------------

    // A joiner in the truck or shop can get stuck behind the loading screen while their own
    // level animation is done. After 3 seconds in that state, mark the other players' level
    // animation as done so the loading screen can finish.
    internal static void ClientTick()
    {
        // Joiner side only; any failing condition resets the timer.
        if (!Plugin.LateJoinEnabled.Value || GameManager.instance == null || !GameManager.Multiplayer()
            || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) { clientStuckTimer = 0f; return; }

        var run = RunManager.instance;
        var director = GameDirector.instance;
        var ui = LoadingUI.instance;
        var localAvatar = PlayerController.instance != null ? PlayerController.instance.playerAvatarScript : null;

        var limbo = run != null && director != null && ui != null && localAvatar != null
            && (IsShop(run.levelCurrent) || IsTruck(run.levelCurrent))
            && director.currentState == GameDirector.gameState.Start
            && GameAccess.AvatarLevelAnimationDone(localAvatar)
            && !GameAccess.LoadingScreenDone(ui);
        // The timer counts only continuous time in this state; one frame out of it starts over.
        if (!limbo) { clientStuckTimer = 0f; return; }

        // Unscaled time keeps counting while the time scale is 0.
        clientStuckTimer += Time.unscaledDeltaTime;
        if (clientStuckTimer < 3f) return;
        // Reset after firing, so the workaround repeats every 3 seconds while the joiner stays
        // stuck.
        clientStuckTimer = 0f;

        var cleared = 0;
        foreach (var avatar in director.PlayerList)
        {
            if (avatar == null || avatar == localAvatar) continue;
            if (GameAccess.MarkAvatarLevelAnimationDone(avatar)) cleared++;
        }
        if (cleared > 0)
            Plugin.Log.LogInfo("Joined mid-run: marked " + cleared + " player(s) as already in the " + Where(run.levelCurrent) + " so the loading screen can finish.");
    }
}

[HarmonyPatch]
internal static class LateJoinPatches
{
    /// <summary>
    /// The prefix and postfix bracket ChangeLevel. The postfix reads the restart flag that
    /// ChangeLevel sets.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
    static void ChangeLevelPrefix(RunManager __instance) => LateJoin.BeforeLevelChange(__instance);

    [HarmonyPostfix]
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
    static void ChangeLevelPostfix(RunManager __instance) => LateJoin.AfterLevelChange(__instance);

    /// <summary>
    /// Only the LoadLevel(string) overload is patched.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.LoadLevel), new System.Type[] { typeof(string) })]
    static void LoadLevelPrefix(string levelName) => LateJoin.BeforeLoad(levelName);

    /// <summary>
    /// Start is named by string; nameof can't reach it.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerAvatar), "Start")]
    static void PlayerAvatarStartPostfix(PlayerAvatar __instance) => LateJoin.OnPlayerAvatarStart(__instance);
}
