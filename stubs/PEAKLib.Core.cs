// Small working replacement for PEAKLib.Core's host-has-plugin check, written on the Photon
// stand-in: each player lists the GUIDs of the plugins it runs in its custom properties.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using Photon.Pun;

namespace PEAKLib.Core.Networking
{
    public static class Networking
    {
        /// <summary>The player property that holds the GUIDs of the plugins that player runs.</summary>
        public const string PluginsPropertyKey = "plugins";

        /// <summary>On joining a room and when its master changes, tells whether the master runs the plugin.</summary>
        public static void AddHostHasPluginListeners(string pluginGuid, Action onHostHasPlugin, Action onHostMissingPlugin)
        {
            void Check()
            {
                PhotonNetwork.LocalPlayer.CustomProperties[PluginsPropertyKey] = Chainloader.PluginInfos.Keys.ToArray();
                if (PhotonNetwork.CurrentRoom?.MasterClient?.CustomProperties[PluginsPropertyKey] is string[] plugins &&
                    plugins.Contains(pluginGuid))
                    onHostHasPlugin();
                else
                    onHostMissingPlugin();
            }

            PhotonNetwork.JoinedRoom += Check;
            PhotonNetwork.MasterClientSwitched += master => Check();
        }
    }
}
