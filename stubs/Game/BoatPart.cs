// Stand-in for the game's BoatPart: one changeable part of a boat, its options and the one chosen.
using System.Collections.Generic;

[System.Serializable]
public class BoatPart
{
    public List<BoatPartOption> partOptions = new List<BoatPartOption>();
    public int activeOption;
}
