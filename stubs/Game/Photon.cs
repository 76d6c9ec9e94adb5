// Stand-in for Photon (PUN and its realtime client), which no registry serves: the room state that the
// example or a test sets, and events. RaiseEvent hands an event back to this client when its receivers
// include the sender and keeps in Sent all that went to the others; Receive brings in another player's.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All }

    public class RaiseEventOptions { public ReceiverGroup Receivers; }

    public class Player
    {
        public int ActorNumber;
        public Player(int actorNumber) { ActorNumber = actorNumber; }
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        internal void Dispatch(EventData data) => EventReceived?.Invoke(data);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool InRoom;
        public static Player LocalPlayer = new Player(1);
        public static Player MasterClient;
        public static LoadBalancingClient NetworkingClient = new LoadBalancingClient();
        /// <summary>Stand-in only: every event raised here, with whom it went to.</summary>
        public static readonly List<(EventData data, ReceiverGroup receivers)> Sent = new List<(EventData, ReceiverGroup)>();

        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions options, SendOptions sendOptions)
        {
            Sent.Add((new EventData { Code = eventCode, Sender = LocalPlayer.ActorNumber, CustomData = eventContent }, options.Receivers));
            if (options.Receivers == ReceiverGroup.All) Receive(eventCode, eventContent, LocalPlayer.ActorNumber);
            return InRoom;
        }

        /// <summary>Stand-in only: an event from the player with this actor number reaches this client.</summary>
        public static void Receive(byte eventCode, object eventContent, int sender) =>
            NetworkingClient.Dispatch(new EventData { Code = eventCode, Sender = sender, CustomData = eventContent });
    }
}
