/*
 * Represents one cell of a month calendar. It reports the day number, whether the date is today
 * and whether it falls outside the displayed month. Its note preview and attachment count are
 * looked up by date in the owner's document days on each read, so they reflect the document's
 * current state. Editing notes and showing attachments are delegated to the owner with this cell's
 * date.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using TradeJournal.Models;

namespace TradeJournal.ViewModels;

public sealed partial class CalendarDayViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _owner;
    private readonly DateOnly _displayedMonth;

    public CalendarDayViewModel(MainWindowViewModel owner, DateOnly date, DateOnly month)
    {
        _owner = owner;
        _displayedMonth = month;
        Date = date;
    }

    public DateOnly Date { get; }
    public string DayNumber => Date.Day.ToString(CultureInfo.InvariantCulture);
    public string FullDate => Date.ToString("dddd, dd MMMM yyyy", CultureInfo.InvariantCulture);
    /// <summary>
    /// Compared against the local clock each time it is read, not fixed at construction.
    /// </summary>
    public bool IsToday => Date == DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// The year is checked too, so the same month of a different year still counts as outside.
    /// </summary>
    public bool IsOutsideMonth => Date.Month != _displayedMonth.Month || Date.Year != _displayedMonth.Year;

    public string AttachmentButtonText
    {
        get
        {
            // Linear search over all days on every read; a date with no day entry shows a count of
            // 0.
            var day = _owner.Document.Days.FirstOrDefault(d => d.Date == Date);
            return $"📎 {day?.Attachments.Count ?? 0}";
        }
    }

    public string NotesPreview
    {
        get
        {
            var notes = _owner.Document.Days.FirstOrDefault(d => d.Date == Date)?.Notes;
            if (string.IsNullOrWhiteSpace(notes)) return "✎ Add note";
            // Notes over 180 characters are cut to their first 180 plus an ellipsis, so a
            // 200-character note shows 180 characters then "…".
            return "✎ " + (notes.Length > 180 ? notes[..180] + "…" : notes);
        }
    }

    [RelayCommand]
    private Task EditNotesAsync() => _owner.EditDayNotesAsync(Date);

    [RelayCommand]
    private Task ShowAttachmentsAsync() => _owner.ShowDayAttachmentsAsync(Date);
}
