/*
 * Reads one MT5 position export from a chosen file, rejects oversized files, unsupported versions,
 * open positions and missing or out-of-range fields, and keeps the raw bytes with the decoded
 * data. Matches decides whether an export belongs to a manual trade that has no exit yet.
 */
using System.IO;
using System.Text.Json;
using TradeJournal.Models;

namespace TradeJournal.Services;

/// <param name="Data">Decoded MetaTrader export.</param>
/// <param name="Bytes">Exact raw bytes of the export file.</param>
/// <param name="FileName">Original host file name.</param>
public sealed record Mt5Import(Mt5Export Data, byte[] Bytes, string FileName);
public static class Mt5ImportService
{
    /// <summary>Reads one file selected by the user. No directory is polled or scanned.</summary>
    public static Mt5Import Read(string path)
    {
        var info = new FileInfo(path);
        // The size is checked before reading, so an oversized file is never loaded into memory.
        if (info.Length > 8L * 1024 * 1024) throw new InvalidDataException("MT5 export is too large.");
        var bytes = File.ReadAllBytes(path);
        var export = JsonSerializer.Deserialize<Mt5Export>(bytes,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("Empty MT5 export.");
        // Version must be 1, Direction exactly Long or Short, the entry year at least 1970, the
        // exit year at most 9900, and the exit not before the entry.
        if (export.Version != 1 || !export.FullyClosed || string.IsNullOrWhiteSpace(export.Server) ||
            string.IsNullOrWhiteSpace(export.Account) || string.IsNullOrWhiteSpace(export.PositionId) ||
            string.IsNullOrWhiteSpace(export.Symbol) || export.Direction is not ("Long" or "Short") ||
            export.EntryTime.Year < 1970 || export.ExitTime.Year > 9900 || export.ExitTime < export.EntryTime ||
            string.IsNullOrWhiteSpace(export.Currency))
            throw new InvalidDataException("Invalid export or position is not fully closed.");
        return new(export, bytes, Path.GetFileName(path));
    }

    /// <summary>Matches only a manual trade without exit over an explicit configured window.</summary>
    public static bool Matches(Trade trade, Mt5Export export, Mt5ConnectorSettings settings)
    {
        // Unmapped journal symbols default to the symbol with .pro appended, so EURUSD becomes
        // EURUSD.pro.
        var symbol = settings.Symbols.GetValueOrDefault(trade.Symbol, trade.Symbol + ".pro");
        // The export entry time is shifted by TimeCorrectionMinutes and compared with each buy-in.
        // With a correction of 60 and a tolerance of 2, an export entry at 09:00 matches a buy-in
        // at 10:01.
        return !trade.Entries.Any(e => e.Kind == TradeEntryKind.Exit) &&
            string.Equals(symbol, export.Symbol, StringComparison.OrdinalIgnoreCase) &&
            trade.Direction == export.Direction &&
            trade.Entries.Any(e => e.Kind == TradeEntryKind.BuyIn &&
                Math.Abs((e.Timestamp - export.EntryTime.AddMinutes(settings.TimeCorrectionMinutes)).TotalMinutes)
                    <= settings.MatchToleranceMinutes);
    }
}
