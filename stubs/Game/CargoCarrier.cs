// Stand-in for the game's CargoCarrier: a port's cart service that stores the player's cargo and carries it, for a fee.
using System.Collections.Generic;
using UnityEngine;

public class CargoCarrier : MonoBehaviour
{
    /// <summary>The carrier of each port, by port index.</summary>
    public static CargoCarrier[] carriers;
    public int portIndex;
    public Currency currency;
    public float transportPriceMult;
    public float storagePriceMult;
    public List<ShipItem> cargo = new List<ShipItem>();

    private void Awake()
    {
        if (carriers == null || carriers.Length <= portIndex)
        {
            CargoCarrier[] grown = new CargoCarrier[portIndex + 1];
            if (carriers != null) System.Array.Copy(carriers, grown, carriers.Length);
            carriers = grown;
        }
        carriers[portIndex] = this;
        Sun.OnNewDay += RegisterDayPassed;
    }

    /// <summary>Every stored item has spent one more day in storage.</summary>
    public void RegisterDayPassed()
    {
        foreach (ShipItem item in cargo)
            if (item) item.daysInStorage++;
    }

    /// <summary>The fee to carry an item, by its mass.</summary>
    public int GetTransportPrice(ShipItem item)
    {
        return Mathf.CeilToInt(item.mass * transportPriceMult);
    }
}
