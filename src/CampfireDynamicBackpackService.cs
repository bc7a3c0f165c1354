/*
 * Keeps the number of loose backpacks at each campfire equal to the room's player count, and runs
 * only on the Photon master client. Two Harmony postfixes feed it: one registers a campfire root
 * and its backpack spawn points, the other records the views a backpack spawner created. Both only
 * request a sync, and Tick runs that sync later, once the debounce delay has passed. A sync counts
 * the unclaimed backpacks near a campfire, spawns more until the count reaches the target, and can
 * destroy extras. All state lives in static fields: the per-root dictionary and the pending-sync
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Healing_Campfires
{
    internal static class CampfireDynamicBackpackService
    {
        /// <summary>
        /// Per-root record. RegisteredAt drives the recent-registration relevance window.
        /// SpawnPoints hold transforms with no duplicates, and TrackedViews hold the backpack views
        /// this service spawned or adopted while counting.
        /// </summary>
        private sealed class CampfireBackpackState
        {
            public GameObject Root;
            public float RegisteredAt;
            /// <summary>
            /// Starts at the fallback name. It is overwritten by each backpack spawner whose prefab
            /// can be read, so the last spawner read sets the name.
            /// </summary>
            public string PrefabName = FallbackPrefabName;
            public readonly List<Transform> SpawnPoints = new List<Transform>();
            public readonly List<PhotonView> TrackedViews = new List<PhotonView>();
        }

        /// <summary>
        /// Also used as the case-insensitive substring that marks spawner objects and items as
        /// backpacks.
        /// </summary>
        private const string FallbackPrefabName = "Backpack";
        /// <summary>
        /// Compared squared, so a player within 80 units (6400 squared) makes an older, unlit
        /// campfire relevant.
        /// </summary>
        private const float NearbyPlayerSyncDistance = 80f;
        /// <summary>
        /// A root registered or refreshed within the last 120 seconds is synced whether or not it
        /// is lit or has players nearby.
        /// </summary>
        private const float RecentRegisterWindowSeconds = 120f;
        /// <summary>
        /// ScatterMin and ScatterMax bound the ring radius around a spawn point where new backpacks
        /// land.
        /// </summary>
        private const float ScatterMin = 0.45f;
        private const float ScatterMax = 1.15f;
        /// <summary>
        /// Items farther than 14 units from the spawn center are neither adopted while counting nor
        /// destroyed as extras. Already tracked views are counted at any distance.
        /// </summary>
        private const float CountDistance = 14f;

        /// <summary>
        /// Keyed by the root GameObject's instance id. An entry is removed only when SyncCampfire
        /// finds its root destroyed.
        /// </summary>
        private static readonly Dictionary<int, CampfireBackpackState> StatesByRootId =
            new Dictionary<int, CampfireBackpackState>();

        /// <summary>
        /// Starting at -1 makes the first Tick log a change and request a sync of all campfires for
        /// any count other than -1.
        /// </summary>
        private static int _lastPlayerCount = -1;
        /// <summary>
        /// A negative value means no sync is pending; otherwise it is the Time.time at which Tick
        /// may run it.
        /// </summary>
        private static float _deferredSyncAt = -1f;
        private static string _deferredSyncReason = string.Empty;
        /// <summary>
        /// Zero means sync all relevant campfires; any other value is a single root id.
        /// </summary>
        private static int _deferredSyncRootId;

        /// <summary>
        /// Called from the MapHandler.SpawnCampfireItems postfix. If no backpack spawner is found,
        /// the state stays registered but no sync is requested.
        /// </summary>
        public static void OnCampfireItemsSpawned(GameObject campfireRoot)
        {
            if (!PhotonNetwork.IsMasterClient || campfireRoot == null)
            {
                return;
            }

            CampfireBackpackState state = RegisterOrUpdate(campfireRoot);
            // A scene-wide search within 40 units also catches backpack spawners that are not
            // children of the root.
            AttachNearbyBackpackSpawners(state, campfireRoot.transform.position, 40f);
            if (state.SpawnPoints.Count == 0)
            {
                return;
            }

            CampfireHealingMod.Log?.LogInfo(
                $"[Dynamic Backpacks] Registered '{campfireRoot.name}' with {state.SpawnPoints.Count} backpack spawn point(s), prefab='{state.PrefabName}'.");

            // Deferred so that vanilla spawns in the same burst are tracked before the count runs.
            RequestDeferredSync("campfire-items-spawned", campfireRoot.GetInstanceID());
        }

        /// <summary>
        /// Creates the state for a root or refreshes it. A refresh moves RegisteredAt to now, which
        /// restarts the 120 second window. Spawn points found earlier are kept, never removed; new
        /// backpack spawners among the children, inactive ones included, are added.
        /// </summary>
        private static CampfireBackpackState RegisterOrUpdate(GameObject campfireRoot)
        {
            int rootId = campfireRoot.GetInstanceID();
            if (!StatesByRootId.TryGetValue(rootId, out CampfireBackpackState state))
            {
                state = new CampfireBackpackState
                {
                    Root = campfireRoot,
                    RegisteredAt = Time.time
                };
                StatesByRootId[rootId] = state;
            }
            else
            {
                state.Root = campfireRoot;
                state.RegisteredAt = Time.time;
            }

            if (string.IsNullOrEmpty(state.PrefabName))
            {
                state.PrefabName = FallbackPrefabName;
            }

            SingleItemSpawner[] spawners = campfireRoot.GetComponentsInChildren<SingleItemSpawner>(true);
            for (int i = 0; i < spawners.Length; i++)
            {
                SingleItemSpawner spawner = spawners[i];
                if (!IsBackpackSpawner(spawner))
                {
                    continue;
                }

                EnsureSpawnPoint(state, spawner.transform);
                // Each matching child spawner may overwrite PrefabName, so the last readable one
                // wins.
                TryReadPrefabName(spawner.transform, state);
            }

            return state;
        }

        /// <summary>
        /// Searches every SingleItemSpawner in the scene, inactive ones included, and compares
        /// squared distances. A maxDistance of 40 becomes 1600, so a spawner 39 units away (1521)
        /// is attached.
        /// </summary>
        private static void AttachNearbyBackpackSpawners(CampfireBackpackState state, Vector3 center, float maxDistance)
        {
            if (state == null)
            {
                return;
            }

            float maxDistanceSqr = maxDistance * maxDistance;
            SingleItemSpawner[] spawners = UnityEngine.Object.FindObjectsByType<SingleItemSpawner>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);

            for (int i = 0; i < spawners.Length; i++)
            {
                SingleItemSpawner spawner = spawners[i];
                if (!IsBackpackSpawner(spawner))
                {
                    continue;
                }

                if ((spawner.transform.position - center).sqrMagnitude > maxDistanceSqr)
                {
                    continue;
                }

                EnsureSpawnPoint(state, spawner.transform);
                TryReadPrefabName(spawner.transform, state);
            }
        }

        /// <summary>
        /// Debounces sync requests. Each call pushes the run time to 0.75 s from now, so a burst of
        /// calls leads to one sync. A later call replaces the pending reason; a pending request for
        /// another root, or for all, makes it a sync of all. A root id of 0 means all relevant
        /// campfires.
        /// </summary>
        public static void RequestDeferredSync(string reason, int rootId = 0)
        {
            if (_deferredSyncAt >= 0f && _deferredSyncRootId != rootId)
            {
                rootId = 0;
            }

            // A null reason is logged as "sync".
            _deferredSyncReason = reason ?? "sync";
            _deferredSyncAt = Time.time + 0.75f;
            _deferredSyncRootId = rootId;
        }

        private static bool IsBackpackSpawner(SingleItemSpawner spawner)
        {
            // Matches on the spawner GameObject's name, not the prefab name. Any name containing
            // "backpack" in any case passes, for example "Backpack_Spawner".
            return spawner != null && IsBackpackObjectName(spawner.gameObject.name);
        }

        /// <summary>
        /// Duplicates are detected by Unity reference equality, so re-registering the same spawner
        /// leaves the list unchanged. Null inputs do nothing.
        /// </summary>
        private static void EnsureSpawnPoint(CampfireBackpackState state, Transform point)
        {
            if (state == null || point == null)
            {
                return;
            }

            for (int i = 0; i < state.SpawnPoints.Count; i++)
            {
                if (state.SpawnPoints[i] == point)
                {
                    return;
                }
            }

            state.SpawnPoints.Add(point);
        }

        /// <summary>
        /// Reads the spawner's own prefab first. Otherwise it searches every component on the
        /// transform for a public field named prefab of type GameObject and takes the first one
        /// with a non-empty name. If nothing is found, PrefabName keeps its current value.
        /// </summary>
        private static void TryReadPrefabName(Transform t, CampfireBackpackState state)
        {
            if (t == null || state == null)
            {
                return;
            }

            SingleItemSpawner spawner = t.GetComponent<SingleItemSpawner>();
            if (spawner != null && spawner.prefab != null && !string.IsNullOrEmpty(spawner.prefab.name))
            {
                state.PrefabName = spawner.prefab.name;
                return;
            }

            Component[] comps = t.GetComponents<Component>();
            for (int i = 0; i < comps.Length; i++)
            {
                Component comp = comps[i];
                if (comp == null)
                {
                    continue;
                }

                // The field is looked up by reflection, so components of unrelated types that
                // declare a prefab GameObject field also qualify.
                FieldInfo field = comp.GetType().GetField("prefab");
                if (field == null || field.FieldType != typeof(GameObject))
                {
                    continue;
                }

                GameObject prefab = field.GetValue(comp) as GameObject;
                if (prefab != null && !string.IsNullOrEmpty(prefab.name))
                {
                    state.PrefabName = prefab.name;
                    return;
                }
            }
        }

        /// <summary>
        /// Called from the SingleItemSpawner.TrySpawnItems postfix with the views it returned.
        /// Ignored off the master client, for null or empty lists, and for spawners whose names do
        /// not match. If no campfire is found, the spawner's own GameObject becomes the root and is
        /// keyed by its own instance id.
        /// </summary>
        public static void TrackVanillaSpawnedViews(SingleItemSpawner spawner, List<PhotonView> views)
        {
            if (!PhotonNetwork.IsMasterClient || spawner == null || views == null || views.Count == 0)
            {
                return;
            }

            if (!IsBackpackSpawner(spawner))
            {
                return;
            }

            GameObject campfireRoot = FindNearestCampfireRoot(spawner.transform, 40f);
            if (campfireRoot == null)
            {
                campfireRoot = spawner.gameObject;
            }

            CampfireBackpackState state = RegisterOrUpdate(campfireRoot);
            EnsureSpawnPoint(state, spawner.transform);
            // Unlike TryReadPrefabName, this reads only the spawner's prefab field, with no
            // reflection fallback.
            if (spawner.prefab != null && !string.IsNullOrEmpty(spawner.prefab.name))
            {
                state.PrefabName = spawner.prefab.name;
            }

            for (int i = 0; i < views.Count; i++)
            {
                PhotonView view = views[i];
                if (view == null)
                {
                    continue;
                }

                // Duplicates are checked by ViewID, not reference, so a view reported twice is
                // tracked once. Destroyed entries are skipped during the comparison.
                bool exists = false;
                for (int j = 0; j < state.TrackedViews.Count; j++)
                {
                    if (state.TrackedViews[j] != null && state.TrackedViews[j].ViewID == view.ViewID)
                    {
                        exists = true;
                        break;
                    }
                }

                if (!exists)
                {
                    state.TrackedViews.Add(view);
                }
            }

            RequestDeferredSync("backpack-spawned", campfireRoot.GetInstanceID());
        }

        /// <summary>
        /// An ancestor that has a Campfire wins first, whatever its distance and even if it is a
        /// portable stove. Otherwise the nearest non-stove Campfire within maxDistance is chosen.
        /// With 40 units the limit is 1600 squared, so a fire 30 units away (900) beats one 35
        /// units away (1225). Because the comparison uses &lt;=, equal distances go to the later
        /// array entry. Returns null if none is in range.
        /// </summary>
        private static GameObject FindNearestCampfireRoot(Transform start, float maxDistance)
        {
            if (start == null)
            {
                return null;
            }

            Transform t = start;
            while (t != null)
            {
                if (t.GetComponent<Campfire>() != null)
                {
                    return t.gameObject;
                }

                t = t.parent;
            }

            Campfire[] campfires = UnityEngine.Object.FindObjectsByType<Campfire>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);
            Vector3 pos = start.position;
            float maxDistanceSqr = maxDistance * maxDistance;

            Campfire best = null;
            float bestDistance = maxDistanceSqr;
            for (int i = 0; i < campfires.Length; i++)
            {
                Campfire campfire = campfires[i];
                if (campfire == null || CampfireHealingMod.CampfireHelper.IsPortableStove(campfire))
                {
                    continue;
                }

                float d = (campfire.transform.position - pos).sqrMagnitude;
                if (d <= bestDistance)
                {
                    bestDistance = d;
                    best = campfire;
                }
            }

            return best != null ? best.gameObject : null;
        }

        /// <summary>
        /// Runs only as master, in a room, with the backpack setting on. A change in player count
        /// requests a sync of all campfires, which joins any pending request. The pending work runs
        /// only after its deadline: a request at t=10 is due at 10.75, so a Tick at 10.5 returns
        /// and one at 10.8 runs it.
        /// </summary>
        public static void Tick()
        {
            if (!PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
            {
                return;
            }

            if (!CampfireHealingMod.syncedDynamicBackpacks)
            {
                return;
            }

            int playerCount = CampfireDynamicMallowService.GetRoomPlayerCount();
            if (playerCount != _lastPlayerCount)
            {
                int old = _lastPlayerCount;
                _lastPlayerCount = playerCount;
                CampfireHealingMod.Log?.LogInfo($"[Dynamic Backpacks] Player count {old} -> {playerCount}. Target={playerCount}.");
                RequestDeferredSync("player-count-changed", 0);
            }

            if (_deferredSyncAt < 0f || Time.time < _deferredSyncAt)
            {
                return;
            }

            // The pending fields are cleared before the sync runs, so any request made during the
            // sync is kept as a new pending one.
            _deferredSyncAt = -1f;
            string reason = _deferredSyncReason;
            int rootId = _deferredSyncRootId;
            _deferredSyncReason = string.Empty;
            _deferredSyncRootId = 0;

            if (rootId != 0)
            {
                SyncOneCampfire(rootId, reason);
            }
            else
            {
                SyncRelevantCampfires(reason);
            }
        }

        /// <summary>
        /// Drops the request silently if the root was never registered. It also rechecks
        /// IsModActive, which Tick does not check.
        /// </summary>
        private static void SyncOneCampfire(int rootId, string reason)
        {
            if (!CampfireHealingMod.IsModActive || !CampfireHealingMod.syncedDynamicBackpacks)
            {
                return;
            }

            if (!StatesByRootId.ContainsKey(rootId))
            {
                return;
            }

            CampfireHealingMod.Log?.LogInfo($"[Dynamic Backpacks] Syncing 1 campfire ({reason}). players={CampfireDynamicMallowService.GetRoomPlayerCount()}.");
            SyncCampfire(rootId);
        }

        /// <summary>
        /// If nothing is registered, scans the scene first. The relevant ids are copied into a list
        /// before syncing because SyncCampfire can remove entries, and RegisterOrUpdate can add
        /// them, and either would break a foreach over the dictionary.
        /// </summary>
        private static void SyncRelevantCampfires(string reason)
        {
            if (!CampfireHealingMod.IsModActive || !CampfireHealingMod.syncedDynamicBackpacks)
            {
                return;
            }

            if (StatesByRootId.Count == 0)
            {
                DiscoverCampfires();
            }

            List<int> ids = new List<int>();
            foreach (KeyValuePair<int, CampfireBackpackState> kv in StatesByRootId)
            {
                if (IsRelevantForPlayerCountSync(kv.Value))
                {
                    ids.Add(kv.Key);
                }
            }

            CampfireHealingMod.Log?.LogInfo($"[Dynamic Backpacks] Syncing {ids.Count}/{StatesByRootId.Count} relevant campfire(s) ({reason}). players={CampfireDynamicMallowService.GetRoomPlayerCount()}, decrease={CampfireHealingMod.syncedBackpackDecrease}.");

            for (int i = 0; i < ids.Count; i++)
            {
                SyncCampfire(ids[i]);
            }
        }

        /// <summary>
        /// Runs the sync immediately, skipping the debounce and Tick's in-room check.
        /// </summary>
        public static void SyncAllCampfiresNow(string reason)
        {
            if (!PhotonNetwork.IsMasterClient || !CampfireHealingMod.syncedDynamicBackpacks)
            {
                return;
            }

            SyncRelevantCampfires(reason ?? "manual");
        }

        /// <summary>
        /// Drops the state when its root has been destroyed, and rescans children if there are no
        /// spawn points. It then spawns until the count reaches the target, and destroys extras if
        /// decrease is enabled. For example, with 4 players and 1 backpack present it tries 3
        /// spawns; with 6 present and decrease on it destroys 2.
        /// </summary>
        private static void SyncCampfire(int rootId)
        {
            if (!StatesByRootId.TryGetValue(rootId, out CampfireBackpackState state))
            {
                return;
            }

            if (state.Root == null)
            {
                StatesByRootId.Remove(rootId);
                return;
            }

            if (state.SpawnPoints.Count == 0)
            {
                RegisterOrUpdate(state.Root);
            }

            if (state.SpawnPoints.Count == 0)
            {
                return;
            }

            PruneTracked(state);

            int present = CountPresentBackpacks(state);
            // One backpack per player in the room.
            int target = CampfireDynamicMallowService.GetRoomPlayerCount();
            int spawned = 0;
            int destroyed = 0;

            while (present < target)
            {
                // A failed spawn ends the loop, so the count can stay below the target.
                if (!TrySpawnOne(state))
                {
                    break;
                }

                spawned++;
                // The count is taken again after each spawn. The new view is already tracked, and
                // the count may also adopt untracked backpacks nearby.
                present = CountPresentBackpacks(state);
            }

            present = CountPresentBackpacks(state);
            if (CampfireHealingMod.syncedBackpackDecrease)
            {
                while (present > target)
                {
                    if (!TryDestroyOneExtra(state))
                    {
                        break;
                    }

                    destroyed++;
                    // A destroyed backpack stays in the scene until the end of the frame, so a
                    // recount would find it again.
                    present--;
                }
            }

            CampfireHealingMod.Log?.LogInfo($"[Dynamic Backpacks] '{state.Root.name}': present~{present}, target={target}, spawned+{spawned}, destroyed-{destroyed}, tracked={state.TrackedViews.Count}, prefab='{state.PrefabName}'.");
        }

        /// <summary>
        /// Registers one state per nearest campfire root within 40 units, or per spawner when no
        /// campfire is found, for every backpack spawner in the scene.
        /// </summary>
        private static void DiscoverCampfires()
        {
            SingleItemSpawner[] spawners = UnityEngine.Object.FindObjectsByType<SingleItemSpawner>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);

            for (int i = 0; i < spawners.Length; i++)
            {
                SingleItemSpawner spawner = spawners[i];
                if (!IsBackpackSpawner(spawner))
                {
                    continue;
                }

                GameObject root = FindNearestCampfireRoot(spawner.transform, 40f) ?? spawner.gameObject;
                CampfireBackpackState state = RegisterOrUpdate(root);
                EnsureSpawnPoint(state, spawner.transform);
                TryReadPrefabName(spawner.transform, state);
            }
        }

        /// <summary>
        /// The root must be active in the hierarchy. After that, any one of these makes it
        /// relevant, checked from cheapest to dearest: a recent registration, a lit Campfire in its
        /// children that is not a portable stove, or a player within 80 units of the spawn center.
        /// </summary>
        private static bool IsRelevantForPlayerCountSync(CampfireBackpackState state)
        {
            if (state == null || state.Root == null || !state.Root.activeInHierarchy)
            {
                return false;
            }

            if ((Time.time - state.RegisteredAt) <= RecentRegisterWindowSeconds)
            {
                return true;
            }

            Campfire campfire = state.Root.GetComponentInChildren<Campfire>(true);
            if (campfire != null && campfire.Lit && !CampfireHealingMod.CampfireHelper.IsPortableStove(campfire))
            {
                return true;
            }

            Vector3 center = GetSpawnCenter(state);
            float nearbySqr = NearbyPlayerSyncDistance * NearbyPlayerSyncDistance;
            List<Character> players = PlayerHandler.GetAllPlayerCharacters();
            for (int i = 0; i < players.Count; i++)
            {
                Character player = players[i];
                if (player == null)
                {
                    continue;
                }

                if ((player.Center - center).sqrMagnitude <= nearbySqr)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Averages the live spawn points; points at (0,0,0) and (2,0,4) give (1,0,2). Without live
        /// points it falls back to the child Campfire's Center(), then the root position, then the
        /// origin.
        /// </summary>
        private static Vector3 GetSpawnCenter(CampfireBackpackState state)
        {
            Vector3 sum = Vector3.zero;
            int count = 0;
            for (int i = 0; i < state.SpawnPoints.Count; i++)
            {
                if (state.SpawnPoints[i] == null)
                {
                    continue;
                }

                sum += state.SpawnPoints[i].position;
                count++;
            }

            if (count > 0)
            {
                return sum / count;
            }

            Campfire campfire = state.Root != null ? state.Root.GetComponentInChildren<Campfire>(true) : null;
            if (campfire != null)
            {
                return campfire.Center();
            }

            return state.Root != null ? state.Root.transform.position : Vector3.zero;
        }

        private static bool IsBackpackObjectName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            return name.IndexOf(FallbackPrefabName, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Iterates backward so that RemoveAt does not skip the entry that shifts into the freed
        /// index.
        /// </summary>
        private static void PruneTracked(CampfireBackpackState state)
        {
            for (int i = state.TrackedViews.Count - 1; i >= 0; i--)
            {
                if (state.TrackedViews[i] == null)
                {
                    state.TrackedViews.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Counts unclaimed tracked views first, then active backpack items in the scene within 14
        /// units that are unclaimed and not yet counted. Those items are adopted into TrackedViews,
        /// so counting changes the state. The HashSet of ViewIDs keeps any view from being counted
        /// twice.
        /// </summary>
        private static int CountPresentBackpacks(CampfireBackpackState state)
        {
            PruneTracked(state);

            HashSet<int> counted = new HashSet<int>();
            int count = 0;

            Vector3 center = GetSpawnCenter(state);
            for (int i = 0; i < state.TrackedViews.Count; i++)
            {
                PhotonView view = state.TrackedViews[i];
                if (view == null || !counted.Add(view.ViewID))
                {
                    continue;
                }

                if (!IsClaimedOrGone(view))
                {
                    count++;
                }
            }

            // FindObjectsInactive.Exclude means inactive backpacks are neither counted nor
            // adopted.
            Item[] items = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            for (int i = 0; i < items.Length; i++)
            {
                Item item = items[i];
                if (item == null || item.photonView == null || !MatchesBackpack(item))
                {
                    continue;
                }

                if (!counted.Add(item.photonView.ViewID))
                {
                    continue;
                }

                if (IsClaimedOrGone(item.photonView))
                {
                    continue;
                }

                if (Vector3.Distance(item.transform.position, center) > CountDistance)
                {
                    continue;
                }

                state.TrackedViews.Add(item.photonView);
                count++;
            }

            return count;
        }

        /// <summary>
        /// Picks spawn points in turn by tracked count: with 3 points and 4 tracked views it uses
        /// index 1. If that point was destroyed it uses the first point, and it fails if that one
        /// is gone too. Position and yaw are randomized, and any exception is logged and reported
        /// as a failure.
        /// </summary>
        private static bool TrySpawnOne(CampfireBackpackState state)
        {
            if (state.SpawnPoints.Count == 0)
            {
                return false;
            }

            int index = state.TrackedViews.Count % state.SpawnPoints.Count;
            Transform point = state.SpawnPoints[index] != null ? state.SpawnPoints[index] : state.SpawnPoints[0];
            if (point == null)
            {
                return false;
            }

            string prefabName = string.IsNullOrEmpty(state.PrefabName) ? FallbackPrefabName : state.PrefabName;
            Vector3 position = GetScatteredPosition(point.position);
            Quaternion rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);

            try
            {
                // A null result is logged as a warning and counts as a failed spawn.
                GameObject spawned = PhotonNetwork.InstantiateItemRoom(prefabName, position, rotation);
                if (spawned == null)
                {
                    CampfireHealingMod.Log?.LogWarning($"[Dynamic Backpacks] InstantiateItemRoom returned null for '{prefabName}'.");
                    return false;
                }

                PhotonView view = spawned.GetComponent<PhotonView>();
                // Without a PhotonView the object cannot be tracked, so false ends the spawn loop
                // in SyncCampfire.
                if (view == null)
                {
                    return false;
                }

                Item item = spawned.GetComponent<Item>();
                if (item != null)
                {
                    // AllBuffered sends the SetKinematicRPC call to every client, and players who
                    // join later also receive it, with true and the spawn pose.
                    view.RPC("SetKinematicRPC", RpcTarget.AllBuffered, true, spawned.transform.position, spawned.transform.rotation);
                }

                state.TrackedViews.Add(view);
                return true;
            }
            catch (Exception ex)
            {
                CampfireHealingMod.Log?.LogWarning($"[Dynamic Backpacks] Spawn failed for '{prefabName}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Walks the tracked views newest first and removes every entry it visits, so null or
        /// claimed views also leave the list. It destroys the first unclaimed one. If none
        /// qualifies, it destroys an unclaimed backpack item within 14 units of the spawn center,
        /// scanning the scene array from its end.
        /// </summary>
        private static bool TryDestroyOneExtra(CampfireBackpackState state)
        {
            for (int i = state.TrackedViews.Count - 1; i >= 0; i--)
            {
                PhotonView view = state.TrackedViews[i];
                state.TrackedViews.RemoveAt(i);

                if (view == null || IsClaimedOrGone(view))
                {
                    continue;
                }

                PhotonNetwork.Destroy(view);
                return true;
            }

            Vector3 center = GetSpawnCenter(state);
            Item[] items = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None);
            for (int i = items.Length - 1; i >= 0; i--)
            {
                Item item = items[i];
                if (item == null || item.photonView == null || !MatchesBackpack(item) || IsClaimedOrGone(item.photonView))
                {
                    continue;
                }

                if (Vector3.Distance(item.transform.position, center) > CountDistance)
                {
                    continue;
                }

                PhotonNetwork.Destroy(item.photonView);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Items of type Backpack always match. Otherwise the GameObject name or the item name must
        /// contain "backpack" in any case.
        /// </summary>
        private static bool MatchesBackpack(Item item)
        {
            if (item == null)
            {
                return false;
            }

            if (item is Backpack)
            {
                return true;
            }

            string objectName = item.gameObject != null ? item.gameObject.name : string.Empty;
            string itemName = item.name ?? string.Empty;

            return objectName.IndexOf(FallbackPrefabName, StringComparison.OrdinalIgnoreCase) >= 0
                   || itemName.IndexOf(FallbackPrefabName, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Anything without a view or Item, held by a character, or in the Held or InBackpack state
        /// counts as not present. Only backpacks left unclaimed in the world are counted or
        /// destroyed.
        /// </summary>
        private static bool IsClaimedOrGone(PhotonView view)
        {
            if (view == null)
            {
                return true;
            }

            Item item = view.GetComponent<Item>();
            if (item == null)
            {
                return true;
            }

            if (item.holderCharacter != null)
            {
                return true;
            }

            return item.itemState == ItemState.Held || item.itemState == ItemState.InBackpack;
        }

        /// <summary>
        /// Uses a uniform angle and a radius between 0.45 and 1.15, lifted 0.05 upward. Angle 0
        /// with radius 1 gives x+1 with z unchanged.
        /// </summary>
        private static Vector3 GetScatteredPosition(Vector3 basePosition)
        {
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            float distance = UnityEngine.Random.Range(ScatterMin, ScatterMax);
            return new Vector3(
                basePosition.x + Mathf.Cos(angle) * distance,
                basePosition.y + 0.05f,
                basePosition.z + Mathf.Sin(angle) * distance);
        }
    }

    /// <summary>
    /// Harmony passes campfireRoot by matching the name of the original method's parameter, so the
    /// parameter must keep that name.
    /// </summary>
    [HarmonyPatch(typeof(MapHandler), "SpawnCampfireItems")]
    static class MapHandlerSpawnCampfireItemsBackpackPatch
    {
        static void Postfix(GameObject campfireRoot)
        {
            CampfireDynamicBackpackService.OnCampfireItemsSpawned(campfireRoot);
        }
    }

    /// <summary>
    /// Harmony fills __instance with the spawner and __result with the list of views TrySpawnItems
    /// returned.
    /// </summary>
    [HarmonyPatch(typeof(SingleItemSpawner), "TrySpawnItems")]
    static class SingleItemSpawnerTrySpawnItemsBackpackPatch
    {
        static void Postfix(SingleItemSpawner __instance, List<PhotonView> __result)
        {
            CampfireDynamicBackpackService.TrackVanillaSpawnedViews(__instance, __result);
        }
    }
}
