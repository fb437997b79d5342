// Stand-in for the game's ShipItemScroll: a scroll or book with pages the player turns.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// OnLoad shows the first page texture; TurnPage steps through them, wrapping after the last.
/// </summary>
public class ShipItemScroll : ShipItem
{
    [SerializeField] private Renderer page;
    [SerializeField] private Texture[] pages = new Texture[0];
    private int pageCount;
    private int currentPage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnLoad()
    {
        pageCount = pages.Length;
        currentPage = 0;
        ShowPage();
    }

    public void TurnPage()
    {
        if (pageCount == 0) return;
        currentPage = (currentPage + 1) % pageCount;
        ShowPage();
    }

    private void ShowPage()
    {
        if (page && pageCount > 0) page.sharedMaterial.mainTexture = pages[currentPage];
    }
}
