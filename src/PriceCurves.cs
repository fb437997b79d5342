using System;

namespace EconomyOverhaul;

/// <summary>
/// Price profiles from goods.csv reshape how a good's price answers supply. Staples respond early
/// and move little, luxuries respond late and move far. Goods without a profile keep the game's
/// linear response and multipliers. The GetGoodPriceAtSupply transpiler calls
/// NativeInverseResponse, SurplusMultiplier and DeficitMultiplier by name.
/// </summary>
internal static class PriceCurves
{
    // Indexed by PriceProfile: Staple, ConsumerGoods, Industrial, Precious, Luxury.
    private static readonly float[] Shape = { 0.75f, 1f, 1f, 1.25f, 1.5f };
    private static readonly float[] Surplus = { 0.8f, 1f, 1f, 1.2f, 1.3f };
    private static readonly float[] Deficit = { 0.8f, 1f, 1.1f, 1.3f, 1.5f };

    internal static bool TryProfile(int good, out PriceProfile profile)
    {
        PriceProfile? found = Content.Good(good)?.Profile;
        profile = found ?? PriceProfile.Staple;
        return found.HasValue;
    }

    internal static float SurplusMultiplier(float multiplier, int good)
    {
        return TryProfile(good, out PriceProfile p) ? multiplier * Surplus[(int)p] : multiplier;
    }

    internal static float DeficitMultiplier(float multiplier, int good)
    {
        return TryProfile(good, out PriceProfile p) ? multiplier * Deficit[(int)p] : multiplier;
    }

    /// <summary>
    /// How far supply has pushed the price, 0 at zero supply and 1 once |supply| reaches cap. A cap
    /// of 0 or less counts as fully pushed.
    /// </summary>
    internal static double Response(double supply, double cap, int good)
    {
        double t = cap > 0 ? Math.Min(1, Math.Abs(supply) / cap) : 1;
        return Curve(t, good);
    }

    /// <summary>
    /// Stands in for the game's Mathf.InverseLerp(a, b, value) in GetGoodPriceAtSupply, with the
    /// good's curve laid over the result.
    /// </summary>
    internal static float NativeInverseResponse(float a, float b, float value, int good)
    {
        return (float)Curve(UnityEngine.Mathf.InverseLerp(a, b, value), good);
    }

    private static double Curve(double t, int good)
    {
        return TryProfile(good, out PriceProfile p) ? Math.Pow(Math.Max(0, t), Shape[(int)p]) : t;
    }
}
