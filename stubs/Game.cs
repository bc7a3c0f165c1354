// Stand-in for the game's own types: only the members the plugin, the other stand-ins and the host
// call, each doing the game's plain part (lighting, segments, statuses, revives, morale, item
// spawns) so that what the plugin changes shows. Sound, physics and Steam do nothing here.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public class Campfire : MonoBehaviour
{
    /// <summary>Stamina a vanilla morale boost gives before the plugin changes it.</summary>
    private const float VanillaMoraleStamina = 0.25f;

    public float moraleBoostRadius = 10f;
    public float moraleBoostPerAdditionalScout;
    public float beenBurningFor;
    public bool fireHasStarted;
    public string nameOverride;
    public Item currentlyCookingItem;
    public SoundEffect[] fireStart = { new SoundEffect() };
    public SoundEffect[] moraleBoost = { new SoundEffect() };

    public bool Lit { get; private set; }

    public PhotonView view => GetComponent<PhotonView>();

    public bool CanBurnOut => Lit;

    private void Awake()
    {
    }

    private void OnDestroy()
    {
    }

    /// <summary>The first frame after lighting plays the start and, on the master, spawns the morale boost once.</summary>
    private void Update()
    {
        if (!Lit)
            return;

        if (!fireHasStarted)
        {
            fireHasStarted = true;
            foreach (SoundEffect sound in fireStart)
                sound.Play(transform.position);
            if (PhotonNetwork.IsMasterClient)
                MoraleBoost.SpawnMoraleBoost(Center(), moraleBoostRadius, VanillaMoraleStamina, moraleBoostPerAdditionalScout, true, 1);
        }

        ApplyCampfireProtection();
    }

    private void ApplyCampfireProtection()
    {
        // The game's own protection of the players at the fire is not played here.
    }

    public void Light_Rpc(bool updateSegment, float beenBurningFor)
    {
        Lit = true;
        this.beenBurningFor = beenBurningFor;
        if (updateSegment)
            MapHandler.currentSegment++;
    }

    public void Extinguish_Rpc()
    {
        Lit = false;
    }

    /// <summary>An unlit fire lights only when every living player is in its radius; a lit one cooks the held item.</summary>
    public void Interact_CastFinished(Character interactor)
    {
        if (!Lit)
        {
            bool everyoneNear = PlayerHandler.GetAllPlayerCharacters()
                .All(c => c.data.dead || Vector3.Distance(c.Center, Center()) <= moraleBoostRadius);
            if (everyoneNear)
                view.RPC(nameof(Light_Rpc), RpcTarget.All, true, 0f);
        }
        else if (HoldsCookable(interactor))
        {
            currentlyCookingItem = interactor.data.currentItem;
        }
    }

    public bool IsInteractible(Character interactor) => !Lit || HoldsCookable(interactor);

    public bool IsConstantlyInteractable(Character interactor) => false;

    public string GetInteractionText() => LocalizedText.GetText(Lit ? "COOK" : "LIGHT", false);

    public List<Character> PlayerCharactersInRadius(float radius)
    {
        return PlayerHandler.GetAllPlayerCharacters().Where(c => Vector3.Distance(c.Center, Center()) <= radius).ToList();
    }

    public Vector3 Center() => transform.position;

    public string GetName() => string.IsNullOrEmpty(nameOverride) ? gameObject.name : nameOverride;

    private static bool HoldsCookable(Character interactor)
    {
        return interactor?.data.currentItem != null && interactor.data.currentItem.cooking.canBeCooked;
    }
}

public class SoundEffect
{
    public void Play(Vector3 position)
    {
    }
}

public class Character : MonoBehaviour
{
    public static List<Character> AllCharacters = new List<Character>();
    public static Character localCharacter;

    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    public bool isBot;

    public PhotonView photonView => GetComponent<PhotonView>();

    public bool IsLocal => this == localCharacter;

    public Vector3 Center => transform.position;

    private void Awake()
    {
        refs.afflictions = new CharacterAfflictions { character = this };
        AllCharacters.Add(this);
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
    }

    /// <summary>Brings the character back at the position; applyStatus adds the revive curse and 0.3 hunger.</summary>
    public void RPCA_ReviveAtPosition(Vector3 position, bool applyStatus, int statueSegment)
    {
        data.dead = false;
        data.fullyPassedOut = false;
        transform.position = position;
        if (!applyStatus)
            return;

        refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Curse, Ascents.revivalCurse);
        refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0.3f);
    }

    public void MoraleBoost(float staminaAdd, int scoutCount)
    {
        data.extraStamina += staminaAdd;
    }
}

public class CharacterData
{
    public bool dead;
    public bool fullyPassedOut;
    /// <summary>0 to 100.</summary>
    public int petrifyAmount;
    public Item currentItem;
    public float extraStamina;
}

public class CharacterRefs
{
    public CharacterAfflictions afflictions;
}

/// <summary>One value from 0 to 1 per status; Petrify lives in character.data.petrifyAmount.</summary>
public class CharacterAfflictions
{
    public enum STATUSTYPE
    {
        Injury,
        Hunger,
        Cold,
        Poison,
        Crab,
        Curse,
        Drowsy,
        Hot,
        Thorns,
        Spores,
        Web,
        Petrify
    }

    public Character character;
    private readonly float[] currentStatuses = new float[12];

    public float GetCurrentStatus(STATUSTYPE statusType)
    {
        return statusType == STATUSTYPE.Petrify ? character.data.petrifyAmount / 100f : currentStatuses[(int)statusType];
    }

    public void SetStatus(STATUSTYPE statusType, float amount, bool pushStatus)
    {
        amount = Mathf.Clamp01(amount);
        if (statusType == STATUSTYPE.Petrify)
            character.data.petrifyAmount = Mathf.RoundToInt(amount * 100f);
        else
            currentStatuses[(int)statusType] = amount;
    }

    public void AddStatus(STATUSTYPE statusType, float amount, bool fromRPC = false, bool playEffects = true, bool notify = true)
    {
        SetStatus(statusType, GetCurrentStatus(statusType) + amount, true);
    }

    public void AdjustStatus(STATUSTYPE statusType, float amount, bool fromRPC = false)
    {
        SetStatus(statusType, GetCurrentStatus(statusType) + amount, true);
    }

    public void SubtractStatus(STATUSTYPE statusType, float amount, bool fromRPC = false, bool decreasedNaturally = false)
    {
        SetStatus(statusType, GetCurrentStatus(statusType) - amount, true);
    }
}

public static class PlayerHandler
{
    public static List<Character> GetAllPlayerCharacters() => Character.AllCharacters.Where(c => !c.isBot).ToList();
}

public static class MoraleBoost
{
    /// <summary>Each living character in the radius gets the baseline plus the per-scout boost for every other one.</summary>
    public static bool SpawnMoraleBoost(Vector3 origin, float radius, float baselineStaminaBoost, float staminaBoostPerAdditionalScout, bool sendToAll, int minScouts)
    {
        List<Character> scouts = Character.AllCharacters
            .Where(c => !c.data.dead && Vector3.Distance(c.Center, origin) <= radius)
            .ToList();
        if (scouts.Count < minScouts)
            return false;

        float stamina = baselineStaminaBoost + staminaBoostPerAdditionalScout * (scouts.Count - 1);
        foreach (Character scout in scouts)
        {
            if (sendToAll)
                scout.photonView.RPC(nameof(Character.MoraleBoost), RpcTarget.All, stamina, scouts.Count);
            else
                scout.MoraleBoost(stamina, scouts.Count);
        }

        return true;
    }
}

public class MapHandler
{
    public static int currentSegment;

    public static void SpawnCampfireItems(GameObject campfireRoot)
    {
        foreach (ISpawner spawner in campfireRoot.GetComponentsInChildren<ISpawner>(false))
            spawner.TrySpawnItems();
    }
}

public interface ISpawner
{
    List<PhotonView> TrySpawnItems();
}

public class SingleItemSpawner : MonoBehaviour, ISpawner
{
    public GameObject prefab;
    public int belowAscentRequirement = -1;
    public int playersInRoomRequirement;

    public List<PhotonView> TrySpawnItems()
    {
        GameObject spawned = PhotonNetwork.InstantiateItemRoom(prefab.name, transform.position, transform.rotation);
        if (spawned == null)
            return new List<PhotonView>();

        PhotonView view = spawned.GetComponent<PhotonView>();
        InitializePhysics(view);
        return new List<PhotonView> { view };
    }

    public void InitializePhysics(PhotonView view)
    {
        // No physics runs here.
    }
}

public enum ItemState
{
    Ground,
    Held,
    InBackpack
}

public class Item : MonoBehaviour
{
    public Character holderCharacter;
    public ItemState itemState;
    public ItemCooking cooking = new ItemCooking();

    public PhotonView photonView => GetComponent<PhotonView>();

    public void SetKinematicRPC(bool value, Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
    }
}

public class Backpack : Item
{
}

public class ItemCooking
{
    public bool canBeCooked;
}

public static class Ascents
{
    public static int currentAscent;
    public static float revivalCurse = 0.05f;
}

public static class CharacterStats
{
    public static float unitsToMeters = 1f;
}

public static class LocalizedText
{
    private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
    {
        ["LIGHT"] = "Light",
        ["COOK"] = "Cook"
    };

    /// <summary>Empty for a key the game has no text for.</summary>
    public static string GetText(string id, bool printDebug)
    {
        return Texts.TryGetValue(id, out string text) ? text : string.Empty;
    }
}

public enum STEAMSTATTYPE
{
    BONFIRES_LIT_WITH_FRIENDS
}

public class AchievementManager : Zorro.Core.Singleton<AchievementManager>
{
    public void IncrementSteamStat(STEAMSTATTYPE steamStatType, int value)
    {
        // Steam is not reached from here.
    }
}

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }

        private void Awake()
        {
            Instance = (T)this;
        }
    }
}
