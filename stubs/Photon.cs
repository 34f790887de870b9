// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon) and REPOLib's
// networked events (REPOLib.Modules). No network: the host joins or leaves a room of numbered players,
// sent events print as one line, and the host hands in events that arrive from other actors.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }
    public enum EventCaching { DoNotCache }

    public sealed class Player(int actorNumber, string nickName)
    {
        public int ActorNumber { get; } = actorNumber;
        public string NickName { get; } = nickName;
    }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
        public EventCaching CachingOption { get; set; }
    }
}

namespace ExitGames.Client.Photon
{
    public struct SendOptions
    {
        public bool Reliability { get; set; }
        public static readonly SendOptions SendReliable = new() { Reliability = true };
    }

    public sealed class EventData
    {
        public int Sender { get; set; }
        public object CustomData { get; set; }
    }
}

namespace Photon.Pun
{
    /// <summary>Offline (no room) until the host joins one; actor 1 is the master.</summary>
    public static class PhotonNetwork
    {
        static Player[] _players = [];

        public static bool InRoom => _players.Length > 0;
        public static bool IsMasterClient => InRoom && LocalPlayer == MasterClient;
        public static Player LocalPlayer { get; private set; }
        public static Player MasterClient => InRoom ? _players[0] : null;
        public static Player[] PlayerList => _players.ToArray();

        public static void JoinRoom(int playerCount, int localActor)
        {
            _players = Enumerable.Range(1, playerCount).Select(static actor => new Player(actor, "Jugador " + actor)).ToArray();
            LocalPlayer = _players[localActor - 1];
        }

        public static void LeaveRoom() => (_players, LocalPlayer) = ([], null);
    }

    public sealed class PhotonView : UnityEngine.MonoBehaviour
    {
        public int ViewID { get; set; }
        public int OwnerActorNr { get; set; }
    }
}

namespace REPOLib.Modules
{
    /// <summary>The last event registered under a name is the one that receives it.</summary>
    public sealed class NetworkedEvent
    {
        static readonly Dictionary<string, NetworkedEvent> Registered = new();
        readonly Action<EventData> _eventAction;

        public NetworkedEvent(string name, Action<EventData> eventAction)
        {
            Name = name;
            _eventAction = eventAction;
            Registered[name] = this;
        }

        public string Name { get; }

        /// <summary>Outside a room nothing is sent.</summary>
        public void RaiseEvent(object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!PhotonNetwork.InRoom) return;
            var receivers = raiseEventOptions.Receivers;
            var toSelf = receivers == ReceiverGroup.All || (receivers == ReceiverGroup.MasterClient && PhotonNetwork.IsMasterClient);
            if (receivers != ReceiverGroup.MasterClient || !PhotonNetwork.IsMasterClient)
                Console.WriteLine($"net → {Name} to {receivers}: {Format(eventContent)}");
            if (toSelf) _eventAction(new EventData { Sender = PhotonNetwork.LocalPlayer.ActorNumber, CustomData = eventContent });
        }

        /// <summary>The network's inbound side: an event from another actor.</summary>
        public static bool Receive(string name, int sender, object content)
        {
            if (!Registered.TryGetValue(name, out var networkedEvent)) return false;
            networkedEvent._eventAction(new EventData { Sender = sender, CustomData = content });
            return true;
        }

        static string Format(object value) => value switch
        {
            null => "null",
            IEnumerable items and not string => "[" + string.Join(", ", items.Cast<object>().Select(Format)) + "]",
            IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };
    }
}
