// Stand-in for the game's NPCBoatController: a boat sailed by a non-player crew.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class NPCBoatController : MonoBehaviour
{
}
