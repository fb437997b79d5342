namespace EconomyOverhaul
{
	/// <summary>One row of the supply sheet.</summary>
	internal sealed class SupplyRow
	{
		/// <summary>
		/// LearnFromReports treats a port with no row as tier 0.
		/// </summary>
		public int Port, Tier, Region;
		public float[] Production;
	}
}
