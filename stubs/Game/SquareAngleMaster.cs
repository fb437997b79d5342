// Stand-in for the game's SquareAngleMaster: the brace controller of a square sail.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SquareAngleMaster : MonoBehaviour
{
}
