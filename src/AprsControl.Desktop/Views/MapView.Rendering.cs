/*
 * Renders the map onto three stacked canvases: raster tiles on TileCanvas, station tracks on
 * TrackCanvas, and pins with labels on OverlayCanvas, each cleared and rebuilt from the current
 * state on every pass. RenderAll calls the layer renderers in turn, and each one shown returns
 * early while the view is under 40 pixels wide or high. Screen positions come from Project
 * together with the shared center, zoom and view-size fields, which FitToPoints can set from the
 * pin list. Tile downloads call back into QueueTileRefresh, which merges many arrivals into one
 * background-priority redraw of the tile layer alone. Each pin gets pointer, tooltip and
 * context-menu handlers that lead back into the selection and hover logic.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using Avalonia.Threading;

using System;
using System.Linq;
using AprsControl.Core.Aprs;
using AprsControl.Core.Maps;
using AprsControl.Services;

namespace AprsControl.Desktop.Views;

/// <summary>
/// Map view. Over a slippy map of raster tiles placed directly on a Canvas, draws
/// station tracks and pins for our own position and heard stations.
/// </summary>
public partial class MapView : UserControl
{
    // Tile fetches are async, so only the tile canvas is redrawn when a tile arrives.
    private void QueueTileRefresh()
    {
        // While a redraw is already pending, later tile callbacks return at once. For example, ten
        // tiles that finish before the dispatcher runs cause only one RenderTiles call.
        if (_tileRefreshQueued) return;
        _tileRefreshQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before rendering, so a tile that finishes during this
            // RenderTiles queues a new pass instead of being dropped.
            _tileRefreshQueued = false;
            RenderTiles();
        }, DispatcherPriority.Background);
    }

    // When the view first gets a size, sets the zoom/center so all markers fit
    private void FitToPoints()
    {
        // With no pins there is nothing to fit, so it shows the whole world at zoom 2, centered on
        // 0,0.
        if (_points.Count == 0) { _centerLat = 0; _centerLon = 0; _zoom = 2; return; }
        double minLat = _points.Min(p => p.Lat), maxLat = _points.Max(p => p.Lat);
        double minLon = _points.Min(p => p.Lon), maxLon = _points.Max(p => p.Lon);
        // The center is the midpoint of the pins' bounding box in degrees.
        _centerLat = (minLat + maxLat) / 2;
        _centerLon = (minLon + maxLon) / 2;
        // Until layout gives a usable size the span can't be measured against the view, so a fixed
        // zoom of 6 is used.
        if (_viewW < 40 || _viewH < 40) { _zoom = 6; return; }
        // Highest zoom at which all markers fit within 85% of the view
        int z = MapTiles.MaxZoom;
        // Works down from the most detailed zoom and stops at the first one where the box fits.
        // Each step down halves the pixel span: a 1000 px span at zoom 10 in an 800 px view (limit
        // 680) becomes 500 px at zoom 9 and fits. If nothing fits, the loop ends at MinZoom.
        for (; z > MapTiles.MinZoom; z--)
        {
            // LonToX and LatToY give positions in tile units, so multiplying by TileSize gives
            // pixels. Abs makes the order of the two ends irrelevant.
            double dx = Math.Abs(MapTiles.LonToX(maxLon, z) - MapTiles.LonToX(minLon, z)) * MapTiles.TileSize;
            double dy = Math.Abs(MapTiles.LatToY(minLat, z) - MapTiles.LatToY(maxLat, z)) * MapTiles.TileSize;
            if (dx < _viewW * 0.85 && dy < _viewH * 0.85) break;
        }
        // A single marker gets zoom 11
        _zoom = _points.Count == 1 ? 11 : Math.Clamp(z, MapTiles.MinZoom, MapTiles.MaxZoom);
    }

    private void RenderAll()
    {
        RenderTiles();
        RenderTracks();
        RenderMarkers();
        RenderRoute();
        RenderPopup();
    }

    private void RenderTracks()
    {
        // The canvas is cleared before the size check, so a view that shrinks below the limit
        // shows no stale lines.
        TrackCanvas.Children.Clear();
        if (_viewW < 40 || _viewH < 40) return;
        var hub = App.Services.Hub;
        foreach (var p in _points)
        {
            // Only station pins with a callsign are looked up in the hub's track store.
            if (p.Kind != PinKind.Station || string.IsNullOrEmpty(p.Callsign)) continue;
            var pts = hub.Tracks.GetTrack(p.Callsign);
            // A track with n points is drawn as n−1 segments joining consecutive points. A single
            // point has no line to draw.
            if (pts.Count < 2) continue;
            for (int i = 1; i < pts.Count; i++)
                DrawTrackSegment(pts[i - 1], pts[i]);
        }
    }

    private void DrawTrackSegment(TrackPoint a, TrackPoint b)
    {
        // Segments are not culled to the view. Every point is projected, and off-screen parts fall
        // outside the canvas.
        var (x1, y1) = Project(a.Lat, a.Lon);
        var (x2, y2) = Project(b.Lat, b.Lon);
        // A bright pink line drawn over a dark outline stays easy to see on the map.
        var halo = new Avalonia.Controls.Shapes.Line { StartPoint = new(x1, y1), EndPoint = new(x2, y2) };
        // The halo is added before the line, so the thinner pink stroke is drawn on top of the
        // wider dark one.
        halo.Stroke = new SolidColorBrush(Avalonia.Media.Color.Parse("#04101A"));
        halo.StrokeThickness = 4.4; halo.Opacity = 0.75;
        TrackCanvas.Children.Add(halo);

        var line = new Avalonia.Controls.Shapes.Line { StartPoint = new(x1, y1), EndPoint = new(x2, y2) };
        line.Stroke = new SolidColorBrush(Avalonia.Media.Color.Parse("#FF7AD9"));
        line.StrokeThickness = 2.2; line.Opacity = 0.9;
        TrackCanvas.Children.Add(line);
    }

    /// <summary>Draws the slippy tile grid that covers the visible window.
    /// Tiles fill in as they arrive; missing cells show the background color.</summary>
    private void RenderTiles()
    {
        TileCanvas.Children.Clear();
        if (_viewW < 40 || _viewH < 40) return;
        // Tiles per axis at this zoom; zoom 3 gives 8 × 8.
        int n = 1 << _zoom;
        // Map center in world pixels at the current zoom.
        double cx = MapTiles.LonToX(_centerLon, _zoom) * MapTiles.TileSize, cy = MapTiles.LatToY(_centerLat, _zoom) * MapTiles.TileSize;
        // Screen position of world pixel 0,0. Adding it to any world pixel gives that pixel's
        // place in the view.
        double originX = _viewW / 2 - cx, originY = _viewH / 2 - cy;
        // Columns that touch the view. They are not clamped, so they can be negative or past n−1
        // and the world repeats sideways. Example: originX 100, tile 256, view 800 gives x0 =
        // floor(−0.39) = −1 and x1 = floor(700/256) = 2.
        int x0 = (int)Math.Floor(-originX / MapTiles.TileSize), x1 = (int)Math.Floor((_viewW - originX) / MapTiles.TileSize);
        // Rows are clamped to 0..n−1 because there are no tiles above the top or below the bottom
        // of the map.
        int y0 = Math.Max(0, (int)Math.Floor(-originY / MapTiles.TileSize)), y1 = Math.Min(n - 1, (int)Math.Floor((_viewH - originY) / MapTiles.TileSize));
        for (int ty = y0; ty <= y1; ty++)
            for (int tx = x0; tx <= x1; tx++)
            {
                // The double modulo is needed because C# % keeps the sign of the dividend. With n
                // 8, tx −1 maps to column 7.
                int wx = ((tx % n) + n) % n;   // Longitude wraps around the world; latitude stops at the edge
                double px = originX + tx * MapTiles.TileSize, py = originY + ty * MapTiles.TileSize;
                // Nothing is drawn until the download has finished.
                var bmp = MapTiles.Get(_layer, _zoom, wx, ty, QueueTileRefresh);
                // A tile still loading leaves its cell empty. QueueTileRefresh, passed to Get,
                // schedules the pass that will draw it.
                if (bmp == null) continue;
                var img = new Image { Width = MapTiles.TileSize, Height = MapTiles.TileSize, Source = bmp };
                Canvas.SetLeft(img, px); Canvas.SetTop(img, py);
                TileCanvas.Children.Add(img);
            }
    }

    private void RenderMarkers()
    {
        OverlayCanvas.Children.Clear();
        if (_viewW < 40 || _viewH < 40) return;
        // Unread counts are gathered once per pass and then looked up for each pin by callsign.
        var unreadByThread = UnreadByThread();
        foreach (var p in _points)
        {
            var (x, y) = Project(p.Lat, p.Lon);
            // The 40 px margin keeps drawing pins whose center is just off-screen, so their icon
            // or label doesn't vanish at the edge.
            if (x < -40 || y < -40 || x > _viewW + 40 || y > _viewH + 40) continue;
            DrawPin(p, x, y, UnreadFor(unreadByThread, p.Callsign));
        }
    }

    private void DrawPin(MapPoint p, double x, double y, int unreadCount)
    {
        // Icon box size: OwnStationStarSize for the own position, 16 for persons, 20 for other
        // stations.
        double size = p.Kind == PinKind.Qth ? OwnStationStarSize : p.Kind == PinKind.Person ? 16 : 20;
        Control? iconBg = null;
        // The default matches the station background circle (size + 4). The own-position case
        // overrides it, and persons get no background.
        double bgSize = size + 4;
        Control? badge = null;
        double badgeSize = 0;
        Control icon;
        switch (p.Kind)
        {
            case PinKind.Qth:
                // Own position: a white badge circle on a dark circle, with a yellow star on top.
                bgSize = OwnStationStarSize + 8;
                iconBg = new Avalonia.Controls.Shapes.Ellipse
                {
                    Width = bgSize,
                    Height = bgSize,
                    Fill = new SolidColorBrush(Avalonia.Media.Color.Parse("#E004101A")),
                };
                badgeSize = size + 4;
                badge = new Avalonia.Controls.Shapes.Ellipse
                {
                    Width = badgeSize,
                    Height = badgeSize,
                    Fill = new SolidColorBrush(Colors.White),
                    Opacity = 0.9,
                };
                // The star's outer radius is half the box, and BuildStarPoints centers it at
                // (outerSize, outerSize) so it fills the box. With size 20 the outer radius is 10
                // and the inner radius is 4.6.
                double outerSize = size / 2.0;
                double innerSize = outerSize * 0.46;
                icon = new Avalonia.Controls.Shapes.Polygon
                {
                    Width = size,
                    Height = size,
                    Fill = new SolidColorBrush(Avalonia.Media.Color.Parse("#FFD400")),
                    Stroke = new SolidColorBrush(Avalonia.Media.Color.Parse("#04101A")),
                    StrokeThickness = OwnStationStroke,
                    StrokeJoin = PenLineJoin.Round,
                    Points = BuildStarPoints(outerSize, outerSize, outerSize, innerSize, 5),
                };
                break;
            case PinKind.Person:
                // ◆ badge — its shape sets it apart from ordinary heard stations (circles).
                icon = new TextBlock { Text = "◆", FontSize = UiFonts.Subheading, Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse("#F0B429")) };
                break;
            default:
                var sym = p.Symbol;
                // Messenger peers use the accent color for the ring instead of the symbol's own
                // color.
                var glyphFg = p.IsMessengerPeer ? AccentColor : Avalonia.Media.Color.Parse(sym.ColorHex);
                iconBg = new Avalonia.Controls.Shapes.Ellipse
                {
                    Width = size + 4,
                    Height = size + 4,
                    Fill = new SolidColorBrush(Avalonia.Media.Color.Parse("#CC0C1320")),
                    Stroke = new SolidColorBrush(glyphFg),
                    StrokeThickness = p.IsMessengerPeer ? 2 : 1.4,
                };
                // A "●" glyph carries the color itself and is drawn larger, in a fixed teal for
                // peers. Any other glyph is drawn white inside the colored ring.
                icon = new TextBlock
                {
                    Text = sym.Glyph,
                    FontSize = sym.Glyph == "●" ? UiFonts.SectionTitle : UiFonts.Base,
                    Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse(sym.Glyph == "●"
                        ? (p.IsMessengerPeer ? "#0E7490" : sym.ColorHex) : "#FFFFFF")),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    Width = size,
                    Height = size,
                    TextAlignment = Avalonia.Media.TextAlignment.Center,
                };
                break;
        }
        // Each element is offset by half its own size, so all of them center on (x, y).
        if (iconBg != null) { Canvas.SetLeft(iconBg, x - bgSize / 2); Canvas.SetTop(iconBg, y - bgSize / 2); }
        if (badge != null) { Canvas.SetLeft(badge, x - badgeSize / 2); Canvas.SetTop(badge, y - badgeSize / 2); }
        Canvas.SetLeft(icon, x - size / 2); Canvas.SetTop(icon, y - size / 2);

        // A selected pin is highlighted with a dashed ring.
        Control? selectionRing = null;
        if (IsSelected(p))
        {
            selectionRing = new Avalonia.Controls.Shapes.Ellipse
            {
                Width = size + 18,
                Height = size + 18,
                Stroke = new SolidColorBrush(Avalonia.Media.Color.Parse("#00D4FF")),
                StrokeThickness = 2.2,
                StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 3, 2 },
                Opacity = 0.95,
            };
            Canvas.SetLeft(selectionRing, x - (size + 18) / 2); Canvas.SetTop(selectionRing, y - (size + 18) / 2);
        }

        // A messenger peer gets a status ring and badge (warning color when BUSY).
        Control? peerRing = null;
        Control? peerBadge = null;
        if (p.Kind == PinKind.Station && p.IsMessengerPeer)
        {
            // A live heartbeat gives a thicker, more opaque ring. A BUSY status switches the color
            // from accent to warning.
            bool heard = p.HasLiveHeartbeat;
            var ringColor = p.HeartbeatStatus == "BUSY" ? WarnColor : AccentColor;
            peerRing = new Avalonia.Controls.Shapes.Ellipse
            {
                Width = size + 10,
                Height = size + 10,
                Stroke = new SolidColorBrush(ringColor),
                StrokeThickness = heard ? 2 : 1.3,
                Opacity = heard ? 0.95 : 0.55,
            };
            Canvas.SetLeft(peerRing, x - (size + 10) / 2); Canvas.SetTop(peerRing, y - (size + 10) / 2);
            peerBadge = BuildMessengerPeerBadge(ringColor);
            // The badge sits at the icon's upper-right corner.
            Canvas.SetLeft(peerBadge, x + size / 2 - 3);
            Canvas.SetTop(peerBadge, y - size / 2 - 8);
        }

        // A station in emergency gets a red double ring.
        Control? emergencyRing = null;
        Control? emergencyAreaRing = null;
        if (p.Kind == PinKind.Station && p.IsEmergency)
        {
            // An inner ring at size + 14 and a fainter outer ring at size + 24 form the double red
            // ring.
            emergencyRing = new Avalonia.Controls.Shapes.Ellipse
            {
                Width = size + 14,
                Height = size + 14,
                Stroke = new SolidColorBrush(Avalonia.Media.Color.Parse("#E5484D")),
                StrokeThickness = 3,
                Opacity = 0.95,
            };
            Canvas.SetLeft(emergencyRing, x - (size + 14) / 2); Canvas.SetTop(emergencyRing, y - (size + 14) / 2);
            emergencyAreaRing = new Avalonia.Controls.Shapes.Ellipse
            {
                Width = size + 24,
                Height = size + 24,
                Stroke = new SolidColorBrush(Avalonia.Media.Color.Parse("#E5484D")),
                StrokeThickness = OwnStationStroke,
                Opacity = 0.55,
            };
            Canvas.SetLeft(emergencyAreaRing, x - (size + 24) / 2); Canvas.SetTop(emergencyAreaRing, y - (size + 24) / 2);
        }

        Control? unreadDot = null;
        if (p is
              { Kind: PinKind.Station } && unreadCount > 0)
        {
            unreadDot = new Avalonia.Controls.Shapes.Ellipse
            {
                Width = 9,
                Height = 9,
                Fill = new SolidColorBrush(SignalColor),
                Stroke = Brushes.White,
                StrokeThickness = 1.4,
            };
            // The unread dot sits at the icon's upper-left corner, opposite the peer badge.
            Canvas.SetLeft(unreadDot, x - size / 2 - 3); Canvas.SetTop(unreadDot, y - size / 2 - 4);
        }

        // The callsign color depends on unread state and peer status. Unread pins also get a bold
        // name and a small dot before it.
        var nameColor = Avalonia.Media.Color.Parse(MapOverlayLabelStyle.CallsignForeground(unreadCount > 0, p.IsMessengerPeer, false));
        var labelStack = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 4 };
        if (unreadCount > 0)
            labelStack.Children.Add(new Avalonia.Controls.Shapes.Ellipse
            {
                Width = 6,
                Height = 6,
                Fill = new SolidColorBrush(SignalColor),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            });
        labelStack.Children.Add(new TextBlock
        {
            Text = p.Title,
            FontSize = UiFonts.Caption,
            FontWeight = unreadCount > 0 ? FontWeight.Bold : FontWeight.Normal,
            FontFamily = new FontFamily("Consolas, Menlo, monospace"),
            Foreground = new SolidColorBrush(nameColor),
            Effect = new Avalonia.Media.DropShadowEffect
            {
                BlurRadius = 2,
                Color = Avalonia.Media.Color.Parse("#04101A"),
                OffsetX = 0,
                OffsetY = 0,
                Opacity = 0.9,
            },
        });
        var label = new Border
        {
            Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#E00C1320")),
            BorderBrush = new SolidColorBrush(p.IsMessengerPeer ? AccentColor : Avalonia.Media.Color.Parse("#3A4A61")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(4, 1),
            Child = labelStack,
        };
        // The own-position label sits outside the background circle.
        double labelOffset = p.Kind == PinKind.Qth ? bgSize / 2 + 6 : 10;
        // Stations use a fixed 10 px offset. The own position uses half its background circle plus
        // 6 px.
        Canvas.SetLeft(label, x + labelOffset); Canvas.SetTop(label, y - 8);

        // Hover tooltip — for a station, with a status summary too
        if (p.Kind == PinKind.Station)
        {
            string tip;
            if (p.HasLiveHeartbeat)
            {
                // Ages are measured from _refreshNowUtc, so every pin in one pass uses the same
                // "now".
                string lh = p.HeartbeatLastHeardUtc == null
                    ? Tr("Common.Unknown")
                    : AgeAgo(FormatAge(_refreshNowUtc - p.HeartbeatLastHeardUtc.Value));
                tip = TrFmt("Map.ToolTip.Heartbeat", p.HeartbeatStatus, lh);
            }
            else if (p.IsMessengerPeer)
            {
                tip = TrFmt("Map.ToolTip.MessengerStation", p.Callsign);
            }
            else
            {
                tip = p.Callsign;
            }
            // Each extra line is put in front, so the final order is emergency, then unread count,
            // then status.
            if (unreadCount > 0)
                tip = TrFmt(unreadCount == 1 ? "Map.ToolTip.UnreadOne" : "Map.ToolTip.UnreadMany", unreadCount) + "\n" + tip;
            if (p.IsEmergency)
                tip = Tr("Map.ToolTip.Emergency") + "\n" + tip;
            // The same tip is set on the icon and the label, so hovering either one shows it.
            ToolTip.SetTip(icon, tip);
            ToolTip.SetTip(label, tip);
        }

        // Click opens the detail popup, hover highlights the pin.
        icon.Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand);
        label.Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand);
        // Both the icon and the label react to press and hover, and both highlight the icon, so
        // the label acts as part of the pin. Only the left button selects: PinPressed rebuilds the
        // markers, which would drop the pin before its right-click menu opens.
        icon.PointerPressed += (_, e) => { if (e.GetCurrentPoint(icon).Properties.IsLeftButtonPressed) PinPressed(p); };
        label.PointerPressed += (_, e) => { if (e.GetCurrentPoint(label).Properties.IsLeftButtonPressed) PinPressed(p); };
        icon.PointerEntered += (_, _) => HoverPin(icon, true);
        label.PointerEntered += (_, _) => HoverPin(icon, true);
        icon.PointerExited += (_, _) => HoverPin(icon, false);
        label.PointerExited += (_, _) => HoverPin(icon, false);

        // Right-click context menu — station pins only.
        if (p.Kind == PinKind.Station && !string.IsNullOrEmpty(p.Callsign))
        {
            // One menu instance is shared by the icon and the label.
            var menu = BuildStationContextMenu(p.Callsign);
            icon.ContextMenu = menu;
            label.ContextMenu = menu;
        }

        // The order of addition sets stacking on the canvas: status rings at the back, then
        // backgrounds, label and icon, with the badges and unread dot on top.
        if (selectionRing != null) OverlayCanvas.Children.Add(selectionRing);
        if (emergencyAreaRing != null) OverlayCanvas.Children.Add(emergencyAreaRing);
        if (emergencyRing != null) OverlayCanvas.Children.Add(emergencyRing);
        if (peerRing != null) OverlayCanvas.Children.Add(peerRing);
        if (iconBg != null) OverlayCanvas.Children.Add(iconBg);
        if (badge != null) OverlayCanvas.Children.Add(badge);
        OverlayCanvas.Children.Add(label);
        OverlayCanvas.Children.Add(icon);
        if (peerBadge != null) OverlayCanvas.Children.Add(peerBadge);
        if (unreadDot != null) OverlayCanvas.Children.Add(unreadDot);
    }

    private static Control BuildMessengerPeerBadge(Avalonia.Media.Color fill)
    {
        // The Grid centers the 4 px white dot inside the 11 px colored circle.
        var badge = new Grid { Width = 11, Height = 11 };
        badge.Children.Add(new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 11,
            Height = 11,
            Fill = new SolidColorBrush(fill),
            Stroke = Brushes.White,
            StrokeThickness = 1,
        });
        badge.Children.Add(new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 4,
            Height = 4,
            Fill = Brushes.White,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        });
        return badge;
    }
}
