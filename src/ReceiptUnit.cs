namespace EconomyOverhaul;

/// <summary>
/// What one traded unit amounted to on a receipt row, in the wallet's currency: the price, what
/// water and cargo damage took off it, the loan and interest it repaid, what it was bought for and
/// where, and what the wallet moved. TradeReceipts.Units fills it and AddUnit sums it into a row.
/// </summary>
internal sealed class ReceiptUnit
{
    internal bool Financed;
    internal int Price;
    internal int Water;
    internal int Cargo;
    internal int Loan;
    internal int Interest;
    /// <summary>A shortfall charged in another currency than the wallet's, and that currency.</summary>
    internal int Shortfall;
    internal int ShortfallCurrency;
    internal bool PaidKnown;
    internal int Paid;
    /// <summary>One above the Port.ports index; 0 means no port.</summary>
    internal int PaidPort;
    internal int Wallet;
}
