/*
 * Opens the mt5 flyout anchored to mt5Info when the pointer enters it or it is clicked, and
 * refills it with notifications built from the window's view model each time. A static helper
 * builds a ContentControl template that draws a Border around a ContentPresenter, passing the
 * control's properties through template bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using TradeJournal.ViewModels;

namespace TradeJournal.Views;

public partial class MainWindow : Window
{
    private void Mt5Info_PointerEntered(object? sender, PointerEventArgs e)
    {
        OpenMt5Flyout();
    }

    private void Mt5Info_Click(object? sender, RoutedEventArgs e)
    {
        OpenMt5Flyout();
    }

    private void OpenMt5Flyout()
    {
        // already open: leave it as it is
        if (mt5Flyout.IsOpen) return;

        // Without a MainWindowViewModel as DataContext there is nothing to build the list from, so
        // hovering or clicking does nothing.
        if (DataContext is not MainWindowViewModel vm) return;

        // rebuild content so the list reflects current VM state at the moment of opening
        mt5Flyout.Content = vm.CreateMt5Notifications();
        mt5Flyout.ShowAt(mt5Info);
    }

    private static FuncControlTemplate<ContentControl> CreateContentTemplate()
    {
        return new FuncControlTemplate<ContentControl>((_, _) =>
        {
            var presenter = new ContentPresenter();
            // Template bindings forward the templated control's values, so setting Content,
            // alignment, Foreground or Padding on the control reaches the presenter.
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
            presenter.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
            presenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

            // Background, border brush, thickness and corner radius go on the wrapping Border, so
            // the presenter's Padding sits inside the drawn border.
            var border = new Border { Child = presenter };
            border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
            border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));

            return border;
        });
    }
}
