// Stand-in for the game's SaveLoadManager: the game's save and load: the day and its time, markets, mission offices, the saved items
// and the mods' data, kept as the last save.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SaveLoadManager : MonoBehaviour
{
    public static SaveLoadManager instance;

    [SerializeField] private NPCBoatController[] npcBoats = new NPCBoatController[0];
    private readonly List<SaveablePrefab> currentPrefabs = new List<SaveablePrefab>();

    private Dictionary<string, string> savedModData = new Dictionary<string, string>();
    private float[][] savedSupply = new float[0][];
    private PriceReport[][] savedPrices = new PriceReport[0][];
    private int[][] savedMissionOffices = new int[0][];
    private int savedDay;
    private float savedTime;
    private List<SavePrefabData> savedPrefabs = new List<SavePrefabData>();

    private void Awake()
    {
        instance = this;
    }

    public void RegisterPrefab(SaveablePrefab prefab)
    {
        if (!currentPrefabs.Contains(prefab)) currentPrefabs.Add(prefab);
    }

    /// <summary>The scene's saveable objects, each at its save number (sceneIndex).</summary>
    public SaveableObject[] GetCurrentObjects()
    {
        var found = FindObjectsOfType<SaveableObject>();
        var objects = new SaveableObject[found.Length == 0 ? 0 : found.Max(o => o.sceneIndex) + 1];
        foreach (var o in found) objects[o.sceneIndex] = o;
        return objects;
    }

    public List<SaveablePrefab> GetCurrentPrefabs()
    {
        currentPrefabs.RemoveAll(p => !p);
        return currentPrefabs;
    }

    public static T[] ResizeArray<T>(T[] array, int length)
    {
        T[] resized = new T[length];
        if (array != null) Array.Copy(array, resized, Math.Min(array.Length, length));
        return resized;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame(bool compressed)
    {
        StartCoroutine(DoSaveGame(compressed));
    }

    /// <summary>Writes the save over two frames: the mods' data, the day and its time, then each port's market and mission office, and
    /// each registered item.</summary>
    private IEnumerator DoSaveGame(bool compressed)
    {
        yield return null;
        SaveModData();
        savedDay = GameState.day;
        savedTime = Sun.sun ? Sun.sun.localTime : 0f;
        int count = Port.ports.Length;
        savedSupply = new float[count][];
        savedPrices = new PriceReport[count][];
        savedMissionOffices = new int[count][];
        for (int i = 0; i < count; i++)
        {
            Port port = Port.ports[i];
            if (!port) continue;
            IslandMarket market = port.GetComponent<IslandMarket>();
            if (market)
            {
                savedSupply[i] = (float[])market.currentSupply?.Clone();
                savedPrices[i] = (PriceReport[])market.knownPrices?.Clone();
            }
            IslandMissionOffice office = port.GetComponent<IslandMissionOffice>();
            if (office) savedMissionOffices[i] = office.GetData();
        }
        savedPrefabs = GetCurrentPrefabs().Select(SaveData).ToList();
        yield return null;
    }

    /// <summary>An item's save data: its prefab, id, slot, parent and place, and the item's own state.</summary>
    internal static SavePrefabData SaveData(SaveablePrefab prefab)
    {
        ShipItem item = prefab.GetComponent<ShipItem>();
        SavePrefabData data = new SavePrefabData();
        data.prefabIndex = prefab.prefabIndex;
        data.instanceId = prefab.instanceId;
        data.parentObject = prefab.GetParentObject();
        data.position = prefab.transform.position;
        data.rotation = prefab.transform.rotation;
        data.inventorySlot = item ? item.GetCurrentInventorySlot() : -1;
        if (!item) return data;
        data.health = item.health;
        data.amount = item.amount;
        data.sold = item.sold;
        data.nailed = item.nailed;
        data.daysInStorage = item.daysInStorage;
        return data;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveModData()
    {
        savedModData = new Dictionary<string, string>(GameState.modData);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadModData()
    {
        GameState.modData.Clear();
        foreach (KeyValuePair<string, string> entry in savedModData) GameState.modData[entry.Key] = entry.Value;
    }

    /// <summary>Puts the last save back: the day and its time, each port's market and mission office, the saved items in place of the
    /// scene's (each made from its prefab and loaded), then the mods' data.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame()
    {
        GameState.currentlyLoading = true;
        GameState.day = savedDay;
        if (Sun.sun) Sun.sun.localTime = savedTime;
        for (int i = 0; i < Port.ports.Length && i < savedSupply.Length; i++)
        {
            Port port = Port.ports[i];
            if (!port) continue;
            IslandMarket market = port.GetComponent<IslandMarket>();
            if (market && savedSupply[i] != null) market.currentSupply = (float[])savedSupply[i].Clone();
            if (market && savedPrices[i] != null) market.knownPrices = (PriceReport[])savedPrices[i].Clone();
            IslandMissionOffice office = port.GetComponent<IslandMissionOffice>();
            if (office && savedMissionOffices[i] != null) office.LoadData(savedMissionOffices[i]);
        }
        // The scene's items go, as the game's loaded scene holds none but the save's.
        foreach (SaveablePrefab prefab in GetCurrentPrefabs().ToArray())
        {
            ShipItem item = prefab.GetComponent<ShipItem>();
            if (item) item.WithdrawFromCarrier();
            if (item && item.itemRigidbodyC) DestroyImmediate(item.itemRigidbodyC.gameObject);
            DestroyImmediate(prefab.gameObject);
        }
        foreach (SavePrefabData data in savedPrefabs)
        {
            GameObject prefab = PrefabsDirectory.instance ? PrefabsDirectory.instance.Prefab(data.prefabIndex) : null;
            if (!prefab) continue;
            GameObject loaded = Instantiate(prefab);
            loaded.GetComponent<SaveablePrefab>().Load(data);
            ShipItem item = loaded.GetComponent<ShipItem>();
            if (item) item.OnLoad();
        }
        LoadModData();
        GameState.currentlyLoading = false;
    }
}
