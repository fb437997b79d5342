// Stand-in for the game's StartMenu: the start menu: new game, loading a save, and the pause menu.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StartMenu : MonoBehaviour
{
    [SerializeField] private StarterSet[] starterSets = new StarterSet[0];
    [SerializeField] private GameObject menu;
    private bool menuOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartNewGame()
    {
        GameState.justStarted = true;
        StartCoroutine(MovePlayerToStartPos());
    }

    public void LoadGame()
    {
        StartCoroutine(LoadGameAnimation());
    }

    /// <summary>Sets up the chosen region's starter set, moves the player there, then play begins and the game is no longer just started.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator MovePlayerToStartPos()
    {
        yield return null;
        foreach (StarterSet set in starterSets)
        {
            if (!set || set.region != GameState.newGameRegion) continue;
            set.InitiateStarterSet();
            if (Refs.charController) Refs.charController.transform.position = set.transform.position;
        }
        yield return null;
        GameState.playing = true;
        GameState.justStarted = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator LoadGameAnimation()
    {
        yield return null;
        if (SaveLoadManager.instance) SaveLoadManager.instance.LoadGame();
        yield return null;
        GameState.playing = true;
    }

    /// <summary>Escape opens and closes the pause menu while playing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (!GameState.playing || !Input.GetKeyDown(KeyCode.Escape)) return;
        menuOpen = !menuOpen;
        if (menu) menu.SetActive(menuOpen);
    }
}
