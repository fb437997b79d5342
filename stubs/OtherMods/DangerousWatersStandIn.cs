// Stand-in for the Dangerous Waters mod's plunder, which the plug-in finds by name: a boarding party takes cargo from the player's boat.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DangerousWaters
{
    public static class Plunder
    {
        /// <summary>The boarding party takes up to <paramref name="count"/> goods aboard the player's boat.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TakeCargo(int count)
        {
            if (!GameState.currentBoat) return;
            foreach (Good good in Object.FindObjectsOfType<Good>().Where(g => g.GetComponent<ShipItem>().currentActualBoat && GameState.currentBoat.IsChildOf(g.GetComponent<ShipItem>().currentActualBoat)).Take(count).ToList())
                good.GetComponent<ShipItem>().DestroyItem();
        }
    }
}
