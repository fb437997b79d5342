// Stand-in for the game's CargoTransportDude: the clerk of a cart carrier, naming which carrier (by port index) he serves;
// a click on him opens its storage menu.
using UnityEngine;

public class CargoTransportDude : GoPointerButton
{
    public int carrierIndex;

    /// <summary>Opens the storage menu of his carrier, with him as its man.</summary>
    public override void OnActivate()
    {
        if (CargoStorageUI.instance) CargoStorageUI.instance.OpenUI(CargoCarrier.carriers[carrierIndex], transform);
    }
}
