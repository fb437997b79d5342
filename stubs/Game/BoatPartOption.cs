// Stand-in for the game's BoatPartOption: one option of a boat part, the objects it switches on and the options it needs.
using System.Collections.Generic;
using UnityEngine;

public class BoatPartOption : MonoBehaviour
{
    public string optionName;
    public GameObject[] childOptions;
    public GameObject walkColObject;
    public List<BoatPartOption> requires = new List<BoatPartOption>();
}
