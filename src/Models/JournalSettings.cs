namespace TradeJournal.Models;

/// <summary>
/// Settings for a journal. They are stored per document so different accounts can have different rules.
/// </summary>
public sealed class JournalSettings
{
    public string TradeNumberPrefix { get; set; } = "T";

    public int MinimumDigits { get; set; } = 3;

    public int NextSequenceNumber { get; set; } = 1;

    public List<TradePairSetting> TradePairs { get; set; } = [];

    public string AccountCurrency { get; set; } = "EUR";

    public bool RecoveryDebtEnabled { get; set; } = true;

    /// <summary>
    /// Configuration for the MT5 export folders.
    /// </summary>
    public Mt5ConnectorSettings Mt5Connector { get; set; } = new() { Enabled = false };

    /// <summary>
    /// Saves the active journal automatically.
    /// </summary>
    public bool AutosaveEnabled { get; set; } = true;

    /// <summary>
    /// Minutes between checks while autosave is enabled.
    /// </summary>
    public int AutosaveIntervalMinutes { get; set; } = 5;

    /// <summary>
    /// Description templates kept in the journal document, so everyone who works with it
    /// shares them.
    /// </summary>
    public List<string> BuyInDescriptionTemplates { get; set; } = [];

    public List<string> WhileDescriptionTemplates { get; set; } = [];

    public List<string> ExitDescriptionTemplates { get; set; } = [];
}

/// <summary>
/// Configuration of the MT5 reader integration.
/// </summary>
public sealed class Mt5ConnectorSettings
{
    public bool Enabled { get; set; }

    /// <summary>
    /// Monitors the configured folder and imports new exports automatically.
    /// </summary>
    public bool AutoImport { get; set; }

    /// <summary>
    /// Folder containing the MT5 reader exports.
    /// </summary>
    public string ExportFolder { get; set; } = "";

    public int TimeCorrectionMinutes { get; set; }

    /// <summary>
    /// Tolerance when comparing a manual entry with the same MT5 entry after time
    /// correction.
    /// </summary>
    public int MatchToleranceMinutes { get; set; } = 15;

    /// <summary>
    /// Maps MT5 symbols to journal symbols, e.g. "NDX100.x" -> "NSDQ100".
    /// </summary>
    public Dictionary<string, string> Symbols { get; set; } = [];
}

/// <summary>
/// JSON envelope written by the MT5 export script. Each export carries an absolute
/// account balance.
/// </summary>
public sealed class Mt5Export
{
    public int Version { get; set; }

    public string Server { get; set; } = "";

    public string Account { get; set; } = "";

    public string PositionId { get; set; } = "";

    public string Symbol { get; set; } = "";

    public string Direction { get; set; } = "";

    public DateTime EntryTime { get; set; }

    public DateTime ExitTime { get; set; }

    public string Currency { get; set; } = "";

    public bool FullyClosed { get; set; }

    /// <summary>
    /// Required in every payload.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired]
    public decimal AccountBalance { get; set; }

    /// <summary>
    /// Marks a snapshot whose balance may already contain earlier deals.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired]
    public bool HistoricalBalance { get; set; }

    public string Key => $"{Server.Length}:{Server}:{Account}:{PositionId}";

}
