// Stand-in for Steam (Steamworks, the C# wrapper around the Steam client), which can't run here:
// the signed-in user and lobbies. A lobby's owner, member limit and lock state live in this
// process, so what one caller sets, the next one reads back.
using System.Collections.Generic;
using Steamworks.Data;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
        public bool IsValid => Value != 0;
    }

    public static class SteamClient
    {
        public static bool IsValid { get; private set; }
        public static SteamId SteamId { get; private set; }

        /// <summary>Signs in the local user.</summary>
        public static void Init(uint appid)
        {
            IsValid = true;
            SteamId = new SteamId { Value = 76561190000000001 };
        }
    }

    public static class SteamMatchmaking
    {
        internal sealed class LobbyState
        {
            public SteamId Owner;
            public int MaxMembers;
            public bool Joinable = true;
        }

        internal static readonly Dictionary<ulong, LobbyState> lobbies = new Dictionary<ulong, LobbyState>();

        /// <summary>Stand-in only: a lobby that the local user owns, made at once.</summary>
        public static Lobby CreateLobby(int maxMembers)
        {
            var id = new SteamId { Value = 109775240000000000UL + (ulong)lobbies.Count + 1 };
            lobbies[id.Value] = new LobbyState { Owner = SteamClient.SteamId, MaxMembers = maxMembers };
            return new Lobby { Id = id };
        }
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        public SteamId Id { get; internal set; }

        private SteamMatchmaking.LobbyState State =>
            SteamMatchmaking.lobbies.TryGetValue(Id.Value, out var state) ? state : new SteamMatchmaking.LobbyState();

        /// <summary>Only the owner's change is kept.</summary>
        public int MaxMembers
        {
            get => State.MaxMembers;
            set { if (IsOwnedBy(SteamClient.SteamId)) State.MaxMembers = value; }
        }

        public bool IsOwnedBy(SteamId steamId) => Id.IsValid && State.Owner.Value == steamId.Value;

        public bool SetJoinable(bool joinable)
        {
            if (!IsOwnedBy(SteamClient.SteamId)) return false;
            State.Joinable = joinable;
            return true;
        }

        /// <summary>Stand-in only: whether the lobby lets people join.</summary>
        public bool Joinable => State.Joinable;
    }
}
