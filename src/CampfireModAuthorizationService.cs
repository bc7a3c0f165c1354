/*
 * Decides whether campfire gameplay runs in a room and which config it uses. PEAKLib's
 * host-has-plugin listeners set the flag. When the host has the mod, the master applies its own
 * config and publishes it as a serialized room property, and clients apply that snapshot. When the
 * host lacks the mod, gameplay is disabled and the local config is restored. Room property updates
 * that arrive before the host is confirmed are buffered until confirmation, and outside a room the
 * mod runs solo on local config.
 */
using PEAKLib.Core.Networking;
using PhotonCustomPropsUtils;
using Photon.Pun;
using UnityEngine;

namespace Healing_Campfires;

/// <summary>
/// Gates campfire gameplay on the host having the mod.
/// Gameplay uses the host's shared config snapshot.
/// </summary>
internal static class CampfireModAuthorizationService
{
    /// <summary>
    /// Host and clients must use the same key for the snapshot to be found.
    /// </summary>
    public const string RoomConfigPropertyKey = "healingCampfiresConfigV2";

    private static PhotonScopedManager? _photonManager;
    private static bool _photonManagerReady;
    /// <summary>
    /// This is true when solo or once the host is known to have the mod. It decides whether
    /// incoming snapshots apply at once or are buffered.
    /// </summary>
    private static bool _hostHasHealingCampfiresMod;
    /// <summary>
    /// Holds only the most recent snapshot that arrived before host confirmation.
    /// </summary>
    private static string? _pendingHostConfigPayload;

    public static bool IsGameplayEnabled { get; private set; }

    public static void Initialize()
    {
        Networking.AddHostHasPluginListeners(
            CampfireHealingMod.PluginGuid,
            OnHostHasHealingCampfiresMod,
            OnHostMissingHealingCampfiresMod);

        // The manager may not exist yet, in which case setup runs from OnReady. The guard in
        // SetupPhotonManager stops a second setup.
        if (PhotonCustomPropsUtilsPlugin.IsReady)
            SetupPhotonManager();
        else
            PhotonCustomPropsUtilsPlugin.OnReady += SetupPhotonManager;

        if (!PhotonNetwork.InRoom)
            SetSoloAuthorized();
    }

    private static void OnHostHasHealingCampfiresMod()
    {
        // Callbacks outside a room are ignored, so solo authorization is not overwritten.
        if (!PhotonNetwork.InRoom)
            return;

        _hostHasHealingCampfiresMod = true;
        IsGameplayEnabled = true;

        if (PhotonNetwork.IsMasterClient)
        {
            CampfireConfigSyncService.ApplyLocalAuthoritativeConfig();
            PublishHostConfigIfMaster();
        }
        else if (!string.IsNullOrEmpty(_pendingHostConfigPayload))
        {
            CampfireConfigSyncService.ApplyRemoteSnapshot(_pendingHostConfigPayload);
            _pendingHostConfigPayload = null;
        }
    }

    private static void OnHostMissingHealingCampfiresMod()
    {
        if (!PhotonNetwork.InRoom)
            return;

        _hostHasHealingCampfiresMod = false;
        IsGameplayEnabled = false;
        _pendingHostConfigPayload = null;
        // Remote host values are cleared and the local config is reapplied.
        CampfireConfigSyncService.ClearRemoteHostConfig();
        CampfireConfigSyncService.ApplyLocalAuthoritativeConfig();
    }

    private static void SetupPhotonManager()
    {
        if (_photonManagerReady)
            return;

        _photonManagerReady = true;
        _photonManager = PhotonCustomPropsUtilsPlugin.GetManager(CampfireHealingMod.PluginGuid);

        // On joining a room, a master whose host status is already confirmed republishes its
        // config.
        _photonManager.RegisterOnJoinedRoom(player =>
        {
            if (!PhotonNetwork.InRoom)
                return;

            if (PhotonNetwork.IsMasterClient && _hostHasHealingCampfiresMod)
            {
                CampfireConfigSyncService.ApplyLocalAuthoritativeConfig();
                PublishHostConfigIfMaster();
            }
        });

        _photonManager.RegisterRoomProperty<string>(RoomConfigPropertyKey, RoomEventType.Changed, value =>
        {
            // The master ignores its own property, and empty payloads are ignored.
            if (PhotonNetwork.IsMasterClient || string.IsNullOrEmpty(value))
                return;

            if (!_hostHasHealingCampfiresMod)
            {
                _pendingHostConfigPayload = value;
                return;
            }

            CampfireConfigSyncService.ApplyRemoteSnapshot(value);
        });
    }

    public static void SetSoloAuthorized()
    {
        _hostHasHealingCampfiresMod = true;
        IsGameplayEnabled = true;
        CampfireConfigSyncService.ApplyLocalAuthoritativeConfig();
    }

    private static void PublishHostConfigIfMaster()
    {
        if (_photonManager == null || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient ||
            CampfireHealingMod.Instance == null)
            return;

        var snapshot = CampfireHealingMod.Instance.BuildSnapshot();
        var payload = CampfireConfigSyncService.Serialize(snapshot);
        _photonManager.SetRoomProperty(RoomConfigPropertyKey, payload);
    }

    /// <summary>
    /// Outside a room, a config change applies at once. In a room, only an enabled master applies
    /// and republishes it, so clients keep following the host's snapshot.
    /// </summary>
    public static void OnHostConfigChangedLocally()
    {
        if (!PhotonNetwork.InRoom)
        {
            CampfireConfigSyncService.ApplyLocalAuthoritativeConfig();
            return;
        }

        if (!IsGameplayEnabled || !PhotonNetwork.IsMasterClient)
            return;

        CampfireConfigSyncService.ApplyLocalAuthoritativeConfig();
        PublishHostConfigIfMaster();
    }
}
