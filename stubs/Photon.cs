// Stand-in for Photon PUN, the game's network: one room inside this process and no server. The host program
// joins the room, lets players enter, switches the master and hands in events; what is sent is recorded in
// PhotonNetwork.Sent for it to read.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }

    public struct SendOptions
    {
        public bool Reliability;
    }

    public class EventData
    {
        public byte Code;
        public object? CustomData;
        public int Sender;
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[]? TargetActors;
    }

    public class Player
    {
        private readonly Room room;

        internal Player(Room room, int actorNumber)
        {
            this.room = room;
            ActorNumber = actorNumber;
        }

        public int ActorNumber { get; }
        public bool IsLocal => room.LocalActor == ActorNumber;
        public bool IsMasterClient => room.MasterClientId == ActorNumber;
    }

    public class Room
    {
        internal readonly List<Player> players = new();
        internal int LocalActor;
        public int MasterClientId { get; internal set; }

        public Player? GetPlayer(int actorNumber) => players.FirstOrDefault(p => p.ActorNumber == actorNumber);
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        private static readonly List<object> targets = new();

        /// <summary>Each event raised, in order, for the host program to read.</summary>
        public static readonly List<(byte Code, object Content, RaiseEventOptions Options)> Sent = new();

        public static Room? CurrentRoom { get; private set; }
        public static bool IsConnectedAndReady => true;
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => CurrentRoom?.GetPlayer(CurrentRoom.LocalActor)?.IsMasterClient ?? false;

        public static void AddCallbackTarget(object target) => targets.Add(target);

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            Sent.Add((eventCode, eventContent, raiseEventOptions));
            return true;
        }

        /// <summary>Host side: the local player joins a new room whose master is <paramref name="masterActor"/>.</summary>
        public static void JoinRoom(int localActor, int masterActor)
        {
            CurrentRoom = new Room { LocalActor = localActor, MasterClientId = masterActor };
            CurrentRoom.players.Add(new Player(CurrentRoom, localActor));
            if (masterActor != localActor) CurrentRoom.players.Add(new Player(CurrentRoom, masterActor));
        }

        public static void LeaveRoom() => CurrentRoom = null;

        /// <summary>Host side: another player enters the room.</summary>
        public static void PlayerEnters(int actorNumber)
        {
            var player = new Player(CurrentRoom!, actorNumber);
            CurrentRoom!.players.Add(player);
            foreach (var target in targets.OfType<IInRoomCallbacks>()) target.OnPlayerEnteredRoom(player);
        }

        /// <summary>Host side: the room's master becomes <paramref name="actorNumber"/>.</summary>
        public static void SwitchMaster(int actorNumber)
        {
            CurrentRoom!.MasterClientId = actorNumber;
            foreach (var target in targets.OfType<IInRoomCallbacks>()) target.OnMasterClientSwitched(CurrentRoom.GetPlayer(actorNumber)!);
        }

        /// <summary>Host side: an event arrives from the player <paramref name="sender"/>.</summary>
        public static void Receive(byte code, object content, int sender)
        {
            var photonEvent = new EventData { Code = code, CustomData = content, Sender = sender };
            foreach (var target in targets.OfType<IOnEventCallback>()) target.OnEvent(photonEvent);
        }
    }
}
