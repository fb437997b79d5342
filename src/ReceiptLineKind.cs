namespace EconomyOverhaul;

/// <summary>
/// How a receipt line is drawn: Plain in ink, Rule as a dividing line, Profit green or red by sign,
/// Shortfall in red.
/// </summary>
internal enum ReceiptLineKind { Plain, Rule, Profit, Shortfall }
