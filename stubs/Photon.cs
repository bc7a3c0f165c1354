// Stand-in for Photon (PUN and its realtime client), with no cloud server: this process is the
// local client of at most one room, and the host plays the other players and the network by adding
// and removing remote players, switching the master and handing in their events and properties.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>A missing key reads as null.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }
    }

    public class EventData
    {
        public byte Code;
        public object CustomData;
    }

    /// <summary>Everything is delivered at once here, so the options change nothing.</summary>
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup
    {
        Others,
        All,
        MasterClient
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class Player
    {
        public Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }

        public int ActorNumber { get; }
        public string NickName { get; }
        public Hashtable CustomProperties { get; } = new Hashtable();
    }

    public class Room
    {
        internal readonly List<Player> Players = new List<Player>();

        public int PlayerCount => Players.Count;
        public Player MasterClient { get; internal set; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>Stores the properties and, as Photon echoes them to every client, tells this one.</summary>
        public void SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (KeyValuePair<object, object> pair in propertiesToSet)
                CustomProperties[pair.Key] = pair.Value;
            Photon.Pun.PhotonNetwork.OnRoomPropertiesUpdated(propertiesToSet);
        }
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        /// <summary>Where an event reaches this client, from itself or handed in for a remote player.</summary>
        public void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        AllBuffered
    }

    public static class PhotonNetwork
    {
        private static readonly Dictionary<string, GameObject> ItemPrefabs = new Dictionary<string, GameObject>();

        public static Player LocalPlayer { get; } = new Player(1, "You");
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClient == LocalPlayer;
        public static Player[] PlayerList => InRoom ? CurrentRoom.Players.OrderBy(p => p.ActorNumber).ToArray() : Array.Empty<Player>();
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        /// <summary>Events this client sent that only other clients receive, in order.</summary>
        public static List<EventData> SentToOthers { get; } = new List<EventData>();

        public static event Action JoinedRoom;
        public static event Action<Player> MasterClientSwitched;
        public static event Action<Hashtable> RoomPropertiesUpdated;

        internal static void OnRoomPropertiesUpdated(Hashtable changed) => RoomPropertiesUpdated?.Invoke(changed);

        /// <summary>Joins a new room with these remote players; the first is its master, else the local player.</summary>
        public static void JoinRoom(params Player[] remotePlayers)
        {
            CurrentRoom = new Room { MasterClient = remotePlayers.FirstOrDefault() ?? LocalPlayer };
            CurrentRoom.Players.Add(LocalPlayer);
            CurrentRoom.Players.AddRange(remotePlayers);
            JoinedRoom?.Invoke();
        }

        public static void LeaveRoom() => CurrentRoom = null;

        public static void AddPlayer(Player player) => CurrentRoom.Players.Add(player);

        /// <summary>A leaving master hands the room to the remaining player with the lowest number.</summary>
        public static void RemovePlayer(Player player)
        {
            CurrentRoom.Players.Remove(player);
            if (CurrentRoom.MasterClient == player)
                SetMasterClient(PlayerList.First());
        }

        public static bool SetMasterClient(Player masterClientPlayer)
        {
            CurrentRoom.MasterClient = masterClientPlayer;
            MasterClientSwitched?.Invoke(masterClientPlayer);
            return true;
        }

        /// <summary>The game's item database: the prefab is found by its name.</summary>
        public static void RegisterItemPrefab(GameObject prefab) => ItemPrefabs[prefab.name] = prefab;

        /// <summary>A copy of the prefab's components with a new ViewID; null for an unknown prefab.</summary>
        public static GameObject InstantiateItemRoom(string prefabName, Vector3 position, Quaternion rotation)
        {
            if (!ItemPrefabs.TryGetValue(prefabName, out GameObject prefab))
            {
                Console.WriteLine($"[Error  :Photon] No item prefab named '{prefabName}'.");
                return null;
            }

            var item = new GameObject(prefab.name + "(Clone)");
            item.transform.position = position;
            item.transform.rotation = rotation;
            foreach (Component component in prefab.GetComponents<Component>().Where(c => !(c is Transform)))
                item.AddComponent(component.GetType());
            if (item.GetComponent<PhotonView>() == null)
                item.AddComponent<PhotonView>();
            return item;
        }

        public static void Destroy(PhotonView targetView) => UnityEngine.Object.Destroy(targetView.gameObject);

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            var photonEvent = new EventData { Code = eventCode, CustomData = eventContent };
            bool toSelf = raiseEventOptions.Receivers == ReceiverGroup.All ||
                          (raiseEventOptions.Receivers == ReceiverGroup.MasterClient && IsMasterClient);
            if (toSelf)
                NetworkingClient.OnEvent(photonEvent);
            else
                SentToOthers.Add(photonEvent);
            return true;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private static int _nextViewId = 1;

        public int ViewID { get; } = _nextViewId++;

        /// <summary>The owning player; null for a room object, which the master owns.</summary>
        public Player Owner { get; set; }

        public bool IsMine => !PhotonNetwork.InRoom ||
                              (Owner == null ? PhotonNetwork.IsMasterClient : Owner == PhotonNetwork.LocalPlayer);

        /// <summary>Both targets include this client, which runs the method at once.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (MonoBehaviour component in GetComponents<MonoBehaviour>())
            {
                MethodInfo method = component.GetType()
                    .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == parameters.Length);
                method?.Invoke(component, parameters);
            }
        }
    }
}
