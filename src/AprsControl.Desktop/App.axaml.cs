using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using AprsControl.Desktop.Localization;
using AprsControl.Desktop.Views;

namespace AprsControl.Desktop;

public partial class App : Application
{
    private static int _shutdownStarted;

    /// <summary>Services of the running program; null until the framework has initialized.</summary>
    public static AppServices Services { get; private set; } = null!;

    /// <summary>Catalog text of a key in the current UI language.</summary>
    public static string Tr(string key)
    {
        if (Services?.Localizer is { } localizer)
            return localizer.Tr(key);
        return I18n.Catalog(UiLanguagePreference.English).TryGetValue(key, out var text) ? text : key;
    }

    /// <summary>Text of a Shutdown.Step.* code reported by <see cref="ShutdownServicesAsync"/>.</summary>
    public static string ShutdownStepText(string code) => Tr("Shutdown.Step." + code);

    /// <summary>
    /// Stops the background services in order (see <see cref="AppServices.ShutdownAsync"/>). Runs
    /// once; later calls return at once.
    /// </summary>
    public static Task ShutdownServicesAsync(IProgress<string> progress)
    {
        var services = Services;
        if (services is null || Interlocked.Exchange(ref _shutdownStarted, 1) == 1)
            return Task.CompletedTask;
        return services.ShutdownAsync(progress);
    }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        Services ??= AppServices.Create();
        Services.Localizer.Publish(this);
        MapTiles.Attach(Services.Maps);
        UiThemeManager.Apply(Services.Hub.Settings.Get(AprsControl.Data.UiThemePreference.SettingKey));
        UiFonts.Apply(1.0);
        Services.Network.Start();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var main = new MainWindow();
            desktop.MainWindow = main;
            // An OS/session shutdown request runs the window's graceful sequence first; it closes
            // the window itself when done, which ends the program.
            desktop.ShutdownRequested += (_, e) =>
            {
                if (main.RequestGracefulShutdown())
                    e.Cancel = true;
            };
            // Normally done by the window's sequence already; otherwise stopped here, off the
            // UI thread, which no longer runs its loop.
            desktop.Exit += (_, _) =>
                Task.Run(() => ShutdownServicesAsync(new Progress<string>())).Wait(TimeSpan.FromSeconds(15));
        }

        base.OnFrameworkInitializationCompleted();
    }
}
