// Stand-in for the game's BuyItemUI: the shop menu offered for one item, to buy it from a shopkeeper or sell it to him.
using System.Runtime.CompilerServices;
using UnityEngine;

public class BuyItemUI : MonoBehaviour
{
    public static BuyItemUI instance;
    public GameObject menu;
    public TextMesh buttonText;
    public ShipItem activeItem;
    public ShipItem recentlyBoughtItem;
    private Shopkeeper activeShopkeeper;
    private bool playerIsSelling;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>Opens the menu on the item, its button showing the shopkeeper's price.</summary>
    public void ActivateUI(ShipItem item, Shopkeeper shopkeeper, bool selling)
    {
        activeItem = item;
        activeShopkeeper = shopkeeper;
        playerIsSelling = selling;
        if (buttonText) buttonText.text = (playerIsSelling ? "Sell" : "Buy") + " (" + shopkeeper.GetLocalPrice(item) + ")";
        if (menu) menu.SetActive(true);
    }

    public void DeactivateUI()
    {
        activeItem = null;
        activeShopkeeper = null;
        if (menu) menu.SetActive(false);
    }

    /// <summary>The open menu's frame: its button keeps the price written when it opened.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }
}
