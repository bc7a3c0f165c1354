/*
 * Base class for xunit tests of the healing campfire plugin. The static constructor runs once: it
 * sends BepInEx settings to a new temporary folder, writes a settings file there, and loads the
 * props plugin and then the mod while capturing console output. Each test's constructor clears the
 * scene, resets network and static state and registers item prefabs again. Dispose leaves the room
 * and undoes every Set change. The helpers build rooms, players, fires, characters and spawners so
 * tests can arrange a scene in a few calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using PEAKLib.Core.Networking;
using Photon.Pun;
using Photon.Realtime;
using PhotonCustomPropsUtils;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using STATUSTYPE = CharacterAfflictions.STATUSTYPE;

// The plugin's state is static and it is loaded once, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Healing_Campfires.Tests
{
    /// <summary>
    /// Loads the plugin once as BepInEx does (a settings file edited before the start), and gives
    /// each test an empty scene outside any room with the settings it found.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        protected static readonly string ConfigFilePath;
        protected static readonly string LoadLog;
        protected static readonly CampfireHealingMod Plugin;
        private readonly List<Action> _restore = new List<Action>();

        static PluginTest()
        {
            // A fresh folder per run means the only settings file the plugin finds is the one
            // written just below.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "healing-campfires-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Paths.ConfigPath);
            ConfigFilePath = Path.Combine(Paths.ConfigPath, CampfireHealingMod.PluginGuid + ".cfg");
            // Written before loading, so the plugin reads MallowMultiplier 3 at startup instead of
            // creating a default file.
            File.WriteAllText(ConfigFilePath, "[Dynamic Mallows]\nMallowMultiplier = 3\n");

            // The console is redirected only while loading, so LoadLog holds exactly what loading
            // printed, and normal output resumes afterwards.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            // The props plugin is loaded first, so its Awake has already set IsReady and raised
            // OnReady before the mod's own loading starts.
            Chainloader.LoadPlugin<PhotonCustomPropsUtilsPlugin>();
            Plugin = Chainloader.LoadPlugin<CampfireHealingMod>();
            Console.SetOut(console);
            LoadLog = log.ToString();
        }

        protected PluginTest()
        {
            foreach (Transform t in Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // Objects carrying a BaseUnityPlugin are kept, so both loaded plugins survive
                // every test; only root objects are destroyed, and their children go with them.
                if (t != null && t.parent == null && t.GetComponent<BaseUnityPlugin>() == null)
                    Object.Destroy(t.gameObject);
            }

            PhotonNetwork.SentToOthers.Clear();
            Character.localCharacter = null;
            MapHandler.currentSegment = 0;
            // Prefab objects are roots without a plugin, so the loop above destroys them; they are
            // therefore built and registered again for every test, replacing the old dictionary
            // entries.
            Prefab<Item>("Marshmallow");
            Prefab<Item>("Glizzy");
            Prefab<Backpack>("Backpack");
            // Lets the heal interval and the near-fire grace of an earlier test run out.
            Frames(2f);
        }

        public void Dispose()
        {
            PhotonNetwork.LeaveRoom();
            // Resets authorization to solo so the next test does not start from a state left by
            // this one.
            CampfireModAuthorizationService.SetSoloAuthorized();
            // Set inserts at the front, so restores run newest first. With a default of 1, setting
            // 2 and then 5 restores 2 and then 1, ending at the original value.
            foreach (Action restore in _restore)
                restore();
        }

        /// <summary>Changes a setting as a user would, and puts it back after the test.</summary>
        protected void Set<T>(string section, string key, T value)
        {
            // Bind returns the existing entry when the key is already bound; in that case the
            // value argument is only a default and is ignored.
            ConfigEntry<T> entry = Plugin.Config.Bind(section, key, value);
            T old = entry.Value;
            _restore.Insert(0, () => entry.Value = old);
            entry.Value = value;
        }

        protected static void Frames(float seconds, float step = 0.1f)
        {
            // The step count is rounded: 2 seconds at 0.1 gives 20 steps, even if the float
            // division gives slightly more or less than 20.
            for (int i = 0; i < Math.Round(seconds / step); i++)
                PlayerLoop.Step(step);
        }

        protected static Vector3 At(float x, float z = 0f) => new Vector3(x, 0f, z);

        protected static Player Remote(int actorNumber, bool hasPlugin = false)
        {
            var player = new Player(actorNumber, "Player" + actorNumber);
            // Listing the mod's GUID under this key marks the remote player as having the plugin.
            if (hasPlugin)
                player.CustomProperties[Networking.PluginsPropertyKey] = new[] { CampfireHealingMod.PluginGuid };
            return player;
        }

        /// <summary>The local player hosts a room with these remote players.</summary>
        protected static void HostRoom(params Player[] remotes)
        {
            PhotonNetwork.JoinRoom();
            foreach (Player remote in remotes)
                PhotonNetwork.AddPlayer(remote);
        }

        /// <summary>Built inactive, so the radius is set before the fire's Awake, as a scene sets it.</summary>
        protected static Campfire Fire(Vector3 position, bool lit = false, string name = "Campfire", float radius = 10f)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.transform.position = position;
            go.AddComponent<PhotonView>();
            Campfire fire = go.AddComponent<Campfire>();
            fire.moraleBoostRadius = radius;
            go.SetActive(true);
            if (lit)
            {
                // Sets the started flag and then calls the light RPC directly on this client.
                fire.fireHasStarted = true;
                fire.Light_Rpc(false, 0f);
            }

            return fire;
        }

        protected static Character Scout(Player owner, Vector3 position, bool local = false)
        {
            var go = new GameObject(owner.NickName);
            go.transform.position = position;
            // The owner goes on the PhotonView, so the character counts as that player's.
            go.AddComponent<PhotonView>().Owner = owner;
            Character character = go.AddComponent<Character>();
            if (local)
                Character.localCharacter = character;
            return character;
        }

        protected static Character You(Vector3 position) => Scout(PhotonNetwork.LocalPlayer, position, true);

        protected static float Status(Character character, STATUSTYPE statusType)
        {
            return character.refs.afflictions.GetCurrentStatus(statusType);
        }

        /// <summary>A rest stop at the origin: the campfire on its root, food spawners and maybe a backpack spawner.</summary>
        protected static GameObject RestStop(int foodSpawners, bool backpackSpawner)
        {
            Campfire fire = Fire(Vector3.zero, name: "Campfire_Segment1");
            // Food spawner i stands at x = i, z = -2: 0, 1, 2 and so on along one row.
            for (int i = 0; i < foodSpawners; i++)
                Spawner(fire.gameObject, "CampfireFood_" + i, "Marshmallow", At(i, -2f));
            if (backpackSpawner)
                Spawner(fire.gameObject, "BackpackSpawner", "Backpack", At(-3f, 2f));
            return fire.gameObject;
        }

        /// <summary>Items whose name holds the text, near the origin.</summary>
        protected static Item[] Lying(string name)
        {
            // sqrMagnitude below 100 means within 10 units of the origin. An item at (6, 0, 8) has
            // exactly 100 and is left out.
            return Object.FindObjectsByType<Item>(FindObjectsSortMode.None)
                .Where(item => item.name.Contains(name) && item.transform.position.sqrMagnitude < 100f)
                .ToArray();
        }

        protected static SingleItemSpawner Spawner(GameObject root, string name, string prefabName, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.parent = root.transform;
            go.transform.position = position;
            SingleItemSpawner spawner = go.AddComponent<SingleItemSpawner>();
            // Only Marshmallow, Glizzy and Backpack are registered. Any other name throws when the
            // dictionary is indexed.
            spawner.prefab = Prefabs[prefabName];
            return spawner;
        }

        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        private static void Prefab<T>(string name) where T : Item
        {
            var prefab = new GameObject(name);
            prefab.AddComponent<T>();
            // The prefab is inactive, so it stays out of the scene's behaviour and only serves as
            // a template.
            prefab.SetActive(false);
            PhotonNetwork.RegisterItemPrefab(prefab);
            Prefabs[name] = prefab;
        }
    }
}
