/*
 * Measure pairs each table port that exists at its own index with its table position, Ratio
 * compares the two layouts' summed pairwise distances, and Rule turns the result into the divisor.
 * Current runs this at most once per frame and logs changes. MaxMove is a separate check that
 * reports how far any port has drifted from its table offset rather than a scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    // Compares the live port layout with reference port coordinates; once the map is wider by at
    // least the dead band, traders' trip distances are divided by the stretch.
    internal static class MapStretch
    {
        // Ratios below this count as no stretch.
        internal const double DeadBand = 1.05;
        // Number of ports in the reference table.
        internal static int ReferencePorts => Reference.Length / 3;

        /// <summary>
        /// Ratios that are not finite or fall below DeadBand become 1.0, so a shrunken map is never
        /// scaled either. For example, 1.04 gives 1.0 and 1.2 gives 1.2.
        /// </summary>
        internal static double Rule(double ratio) => !double.IsNaN(ratio) && !double.IsInfinity(ratio) && ratio >= DeadBand ? ratio : 1.0;

        /// <summary>
        /// Both lists must be index-paired. Summing every pairwise distance gives a
        /// distance-weighted scale: if every distance doubles the result is 2.0. With fewer than
        /// two ports, then stays 0 and the result is 1.0.
        /// </summary>
        internal static double Ratio(IList<Vector2> live, IList<Vector2> vanilla)
        {
            double now = 0, then = 0;
            for (int a = 0; a < live.Count; a++)
                for (int b = a + 1; b < live.Count; b++)
                {
                    now += Vector2.Distance(live[a], live[b]);
                    then += Vector2.Distance(vanilla[a], vanilla[b]);
                }
            return then > 0 ? now / then : 1.0;
        }

        // Largest distance of a reference port from its reference position, measured relative to port 0.
        internal static double MaxMove()
        {
            Port probe = Port.ports != null && Port.ports.Length != 0 ? Port.ports[0] : null;
            // Unity's bool conversion treats both null and destroyed objects as false.
            if (!probe) return 0;
            var origin = probe.transform.position;
            double worst = 0;
            // Port 0 sits at (0, 0) in the table, so subtracting its live position makes the
            // comparison independent of where the map is placed.
            for (int i = 0; i + 2 < Reference.Length; i += 3)
            {
                int p = (int)Reference[i];
                var port = p < Port.ports.Length ? Port.ports[p] : null;
                // Skipping a missing port, or a slot holding a different portIndex, keeps the
                // comparison to ports that can be identified.
                if (!port || port.portIndex != p) continue;
                var now = port.transform.position;
                worst = Math.Max(worst, Math.Sqrt(Math.Pow(now.x - origin.x - Reference[i + 1], 2)
                    + Math.Pow(now.z - origin.z - Reference[i + 2], 2)));
            }
            return worst;
        }

        /// <summary>
        /// Absolute positions are enough here because pairwise distances do not change when the
        /// whole map is shifted. Only x and z, the horizontal plane, are used.
        /// </summary>
        internal static double Measure()
        {
            var live = new List<Vector2>();
            var vanilla = new List<Vector2>();
            for (int i = 0; i + 2 < Reference.Length; i += 3)
            {
                int p = (int)Reference[i];
                var port = Port.ports != null && p < Port.ports.Length ? Port.ports[p] : null;
                // Both lists are appended together, so a skipped port leaves them paired.
                if (!port || port.portIndex != p) continue;
                var t = port.transform.position;
                live.Add(new Vector2(t.x, t.z));
                vanilla.Add(new Vector2(Reference[i + 1], Reference[i + 2]));
            }
            return Ratio(live, vanilla);
        }

        // Port index, x, z for each reference port.
        private static readonly float[] Reference =
        {
            0f, 0f, 0f,
            1f, -5397.4f, 1166.5f,
            2f, -5248.4f, -1884f,
            3f, 3166.7f, -2574.5f,
            4f, -183.1f, -3884.3f,
            5f, -4672.7f, 3778.7f,
            6f, -2057f, 14801.7f,
            9f, 86582f, 2186.5f,
            10f, 89814.6f, 6992.6f,
            11f, 87622.1f, 5294.4f,
            12f, 86291.2f, 9046.2f,
            13f, 84222.9f, -1868.8f,
            14f, 83250.2f, 6177.5f,
            15f, 49354.7f, 83094.3f,
            16f, 52079.1f, 81941.6f,
            17f, 54103.5f, 79507.9f,
            18f, 48822.2f, 86866.6f,
            19f, 45583.5f, 88232.4f,
            20f, 75868.1f, 38358.7f,
            22f, 69676.9f, -26907.4f,
            23f, 72036f, -26600.5f,
            24f, 69077.1f, -25340.7f,
            25f, 68228.9f, -25746.6f,
            26f, 46754.4f, 83295f,
            27f, 50223.4f, 86487.4f,
            28f, 50794.3f, 84932.9f,
            29f, 90940.6f, 3011.2f,
            30f, 82203f, 3945.7f,
            31f, -1537.5f, -3232.2f,
            32f, 3127.8f, 17682.4f,
            33f, 5883f, 26877.8f
        };

        /// <summary>
        /// Time.frameCount is never -1, so the first read always measures.
        /// </summary>
        private static int frame = -1;
        /// <summary>
        /// logged starts at 1, so nothing is logged while the map is unstretched.
        /// </summary>
        private static double current = 1, logged = 1;
        internal static double Current
        {
            get
            {
                if (Time.frameCount == frame) return current;
                frame = Time.frameCount;
                double measured = Measure();
                current = Rule(measured);
                // Measured at most once per frame; logged only when the result moves by more than 0.5%.
                if (Math.Abs(current - logged) > 0.005) { logged = current; Plugin.Log?.LogInfo($"Map stretch {measured:F3}: traders sail distances / {current:F3}."); }
                return current;
            }
        }
    }

}
