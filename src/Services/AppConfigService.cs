using System.IO;
using System.Text.Json;
using TradeJournal.Models;

namespace TradeJournal.Services;

/// <summary>
/// Keeps the per-user settings (the last journal) in config.json beside the sessions folder of
/// JournalFileService. A missing or unreadable file gives a new AppConfig.
/// </summary>
public sealed class AppConfigService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Velvitro", "TradeJournal", "config.json");

    public async Task<AppConfig> LoadAsync()
    {
        try
        {
            await using var input = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<AppConfig>(input, JsonOptions) ?? new AppConfig();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AppConfig();
        }
    }

    public async Task SaveAsync(AppConfig config)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(config, JsonOptions));
        File.Move(temporary, path, true);
    }
}
