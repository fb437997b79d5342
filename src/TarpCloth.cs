using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// One rigged canvas tarp: a sheet spread between its tie spots, with a knot at each. Its
    /// corners are kept in the space of the ship it is tied on (or of the shifting world when it is
    /// on none), so it moves with that ship. It wears while tarp wearing is on and tears at 0.
    /// </summary>
    internal sealed class TarpCloth : MonoBehaviour
    {
        internal static readonly List<TarpCloth> All = new List<TarpCloth>();
        private const float KnotRadius = 0.08f;
        private const float CheckSeconds = 2f;

        /// <summary>
        /// The saved object the tarp is tied on, and its index in the save; -1 for none.
        /// </summary>
        internal int ShipIndex = -1;
        internal Vector3[] Corners;
        internal float[] Turns;
        /// <summary>
        /// The nailed item each corner is tied to, or null for a ship's own part.
        /// </summary>
        internal ShipItem[] Tied;
        internal string Colour = "";
        private float startHealth = Rules.TarpFullHealth;
        private double startClock;
        private Material material;
        private Mesh mesh;
        private float nextCheck;

        private static double Day => World.CalendarHour / 24.0;

        internal float Health => Rules.TarpHealth(startHealth, startClock, Day, Settings.TarpWearing);

        /// <summary>
        /// Rigs a tarp from a record under parent (the ship's saved object, or the shifting world).
        /// tied may be null.
        /// </summary>
        internal static TarpCloth Make(TarpState state, Transform parent, ShipItem[] tied, string colour)
        {
            GameObject go = new GameObject("EconomyOverhaul canvas tarp");
            if (parent) go.transform.SetParent(parent, false);
            TarpCloth cloth = go.AddComponent<TarpCloth>();
            int n = state.corners.Length / 3;
            cloth.ShipIndex = state.ship;
            cloth.Corners = new Vector3[n];
            for (int i = 0; i < n; i++) cloth.Corners[i] = new Vector3(state.corners[i * 3], state.corners[i * 3 + 1], state.corners[i * 3 + 2]);
            cloth.Turns = state.turns != null && state.turns.Length == n ? (float[])state.turns.Clone() : new float[n];
            cloth.Tied = tied != null && tied.Length == n ? tied : new ShipItem[n];
            cloth.Colour = colour ?? "";
            cloth.startHealth = Mathf.Clamp(Rules.TarpFullHealth - state.wear, 0f, Rules.TarpFullHealth);
            cloth.startClock = Day;
            cloth.Build();
            All.Add(cloth);
            CargoCondition.CoverChangedAll();
            return cloth;
        }

        internal TarpState ToState()
        {
            return new TarpState
            {
                ship = ShipIndex,
                corners = Corners.SelectMany(c => new[] { c.x, c.y, c.z }).ToArray(),
                turns = (float[])Turns.Clone(),
                wear = Rules.TarpFullHealth - Health
            };
        }

        /// <summary>
        /// The sheet is a fan from the first corner, with both faces, and a collider of the same
        /// shape so that it covers what lies under it.
        /// </summary>
        private void Build()
        {
            int n = Corners.Length;
            var triangles = new List<int>();
            for (int i = 1; i + 1 < n; i++)
            {
                triangles.AddRange(new[] { 0, i, i + 1 });
                triangles.AddRange(new[] { 0, i + 1, i });
            }
            mesh = new Mesh { name = "canvas tarp" };
            mesh.vertices = Corners;
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = gameObject.AddComponent<MeshRenderer>();
            Shader shader = Shader.Find("Standard") ?? Shader.Find("Unlit/Color");
            material = new Material(shader) { name = "canvas tarp" };
            r.sharedMaterial = material;
            gameObject.AddComponent<MeshCollider>().sharedMesh = mesh;
            for (int i = 0; i < n; i++)
            {
                GameObject knot = new GameObject("tarp knot " + (i + 1));
                knot.transform.SetParent(transform, false);
                knot.transform.localPosition = Corners[i];
                knot.transform.localRotation = Quaternion.Euler(0f, Turns[i], 0f);
                knot.AddComponent<SphereCollider>().radius = KnotRadius;
                TarpKnot button = knot.AddComponent<TarpKnot>();
                button.Cloth = this;
            }
            Paint();
        }

        private void Paint()
        {
            if (material) material.color = TarpColours.Of(Colour);
        }

        /// <summary>
        /// R on a knot: the tarp takes the chosen colour, or the next one when it already has it.
        /// </summary>
        internal void CycleColour()
        {
            Colour = Rules.NextTarpColour(Colour, Settings.TarpColour.Value, Settings.TarpColourCode.Value, out string next);
            if (next != Settings.TarpColour.Value) Settings.TarpColour.Value = next;
            Paint();
        }

        /// <summary>
        /// R on a knot with a pack in hand: the pack's canvas mends the tarp, up to full, and the
        /// pack is used up.
        /// </summary>
        internal void Repair(ShipItem pack)
        {
            startHealth = Rules.RepairedHealth(Health, pack.health);
            startClock = Day;
            pack.DestroyItem();
            Notice.Show("Tarp mended: " + Mathf.RoundToInt(Health) + "% health.");
        }

        /// <summary>
        /// Takes the tarp down into a pack at the given spot; the pack keeps the tarp's health.
        /// </summary>
        internal void Recover(Vector3 at)
        {
            Tarps.SpawnPack(at, Health);
            Destroy(gameObject);
        }

        /// <summary>
        /// Wear is counted from a new start whenever the wearing setting flips, so time with
        /// wearing off never counts. Takes the setting's old value and returns the new one.
        /// </summary>
        internal static bool Rebase(bool was)
        {
            foreach (TarpCloth cloth in All)
            {
                if (!cloth) continue;
                cloth.startHealth = Rules.TarpHealth(cloth.startHealth, cloth.startClock, Day, was);
                cloth.startClock = Day;
            }
            return Settings.TarpWearing;
        }

        private void Update()
        {
            if (Time.time < nextCheck) return;
            nextCheck = Time.time + CheckSeconds;
            if (Health > 0f) return;
            Notice.Show("A canvas tarp wore through and tore.");
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            All.Remove(this);
            if (material) Destroy(material);
            if (mesh) Destroy(mesh);
            CargoCondition.CoverChangedAll();
        }
    }
}
