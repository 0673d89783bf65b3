/*
 * Shows a searchable help screen whose topics are built from translated resource keys. The
 * constructor subscribes to the localizer and fills the view once. Each language change rebuilds
 * the whole topic list from the current translations and re-runs the current search. Filtering
 * replaces the list's items and picks a selection, and the selection handler then redraws the
 * title, summary, chips and coloured blocks. `_topics` is the shared state, and it holds the
 * unfiltered result of the last rebuild.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.ComponentModel;
using Avalonia.Media;
using Avalonia.Threading;
using AprsControl.Core.Util;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace AprsControl.Desktop.Views;

public partial class HelpView : UserControl
{
    /// <summary>
    /// Held in a field so that the delegate registered with the localizer is one known instance
    /// rather than an anonymous lambda.
    /// </summary>
    private readonly PropertyChangedEventHandler _localizerChangedHandler;
    private IReadOnlyList<HelpTopic> _topics = Array.Empty<HelpTopic>();

    public HelpView()
    {
        InitializeComponent();
        // Post queues the refresh on the UI thread, so controls are only touched there, whichever
        // thread raises the localizer's PropertyChanged.
        _localizerChangedHandler = (_, _) => Dispatcher.UIThread.Post(RefreshLocalizedContent);
        App.Services.Localizer.PropertyChanged += _localizerChangedHandler;
        // Fills the view in the starting language; later refreshes come only from localizer
        // changes.
        RefreshLocalizedContent();
    }

    private void RefreshLocalizedContent()
    {
        var version = AppVersionInfo.GetDisplayVersion(Assembly.GetExecutingAssembly());
        // The translated brand string is used as a format string, and its placeholder receives the
        // assembly's display version.
        HelpBrandText.Text = string.Format(CultureInfo.CurrentCulture, App.Tr("Help.Brand"), version);
        _topics = BuildTopics();
        // Re-runs the search box's current text against the rebuilt topics, so a language change
        // keeps the query and its filtering.
        ApplyFilter(SearchBox.Text ?? "");
    }

    private void SearchBox_TextChanged(object? sender, TextChangedEventArgs e)
        => ApplyFilter(SearchBox.Text ?? "");

    private void ApplyFilter(string query)
    {
        // Trimming means a query of only spaces counts as empty and shows every topic.
        var needle = query.Trim();
        // The key is read before ItemsSource is replaced, so the same topic can be reselected by
        // key even after a rebuild has changed its titles.
        var selectedKey = (TopicList.SelectedItem as HelpTopic)?.Key;
        // The match is a case-insensitive substring test on SearchText. For example, "Tnc" matches
        // any topic whose joined text contains "TNC" or "tnc".
        var matches = string.IsNullOrEmpty(needle)
            ? _topics.ToList()
            : _topics.Where(t => t.SearchText.Contains(needle, StringComparison.OrdinalIgnoreCase)).ToList();

        TopicList.ItemsSource = matches;
        // An empty query shows the total count. Exactly one match uses the fixed "one" text with
        // no number. Zero or two and more matches fill the count into the "many" format.
        ResultText.Text = string.IsNullOrEmpty(needle)
            ? string.Format(CultureInfo.CurrentCulture, App.Tr("Help.Results.All"), _topics.Count)
            : matches.Count == 1
                ? App.Tr("Help.Results.One")
                : string.Format(CultureInfo.CurrentCulture, App.Tr("Help.Results.Many"), matches.Count);

        // With nothing to select, the detail area is reset to the no-match message and its chips
        // and blocks are removed, so stale content from the earlier topic is not left on screen.
        if (matches.Count == 0)
        {
            TopicTitle.Text = App.Tr("Help.NoMatch.Title");
            TopicSummary.Text = App.Tr("Help.NoMatch.Summary");
            ChipHost.Children.Clear();
            BlockHost.Children.Clear();
            TopicScroll.Offset = default;
            return;
        }

        // Keeps the earlier topic if it still matches, or falls back to the first match.
        TopicList.SelectedItem = matches.FirstOrDefault(t => t.Key == selectedKey) ?? matches[0];
    }

    private void TopicList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Setting ItemsSource can leave the selection null, and that case is ignored so the detail
        // area is not cleared.
        if (TopicList.SelectedItem is not HelpTopic topic)
            return;

        TopicTitle.Text   = topic.Title;
        TopicSummary.Text = topic.Summary;

        ChipHost.Children.Clear();
        BlockHost.Children.Clear();

        foreach (var chip in topic.Chips)
        {
            // Each chip is shown uppercased in a "chip" border. The right and bottom margins space
            // the chips in both directions when they wrap.
            ChipHost.Children.Add(new Border
            {
                Classes = { "chip" },
                Margin  = new Thickness(0, 0, 7, 7),
                Child = new TextBlock
                {
                    Text         = chip.ToUpperInvariant(),
                    FontSize     = UiFonts.Caption,
                    FontWeight   = FontWeight.SemiBold,
                    Classes      = { "muted" },
                    TextWrapping = TextWrapping.Wrap,
                },
            });
        }

        foreach (var block in topic.Blocks)
            BlockHost.Children.Add(BuildBlock(block));

        // Each newly shown topic starts at the top of the scroll area.
        TopicScroll.Offset = default;
    }

    private static Control BuildBlock(HelpBlock block)
    {
        // Each non-Normal tone has its own accent colour and translated label. Normal and any
        // other value get the default colour and an empty label, which suppresses the pill below.
        var (accentHex, label) = block.Tone switch
        {
            HelpTone.Caution   => ("#B45309", App.Tr("Help.Tone.Caution")),
            HelpTone.Danger    => ("#DC2626", App.Tr("Help.Tone.Important")),
            HelpTone.Offline   => ("#0F9488", App.Tr("Help.Tone.Offline")),
            HelpTone.Reference => ("#7C3AED", App.Tr("Help.Tone.Reference")),
            _                  => ("#0E7490",  ""),
        };

        // Parsed into a Color so its RGB channels can be reused with different alpha values for
        // the pill.
        var accent = Avalonia.Media.Color.Parse(accentHex);

        // Bubble header row: bold title + tone pill.
        var header = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        header.Children.Add(new TextBlock
        {
            Text       = block.Title.ToUpperInvariant(),
            Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse(accentHex)),
            FontWeight = FontWeight.Bold,
            FontSize   = UiFonts.Small,
            LetterSpacing = 0.4,
            Margin     = new Thickness(0, 0, 8, 4),
            TextWrapping = TextWrapping.Wrap,
        });
        // Only tones with a label get a pill next to the title.
        if (!string.IsNullOrEmpty(label))
        {
            // Alpha 32 of 255 makes the pill background about 13% opaque in the accent colour, and
            // alpha 112 makes its border about 44% opaque.
            header.Children.Add(new Border
            {
                Background = new SolidColorBrush(Avalonia.Media.Color.FromArgb(32, accent.R, accent.G, accent.B)),
                BorderBrush = new SolidColorBrush(Avalonia.Media.Color.FromArgb(112, accent.R, accent.G, accent.B)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding    = new Thickness(7, 2),
                Margin     = new Thickness(0, 0, 0, 4),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text       = label,
                    Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse(accentHex)),
                    FontSize   = UiFonts.Caption,
                    FontWeight = FontWeight.Bold,
                    TextWrapping = TextWrapping.Wrap,
                },
            });
        }

        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(header);

        stack.Children.Add(new TextBlock
        {
            Text         = block.Body,
            TextWrapping = TextWrapping.Wrap,
            LineHeight   = 20,
            FontSize     = UiFonts.Body,
            Classes      = { "bubbleBody" },
        });

        // The header row and the body text are stacked 8 units apart inside an "inset" border.
        return new Border { Classes = { "inset" }, Padding = new Thickness(14, 12), Child = stack };
    }

    /// <summary>
    /// The About window opens modally over the owning Window when the view is hosted in one;
    /// otherwise it opens as a free-standing window.
    /// </summary>
    private async void About_Click(object? sender, RoutedEventArgs e)
    {
        var dialog = new AboutWindow();
        if (TopLevel.GetTopLevel(this) is Window owner)
            await dialog.ShowDialog(owner);
        else
            dialog.Show();
    }

    private enum HelpTone { Normal, Caution, Danger, Offline, Reference }

    /// <summary>
    /// Kicker is shown nowhere in this view and only feeds SearchText.
    /// </summary>
    private sealed record HelpTopic(
        string Key,
        string Title,
        string Kicker,
        string Summary,
        IReadOnlyList<string> Chips,
        IReadOnlyList<HelpBlock> Blocks)
    {
        /// <summary>
        /// Computed once when the record is built. The fields are joined with spaces, so a query
        /// can match across the end of one field and the start of the next, for example the last
        /// word of the title and the first word of the kicker.
        /// </summary>
        public string SearchText { get; } = string.Join(' ',
            new[] { Title, Kicker, Summary }
                .Concat(Chips)
                .Concat(Blocks.SelectMany(b => new[] { b.Title, b.Body })));
    }

    private sealed record HelpBlock(string Title, string Body, HelpTone Tone = HelpTone.Normal);

    /// <summary>
    /// Every call reads the translations anew through T, which is how a language change reaches the
    /// list. The order of entries here is the order shown in the list.
    /// </summary>
    private static IReadOnlyList<HelpTopic> BuildTopics() =>
    [
        Topic(
            "quick",
            B("quick.identify"),
            B("quick.connect"),
            B("quick.receive"),
            B("quick.picture"),
            B("quick.message"),
            B("quick.keying", HelpTone.Caution),
            B("quick.close")
        ),

        Topic(
            "map",
            B("map.timeout"),
            B("map.heartbeats"),
            B("map.markers"),
            B("map.paths"),
            B("map.contacts"),
            B("map.basemaps", HelpTone.Offline),
            B("map.blank", HelpTone.Caution)
        ),

        Topic(
            "chat",
            B("chat.presence", HelpTone.Danger),
            B("chat.chrome"),
            B("chat.contacts"),
            B("chat.delivery"),
            B("chat.retries"),
            B("chat.routes"),
            B("chat.channels"),
            B("chat.services"),
            B("chat.groups"),
            B("chat.notifications"),
            B("chat.history"),
            B("chat.noEncryption", HelpTone.Danger)
        ),

        Topic(
            "message-relay",
            B("message-relay.scope"),
            B("message-relay.rfToIs"),
            B("message-relay.isToRf"),
            B("message-relay.safeguards"),
            B("message-relay.consent", HelpTone.Danger),
            B("message-relay.monitor"),
            B("message-relay.reference", HelpTone.Reference)
        ),

        Topic(
            "emergency",
            B("emergency.sos", HelpTone.Danger),
            B("emergency.missing"),
            B("emergency.sendDoc"),
            B("emergency.digest"),
            B("emergency.received"),
            B("emergency.winlink"),
            B("emergency.security", HelpTone.Caution),
            B("emergency.forms"),
            B("emergency.attachments", HelpTone.Danger),
            B("emergency.caution", HelpTone.Danger)
        ),

        Topic("winlink", WinlinkBlocks()),

        Topic(
            "raw",
            B("raw.monitor"),
            B("raw.copies"),
            B("raw.console", HelpTone.Caution),
            B("raw.verify"),
            B("raw.delivery", HelpTone.Caution)
        ),

        Topic("hardware", HardwareBlocks()),

        Topic(
            "routing",
            B("routing.learned"),
            B("routing.expiration"),
            B("routing.forward"),
            B("routing.newn"),
            B("routing.explicit", HelpTone.Reference)
        ),

        Topic(
            "offline",
            B("offline.works"),
            B("offline.maps", HelpTone.Offline),
            B("offline.internet"),
            B("offline.readiness", HelpTone.Caution)
        ),

        Topic(
            "trouble",
            B("trouble.noRx"),
            B("trouble.comBusy"),
            B("trouble.tncMode"),
            B("trouble.duplicates"),
            B("trouble.noAck"),
            B("trouble.baud"),
            B("trouble.tiles"),
            B("trouble.heartbeats")
        ),

        Topic(
            "reference",
            B("reference.about"),
            B("reference.docs"),
            B("reference.evidence"),
            B("reference.safety", HelpTone.Danger)
        ),
    ];

    /// <summary>
    /// The Windows-only block goes between "radio" and "external", so on other systems the list is
    /// one block shorter and every later block moves up one place.
    /// </summary>
    private static IReadOnlyList<HelpBlock> WinlinkBlocks()
    {
        var blocks = new List<HelpBlock>
        {
            B("winlink.mailbox"),
            B("winlink.account"),
            B("winlink.cms", HelpTone.Caution),
            B("winlink.radio"),
        };
        if (OperatingSystem.IsWindows())
            blocks.Add(B("winlink.rmsVara", HelpTone.Caution));
        blocks.Add(B("winlink.external"));
        blocks.Add(B("winlink.security", HelpTone.Danger));
        return blocks;
    }

    private static IReadOnlyList<HelpBlock> HardwareBlocks()
    {
        var blocks = new List<HelpBlock>
        {
            B("hardware.setupLayout"),
            B("hardware.kenwood"),
            B("hardware.radtel"),
            B("hardware.kantronics"),
            B("hardware.direwolf"),
        };
        // Same pattern as the Winlink list: the Windows-only block sits after "direwolf" and
        // before "soundif".
        if (OperatingSystem.IsWindows())
            blocks.Add(B("hardware.vara", HelpTone.Caution));
        blocks.Add(B("hardware.soundif"));
        blocks.Add(B("hardware.yaesu"));
        blocks.Add(B("hardware.baud"));
        blocks.Add(B("hardware.ptt"));
        blocks.Add(B("hardware.beacon"));
        blocks.Add(B("hardware.aprsis", HelpTone.Danger));
        return blocks;
    }

    /// <summary>
    /// Adapts the params array to the list overload, so explicit block lists and the computed lists
    /// share one builder.
    /// </summary>
    private static HelpTopic Topic(string key, params HelpBlock[] blocks)
        => Topic(key, (IReadOnlyList<HelpBlock>)blocks);

    /// <summary>
    /// Topic text is looked up by key convention, so "map" reads Help.Topic.map.Title, .Kicker,
    /// .Summary and .Chips.
    /// </summary>
    private static HelpTopic Topic(string key, IReadOnlyList<HelpBlock> blocks)
        => new(key,
            T($"Help.Topic.{key}.Title"),
            T($"Help.Topic.{key}.Kicker"),
            T($"Help.Topic.{key}.Summary"),
            Chips($"Help.Topic.{key}.Chips"),
            blocks);

    /// <summary>
    /// B("chat.presence", HelpTone.Danger) reads Help.Block.chat.presence.Title and .Body and tags
    /// the block as Danger.
    /// </summary>
    private static HelpBlock B(string key, HelpTone tone = HelpTone.Normal)
        => new(T($"Help.Block.{key}.Title"), T($"Help.Block.{key}.Body"), tone);

    private static string T(string key) => App.Tr(key);

    /// <summary>
    /// The chip resource is one string separated by '|'. Entries are trimmed and empty ones are
    /// dropped, so " Radio | Map || " gives ["Radio", "Map"].
    /// </summary>
    private static IReadOnlyList<string> Chips(string key)
        => T(key).Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
