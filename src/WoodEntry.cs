using System.Collections.Generic;
using UnityEngine;

namespace EconomyOverhaul;

/// <summary>
/// Forwarders to the wood parts. Entry classes name their targets in full: a nested class such as
/// WoodPlanks would otherwise bind to itself, and each forwarder would call itself without end.
/// </summary>
internal static class WoodEntry
{
    internal static class ObjMesh
    {
        internal static Mesh Load(string resource, string name) => EconomyOverhaul.ObjMesh.Load(resource, name);
        internal static List<Mesh> LoadAll(string resource, string name) => EconomyOverhaul.ObjMesh.LoadAll(resource, name);
    }

    internal static class WoodPlanks
    {
        internal static int Index(ShipItem item) => EconomyOverhaul.WoodPlanks.Index(item);
    }
}
