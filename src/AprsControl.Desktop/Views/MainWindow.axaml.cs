/*
 * Hosts the desktop shell: nav buttons swap cached page instances into PageHost, the dashboard
 * embeds the chat view, and the map and emergency lists each live either inside a DockablePane or
 * in a floating window. A pair of floating flags decides which instance is live and which one
 * refresh calls reach. The constructor subscribes to hub, network and localizer events, and each
 * handler moves its work onto the UI thread before touching controls. Bursty events go through
 * one-shot DispatcherTimers that restart on every event, so a burst produces one refresh. Closing
 * is cancelled once so a shutdown overlay can tear down the floating windows and services before a
 * second, allowed close.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using AprsControl.Core.Aprs;
using AprsControl.Core.Rfl;
using AprsControl.Core.Util;
using AprsControl.Data;
using AprsControl.Data.Repositories;
using AprsControl.Desktop.Sound;
using AprsControl.Services;

namespace AprsControl.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Tag for the extra combo row that opens Setup instead of switching profiles; the placeholder
    /// row that shows the live connection text uses an empty tag instead.
    /// </summary>
    private const string SetupProfileTag = "__setup__";

    /// <summary>
    /// Assigned by the constructor and cleared by the final allowed close, so other code can reach
    /// the shell only while it is alive.
    /// </summary>
    public static MainWindow? Current { get; private set; }

    /// <summary>
    /// Each page is created once and reused; navigation only changes which instance PageHost shows,
    /// so page state survives tab switches.
    /// </summary>
    private readonly ChatView _chat = new();
    private readonly ListsView _lists = new();
    private readonly MapView _map = new();
    private readonly OpsView _ops = new();
    private readonly SetupView _setup = new();
    private readonly HelpView _help = new();
    private readonly DashboardView _dashboard = new();

    /// <summary>
    /// The map pane holds _map and the emergency pane holds _lists; while the content floats, the
    /// pane shows a hint placeholder in its place.
    /// </summary>
    private readonly DockablePane _mapDock = new();
    private readonly DockablePane _emergencyDock = new();

    /// <summary>
    /// Created on undock and only hidden on dock; the next undock discards it and builds a fresh
    /// one, and shutdown discards it too.
    /// </summary>
    private TacticalMapWindow? _mapWindow;
    private EmergencyWindow? _emergencyWindow;
    /// <summary>
    /// True while the floating window's view is the live one; ActiveLists, RefreshMaps,
    /// RefreshMapUnread and the dock toggles all branch on these flags.
    /// </summary>
    private bool _mapFloating;
    private bool _emergencyFloating;
    /// <summary>
    /// The nav button carrying the "active" class; every page switch removes the class here before
    /// adding it to the new button.
    /// </summary>
    private Button? _activeNav;

    /// <summary>
    /// Cancelled during shutdown; its token is passed to the hub start, and the Opened handler
    /// swallows the OperationCanceledException this can cause.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    private readonly DispatcherTimer _unreadBadgeTimer;
    private readonly DispatcherTimer _emergencyPulseTimer;
    private readonly DispatcherTimer _stationRefreshTimer;
    /// <summary>
    /// Callsigns in the emergency banner in arrival order, deduplicated ignoring case; it is
    /// cleared only when the banner is closed.
    /// </summary>
    private readonly List<string> _emergencyBannerStations = new();
    /// <summary>
    /// Both begin as no-op implementations so calls before the window opens are harmless; the
    /// Opened handler replaces them with platform versions when available.
    /// </summary>
    private ITaskbarUnreadBadge _taskbarUnreadBadge = new NoOpTaskbarUnreadBadge();
    private ITrayMessageNotifier _trayMessageNotifier = new NoOpTrayMessageNotifier();
    /// <summary>
    /// Last unread total pushed to the badge, tray and title; reset to -1 when the badge is rebuilt
    /// or a push fails, so the stored value no longer claims to match what is shown.
    /// </summary>
    private int _lastTaskbarUnreadCount = -1;
    /// <summary>
    /// Pack id the banner's Open button passes to the inbox; null while the banner shows a
    /// file-transfer failure or is hidden.
    /// </summary>
    private string? _ics213BannerPackId;
    private string _displayVersion = "";
    /// <summary>
    /// _allowClose lets the next Closing pass through; _shutdownBusy stops a second shutdown
    /// sequence from starting while one is running.
    /// </summary>
    private bool _allowClose;
    private bool _shutdownBusy;
    /// <summary>
    /// Raised while code fills or reselects the status combo, so RadioProfileStatus_Changed ignores
    /// those programmatic selection changes instead of switching profiles.
    /// </summary>
    private bool _loadingStatusProfiles;
    /// <summary>
    /// Set once a saved position has been applied, so a later Opened event does not move the window
    /// again.
    /// </summary>
    private bool _restoredPosition;
    // True only when a usable window size was read from the settings table. First-run and
    // bad stored sizes use UiShell's plan instead.
    private bool _hadStoredSize;
    /// <summary>
    /// True when the pre-open layout used a fallback screen; OnMainWindowOpened then replaces a
    /// first-run size with a plan computed from the real screen.
    /// </summary>
    private bool _usedScreenFallback;

    public MainWindow()
    {
        // Layout is applied before any handler is attached and before the window shows, so the
        // first frame already has the stored or planned size.
        InitializeComponent();
        Current = this;
        ApplyWindowLayout();
        // Opened handlers run in the order they are added, so this sizing and position restore
        // runs before the async start-up handler added further down.
        Opened += (_, _) => OnMainWindowOpened();
        // 75 ms debounce: QueueTaskbarUnreadBadgeRefresh restarts the timer and Tick stops it
        // before refreshing, so three changes 20 ms apart give one refresh 75 ms after the last.
        _unreadBadgeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(75) };
        _unreadBadgeTimer.Tick += (_, _) =>
        {
            _unreadBadgeTimer.Stop();
            RefreshTaskbarUnreadBadge();
        };
        // Same restart-on-event pattern at 250 ms for station changes: heard presence reloads,
        // maps redraw only if their data changed, and the dashboard summary updates.
        _stationRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _stationRefreshTimer.Tick += (_, _) =>
        {
            _stationRefreshTimer.Stop();
            _chat.ReloadHeardPresence();
            RefreshMaps(ifChanged: true);
            _dashboard.RefreshSummary();
        };

        // Computed here and again on language change, because the brand and title texts are format
        // templates that embed the version.
        var version = AppVersionInfo.GetDisplayVersion(System.Reflection.Assembly.GetExecutingAssembly());
        ApplyLocalizedChrome(version);
        // Chat lives inside the dashboard, which is the page shown for the "map" tag.
        _dashboard.ChatHost.Content = _chat;
        // Each pane is attached once; its DockRequested and ShowFloatRequested events route to the
        // same dock and float methods the floating windows use.
        _mapDock.Attach(_map);
        _emergencyDock.Attach(_lists);
        _mapDock.DockRequested += DockMap;
        _mapDock.ShowFloatRequested += ShowFloatingMap;
        _emergencyDock.DockRequested += DockEmergency;
        _emergencyDock.ShowFloatRequested += ShowFloatingEmergency;
        // Start-up page matches the "map" tag, the dashboard, with NavMap as the tracked active
        // button.
        _activeNav = NavButtonFor("map");
        PageHost.Content = PageFor("map");

        // Hub events can be raised off the UI thread, so every handler posts its work to the
        // dispatcher before touching any control.
        App.Services.Hub.LogLine += line =>
            Dispatcher.UIThread.Post(() => _ops.AppendLog(line));
        App.Services.Hub.StationsChanged += () =>
            Dispatcher.UIThread.Post(QueueStationRefresh);
        // Direct and group chat changes do identical work: reload thread list and bubbles, update
        // map unread markers, then debounce the unread badge.
        App.Services.Hub.Chat.ThreadsChanged += () =>
            Dispatcher.UIThread.Post(() => { _chat.ReloadThreads(); _chat.ReloadBubbles(); RefreshMapUnread(); QueueTaskbarUnreadBadgeRefresh(); });
        App.Services.Hub.GroupChat.ThreadsChanged += () =>
            Dispatcher.UIThread.Post(() => { _chat.ReloadThreads(); _chat.ReloadBubbles(); RefreshMapUnread(); QueueTaskbarUnreadBadgeRefresh(); });
        // Incoming notices from direct and group chat share one handler, which takes the thread
        // key the event supplies.
        App.Services.Hub.Chat.IncomingMessage += thread =>
            Dispatcher.UIThread.Post(() => HandleIncomingMessageNotice(thread));
        App.Services.Hub.GroupChat.IncomingMessage += thread =>
            Dispatcher.UIThread.Post(() => HandleIncomingMessageNotice(thread));
        App.Services.Hub.Ics213.Received += notice =>
            Dispatcher.UIThread.Post(() => HandleIcs213Notice(notice));
        App.Services.Hub.Rfl.MatchFound += notice =>
            Dispatcher.UIThread.Post(() => HandleRflMatch(notice));
        // When the ICS-213 unread count reaches zero the banner is hidden as well, for example
        // after the messages were read in the inbox.
        App.Services.Hub.Ics213.UnreadChanged += () => Dispatcher.UIThread.Post(() =>
        {
            RefreshIcsNavBadge();
            QueueTaskbarUnreadBadgeRefresh();
            if (App.Services.Hub.Ics213.UnreadCount <= 0)
            {
                HideIcs213Banner();
            }
        });
        App.Services.Hub.Files.TransferFailed += detail =>
            Dispatcher.UIThread.Post(() => HandleFileTransferFailed(detail));

        // Flips the banner opacity between 1 and 0.75 every 650 ms while the emergency banner
        // shows; closing the banner stops it and restores full opacity.
        _emergencyPulseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(650) };
        _emergencyPulseTimer.Tick += (_, _) =>
            EmergencyAlertBanner.Opacity = EmergencyAlertBanner.Opacity < 1 ? 1 : 0.75;
        App.Services.Hub.EmergencyAlertReceived += alert =>
            Dispatcher.UIThread.Post(() => ShowEmergencyAlert(alert));
        // Named handlers so the Closed handler can detach them; each posts its work to the UI
        // thread itself.
        App.Services.Hub.RadioStatusChanged += OnRadioStatusChanged;
        App.Services.Hub.RadioProfilesChanged += OnRadioProfilesChanged;
        App.Services.Hub.EgressChanged += OnAprsIsEgressChanged;
        App.Services.Network.StatusChanged += OnInternetStatusChanged;
        App.Services.Localizer.PropertyChanged += OnLanguageChanged;
        // Closing runs the graceful shutdown; Closed fires only after a close has been let
        // through.
        Closing += OnMainWindowClosing;
        // Detaches the named handlers, stops all three timers and disposes the badge and tray
        // notifier so they release their native resources.
        Closed += (_, _) =>
        {
            App.Services.Hub.RadioStatusChanged -= OnRadioStatusChanged;
            App.Services.Hub.RadioProfilesChanged -= OnRadioProfilesChanged;
            App.Services.Hub.EgressChanged -= OnAprsIsEgressChanged;
            App.Services.Network.StatusChanged -= OnInternetStatusChanged;
            App.Services.Localizer.PropertyChanged -= OnLanguageChanged;
            _unreadBadgeTimer.Stop();
            _stationRefreshTimer.Stop();
            _emergencyPulseTimer.Stop();
            _taskbarUnreadBadge.Dispose();
            _trayMessageNotifier.Dispose();
        };
        // Forced on each activation so badge, tray and title are re-applied even when the total
        // has not changed.
        Activated += (_, _) => RefreshTaskbarUnreadBadge(force: true);
        // Status chips are painted from current values now and repainted after the hub has started
        // in the Opened handler.
        UpdateRadioStatus(App.Services.Hub.RadioStatus);
        LoadStatusRadioProfiles();
        UpdateInternetStatus(App.Services.Network.Current);

        // Start-up order: platform badge and tray, thread list, onboarding, then the hub start if
        // it is not running, and finally every view reloads from the started hub.
        Opened += async (_, _) =>
        {
            try
            {
                InitializeTaskbarUnreadBadge();
                InitializeTrayMessageNotifier();
                _chat.ReloadThreads();
                // Awaited before the hub starts, so the hub starts with whatever identity the
                // onboarding dialog stored.
                await MaybeRunOnboardingAsync();
                if (!App.Services.Hub.IsRunning)
                {
                    await App.Services.Hub.StartAsync(_lifetimeCts.Token);
                }

                // These reloads and repaints run after the hub start, so views, badges and status
                // chips show data from the running hub.
                _chat.ReloadStations();
                _setup.Reload();
                ActiveLists.SyncActiveTable();
                RefreshIcsNavBadge();
                UpdateRadioStatus(App.Services.Hub.RadioStatus);
                LoadStatusRadioProfiles();
                UpdateInternetStatus(App.Services.Network.Current);
                _map.Refresh();
                // The floating map exists here only if the user undocked it before start-up
                // finished.
                _mapWindow?.Map.Refresh();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other start-up failure is logged and the window stays open without a running
                // hub.
                AppLogger.Error("MainWindow.Start", ex);
            }
        };
    }

    // ---- localization ------------------------------------------------------

    private static string Tr(string key) => App.Tr(key);

    /// <summary>
    /// Formats with the UI culture; the translated text is the format template, so its placeholders
    /// must match the supplied arguments.
    /// </summary>
    private static string TrFmt(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentUICulture, App.Tr(key), args);

    /// <summary>
    /// Stores the version for later title rebuilds and reapplies the title with the last pushed
    /// unread total, treating the -1 sentinel as zero.
    /// </summary>
    private void ApplyLocalizedChrome(string version)
    {
        _displayVersion = version;
        BrandText.Text = TrFmt("App.BrandVersion", version);
        ApplyWindowTitle(_lastTaskbarUnreadCount > 0 ? _lastTaskbarUnreadCount : 0);
    }

    private void ApplyWindowTitle(int unread)
    {
        // With an unread total of 3 the unread template receives the version and 3; with 0 the
        // plain version template is used.
        Title = unread > 0
            ? TrFmt("App.WindowTitleUnread", _displayVersion, unread)
            : TrFmt("App.WindowTitleVersion", _displayVersion);
    }

    /// <summary>
    /// Strings built in code do not follow a language change on their own, so this re-renders
    /// chrome, both status chips, the profile combo, dock hints and the dock buttons of every map
    /// and lists instance.
    /// </summary>
    private void OnLanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var version = AppVersionInfo.GetDisplayVersion(System.Reflection.Assembly.GetExecutingAssembly());
        ApplyLocalizedChrome(version);
        UpdateRadioStatus(App.Services.Hub.RadioStatus);
        LoadStatusRadioProfiles();
        UpdateInternetStatus(App.Services.Network.Current);
        RefreshDockPlaceholders();
        _map.RefreshDockButton();
        _mapWindow?.Map.RefreshDockButton();
        _lists.RefreshDockButton();
        _emergencyWindow?.Lists.RefreshDockButton();
    }

    /// <summary>
    /// The old badge is disposed and replaced with a no-op first, so a failure below still leaves a
    /// usable badge in place.
    /// </summary>
    private void InitializeTaskbarUnreadBadge()
    {
        _taskbarUnreadBadge.Dispose();
        _taskbarUnreadBadge = new NoOpTaskbarUnreadBadge();
        _lastTaskbarUnreadCount = -1;

        if (OperatingSystem.IsWindows())
        {
            try
            {
                // The overlay needs the native taskbar owner handle; a result of 0 keeps the no-op
                // badge.
                var hwnd = WindowsHwnd.TaskbarOwner(TryGetPlatformHandle());
                if (hwnd != 0)
                {
                    _taskbarUnreadBadge = new WindowsTaskbarUnreadBadge(hwnd);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("TaskbarBadge", $"Windows taskbar overlay unavailable: {ex.Message}");
            }
        }

        // Forced so the new badge receives the current total even when it equals the last one
        // pushed.
        RefreshTaskbarUnreadBadge(force: true);
    }

    /// <summary>
    /// Stop then Start restarts the 250 ms countdown; the thread check lets callers on any thread
    /// queue a refresh.
    /// </summary>
    private void QueueStationRefresh()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(QueueStationRefresh);
            return;
        }

        _stationRefreshTimer.Stop();
        _stationRefreshTimer.Start();
    }

    /// <summary>
    /// Same restart pattern for the 75 ms unread debounce; off-thread calls are reposted to the UI
    /// thread.
    /// </summary>
    private void QueueTaskbarUnreadBadgeRefresh()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(QueueTaskbarUnreadBadgeRefresh);
            return;
        }

        _unreadBadgeTimer.Stop();
        _unreadBadgeTimer.Start();
    }

    /// <summary>
    /// Combines chat unread with ICS-213 unread; a non-forced call returns early when the total
    /// equals the last pushed one, sparing native badge and title updates.
    /// </summary>
    private void RefreshTaskbarUnreadBadge(bool force = false)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => RefreshTaskbarUnreadBadge(force));
            return;
        }

        var unread = UnreadBadgeCount.Combine(
            App.Services.Hub.Chat.GetTotalUnreadCount(),
            App.Services.Hub.Ics213.UnreadCount);
        if (!force && unread == _lastTaskbarUnreadCount)
        {
            return;
        }

        // The total is recorded only after badge, tray and title all succeed; on failure the
        // sentinel is stored and the error is logged.
        try
        {
            _taskbarUnreadBadge.SetUnreadCount(unread);
            _trayMessageNotifier.SetUnreadCount(unread);
            ApplyWindowTitle(unread);
            _lastTaskbarUnreadCount = unread;
        }
        catch (Exception ex)
        {
            _lastTaskbarUnreadCount = -1;
            AppLogger.Warn("TaskbarBadge", $"Could not update Windows taskbar overlay: {ex.Message}");
        }
    }

    /// <summary>
    /// Sound is on when the setting has never been stored.
    /// </summary>
    private static void PlayIncomingChime()
    {
        if (!App.Services.Hub.Settings.GetBool("chat.sound_enabled", true))
        {
            return;
        }

        NotificationSound.PlayIncomingMessage();
    }

    /// <summary>
    /// A tray click posts RestoreAndOpenChat with the key the notice was shown under; "ics213:" and
    /// "rfl:" keys are routed differently there.
    /// </summary>
    private void InitializeTrayMessageNotifier()
    {
        _trayMessageNotifier.Dispose();
        _trayMessageNotifier = new NoOpTrayMessageNotifier();

        try
        {
            // If the factory throws, the no-op notifier assigned above stays in place and only a
            // warning is logged.
            _trayMessageNotifier = TrayMessageNotifierFactory.Create(
                thread => Dispatcher.UIThread.Post(() => RestoreAndOpenChat(thread)));
        }
        catch (Exception ex)
        {
            AppLogger.Warn("TrayNotify", $"Desktop notifications unavailable: {ex.Message}");
        }
    }

    /// <summary>
    /// The chime and badge refresh run for every incoming message; the attention request and tray
    /// popup run only when the window is inactive or minimized.
    /// </summary>
    private void HandleIncomingMessageNotice(string threadKey)
    {
        PlayIncomingChime();
        QueueTaskbarUnreadBadgeRefresh();
        // Already visible: no further attention needed. Keep going when the window is
        // active but minimized.
        if (IsActive && WindowState != WindowState.Minimized)
        {
            return;
        }

        RequestWindowAttention();

        // The preview is the newest message whose Direction equals "in" ignoring case; when the
        // thread has none, no popup appears, though the attention request has already gone out.
        var preview = App.Services.Hub.Chat.GetMessages(threadKey)
            .LastOrDefault(message => string.Equals(message.Direction, "in", StringComparison.OrdinalIgnoreCase));
        if (preview is null)
        {
            return;
        }

        // Group threads get a "# " prefix in the popup title; direct threads show the key itself.
        var title = App.Services.Hub.GroupChat.IsGroup(threadKey)
            ? $"# {threadKey}"
            : threadKey;
        _trayMessageNotifier.ShowIncomingMessage(threadKey, title, preview.Body);
    }

    /// <summary>
    /// Only one pack id is held: a newer notice replaces both the banner text and the pack the Open
    /// button will open. A blank subject falls back to the pack id.
    /// </summary>
    private void HandleIcs213Notice(Ics213Notice notice)
    {
        _ics213BannerPackId = notice.PackId;
        var label = string.IsNullOrWhiteSpace(notice.Subject) ? notice.PackId : notice.Subject;
        Ics213BannerText.Text = TrFmt("MainWindow.Ics213.Banner", notice.FromCall, label);
        if (Ics213BannerOpenBtn is not null)
        {
            Ics213BannerOpenBtn.IsVisible = true;
        }
        Ics213Banner.IsVisible = true;
        RefreshIcsNavBadge();
        QueueTaskbarUnreadBadgeRefresh();
        NotificationSound.PlayEmergencyAlert();
        // Tray key is "ics213:" plus the pack id, so clicking the popup opens that pack's inbox
        // through RestoreAndOpenChat.
        _trayMessageNotifier.ShowIncomingMessage(
            "ics213:" + notice.PackId, notice.FromCall, label);
        RequestWindowAttention();
    }

    /// <summary>
    /// The RFL tab is opened on whichever lists instance is live, then that instance is brought
    /// forward: the floating window, or the emergency page when docked.
    /// </summary>
    private void HandleRflMatch(RflMatchNotice notice)
    {
        ActiveLists.OpenRflTab();
        if (_emergencyFloating)
        {
            ShowFloatingEmergency();
        }
        else
        {
            NavigateToEmergencyTab();
        }

        NotificationSound.PlayEmergencyAlert();
        RequestWindowAttention();
        // The tray key uses the remote record id, or the peer callsign when the id is empty,
        // giving "rfl:" plus that value.
        _trayMessageNotifier.ShowIncomingMessage(
            "rfl:" + (notice.RemoteRecordId.Length > 0 ? notice.RemoteRecordId : notice.PeerCall),
            notice.PeerCall,
            string.Format(CultureInfo.CurrentCulture, Tr("Rfl.Match.Tray"), notice.Name, notice.PeerCall));
        // Not awaited, so the handler returns at once while the dialog shows on its own.
        _ = ShowRflMatchDialogAsync(notice);
    }

    private async Task ShowRflMatchDialogAsync(RflMatchNotice notice)
    {
        // An empty LocalStatus picks the short directed body with name and peer; otherwise the
        // full body with age (a dash when null), both statuses and locations, and the peer.
        var body = string.IsNullOrEmpty(notice.LocalStatus)
            ? string.Format(CultureInfo.CurrentCulture, Tr("Rfl.Match.DirectedBody"),
                notice.Name, notice.PeerCall)
            : string.Format(CultureInfo.CurrentCulture, Tr("Rfl.Match.Body"),
                notice.Name, notice.Age?.ToString(CultureInfo.CurrentCulture) ?? "—",
                notice.LocalStatus, notice.LocalLocation,
                notice.RemoteStatus, notice.RemoteLocation, notice.PeerCall);

        // Width is fixed, height follows the content, and the dialog is then limited to the screen
        // work area.
        var dialog = new Window
        {
            Title = Tr("Rfl.Match.Title"),
            Width = 520,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#7F1D1D")),
        };
        ShellDialog.LimitToWorkArea(dialog);

        var bodyText = new TextBlock
        {
            Text = body,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontSize = UiFonts.Subheading,
            FontWeight = Avalonia.Media.FontWeight.Bold,
            Foreground = Avalonia.Media.Brushes.White,
        };
        var close = new Button
        {
            Content = Tr("Rfl.Match.Close"),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 18, 0, 0),
        };
        close.Click += (_, _) => dialog.Close();
        dialog.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(22),
            Children = { bodyText, close },
        };

        // If the modal show throws, the dialog is shown modeless instead.
        try
        {
            await dialog.ShowDialog(this);
        }
        catch
        {
            dialog.Show();
        }
    }

    /// <summary>
    /// Reuses the ICS-213 banner for transfer failures; hiding Open and clearing the pack id leaves
    /// nothing to open from this text.
    /// </summary>
    private void HandleFileTransferFailed(string detail)
    {
        Ics213BannerText.Text = detail;
        if (Ics213BannerOpenBtn is not null)
        {
            Ics213BannerOpenBtn.IsVisible = false;
        }
        Ics213Banner.IsVisible = true;
        _ics213BannerPackId = null;
    }

    /// <summary>
    /// Returns early when the badge control does not exist; UnreadBadgeCount.Format supplies the
    /// badge text.
    /// </summary>
    private void RefreshIcsNavBadge()
    {
        var unread = App.Services.Hub.Ics213.UnreadCount;
        if (IcsUnreadBadge is null)
        {
            return;
        }

        IcsUnreadBadge.IsVisible = unread > 0;
        IcsUnreadBadgeText.Text = UnreadBadgeCount.Format(unread);
    }

    /// <summary>
    /// On Windows the taskbar owner is flashed; elsewhere a minimized window is restored. Windows
    /// failures are only logged.
    /// </summary>
    private void RequestWindowAttention()
    {
        if (!OperatingSystem.IsWindows())
        {
            // No taskbar-flash equivalent wired up; at least make sure a collapsed window
            // surfaces so the operator sees the message.
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            return;
        }

        try
        {
            var hwnd = WindowsHwnd.TaskbarOwner(TryGetPlatformHandle());
            if (hwnd != 0)
            {
                WindowsWindowAttention.Request(hwnd);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn("WindowAttention", $"Could not flash the taskbar: {ex.Message}");
        }
    }

    /// <summary>
    /// Opens the held pack id, null when none, and then hides the banner, which clears it.
    /// </summary>
    private void Ics213BannerOpen_Click(object? sender, RoutedEventArgs e)
    {
        OpenIcs213Inbox(_ics213BannerPackId);
        HideIcs213Banner();
    }

    private void Ics213BannerClose_Click(object? sender, RoutedEventArgs e)
    {
        HideIcs213Banner();
    }

    private void HideIcs213Banner()
    {
        Ics213Banner.IsVisible = false;
        _ics213BannerPackId = null;
    }

    /// <summary>
    /// The floating window's lists when floating and that window exists, otherwise the docked
    /// lists.
    /// </summary>
    private ListsView ActiveLists => _emergencyFloating && _emergencyWindow is not null
        ? _emergencyWindow.Lists
        : _lists;

    /// <summary>
    /// The inbox opens on the live instance, which is then shown; badges are refreshed afterwards
    /// so any read-state change made by opening shows at once.
    /// </summary>
    private void OpenIcs213Inbox(string? packId)
    {
        ActiveLists.OpenRadiogramInbox(packId);
        if (_emergencyFloating)
        {
            ShowFloatingEmergency();
        }
        else
        {
            NavigateToEmergencyTab();
        }
        RefreshIcsNavBadge();
        QueueTaskbarUnreadBadgeRefresh();
    }

    /// <summary>
    /// Tray click target. Restores and activates the window, then dispatches by prefix: "ics213:"
    /// strips seven characters, so "ics213:PK1" opens pack "PK1"; "rfl:" opens the RFL tab; any
    /// other key is a chat thread.
    /// </summary>
    private void RestoreAndOpenChat(string threadKey)
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Show();
        Activate();
        if (threadKey.StartsWith("ics213:", StringComparison.OrdinalIgnoreCase))
        {
            OpenIcs213Inbox(threadKey[7..]);
            return;
        }
        if (threadKey.StartsWith("rfl:", StringComparison.OrdinalIgnoreCase))
        {
            ActiveLists.OpenRflTab();
            if (_emergencyFloating)
            {
                ShowFloatingEmergency();
            }
            else
            {
                NavigateToEmergencyTab();
            }
            return;
        }

        OpenChatWith(threadKey);
    }

    /// <summary>
    /// Alerts accumulate: the first callsign uses the single-station text; a second distinct one
    /// switches to the multiple text with count 2 and the joined list, while time and detail come
    /// from the newest alert. A repeated callsign does not raise the count.
    /// </summary>
    private void ShowEmergencyAlert(EmergencyAlert alert)
    {
        if (!_emergencyBannerStations.Contains(alert.Callsign, StringComparer.OrdinalIgnoreCase))
        {
            _emergencyBannerStations.Add(alert.Callsign);
        }

        // Alert time is converted to local time and shown as 24-hour hours, minutes and seconds.
        var time = alert.WhenUtc.ToLocalTime().ToString("HH:mm:ss");
        var detail = string.IsNullOrWhiteSpace(alert.Text) ? "" : TrFmt("MainWindow.Emergency.Detail", alert.Text);
        EmergencyAlertText.Text = _emergencyBannerStations.Count == 1
            ? TrFmt("MainWindow.Emergency.Single", alert.Callsign, time, detail)
            : TrFmt("MainWindow.Emergency.Multiple", _emergencyBannerStations.Count,
                string.Join(", ", _emergencyBannerStations), alert.Callsign, time, detail);

        EmergencyAlertBanner.IsVisible = true;
        _emergencyPulseTimer.Start();
        NotificationSound.PlayEmergencyAlert();
        // Maps are redrawn without the changed-only check so the alert shows on the map at once.
        RefreshMaps();
    }

    /// <summary>
    /// Resets banner, pulse, opacity and station list together, so the next alert starts as a
    /// single-station banner.
    /// </summary>
    private void EmergencyBannerClose_Click(object? sender, RoutedEventArgs e)
    {
        EmergencyAlertBanner.IsVisible = false;
        _emergencyPulseTimer.Stop();
        EmergencyAlertBanner.Opacity = 1;
        _emergencyBannerStations.Clear();
    }

    /// <summary>
    /// Status events may come off the UI thread; the status value is captured for the posted
    /// update.
    /// </summary>
    private void OnRadioStatusChanged(RadioConnectionStatus status)
    {
        Dispatcher.UIThread.Post(() => UpdateRadioStatus(status));
    }

    private void OnRadioProfilesChanged()
    {
        Dispatcher.UIThread.Post(LoadStatusRadioProfiles);
    }

    /// <summary>
    /// Maps the state to label, dot colour and chip class; any state not listed, including
    /// Disconnected, gets the disconnected label with error styling.
    /// </summary>
    private void UpdateRadioStatus(RadioConnectionStatus status)
    {
        var (label, color, chipClass) = status.State switch
        {
            RadioConnectionState.Connected =>
                (Tr("MainWindow.Status.Connected"), "#16A34A", "statusOk"),
            RadioConnectionState.Starting =>
                (Tr("MainWindow.Status.Starting"), "#B45309", "statusWarn"),
            RadioConnectionState.Reconnecting =>
                (Tr("MainWindow.Status.Reconnecting"), "#B45309", "statusWarn"),
            RadioConnectionState.Error =>
                (Tr("MainWindow.Status.Error"), "#DC2626", "statusError"),
            _ =>
                (Tr("MainWindow.Status.Disconnected"), "#DC2626", "statusError")
        };

        RadioStateText.Text = label;
        RadioDetailText.Text = status.ShortDescription;
        RadioDot.Fill = Brush(color);
        SetStatusClass(RadioChip, chipClass);

        // The tooltip is the full description, plus a last-error line only when LastError is set.
        var tip = status.FullDescription +
            (status.LastError == null ? "" : "\n" + TrFmt("MainWindow.Status.LastError", status.LastError));
        ToolTip.SetTip(RadioChip, tip);
        ToolTip.SetTip(RadioDetailText, tip);
        if (RadioProfileStatusBox is not null)
        {
            var profileTip = OperatingSystem.IsWindows()
                ? Tr("MainWindow.Status.ProfileTip")
                : Tr("MainWindow.Status.ProfileTip.Unix");
            // The profile box tooltip joins a platform-specific hint with the status tooltip.
            ToolTip.SetTip(RadioProfileStatusBox, profileTip + "\n" + tip);

            // Keep the placeholder row in step with the live connection description.
            if (!_loadingStatusProfiles && RadioProfileStatusBox.Items.Count > 0)
            {
                // The placeholder row is recognised by its empty tag; only the no-profile layout
                // adds it.
                if (RadioProfileStatusBox.Items[0] is ComboBoxItem empty
                    && string.IsNullOrEmpty(empty.Tag?.ToString()))
                {
                    empty.Content = status.ShortDescription;
                    // The closed box shows a copy taken on selection: reselect so it shows the new text.
                    if (RadioProfileStatusBox.SelectedItem == empty)
                    {
                        // Guarded so the reselection is not taken as a user choice; going to -1
                        // then 0 makes the closed box pick up the new content.
                        _loadingStatusProfiles = true;
                        RadioProfileStatusBox.SelectedIndex = -1;
                        RadioProfileStatusBox.SelectedIndex = 0;
                        _loadingStatusProfiles = false;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the combo from stored profiles usable on this OS; the guard stays raised
    /// throughout, so clearing and reselecting never triggers a switch. The combo replaces the
    /// plain detail text.
    /// </summary>
    private void LoadStatusRadioProfiles()
    {
        if (RadioProfileStatusBox is null || RadioDetailText is null)
        {
            return;
        }

        _loadingStatusProfiles = true;
        try
        {
            var store = new RadioProfileStore(App.Services.Hub.Settings);
            var available = store.List().Where(RadioProfileStore.IsAvailableOnThisOs).ToList();
            RadioProfileStatusBox.SelectedIndex = -1;
            RadioProfileStatusBox.Items.Clear();
            RadioProfileStatusBox.IsVisible = true;
            RadioDetailText.IsVisible = false;
            // No usable profiles: a placeholder row with the connection description, or a "none"
            // text when blank, plus the Setup row; the placeholder is selected.
            if (available.Count == 0)
            {
                var connectionName = App.Services.Hub.RadioStatus.ShortDescription;
                if (string.IsNullOrWhiteSpace(connectionName))
                {
                    connectionName = Tr("Setup.RadioProfile.None");
                }

                RadioProfileStatusBox.Items.Add(new ComboBoxItem { Content = connectionName, Tag = "" });
                RadioProfileStatusBox.Items.Add(new ComboBoxItem
                {
                    Content = Tr("MainWindow.Status.SaveProfile"),
                    Tag = SetupProfileTag,
                });
                RadioProfileStatusBox.SelectedIndex = 0;
                return;
            }

            foreach (var profile in available)
            {
                RadioProfileStatusBox.Items.Add(new ComboBoxItem { Content = profile.Name, Tag = profile.Id });
            }

            // Selects the row whose tag equals the active id ignoring case; when there is no
            // active id or no match, the first profile is selected.
            if (!string.IsNullOrWhiteSpace(store.ActiveId))
            {
                foreach (var item in RadioProfileStatusBox.Items.OfType<ComboBoxItem>())
                {
                    if (string.Equals(item.Tag?.ToString(), store.ActiveId, StringComparison.OrdinalIgnoreCase))
                    {
                        RadioProfileStatusBox.SelectedItem = item;
                        break;
                    }
                }
            }

            if (RadioProfileStatusBox.SelectedItem is null && RadioProfileStatusBox.Items.Count > 0)
            {
                RadioProfileStatusBox.SelectedIndex = 0;
            }
        }
        finally
        {
            _loadingStatusProfiles = false;
        }
    }

    private void RadioChip_Pressed(object? sender, PointerPressedEventArgs e)
    {
        ShowSetup();
    }

    private void ShowSetup()
    {
        if (_activeNav != null)
        {
            _activeNav.Classes.Remove("active");
        }

        NavSetup.Classes.Add("active");
        _activeNav = NavSetup;
        PageHost.Content = _setup;
        _setup.Reload();
    }

    /// <summary>
    /// Ignores programmatic changes and rows with an empty tag, such as the placeholder; picking
    /// the already active profile does nothing.
    /// </summary>
    private async void RadioProfileStatus_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_loadingStatusProfiles || RadioProfileStatusBox is null)
        {
            return;
        }

        if (RadioProfileStatusBox.SelectedItem is not ComboBoxItem item
            || item.Tag?.ToString() is not { Length: > 0 } profileId)
        {
            return;
        }

        // Open Setup instead of switching.
        if (profileId == SetupProfileTag)
        {
            ShowSetup();
            LoadStatusRadioProfiles();
            return;
        }

        var store = new RadioProfileStore(App.Services.Hub.Settings);
        if (string.Equals(profileId, store.ActiveId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Disabled during the switch so no second selection can start another; the finally
        // re-enables it even when switching throws.
        RadioProfileStatusBox.IsEnabled = false;
        try
        {
            var changed = await App.Services.Hub.SwitchRadioProfileAsync(profileId);
            _setup.Reload();
            // When the hub reports no change, the combo is rebuilt so its selection returns to the
            // stored active profile.
            if (!changed)
            {
                LoadStatusRadioProfiles();
            }
        }
        finally
        {
            RadioProfileStatusBox.IsEnabled = true;
        }
    }

    /// <summary>
    /// An egress change carries no status, so the network service's current status is reused for
    /// the repaint.
    /// </summary>
    private void OnAprsIsEgressChanged()
    {
        Dispatcher.UIThread.Post(() => UpdateInternetStatus(App.Services.Network.Current));
    }

    private void OnInternetStatusChanged(InternetConnectionStatus status)
    {
        Dispatcher.UIThread.Post(() => UpdateInternetStatus(status));
    }

    /// <summary>
    /// Maps internet state to label, colour and class; any unlisted state shows the checking label
    /// with warning styling.
    /// </summary>
    private void UpdateInternetStatus(InternetConnectionStatus status)
    {
        var (label, color, chipClass) = status.State switch
        {
            InternetConnectionState.Online =>
                (Tr("MainWindow.Status.Online"), "#16A34A", "statusOk"),
            InternetConnectionState.Offline =>
                (Tr("MainWindow.Status.Offline"), "#5B6B80", "statusNeutral"),
            InternetConnectionState.Limited =>
                (Tr("MainWindow.Status.Limited"), "#B45309", "statusWarn"),
            _ =>
                (Tr("MainWindow.Status.Checking"), "#B45309", "statusWarn")
        };

        InternetStateText.Text = label;
        InternetDot.Fill = Brush(color);
        SetStatusClass(InternetChip, chipClass);

        // IS egress is independent of paired-radio connectivity: show it on its own row so a green
        // radio chip never masks a failed APRS-IS connection.
        var isLabel = !App.Services.Hub.AprsIsEnabled
            ? Tr("MainWindow.AprsIs.Off")
            : App.Services.Hub.AprsIsConnected
                ? Tr("MainWindow.AprsIs.Connected")
                : Tr("MainWindow.AprsIs.Disconnected");
        AprsIsDetailText.Text = isLabel;

        // A null CheckedAt means no check has finished yet, shown as the not-verified text.
        var checkedAt = status.CheckedAt is null
            ? Tr("MainWindow.Status.NotVerifiedYet")
            : TrFmt("MainWindow.Status.CheckedAt", status.CheckedAt.Value.ToString("HH:mm:ss"));
        // When APRS-IS is disabled the tooltip uses a separate disabled text instead of the "off"
        // label.
        var isTip = !App.Services.Hub.AprsIsEnabled ? Tr("MainWindow.AprsIs.Disabled") : isLabel;
        var tip = $"{status.Detail} - {checkedAt}\n{isTip}";
        ToolTip.SetTip(InternetChip, tip);
        ToolTip.SetTip(AprsIsDetailText, tip);
    }

    private static Avalonia.Media.SolidColorBrush Brush(string colorHex) =>
        new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(colorHex));

    /// <summary>
    /// Removes all four status classes used by both update methods before adding one, so a chip
    /// carries exactly one status class.
    /// </summary>
    private static void SetStatusClass(Border chip, string statusClass)
    {
        chip.Classes.Remove("statusOk");
        chip.Classes.Remove("statusWarn");
        chip.Classes.Remove("statusError");
        chip.Classes.Remove("statusNeutral");
        chip.Classes.Add(statusClass);
    }

    /// <summary>
    /// Skips the dialog when OnboardingPolicy accepts the done flag, callsign, name and
    /// coordinates; the callsign defaults to "NOCALL" and the coordinates to empty.
    /// </summary>
    private async Task MaybeRunOnboardingAsync()
    {
        var settings = App.Services.Hub.Settings;
        var call = settings.Get("station.call", "NOCALL");
        var name = settings.Get("station.name", "");
        if (OnboardingPolicy.IsIdentityComplete(settings.GetBool("onboarding.done", false),
            call, name, settings.Get("station.lat", ""), settings.Get("station.lon", "")))
        {
            return;
        }

        var dlg = new OnboardingWindow();
        await dlg.ShowDialog(this);
        // The Emergency draft was made before the callsign was stored.
        ActiveLists.RenewDraftFrom(call);
    }

    /// <summary>
    /// Unmatched tags fall back to NavMap, and PageFor below falls back to the dashboard, so "map"
    /// and any unknown tag behave the same.
    /// </summary>
    private Button NavButtonFor(string tag) => tag switch
    {
        "tactical" => NavTacticalMap,
        "lists" => NavLists,
        "ops" => NavOps,
        "setup" => NavSetup,
        "help" => NavHelp,
        _ => NavMap
    };

    private Control PageFor(string tag) => tag switch
    {
        "tactical" => _mapDock,
        "lists" => _emergencyDock,
        "ops" => _ops,
        "setup" => _setup,
        "help" => _help,
        _ => _dashboard
    };

    /// <summary>
    /// Nav buttons carry their page tag in Tag; a sender without a string tag is ignored. The
    /// active class moves, the page swaps, then page-specific reloads follow.
    /// </summary>
    private void Nav_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button clicked || clicked.Tag is not string tag)
        {
            return;
        }

        if (_activeNav != null)
        {
            _activeNav.Classes.Remove("active");
        }

        clicked.Classes.Add("active");
        _activeNav = clicked;
        PageHost.Content = PageFor(tag);

        if (tag == "map")
        {
            ActiveLists.SyncActiveTable();
            _chat.ReloadThreads();
            _chat.ReloadStations();
        }

        // Refreshes the docked map only; while floating, this page shows the placeholder and the
        // floating map keeps its own state.
        if (tag == "tactical" && !_mapFloating)
        {
            _map.Refresh();
        }

        // Opening the lists page reloads documents and the ICS badge on the live instance, docked
        // or floating.
        if (tag == "lists")
        {
            ActiveLists.ReloadDocs();
            RefreshIcsNavBadge();
        }

        if (tag == "setup")
        {
            _setup.Reload();
        }
    }

    /// <summary>
    /// Switches to the dashboard and reloads threads and stations before opening the thread, then
    /// shows and activates the window.
    /// </summary>
    public void OpenChatWith(string callsign)
    {
        if (_activeNav != null)
        {
            _activeNav.Classes.Remove("active");
        }

        NavMap.Classes.Add("active");
        _activeNav = NavMap;
        PageHost.Content = _dashboard;
        _chat.ReloadThreads();
        _chat.ReloadStations();
        _chat.OpenThread(callsign);
        Show();
        Activate();
    }

    /// <summary>
    /// Toggles based on the current floating flag; the emergency toggle below works the same way.
    /// </summary>
    public void ToggleMapDock()
    {
        if (_mapFloating)
        {
            DockMap();
        }
        else
        {
            UndockMap();
        }
    }

    public void ToggleEmergencyDock()
    {
        if (_emergencyFloating)
        {
            DockEmergency();
        }
        else
        {
            UndockEmergency();
        }
    }

    /// <summary>
    /// Undocking always builds a fresh window and copies the docked camera into it, so the floating
    /// view starts where the docked one was.
    /// </summary>
    private void UndockMap()
    {
        if (_mapFloating)
        {
            ShowFloatingMap();
            return;
        }

        _mapDock.ShowPlaceholder(Tr("Map.Undocked.Hint"));
        RecreateMapWindow();
        // The camera is applied before the floating flag is set, so a refresh that runs in between
        // still targets the docked map.
        _mapWindow!.Map.ApplyCamera(_map.CaptureCamera());
        _mapFloating = true;
        _map.SetFloating(true);
        _mapWindow.Map.SetFloating(true);
        ShowFloatingMap();
    }

    /// <summary>
    /// The camera flows back to the docked map before the floating window is hidden; the hidden
    /// window is discarded on the next undock.
    /// </summary>
    private void DockMap()
    {
        if (!_mapFloating)
        {
            return;
        }

        if (_mapWindow != null)
        {
            _map.ApplyCamera(_mapWindow.Map.CaptureCamera());
        }

        _mapDock.ShowHost();
        _mapFloating = false;
        _map.SetFloating(false);
        _map.Refresh();
        _mapWindow?.Hide();
    }

    /// <summary>
    /// Does nothing unless floating with a window; otherwise shows it, restores it from minimized
    /// and activates it.
    /// </summary>
    private void ShowFloatingMap()
    {
        if (!_mapFloating || _mapWindow == null)
        {
            return;
        }

        _mapWindow.Show();
        if (_mapWindow.WindowState == WindowState.Minimized)
        {
            _mapWindow.WindowState = WindowState.Normal;
        }

        _mapWindow.Activate();
    }

    private void RecreateMapWindow()
    {
        DiscardMapWindow();
        _mapWindow = new TacticalMapWindow();
        _mapWindow.CloseToDockRequested += DockMap;
    }

    /// <summary>
    /// Detaching first keeps the close from raising a dock request; AllowCloseForAppShutdown is
    /// called before Close, close errors are ignored, and the field is cleared either way.
    /// </summary>
    private void DiscardMapWindow()
    {
        if (_mapWindow == null)
        {
            return;
        }

        _mapWindow.CloseToDockRequested -= DockMap;
        _mapWindow.AllowCloseForAppShutdown();
        try
        {
            _mapWindow.Close();
        }
        catch
        {
        }

        _mapWindow = null;
    }

    /// <summary>
    /// Only the live instance is refreshed; ifChanged selects RefreshIfChanged, as the debounced
    /// station refresh does.
    /// </summary>
    private void RefreshMaps(bool ifChanged = false)
    {
        if (_mapFloating)
        {
            if (_mapWindow == null)
            {
                return;
            }

            if (ifChanged)
            {
                _mapWindow.Map.RefreshIfChanged();
            }
            else
            {
                _mapWindow.Map.Refresh();
            }
        }
        else
        {
            if (ifChanged)
            {
                _map.RefreshIfChanged();
            }
            else
            {
                _map.Refresh();
            }
        }
    }

    /// <summary>
    /// Unread markers go to the live instance only; a floating state without a window does nothing.
    /// </summary>
    private void RefreshMapUnread()
    {
        if (_mapFloating)
        {
            _mapWindow?.Map.RefreshUnreadIndicators();
        }
        else
        {
            _map.RefreshUnreadIndicators();
        }
    }

    /// <summary>
    /// The docked session is captured, copied and applied to the new window, and the live-host role
    /// moves to the floating instance so only one instance is live.
    /// </summary>
    private void UndockEmergency()
    {
        if (_emergencyFloating)
        {
            ShowFloatingEmergency();
            return;
        }

        _emergencyDock.ShowPlaceholder(Tr("Emergency.Undocked.Hint"));
        RecreateEmergencyWindow();
        _emergencyWindow!.Lists.ApplySession(EmergencyDocking.CopySession(_lists.CaptureSession()));
        _lists.SetLiveHost(false);
        _emergencyWindow.Lists.SetLiveHost(true);
        _emergencyFloating = true;
        _lists.SetFloating(true);
        _emergencyWindow.Lists.SetFloating(true);
        ShowFloatingEmergency();
    }

    /// <summary>
    /// Reverse of undock: the session is copied back, the live-host role returns to the docked
    /// lists, the pane shows content again and the window is hidden.
    /// </summary>
    private void DockEmergency()
    {
        if (!_emergencyFloating)
        {
            return;
        }

        if (_emergencyWindow != null)
        {
            _lists.ApplySession(EmergencyDocking.CopySession(_emergencyWindow.Lists.CaptureSession()));
        }

        _emergencyWindow?.Lists.SetLiveHost(false);
        _lists.SetLiveHost(true);
        _emergencyDock.ShowHost();
        _emergencyFloating = false;
        _lists.SetFloating(false);
        _emergencyWindow?.Hide();
    }

    private void ShowFloatingEmergency()
    {
        if (!_emergencyFloating || _emergencyWindow == null)
        {
            return;
        }

        _emergencyWindow.Show();
        if (_emergencyWindow.WindowState == WindowState.Minimized)
        {
            _emergencyWindow.WindowState = WindowState.Normal;
        }

        _emergencyWindow.Activate();
    }

    private void RecreateEmergencyWindow()
    {
        DiscardEmergencyWindow();
        _emergencyWindow = new EmergencyWindow();
        _emergencyWindow.CloseToDockRequested += DockEmergency;
    }

    private void DiscardEmergencyWindow()
    {
        if (_emergencyWindow == null)
        {
            return;
        }

        _emergencyWindow.CloseToDockRequested -= DockEmergency;
        // The live-host role is dropped before closing, so a discarded window is no longer the
        // live instance.
        _emergencyWindow.Lists.SetLiveHost(false);
        _emergencyWindow.AllowCloseForAppShutdown();
        try
        {
            _emergencyWindow.Close();
        }
        catch
        {
        }

        _emergencyWindow = null;
    }

    /// <summary>
    /// Same active-class move as Nav_Click for "lists", without reloading documents or the ICS
    /// badge.
    /// </summary>
    private void NavigateToEmergencyTab()
    {
        if (_activeNav != null)
        {
            _activeNav.Classes.Remove("active");
        }

        NavLists.Classes.Add("active");
        _activeNav = NavLists;
        PageHost.Content = _emergencyDock;
    }

    /// <summary>
    /// Only panes whose content floats show a hint, so only those hints are retranslated.
    /// </summary>
    private void RefreshDockPlaceholders()
    {
        if (_mapFloating)
        {
            _mapDock.SetHint(Tr("Map.Undocked.Hint"));
        }

        if (_emergencyFloating)
        {
            _emergencyDock.SetHint(Tr("Emergency.Undocked.Hint"));
        }
    }

    /// <summary>
    /// The plan is discarded here, so density is reapplied without resizing the window as
    /// ApplyWindowLayout does.
    /// </summary>
    internal void ApplyUiDensity()
    {
        UiShell.Apply(this);
    }

    // ---- window layout & persistence ----------------------------------------

    /// <summary>
    /// Applies the global UI scale and fits the window to the screen work area, using the
    /// stored size when it is usable.
    /// </summary>
    private void ApplyWindowLayout()
    {
        // Any failure falls back to a fixed 1440 by 900 window and a font scale of 1.0.
        try
        {
            var plan = UiShell.Apply(this);
            var screen = UiShell.LastScreen;
            _usedScreenFallback = !screen.FromRealScreen;
            var settings = App.Services.Hub.Settings;

            // Missing sizes read as 0, which IsStoredSizeUsable is expected to reject, leading to
            // the plan's size.
            var storedW = settings.GetDouble("main.window.width", 0);
            var storedH = settings.GetDouble("main.window.height", 0);
            _hadStoredSize = MainWindowLayout.IsStoredSizeUsable(storedW, storedH);
            if (_hadStoredSize)
            {
                // Stored size, clamped to the work area.
                (Width, Height) = MainWindowLayout.ClampToWorkArea(
                    storedW, storedH, screen.Width, screen.Height, screen.Scaling);
                // The maximized state is restored only together with a usable stored size.
                if (string.Equals(settings.Get("main.window.state", "Normal"),
                        "Maximized", StringComparison.OrdinalIgnoreCase))
                {
                    WindowState = WindowState.Maximized;
                }
            }
            else
            {
                // First run (or bad values): the plan's window already fits the work area.
                Width = plan.WindowWidth;
                Height = plan.WindowHeight;
            }
        }
        catch
        {
            Width = 1440;
            Height = 900;
            try { UiFonts.Apply(1.0); } catch { }
        }
    }

    /// <summary>
    /// Second sizing pass once the window is open and the real screen list is known.
    /// </summary>
    private void OnMainWindowOpened()
    {
        try
        {
            // Re-derive the size once the window is open, when the screen list is known.
            var plan = UiShell.Apply(this);
            var screen = UiShell.LastScreen;

            // Only for a normal window on a real screen: a maximized one keeps its own size.
            if (WindowState == WindowState.Normal && screen.FromRealScreen)
            {
                // A stored size is re-clamped against the real screen; a first-run size computed
                // from a fallback screen is replaced by the new plan.
                if (_hadStoredSize)
                {
                    (Width, Height) = MainWindowLayout.ClampToWorkArea(
                        Width, Height, screen.Width, screen.Height, screen.Scaling);
                }
                else if (_usedScreenFallback)
                {
                    Width = plan.WindowWidth;
                    Height = plan.WindowHeight;
                }
            }
        }
        catch
        {
        }

        // The saved position is applied once the window is open, clamped to the current screens.
        RestorePosition();
    }

    /// <summary>
    /// Runs at most once; NaN defaults mean no position was ever saved, so the default startup
    /// location stays.
    /// </summary>
    private void RestorePosition()
    {
        if (_restoredPosition)
        {
            return;
        }

        try
        {
            var settings = App.Services.Hub.Settings;
            var left = settings.GetDouble("main.window.left", double.NaN);
            var top = settings.GetDouble("main.window.top", double.NaN);
            if (double.IsNaN(left) || double.IsNaN(top))
            {
                return;
            }

            WindowStartupLocation = WindowStartupLocation.Manual;
            // Avalonia Window.Position is in physical pixels of the virtual desktop; the saved
            // values are the same pixel coordinates as read at save time.
            Position = ScreenMetrics.ClampPosition(
                this, new Avalonia.PixelPoint((int)Math.Round(left), (int)Math.Round(top)));
            _restoredPosition = true;
        }
        catch
        {
        }
    }

    /// <summary>
    /// The state is saved on every call; size and position only when Normal, so closing maximized
    /// or minimized keeps the last normal bounds. Storage errors are ignored.
    /// </summary>
    private void SaveBounds()
    {
        try
        {
            var settings = App.Services.Hub.Settings;
            settings.Set("main.window.state", WindowState.ToString());
            if (WindowState != WindowState.Normal)
            {
                return;
            }

            settings.SetDouble("main.window.width", Width);
            settings.SetDouble("main.window.height", Height);
            settings.SetDouble("main.window.left", Position.X);
            settings.SetDouble("main.window.top", Position.Y);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Entry point for an external close/shutdown: if the graceful shutdown sequence has not
    /// run yet, start it through Close().
    /// Returns true when the shutdown is in progress, so the caller doesn't trigger a second
    /// concurrent shutdown sequence.
    /// </summary>
    internal bool RequestGracefulShutdown()
    {
        // Once a close has been allowed there is nothing left to run, so false tells the caller no
        // shutdown is pending.
        if (_allowClose)
        {
            return false;
        }

        if (!_shutdownBusy)
        {
            // Close() routes through OnMainWindowClosing, which starts the shutdown sequence.
            Close();
        }

        return true;
    }

    /// <summary>
    /// The first close request is cancelled and runs the shutdown: overlay, floating windows
    /// closed, lifetime token cancelled, services shut down with progress text. Its finally then
    /// allows and repeats the close, which passes through.
    /// </summary>
    private async void OnMainWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // Save bounds on every close request, including the final close after the graceful
        // shutdown has finished.
        SaveBounds();

        if (_allowClose)
        {
            if (Current == this)
            {
                Current = null;
            }

            return; // overlay windows/background services have been torn down gracefully.
        }

        // Every close request before shutdown finishes is cancelled; one arriving while busy just
        // returns.
        e.Cancel = true;
        if (_shutdownBusy)
        {
            return;
        }

        _shutdownBusy = true;
        try
        {
            ShowShutdownOverlay();
            SetShutdownStatus(Tr("Shutdown.Step.Windows"));
            // Awaiting an empty render-priority dispatch lets the overlay and first status paint
            // before the teardown work begins.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);

            CloseTacticalMapForShutdown();
            CloseEmergencyForShutdown();
            try
            {
                _lifetimeCts.Cancel();
            }
            catch
            {
            }

            // Progress reports step codes, which App.ShutdownStepText turns into text;
            // SetShutdownStatus moves the update onto the UI thread if needed.
            await App.ShutdownServicesAsync(new Progress<string>(code => SetShutdownStatus(App.ShutdownStepText(code))));
            SetShutdownStatus(Tr("Shutdown.Step.Done"));
        }
        catch (Exception ex)
        {
            AppLogger.Error("Shutdown", ex);
        }
        finally
        {
            // In finally so the window still closes when any shutdown step throws.
            _allowClose = true;
            Close();
        }
    }

    /// <summary>
    /// Timers are stopped so no debounced refresh or pulse runs while services are shutting down.
    /// </summary>
    private void ShowShutdownOverlay()
    {
        ShutdownOverlay.IsVisible = true;
        _unreadBadgeTimer.Stop();
        _stationRefreshTimer.Stop();
        _emergencyPulseTimer.Stop();
    }

    private void SetShutdownStatus(string text)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => SetShutdownStatus(text));
            return;
        }

        ShutdownStatusText.Text = text;
    }

    /// <summary>
    /// Resets to the docked state without copying camera or session back, since the app is closing.
    /// </summary>
    private void CloseTacticalMapForShutdown()
    {
        DiscardMapWindow();
        _mapFloating = false;
        _mapDock.ShowHost();
        _map.SetFloating(false);
    }

    /// <summary>
    /// Like the map teardown, the live-host role returns to the docked lists and the pane shows its
    /// content again.
    /// </summary>
    private void CloseEmergencyForShutdown()
    {
        DiscardEmergencyWindow();
        _emergencyFloating = false;
        _lists.SetLiveHost(true);
        _lists.SetFloating(false);
        _emergencyDock.ShowHost();
    }
}
