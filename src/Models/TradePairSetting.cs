/*
 * Per-symbol display flags: visible by default, not a favorite.
 */
namespace TradeJournal.Models;

public sealed class TradePairSetting
{
    public string Symbol { get; set; } = string.Empty;

    public bool IsVisible { get; set; } = true;

    public bool IsFavorite { get; set; }
}
