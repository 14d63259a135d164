/*
 * Builds a window for editing one day's notes next to every attachment linked to that day. The
 * constructor finds the journal day for the date and fills a NotesEditor with its notes. It adds a
 * format toolbar that stays in step with the editor's selection style. It also lists attachment
 * cards from the day itself and from each trade with an entry on that date. AddSection stores each
 * shown attachment in the shared dictionary and makes its card draggable, and the dragging field
 * tells the editor's drop handlers which card is in flight. Open buttons and activated links both
 * go through OpenAsync, and the caller reads Accepted after closing to decide whether to keep
 * Editor's content.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TradeJournal.Models;
using TradeJournal.Services;
using TradeJournal.ViewModels;

namespace TradeJournal.Views;

public sealed class DailyNotesWindow : Window
{
    /// <summary>
    /// Filled by AddSection and keyed by attachment Id, so an attachment listed twice keeps one
    /// entry; the drop handler looks up the dragged id here.
    /// </summary>
    private readonly Dictionary<Guid, JournalAttachment> attachments = [];
    private readonly MainWindowViewModel vm;
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.LightGray };
    /// <summary>
    /// Holds the id of a card while its drag runs and is cleared in the finally block, so drags
    /// that start outside this window are refused by DragOver.
    /// </summary>
    private Guid? dragging;

    public NotesEditor Editor { get; }
    /// <summary>
    /// Set to true only by Save; Cancel or closing the window leaves it false.
    /// </summary>
    public bool Accepted { get; private set; }

    public DailyNotesWindow(MainWindowViewModel vm,DateOnly date)
    {
        this.vm=vm;
        var journalDay=vm.Document.Days.FirstOrDefault(d=>d.Date==date);
        Title="Daily Notes · "+date.ToString("dd MMMM yyyy",System.Globalization.CultureInfo.InvariantCulture);
        Width=1250;Height=820;MinWidth=850;MinHeight=500;WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=Brush.Parse("#1E1E1E");
        // With no stored day the editor starts with empty text and no runs, and the version falls
        // back to 2, so the last argument is true only for a stored version below 2.
        Editor=new NotesEditor(journalDay?.Notes??"",journalDay?.NoteRuns??[],(journalDay?.NoteFormatVersion??2)<2);
        var toolbar=new StackPanel{Orientation=Orientation.Horizontal,Spacing=6};
        // syncing is raised while SelectionStyleChanged updates the toggles, so those programmatic
        // IsChecked changes are not sent back to the editor as Format calls.
        var sizeButtons=new Dictionary<int,ToggleButton>();bool syncing=false;
        foreach(var option in new[]{("S",12),("H1",20),("H2",16),("H3",14)}){
            // The size is copied into a local so each Click lambda captures its own value; only S
            // (12) starts checked.
            var size=option.Item2;var button=new ToggleButton{Content=option.Item1,Focusable=false,MinWidth=40,IsChecked=size==12};
            sizeButtons[size]=button;ToolTip.SetTip(button,$"{option.Item1} · {size}px");
            // Size buttons react to Click rather than IsCheckedChanged, so the style sync that
            // checks and unchecks them never reformats text.
            button.Click+=(_,_)=>Editor.Format(size:size);toolbar.Children.Add(button);}
        var bold=new ToggleButton{Content="F",FontWeight=FontWeight.Bold,Focusable=false,MinWidth=40,Margin=new Thickness(12,0,0,0)};
        var italic=new ToggleButton{Content="C",FontStyle=FontStyle.Italic,Focusable=false,MinWidth=40};
        ToolTip.SetTip(bold,"Bold");ToolTip.SetTip(italic,"Italic");
        bold.IsCheckedChanged+=(_,_)=>{if(!syncing)Editor.Format(bold:bold.IsChecked==true);};
        italic.IsCheckedChanged+=(_,_)=>{if(!syncing)Editor.Format(italic:italic.IsChecked==true);};
        // Only the button whose key equals style.Size is checked, so a selection at 18 px leaves
        // all four size buttons unchecked.
        Editor.SelectionStyleChanged+=style=>{
            syncing=true;
            foreach(var button in sizeButtons)button.Value.IsChecked=button.Key==style.Size;
            bold.IsChecked=style.Bold;italic.IsChecked=style.Italic;
            syncing=false;};
        toolbar.Children.Add(bold);toolbar.Children.Add(italic);
        var editorPanel=new Grid{RowDefinitions=new("Auto,*,Auto"),RowSpacing=12};
        editorPanel.Children.Add(toolbar);
        Grid.SetRow(Editor,1);editorPanel.Children.Add(Editor);
        var hint=new TextBlock{Text="Drag attachments into your notes. Ctrl+click a link to open it.",Foreground=Brushes.Gray,TextWrapping=TextWrapping.Wrap,FontSize=12};
        Grid.SetRow(hint,2);editorPanel.Children.Add(hint);
        var files=new StackPanel{Spacing=16};
        AddSection(files,"Daily attachments",journalDay?.Attachments??[]);
        // A trade qualifies if any entry falls on the date, but all of its entries are then
        // listed, including those from other days.
        foreach(var trade in vm.Document.Trades.Where(t=>t.Entries.Any(e=>DateOnly.FromDateTime(e.Timestamp)==date)).OrderBy(t=>t.SequenceNumber))
        {
            var panel=new StackPanel{Spacing=10};
            panel.Children.Add(new TextBlock{Text=$"{vm.FormatTradeNumber(trade.SequenceNumber)} · {trade.Symbol} · {trade.Direction}",FontSize=17,FontWeight=FontWeight.SemiBold});
            AddSection(panel,"Entire trade",trade.Attachments);
            foreach(var entry in trade.Entries.OrderBy(e=>e.Timestamp))
                AddSection(panel,$"{(entry.Kind==TradeEntryKind.BuyIn?"Buy-In":entry.Kind.ToString())} · {entry.Timestamp:yyyy-MM-dd HH:mm}",entry.Attachments);
            files.Children.Add(new Border{BorderBrush=Brush.Parse("#444444"),BorderThickness=new(1),CornerRadius=new(8),Padding=new(12),Child=panel});
        }
        var right=new Grid{RowDefinitions=new("Auto,*"),RowSpacing=12};
        right.Children.Add(new TextBlock{Text="Attachments",FontSize=19,FontWeight=FontWeight.SemiBold});
        var scroll=new ScrollViewer{Content=files};Grid.SetRow(scroll,1);right.Children.Add(scroll);
        var editorGrid=new Grid{ColumnDefinitions=new("*,18,*")};
        editorGrid.Children.Add(editorPanel);Grid.SetColumn(right,2);editorGrid.Children.Add(right);
        var splitter=new GridSplitter{Width=8,HorizontalAlignment=HorizontalAlignment.Center,Background=Brush.Parse("#333333")};
        Grid.SetColumn(splitter,1);editorGrid.Children.Add(splitter);
        var save=new Button{Content="Save"};var cancel=new Button{Content="Cancel",IsCancel=true};
        save.Click+=(_,_)=>{Accepted=true;Close();};cancel.Click+=(_,_)=>Close();
        var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Spacing=8};
        actions.Children.Add(cancel);actions.Children.Add(save);
        var grid=new Grid{RowDefinitions=new("Auto,*,Auto,Auto"),RowSpacing=14,Margin=new(20)};
        grid.Children.Add(new TextBlock{Text=date.ToString("dddd, dd MMMM yyyy",System.Globalization.CultureInfo.InvariantCulture),FontSize=23});
        Grid.SetRow(editorGrid,1);grid.Children.Add(editorGrid);
        Grid.SetRow(status,2);grid.Children.Add(status);
        Grid.SetRow(actions,3);grid.Children.Add(actions);
        Content=grid;
        DragDrop.SetAllowDrop(Editor,true);
        // The Link effect is offered only while one of this window's cards is being dragged; other
        // drag data shows no drop effect.
        Editor.AddHandler(DragDrop.DragOverEvent,(_,e)=>{e.Handled=true;e.DragEffects=dragging.HasValue?DragDropEffects.Link:DragDropEffects.None;},Avalonia.Interactivity.RoutingStrategies.Direct|Avalonia.Interactivity.RoutingStrategies.Bubble);
        Editor.AddHandler(DragDrop.DropEvent,(_,e)=>{
            e.Handled=true;
            // An id with no entry in the dictionary is ignored; otherwise the attachment goes in
            // at the text index under the drop point.
            if(dragging is Guid id&&attachments.TryGetValue(id,out var file))
                Editor.InsertAttachment(file,Editor.IndexAt(Editor.PresenterPoint(e)));
        },Avalonia.Interactivity.RoutingStrategies.Direct|Avalonia.Interactivity.RoutingStrategies.Bubble);
        Editor.LinkActivated+=async id=>{
            // Links are resolved against the whole document instead of the local dictionary, so a
            // link to an attachment not listed here still opens.
            var file=JournalFileService.AllAttachments(vm.Document).FirstOrDefault(a=>a.Id==id);
            if(file is null)status.Text="This attachment has been removed from the journal.";
            else await OpenAsync(file);
        };
    }

    private void AddSection(StackPanel parent,string title,IEnumerable<JournalAttachment> files)
    {
        // The sequence is materialized once so the heading count and the card loop see the same
        // items.
        var attachmentFiles=files.ToArray();
        var panel=new StackPanel{Spacing=6};
        panel.Children.Add(new TextBlock{Text=$"{title} ({attachmentFiles.Length})",Foreground=Brushes.LightGray,FontWeight=FontWeight.SemiBold});
        if(attachmentFiles.Length==0)panel.Children.Add(new TextBlock{Text="No attachments",Foreground=Brushes.Gray,FontSize=12});
        foreach(var file in attachmentFiles)
        {
            attachments[file.Id]=file;
            var row=new Grid{ColumnDefinitions=new("*,Auto"),ColumnSpacing=8};
            row.Children.Add(new TextBlock{Text=file.FileName,VerticalAlignment=VerticalAlignment.Center,TextWrapping=TextWrapping.Wrap});
            var open=new Button{Content="Open",FontSize=12};open.Click+=async(_,_)=>await OpenAsync(file);
            Grid.SetColumn(open,1);row.Children.Add(open);
            var card=new Border{Background=Brush.Parse("#292929"),CornerRadius=new(5),Padding=new(10),Child=row};
            // Each card has its own press origin and press event, captured by its handlers;
            // releasing the button clears the origin.
            Point? start=null;PointerPressedEventArgs? pressed=null;
            card.PointerPressed+=(_,e)=>{if(e.GetCurrentPoint(card).Properties.IsLeftButtonPressed){start=e.GetPosition(card);pressed=e;}};
            card.PointerReleased+=(_,_)=>start=null;
            card.PointerMoved+=async(_,e)=>{
                // A drag starts once horizontal plus vertical movement reaches 5 px, for example 3
                // right and 2 down; 2 and 2 sums to 4 and is ignored.
                if(start is not {} origin||!e.GetCurrentPoint(card).Properties.IsLeftButtonPressed||Math.Abs(e.GetPosition(card).X-origin.X)+Math.Abs(e.GetPosition(card).Y-origin.Y)<5)return;
                // Clearing start stops later move events during the same press from starting a
                // second drag.
                start=null;dragging=file.Id;
                try{
                    using var transfer=new DataTransfer();
                    var item=new DataTransferItem();item.SetText(file.Id.ToString());transfer.Add(item);
                    // The stored press event is used as the trigger because the drag must start
                    // from the original pointer press.
                    await DragDrop.DoDragDropAsync(pressed!,transfer,DragDropEffects.Link);
                }finally{dragging=null;}
            };
            panel.Children.Add(card);
        }
        parent.Children.Add(panel);
    }

    private async Task OpenAsync(JournalAttachment file)
    {
        try
        {
            // Any failure here, in path lookup, image decoding, copying or launching, ends in the
            // catch and is shown in the status line instead of being thrown.
            var path=vm.AttachmentPath(file);
            var ext=Path.GetExtension(file.FileName).ToLowerInvariant();
            // The extension is lower-cased first, so ".PNG" and ".png" both open in the built-in
            // image viewer.
            if(new[]{".png",".jpg",".jpeg",".gif",".bmp",".webp"}.Contains(ext))
            {
                // Because the dialog is awaited, the bitmap is disposed only after the viewer
                // window closes.
                using var bitmap=new Bitmap(path);
                var viewer=new Window{Title=file.FileName,Width=1000,Height=750,WindowStartupLocation=WindowStartupLocation.CenterOwner,Content=new Image{Source=bitmap,Stretch=Stretch.Uniform}};
                await viewer.ShowDialog(this);
            }
            else
            {
                // Copy each file to its own private opening directory so generic
                // names (PDF, TXT, DOCX, etc.) cannot collide across attachments.
                var directory=Path.Combine(Path.GetDirectoryName(path)!,"open",file.Id.ToString("N"));
                Directory.CreateDirectory(directory);
                // GetFileName drops any directory part of the stored name, so the copy stays
                // inside the per-attachment folder.
                var safeName=Path.GetFileName(file.FileName);
                foreach(var invalid in Path.GetInvalidFileNameChars())safeName=safeName.Replace(invalid,'_');
                // A name left empty, blank, "." or ".." by the replacement falls back to
                // "attachment" so that Combine yields a file path.
                if(string.IsNullOrWhiteSpace(safeName)||safeName=="."||safeName=="..")safeName="attachment";
                var opened=Path.Combine(directory,safeName);
                // Overwrite is allowed so that opening the same attachment again replaces the
                // earlier copy.
                File.Copy(path,opened,true);
                // UseShellExecute hands the copy to the operating system, which opens it with the
                // default application for its type.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(opened){UseShellExecute=true});
            }
        }
        catch(Exception error){status.Text="Could not open attachment: "+error.Message;}
    }
}
