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

    public void ActivateUI(ShipItem item, Shopkeeper shopkeeper, bool selling)
    {
        activeItem = item;
        activeShopkeeper = shopkeeper;
        playerIsSelling = selling;
        if (menu) menu.SetActive(true);
    }

    public void DeactivateUI()
    {
        activeItem = null;
        activeShopkeeper = null;
        if (menu) menu.SetActive(false);
    }

    /// <summary>Shows the item's price on the button while the menu is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!menu || !menu.activeInHierarchy || !activeItem || !activeShopkeeper || !buttonText) return;
        buttonText.text = (playerIsSelling ? "Sell" : "Buy") + " (" + activeShopkeeper.GetPrice(activeItem) + ")";
    }
}
