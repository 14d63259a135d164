/*
 * Avalonia user control whose code-behind only loads its XAML layout when constructed.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using TradeJournal.ViewModels;

namespace TradeJournal.Views;

public partial class CalendarView : UserControl
{
    public CalendarView()
    {
        // Loads the XAML layout, so its child controls exist only after this call.
        InitializeComponent();
    }
}
