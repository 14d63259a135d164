/*
 * Holds one release description as values fixed after initialization. Every string property
 * defaults to an empty string rather than null, so an absent value reads as empty text.
 */
namespace TradeJournal.Models;

public sealed class LatestReleaseInfo
{
    public string Product { get; init; } = string.Empty;

    public string Channel { get; init; } = string.Empty;

    public string Version { get; init; } = string.Empty;

    public string Published { get; init; } = string.Empty;

    public string MinimumSupportedVersion { get; init; } = string.Empty;

    public string Url { get; init; } = string.Empty;

    public string Sha256 { get; init; } = string.Empty;

    public long SizeBytes { get; init; }

    public string ReleaseNotes { get; init; } = string.Empty;
}
