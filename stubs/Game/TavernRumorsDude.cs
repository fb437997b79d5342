// Stand-in for the game's TavernRumorsDude: a tavern keeper who tells rumours for a drink.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TavernRumorsDude : MonoBehaviour, IGPButton
{
    public int portIndex;
    public GameObject drinkButton;
    public GameObject speechUI;
    public TextMesh text;
    private ShipItemBottle currentDrink;
    private PortRumors rumors;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        rumors = GetComponent<PortRumors>();
        if (speechUI) speechUI.SetActive(false);
    }

    /// <summary>A full bottle offered to the keeper buys a rumour; without one he asks for a drink.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClickDrinkButton()
    {
        if (!currentDrink || currentDrink.amount <= 0f || currentDrink.health <= 0f) { if (text) text.text = "You owe me a drink."; return; }
        currentDrink.Drink();
        if (text) text.text = rumors ? rumors.GenerateRumorText(0) : "";
        if (drinkButton) drinkButton.SetActive(false);
        // The drink is taken: the keeper holds none until the next one is offered.
        currentDrink = null;
    }

    /// <summary>A click on the drink plate, whose button points here, gives the offered drink.</summary>
    public void Activate() => ClickDrinkButton();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
        // The player coming up to him opens his talk, with the drink button.
        if (other.CompareTag("Player"))
        {
            if (speechUI) speechUI.SetActive(true);
            if (drinkButton) drinkButton.SetActive(true);
            return;
        }
        ShipItemBottle bottle = other.GetComponent<ShipItemBottle>();
        if (!bottle || !bottle.sold) return;
        currentDrink = bottle;
        if (speechUI) speechUI.SetActive(true);
        if (drinkButton) drinkButton.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerExit(Collider other)
    {
        if (!currentDrink || other.GetComponent<ShipItemBottle>() != currentDrink) return;
        currentDrink = null;
        if (drinkButton) drinkButton.SetActive(false);
        if (speechUI) speechUI.SetActive(false);
    }
}
