/*
 * Exposes private game fields and one property setter through static handles that are resolved
 * once, when the class is first initialized. Each resolver turns a failed lookup into a logged
 * error and a null handle. Each accessor then checks both its argument and its handle and returns
 * a fixed fallback instead of touching the game. The Can* properties let callers check first
 * whether a write will actually happen.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Steamworks.Data;
using UnityEngine;

namespace LobbyPlus;

// Typed read/write access to private game state we use (through Harmony FieldRefs and reflection).
// Every entry resolves once and logs a clear error instead of throwing if the game was updated.
internal static class GameAccess
{
    static readonly AccessTools.FieldRef<SteamLobbyManager, Lobby> currentLobby =
        Ref<SteamLobbyManager, Lobby>("currentLobby");
    static readonly AccessTools.FieldRef<GameManager, bool> connectRandom =
        Ref<GameManager, bool>("connectRandom");
    static readonly AccessTools.FieldRef<RunManager, bool> restarting =
        Ref<RunManager, bool>("restarting");
    static readonly AccessTools.FieldRef<RunManager, Level> debugLevel =
        Ref<RunManager, Level>("debugLevel");
    static readonly AccessTools.FieldRef<RunManager, RunManagerPUN> runManagerPun =
        Ref<RunManager, RunManagerPUN>("runManagerPUN");
    static readonly AccessTools.FieldRef<RunManagerPUN, PhotonView> runManagerPunView =
        Ref<RunManagerPUN, PhotonView>("photonView");
    static readonly AccessTools.FieldRef<PlayerAvatar, bool> avatarSpawned =
        Ref<PlayerAvatar, bool>("spawned");
    static readonly AccessTools.FieldRef<PlayerAvatar, bool> avatarLevelAnimationCompleted =
        Ref<PlayerAvatar, bool>("levelAnimationCompleted");
    static readonly AccessTools.FieldRef<PlayerAvatar, bool> avatarOutroDone =
        Ref<PlayerAvatar, bool>("outroDone");
    static readonly AccessTools.FieldRef<LoadingUI, bool> uiLevelAnimationCompleted =
        Ref<LoadingUI, bool>("levelAnimationCompleted");
    static readonly AccessTools.FieldRef<PlayerAvatar, PlayerDeathHead> avatarDeathHead =
        Ref<PlayerAvatar, PlayerDeathHead>("playerDeathHead");
    static readonly AccessTools.FieldRef<PlayerAvatar, PlayerTumble> avatarTumble =
        Ref<PlayerAvatar, PlayerTumble>("tumble");
    static readonly AccessTools.FieldRef<AssetManager, Vector3> physDisabledPosition =
        Ref<AssetManager, Vector3>("physDisabledPosition");
    /// <summary>
    /// This is a static field on PhotonNetwork, so RoomCloseConfirmed reads it with a null
    /// instance.
    /// </summary>
    static readonly FieldInfo roomCloseConfirmed =
        Field(typeof(PhotonNetwork), "persistentObjectsRoomClosed");
    /// <summary>
    /// Setter of PhotonView.PersistAcrossSceneReset, called through reflection in SetPersistent.
    /// </summary>
    static readonly MethodInfo persistSetter = Setter(typeof(PhotonView), "PersistAcrossSceneReset");

    static AccessTools.FieldRef<T, F> Ref<T, F>(string name) where T : class
    {
        // FieldRefAccess throws when the field is missing or its type doesn't match. Catching here
        // keeps one bad lookup from failing the whole static initializer, which would make every
        // accessor in the class unusable.
        try { return AccessTools.FieldRefAccess<T, F>(name); }
        catch (Exception e)
        {
            Plugin.Log.LogError("Couldn't find " + typeof(T).Name + "." + name +
                " (game update?). The feature that needs it is turned off. " + e.Message);
            return null;
        }
    }

    static FieldInfo Field(Type type, string name)
    {
        // AccessTools.Field returns null instead of throwing when nothing matches, so a null check
        // replaces the try/catch used in Ref.
        var info = AccessTools.Field(type, name);
        if (info == null)
            Plugin.Log.LogError("Couldn't find " + type.Name + "." + name + " (game update?). Late join will stay closed.");
        return info;
    }

    /// <summary>
    /// Callers check this before GiveHeadAndTumble-style work, because the getters below return
    /// null both for "no head yet" and for "field not found".
    /// </summary>
    internal static bool CanCheckHeadAndTumble => avatarDeathHead != null && avatarTumble != null;

    /// <summary>
    /// Each getter/setter pair reads null or does nothing when either the avatar or the handle is
    /// missing.
    /// </summary>
    internal static PlayerDeathHead DeathHead(PlayerAvatar avatar) =>
        avatar != null && avatarDeathHead != null ? avatarDeathHead(avatar) : null;
    internal static void SetDeathHead(PlayerAvatar avatar, PlayerDeathHead head)
    { if (avatar != null && avatarDeathHead != null) avatarDeathHead(avatar) = head; }
    internal static PlayerTumble Tumble(PlayerAvatar avatar) =>
        avatar != null && avatarTumble != null ? avatarTumble(avatar) : null;
    internal static void SetTumble(PlayerAvatar avatar, PlayerTumble tumble)
    { if (avatar != null && avatarTumble != null) avatarTumble(avatar) = tumble; }
    internal static Vector3 ParkingSpot()
    {
        var assetManager = AssetManager.instance;
        // When either AssetManager or its field is unavailable, a fixed point is returned so
        // instantiation still has a position.
        return assetManager != null && physDisabledPosition != null ? physDisabledPosition(assetManager) : new Vector3(0f, 3000f, 0f);
    }

    static MethodInfo Setter(Type type, string property)
    {
        var info = AccessTools.PropertySetter(type, property);
        if (info == null)
            Plugin.Log.LogError("Couldn't find " + type.Name + "." + property + " (game update?). Late joiners may get stuck loading.");
        return info;
    }
    internal static bool CanSetPersistent => persistSetter != null;
    /// <summary>
    /// Each call allocates an argument array and boxes the bool for the reflection invoke.
    /// </summary>
    internal static void SetPersistent(PhotonView view, bool persistent)
    { if (view != null && persistSetter != null) persistSetter.Invoke(view, new object[] { persistent }); }

    /// <summary>
    /// Returns the default Lobby struct when the manager or field is unavailable.
    /// </summary>
    internal static Lobby CurrentLobby(SteamLobbyManager manager) =>
        manager != null && currentLobby != null ? currentLobby(manager) : default;

    internal static bool IsPublicSession(GameManager manager) =>
        manager != null && connectRandom != null && connectRandom(manager);

    internal static bool IsRestarting(RunManager manager) =>
        manager != null && restarting != null && restarting(manager);

    /// <summary>
    /// The result tells the caller whether the write happened, so it resets the field only when it
    /// actually set it.
    /// </summary>
    internal static bool SetDebugLevel(RunManager manager, Level level)
    {
        if (manager == null || debugLevel == null) return false;
        debugLevel(manager) = level;
        return true;
    }

    internal static PhotonView RunManagerView(RunManager manager)
    {
        if (manager == null || runManagerPun == null || runManagerPunView == null) return null;
        var helper = runManagerPun(manager);
        return helper != null ? runManagerPunView(helper) : null;
    }

    /// <summary>
    /// The default is the reverse of the other checks: a null avatar or a missing field counts as
    /// spawned, so callers skip placing the player rather than spawn them twice.
    /// </summary>
    internal static bool IsSpawned(PlayerAvatar avatar) =>
        avatar == null || avatarSpawned == null || avatarSpawned(avatar);

    internal static bool AvatarLevelAnimationDone(PlayerAvatar avatar) =>
        avatar != null && avatarLevelAnimationCompleted != null && avatarLevelAnimationCompleted(avatar);

    // Marks one avatar as done with the level-load animation. Returns true if it was pending.
    internal static bool MarkAvatarLevelAnimationDone(PlayerAvatar avatar)
    {
        // An already-true flag also returns false. So on the same avatar, the first call flips
        // false to true and returns true, and a second call returns false, which lets callers
        // count only real changes.
        if (avatar == null || avatarLevelAnimationCompleted == null || avatarLevelAnimationCompleted(avatar)) return false;
        avatarLevelAnimationCompleted(avatar) = true;
        return true;
    }

    internal static bool CanMarkOutroDone => avatarOutroDone != null;

    // Lets a player skip its exit animation so a level change doesn't wait on them.
    internal static bool MarkOutroDone(PlayerAvatar avatar)
    {
        // Same pattern as MarkAvatarLevelAnimationDone. LateJoin logs a skip only once per player,
        // because a repeat call returns false.
        if (avatar == null || avatarOutroDone == null || avatarOutroDone(avatar)) return false;
        avatarOutroDone(avatar) = true;
        return true;
    }

    /// <summary>
    /// As with IsSpawned, an unknown state counts as done, so the joiner-side stuck check never
    /// fires without the field.
    /// </summary>
    internal static bool LoadingScreenDone(LoadingUI ui) =>
        ui == null || uiLevelAnimationCompleted == null || uiLevelAnimationCompleted(ui);

    // PhotonNetwork.persistentObjectsRoomClosed. null means we can't check (field not found).
    internal static bool? RoomCloseConfirmed =>
        roomCloseConfirmed == null ? null : (bool)roomCloseConfirmed.GetValue(null);
}
