namespace TradeJournal.Models;

/// <summary>
/// Font and image style for a journal note.
/// </summary>
public sealed record NoteStyle(
    int Size = 12,
    bool Bold = false,
    bool Italic = false,
    Guid? AttachmentId = null);

/// <summary>
/// Character range with a style.
/// </summary>
public sealed record NoteRun(int Start, int Length, NoteStyle Style);
