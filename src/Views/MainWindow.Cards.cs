using Avalonia.Controls;
using TradeJournal.ViewModels;

namespace TradeJournal.Views;

public partial class MainWindow : Window
{
    private partial class XamlClosure_2
    {
        /// <summary>The entry rows of the open-position card (Build_2's item template).</summary>
        public static object Build_3(IServiceProvider serviceProvider) => BuildEntryRow();

        public static CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> CreateContext(IServiceProvider? serviceProvider)
            => CompiledAvaloniaXaml.XamlIlContext.CreateContext<MainWindow>(serviceProvider);
    }

    // The item templates of BuildEntryList: open positions use the compiled cards, history the
    // code-built ones.
    private static Control? BuildOpenTradeCard(TradeViewModel trade, INameScope scope) => (Control)XamlClosure_2.Build_2(null!);

    private static Control? BuildOpenAdjustmentCard(BalanceAdjustmentViewModel adjustment, INameScope scope) => (Control)XamlClosure_2.Build_4(null!);

    private Control? BuildHistoryTradeCard(TradeViewModel trade, INameScope scope) => BuildTradeCard();

    private static Control? BuildHistoryAdjustmentCard(BalanceAdjustmentViewModel adjustment, INameScope scope) => BuildBalanceEntryCard();
}
