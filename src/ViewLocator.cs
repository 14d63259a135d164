/*
 * Maps a view model to its view by turning "ViewModel" into "View" in the full type name and
 * instantiating the type found. If no type is found, it shows a "Not Found" text block; only
 * ViewModelBase instances match.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using TradeJournal.ViewModels;

namespace TradeJournal;

/// <summary>Finds the view for a view model by name: ...ViewModels.XViewModel → ...Views.XView.</summary>
public sealed class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        if (data is null)
            return null;

        // Every occurrence is replaced, so the namespace segment ViewModels also becomes Views.
        var name = data.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);
        return type is null
            ? new TextBlock { Text = "Not Found: " + name }
            : (Control)Activator.CreateInstance(type)!;
    }

    public bool Match(object? data) => data is ViewModelBase;
}
