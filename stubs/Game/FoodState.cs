// Stand-in for the game's FoodState: a food item's state, here how much salt it still needs to keep.
using UnityEngine;

public class FoodState : MonoBehaviour
{
    public int requiredSalt;

    public int GetRequiredSalt() { return requiredSalt; }
}
