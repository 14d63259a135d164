/*
 * A multi-line Avalonia text box that keeps one NoteStyle per character (size, bold, italic and an
 * optional attachment id) and draws them through a custom presenter. Every text edit is diffed
 * against the last known text so the style list stays the same length as the text. Selection
 * changes feed a typing style that new characters take, and Format applies size, bold or italic
 * changes to the selection or current line. The editor keeps its own undo and redo stacks of text
 * and style snapshots, handles its own mouse selection, and reports Ctrl-clicks on attachment text
 * through LinkActivated.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Utilities;
using TradeJournal.Models;

namespace TradeJournal.Views;

public sealed class NotesEditor : TextBox
{
    /// <summary>
    /// One entry per character of the current text; the handlers rely on its count matching the
    /// text length, and Runs collapses it for layout and saving.
    /// </summary>
    private readonly List<NoteStyle> styles = [];
    /// <summary>
    /// Set while the code itself assigns Text, so the change handlers neither record undo nor
    /// re-diff text whose styles are already in place.
    /// </summary>
    private bool restoring;
    private string previous = "";
    /// <summary>
    /// Each entry is a full snapshot of text and a copy of the style list, so undoing restores
    /// formatting along with the text.
    /// </summary>
    private readonly Stack<(string Text, List<NoteStyle> Styles)> undo = [], redo = [];
    private StyledPresenter? presenter;
    /// <summary>
    /// Character index where a mouse drag began; non-null only while the left button is held after
    /// a single click.
    /// </summary>
    private int? selectionAnchor;

    public NoteStyle TypingStyle { get; set; } = new(12, false, false);
    public event Action<NoteStyle>? SelectionStyleChanged;
    public event Action<Guid>? LinkActivated;

    public NotesEditor(string text, IEnumerable<NoteRun> runs, bool legacySizes = false)
    {
        AcceptsReturn = true; TextWrapping = TextWrapping.Wrap; FontSize = 12; IsUndoEnabled = false;
        Foreground = Brushes.White; Background = Brush.Parse("#252526");
        previous = text; Text = text;
        // Each character starts at size 12; runs then overwrite the ranges they cover.
        styles.AddRange(Enumerable.Repeat(new NoteStyle(12, false, false), text.Length));
        // Run bounds are clipped to the text, and Start + Length is summed as long so a huge
        // length cannot overflow. With legacySizes, 10 becomes 12, 12 becomes 14, 14 becomes 16,
        // 18 becomes 20 and anything else 12; otherwise only 12, 14, 16 and 20 are kept and other
        // sizes fall back to 12.
        foreach (var run in runs)
            for (var i = Math.Max(0, run.Start); i < Math.Min(text.Length, (long)run.Start + run.Length); i++)
                styles[i] = run.Style with { Size = legacySizes
                    ? (run.Style.Size == 10 ? 12 : run.Style.Size == 18 ? 20 : run.Style.Size == 14 ? 16 :
                        run.Style.Size == 12 ? 14 : 12)
                    : run.Style.Size is 12 or 14 or 16 or 20 ? run.Style.Size : 12 };
        // The template puts the styled presenter inside a scroll viewer, with selection and caret
        // bound two-way to the box.
        Template = new FuncControlTemplate<TextBox>((box, scope) =>
        {
            presenter = new StyledPresenter(this) { Name = "PART_TextPresenter", TextWrapping = TextWrapping.Wrap,
                FontSize = 12, Foreground = Brushes.White };
            scope.Register("PART_TextPresenter", presenter);
            presenter.Bind(TextPresenter.TextProperty, new Binding("Text") { Source = this });
            presenter.Bind(TextPresenter.CaretIndexProperty, new Binding("CaretIndex") { Source = this, Mode = BindingMode.TwoWay });
            presenter.Bind(TextPresenter.SelectionStartProperty, new Binding("SelectionStart") { Source = this, Mode = BindingMode.TwoWay });
            presenter.Bind(TextPresenter.SelectionEndProperty, new Binding("SelectionEnd") { Source = this, Mode = BindingMode.TwoWay });
            presenter.SelectionBrush = Brush.Parse("#555555");
            presenter.CaretBrush = Brushes.White;
            var scroller = new ScrollViewer { Name = "PART_ScrollViewer", Content = presenter,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
            scope.Register("PART_ScrollViewer", scroller);
            return new Border { Background = Background, Padding = new(14), BorderBrush = Brush.Parse("#484848"),
                BorderThickness = new(1), CornerRadius = new(6), Child = scroller };
        });
        // A common prefix and suffix between the old and new text locate the edited span. For
        // "abc" becoming "abXc", first is 2 and last is 1, so no styles are removed and one
        // TypingStyle is inserted at index 2. The suffix loop is bounded by length minus first so
        // prefix and suffix never overlap.
        TextChanged += (_, _) =>
        {
            if (restoring) return;
            var current = Text ?? "";
            if (current == previous) return;
            // The snapshot is taken before styles change, so undo returns to the state before this
            // edit.
            Remember();
            var first = 0; while (first < previous.Length && first < current.Length && previous[first] == current[first]) first++;
            var last = 0; while (last < previous.Length - first && last < current.Length - first &&
                previous[previous.Length - 1 - last] == current[current.Length - 1 - last]) last++;
            styles.RemoveRange(first, previous.Length - first - last);
            // Typed text never inherits an attachment id, so typing next to a link does not extend
            // it.
            styles.InsertRange(first, Enumerable.Repeat(TypingStyle with { AttachmentId = null }, current.Length - first - last));
            previous = current;
            presenter?.Refresh();
        };
        PropertyChanged += (_, e) =>
        {
            // Skipped while the style list is out of step with the text, since indexing it would
            // use stale positions.
            if (restoring || styles.Count != (Text?.Length ?? 0)) return;
            if (e.Property == SelectionStartProperty || e.Property == SelectionEndProperty)
            {
                // With no selection, the character before the caret sets the style; with a
                // selection, its first character does.
                var index = SelectionStart == SelectionEnd ? Math.Max(0, CaretIndex - 1) : Math.Min(SelectionStart, SelectionEnd);
                if (index < styles.Count) TypingStyle = styles[index] with { AttachmentId = null };
                SelectionStyleChanged?.Invoke(TypingStyle);
            }
        };
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // Ctrl+Z undoes; Ctrl+Y or Ctrl+Shift+Z redoes. The built-in undo is disabled in the
            // constructor so it cannot act on these keys as well.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control) && e.Key is Key.Z or Key.Y)
            {
                e.Handled = true;
                Restore(e.Key == Key.Y || e.KeyModifiers.HasFlag(KeyModifiers.Shift));
            }
        }, RoutingStrategies.Bubble, false);
        AddHandler(PointerPressedEvent, (_, e) =>
        {
            if (presenter is null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            var index = IndexAt(e.GetPosition(presenter));
            // A Ctrl-click on a character carrying an attachment id raises LinkActivated instead
            // of moving the caret.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control) && index < styles.Count && styles[index].AttachmentId is { } id)
            {
                e.Handled = true;
                LinkActivated?.Invoke(id);
                return;
            }
            // Double and triple clicks go to the TextBox base handler for word and line selection.
            if (e.ClickCount > 1) return;
            Focus();
            // Shift-click extends from the current selection start; a plain click anchors at the
            // clicked character.
            selectionAnchor = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? SelectionStart : index;
            CaretIndex = index;
            SelectionStart = selectionAnchor.Value;
            SelectionEnd = index;
            // Capturing the pointer keeps move events arriving while the drag leaves the control.
            e.Pointer.Capture(this);
            e.Handled = true;
        }, RoutingStrategies.Bubble, false);
        AddHandler(PointerMovedEvent, (_, e) =>
        {
            if (selectionAnchor is not { } anchor || presenter is null ||
                !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            var index = IndexAt(e.GetPosition(presenter));
            CaretIndex = index;
            SelectionStart = anchor;
            SelectionEnd = index;
            e.Handled = true;
        }, RoutingStrategies.Bubble, false);
        AddHandler(PointerReleasedEvent, (_, e) =>
        {
            if (selectionAnchor is null) return;
            selectionAnchor = null;
            e.Pointer.Capture(null);
            e.Handled = true;
        }, RoutingStrategies.Bubble, false);
        // Losing capture ends the drag so later moves do not keep extending the selection.
        PointerCaptureLost += (_, _) => selectionAnchor = null;
    }

    /// <summary>TextBox marks every press handled; single presses are left to the editor's own handler above.</summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        if (e.ClickCount > 1) base.OnPointerPressed(e);
    }

    private sealed class StyledPresenter(NotesEditor editor) : TextPresenter
    {
        public void Refresh()
        {
            InvalidateTextLayout();
            InvalidateMeasure();
            InvalidateVisual();
        }

        /// <summary>
        /// Each run becomes a text style override, with attachment text underlined. Before the
        /// first layout pass Bounds.Width is 0, so width is left unbounded.
        /// </summary>
        protected override TextLayout CreateTextLayout()
        {
            var runs = editor.Runs().Select(run => new ValueSpan<TextRunProperties>(run.Start, run.Length,
                new GenericTextRunProperties(new Typeface(FontFamily, run.Style.Italic ? FontStyle.Italic : FontStyle.Normal,
                    run.Style.Bold ? FontWeight.Bold : FontWeight.Normal), run.Style.Size,
                    run.Style.AttachmentId is null ? null : TextDecorations.Underline, Brushes.White))).ToArray();
            return new TextLayout(Text, new Typeface(FontFamily), 12, Brushes.White, textWrapping: TextWrapping.Wrap,
                maxWidth: Bounds.Width > 0 ? Bounds.Width : double.PositiveInfinity, textStyleOverrides: runs);
        }
    }

    private void Remember()
    {
        undo.Push((previous, styles.ToList()));
        redo.Clear();
    }

    /// <summary>
    /// The current state goes onto the opposite stack before the popped one is applied, so undo and
    /// redo can be chained. The caret is clamped because the restored text may be shorter.
    /// </summary>
    private void Restore(bool forward)
    {
        var from = forward ? redo : undo;
        var to = forward ? undo : redo;
        if (!from.TryPop(out var value)) return;
        to.Push((previous, styles.ToList()));
        restoring = true; styles.Clear(); styles.AddRange(value.Styles); previous = value.Text; Text = value.Text;
        restoring = false; CaretIndex = Math.Min(CaretIndex, value.Text.Length); presenter?.Refresh();
    }

    public void Format(int? size = null, bool? bold = null, bool? italic = null)
    {
        TypingStyle = TypingStyle with { Size = size ?? TypingStyle.Size, Bold = bold ?? TypingStyle.Bold, Italic = italic ?? TypingStyle.Italic, AttachmentId = null };
        var start = Math.Min(SelectionStart, SelectionEnd);
        var end = Math.Max(SelectionStart, SelectionEnd);
        // With no selection, a size change covers the caret's whole line. For "ab\ncd" with the
        // caret at 4, start becomes 3 and no later newline gives end 5, so "cd" is resized.
        if (start == end && size is not null && previous.Length > 0)
        {
            start = start == 0 ? 0 : previous.LastIndexOf('\n', Math.Min(previous.Length - 1, start - 1)) + 1;
            end = previous.IndexOf('\n', Math.Min(CaretIndex, previous.Length));
            if (end < 0) end = previous.Length;
        }
        // An empty range, such as bold with no selection, only changes TypingStyle and records no
        // undo step.
        if (start < end)
        {
            Remember();
            for (var i = start; i < end; i++) styles[i] = styles[i] with { Size = size ?? styles[i].Size,
                Bold = bold ?? styles[i].Bold, Italic = italic ?? styles[i].Italic };
        }
        presenter?.Refresh();
        SelectionStyleChanged?.Invoke(TypingStyle);
        Focus();
    }

    /// <summary>
    /// Merges neighbouring characters whose styles are equal into runs; empty text gives an empty
    /// list.
    /// </summary>
    public List<NoteRun> Runs()
    {
        List<NoteRun> runs = [];
        for (var i = 0; i < styles.Count;)
        {
            var next = i + 1;
            while (next < styles.Count && styles[next] == styles[i]) next++;
            runs.Add(new(i, next - i, styles[i]));
            i = next;
        }
        return runs;
    }

    /// <summary>
    /// Hit testing can report a position past the text, so it is clamped to the valid range 0 to
    /// text length.
    /// </summary>
    public int IndexAt(Point point) => presenter is null
        ? 0
        : Math.Clamp(presenter.TextLayout.HitTestPoint(point).TextPosition, 0, previous.Length);

    /// <summary>
    /// The link text is "[FileName]" styled with the attachment id. The restoring flag stops the
    /// TextChanged diff from restyling it with a plain TypingStyle.
    /// </summary>
    public void InsertAttachment(JournalAttachment attachment, int index)
    {
        index = Math.Clamp(index, 0, previous.Length);
        Remember();
        var text = $"[{attachment.FileName}]";
        restoring = true;
        styles.InsertRange(index, Enumerable.Repeat(TypingStyle with { AttachmentId = attachment.Id }, text.Length));
        previous = previous.Insert(index, text);
        Text = previous;
        restoring = false;
        CaretIndex = index + text.Length;
        presenter?.Refresh();
        Focus();
    }

    /// <summary>
    /// Drop positions are measured against the presenter so they can be passed to IndexAt, falling
    /// back to the editor before the template is applied.
    /// </summary>
    public Point PresenterPoint(DragEventArgs e) => e.GetPosition(presenter ?? (Visual)this);
}
