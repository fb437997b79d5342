// Stand-in for the game's DebugMarketTracker: the market tuning values (soft cap, price margins, speeds) the markets read.
using System.Runtime.CompilerServices;
using UnityEngine;

public class DebugMarketTracker : MonoBehaviour
{
    public static DebugMarketTracker instance;
    public static float goodsAmountSoftCap;
    public static float marketProductionMult;
    public static float marketSpeedMult;
    public float negativePriceMult;
    public float positivePriceMult;
    public float finalMarketSpeed;
    public float missionProfitShareLocal;
    public float missionProfitShareWorld;
    public float missionDistanceFee;
    public float missionFinalMult;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        marketSpeedMult = finalMarketSpeed;
    }
}
