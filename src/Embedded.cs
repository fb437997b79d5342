using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    // Embedded CSV loading; editing the deployed CSVs never changes a game here.
    internal static class Embedded
    {
        internal static IEnumerable<string[]> Csv(string name, bool header = true)
        {
            // The resource opens lazily, on first enumeration; a missing name gives a null stream,
            // which throws.
            using (var reader = new StreamReader(typeof(Embedded).Assembly.GetManifestResourceStream("EconomyOverhaul.Data." + name)))
            {
                if (header) reader.ReadLine();
                string line;
                while ((line = reader.ReadLine()) != null) yield return line.Split(',');
            }
        }

        // The embedded data names that start with prefix, without the "EconomyOverhaul.Data." root.
        internal static IEnumerable<string> Names(string prefix)
        {
            const string root = "EconomyOverhaul.Data.";
            foreach (string name in typeof(Embedded).Assembly.GetManifestResourceNames())
                if (name.StartsWith(root + prefix, System.StringComparison.Ordinal)) yield return name.Substring(root.Length);
        }
    }
}
