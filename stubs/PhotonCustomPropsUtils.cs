// Small working replacement for PhotonCustomPropsUtils, written on the Photon stand-in: a plugin
// that is ready once loaded, and one manager per GUID for joined-room and room-property callbacks.
using System;
using System.Collections.Generic;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace PhotonCustomPropsUtils
{
    public enum RoomEventType
    {
        Changed
    }

    [BepInPlugin("com.snosz.photoncustompropsutils", "PhotonCustomPropsUtils", "1.0.0")]
    public class PhotonCustomPropsUtilsPlugin : BaseUnityPlugin
    {
        private static readonly Dictionary<string, PhotonScopedManager> Managers = new Dictionary<string, PhotonScopedManager>();

        public static bool IsReady { get; private set; }

        public static event Action OnReady;

        private void Awake()
        {
            IsReady = true;
            OnReady?.Invoke();
        }

        public static PhotonScopedManager GetManager(string guid)
        {
            if (!Managers.TryGetValue(guid, out PhotonScopedManager manager))
                Managers[guid] = manager = new PhotonScopedManager();
            return manager;
        }
    }

    public class PhotonScopedManager
    {
        public void RegisterOnJoinedRoom(Action<Player> callback)
        {
            PhotonNetwork.JoinedRoom += () => callback(PhotonNetwork.LocalPlayer);
        }

        /// <summary>The callback gets the new value whenever the room property changes, from this client or another.</summary>
        public void RegisterRoomProperty<T>(string key, RoomEventType eventType, Action<T> callback)
        {
            PhotonNetwork.RoomPropertiesUpdated += changed =>
            {
                if (changed[key] is T value)
                    callback(value);
            };
        }

        public void SetRoomProperty(string key, object value)
        {
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [key] = value });
        }
    }
}
