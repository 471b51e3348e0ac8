// Stand-in for Photon PUN 2 (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon), whose servers
// can't be reached here. The room lives in this process: other players are added to it by the
// example or a test, the buffered RPCs the server would keep are a list, and events raised for
// the others are kept in a list instead of being sent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public int Sender;
    }

    /// <summary>Everything arrives in the stand-in, so the options carry nothing.</summary>
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }

        public int ActorNumber { get; }
        public string NickName { get; }
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class Room
    {
        internal readonly Dictionary<int, Player> players = new Dictionary<int, Player>();
        internal Player masterClient;

        internal Room(int maxPlayers, bool isVisible)
        {
            MaxPlayers = maxPlayers;
            IsOpen = true;
            IsVisible = isVisible;
        }

        public int MaxPlayers { get; }
        public bool IsOpen { get; set; }
        public bool IsVisible { get; set; }
        public int PlayerCount => players.Count;

        public Player GetPlayer(int id) => players.TryGetValue(id, out Player player) ? player : null;

        /// <summary>Stand-in only: another player joins. A closed or full room turns them away (null).</summary>
        public Player AddPlayer(string nickName)
        {
            if (!IsOpen || PlayerCount >= MaxPlayers) return null;
            var player = new Player(players.Keys.Max() + 1, nickName);
            players[player.ActorNumber] = player;
            return player;
        }
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        /// <summary>An event arrives from the server.</summary>
        public void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        private static int lastViewId;
        public int ViewID = ++lastViewId;
        /// <summary>null for a scene object, which the master client controls.</summary>
        public Player Owner;
        public bool isRuntimeInstantiated;
        public bool PersistAcrossSceneReset { get; set; }
        public bool IsMine => Owner == null ? PhotonNetwork.IsMasterClient : Owner == PhotonNetwork.LocalPlayer;
    }

    public static class PhotonNetwork
    {
        /// <summary>Set once the server has confirmed that the room is closed.</summary>
        private static bool persistentObjectsRoomClosed;

        /// <summary>Stand-in only: the buffered RPCs the server keeps for players who join later.</summary>
        public static readonly List<(int viewId, string methodName, int sender)> BufferedRpcs = new List<(int, string, int)>();
        /// <summary>Stand-in only: the events raised in this room.</summary>
        public static readonly List<(byte code, object content, ReceiverGroup receivers)> SentEvents = new List<(byte, object, ReceiverGroup)>();

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Player LocalPlayer { get; } = new Player(1, "Host");
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && CurrentRoom.masterClient == LocalPlayer;
        public static IEnumerable<PhotonView> PhotonViewCollection => UnityEngine.Object.FindObjectsByType<PhotonView>(FindObjectsSortMode.None);

        /// <summary>Stand-in only: this player creates a room and becomes its master client.</summary>
        public static void CreateRoom(int maxPlayers, bool isVisible)
        {
            CurrentRoom = new Room(maxPlayers, isVisible) { masterClient = LocalPlayer };
            CurrentRoom.players[LocalPlayer.ActorNumber] = LocalPlayer;
            persistentObjectsRoomClosed = false;
        }

        public static void LeaveRoom()
        {
            CurrentRoom = null;
            BufferedRpcs.Clear();
            SentEvents.Clear();
        }

        public static bool SetMasterClient(Player masterClientPlayer)
        {
            CurrentRoom.masterClient = masterClientPlayer;
            return true;
        }

        /// <summary>The server confirms a close at once.</summary>
        public static bool SetRoomOpen(bool open)
        {
            CurrentRoom.IsOpen = open;
            persistentObjectsRoomClosed = !open;
            return true;
        }

        public static void RemoveBufferedRPCs(int viewId = 0, string methodName = null, int[] callersActorNumbers = null) =>
            BufferedRpcs.RemoveAll(rpc => (viewId == 0 || rpc.viewId == viewId) && (methodName == null || rpc.methodName == methodName)
                && (callersActorNumbers == null || callersActorNumbers.Contains(rpc.sender)));

        /// <summary>"Reload" reloads the game's current level.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadLevel(string levelName)
        {
            if (levelName == "Reload" && RunManager.instance != null) RunManager.instance.Reload();
        }

        /// <summary>A copy of the prefab of that name, with a view that this player owns.</summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0)
        {
            GameObject copy = UnityEngine.Object.Instantiate(GameObject.Find(prefabName), position, rotation);
            PhotonView view = copy.GetComponent<PhotonView>() ?? copy.AddComponent<PhotonView>();
            view.Owner = LocalPlayer;
            view.isRuntimeInstantiated = true;
            return copy;
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            SentEvents.Add((eventCode, eventContent, raiseEventOptions.Receivers));
            return true;
        }
    }
}
