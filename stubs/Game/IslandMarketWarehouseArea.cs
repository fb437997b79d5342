// Stand-in for the game's IslandMarketWarehouseArea: the area by a market where goods the player leaves count as his goods there.
using System.Collections.Generic;
using UnityEngine;

public class IslandMarketWarehouseArea : MonoBehaviour
{
    private List<Good> goodsInArea = new List<Good>();

    /// <summary>A good counts while it lies in the area and no mission holds it.</summary>
    private bool IsGoodValid(Good good)
    {
        return good && goodsInArea.Contains(good) && good.GetAssignedMission() == null;
    }

    private void OnTriggerEnter(Collider other)
    {
        Good good = other.GetComponentInParent<Good>();
        if (good && !goodsInArea.Contains(good)) goodsInArea.Add(good);
    }

    private void OnTriggerExit(Collider other)
    {
        Good good = other.GetComponentInParent<Good>();
        if (good) goodsInArea.Remove(good);
    }
}
