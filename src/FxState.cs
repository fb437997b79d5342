using System;

namespace EconomyOverhaul
{
    /// <summary>
    /// Saved state of the currency exchange. Every array holds one entry per currency, except
    /// closes, which holds the daily closing rates of the floating currencies, day after day.
    /// </summary>
    [Serializable]
    public sealed class FxState
    {
        public double[] rates;
        public double[] basis;
        public double[] smooth;
        public double[] cargo;
        public double[] shops;
        public double[] npc;
        public double[] closes;
    }
}
