using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Healing_Campfires;
using Photon.Pun;
using Photon.Realtime;
using PhotonCustomPropsUtils;
using UnityEngine;

/// <summary>
/// Plays the host's part for one rest stop: BepInEx loads the plugin, then the game hosts a room,
/// spawns the rest stop's items and lets the local player light the fire.
/// Usage: dotnet run --project example [players]
/// </summary>
internal static class Program
{
    /// <summary>
    /// Simulated seconds per PlayerLoop.Step; RunFrames cuts its time into steps of this size.
    /// </summary>
    private const float FrameSeconds = 0.1f;

    private static void Main(string[] args)
    {
        // With no argument there are 4 players, and a number below 1 is raised to 1. Text that is
        // not an integer makes int.Parse throw. With 1 player there are no remotes, so every
        // remote-player scene below is skipped.
        int players = args.Length > 0 ? Math.Max(1, int.Parse(args[0])) : 4;

        // BepInEx: load the plugins by their BepInPlugin attribute.
        Chainloader.LoadPlugin<PhotonCustomPropsUtilsPlugin>();
        Chainloader.LoadPlugin<CampfireHealingMod>();

        // The game: the local player hosts a room.
        PhotonNetwork.JoinRoom();
        // You stand 3 m from the fire at the origin, inside the Campfire's 10 m moraleBoostRadius.
        Character you = SpawnCharacter(PhotonNetwork.LocalPlayer, new Vector3(3f, 0f, 0f));
        Character.localCharacter = you;
        you.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, 0.5f);
        you.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Cold, 0.3f);

        var remotes = new List<(Player Player, Character Character)>();
        // Remotes are numbered from 2, so 4 players give Player2 to Player4, placed at z = 5, 6
        // and 7.
        for (int i = 2; i <= players; i++)
        {
            var player = new Player(i, "Player" + i);
            PhotonNetwork.AddPlayer(player);
            remotes.Add((player, SpawnCharacter(player, new Vector3(0f, 0f, 3f + i))));
        }

        if (remotes.Count > 0)
        {
            // The first remote is dead and 20 m out. The Campfire's lighting check and MoraleBoost
            // both skip dead characters, so it neither blocks lighting nor gets stamina.
            remotes[0].Character.data.dead = true;
            remotes[0].Character.transform.position = new Vector3(20f, 0f, 0f);
        }

        // Only with 3 or more players: this remote stays alive 40 m out. Under the Campfire's own
        // rule, a living player beyond moraleBoostRadius keeps an unlit fire from lighting.
        Character farPlayer = remotes.Count > 1 ? remotes[1].Character : null;
        if (farPlayer != null)
            farPlayer.transform.position = new Vector3(40f, 0f, 0f);

        GameObject marshmallow = RegisterItemPrefab<Item>("Marshmallow");
        RegisterItemPrefab<Item>("Glizzy");
        GameObject backpack = RegisterItemPrefab<Backpack>("Backpack");

        // The rest stop keeps the default position, the origin. The food spawners sit at x = -1.5,
        // 0 and 1.5 with z = -2, and the backpack spawner at (-3, 0, 2).
        GameObject restStop = new GameObject("Campfire_Segment1");
        restStop.AddComponent<PhotonView>();
        Campfire campfire = restStop.AddComponent<Campfire>();
        for (int i = 0; i < 3; i++)
            AddSpawner(restStop, "CampfireFood_" + i, marshmallow, new Vector3(1.5f * i - 1.5f, 0f, -2f));
        AddSpawner(restStop, "BackpackSpawner", backpack, new Vector3(-3f, 0f, 2f));

        // Taken before lighting, so the output can show whether Light_Rpc with updateSegment true
        // advanced the segment.
        int segmentBefore = MapHandler.currentSegment;
        Console.WriteLine($"== A rest stop with {players} player(s): {Describe()}");
        MapHandler.SpawnCampfireItems(restStop);
        RunFrames(2f);

        Console.WriteLine("== You finish the interaction on the unlit fire. It says: " + campfire.GetInteractionText().Replace("\n", " | "));
        // Light_Rpc only sets the flags; the morale boost waits for the fire's next Update, so
        // frames run before anything is read back.
        campfire.Interact_CastFinished(you);
        RunFrames(5f);
        Console.WriteLine($"== Fire lit: {campfire.Lit}; segment advanced: {MapHandler.currentSegment > segmentBefore}; it says: {campfire.GetInteractionText().Replace("\n", " | ")}");

        if (farPlayer != null)
        {
            Console.WriteLine($"== {farPlayer.gameObject.name} walks to the fire.");
            // This point is 3 m from the fire, inside the 10 m radius.
            farPlayer.transform.position = new Vector3(-3f, 0f, 0f);
            RunFrames(5f);
        }

        // AddStatus clamps to 1, so 0.5 + 0.2 would read 0.7, and any reading no higher than
        // before counts as refused. A Poison already at 1 would also read as refused.
        float poison = you.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison);
        you.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, 0.2f);
        bool refused = you.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison) <= poison;
        Console.WriteLine($"== You take 0.2 Poison at the fire: {(refused ? "refused" : "taken")}.");
        PrintPiles(campfire);

        if (remotes.Count > 0)
        {
            Character fallen = remotes[0].Character;
            // You hold no item, so the Campfire's own lit-fire branch changes nothing here; the
            // next line shows whether the call changed dead anyway.
            fallen.data.dead = true;
            Console.WriteLine($"== {fallen.gameObject.name} falls. The lit fire says: {campfire.GetInteractionText().Replace("\n", " | ")}");
            campfire.Interact_CastFinished(you);
            Console.WriteLine($"== You finish the interaction: {fallen.gameObject.name} is {(fallen.data.dead ? "dead" : "alive")}.");
        }

        // Only with 4 or more players. Destroy is deferred to the end of a frame, so the frames
        // that follow remove the object, and Character.OnDestroy drops it from AllCharacters
        // before the final listing.
        if (remotes.Count > 2)
        {
            (Player player, Character character) = remotes[remotes.Count - 1];
            Console.WriteLine($"== {player.NickName} leaves the room.");
            PhotonNetwork.RemovePlayer(player);
            UnityEngine.Object.Destroy(character.gameObject);
            RunFrames(2f);
        }

        Console.WriteLine();
        // This is the same path BaseUnityPlugin gives its ConfigFile.
        Console.WriteLine("Settings file: " + Path.Combine(Paths.ConfigPath, CampfireHealingMod.PluginGuid + ".cfg"));
        PrintPiles(campfire);
        foreach (KeyValuePair<object, object> property in PhotonNetwork.CurrentRoom.CustomProperties)
            Console.WriteLine($"Room property {property.Key}: {property.Value}");
        Console.WriteLine("Players: " + Describe());
        foreach (Character character in Character.AllCharacters)
        {
            // Lists only statuses above zero, or "none"; Petrify comes from petrifyAmount / 100.
            Console.WriteLine($"Statuses of {character.gameObject.name}: " + string.Join(", ", Enum.GetValues<CharacterAfflictions.STATUSTYPE>()
                .Select(s => (s, character.refs.afflictions.GetCurrentStatus(s))).Where(p => p.Item2 > 0f)
                .Select(p => $"{p.s} {p.Item2:F3}").DefaultIfEmpty("none")));
        }
        Console.WriteLine($"Segment: {segmentBefore} -> {MapHandler.currentSegment}");
        Console.WriteLine("Morale stamina given: " + string.Join(", ", Character.AllCharacters.Select(c => $"{c.gameObject.name} {c.data.extraStamina:F2}")));
    }

    /// <summary>
    /// The PhotonView is added and owned first; Character's Awake then runs at once on the active
    /// object and joins AllCharacters.
    /// </summary>
    private static Character SpawnCharacter(Player player, Vector3 position)
    {
        GameObject go = new GameObject(player.NickName);
        go.transform.position = position;
        go.AddComponent<PhotonView>().Owner = player;
        return go.AddComponent<Character>();
    }

    private static GameObject RegisterItemPrefab<T>(string name) where T : Item
    {
        GameObject prefab = new GameObject(name);
        prefab.AddComponent<T>();
        // Deactivated so the template, sitting at the origin, is missed by FindObjectsByType's
        // default exclude-inactive filter in PrintPiles and gets no Update.
        prefab.SetActive(false);
        PhotonNetwork.RegisterItemPrefab(prefab);
        return prefab;
    }

    private static GameObject AddChild(GameObject parent, string name, Vector3 position)
    {
        GameObject child = new GameObject(name);
        child.transform.parent = parent.transform;
        // Positions here are world positions, so this is not relative to the parent.
        child.transform.position = position;
        return child;
    }

    private static void AddSpawner(GameObject restStop, string name, GameObject prefab, Vector3 position)
    {
        AddChild(restStop, name, position).AddComponent<SingleItemSpawner>().prefab = prefab;
    }

    private static void RunFrames(float seconds)
    {
        // 2 s gives about 20 frames; float rounding in t can add one.
        for (float t = 0f; t < seconds; t += FrameSeconds)
            PlayerLoop.Step(FrameSeconds);
    }

    private static string Describe()
    {
        return string.Join(", ", Character.AllCharacters.Select(c =>
            $"{c.gameObject.name} {(c.data.dead ? "dead" : "alive")} at {Vector3.Distance(c.Center, Vector3.zero):F0} m"));
    }

    private static void PrintPiles(Campfire campfire)
    {
        // Counts active items within 15 m of the fire, grouping names with and without the (Clone)
        // suffix together, e.g. "Marshmallow x3".
        IEnumerable<string> lying = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None)
            .Where(item => Vector3.Distance(item.transform.position, campfire.transform.position) < 15f)
            .GroupBy(item => item.gameObject.name.Replace("(Clone)", string.Empty))
            .OrderBy(g => g.Key)
            .Select(g => $"{g.Key} x{g.Count()}");
        Console.WriteLine("At the fire: " + string.Join(", ", lying.DefaultIfEmpty("nothing")));
    }
}
