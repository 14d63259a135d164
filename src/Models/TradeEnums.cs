namespace TradeJournal.Models;

/// <summary>Stage of a trade entry; the order is the order of a trade's life.</summary>
public enum TradeEntryKind
{
    BuyIn,
    While,
    Exit
}

public enum BalanceAdjustmentKind
{
    Deposit,
    Withdrawal
}

public enum TradeDirection
{
    Long,
    Short
}
