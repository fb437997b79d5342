using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// One per cargo item: its water health (100 dry, 0 soaked) and its impact damage (0 intact,
    /// 100 broken), what they take off the value, the hint lines, the outline and the stain. The
    /// values are kept in the item's cargo record when the game saves and read back on load.
    /// </summary>
    internal sealed class CargoCondition : MonoBehaviour
    {
        /// <summary>
        /// Every live condition. Walk a copy when the walk may destroy or add one.
        /// </summary>
        internal static readonly List<CargoCondition> Active = new List<CargoCondition>();

        private static HashSet<int> liquid;
        /// <summary>
        /// Goods that are liquids (goods.csv column 3); they keep full value until soaked through.
        /// </summary>
        internal static HashSet<int> LiquidCargo => liquid ??= Content.GoodSet(g => g.Liquid);

        /// <summary>
        /// The stain record: StainRows bands up the cargo's height, StainColumns across it, one
        /// byte each, 4000 in all as the save record expects.
        /// </summary>
        internal const int StainColumns = 40, StainRows = 100;
        private const float StepSeconds = 1f;
        private const int CoverRays = 4;

        private ShipItem item;
        private int good = -1;
        private float health = 100f, impact;
        /// <summary>
        /// Share of the top that something covers, or -1 while it is not measured.
        /// </summary>
        private float cover = -1f;
        private bool wetting, drying;
        private byte[] stain;
        private Texture2D stainTexture;
        private readonly List<Material> stainMaterials = new List<Material>();
        private float nextStep, lastStep = -1f;
        private string baseDescription;
        private float crackSeed;

        // ---- the statics that other parts read ---------------------------------------------------

        /// <summary>
        /// Adds a condition to an item of a cargo good, or returns the one it has. Other items get
        /// none.
        /// </summary>
        internal static CargoCondition Attach(ShipItem item)
        {
            if (!item) return null;
            CargoCondition condition = item.GetComponent<CargoCondition>();
            if (condition) return condition;
            int good = GoodOf(item);
            if (good < 0 || !Rules.CargoGood(good)) return null;
            return item.gameObject.AddComponent<CargoCondition>();
        }

        internal static int GoodOf(ShipItem item)
        {
            SaveablePrefab prefab = item ? item.GetComponent<SaveablePrefab>() : null;
            return prefab ? PrefabsDirectory.ItemToGoodIndex(prefab.prefabIndex) : -1;
        }

        internal static bool WaterProof(int good) => Content.Good(good)?.WaterProof == true;

        /// <summary>
        /// Water health from the live condition, else from the cargo record, else 100.
        /// </summary>
        internal static float Health(ShipItem item)
        {
            CargoCondition c = item ? item.GetComponent<CargoCondition>() : null;
            if (c) return c.health;
            CargoState record = item ? CargoRecords.Of(item) : null;
            return record != null ? record.health : 100f;
        }

        internal static float Impact(ShipItem item)
        {
            CargoCondition c = item ? item.GetComponent<CargoCondition>() : null;
            if (c) return c.impact;
            CargoState record = item ? CargoRecords.Of(item) : null;
            return record != null ? record.impact : 0f;
        }

        /// <summary>
        /// Fragile goods, and cargo a fragile mission marked, while fragile cargo is switched on.
        /// </summary>
        private static bool Fragile(ShipItem item, int good)
        {
            if (!Settings.FragileEnabled || !item) return false;
            if (Rules.FragileGood(good)) return true;
            CargoState record = CargoRecords.Of(item);
            if (record != null && record.fragile) return true;
            // Cargo of an accepted fragile mission is fragile while it is on that mission.
            Good assigned = item.GetComponent<Good>();
            Mission mission = assigned ? assigned.GetAssignedMission() : null;
            if (mission == null) return false;
            Missions.Info(mission, out MissionCategory _, out MissionModifier modifiers);
            return (modifiers & MissionModifier.Fragile) != 0;
        }

        /// <summary>
        /// water is what the water damage leaves of the value, kept what the impact damage leaves.
        /// With water damage off, or for a waterproof good, water is 1.
        /// </summary>
        internal static void Factors(ShipItem item, out float water, out float kept)
        {
            water = 1f;
            kept = 1f;
            if (!item) return;
            int good = GoodOf(item);
            water = (float)Rules.ConditionFactor(Health(item), LiquidCargo.Contains(good), !Settings.WaterEnabled || WaterProof(good));
            if (Fragile(item, good)) kept = Rules.IntactFactor(Impact(item));
        }

        internal static float Factor(ShipItem item)
        {
            Factors(item, out float water, out float kept);
            return water * kept;
        }

        /// <summary>
        /// An opened item (less left than its prefab holds) that is soaked through can no longer
        /// be traded.
        /// </summary>
        internal static bool OutOfTrade(ShipItem item)
        {
            if (!item) return false;
            SaveablePrefab prefab = item.GetComponent<SaveablePrefab>();
            GameObject[] all = PrefabsDirectory.instance ? PrefabsDirectory.instance.directory : null;
            ShipItem template = prefab && all != null && prefab.prefabIndex >= 0 && prefab.prefabIndex < all.Length && all[prefab.prefabIndex]
                ? all[prefab.prefabIndex].GetComponent<ShipItem>() : null;
            return Rules.OutOfTrade(template && Rules.Opened(item.amount, template.amount), Health(item));
        }

        /// <summary>
        /// A hull impact that added loss to the hull's damage hurts the fragile cargo aboard that
        /// hull.
        /// </summary>
        internal static void HullHit(BoatDamage boat, float loss)
        {
            if (!boat || loss <= 0f || !Settings.FragileEnabled) return;
            foreach (CargoCondition c in Active.ToArray())
            {
                if (!c || !c.item || !c.item.currentActualBoat || !c.item.currentActualBoat.IsChildOf(boat.transform)) continue;
                if (!Fragile(c.item, c.good)) continue;
                float was = c.impact;
                c.impact = Rules.FragileDamage(c.impact, loss);
                if (c.impact == was) continue;
                Plugin.Log?.LogInfo("Fragile cargo " + c.item.name + " took an impact: " + Rules.DamagePercent(c.impact) + "% damaged.");
                c.RefreshHint();
                c.RefreshAppearance();
            }
        }

        /// <summary>
        /// Something above cargo inside these bounds came or went: that cargo measures its cover
        /// again on its next step.
        /// </summary>
        internal static void CoverChanged(Bounds around)
        {
            foreach (CargoCondition c in Active)
            {
                if (!c || c.cover < 0f) continue;
                Bounds b = c.Bounds();
                if (b.min.y > around.max.y) continue;
                if (b.max.x < around.min.x - 0.1f || b.min.x > around.max.x + 0.1f || b.max.z < around.min.z - 0.1f || b.min.z > around.max.z + 0.1f) continue;
                c.cover = -1f;
            }
        }

        /// <summary>
        /// Every cargo measures its cover again (a tarp was rigged or taken down).
        /// </summary>
        internal static void CoverChangedAll()
        {
            foreach (CargoCondition c in Active) if (c) c.cover = -1f;
        }

        // ---- life ---------------------------------------------------------------------------------

        private void Awake()
        {
            item = GetComponent<ShipItem>();
            good = GoodOf(item);
            crackSeed = UnityEngine.Random.Range(0, 997);
            Active.Add(this);
            Restore();
        }

        private void OnDestroy()
        {
            Active.Remove(this);
            WetOutline.Set(gameObject, WetOutline.None);
            foreach (Material m in stainMaterials) if (m) Destroy(m);
            if (stainTexture) Destroy(stainTexture);
        }

        private void Update()
        {
            WaterHold.Step();
            if (Time.time < nextStep) return;
            nextStep = Time.time + StepSeconds;
            float seconds = lastStep < 0f ? 0f : Time.time - lastStep;
            lastStep = Time.time;
            // During the hold after a load or waking, and while carried, nothing changes; the time
            // is not made up afterwards.
            if (WaterHold.Active || !item || item.held || GameState.currentlyLoading || !World.Ready) return;
            Step(seconds);
        }

        private void Step(float seconds)
        {
            Sun sun = Sun.sun;
            double dayLength = sun ? sun.GetRealtimeDayLength() : 0;
            double hours = dayLength > 0 ? seconds * 24.0 / dayLength : 0;
            if (cover < 0f) MeasureCover();
            float depth = Immersion(out float height);
            bool contact = depth > 0f;
            bool damaging = Rules.DamagingImmersion(depth, height);
            Vector3 at = transform.position;
            double rain = Rules.EffectiveRain((float)Weather(at, out double clouds));
            double hour = sun ? sun.localTime : 12;
            bool known = cover >= 0f;
            double exposed = known ? 1 - cover : 0;
            bool water = Settings.WaterEnabled && !WaterProof(good);
            float was = health;
            bool wasWetting = wetting, wasDrying = drying;
            if (water)
                health = Rules.AdvanceCondition(health, hours, false, contact, damaging, rain, known, exposed, clouds, hour,
                    Rules.Ceiling(good), Settings.WaterDamageSpeed, Settings.DryingSpeed, Lanterns.Drying(at));
            wetting = water && Rules.WettingNow(damaging, rain, known, exposed);
            drying = water && !wetting && health > was;
            if (water && hours > 0) MarkStain(hours, damaging ? depth / Math.Max(0.01f, height) : 0f, wetting && rain > 0 ? (float)exposed : 0f);
            if (Rules.WaterHintPercent(was) != Rules.WaterHintPercent(health) || wetting != wasWetting || drying != wasDrying)
            {
                RefreshHint();
                RefreshAppearance();
            }
        }

        // ---- measuring ----------------------------------------------------------------------------

        private Bounds Bounds()
        {
            bool any = false;
            Bounds b = new Bounds(transform.position, Vector3.zero);
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (!c || c.isTrigger) continue;
                if (any) b.Encapsulate(c.bounds); else { b = c.bounds; any = true; }
            }
            return b;
        }

        /// <summary>
        /// Rays go straight up from a 4 by 4 grid on the top; the share that meets anything other
        /// than the cargo itself is the cover.
        /// </summary>
        private void MeasureCover()
        {
            Bounds b = Bounds();
            int covered = 0;
            for (int i = 0; i < CoverRays; i++)
                for (int j = 0; j < CoverRays; j++)
                {
                    Vector3 from = new Vector3(
                        Mathf.Lerp(b.min.x, b.max.x, (i + 0.5f) / CoverRays),
                        b.max.y + 0.01f,
                        Mathf.Lerp(b.min.z, b.max.z, (j + 0.5f) / CoverRays));
                    foreach (RaycastHit hit in Physics.RaycastAll(from, Vector3.up, 60f, ~0, QueryTriggerInteraction.Ignore))
                    {
                        if (!hit.collider || hit.collider.isTrigger || hit.collider.transform.IsChildOf(transform)) continue;
                        covered++;
                        break;
                    }
                }
            cover = covered / (float)(CoverRays * CoverRays);
            if (Settings.CoverHintEnabled) RefreshHint();
        }

        /// <summary>
        /// How deep the cargo stands in its boat's bilge water, or in the sea when it is on no
        /// boat; height receives the cargo's own height.
        /// </summary>
        private float Immersion(out float height)
        {
            Bounds b = Bounds();
            height = b.size.y;
            float surface = float.NaN;
            if (item.currentActualBoat) surface = BoatWater.Level(item.currentActualBoat, b.center);
            else if (Crest.OceanRenderer.Instance) surface = Crest.OceanRenderer.Instance.SeaLevel;
            float depth = float.IsNaN(surface) ? 0f : surface - b.min.y;
            return Mathf.Clamp(depth, 0f, height);
        }

        private static FieldInfo stormsField;
        private static readonly List<Vector3> stormAt = new List<Vector3>();
        private static readonly List<float> stormRadius = new List<float>();
        private static float stormRange, stormsRead = -10f;

        /// <summary>
        /// Rain at a place, from the running storms: full rain (the rate at which rain harms like
        /// immersion) at a storm's centre, falling off to none at its rain border. Clouds are 3
        /// (cloudy) within a storm's reach, else 0.
        /// </summary>
        private static double Weather(Vector3 at, out double clouds)
        {
            if (Time.time - stormsRead > StepSeconds || Time.time < stormsRead)
            {
                stormsRead = Time.time;
                stormAt.Clear();
                stormRadius.Clear();
                WeatherStorms ws = WeatherStorms.instance;
                if (stormsField == null) stormsField = AccessTools.Field(typeof(WeatherStorms), "storms");
                WanderingStorm[] storms = ws != null ? stormsField?.GetValue(ws) as WanderingStorm[] : null;
                stormRange = global::Weather.instance && global::Weather.instance.currentRegion ? global::Weather.instance.currentRegion.stormRange : 0;
                if (storms != null)
                    foreach (WanderingStorm s in storms)
                    {
                        if (!s || !s.active) continue;
                        stormAt.Add(s.transform.position);
                        stormRadius.Add(s.GetRadius());
                    }
            }
            double rain = 0;
            clouds = 0;
            for (int i = 0; i < stormAt.Count; i++)
            {
                double distance = new Vector2(stormAt[i].x - at.x, stormAt[i].z - at.z).magnitude;
                double reach = stormRadius[i] + Rules.StormRainBorder * Math.Max(0, stormRange);
                if (distance <= stormRadius[i] + stormRange) clouds = 3;
                if (!Rules.InStormRain(distance, stormRadius[i], stormRange) || reach <= 0) continue;
                rain = Math.Max(rain, Rules.RainAtImmersionRate * (1 - distance / reach));
            }
            return rain;
        }

        /// <summary>
        /// Water leaves marks: immersion on every column up to its share of the height, rain on
        /// the top band over the exposed share. Marks grow by a quarter of full per game hour.
        /// </summary>
        private void MarkStain(double hours, float wetShare, float rainShare)
        {
            if (wetShare <= 0f && rainShare <= 0f) return;
            if (stain == null) stain = new byte[StainColumns * StainRows];
            int add = (int)Math.Min(255, Math.Ceiling(hours * 64));
            int rows = Mathf.Clamp(Mathf.CeilToInt(wetShare * StainRows), 0, StainRows);
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < StainColumns; c++) Mark(r, c, add);
            int columns = Mathf.Clamp(Mathf.CeilToInt(rainShare * StainColumns), 0, StainColumns);
            for (int c = 0; c < columns; c++) Mark(StainRows - 1, c, add);
        }

        private void Mark(int row, int column, int add)
        {
            int i = row * StainColumns + column;
            stain[i] = (byte)Math.Min(255, stain[i] + add);
        }

        // ---- showing ------------------------------------------------------------------------------

        internal void RefreshHint()
        {
            if (!item) return;
            if (baseDescription == null) baseDescription = item.description ?? "";
            int water = Settings.WaterHintEnabled && Settings.WaterEnabled && !WaterProof(good) ? Rules.WaterHintPercent(health) : -1;
            int covered = Settings.CoverHintEnabled && cover >= 0f ? Mathf.RoundToInt(cover * 100f) : -1;
            int damage = Settings.CargoDamageHintEnabled && Fragile(item, good) ? Rules.DamagePercent(impact) : -1;
            item.description = baseDescription + Rules.HintSuffix(baseDescription, item.lookText, water, Loans.Find(item) != null, covered, damage);
        }

        internal void RefreshAppearance()
        {
            if (!item) return;
            bool water = Settings.WaterEnabled && !WaterProof(good);
            int kind = water && wetting && Settings.WetOutlineEnabled ? WetOutline.Wet
                : water && drying && Settings.DryingOutlineEnabled ? WetOutline.Drying : WetOutline.None;
            WetOutline.Set(gameObject, kind);
            Stain();
        }

        /// <summary>
        /// Water damage switched on or off: the outline and hint follow at once, and the next step
        /// works out wetting and drying afresh.
        /// </summary>
        internal void RefreshSettings()
        {
            wetting = drying = false;
            nextStep = 0f;
            RefreshHint();
            RefreshAppearance();
        }

        /// <summary>
        /// The stain shader is laid over each renderer as an extra material once the cargo has a
        /// mark or a crack to show.
        /// </summary>
        private void Stain()
        {
            if (!CargoStainMaterial.Shader) return;
            int damage = Fragile(item, good) ? Rules.DamagePercent(impact) : 0;
            bool marks = stain != null && Settings.WaterEnabled && !WaterProof(good);
            if (!marks && damage == 0 && stainMaterials.Count == 0) return;
            MeshRenderer[] renderers = GetComponentsInChildren<MeshRenderer>();
            if (stainMaterials.Count == 0)
                foreach (MeshRenderer r in renderers)
                {
                    if (!r || r.name == WetOutline.ShellName) continue;
                    Material m = new Material(CargoStainMaterial.Shader) { name = "cargo stain" };
                    Material[] had = r.sharedMaterials;
                    Material[] with = new Material[had.Length + 1];
                    Array.Copy(had, with, had.Length);
                    with[had.Length] = m;
                    r.sharedMaterials = with;
                    stainMaterials.Add(m);
                }
            if (marks)
            {
                if (!stainTexture) stainTexture = new Texture2D(StainColumns, StainRows, TextureFormat.Alpha8, false) { name = "cargo stain history" };
                Color32[] pixels = new Color32[stain.Length];
                for (int i = 0; i < stain.Length; i++) pixels[i] = new Color32(0, 0, 0, stain[i]);
                stainTexture.SetPixels32(pixels);
                stainTexture.Apply(false);
            }
            Bounds local = LocalBounds(renderers);
            Vector3 size = local.size;
            Vector4 inverse = new Vector4(size.x > 0 ? 1f / size.x : 0f, size.y > 0 ? 1f / size.y : 0f, size.z > 0 ? 1f / size.z : 0f, 0f);
            int grain = CargoStainMaterial.CrackGrain(renderers);
            int next = 0;
            foreach (MeshRenderer r in renderers)
            {
                if (!r || r.name == WetOutline.ShellName || next >= stainMaterials.Count) continue;
                Material m = stainMaterials[next++];
                if (stainTexture) m.SetTexture(CargoStainMaterial.HistoryId, stainTexture);
                if (CargoStainMaterial.Noise) m.SetTexture(CargoStainMaterial.NoiseId, CargoStainMaterial.Noise);
                m.SetMatrix(CargoStainMaterial.MatrixId, transform.worldToLocalMatrix * r.transform.localToWorldMatrix);
                m.SetVector(CargoStainMaterial.MinId, local.min);
                m.SetVector(CargoStainMaterial.InvSizeId, inverse);
                m.SetFloat(CargoStainMaterial.VisibleId, marks ? 1f : 0f);
                Texture crack = CargoStainMaterial.CrackTexture();
                if (crack) m.SetTexture(CargoStainMaterial.CrackId, crack);
                m.SetFloat(CargoStainMaterial.CrackCutId, Rules.CrackCut(damage));
                m.SetFloat(CargoStainMaterial.CrackGrainId, grain);
                m.SetFloat(CargoStainMaterial.CrackSeedId, crackSeed);
                m.SetColor(CargoStainMaterial.CrackColorId, CargoStainMaterial.CrackColor());
            }
        }

        /// <summary>
        /// The renderers' bounds in the cargo's own space.
        /// </summary>
        private Bounds LocalBounds(MeshRenderer[] renderers)
        {
            bool any = false;
            Bounds b = new Bounds();
            foreach (MeshRenderer r in renderers)
            {
                MeshFilter f = r ? r.GetComponent<MeshFilter>() : null;
                if (!f || !f.sharedMesh || r.name == WetOutline.ShellName) continue;
                Bounds m = f.sharedMesh.bounds;
                Matrix4x4 to = transform.worldToLocalMatrix * r.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = to.MultiplyPoint3x4(new Vector3(
                        (i & 1) == 0 ? m.min.x : m.max.x, (i & 2) == 0 ? m.min.y : m.max.y, (i & 4) == 0 ? m.min.z : m.max.z));
                    if (any) b.Encapsulate(corner); else { b = new Bounds(corner, Vector3.zero); any = true; }
                }
            }
            return b;
        }

        // ---- saving -------------------------------------------------------------------------------

        /// <summary>
        /// The cargo record, made when asked for one that does not exist yet.
        /// </summary>
        private CargoState Record(bool create)
        {
            CargoState record = CargoRecords.Of(item);
            if (record != null || !create || !World.Ready) return record;
            SaveablePrefab prefab = item ? item.GetComponent<SaveablePrefab>() : null;
            if (!prefab || prefab.instanceId <= 0 || good < 0) return null;
            record = new CargoState { id = prefab.instanceId, good = good, health = 100f };
            World.State.cargo.Add(record);
            World.Cargo[record.id] = record;
            return record;
        }

        /// <summary>
        /// Writes the condition into the cargo record. Cargo that is as new needs no record of its
        /// own.
        /// </summary>
        internal void PrepareSave()
        {
            if (!item) return;
            CargoState record = Record(health < 100f || impact > 0f || stain != null);
            if (record == null) return;
            record.health = health;
            record.impact = impact;
            record.stainHistory = stain != null ? (byte[])stain.Clone() : null;
            CaptureParent();
        }

        /// <summary>
        /// Reads the condition back from the cargo record (a loaded game, or an item that joins
        /// the world).
        /// </summary>
        internal void Restore()
        {
            CargoState record = item && World.Ready ? CargoRecords.Of(item) : null;
            if (record != null)
            {
                health = Mathf.Clamp(record.health, 0f, 100f);
                impact = Mathf.Clamp(record.impact, 0f, 100f);
                stain = record.stainHistory != null && record.stainHistory.Length == StainColumns * StainRows ? (byte[])record.stainHistory.Clone() : null;
            }
            cover = -1f;
            lastStep = -1f;
            RefreshHint();
            RefreshAppearance();
        }

        /// <summary>
        /// Notes in the record which saved object (ship) holds the cargo now.
        /// </summary>
        internal void CaptureParent()
        {
            CargoState record = item ? CargoRecords.Of(item) : null;
            SaveablePrefab prefab = item ? item.GetComponent<SaveablePrefab>() : null;
            if (record != null && prefab) record.parent = prefab.GetParentObject();
        }
    }
}
