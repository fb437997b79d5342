// Stand-in for the game's TransactionCategory: the kinds of money movement the game books.
public enum TransactionCategory
{
    Buying,
    FinanceOther,
    Other,
    Ownership
}
