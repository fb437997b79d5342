/*
 * Starts the mod: it binds settings, loads supply data and a cargo material, then applies every
 * Harmony patch in the assembly and the compatibility hooks, and rolls all of it back if a
 * required step throws. Each frame it polls one compatibility while no startup is running and then
 * runs the ordered steps in Lifecycle.Frame; fixed updates and GUI calls are passed on to other
 * static classes. Start waits two frames before it attaches UI panels and registers scene objects.
 * Fields looks up members by reflection and caches each lookup by the object's type name plus the
 * member name.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// A soft dependency only makes BepInEx load the named plugin first when it is installed, and
    /// the incompatibility stops this plugin from loading next to the named one.
    /// </summary>
    [BepInPlugin(Guid, "EconomyOverhaul", Version)]
    [BepInIncompatibility("BriviLin.EconomicRebalance")]
    [BepInDependency("com.firstmate.sailwind.fixes", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(NandCommandCompatibility.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.lookout.sailadex", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.BriviLin.postalexpansion", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(OfficeCarts.IslandApiGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.quartermaster.betterports", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(TraderRigs.ShipyardExpansionGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(DangerousWatersCompatibility.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(ScrambledSeasCompatibility.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(VirtualCrewCompatibility.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(CustomShipPaintCompat.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "BriviLin.EconomyOverhaul";
        public const string Version = "1.1.2";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static Plugin Instance;

        Harmony harmony;

        void Awake()
        {
            Instance = this;
            // Log is set before the try block, so the data loaders and the failure handler can
            // already write to it.
            Log = Logger;
            try
            {
                Settings.Bind(Config);
                Supply.Load();
                CargoStainMaterial.Load();
                // Harmony is created only after the data loads, so a load failure leaves it null
                // and the catch block skips unpatching.
                harmony = new Harmony(Guid);
                harmony.PatchAll(typeof(Plugin).Assembly);
                // These installs sit in the outer try, so a throw from any of them removes every
                // patch applied so far.
                TradeSaleCompatibility.Install(harmony);
                NandCommandCompatibility.Install(harmony);
                RentalYard.PatchOtherYardButtons(harmony);
                // Soft compatibilities that locate other mods' types by reflection install afterwards: a failure must not void the economy patches.
                try { DangerousWatersCompatibility.Install(harmony); }
                catch (System.Exception ex) { Logger.LogWarning("Dangerous Waters plunder compatibility unavailable: " + ex.Message); }
                try { ScrambledSeasCompatibility.Install(harmony); }
                catch (System.Exception ex) { Logger.LogWarning("Scrambled Seas start compatibility unavailable: " + ex.Message); }
                try { VirtualCrewCompatibility.Install(harmony); }
                catch (System.Exception ex) { Logger.LogWarning("Virtual Crew compatibility unavailable: " + ex.Message); }
                try { PostalBoardCompatibility.Install(harmony); }
                catch (System.Exception ex) { Logger.LogWarning("Postal Expansion board compatibility unavailable: " + ex.Message); }
                try { CustomShipPaintCompat.Install(harmony); }
                catch (System.Exception ex) { Logger.LogWarning("Custom Ship Paint compatibility unavailable: " + ex.Message); }
                // The version in this message is written out by hand, so changing Version does not
                // change it.
                Logger.LogInfo("EconomyOverhaul 1.1.2 loaded; zero starting stock for new games, experimental port economy and capacity-based purchase floors.");
            }
            catch (System.Exception ex)
            {
                // UnpatchSelf removes every patch made under this Harmony id, and Restore undoes
                // the trade sale install. Setting enabled to false stops Unity from calling
                // Update, FixedUpdate, OnGUI and the pending Start on this component.
                harmony?.UnpatchSelf();
                TradeSaleCompatibility.Restore();
                Logger.LogError("EconomyOverhaul could not initialize. No partial patch set retained. " + ex);
                enabled = false;
            }
        }

        void Update()
        {
            // The poll is skipped for as long as a startup is running.
            if (!Startup.Running) BottleneckCompatibility.Poll();
            // The frame's steps in their order: while preparing, only the pump runs in place of the
            // world tick and the trade book watch, and a save held back then goes out after it.
            foreach (System.Action step in Lifecycle.Frame) step();
        }

        void FixedUpdate() { VisibleTraders.FixedUpdate(); }

        /// <summary>
        /// Unity may call OnGUI several times in one frame, so both draw calls can run more than
        /// once per frame.
        /// </summary>
        void OnGUI() { Startup.Draw(); World.DrawSaveWarning(); }

        // Panels are attached after two frames.
        System.Collections.IEnumerator Start()
        {
            yield return null;
            yield return null;
            // Unity's bool check on an object fails when the instance is missing or destroyed, and
            // then the panel is not attached. Nothing retries the attach later.
            if (EconomyUI.instance) TradeLoanUI.Attach(EconomyUI.instance);
            if (MissionListUI.instance) LedgerUI.Attach(MissionListUI.instance);
            Pledges.RecordBerths();
            // FindObjectsOfType returns only active objects that exist at this moment, so water
            // objects created later are not registered here.
            foreach (var w in FindObjectsOfType<BoatDamageWater>()) BoatWater.Register(w);
            WetOutline.Hook();
        }

        void OnDestroy()
        {
            // Teardown repeats the rollback of the failed Awake path. It also cancels any running
            // startup and removes the outline hook.
            Startup.Cancel();
            harmony?.UnpatchSelf();
            TradeSaleCompatibility.Restore();
            WetOutline.Unhook();
        }
    }

    static class Fields
    {
        /// <summary>
        /// Entries are never removed, and the key uses the full type name plus the member name.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, System.Reflection.FieldInfo> cache = new System.Collections.Generic.Dictionary<string, System.Reflection.FieldInfo>();
        static readonly System.Collections.Generic.Dictionary<string, System.Reflection.MethodInfo> methods = new System.Collections.Generic.Dictionary<string, System.Reflection.MethodInfo>();

        public static System.Reflection.FieldInfo Find(System.Type type, string name)
        {
            string key = type.FullName + "." + name;
            if (!cache.TryGetValue(key, out var field))
                cache[key] = field = AccessTools.Field(type, name) ?? throw new System.MissingFieldException(key);
            return field;
        }

        /// <summary>
        /// The lookup uses the runtime type of obj, and the cast unboxes value-type fields to T.
        /// </summary>
        public static T Get<T>(object obj, string name) { return (T)Find(obj.GetType(), name).GetValue(obj); }
        public static void Set(object obj, string name, object value) { Find(obj.GetType(), name).SetValue(obj, value); }

        // Methods are cached like fields.
        public static object Call(object obj, string name, params object[] args)
        {
            // The key leaves out the argument types, so one cached method serves every call with
            // this name on this type, whatever args are passed.
            string key = obj.GetType().FullName + "." + name;
            if (!methods.TryGetValue(key, out var method))
                methods[key] = method = AccessTools.Method(obj.GetType(), name);
            return method.Invoke(obj, args);
        }
    }
}
