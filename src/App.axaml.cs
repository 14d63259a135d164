/*
 * Builds the maximized main window at desktop startup and, when it first opens, runs the update
 * flow. It checks for a newer release than the running version, asks the user, downloads the
 * installer behind a progress window, and asks again. It then saves the journal, launches the
 * installer and shuts down. All steps run in order inside one async void handler, whose catch
 * shows any failure in a message dialog.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using System.Reflection;
using TradeJournal.Services;
using TradeJournal.ViewModels;
using TradeJournal.Views;

namespace TradeJournal;

public partial class App : Application
{
    /// <summary>
    /// One instance serves the check, the download and the launch, so the release info it returns
    /// can be handed back to it.
    /// </summary>
    private readonly AppUpdateService appUpdateService = new();

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            MainWindow mainWindow = new()
            {
                DataContext = new MainWindowViewModel(),
                WindowState = WindowState.Maximized
            };

            desktop.MainWindow = mainWindow;
            // The update flow waits for Opened so its dialogs have a visible owner to be modal
            // over.
            mainWindow.Opened += MainWindow_Opened;
        }

        base.OnFrameworkInitializationCompleted();
    }

    private async void MainWindow_Opened(object? sender, EventArgs e)
    {
        if (sender is not MainWindow mainWindow)
        {
            return;
        }

        // Unsubscribing first means the flow runs only for the first opening.
        mainWindow.Opened -= MainWindow_Opened;

        try
        {
            Version currentVersion = GetCurrentVersion();
            Models.LatestReleaseInfo? availableUpdate =
                await appUpdateService.GetAvailableUpdateAsync(currentVersion);
            if (availableUpdate == null)
            {
                return;
            }

            bool shouldInstall = await new UpdatePromptWindow(
                    availableUpdate.Version,
                    availableUpdate.Published)
                .ShowDialog<bool>(mainWindow);
            if (!shouldInstall)
            {
                return;
            }

            UpdateDownloadWindow downloadWindow = new();
            downloadWindow.Show(mainWindow);

            string installerPath;
            try
            {
                // Progress<T> captures the current synchronization context, here the UI thread.
                // UpdateProgress callbacks raised during the download are posted back there, so
                // they can safely touch the window.
                Progress<UpdateDownloadProgress> progress =
                    new(downloadWindow.UpdateProgress);
                installerPath = await appUpdateService.DownloadInstallerAsync(
                    availableUpdate,
                    progress);
            }
            finally
            {
                // The progress window closes whether the download succeeds or throws; an exception
                // then reaches the outer catch.
                downloadWindow.Close();
            }

            bool shouldRestart = await UpdatePromptWindow.CreateQuestion(
                    "Install now?",
                    "The download completed successfully.")
                .ShowDialog<bool>(mainWindow);
            if (!shouldRestart)
            {
                return;
            }

            // A failed save cancels the install, so unsaved work is not lost at shutdown, and
            // FileStatusText is appended to explain why. If the data context is not a
            // MainWindowViewModel, saving is skipped and the install goes ahead.
            if (mainWindow.DataContext is MainWindowViewModel journal &&
                !await journal.SavePackageAsync())
            {
                await ShowMessageAsync(
                    mainWindow,
                    "Journal Not Saved",
                    "Save the journal before installing the update. " +
                    journal.FileStatusText);
                return;
            }

            appUpdateService.LaunchInstaller(installerPath);
            // Outside a classic desktop lifetime the installer still launches but the app stays
            // open.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.Shutdown();
            }
        }
        catch (Exception ex)
        {
            await ShowMessageAsync(mainWindow, "Update Failed", ex.Message);
        }
    }

    /// <summary>
    /// Prefers the free-form informational version when TryParseVersion accepts it, then the
    /// assembly version, then 0.0.
    /// </summary>
    private static Version GetCurrentVersion()
    {
        // GetEntryAssembly can return null, so this assembly is the fallback.
        Assembly assembly = Assembly.GetEntryAssembly() ?? typeof(App).Assembly;
        string? informationalVersion = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informationalVersion) &&
            AppUpdateService.TryParseVersion(informationalVersion, out Version? parsedVersion))
        {
            return parsedVersion;
        }

        return assembly.GetName().Version ?? new Version(0, 0);
    }

    private static Task ShowMessageAsync(
        MainWindow owner,
        string title,
        string message)
    {
        Window window = new()
        {
            Title = title,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Border
            {
                Padding = new Thickness(24),
                Child = new StackPanel
                {
                    Spacing = 18,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = message,
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap
                        },
                        new Button
                        {
                            Content = "OK",
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                            MinWidth = 100
                        }
                    }
                }
            }
        };

        // The OK button is found again by index 1. Reordering the children breaks this lookup, and
        // the button would then not close the window.
        if (window.Content is Border { Child: StackPanel stackPanel } &&
            stackPanel.Children[1] is Button okButton)
        {
            okButton.Click += (_, _) => window.Close();
        }

        // The returned task completes when the dialog closes.
        return window.ShowDialog(owner);
    }
}
