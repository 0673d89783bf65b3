using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AprsControl.Core.Aprs;
using AprsControl.Core.Util;
using AprsControl.Data.Repositories;
using AprsControl.Services;
using Ax25 = AprsControl.Core.Ax25;

namespace AprsControl.Desktop.Views;

public partial class MapView : UserControl
{
    private Avalonia.Controls.ContextMenu BuildStationContextMenu(string callsign)
    {
        var hub = App.Services.Hub;
        var menu = new Avalonia.Controls.ContextMenu();
        var action = hub.Contacts.ResolveStationAction(callsign);
        if (action != StationAction.None)
        {
            var chat = new MenuItem { Header = Tr("Map.Action.OpenChat") };
            chat.Click += (_, _) => OpenChatWith(callsign);
            menu.Items.Add(chat);
            // TrustedHeard offers a save button; any other non-None action is shown as already
            // saved.
            if (action == StationAction.TrustedHeard)
            {
                var save = new MenuItem { Header = Tr("Map.Action.SaveContact") };
                // A failed save is written to the program log.
                save.Click += (_, _) => { try { hub.Contacts.AddOrUpdate(callsign); } catch (Exception ex) { AppLogger.Error("Map.SaveContact", ex); } };
                menu.Items.Add(save);
            }
            else
            {
                menu.Items.Add(new MenuItem { Header = Tr("Map.Action.ContactSaved"), IsEnabled = false });
            }
        }
        var copy = new MenuItem { Header = Tr("Map.Action.CopyCallsign") };
        copy.Click += async (_, _) =>
        {
            // With no top level or clipboard available, the copy does nothing.
            var clip = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clip != null) await clip.SetTextAsync(callsign);
        };
        menu.Items.Add(copy);
        return menu;
    }

    // Open or focus the Messenger tab with this callsign opened in its conversation.
    private void OpenChatWith(string callsign) => MainWindow.Current?.OpenChatWith(callsign);

    // ---- full vs floating dock layout --------------------------------------

    public void SetFloating(bool floating)
    {
        _floating = floating;
        RefreshDockButton();
    }

    public void RefreshDockButton()
    {
        if (DockToggleBtn == null) return;
        // Show the action the button performs: undock while docked, dock while floating.
        DockToggleBtn.Content = App.Tr(_floating ? "Shell.Dock" : "Shell.Undock");
        ToolTip.SetTip(DockToggleBtn, App.Tr(_floating ? "Shell.Dock.ToolTip" : "Shell.Undock.ToolTip"));
    }

    private void DockToggle_Click(object? sender, RoutedEventArgs e) => MainWindow.Current?.ToggleMapDock();

    // ---- route & popup (UI layer, rendered on Canvas) ------------------------

    private void RenderRoute()
    {
        // Cleared first so each render replaces the previous route instead of stacking lines.
        RouteCanvas.Children.Clear();
        var focus = RouteFocus;
        // Below 40px in either dimension the view is too small to project into, so the canvas is
        // left cleared.
        if (focus == null || _viewW < 40 || _viewH < 40) return;

        var hub = App.Services.Hub;
        var heard = hub.Heard.Get(focus.Callsign);
        if (!Ax25.HeardPathFormatter.ShouldDrawMapRoute(heard?.Path, heard?.Source)) return;

        // Chain: remote station → digipeaters (from heard.Path) → own QTH. If a hop was never
        // heard with coordinates, its entry stays empty instead of guessing a position.
        var chain = new List<(double Lat, double Lon)?>
        {
            (focus.Lat, focus.Lon)
        };
        // A missing path means the route is drawn as unconfirmed (dashed, amber) rather than as a
        // heard digipeater chain.
        var heardPath = heard?.Path != null;
        var hopCallsigns = new List<string>();
        if (heardPath)
        {
            foreach (var dc in heard!.Path!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                hopCallsigns.Add(dc);
                var d = hub.Heard.Get(dc);
                // A hop heard without both coordinates becomes null instead of a guessed position.
                chain.Add(d?.Lat is { } dl && d.Lon is { } dlon ? (dl, dlon) : null);
            }
        }
        var qth = hub.GetOwnQth();
        // Without an own QTH the chain ends at the last located hop; a chain of one point draws
        // nothing.
        if (qth != null) chain.Add((qth.Lat, qth.Lon));

        DrawRouteChain(chain, hopCallsigns, !heardPath);
    }

    /// <summary>Renders the chain as one continuous line with digipeater hop waypoints. A null entry means
    /// an unlocatable hop — its segments are drawn as a dashed "unknown location" bridge.</summary>
    private void DrawRouteChain(List<(double Lat, double Lon)?> chain, List<string> hopCallsigns, bool unconfirmed)
    {
        int prev = -1;
        int skipped = 0;
        for (int i = 0; i < chain.Count; i++)
        {
            // A null entry is an unlocatable hop: it is counted, not drawn, so the next known
            // point bridges over it. With chain [A, null, null, B], one segment A→B is drawn
            // dashed and labelled with the count 2.
            if (chain[i] is not var (lat, lon)) { skipped++; continue; }
            if (prev >= 0)
            {
                var a = chain[prev]!.Value;
                // An unconfirmed route labels every segment the same way; otherwise a label
                // appears only when hops were skipped, and a direct segment gets none.
                var label = unconfirmed
                    ? Tr("Map.Route.NotConfirmed")
                    : skipped switch { 0 => (string?)null, 1 => Tr("Map.Route.UnknownDigi"), _ => TrFmt("Map.Route.UnknownDigis", skipped) };
                DrawRouteSegment(a, (lat, lon), unconfirmed || skipped > 0, label);
            }
            // Internal hops (digis) as small labeled dots — the first/last are the pins themselves.
            if (i > 0 && i < chain.Count - 1)
                DrawWaypoint((lat, lon), i - 1 < hopCallsigns.Count ? hopCallsigns[i - 1] : "");
            prev = i;
            // Reset only after a known point, so the count covers exactly the run of nulls between
            // two drawn points.
            skipped = 0;
        }
    }

    /// <summary>Segment between two consecutive known route points. Confirmed path = cyan solid,
    /// learned-but-unconfirmed path = amber dashed; a skipped unknown hop also renders dashed and labeled.</summary>
    private void DrawRouteSegment((double Lat, double Lon) a, (double Lat, double Lon) b, bool dashed, string? label)
    {
        var (x1, y1) = Project(a.Lat, a.Lon);
        var (x2, y2) = Project(b.Lat, b.Lon);

        // The same colour and width switch serves both unconfirmed and skipped-hop segments.
        var color = dashed ? "#F0B429" : "#00D4FF";
        var w = dashed ? 2.2 : 2.8;

        // Dark background beneath the line so it remains legible on any map area.
        var bg = new Line
        {
            StartPoint = new Avalonia.Point(x1, y1),
            EndPoint = new Avalonia.Point(x2, y2),
            Stroke = new SolidColorBrush(Color.Parse("#04101A")),
            StrokeThickness = w + 2.2,
            StrokeDashArray = dashed ? new AvaloniaList<double> { 4, 3 } : null,
            Opacity = 0.85
        };
        RouteCanvas.Children.Add(bg);

        var main = new Line
        {
            StartPoint = new Avalonia.Point(x1, y1),
            EndPoint = new Avalonia.Point(x2, y2),
            Stroke = new SolidColorBrush(Color.Parse(color)),
            StrokeThickness = w,
            StrokeDashArray = dashed ? new AvaloniaList<double> { 4, 3 } : null
        };
        RouteCanvas.Children.Add(main);

        if (dashed && label != null)
        {
            var mx = (x1 + x2) / 2;
            var my = (y1 + y2) / 2;
            var lbl = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#E00C1320")),
                BorderBrush = new SolidColorBrush(Color.Parse("#F0B429")),
                BorderThickness = new Avalonia.Thickness(1),
                CornerRadius = new Avalonia.CornerRadius(4),
                Padding = new Avalonia.Thickness(4, 1),
                Child = new TextBlock
                {
                    Text = label,
                    FontSize = UiFonts.Caption,
                    Foreground = new SolidColorBrush(Color.Parse("#F0B429"))
                }
            };
            // The label is offset by a fixed amount near the segment midpoint rather than by its
            // measured size.
            Canvas.SetLeft(lbl, mx - 20);
            Canvas.SetTop(lbl, my - 8);
            RouteCanvas.Children.Add(lbl);
        }
    }

    private void DrawWaypoint((double Lat, double Lon) pt, string callsign)
    {
        var (x, y) = Project(pt.Lat, pt.Lon);
        var dot = new Ellipse
        {
            Width = 9, Height = 9,
            Fill = new SolidColorBrush(Color.Parse("#00D4FF")),
            Stroke = new SolidColorBrush(Color.Parse("#04101A")),
            StrokeThickness = 1.5
        };
        Canvas.SetLeft(dot, x - 4.5);
        Canvas.SetTop(dot, y - 4.5);
        RouteCanvas.Children.Add(dot);

        if (!string.IsNullOrEmpty(callsign))
        {
            var label = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#E00C1320")),
                BorderBrush = new SolidColorBrush(Color.Parse("#3A4A61")),
                BorderThickness = new Avalonia.Thickness(1),
                CornerRadius = new Avalonia.CornerRadius(3),
                Padding = new Avalonia.Thickness(3, 0),
                Child = new TextBlock
                {
                    Text = callsign,
                    FontSize = UiFonts.Caption,
                    FontFamily = new FontFamily("Consolas, Menlo, monospace"),
                    Foreground = new SolidColorBrush(Color.Parse("#00D4FF"))
                }
            };
            Canvas.SetLeft(label, x + 8);
            Canvas.SetTop(label, y - 8);
            RouteCanvas.Children.Add(label);
        }
    }

    // Station info popup — a full card drawn on the PopupCanvas layer, separate from the markers.
    private void RenderPopup()
    {
        PopupCanvas.Children.Clear();
        // The old caret was removed with the canvas children, so the reference is dropped to keep
        // PositionPopup from removing a stale element.
        _popupTail = null;
        var p = _popupPoint;
        if (p == null || _viewW < 40 || _viewH < 40) return;

        var (x, y) = Project(p.Lat, p.Lon);
        var box = BuildPopupContent(p);
        PositionPopup(box, x, y, PopupEstimatedHeight);
        PopupCanvas.Children.Add(box);

        // Once the content has been measured, place the popup again with its real height (only
        // when that height changed: each placement lays the canvas out again).
        var placedHeight = PopupEstimatedHeight;
        box.LayoutUpdated += (_, _) =>
        {
            if (double.IsNaN(box.Bounds.Width) || box.Bounds.Width <= 0 || box.Bounds.Height <= 0 || box.Bounds.Height == placedHeight) return;
            placedHeight = box.Bounds.Height;
            PositionPopup(box, x, y, box.Bounds.Height);
        };
    }

    /// <summary>Keeps the popup fully inside the map view, above its marker when there is room,
    /// below instead when there is not. The caret stays over the marker and turns to face it, so
    /// the popup clearly belongs to its own star.</summary>
    private void PositionPopup(Border box, double anchorX, double anchorY, double height)
    {
        var placement = AprsControl.Core.Util.PopupPlacement.Place(
            anchorX, anchorY, PopupWidth, height, _viewW, _viewH, 8, OwnStationStarSize);
        Canvas.SetLeft(box, placement.X);
        Canvas.SetTop(box, placement.Y);

        // Each re-placement replaces the caret so only one exists; inserting at index 0 keeps it
        // beneath the box, so only its outer half shows.
        if (_popupTail != null) PopupCanvas.Children.Remove(_popupTail);
        var safeMargin = OwnStationStarSize;
        // The caret is clamped to stay at least one star size from either side of the box, so it
        // never overhangs the rounded corners even when the marker sits near a view edge.
        var tailX = System.Math.Clamp(anchorX, placement.X + safeMargin, placement.X + PopupWidth - safeMargin);
        // The caret sits on the bottom edge when the popup is above the marker and on the top edge
        // when it is below.
        var tailEdgeY = placement.Above ? placement.Y + height : placement.Y;
        _popupTail = BuildPopupTail(tailX, tailEdgeY);
        PopupCanvas.Children.Insert(0, _popupTail);
    }

    /// <summary>A 13px square rotated 45deg and centered on the popup edge. It sits beneath the
    /// popup, so only the half outside the box shows as a caret.</summary>
    private static Border BuildPopupTail(double centerX, double edgeY)
    {
        var tail = new Border
        {
            Width = 13,
            Height = 13,
            Classes = { "mapPopupTail" },
            // Slightly thinner than the popup's 1.5 accent border so it doesn't read as a
            // thick outlined box at tail scale.
            BorderThickness = new Avalonia.Thickness(1.3),
            RenderTransform = new Avalonia.Media.RotateTransform(45),
            IsHitTestVisible = false
        };
        // The offset of 6.5 is half of 13, so the square is centred on the edge point before it is
        // rotated.
        Canvas.SetLeft(tail, centerX - 6.5);
        Canvas.SetTop(tail, edgeY - 6.5);
        return tail;
    }

    private Border BuildPopupContent(MapPoint p)
    {
        var content = new StackPanel { Spacing = 0 };
        var title = p.Kind switch
        {
            PinKind.Qth => Tr("Map.Popup.Kind.YourStation"),
            PinKind.Person => Tr("Map.Popup.Kind.Person"),
            _ => Tr("Map.Popup.Kind.Station")
        };
        var symbolPrefix = p.Kind == PinKind.Station ? p.Symbol.Glyph + " " : "";
        // Unread counts are shown only for station pins; other kinds always count as 0.
        var unread = p.Kind == PinKind.Station ? UnreadFor(UnreadByThread(), p.Callsign) : 0;
        // Callsign color: unread mail -> green; a verified Messenger peer -> darker teal.
        var titleBrush = unread > 0 ? "#16A34A" : p.IsMessengerPeer ? "#0E7490" : "#00D4FF";
        content.Children.Add(new TextBlock { Text = symbolPrefix + p.Title, Foreground = new SolidColorBrush(Color.Parse(titleBrush)), FontWeight = FontWeight.Bold, FontSize = UiFonts.Subheading });
        content.Children.Add(new TextBlock { Text = p.Kind == PinKind.Station ? TrFmt("Map.Popup.KindWithSymbol", title, p.Symbol.Name) : title, Classes = { "popupLabel" }, FontSize = UiFonts.Small });
        AddPopupLine(Tr("Map.Popup.Position"), GeoFormat.Pair(p.Lat, p.Lon), "#E8F1FF");
        if (p.Kind == PinKind.Station && !string.IsNullOrEmpty(p.Callsign))
        {
            var hub = App.Services.Hub;
            var heard = hub.Heard.Get(p.Callsign);
            // Ages are measured against the pinned refresh instant so every age on the card
            // agrees.
            var lastHeard = heard != null ? AgeAgo(FormatAge(_refreshNowUtc - heard.LastHeardUtc)) : Tr("Common.Unknown");
            var viaInternet = Ax25.HeardPathFormatter.IsInternet(heard?.Path, heard?.Source);
            AddPopupLine(Tr("Map.Popup.LastHeard"), viaInternet ? TrFmt("Map.Popup.LastHeardInternet", lastHeard) : lastHeard, viaInternet ? "#7C9CFF" : "#E8F1FF");
            var hops = Ax25.HeardPathFormatter.HopCount(heard?.Path);
            // Exactly one hop uses the singular template, zero reads as direct, and anything else
            // uses the plural template.
            var hopText = viaInternet
                ? Tr("Map.Popup.PathInternet")
                : hops == 1 ? TrFmt("Map.Popup.PathOneHop", hops) : hops == 0 ? Tr("Map.Popup.PathDirect") : TrFmt("Map.Popup.PathManyHops", hops);
            var pathText = viaInternet
                ? Tr("Map.Popup.PathInternetValue")
                : Ax25.HeardPathFormatter.FormatFull(p.Callsign, heard?.Path, heard?.Source);
            AddPopupLine(hopText, pathText, viaInternet ? "#7C9CFF" : heard?.Path == null ? "#B8C9DE" : "#00D4FF");
            var learnedReply = hub.Routes.Get(p.Callsign);
            // An expired learned route is treated the same as none learned.
            if (learnedReply != null && !Ax25.RouteDiscovery.IsExpired(learnedReply.UpdatedUtc, hub.RouteMaxAge))
                AddPopupLine(Tr("Map.Popup.ReplyRoute"), string.IsNullOrWhiteSpace(learnedReply.Path) ? Tr("Map.Popup.Direct") : TrFmt("Map.Popup.ViaPath", learnedReply.Path), string.IsNullOrWhiteSpace(learnedReply.Path) ? "#2BD576" : "#5AC8FA");
            else
                AddPopupLine(Tr("Map.Popup.ReplyRoute"), Tr("Map.Popup.ReplyRouteNotLearned"), "#B8C9DE");
            // The plain identification line appears only when there is no live heartbeat; the
            // heartbeat line replaces it.
            if (p.IsMessengerPeer && !p.HasLiveHeartbeat)
                AddPopupLine("APRS Messenger", Tr("Map.Popup.MessengerIdentified"), "#0E7490");
            if (p.HasLiveHeartbeat)
            {
                var heartbeatAge = p.HeartbeatLastHeardUtc is { } hb ? AgeAgo(FormatAge(_refreshNowUtc - hb)) : Tr("Common.Unknown");
                AddPopupLine(Tr("Map.Popup.Heartbeat"), TrFmt("Map.Popup.HeartbeatValue", p.HeartbeatStatus, heartbeatAge), "#0E7490");
            }
            if (unread > 0)
                AddPopupLine(Tr("Map.Popup.UnreadMessages"), unread > 99 ? "99+" : unread.ToString(CultureInfo.InvariantCulture), "#16A34A");
            // Which chat and save actions are offered depends on how far the station is trusted.
            var action = hub.Contacts.ResolveStationAction(p.Callsign);
            if (action != StationAction.None)
            {
                var chat = new Button { Content = Tr("Map.Action.OpenChat"), Margin = new Thickness(0, 10, 0, 0), Classes = { "primary" }, HorizontalAlignment = HorizontalAlignment.Left };
                chat.Click += (_, _) => OpenChatWith(p.Callsign);
                content.Children.Add(chat);
                if (action == StationAction.TrustedHeard)
                {
                    var save = new Button { Content = Tr("Map.Action.SaveContact"), Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
                    // A failed save is written to the program log, as in the context menu.
                    save.Click += (_, _) => { try { hub.Contacts.AddOrUpdate(p.Callsign); } catch (Exception ex) { AppLogger.Error("Map.SaveContact", ex); } };
                    content.Children.Add(save);
                }
                else
                {
                    content.Children.Add(new TextBlock { Text = Tr("Map.Action.ContactSaved"), Foreground = new SolidColorBrush(Color.Parse("#2BD576")), FontSize = UiFonts.Small, Margin = new Thickness(2, 8, 0, 0) });
                }
            }
            // Every station popup is visible on the air, so every one can be copied.
            var copyBtn = new Button { Content = Tr("Map.Action.CopyCallsign"), Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            copyBtn.Click += async (_, _) =>
            {
                var clip = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clip != null) await clip.SetTextAsync(p.Callsign);
            };
            content.Children.Add(copyBtn);
        }
        // Side padding matches the star clearance; the box border stays the accent so it reads
        // as one unit with its caret.
        var border = new Border
        {
            Classes = { "mapPopup" },
            Width = PopupWidth,
            Padding = new Thickness(OwnStationStarSize, 12),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(10),
            BoxShadow = BoxShadows.Parse("0 6 22 0 #A0000000"),
            Child = content
        };
        return border;

        void AddPopupLine(string label, string value, string? color = null)
        {
            content.Children.Add(new TextBlock { Text = label, Classes = { "popupLabel" }, FontSize = UiFonts.Small });
            content.Children.Add(new TextBlock { Text = value, Foreground = new SolidColorBrush(Color.Parse(color ?? "#B8C9DE")), FontSize = UiFonts.Small, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 3) });
        }
    }

    /// <summary>Human age of a heard instant — callers measure against the refresh timer's pinned
    /// instant, so one render cycle shows one consistent word everywhere it appears.</summary>
    private static string FormatAge(TimeSpan age)
    {
        // Negative ages, such as a heard time slightly after the pinned instant, are shown as now.
        if (age < TimeSpan.Zero) age = TimeSpan.Zero;
        if (age.TotalMinutes < 1) return Tr("Map.Age.Now");
        // The value is truncated, not rounded: 119 seconds shows as "1m".
        if (age.TotalHours < 1) return $"{(int)age.TotalMinutes}m";
        if (age.TotalDays < 1) return $"{(int)age.TotalHours}h";
        return $"{(int)age.TotalDays}d";
    }

    /// <summary>Translate/format a FormatAge value into "X ago" text. The sentinel "Now" (under 1 minute old)
    /// stays bare; every other age is wrapped in the Map.Age.Ago template so languages can
    /// reorder the word freely.</summary>
    private static string AgeAgo(string age) => age == Tr("Map.Age.Now") ? age : TrFmt("Map.Age.Ago", age);

    /// <summary>Builds the 10 vertices (5 outer + 5 inner) of a 5-point APRS-symbol star
    /// centered on (cx, cy).</summary>
    private static IList<Avalonia.Point> BuildStarPoints(
        double cx, double cy, double outerRadius, double innerRadius, int spikes = 5)
    {
        // Geometry math lives in Core.Util.StarGeometry; only the wrap to
        // Avalonia.Point stays in the view.
        return AprsControl.Core.Util.StarGeometry.BuildStarPoints(cx, cy, outerRadius, innerRadius, spikes)
            .Select(sp => new Avalonia.Point(sp.X, sp.Y))
            .ToList();
    }
}
