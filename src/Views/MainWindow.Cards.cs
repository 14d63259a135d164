using Avalonia.Controls;
using TradeJournal.ViewModels;

namespace TradeJournal.Views;

public partial class MainWindow : Window
{
    private partial class CompiledCards
    {
        /// <summary>The entry rows of the open-position card (BuildOpenTrade's item template).</summary>
        public static object BuildOpenTradeEntry(IServiceProvider serviceProvider) => BuildEntryRow();

        public static CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> CreateContext(IServiceProvider? serviceProvider)
            => CompiledAvaloniaXaml.XamlIlContext.CreateContext<MainWindow>(serviceProvider);
    }

    // The item templates of BuildEntryList: open positions use the compiled cards, history the
    // code-built ones.
    private static Control? BuildOpenTradeCard(TradeViewModel trade, INameScope scope) => (Control)CompiledCards.BuildOpenTrade(null!);

    private static Control? BuildOpenAdjustmentCard(BalanceAdjustmentViewModel adjustment, INameScope scope) => (Control)CompiledCards.BuildOpenAdjustment(null!);

    private Control? BuildHistoryTradeCard(TradeViewModel trade, INameScope scope) => BuildTradeCard();

    private static Control? BuildHistoryAdjustmentCard(BalanceAdjustmentViewModel adjustment, INameScope scope) => BuildBalanceEntryCard();
}
