/*
 * Builds trade numbers by putting a fixed prefix before the sequence number, zero-padded to a
 * minimum width. With prefix "T" and 3 digits, 7 becomes "T007" and 1234 becomes "T1234", because
 * padding never truncates.
 */
using System.Globalization;

namespace TradeJournal.Services;

/// <summary>Formats trade numbers as prefix plus a zero-padded sequence number.</summary>
public sealed class TradeNumberGenerator
{
    public const string DefaultPrefix = "T";
    public const int DefaultMinimumDigits = 3;

    private readonly string prefix;
    private readonly int minimumDigits;

    public TradeNumberGenerator(string prefix, int minimumDigits)
    {
        if (minimumDigits is < 1 or > 12)
            throw new ArgumentException("The minimum number of digits must be between 1 and 12.");
        this.prefix = prefix;
        this.minimumDigits = minimumDigits;
    }

    public string Format(int sequenceNumber)
        => prefix + sequenceNumber.ToString(new string('0', minimumDigits), CultureInfo.CurrentCulture);
}
