/*
 * A plain data holder with no methods; its Flags and Sails lists are made once with the template
 * and cannot be replaced, while every other field keeps its default until set.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EconomyOverhaul;

/// One hull's prepared ship, shared by the copies drawn from it.
internal sealed class HullTemplate
{
    internal int Hull;
    internal string Plan;
    internal string Key;
    internal bool Fleet;
    internal int[] Options;
    internal GameObject Root;
    internal readonly List<FlagRig> Flags = new();
    internal readonly List<SailRig> Sails = new();
    internal bool AllSquare;
    internal bool SquaresKept;
    internal int Lanterns;
    internal List<int[]> MergedPaths = new List<int[]>();
    internal string Report;
    internal bool[] RendererOn;
}
