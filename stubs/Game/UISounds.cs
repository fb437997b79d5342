// Stand-in for the game's UISounds: the interface sounds UISoundPlayer plays.
public enum UISounds
{
    ShipItemChange,
    menuSelect,
    menu_open,
    toggleMenu,
    uiButton
}
