/*
 * Declares the static state that the TraderHulls partial class keeps between calls: dictionaries
 * keyed by instance id or by string, reflection handles for private fields and methods of game
 * components, planning queues and flags, and plain record classes for sails, outfits and fleet
 * jobs. Two helpers inspect transforms: one climbs from a transform toward a search root and
 * tallies what stopped it, the other tests whether a GameObject carries only mesh and collider
 * components. Most collections are static readonly references, so their contents persist until
 * something clears them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EconomyOverhaul
{
    internal static partial class TraderHulls
    {
        private static readonly Dictionary<int, GameObject> lanterns = new Dictionary<int, GameObject>();
        private static readonly Dictionary<int, Bounds> lanternBoxes = new Dictionary<int, Bounds>();
        private static readonly Dictionary<string, HullTemplate> templates = new Dictionary<string, HullTemplate>();
        private static readonly Dictionary<string, List<TraderCopy>> pool = new Dictionary<string, List<TraderCopy>>();
        private static readonly Dictionary<int, GameObject> goodLooks = new Dictionary<int, GameObject>();
        private static readonly Dictionary<int, KeyValuePair<Quaternion, Bounds>> goodShapes = new Dictionary<int, KeyValuePair<Quaternion, Bounds>>();
        /// <summary>
        /// Reflection handles into private fields of ReefEffectAnimUniversal, resolved once when
        /// the class is first initialized.
        /// </summary>
        private static readonly FieldInfo reefFurled = AccessTools.Field(typeof(ReefEffectAnimUniversal), "isFurled");
        private static readonly FieldInfo reefMaterial = AccessTools.Field(typeof(ReefEffectAnimUniversal), "unfurledMaterial");
        /// <summary>
        /// Walks from x up through its parents, stopping before a.root, so the root itself is never
        /// tested; a null start returns false. A transform counts as moving if it is in a.moving or
        /// is named "lantern" or "helmsman". The tally key is its name plus the first matching tag
        /// in the order animator, LOD group, sail, cloth. For example, two hits on a "mast" with an
        /// Animator leave culprits["mast (animator)"] = 2.
        /// </summary>
        private static bool IsInMovingPart(Transform x, ref MovingSearch a) { for (; x && x != (Object)a.root; x = x.parent) { if (a.moving.Contains(x) || x.name == "lantern" || x.name == "helmsman") { var kind = x.name + ((bool)x.GetComponent<Animator>() ? " (animator)" : (bool)x.GetComponent<LODGroup>() ? " (LOD group)" : (bool)x.GetComponent<Sail>() ? " (sail)" : (bool)x.GetComponent<Cloth>() ? " (cloth)" : ""); a.culprits[kind] = a.culprits.TryGetValue(kind, out var n) ? n + 1 : 1; return true; } } return false; }
        /// <summary>
        /// Any component other than Transform, MeshFilter, MeshRenderer or a Collider fails the
        /// test, so a SkinnedMeshRenderer or Animator returns false, while an object holding only
        /// its Transform returns true.
        /// </summary>
        internal static bool HasOnlyMeshParts(GameObject g) { foreach (var c in g.GetComponents<Component>()) { if (!(c is Transform) && !(c is MeshFilter) && !(c is MeshRenderer) && !(c is Collider)) return false; } return true; }
        private static readonly HashSet<Rigidbody> bodies = new HashSet<Rigidbody>();

        /// <summary>
        /// A null component is ignored, and the HashSet drops a rope that is added twice.
        /// </summary>
        private static void AddRope(Component c, ref RopeSet a) { var r = c ? c.GetComponent<RopeEffect>() : null; if (r) a.set.Add(r); }

        /// <summary>
        /// In the shared declaration only CloseL starts as NaN; Min, Max and Closest start at 0, so
        /// float.IsNaN can only flag an unset CloseL.
        /// </summary>
        private sealed class SailData
        {
            internal string Kind = "none";
            internal int[] Path;
            internal float Min, Max, Closest, CloseL = float.NaN;
            internal Vector3 Axis, InitEuler;
            internal Quaternion InitRot;
            internal bool Furled, Junk;
            internal Material Unfurled;
            internal int[] ClothPath;
        }
        private static readonly HashSet<WindCloth> copyWinds = new HashSet<WindCloth>();
        private static readonly HashSet<ReefEffectAnimUniversal> copyReefs = new HashSet<ReefEffectAnimUniversal>();

        /// <summary>
        /// Component types are listed by name as strings rather than as Type objects, covering mesh
        /// rendering, cloth, animation, sail, reef and rope scripts.
        /// </summary>
        private static readonly HashSet<string> Keep = new HashSet<string>
        {
            "MeshFilter", "MeshRenderer", "SkinnedMeshRenderer", "Cloth", "Animator", "LODGroup", "Sail", "SailConnections", "WindCloth",
            "ReefEffectAnimUniversal", "ReefEffectScaleUniversal", "ReefEffectJib", "ReefEffectJunkSail", "ReefEffectSquareBoom", "RopeEffect", "LineRenderer",
        };
        private static readonly Queue<string> planQueue = new Queue<string>();
        private static int planHull = -1;
        private static readonly System.Diagnostics.Stopwatch planWatch = new System.Diagnostics.Stopwatch();
        internal static readonly Dictionary<string, int[]> planOptions = new Dictionary<string, int[]>();
        internal static bool TakePlans = true;
        private static readonly List<string> pastLimit = new List<string>();
        internal static readonly Dictionary<int, SaveBoatCustomizationData> StockRigs = new Dictionary<int, SaveBoatCustomizationData>();
        private static readonly MethodInfo checkInitialAngles = AccessTools.Method(typeof(Mast), "CheckInitialAngles");
        internal static bool MergeParts = true;
        private static string mergeWhy = "";
        private static List<Transform> mergedParts = new List<Transform>();
        private static readonly Dictionary<Type, FieldInfo[]> scriptFields = new Dictionary<Type, FieldInfo[]>();
        private static readonly FieldInfo anchorRopeField = AccessTools.Field(typeof(RopeControllerAnchor), "anchorRope");
        private static readonly Dictionary<Type, Type[]> requires = new Dictionary<Type, Type[]>();
        private static readonly List<Component> siblings = new List<Component>();
        private static readonly List<Outfit> outfits = new List<Outfit>();
        /// <summary>
        /// Both arrays start empty rather than null, so their Length can be read before anything is
        /// stored.
        /// </summary>
        private static string[] helmParts = new string[0];
        private static Mesh[] helmMeshes = new Mesh[0];
        private static string outfitReport = "no outfits read";

        private static readonly List<TraderCopy> made = new List<TraderCopy>();
        private static readonly FieldInfo ropeDistanceTimer = AccessTools.Field(typeof(RopeEffect), "distanceCheckTimer");
        private static readonly List<Cloth> clothQueue = new List<Cloth>();
        private static int clothFrame = -1;
        private static int nextLook = 1;

        private static readonly Dictionary<string, string> fleetRigs = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> fleetStock = new Dictionary<string, string>();
        private static readonly List<TraderCopy> fleetMade = new List<TraderCopy>();
        /// <summary>
        /// Splitting on spaces yields 19 type names.
        /// </summary>
        private static readonly string[] FleetKeepNames = "SaveableBoatCustomization BoatRefs BoatCustomParts BoatPartOption Mast GPButtonRopeWinch PurchasableBoat RopeEffect WindCloth WindClothSimple HullPlayerCollider CleanableObject HullDamageTexture Sail SailConnections ShipyardSailColChecker JibAngleMaster SquareAngleMaster SquareTopsailAngleMirror".Split(' ');
        /// <summary>
        /// These six names are a subset of FleetKeepNames.
        /// </summary>
        private static readonly string[] FleetLiveNames = "SaveableBoatCustomization BoatRefs BoatCustomParts BoatPartOption Mast PurchasableBoat".Split(' ');
        internal static readonly HashSet<GameObject> FleetClones = new HashSet<GameObject>();
        private static readonly Dictionary<Type, FieldInfo[]> serializedFields = new Dictionary<Type, FieldInfo[]>();

        internal sealed class Outfit
        {
            internal int Kind;
            internal int[] Parts;
            internal Material[][] Materials;
            internal Mesh[] Meshes;
            internal string From;
            internal Mesh Mesh;
            internal Material[] MeshMaterials;
        }

        /// <summary>
        /// Wheels is created once per job and is readonly, so its list is reused rather than
        /// replaced.
        /// </summary>
        private sealed class FleetJob
        {
            internal string Key, Rig, Report;
            internal int Hull, Step, Wait;
            internal double Ms;
            internal RigPlan Plan;
            internal GameObject Clone;
            internal PurchasableBoat Original;
            internal readonly List<Transform> Wheels = new List<Transform>();
        }

        /// <summary>
        /// Passed by ref into IsInMovingPart, so its tally dictionary is updated in place, and Auto
        /// layout lets the runtime order the fields.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct MovingSearch { public HashSet<Transform> moving; public Dictionary<string, int> culprits; public Transform root; }

        [StructLayout(LayoutKind.Auto)]
        private struct RopeSet { public HashSet<RopeEffect> set; }

        private sealed class OutRef { internal Component Comp; internal object Owner; internal FieldInfo Field; internal int Index = -1; internal Object Target; }
    }
}
