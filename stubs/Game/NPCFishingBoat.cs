// Stand-in for the game's NPCFishingBoat: a non-player fishing boat.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class NPCFishingBoat : MonoBehaviour
{
}
