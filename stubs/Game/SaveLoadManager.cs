// Stand-in for the game's SaveLoadManager: the game's save and load: markets, mission offices and the mods' data, kept as the last save.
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

    /// <summary>Writes the save over two frames: the mods' data, then each port's market and mission office.</summary>
    private IEnumerator DoSaveGame(bool compressed)
    {
        yield return null;
        SaveModData();
        savedDay = GameState.day;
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
        yield return null;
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

    /// <summary>Puts the last save back: the day, each port's market and mission office, then the mods' data.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame()
    {
        GameState.currentlyLoading = true;
        GameState.day = savedDay;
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
        LoadModData();
        GameState.currentlyLoading = false;
    }
}
