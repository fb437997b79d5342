namespace EconomyOverhaul;

/// <summary>
/// One printed line of a receipt row's detail: a label, a signed amount in Currency, the port it
/// names (one above the Port.ports index, 0 for none) and a per-unit figure (0 for none).
/// </summary>
internal struct ReceiptLine
{
    internal string Label;
    internal long Value;
    internal ReceiptLineKind Kind;
    internal int Currency;
    internal int Port;
    internal double Each;
}
