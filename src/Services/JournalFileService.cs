/*
 * Manages one open journal per service instance. A per-journal working directory under a sessions
 * root, guarded by an exclusive lock file, holds an unpacked journal.json, the attachment files
 * and the saved file's hash. LoadAsync or CreateAsync must run first to start the session. After
 * that, CheckpointAsync records edits in the working copy and marks it dirty, ImportAsync copies
 * attachment files in, and SaveAsync packs everything into a zip package that is verified before
 * it replaces the target. A leftover dirty marker makes the next load recover the working copy
 * instead of reading the file, and CloseClean removes the working directory only when no dirty
 * marker remains.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TradeJournal.Models;

namespace TradeJournal.Services;

public sealed class JournalFileService : IDisposable
{
    /// <summary>
    /// The same indented JSON form is used for the working copy, for package contents and when
    /// parsing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Full path of the folder that holds one lock file and one working directory per journal.
    /// </summary>
    private readonly string sessionsRoot;
    /// <summary>
    /// Serializes CheckpointAsync and SaveAsync, so a checkpoint cannot rewrite journal.json or the
    /// dirty marker while a save reads or compares them.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Opened with FileShare.None while a session is active; a non-null value means a journal is
    /// open, and Dispose releases it.
    /// </summary>
    private FileStream? sessionLock;
    private string sourcePath = string.Empty;
    /// <summary>
    /// Hex SHA-256 of the journal file as last loaded or saved, used to detect outside changes
    /// before saving; it is null after CreateAsync.
    /// </summary>
    private string expectedHash = string.Empty;
    public string WorkingDirectory { get; private set; } = string.Empty;
    /// <summary>
    /// Set when LoadAsync restored the working copy from an earlier unsaved session instead of
    /// reading the file.
    /// </summary>
    public bool WasRecovered { get; private set; }

    public JournalFileService(string? sessionsRoot = null)
    {
        // Defaults to a Sessions folder under local application data, and is normalized with
        // GetFullPath so that CloseClean can compare it with a directory's parent.
        this.sessionsRoot = Path.GetFullPath(
            sessionsRoot ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Velvitro", "TradeJournal", "Sessions"));
    }

    /// <summary>
    /// Claims the session for a path. The identity is the SHA-256 hex of the upper-cased full path,
    /// so paths that differ only in case share one lock and one working directory.
    /// </summary>
    private void StartSession(string path)
    {
        // One instance handles one journal; opening another journal needs a new instance.
        if (sessionLock is not null)
            throw new InvalidOperationException("A journal is already open in this session.");
        sourcePath = Path.GetFullPath(path);
        Directory.CreateDirectory(sessionsRoot);
        // Always 64 hex characters, which CloseClean checks before it deletes the directory.
        var identity = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sourcePath.ToUpperInvariant())));
        try
        {
            // An IOException while opening the lock exclusively is reported as the journal being
            // open elsewhere, and no working directory is touched.
            sessionLock = new FileStream(Path.Combine(sessionsRoot, identity + ".lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            throw new IOException("This journal is already open in another Trade Journal window.");
        }
        WorkingDirectory = Path.Combine(sessionsRoot, identity);
        Directory.CreateDirectory(Path.Combine(WorkingDirectory, "attachments"));
    }

    /// <summary>
    /// Returns the uppercase hex SHA-256 of the file's content, or null when the file does not
    /// exist.
    /// </summary>
    private static string? HashFile(string path)
    {
        if (!File.Exists(path)) return null;
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Starts the session, then either recovers the dirty working copy or reads the file, which may
    /// be a zip package or plain JSON. Any failure releases the lock through Dispose and rethrows.
    /// </summary>
    public async Task<TradeJournalDocument> LoadAsync(string path)
    {
        StartSession(path);
        try
        {
            return await Task.Run(() =>
            {
                // A dirty marker means checkpoints were written that no save cleared, so the
                // working copy replaces the file on disk and that session's stored hash is kept
                // for conflict checks.
                if (File.Exists(Path.Combine(WorkingDirectory, "dirty")))
                {
                    var recovered = ReadDocument(File.ReadAllBytes(Path.Combine(WorkingDirectory, "journal.json")));
                    ValidateAttachments(recovered);
                    expectedHash = JsonSerializer.Deserialize<string>(File.ReadAllText(Path.Combine(WorkingDirectory, "source-hash.json")))!;
                    WasRecovered = true;
                    return recovered;
                }
                // Hashed before reading, so a later save can detect edits made to the file while
                // it is open.
                expectedHash = HashFile(path)!;
                using var input = File.OpenRead(path);
                TradeJournalDocument document;
                // Zip files start with the bytes 'P','K'. Anything else is parsed as bare JSON,
                // whose attachment files must already be in the working directory or validation
                // fails.
                if (input.ReadByte() == 'P' && input.ReadByte() == 'K')
                {
                    // Rewinds after the two-byte probe so the archive reader sees the whole file.
                    input.Position = 0;
                    using var archive = new ZipArchive(input, ZipArchiveMode.Read);
                    document = ReadArchiveDocument(archive);
                    foreach (var attachment in AllAttachments(document))
                    {
                        // Each listed attachment needs an entry of exactly its recorded size,
                        // which is unpacked into the working directory under its id.
                        var entry = archive.GetEntry(ArchivePath(attachment)) ?? throw new InvalidDataException("An attachment is missing from the journal package.");
                        if (entry.Length != attachment.Size) throw new InvalidDataException("An attachment has an invalid size.");
                        using var source = entry.Open();
                        using var output = File.Create(GetAttachmentPath(attachment));
                        source.CopyTo(output);
                    }
                }
                else
                {
                    input.Position = 0;
                    using var memory = new MemoryStream();
                    input.CopyTo(memory);
                    document = ReadDocument(memory.ToArray());
                }
                ValidateAttachments(document);
                // The fresh working copy and source hash are written without a dirty marker, so
                // closing without edits leaves nothing to recover.
                WriteAtomic(Path.Combine(WorkingDirectory, "journal.json"), JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions));
                WriteSourceHash();
                return document;
            });
        }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// Needs a path that does not exist yet and has no recoverable working copy; otherwise the lock
    /// is released before throwing. The document is then checkpointed, which leaves a dirty marker
    /// until the first save.
    /// </summary>
    public async Task CreateAsync(string path, TradeJournalDocument document)
    {
        StartSession(path);
        if (File.Exists(path) || File.Exists(Path.Combine(WorkingDirectory, "dirty")))
        {
            Dispose();
            throw new IOException("A journal or recoverable session with this name already exists. Open it or choose another name.");
        }
        // No file exists yet, so in SaveAsync the same-journal check compares this null with
        // HashFile's null for the missing target.
        expectedHash = null!;
        WriteSourceHash();
        WriteAtomic(Path.Combine(WorkingDirectory, "journal.json"), JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions));
        await CheckpointAsync(document);
    }

    /// <summary>
    /// Yields trade attachments, then each trade entry's attachments, then day attachments;
    /// ReadDocument rejects ids that repeat anywhere across them.
    /// </summary>
    public static IEnumerable<JournalAttachment> AllAttachments(TradeJournalDocument document) =>
        document.Trades.SelectMany(t => t.Attachments.Concat(t.Entries.SelectMany(e => e.Attachments)))
        .Concat(document.Days.SelectMany(d => d.Attachments));
    private static string ArchivePath(JournalAttachment attachment) => $"attachments/{attachment.Id:N}";
    public string GetAttachmentPath(JournalAttachment attachment) => Path.Combine(WorkingDirectory, "attachments", attachment.Id.ToString("N"));
    /// <summary>
    /// Parses the JSON and replaces null collections with empty ones so that later code can
    /// enumerate them directly. Rejects duplicate day dates, and any attachment with an empty id, a
    /// negative size, a blank file name or an id used twice.
    /// </summary>
    private static TradeJournalDocument ReadDocument(byte[] bytes)
    {
        var document = JsonSerializer.Deserialize<TradeJournalDocument>(bytes, JsonOptions) ?? throw new InvalidDataException("Invalid journal data.");
        document.Settings ??= new();
        document.Trades ??= [];
        document.BalanceAdjustments ??= [];
        document.Days ??= [];
        if (document.Days.Select(day => day.Date).Distinct().Count() != document.Days.Count)
            throw new InvalidDataException("The journal contains duplicate calendar days.");
        foreach (var day in document.Days) { day.Attachments ??= []; day.Notes ??= string.Empty; }
        foreach (var trade in document.Trades)
        {
            trade.Attachments ??= [];
            trade.Entries ??= [];
            foreach (var entry in trade.Entries) entry.Attachments ??= [];
        }
        var attachments = AllAttachments(document).ToList();
        if (attachments.Any(a => a.Id == Guid.Empty || a.Size < 0 || string.IsNullOrWhiteSpace(a.FileName)) ||
            attachments.Select(a => a.Id).Distinct().Count() != attachments.Count)
            throw new InvalidDataException("Invalid or duplicate attachment identifiers.");
        return document;
    }
    private static TradeJournalDocument ReadArchiveDocument(ZipArchive archive)
    {
        // Two entries with the same ordinal name are rejected so that each lookup by name is
        // unambiguous.
        if (archive.Entries.GroupBy(e => e.FullName, StringComparer.Ordinal).Any(g => g.Count() != 1)) throw new InvalidDataException("Duplicate archive entries.");
        var entry = archive.GetEntry("journal.json") ?? throw new InvalidDataException("The package has no journal.json.");
        // Caps journal.json at 64 MiB (64 × 1024 × 1024 bytes) before it is buffered in memory.
        if (entry.Length > 64L * 1024 * 1024) throw new InvalidDataException("Journal metadata is too large.");
        using var input = entry.Open();
        using var memory = new MemoryStream();
        input.CopyTo(memory);
        return ReadDocument(memory.ToArray());
    }
    /// <summary>
    /// Throws for the first attachment whose working file is missing, has a different length, or
    /// has a different hash when one is recorded (compared as case-insensitive hex).
    /// </summary>
    private void ValidateAttachments(TradeJournalDocument document)
    {
        foreach (var attachment in AllAttachments(document))
            if (!File.Exists(GetAttachmentPath(attachment)) || new FileInfo(GetAttachmentPath(attachment)).Length != attachment.Size || (!string.IsNullOrEmpty(attachment.Sha256) && !string.Equals(HashFile(GetAttachmentPath(attachment)), attachment.Sha256, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Attachment is missing or incomplete: " + attachment.FileName);
    }
    /// <summary>
    /// Writes to path plus .tmp, flushes to disk, then moves it over the target, so the target is
    /// replaced only after the full content is written.
    /// </summary>
    private static void WriteAtomic(string path, byte[] bytes)
    {
        var temporary = path + ".tmp";
        using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            output.Write(bytes);
            output.Flush(true);
        }
        File.Move(temporary, path, true);
    }
    /// <summary>
    /// Stores expectedHash as a JSON string, or null, so a recovered session can restore it.
    /// </summary>
    private void WriteSourceHash() => WriteAtomic(Path.Combine(WorkingDirectory, "source-hash.json"), JsonSerializer.SerializeToUtf8Bytes(expectedHash));
    /// <summary>
    /// Serializes before waiting on the gate. The dirty marker is written before journal.json, so
    /// whichever copy of journal.json is present is recovered next time.
    /// </summary>
    public async Task CheckpointAsync(TradeJournalDocument document)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions);
        await gate.WaitAsync();
        try { await Task.Run(() => { WriteAtomic(Path.Combine(WorkingDirectory, "dirty"), []); WriteAtomic(Path.Combine(WorkingDirectory, "journal.json"), bytes); }); }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Copies the stream into the working directory under a new id, then records its size and hash;
    /// only the file-name part of name is kept. Needs an open session, and a failure deletes the
    /// partial file.
    /// </summary>
    public async Task<JournalAttachment> ImportAsync(Stream input, string name)
    {
        var attachment = new JournalAttachment { FileName = Path.GetFileName(name) };
        var path = GetAttachmentPath(attachment);
        try
        {
            await using (var output = File.Create(path)) await input.CopyToAsync(output);
            attachment.Size = new FileInfo(path).Length;
            attachment.Sha256 = await Task.Run(() => HashFile(path)) ?? string.Empty;
            return attachment;
        }
        catch { File.Delete(path); throw; }
    }
    /// <summary>
    /// Reparses the serialized bytes into a snapshot so that validation and packaging follow
    /// exactly what is written. Under the gate it builds a package in a uniquely named temporary
    /// file, reads it back to verify it, then swaps it in.
    /// </summary>
    public async Task SaveAsync(string path, TradeJournalDocument document)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions);
        var snapshot = ReadDocument(bytes);
        await gate.WaitAsync();
        try
        {
            await Task.Run(() =>
            {
                var fullTarget = Path.GetFullPath(path);
                // The opened path, compared case-insensitively, means a plain save; any other path
                // is Save As, which must not overwrite an existing file.
                var sameJournal = string.Equals(fullTarget, sourcePath, StringComparison.OrdinalIgnoreCase);
                // Stops if the file on disk differs from the last loaded or saved version,
                // including when it was deleted.
                if (sameJournal && HashFile(fullTarget) != expectedHash)
                    throw new IOException("The journal was changed or removed outside this application. Use Save As to preserve both versions.");
                if (!sameJournal && File.Exists(fullTarget)) throw new IOException("Save As requires a new file name.");
                ValidateAttachments(snapshot);
                var temporary = fullTarget + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                    {
                        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true))
                        {
                            using (var metadata = archive.CreateEntry("journal.json").Open()) metadata.Write(bytes);
                            // Attachment entries use Fastest compression, while journal.json uses
                            // the default level.
                            foreach (var attachment in AllAttachments(snapshot))
                            using (var input = File.OpenRead(GetAttachmentPath(attachment)))
                            using (var entryOutput = archive.CreateEntry(ArchivePath(attachment), CompressionLevel.Fastest).Open())
                                input.CopyTo(entryOutput);
                        }
                        // The archive is disposed first (leaveOpen is true), so its central
                        // directory is written before the flush to disk.
                        output.Flush(true);
                    }
                    // Reopens the temporary package to confirm that journal.json parses and that
                    // each attachment entry matches the snapshot's size and hash.
                    using (var readback = ZipFile.OpenRead(temporary))
                    {
                        ReadArchiveDocument(readback);
                        foreach (var attachment in AllAttachments(snapshot))
                        {
                            var entry = readback.GetEntry(ArchivePath(attachment))!;
                            using var stream = entry.Open();
                            var hash = Convert.ToHexString(SHA256.HashData(stream));
                            if (entry.Length != attachment.Size || (!string.IsNullOrEmpty(attachment.Sha256) && !string.Equals(hash, attachment.Sha256, StringComparison.OrdinalIgnoreCase)))
                                throw new InvalidDataException("Attachment verification failed while saving.");
                        }
                    }
                    // Checked again just before replacing, because the file may have changed while
                    // the package was built.
                    if (sameJournal && HashFile(fullTarget) != expectedHash) throw new IOException("The journal changed during saving. Use Save As.");
                    // A target that is not a zip is an older plain JSON journal, so a copy with a
                    // .legacy-<guid>.json suffix is kept beside it.
                    if (File.Exists(fullTarget))
                    {
                        using var legacy = File.OpenRead(fullTarget);
                        if (legacy.ReadByte() != 'P' || legacy.ReadByte() != 'K')
                            File.Copy(fullTarget, fullTarget + ".legacy-" + Guid.NewGuid().ToString("N") + ".json");
                    }
                    // Replace swaps an existing target in place; Move handles a target that does
                    // not exist yet.
                    if (File.Exists(fullTarget)) File.Replace(temporary, fullTarget, null);
                    else File.Move(temporary, fullTarget);
                    // Only a save to the opened path resets the baseline hash and may clear the
                    // dirty marker, and only when the last checkpoint equals the saved bytes. Save
                    // As leaves the session bound to the opened path.
                    if (sameJournal)
                    {
                        expectedHash = HashFile(fullTarget)!;
                        WriteSourceHash();
                        var checkpoint = File.ReadAllBytes(Path.Combine(WorkingDirectory, "journal.json"));
                        if (checkpoint.AsSpan().SequenceEqual(bytes)) File.Delete(Path.Combine(WorkingDirectory, "dirty"));
                    }
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            });
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Deletes the working directory only when no dirty marker exists, and after checking that it
    /// sits directly under the sessions root, has a 64-hex-digit name and is not a reparse point.
    /// IO and access errors are ignored.
    /// </summary>
    public void CloseClean()
    {
        if (sessionLock is not null && !File.Exists(Path.Combine(WorkingDirectory, "dirty")))
        {
            // The lock keeps other windows out until the directory is removed.
            try
            {
                var directory = new DirectoryInfo(Path.GetFullPath(WorkingDirectory));
                if (directory.Parent?.FullName != sessionsRoot ||
                    directory.Name.Length != 64 || directory.Name.Any(c => !Uri.IsHexDigit(c)) ||
                    directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException("Unexpected working directory; automatic cleanup was skipped.");
                directory.Delete(true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        Dispose();
    }
    /// <summary>
    /// Removes the dirty marker so that unsaved checkpoints are deleted along with the working
    /// directory.
    /// </summary>
    public void DiscardSavedWorkingCopy() { File.Delete(Path.Combine(WorkingDirectory, "dirty")); CloseClean(); }
    /// <summary>
    /// Releasing the lock lets another window open this journal; the working directory stays on
    /// disk.
    /// </summary>
    public void Dispose() { sessionLock?.Dispose(); sessionLock = null; }
}
