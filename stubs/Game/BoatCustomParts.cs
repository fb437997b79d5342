// Stand-in for the game's BoatCustomParts: the parts of a boat that the shipyard can change, each with its options.
using System.Collections.Generic;
using UnityEngine;

public class BoatCustomParts : MonoBehaviour
{
    public List<BoatPart> availableParts = new List<BoatPart>();
}
