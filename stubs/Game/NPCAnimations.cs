// Stand-in for the game's NPCAnimations: the animations of a non-player character.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class NPCAnimations : MonoBehaviour
{
}
