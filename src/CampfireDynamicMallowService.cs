/*
 * Keeps the number of food items around each campfire in step with the room's player count, and
 * acts only on the Photon master client. A fire is registered when its food spawns, when the
 * spawner override runs, or by a scene scan. Each state records the food spawn points, a prefab
 * name and the PhotonViews it has placed or found. Tick watches the player count and runs a
 * deferred sync 0.75 s after the latest request, for one fire or for all relevant ones. A sync
 * counts free items near the fire and spawns new ones on rings around the flames until the target
 * is met; when decrease is on, it also destroys surplus items.
 */
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Healing_Campfires;

internal static class CampfireDynamicMallowService
{
    /// <summary>
    /// Prefab names passed to PhotonNetwork.InstantiateItemRoom; marshmallow is also the retry
    /// prefab whenever a glizzy spawn fails.
    /// </summary>
    private const string MarshmallowPrefabName = "Marshmallow";
    private const string GlizzyPrefabName = "Glizzy";
    private const string FallbackPrefabName = "Marshmallow";
    /// <summary>
    /// Metres around a fire's spawn-point centre; a player inside this radius makes the fire
    /// relevant for a sync. It is compared squared, so 80 becomes 6400.
    /// </summary>
    private const float NearbyPlayerSyncDistance = 80f;
    /// <summary>
    /// A fire registered or refreshed within this many seconds is synced even when it is unlit and
    /// no player is near.
    /// </summary>
    private const float RecentRegisterWindowSeconds = 120f;
    // Костёр — круг, не спираль. Внутренний радиус даёт пустое место внутри огня.
    // Новые кольца идут только при переполнении на одном кольце.
    private const float CircleInnerRadius = 1.2f;
    /// <summary>
    /// Each further ring lies 0.75 m farther out, and items on a ring are at least 0.7 m apart
    /// along its circumference.
    /// </summary>
    private const float CircleRingGap = 0.75f;
    private const float CircleMinSpacing = 0.7f;

    /// <summary>
    /// Per-fire state keyed by the root GameObject's instance ID; an entry whose root was destroyed
    /// is removed in SyncCampfire.
    /// </summary>
    private static readonly Dictionary<int, CampfireMallowState> StatesByRootId = new Dictionary<int, CampfireMallowState>();
    /// <summary>
    /// Starts at -1 so the first Tick always sees a change and queues an all-fires sync.
    /// </summary>
    private static int _lastPlayerCount = -1;
    /// <summary>
    /// Pending deferred sync: a time below 0 means nothing is queued, root ID 0 means every
    /// relevant fire, and the reason is only logged.
    /// </summary>
    private static int _deferredSyncRootId;
    private static float _deferredSyncAt = -1f;
    private static string _deferredSyncReason = string.Empty;

    /// <summary>
    /// Mutable per-fire record shared by registration, counting, spawning and destroying;
    /// TrackedViews can keep destroyed views until PruneTracked removes them.
    /// </summary>
    private sealed class CampfireMallowState
    {
        public GameObject Root;
        public float RegisteredAt;
        /// <summary>
        /// Learned from the fire's spawner and used to recognise existing items; which prefab is
        /// spawned is chosen by PickFoodPrefabName.
        /// </summary>
        public string PrefabName = MarshmallowPrefabName;
        public readonly List<Transform> SpawnPoints = new List<Transform>();
        public readonly List<PhotonView> TrackedViews = new List<PhotonView>();
        public float LastSyncedAt = -1f;
    }

    /// <summary>
    /// Uses the room's own count, floored at 1. Outside a room it falls back to the player list,
    /// and to 1 when that list is empty, so the target is never zero.
    /// </summary>
    public static int GetRoomPlayerCount()
    {
        if (PhotonNetwork.CurrentRoom != null)
            return Mathf.Max(1, PhotonNetwork.CurrentRoom.PlayerCount);

        if (PhotonNetwork.PlayerList != null && PhotonNetwork.PlayerList.Length > 0)
            return PhotonNetwork.PlayerList.Length;

        return 1;
    }

    /// <summary>
    /// Target is players × multiplier, with the multiplier floored at 1 and ignored when disabled;
    /// e.g. 3 players with multiplier 2 give 6, and with the multiplier off give 3.
    /// </summary>
    public static int GetTargetMallowCount()
    {
        int players = GetRoomPlayerCount();
        int mult = 1;

        if (CampfireHealingMod.syncedMallowMultiplierEnabled)
            mult = Mathf.Max(1, CampfireHealingMod.syncedMallowMultiplier);

        return players * mult;
    }

    /// <summary>Регистрация при спавне еды у костра.</summary>
    public static void OnCampfireItemsSpawned(GameObject campfireRoot)
    {
        if (!PhotonNetwork.IsMasterClient || campfireRoot == null)
            return;

        // Registering also refreshes RegisteredAt, so the fire stays relevant for the next 120 s.
        CampfireMallowState state = RegisterOrUpdate(campfireRoot);

        CampfireHealingMod.Log?.LogInfo(string.Format(
            "[Dynamic Mallows] Registered '{0}' with {1} food spawn point(s), prefab='{2}'.",
            campfireRoot.name,
            state.SpawnPoints.Count,
            state.PrefabName));

        // Passes this fire's ID so that, unless a request for another fire is pending, the
        // deferred sync touches only this fire.
        RequestDeferredSync("campfire-items-spawned", campfireRoot.GetInstanceID());
    }

    /// <summary>
    /// Patch entry: if dynamic mallows are on, spawn one campfire food item (glizzy by chance) on the ring around the fire.
    /// </summary>
    public static bool TrySpawnCampfireFoodWithGlizzyChance(SingleItemSpawner spawner, out List<PhotonView> result)
    {
        // False leaves the spawn to the caller; true means result holds what this method produced,
        // which may be an empty list.
        result = null;
        if (!PhotonNetwork.IsMasterClient || !CampfireHealingMod.IsModActive || !CampfireHealingMod.syncedDynamicMallows)
            return false;
        if (spawner == null)
            return false;

        if (!IsCampfireFoodSpawner(spawner))
            return false;

        // The tracker is found by type name and used through reflection, so it is optional:
        // without it no history check runs and the new view is not recorded there.
        Component spawnedTrackerComp = spawner.GetComponent("SpawnedItemTracker");
        if (spawnedTrackerComp != null)
        {
            PropertyInfo hasHistory = spawnedTrackerComp.GetType().GetProperty("HasSpawnHistory");
            if (hasHistory != null)
            {
                object historyResult = hasHistory.GetValue(spawnedTrackerComp);
                // A spawner that already has spawn history is handed back to the caller instead of
                // spawning again.
                if (historyResult is bool hasHistoryValue && hasHistoryValue)
                    return false;
            }
        }

        // When the current ascent is at or above the spawner's limit (-1 means no limit), the
        // request is consumed with an empty result and nothing spawns.
        if (spawner.belowAscentRequirement != -1 && Ascents.currentAscent >= spawner.belowAscentRequirement)
        {
            result = new List<PhotonView>();
            return true;
        }

        // Likewise nothing spawns when the room has fewer players than the spawner requires.
        if (spawner.playersInRoomRequirement > PhotonNetwork.PlayerList.Length)
        {
            result = new List<PhotonView>();
            return true;
        }

        // Without a campfire root there is no state, so the item takes the spawner's own pose,
        // raised 0.1 m.
        GameObject fireRoot = FindCampfireRoot(spawner.transform);
        CampfireMallowState state = fireRoot != null ? RegisterOrUpdate(fireRoot) : null;

        // The count of free items already at the fire becomes the slot index, so each new item
        // takes the next ring position; e.g. 4 present gives slot 4.
        int presentBefore = state != null ? CountPresentMallows(state) : 0;
        int target = GetTargetMallowCount();
        string prefabName = PickFoodPrefabName();

        Vector3 spawnPos = state != null
            ? GetCircleSpawnPosition(state, presentBefore, target)
            : spawner.transform.position + Vector3.up * 0.1f;
        Quaternion spawnRot = state != null
            ? GetOutwardSpawnRotation(state, spawnPos)
            : spawner.transform.rotation;

        PhotonView view = null;
        try
        {
            GameObject spawnedObject = PhotonNetwork.InstantiateItemRoom(prefabName, spawnPos, spawnRot);
            if (spawnedObject != null) view = spawnedObject.GetComponent<PhotonView>();
        }
        catch (Exception ex)
        {
            CampfireHealingMod.Log?.LogWarning(
                "[Dynamic Mallows] Vanilla-override spawn failed for '" + prefabName + "': " + ex.Message);
        }

        // A failed glizzy attempt is retried once as a marshmallow at the same pose; a failed
        // marshmallow is not retried.
        if (view == null && !string.Equals(prefabName, MarshmallowPrefabName, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                GameObject spawnedObject = PhotonNetwork.InstantiateItemRoom(MarshmallowPrefabName, spawnPos, spawnRot);
                if (spawnedObject != null) view = spawnedObject.GetComponent<PhotonView>();
            }
            catch (Exception ex)
            {
                CampfireHealingMod.Log?.LogWarning("[Dynamic Mallows] Marshmallow fallback failed: " + ex.Message);
            }
        }

        // Even when both attempts fail, true is returned with an empty list.
        if (view == null)
        {
            result = new List<PhotonView>();
            return true;
        }

        spawner.InitializePhysics(view);

        result = new List<PhotonView> { view };
        if (spawnedTrackerComp != null)
        {
            MethodInfo trackMethod = spawnedTrackerComp.GetType().GetMethod("TrackSpawnedItems");
            // Hands the one-item list to the tracker whose HasSpawnHistory is checked above.
            if (trackMethod != null) trackMethod.Invoke(spawnedTrackerComp, new object[] { result });
        }

        return true;
    }

    /// <summary>
    /// A spawner counts as campfire food when its own name contains CampfireFood, or when its
    /// parent's name contains Mallow and a campfire root lies above it.
    /// </summary>
    private static bool IsCampfireFoodSpawner(SingleItemSpawner spawner)
    {
        if (spawner == null) return false;
        if (IsCampfireFoodObjectName(spawner.gameObject.name)) return true;

        Transform p = spawner.transform.parent;
        if (p != null && p.name.IndexOf("Mallow", StringComparison.OrdinalIgnoreCase) >= 0)
            if (FindCampfireRoot(spawner.transform) != null) return true;

        return false;
    }

    /// <summary>
    /// Walks up from start, and every ancestor whose subtree holds a Campfire (inactive ones
    /// included) is a candidate. The first one whose name contains Campfire wins. Otherwise the
    /// outermost candidate is returned, because fallback is overwritten at each higher level.
    /// Returns null when no ancestor holds a Campfire.
    /// </summary>
    private static GameObject FindCampfireRoot(Transform start)
    {
        Transform p = start;
        GameObject fallback = null;
        while (p != null)
        {
            if (p.GetComponentInChildren<Campfire>(true) != null)
            {
                fallback = p.gameObject;
                if (p.name.IndexOf("Campfire", StringComparison.OrdinalIgnoreCase) >= 0)
                    return p.gameObject;
            }

            p = p.parent;
        }

        return fallback;
    }

    /// <summary>
    /// Counts free food at this fire. This covers tracked views that are not held or stowed, plus
    /// untracked matching items within 12 m of the spawn-point centre, which get adopted into
    /// TrackedViews. Each ViewID counts once.
    /// </summary>
    private static int CountPresentMallows(CampfireMallowState state)
    {
        PruneTracked(state);

        // Уникальные видимые маршмеллоу у костра (не удерживаемые игроком).
        var seen = new HashSet<int>();
        int count = 0;

        foreach (PhotonView v in state.TrackedViews)
        {
            if (v == null || !seen.Add(v.ViewID)) continue;
            if (IsHeldOrGone(v)) continue;
            count++;
        }

        // Неотслеженные маршмеллоу: берём только в радиусе 12 м от костра.
        string prefab = state.PrefabName;
        Vector3 center = GetMallowsCenter(state);
        // Inactive items are left out of the scene scan.
        Item[] items = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int i = 0; i < items.Length; i++)
        {
            Item it = items[i];
            if (it == null || it.photonView == null) continue;
            if (!MatchesMallowPrefab(it, prefab)) continue;
            if (!seen.Add(it.photonView.ViewID)) continue;
            if (IsHeldOrGone(it.photonView)) continue;
            // Items farther than 12 m are ignored, so food at another fire is not counted here.
            if (Vector3.Distance(it.transform.position, center) > 12f) continue;

            // Adopting the item lets later counts and TryDestroyOneExtra find it through tracking.
            state.TrackedViews.Add(it.photonView);
            count++;
        }

        return count;
    }

    /// <summary>
    /// The chance is clamped to 0..1, and both ends skip the random roll; e.g. 0.25 gives a glizzy
    /// when Random.value is below 0.25.
    /// </summary>
    private static string PickFoodPrefabName()
    {
        float chance = Mathf.Clamp01(CampfireHealingMod.syncedGlizzyChance);
        if (chance >= 1f) return GlizzyPrefabName;
        if (chance <= 0f) return MarshmallowPrefabName;
        return Random.value < chance ? GlizzyPrefabName : MarshmallowPrefabName;
    }

    /// <summary>
    /// Круг вокруг костра (не спираль): пустое внутреннее кольцо под огонь, затем равномерные кольца.
    /// Новые кольца только если на текущем кольце не вмещается.
    /// </summary>
    private static Vector3 GetCircleSpawnPosition(CampfireMallowState state, int slotIndex, int totalCount)
    {
        // Capacities: ring 0 at r=1.2 holds floor(7.54/0.7)=10, ring 1 at r=1.95 holds 17, ring 2
        // at r=2.7 holds 24. With a total of 12, slots 0–9 sit 36° apart on ring 0. Slots 10 and
        // 11 go on ring 1, half a turn apart and starting at 0.35 rad.
        Vector3 fireCenter = GetFireCenter(state);
        float y = GetSpawnHeight(state);
        totalCount = Mathf.Max(1, totalCount);
        if (slotIndex < 0) slotIndex = 0;

        int plotted = 0;
        // At most 12 rings are tried, and the loop stops once all totalCount slots are placed.
        for (int ring = 0; ring < 12; ring++)
        {
            float r = CircleInnerRadius + ring * CircleRingGap;
            int capacity = Mathf.Max(1, Mathf.FloorToInt(2f * Mathf.PI * r / CircleMinSpacing));
            // A ring takes its capacity or the remaining count, whichever is smaller, so items are
            // spread evenly and the outermost ring may hold only a few.
            int onThisRing = Mathf.Min(capacity, totalCount - plotted);
            if (onThisRing <= 0) break;

            if (slotIndex < plotted + onThisRing)
            {
                int idx = slotIndex - plotted;
                // The 0.35 rad offset per ring staggers the rings so items on neighbouring rings
                // do not line up along one radius.
                float angle = (idx / (float)onThisRing) * (2f * Mathf.PI) + ring * 0.35f;
                return new Vector3(
                    fireCenter.x + Mathf.Cos(angle) * r,
                    y,
                    fireCenter.z + Mathf.Sin(angle) * r);
            }

            plotted += onThisRing;
        }

        // Reached when slotIndex is at or past totalCount; e.g. slot 5 with target 4 lands on the
        // inner ring at 5/4 of a turn, which is the quarter-turn position.
        float fallbackAngle = (slotIndex / (float)totalCount) * (2f * Mathf.PI);
        return new Vector3(
            fireCenter.x + Mathf.Cos(fallbackAngle) * CircleInnerRadius,
            y,
            fireCenter.z + Mathf.Sin(fallbackAngle) * CircleInnerRadius);
    }

    /// <summary>
    /// Turns the item away from the fire in the horizontal plane and adds up to ±18° of random yaw.
    /// A point within 1 cm of the centre has no direction, so it gets a fully random yaw.
    /// </summary>
    private static Quaternion GetOutwardSpawnRotation(CampfireMallowState state, Vector3 spawnPos)
    {
        Vector3 fireCenter = GetFireCenter(state);
        Vector3 outward = spawnPos - fireCenter;
        outward.y = 0f;

        if (outward.sqrMagnitude < 0.0001f)
            return Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);

        return Quaternion.LookRotation(outward.normalized) * Quaternion.Euler(0f, Random.Range(-18f, 18f), 0f);
    }

    /// <summary>
    /// Adopts views made by the game's own spawner into the fire's state, skipping null views and
    /// ViewIDs already tracked. The spawner's prefab name becomes the fire's prefab name.
    /// </summary>
    public static void TrackVanillaSpawnedViews(SingleItemSpawner spawner, List<PhotonView> views)
    {
        if (!PhotonNetwork.IsMasterClient || spawner == null || views == null || views.Count == 0)
            return;

        GameObject root = FindCampfireRoot(spawner.transform);
        if (root == null) return;
        if (!IsCampfireFoodSpawner(spawner)) return;

        CampfireMallowState state = RegisterOrUpdate(root);
        if (spawner.prefab != null && !string.IsNullOrEmpty(spawner.prefab.name))
            state.PrefabName = spawner.prefab.name;

        for (int i = 0; i < views.Count; i++)
        {
            PhotonView v = views[i];
            if (v == null) continue;
            bool dup = false;
            for (int k = 0; k < state.TrackedViews.Count; k++)
            {
                if (state.TrackedViews[k] != null && state.TrackedViews[k].ViewID == v.ViewID)
                {
                    dup = true;
                    break;
                }
            }

            if (!dup) state.TrackedViews.Add(v);
        }
    }

    /// <summary>
    /// Case-insensitive substring test; null or empty names never match.
    /// </summary>
    private static bool IsCampfireFoodObjectName(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        return name.IndexOf("CampfireFood", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Recursively logs child names, indented two spaces per level, down to maxDepth inclusive.
    /// </summary>
    private static void LogChildNames(Transform root, int depth, int maxDepth)
    {
        if (root == null || depth > maxDepth) return;
        for (int i = 0; i < root.childCount; i++)
        {
            Transform c = root.GetChild(i);
            CampfireHealingMod.Log?.LogInfo("[Dynamic Mallows]   " + new string(' ', depth * 2) + "- " + c.name);
            LogChildNames(c, depth + 1, maxDepth);
        }
    }

    /// <summary>
    /// Runs only on the master in a room with dynamic mallows on. The pending fields are cleared
    /// before syncing, so a request made during the sync waits for a later Tick.
    /// </summary>
    public static void Tick()
    {
        if (!PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom) return;
        if (!CampfireHealingMod.syncedDynamicMallows) return;

        int players = GetRoomPlayerCount();
        if (players != _lastPlayerCount)
        {
            int prev = _lastPlayerCount;
            _lastPlayerCount = players;
            CampfireHealingMod.Log?.LogInfo(string.Format(
                "[Dynamic Mallows] Player count {0} -> {1}. Target={2}.",
                prev,
                players,
                GetTargetMallowCount()));

            RequestDeferredSync("player-count-changed", 0);
        }

        // Nothing runs until 0.75 s have passed since the latest request.
        if (_deferredSyncAt < 0f || Time.time < _deferredSyncAt) return;
        _deferredSyncAt = -1f;

        string reason = _deferredSyncReason;
        int rootId = _deferredSyncRootId;
        _deferredSyncReason = string.Empty;
        _deferredSyncRootId = 0;

        if (rootId != 0) SyncOneCampfire(rootId, reason);
        else SyncRelevantCampfires(reason);
    }

    /// <summary>
    /// Each request restarts the 0.75 s delay and keeps only the last reason. A pending request for
    /// another fire, or for all of them, turns the sync into an all-fires one, so no fire is dropped.
    /// </summary>
    public static void RequestDeferredSync(string reason, int rootId = 0)
    {
        // A repeated request for the same fire keeps the sync limited to that fire.
        if (_deferredSyncAt >= 0f && _deferredSyncRootId != rootId) rootId = 0;
        _deferredSyncReason = reason ?? "sync";
        _deferredSyncAt = Time.time + 0.75f;
        _deferredSyncRootId = rootId;
    }

    private static void SyncOneCampfire(int rootId, string reason)
    {
        if (!CampfireHealingMod.IsModActive || !CampfireHealingMod.syncedDynamicMallows) return;
        // A fire that is no longer registered is skipped silently.
        if (!StatesByRootId.TryGetValue(rootId, out CampfireMallowState state)) return;

        CampfireHealingMod.Log?.LogInfo(string.Format(
            "[Dynamic Mallows] Syncing 1 campfire ({0}). players={1}, target={2}.",
            reason,
            GetRoomPlayerCount(),
            GetTargetMallowCount()));

        SyncCampfire(rootId);
    }

    private static void SyncRelevantCampfires(string reason)
    {
        if (!CampfireHealingMod.IsModActive || !CampfireHealingMod.syncedDynamicMallows)
        {
            CampfireHealingMod.Log?.LogInfo(string.Format(
                "[Dynamic Mallows] Skip sync ({0}): modActive={1}, enabled={2}.",
                reason,
                CampfireHealingMod.IsModActive,
                CampfireHealingMod.syncedDynamicMallows));
            return;
        }

        // When nothing is registered yet, the scene is scanned first, and only fires passing the
        // relevance test are synced.
        if (StatesByRootId.Count == 0)
            DiscoverCampfires();

        var relevantIds = new List<int>();
        foreach (KeyValuePair<int, CampfireMallowState> pair in StatesByRootId)
        {
            if (IsRelevantForPlayerCountSync(pair.Value))
                relevantIds.Add(pair.Key);
        }

        CampfireHealingMod.Log?.LogInfo(string.Format(
            "[Dynamic Mallows] Syncing {0}/{1} relevant campfire(s) ({2}). players={3}, target={4}, decrease={5}, multOn={6}, mult={7}.",
            relevantIds.Count,
            StatesByRootId.Count,
            reason,
            GetRoomPlayerCount(),
            GetTargetMallowCount(),
            CampfireHealingMod.syncedMallowDecrease,
            CampfireHealingMod.syncedMallowMultiplierEnabled,
            CampfireHealingMod.syncedMallowMultiplier));

        for (int i = 0; i < relevantIds.Count; i++)
            SyncCampfire(relevantIds[i]);
    }

    /// <summary>
    /// Public entry for an immediate sync that bypasses the deferred queue.
    /// </summary>
    public static void SyncAllCampfiresNow(string reason)
    {
        if (!PhotonNetwork.IsMasterClient || !CampfireHealingMod.syncedDynamicMallows) return;
        SyncRelevantCampfires(reason ?? "manual");
    }

    /// <summary>
    /// Checks run in this order: the root must be active; then a fire counts as relevant if it was
    /// registered within 120 s, is a lit campfire that is not a portable stove, or has any player
    /// character within 80 m of its spawn-point centre.
    /// </summary>
    private static bool IsRelevantForPlayerCountSync(CampfireMallowState state)
    {
        if (state == null || state.Root == null || !state.Root.activeInHierarchy)
            return false;

        if (Time.time - state.RegisteredAt <= RecentRegisterWindowSeconds)
            return true;

        Campfire fire = state.Root.GetComponentInChildren<Campfire>(true);
        if (fire != null && fire.Lit && !CampfireHealingMod.CampfireHelper.IsPortableStove(fire))
            return true;

        Vector3 syncCenter = GetMallowsCenter(state);
        float r2 = NearbyPlayerSyncDistance * NearbyPlayerSyncDistance;
        foreach (Character ch in PlayerHandler.GetAllPlayerCharacters())
        {
            if (ch == null) continue;
            if ((ch.Center - syncCenter).sqrMagnitude <= r2)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Drops the state of a destroyed root and re-registers a fire that has no spawn points. It
    /// then spawns up to the target and, if enabled, trims the surplus.
    /// </summary>
    private static void SyncCampfire(int rootId)
    {
        if (!StatesByRootId.TryGetValue(rootId, out CampfireMallowState state)) return;
        if (state.Root == null)
        {
            StatesByRootId.Remove(rootId);
            return;
        }

        if (state.SpawnPoints.Count == 0)
            RegisterOrUpdate(state.Root);

        if (state.SpawnPoints.Count == 0)
        {
            CampfireHealingMod.Log?.LogWarning("[Dynamic Mallows] '" + state.Root.name + "' still has no spawn points.");
            return;
        }

        PruneTracked(state);

        int present = CountPresentMallows(state);
        int target = GetTargetMallowCount();
        int spawned = 0;
        int destroyed = 0;

        // Each spawn is followed by a full recount, so the loop ends when the target is met or a
        // spawn fails; e.g. 2 present with target 5 gives three spawns.
        while (present < target)
        {
            if (!TrySpawnOne(state)) break;
            spawned++;
            present = CountPresentMallows(state);
        }

        present = CountPresentMallows(state);
        // Surplus items are removed only with the decrease setting on; otherwise extra food stays.
        if (CampfireHealingMod.syncedMallowDecrease)
        {
            while (present > target)
            {
                if (!TryDestroyOneExtra(state)) break;
                destroyed++;
                // A destroyed item stays in the scene until the end of the frame, so a recount
                // would find it again.
                present--;
            }
        }

        state.LastSyncedAt = Time.time;
        CampfireHealingMod.Log?.LogInfo(string.Format(
            "[Dynamic Mallows] '{0}': present~{1}, target={2}, spawned+{3}, destroyed-{4}, tracked={5}, prefab='{6}', points={7}.",
            state.Root.name,
            present,
            target,
            spawned,
            destroyed,
            state.TrackedViews.Count,
            state.PrefabName,
            state.SpawnPoints.Count));
    }

    /// <summary>
    /// Scans every transform, inactive ones included, for CampfireFood names and registers the
    /// campfire root above each match.
    /// </summary>
    private static void DiscoverCampfires()
    {
        Transform[] all = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            Transform t = all[i];
            if (t == null || !IsCampfireFoodObjectName(t.name)) continue;

            GameObject root = FindCampfireRoot(t);
            if (root != null)
                RegisterOrUpdate(root);
        }
    }

    /// <summary>
    /// Creates or refreshes a fire's state, resetting RegisteredAt and rebuilding the spawn points.
    /// Points come from descendants named CampfireFood. Failing that, from ISpawner components
    /// under a Mallow parent or named CampfireFood. Failing that, the root transform itself is used
    /// and its children are logged to depth 3.
    /// </summary>
    private static CampfireMallowState RegisterOrUpdate(GameObject campfireRoot)
    {
        int id = campfireRoot.GetInstanceID();
        if (!StatesByRootId.TryGetValue(id, out CampfireMallowState state))
        {
            state = new CampfireMallowState { Root = campfireRoot, RegisteredAt = Time.time };
            StatesByRootId[id] = state;
        }
        else
        {
            state.Root = campfireRoot;
            state.RegisteredAt = Time.time;
        }

        state.SpawnPoints.Clear();
        // PrefabName survives refreshes and is reset to marshmallow only when empty.
        if (string.IsNullOrEmpty(state.PrefabName))
            state.PrefabName = MarshmallowPrefabName;

        Transform[] candidates = campfireRoot.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < candidates.Length; i++)
        {
            Transform t = candidates[i];
            if (t == null) continue;

            if (!IsCampfireFoodObjectName(t.name)) continue;

            state.SpawnPoints.Add(t);
            // Every spawn point may overwrite PrefabName, so the last one with a readable prefab
            // decides.
            TryReadPrefabName(t, state);
        }

        if (state.SpawnPoints.Count == 0)
        {
            Component[] spawners = campfireRoot.GetComponentsInChildren(typeof(ISpawner), true);
            for (int i = 0; i < spawners.Length; i++)
            {
                Component sp = spawners[i];
                if (sp == null) continue;

                Transform parent = sp.transform.parent;
                bool isCampfireFood = parent != null && parent.name.IndexOf("Mallow", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!isCampfireFood)
                    isCampfireFood = IsCampfireFoodObjectName(sp.gameObject.name);
                if (!isCampfireFood) continue;

                state.SpawnPoints.Add(sp.transform);
                TryReadPrefabName(sp.transform, state);
            }
        }

        if (state.SpawnPoints.Count == 0)
        {
            state.SpawnPoints.Add(campfireRoot.transform);
            CampfireHealingMod.Log?.LogWarning(
                "[Dynamic Mallows] '" + campfireRoot.name + "' had no CampfireFood children — using root transform. Child dump follows.");
            LogChildNames(campfireRoot.transform, 0, 3);
        }

        return state;
    }

    /// <summary>
    /// Takes the prefab name from a SingleItemSpawner, otherwise from the first component with a
    /// public GameObject field named prefab. State stays unchanged when neither has a named prefab.
    /// </summary>
    private static void TryReadPrefabName(Transform t, CampfireMallowState state)
    {
        if (t == null || state == null) return;

        SingleItemSpawner single = t.GetComponent<SingleItemSpawner>();
        if (single != null && single.prefab != null && !string.IsNullOrEmpty(single.prefab.name))
        {
            state.PrefabName = single.prefab.name;
            return;
        }

        Component[] comps = t.GetComponents<Component>();
        for (int i = 0; i < comps.Length; i++)
        {
            Component c = comps[i];
            if (c == null) continue;

            Type ct = c.GetType();
            FieldInfo prefabField = ct.GetField("prefab");
            if (prefabField == null || prefabField.FieldType != typeof(GameObject)) continue;

            GameObject pref = prefabField.GetValue(c) as GameObject;
            if (pref != null && !string.IsNullOrEmpty(pref.name))
            {
                state.PrefabName = pref.name;
                return;
            }
        }
    }

    /// <summary>
    /// Uses the Campfire's own Center() when one exists, otherwise the root position; returns
    /// Vector3.zero for a missing state or root.
    /// </summary>
    private static Vector3 GetFireCenter(CampfireMallowState state)
    {
        if (state?.Root == null) return Vector3.zero;

        Campfire fire = state.Root.GetComponentInChildren<Campfire>(true);
        if (fire != null) return fire.Center();

        return state.Root.transform.position;
    }

    /// <summary>
    /// Height follows the spawn points (their average y plus 8 cm), not the fire.
    /// </summary>
    private static float GetSpawnHeight(CampfireMallowState state)
    {
        return GetMallowsCenter(state).y + 0.08f;
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not shift entries still to be checked; Unity's null
    /// comparison also catches destroyed views.
    /// </summary>
    private static void PruneTracked(CampfireMallowState state)
    {
        for (int i = state.TrackedViews.Count - 1; i >= 0; i--)
            if (state.TrackedViews[i] == null) state.TrackedViews.RemoveAt(i);
    }

    /// <summary>
    /// Uses the current free count as the slot index, as the override path does, and retries once
    /// as a marshmallow if the chosen prefab fails.
    /// </summary>
    private static bool TrySpawnOne(CampfireMallowState state)
    {
        if (state.SpawnPoints.Count == 0) return false;

        int present = CountPresentMallows(state);
        int target = GetTargetMallowCount();
        string prefabName = PickFoodPrefabName();

        Vector3 spawnPos = GetCircleSpawnPosition(state, present, target);
        Quaternion spawnRot = GetOutwardSpawnRotation(state, spawnPos);

        if (!TryInstantiateExtra(state, prefabName, spawnPos, spawnRot))
        {
            if (!string.Equals(prefabName, MarshmallowPrefabName, StringComparison.OrdinalIgnoreCase)
                && TryInstantiateExtra(state, MarshmallowPrefabName, spawnPos, spawnRot))
            {
                return true;
            }

            return false;
        }

        return true;
    }

    /// <summary>
    /// Tries tracked views newest first. Each inspected entry is removed, even held or gone ones,
    /// so those stop being tracked. If tracking yields nothing, the scene is searched for a
    /// matching free item within 10 m.
    /// </summary>
    private static bool TryDestroyOneExtra(CampfireMallowState state)
    {
        for (int i = state.TrackedViews.Count - 1; i >= 0; i--)
        {
            PhotonView view = state.TrackedViews[i];
            state.TrackedViews.RemoveAt(i);

            if (view == null || IsHeldOrGone(view)) continue;
            PhotonNetwork.Destroy(view);
            return true;
        }

        // Fallback: только у костра, не по всей сцене.
        string prefab = state.PrefabName;
        Vector3 center = GetMallowsCenter(state);
        // This overload also leaves inactive objects out.
        Item[] items = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None);
        for (int i = items.Length - 1; i >= 0; i--)
        {
            Item it = items[i];
            if (it == null || it.photonView == null || IsHeldOrGone(it.photonView)) continue;
            if (!MatchesMallowPrefab(it, prefab)) continue;
            if (Vector3.Distance(it.transform.position, center) > 10f) continue;
            PhotonNetwork.Destroy(it.photonView);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Substring match on the object name and Item name, first against the fire's prefab name and
    /// then against either built-in name. Marshmallows and glizzies therefore both count whatever
    /// prefab was learned; e.g. "Marshmallow(Clone)" matches.
    /// </summary>
    private static bool MatchesMallowPrefab(Item item, string prefabName)
    {
        if (item == null) return false;

        string objName = item.gameObject != null ? item.gameObject.name : string.Empty;
        string itemName = item.name ?? string.Empty;

        if (!string.IsNullOrEmpty(prefabName)
            && (objName.IndexOf(prefabName, StringComparison.OrdinalIgnoreCase) >= 0
                || itemName.IndexOf(prefabName, StringComparison.OrdinalIgnoreCase) >= 0))
        {
            return true;
        }

        return objName.IndexOf(MarshmallowPrefabName, StringComparison.OrdinalIgnoreCase) >= 0
            || objName.IndexOf(GlizzyPrefabName, StringComparison.OrdinalIgnoreCase) >= 0
            || itemName.IndexOf(MarshmallowPrefabName, StringComparison.OrdinalIgnoreCase) >= 0
            || itemName.IndexOf(GlizzyPrefabName, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Average position of the live spawn points, or the root position when none remain. This point
    /// is the centre for the count radius, the destroy radius, the player distance and the spawn
    /// height.
    /// </summary>
    private static Vector3 GetMallowsCenter(CampfireMallowState state)
    {
        Vector3 sum = Vector3.zero;
        int n = 0;
        for (int i = 0; i < state.SpawnPoints.Count; i++)
        {
            if (state.SpawnPoints[i] == null) continue;
            sum += state.SpawnPoints[i].position;
            n++;
        }

        return n > 0 ? sum / n : state.Root.transform.position;
    }

    /// <summary>
    /// A view without an Item counts as gone. An item with a holder, or in the Held or InBackpack
    /// state, is never counted or destroyed.
    /// </summary>
    private static bool IsHeldOrGone(PhotonView view)
    {
        if (view == null) return true;

        Item item = view.GetComponent<Item>();
        if (item == null) return true;
        if (item.holderCharacter != null) return true;
        return item.itemState == ItemState.Held || item.itemState == ItemState.InBackpack;
    }

    /// <summary>
    /// Spawns one room item and adds its view to TrackedViews. For an Item it sends SetKinematicRPC
    /// with true and the spawn pose to everyone, buffered so players who join later also receive
    /// it. Exceptions are logged and reported as false.
    /// </summary>
    private static bool TryInstantiateExtra(CampfireMallowState state, string prefabName, Vector3 spawnPos, Quaternion spawnRot)
    {
        try
        {
            GameObject spawnedObject = PhotonNetwork.InstantiateItemRoom(prefabName, spawnPos, spawnRot);
            if (spawnedObject == null)
            {
                CampfireHealingMod.Log?.LogWarning("[Dynamic Mallows] InstantiateItemRoom returned null for '" + prefabName + "'.");
                return false;
            }

            PhotonView view = spawnedObject.GetComponent<PhotonView>();
            if (view == null) return false;

            Item item = spawnedObject.GetComponent<Item>();
            if (item != null)
            {
                view.RPC("SetKinematicRPC", RpcTarget.AllBuffered, true, spawnedObject.transform.position, spawnedObject.transform.rotation);
            }

            state.TrackedViews.Add(view);
            return true;
        }
        catch (Exception ex)
        {
            CampfireHealingMod.Log?.LogWarning("[Dynamic Mallows] Spawn failed for '" + prefabName + "': " + ex.Message);
            return false;
        }
    }
}
