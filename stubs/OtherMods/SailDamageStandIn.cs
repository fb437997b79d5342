// Stand-in for the Sail Damage mod, which the plug-in finds through its plug-in in the loader's registry: its plug-in with
// the shipyard's share of a sail's price for repairs, its damage model holding each sail's holes, its compatibility
// with studding sails, and its sailcloth item, which it puts in the game's prefab directory at its own index.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace SailDamage
{
    [BepInPlugin("kap.saildamage", "Sail Damage", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static ConfigEntry<float> ShipyardRepairShare;

        private void Awake()
        {
            ShipyardRepairShare = Config.Bind("Repairs", "ShipyardRepairShare", 0.5f, "The share of a sail's price a shipyard charges to mend its holes.");
            DamageModel.Instance = gameObject.AddComponent<DamageModel>();
        }

        /// <summary>Once the game's scene is loaded, its sailcloth goes into the prefab directory at its own index.</summary>
        private void Start()
        {
            var directory = PrefabsDirectory.instance;
            if (!directory || Sailcloth.Template) return;
            // Held under an inactive object, as the game's prefabs are, so it never runs; copies are made active.
            var holder = new GameObject("sail damage prefabs");
            holder.SetActive(false);
            Sailcloth.Template = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Sailcloth.Template.name = "sailcloth";
            Sailcloth.Template.transform.SetParent(holder.transform, false);
            var item = Sailcloth.Template.AddComponent<ShipItem>();
            item.value = 40;
            item.mass = 1;
            Sailcloth.Template.AddComponent<SaveablePrefab>().prefabIndex = Sailcloth.Index;
            if (directory.directory.Length <= Sailcloth.Index) directory.directory = SaveLoadManager.ResizeArray(directory.directory, Sailcloth.Index + 1);
            directory.directory[Sailcloth.Index] = Sailcloth.Template;
        }
    }

    /// <summary>Its sailcloth, for patching a sail's holes: the item's prefab and its index in the prefab directory.</summary>
    public static class Sailcloth
    {
        public const int Index = 900;
        public static GameObject Template;
    }

    /// <summary>Each sail's holes: the area open, the area patched, and whether studding sails have marked it.</summary>
    public class DamageModel : MonoBehaviour
    {
        public static DamageModel Instance;
        public readonly Dictionary<Sail, float> Holes = new Dictionary<Sail, float>();
        public readonly Dictionary<Sail, float> Patches = new Dictionary<Sail, float>();
        public readonly HashSet<Sail> StuddingMarks = new HashSet<Sail>();

        public static Sail[] BoatSails(Transform boat)
        {
            return boat.GetComponentsInChildren<Sail>(true);
        }

        public float HoleArea(Sail sail)
        {
            return Holes.TryGetValue(sail, out float area) ? area : 0f;
        }

        /// <summary>The share of the sail's cloth that is holed.</summary>
        public float GetDamage(Sail sail)
        {
            return HoleArea(sail) / Mathf.Max(1f, sail.sailArea);
        }

        public float GetPatched(Sail sail)
        {
            return Patches.TryGetValue(sail, out float area) ? area : 0f;
        }

        public bool HasStuddingMarks(Sail sail)
        {
            return StuddingMarks.Contains(sail);
        }

        /// <summary>The sail made whole: no holes, patches or marks.</summary>
        public void Mend(Sail sail)
        {
            Holes.Remove(sail);
            Patches.Remove(sail);
            StuddingMarks.Remove(sail);
        }
    }

    public static class StuddingCompat
    {
        /// <summary>The cloth the studding sails set out from the sail add to it: the sails rigged under it.</summary>
        public static float FullArea(Sail sail)
        {
            return sail.GetComponentsInChildren<Sail>(true).Where(s => s != sail).Sum(s => s.sailArea);
        }
    }
}
