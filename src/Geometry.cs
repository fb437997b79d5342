using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using Crest;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Quaternion = UnityEngine.Quaternion;
using Random = System.Random;

namespace EconomyOverhaul
{
}
