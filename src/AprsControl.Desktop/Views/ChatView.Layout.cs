/*
 * Builds the whole chat view in code as a two-column grid, with a list of contacts, stations,
 * channels, bulletins and unfiled threads on the left and the open conversation with its route
 * controls and compose bar on the right. BuildLayout creates one NameScope and passes it to every
 * builder. Each builder registers the elements it names through WithName, then the scope is
 * attached to the view and completed, so every named element must be created before that point.
 * Localized text, brushes and font sizes come through BindResource, and the partial class's event
 * handlers are wired up as each control is created.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;

namespace AprsControl.Desktop.Views;

public partial class ChatView : UserControl
{
    /// <summary>
    /// Builds the view in a fixed order: first it creates the scope, then the builders register
    /// names into it, then the scope is attached and completed. Calling a builder after Complete
    /// would fail, because a completed NameScope refuses further registrations.
    /// </summary>
    private void BuildLayout()
    {
        // One scope is shared by all builders, so element names must be unique across the whole
        // view: registering a name twice throws.
        var scope = new NameScope();

        var rootGrid = new Grid();
        // The left column gets one star share and the right gets two, with the left clamped to
        // 200–320 px. At 900 px wide that is 300/600. At 1200 px the left would be 400, so it is
        // capped at 320 and the right column takes the remaining 880.
        rootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 200, MaxWidth = 320 });
        rootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MinWidth = 220 });
        Content = rootGrid;

        // The order of these two children does not decide placement, because each builder sets its
        // own Grid.Column.
        rootGrid.Children.Add(BuildListPanel(scope));
        rootGrid.Children.Add(BuildThreadPanel(scope));

        NameScope.SetNameScope(this, scope);
        // Marks the scope complete, so no more names can be registered after this.
        scope.Complete();
    }

    /// <summary>
    /// Builds the left column: a docked card and search row on top, and a scrolling stack of
    /// section headers, dividers and empty host panels below.
    /// </summary>
    private Border BuildListPanel(INameScope scope)
    {
        // The 12 px right margin is the gap between the two columns.
        var listPanel = new Border
        {
            Margin = new Thickness(0, 0, 12, 0),
            Padding = new Thickness(10, 10, 10, 10)
        };
        Grid.SetColumn(listPanel, 0);
        listPanel.Classes.Add("panel");

        // A DockPanel gives the last child the remaining space, so the card and search row must be
        // added before the scroll viewer.
        var listDock = new DockPanel();
        listPanel.Child = listDock;

        listDock.Children.Add(BuildMyStationCard(scope));
        listDock.Children.Add(BuildSearchRow(scope));

        var listScroll = new ScrollViewer();
        listDock.Children.Add(listScroll);

        var listStack = new StackPanel { Spacing = 2 };
        listScroll.Content = listStack;

        // The header text and its tooltip come from two different resource keys.
        var contactsHeader = new TextBlock { Margin = new Thickness(2, 2, 0, 2) };
        contactsHeader.Classes.Add("label");
        BindResource(contactsHeader, TextBlock.TextProperty, "Chat.Contacts.Header");
        BindResource(contactsHeader, ToolTip.TipProperty, "Chat.Contacts.Empty");
        listStack.Children.Add(contactsHeader);

        // Added as an empty StackPanel; it is reachable only by its registered name.
        listStack.Children.Add(WithName(scope, new StackPanel { Spacing = 1 }, "MyContactHost"));

        var contactsDivider = new Border { Height = 1, Margin = new Thickness(4, 4, 4, 10) };
        BindResource(contactsDivider, Border.BackgroundProperty, "HairlineBrush");
        listStack.Children.Add(contactsDivider);

        // Starts hidden, unlike the contacts and channels headers.
        var onlineHeader = WithName(scope, new TextBlock { Margin = new Thickness(2, 2, 0, 2), IsVisible = false }, "OnlineHeader");
        onlineHeader.Classes.Add("label");
        BindResource(onlineHeader, TextBlock.TextProperty, "Chat.Live.Header");
        BindResource(onlineHeader, ToolTip.TipProperty, "Chat.Live.Tooltip");
        listStack.Children.Add(onlineHeader);

        listStack.Children.Add(WithName(scope, new StackPanel { Spacing = 1 }, "StationHost"));

        // Starts hidden, while the contacts divider above and the channels divider below are
        // visible from the start.
        var listDivider = WithName(scope, new Border { Height = 1, Margin = new Thickness(4, 10, 4, 10), IsVisible = false }, "ListDivider");
        BindResource(listDivider, Border.BackgroundProperty, "HairlineBrush");
        listStack.Children.Add(listDivider);

        var channelsHeader = WithName(scope, new TextBlock { Margin = new Thickness(2, 2, 0, 2) }, "ChannelsHeader");
        channelsHeader.Classes.Add("label");
        BindResource(channelsHeader, TextBlock.TextProperty, "Chat.Channels.Header");
        BindResource(channelsHeader, ToolTip.TipProperty, "Chat.Channels.Tooltip");
        listStack.Children.Add(channelsHeader);

        listStack.Children.Add(WithName(scope, new StackPanel { Spacing = 1 }, "ChannelHost"));

        var bulletinsHeader = WithName(scope, new TextBlock { Margin = new Thickness(2, 10, 0, 2) }, "BulletinsHeader");
        bulletinsHeader.Classes.Add("label");
        BindResource(bulletinsHeader, TextBlock.TextProperty, "Chat.Bulletins.Header");
        BindResource(bulletinsHeader, ToolTip.TipProperty, "Chat.Bulletins.Tooltip");
        listStack.Children.Add(bulletinsHeader);

        // Starts hidden and wraps, so a long empty-bulletins message breaks across lines instead
        // of widening the column.
        var bulletinEmpty = WithName(scope, new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 0, 0, 4),
            IsVisible = false
        }, "BulletinEmpty");
        bulletinEmpty.Classes.Add("muted");
        BindResource(bulletinEmpty, TextBlock.TextProperty, "Chat.Bulletins.Empty");
        listStack.Children.Add(bulletinEmpty);

        listStack.Children.Add(WithName(scope, new StackPanel { Spacing = 1 }, "BulletinHost"));

        // Named, so it can be found through the scope, and visible at start.
        var channelsDivider = WithName(scope, new Border { Height = 1, Margin = new Thickness(4, 10, 4, 10) }, "ChannelsDivider");
        BindResource(channelsDivider, Border.BackgroundProperty, "HairlineBrush");
        listStack.Children.Add(channelsDivider);

        // The unfiled header row carries its own action buttons rather than just a label.
        listStack.Children.Add(BuildUnfiledHeaderRow(scope));

        listStack.Children.Add(WithName(scope, new StackPanel { Spacing = 1 }, "UnfiledHost"));

        // Starts hidden; its text comes from the search-empty resource key.
        var emptyHint = WithName(scope, new TextBlock { Margin = new Thickness(6, 8, 0, 6), IsVisible = false }, "EmptyHint");
        emptyHint.Classes.Add("muted");
        BindResource(emptyHint, TextBlock.TextProperty, "Chat.Search.Empty");
        listStack.Children.Add(emptyHint);

        return listPanel;
    }

    /// <summary>
    /// Builds the own-station card: a round avatar with a status dot, the callsign text and a
    /// presence ComboBox.
    /// </summary>
    private Border BuildMyStationCard(INameScope scope)
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 10, 10, 10),
            Margin = new Thickness(0, 0, 0, 10),
            BorderThickness = new Thickness(1, 1, 1, 1)
        };
        // Docked to the top, so it sits above the search row, which is also docked top and added
        // after it.
        DockPanel.SetDock(card, Dock.Top);
        BindResource(card, Border.BackgroundProperty, "SurfaceElevatedBrush");
        BindResource(card, Border.BorderBrushProperty, "BorderBrush");

        var cardGrid = new Grid();
        // The Auto column sizes to the 40 px avatar, and the Star column gives the rest to the
        // callsign and status box.
        cardGrid.ColumnDefinitions = new ColumnDefinitions
        {
            new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
            new ColumnDefinition(new GridLength(1, GridUnitType.Star))
        };
        card.Child = cardGrid;

        // A Grid with no rows or columns puts every child in the same cell, which lets the dot
        // overlap the avatar.
        var avatarGrid = new Grid { Width = 40, Height = 40, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(avatarGrid, 0);
        cardGrid.Children.Add(avatarGrid);

        // A corner radius of half the 40 px size turns the square border into a circle.
        avatarGrid.Children.Add(WithName(scope, new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(20) }, "MyAvatar"));

        // The 12 px dot sits in the bottom-right corner of the 40 px avatar area.
        var myDot = WithName(scope, new Ellipse
        {
            Width = 12,
            Height = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            StrokeThickness = 2
        }, "MyDot");
        // The stroke uses the same brush key as the card background, so the 2 px ring blends into
        // the card around the dot.
        BindResource(myDot, Shape.StrokeProperty, "SurfaceElevatedBrush");
        BindResource(myDot, Shape.FillProperty, "SignalBrush");
        avatarGrid.Children.Add(myDot);

        var infoStack = new StackPanel
        {
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 3
        };
        Grid.SetColumn(infoStack, 1);
        cardGrid.Children.Add(infoStack);

        // "NOCALL" is the literal text shown before any other text is assigned.
        var myCall = WithName(scope, new TextBlock { Text = "NOCALL" }, "MyCall");
        myCall.Classes.Add("contactName");
        infoStack.Children.Add(myCall);

        var statusBox = WithName(scope, new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, "StatusBox");
        BindResource(statusBox, ToolTip.TipProperty, "Lists.Sos.StatusTip");
        // The handler is attached before the items are added and before ONLINE is selected.
        statusBox.SelectionChanged += Status_Changed;
        infoStack.Children.Add(statusBox);

        // The Tag holds a fixed code string, while the shown content comes from a resource key.
        // The tag therefore stays the same whatever the localized text is.
        var onlineItem = CreateItem("ONLINE", "Chat.Presence.Online");
        statusBox.Items.Add(onlineItem);
        // ONLINE is marked selected after being added, making it the initial choice among the four
        // items.
        onlineItem.IsSelected = true;
        statusBox.Items.Add(CreateItem("BUSY", "Chat.Presence.Busy"));
        statusBox.Items.Add(CreateItem("OFFLINE", "Chat.Presence.Offline"));
        statusBox.Items.Add(CreateItem("SOS", "Chat.Presence.Sos"));

        return card;
    }

    /// <summary>
    /// Builds the row holding the search box and the add button. It is docked top under the station
    /// card.
    /// </summary>
    private DockPanel BuildSearchRow(INameScope scope)
    {
        var searchRow = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(searchRow, Dock.Top);

        // Docked right and added before the search box, so the box, as the last child, fills the
        // rest of the row.
        var addConversationBtn = WithName(scope, new Button { Margin = new Thickness(8, 0, 0, 0) }, "AddConversationBtn");
        DockPanel.SetDock(addConversationBtn, Dock.Right);
        addConversationBtn.Classes.Add("icon");
        addConversationBtn.Classes.Add("addAction");
        BindResource(addConversationBtn, ToolTip.TipProperty, "Chat.NewThread.Tooltip");

        // Opens below the button, aligned to its right edge. It offers three ways to start a new
        // conversation.
        var addFlyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        addFlyout.Items.Add(CreateMenuItem("Chat.NewConversation.AddContact", AddContact_Click));
        addFlyout.Items.Add(CreateMenuItem("Chat.NewConversation.CreateUnproto", CreateUnproto_Click));
        addFlyout.Items.Add(CreateMenuItem("Chat.NewConversation.JoinBulletin", JoinBulletin_Click));
        addConversationBtn.Flyout = addFlyout;

        // The −2 px top margin lifts the "+" glyph by two pixels inside the button.
        var plusText = new TextBlock
        {
            Text = "+",
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, -2, 0, 0)
        };
        BindResource(plusText, TextBlock.FontSizeProperty, "FontSizeH2");
        addConversationBtn.Content = plusText;
        searchRow.Children.Add(addConversationBtn);

        // The last child of searchRow, so it takes all the width left of the add button.
        var searchBox = WithName(scope, new TextBox(), "SearchBox");
        BindResource(searchBox, TextBox.WatermarkProperty, "Chat.Search.Watermark");
        // The tooltip comes from the general Chat.Empty key, not a search-specific one.
        BindResource(searchBox, ToolTip.TipProperty, "Chat.Empty");
        searchBox.TextChanged += SearchBox_TextChanged;
        searchRow.Children.Add(searchBox);

        return searchRow;
    }

    /// <summary>
    /// Builds the unfiled section header: the label on the left and a group of action buttons on
    /// the right.
    /// </summary>
    private DockPanel BuildUnfiledHeaderRow(INameScope scope)
    {
        // The row itself is named, so it can be found through the scope as one unit.
        var unfiledHeaderRow = WithName(scope, new DockPanel { Margin = new Thickness(2, 0, 0, 2) }, "UnfiledHeaderRow");

        var unfiledHeader = WithName(scope, new TextBlock
        {
            Margin = new Thickness(0, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        }, "UnfiledHeader");
        unfiledHeader.Classes.Add("label");
        BindResource(unfiledHeader, TextBlock.TextProperty, "Chat.Unfiled.Header");
        BindResource(unfiledHeader, ToolTip.TipProperty, "Chat.Unfiled.Tooltip");
        unfiledHeaderRow.Children.Add(unfiledHeader);

        // As the last child this panel fills the rest of the row, and right alignment pushes the
        // buttons to the right edge.
        var unfiledActions = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Orientation = Orientation.Horizontal
        };
        DockPanel.SetDock(unfiledActions, Dock.Right);
        unfiledHeaderRow.Children.Add(unfiledActions);

        // Only the Manage button is visible at first. Select all, Archive, Delete and Cancel are
        // created hidden via the false flag.
        var manageBtn = CreateUnfiledButton(scope, "UnfiledManageBtn", "Chat.Unfiled.Manage", UnfiledManage_Click, true);
        BindResource(manageBtn, ToolTip.TipProperty, "Chat.Unfiled.Manage.Tooltip");
        unfiledActions.Children.Add(manageBtn);
        unfiledActions.Children.Add(CreateUnfiledButton(scope, "UnfiledSelectAllBtn", "Chat.Unfiled.SelectAll", UnfiledSelectAll_Click, false));
        unfiledActions.Children.Add(CreateUnfiledButton(scope, "UnfiledArchiveBtn", "Chat.Unfiled.Archive", UnfiledArchive_Click, false));
        unfiledActions.Children.Add(CreateUnfiledButton(scope, "UnfiledDeleteBtn", "Chat.Unfiled.Delete", UnfiledDelete_Click, false));
        unfiledActions.Children.Add(CreateUnfiledButton(scope, "UnfiledCancelBtn", "Common.Cancel", UnfiledCancel_Click, false));

        return unfiledHeaderRow;
    }

    /// <summary>
    /// Builds the right column: the toolbar at the top, the compose bar at the bottom and the
    /// message scroller filling the middle.
    /// </summary>
    private Border BuildThreadPanel(INameScope scope)
    {
        // ClipToBounds keeps children from drawing outside the panel border.
        var threadPanel = new Border
        {
            Padding = new Thickness(0, 0, 0, 0),
            Margin = new Thickness(0, 0, 0, 0),
            ClipToBounds = true
        };
        Grid.SetColumn(threadPanel, 1);
        threadPanel.Classes.Add("panel");

        var threadDock = new DockPanel();
        threadPanel.Child = threadDock;

        // Only the top corners are rounded (12 px); the compose bar below rounds only the bottom
        // corners.
        var toolbar = new Border { CornerRadius = new CornerRadius(12, 12, 0, 0) };
        DockPanel.SetDock(toolbar, Dock.Top);
        toolbar.Classes.Add("toolbar");
        threadDock.Children.Add(toolbar);

        // A WrapPanel moves the header, route panels and clear button onto a new line when the
        // column is too narrow.
        var toolbarWrap = new WrapPanel { Orientation = Orientation.Horizontal };
        toolbar.Child = toolbarWrap;

        toolbarWrap.Children.Add(BuildThreadHeader(scope));
        toolbarWrap.Children.Add(BuildPrivateRoutePanel(scope));
        toolbarWrap.Children.Add(BuildCqcqcqRoutePanel(scope));

        // The button opens a flyout with two clear options, and its font size follows the
        // body-size resource.
        var clearHistoryBtn = WithName(scope, new Button
        {
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(0, 2, 0, 2),
            VerticalAlignment = VerticalAlignment.Top
        }, "ClearHistoryBtn");
        clearHistoryBtn.Classes.Add("ghost");
        BindResource(clearHistoryBtn, TemplatedControl.FontSizeProperty, "FontSizeBody");
        BindResource(clearHistoryBtn, ContentControl.ContentProperty, "Chat.ClearHistory");
        BindResource(clearHistoryBtn, ToolTip.TipProperty, "Chat.ClearHistory.Tooltip");

        var clearFlyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        clearFlyout.Items.Add(CreateMenuItem("Chat.ClearThis", ClearThisChat_Click));
        clearFlyout.Items.Add(CreateMenuItem("Chat.ClearAll", ClearAllChats_Click));
        clearHistoryBtn.Flyout = clearFlyout;
        toolbarWrap.Children.Add(clearHistoryBtn);

        // Docked to the bottom and added before bubbleScroll, so it stays pinned under the message
        // area.
        var composeBar = new Border
        {
            Padding = new Thickness(12, 12, 12, 12),
            CornerRadius = new CornerRadius(0, 0, 12, 12),
            BorderThickness = new Thickness(0, 1, 0, 0)
        };
        DockPanel.SetDock(composeBar, Dock.Bottom);
        BindResource(composeBar, Border.BackgroundProperty, "SurfaceElevatedBrush");
        BindResource(composeBar, Border.BorderBrushProperty, "BorderBrush");
        threadDock.Children.Add(composeBar);

        var composeDock = new DockPanel();
        composeBar.Child = composeDock;

        // Docked right and added before the compose box, so the box fills the width left of the
        // button.
        var sendButton = WithName(scope, new Button { Margin = new Thickness(8, 0, 0, 0) }, "SendButton");
        DockPanel.SetDock(sendButton, Dock.Right);
        sendButton.Classes.Add("primary");
        BindResource(sendButton, ContentControl.ContentProperty, "Chat.Send");
        sendButton.Click += Send_Click;
        // The send button and the compose box both use the Chat.RfNotice tooltip key.
        BindResource(sendButton, ToolTip.TipProperty, "Chat.RfNotice");
        composeDock.Children.Add(sendButton);

        // AcceptsReturn makes Enter insert a new line rather than send. MaxLength caps a message
        // at 200 characters.
        var composeBox = WithName(scope, new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 46,
            MaxLength = 200
        }, "ComposeBox");
        BindResource(composeBox, TextBox.WatermarkProperty, "Chat.Compose.Watermark");
        BindResource(composeBox, ToolTip.TipProperty, "Chat.RfNotice");
        composeDock.Children.Add(composeBox);

        // The last child of threadDock, so it fills the space between the toolbar and the compose
        // bar. Message bubbles go into the named BubbleHost stack with 6 px spacing.
        var bubbleScroll = WithName(scope, new ScrollViewer { Padding = new Thickness(16, 14, 16, 14) }, "BubbleScroll");
        BindResource(bubbleScroll, TemplatedControl.BackgroundProperty, "FieldBrush");
        bubbleScroll.Content = WithName(scope, new StackPanel { Spacing = 6 }, "BubbleHost");
        threadDock.Children.Add(bubbleScroll);

        return threadPanel;
    }

    /// <summary>
    /// Builds the thread header: a hidden avatar, the title, and a hidden line holding a presence
    /// chip and a route chip.
    /// </summary>
    private DockPanel BuildThreadHeader(INameScope scope)
    {
        // Width is kept between 140 and 420 px, so long titles are trimmed rather than pushing the
        // route panels off the toolbar line.
        var headerDock = new DockPanel
        {
            MinWidth = 140,
            MaxWidth = 420,
            Margin = new Thickness(0, 2, 12, 2)
        };

        // Hidden at start. Its 19 px radius on a 38 px box makes it a circle, and it docks left of
        // the title stack.
        var headerAvatar = WithName(scope, new Border
        {
            Width = 38,
            Height = 38,
            CornerRadius = new CornerRadius(19),
            IsVisible = false,
            Margin = new Thickness(0, 0, 12, 0)
        }, "HeaderAvatar");
        headerAvatar.Classes.Add("avatar");
        DockPanel.SetDock(headerAvatar, Dock.Left);

        var headerAvatarText = WithName(scope, new TextBlock(), "HeaderAvatarText");
        headerAvatarText.Classes.Add("avatarText");
        BindResource(headerAvatarText, TextBlock.FontSizeProperty, "FontSizeSectionTitle");
        headerAvatar.Child = headerAvatarText;
        headerDock.Children.Add(headerAvatar);

        var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        headerDock.Children.Add(titleStack);

        // Shows the Chat.SelectChat text until something else sets it. CharacterEllipsis trims
        // text that is too long with "…".
        var threadTitle = WithName(scope, new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        }, "ThreadTitle");
        BindResource(threadTitle, TextBlock.TextProperty, "Chat.SelectChat");
        BindResource(threadTitle, TextBlock.ForegroundProperty, "TextBrush");
        BindResource(threadTitle, TextBlock.FontSizeProperty, "FontSizeSectionTitle");
        titleStack.Children.Add(threadTitle);

        // Starts hidden, so neither chip inside it shows until it is made visible.
        var routeLine = WithName(scope, new WrapPanel { Orientation = Orientation.Horizontal, IsVisible = false }, "RouteLine");
        titleStack.Children.Add(routeLine);

        // Starts hidden with the chipUnknown class, and its dot and text use the muted brush.
        var presenceChip = WithName(scope, new Border { IsVisible = false, Margin = new Thickness(0, 0, 6, 2) }, "PresenceChip");
        presenceChip.Classes.Add("chip");
        presenceChip.Classes.Add("chipUnknown");
        routeLine.Children.Add(presenceChip);

        var presenceStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        presenceChip.Child = presenceStack;

        var presenceChipDot = WithName(scope, new Ellipse
        {
            Width = 8,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Center
        }, "PresenceChipDot");
        BindResource(presenceChipDot, Shape.FillProperty, "MutedBrush");
        presenceStack.Children.Add(presenceChipDot);

        var presenceChipText = WithName(scope, new TextBlock { Text = "" }, "PresenceChipText");
        BindResource(presenceChipText, TextBlock.ForegroundProperty, "MutedBrush");
        presenceStack.Children.Add(presenceChipText);

        // MaxWidth 280 together with the ellipsis on its text keeps a long route from widening the
        // header.
        var routeChip = WithName(scope, new Border { Margin = new Thickness(0, 0, 0, 2), MaxWidth = 280 }, "RouteChip");
        routeChip.Classes.Add("chip");
        routeChip.Classes.Add("chipUnknown");
        routeLine.Children.Add(routeChip);

        var routeChipText = WithName(scope, new TextBlock
        {
            Text = "",
            TextTrimming = TextTrimming.CharacterEllipsis
        }, "RouteChipText");
        BindResource(routeChipText, TextBlock.ForegroundProperty, "MutedBrush");
        routeChip.Child = routeChipText;

        return headerDock;
    }

    /// <summary>
    /// Builds the private-message route panel: a mode ComboBox, a hops ComboBox, an ack checkbox, a
    /// hidden manual route field and a status line.
    /// </summary>
    private Border BuildPrivateRoutePanel(INameScope scope)
    {
        // CreateRoutePanel returns a new hidden border, so this panel starts invisible.
        var privateRoutePanel = WithName(scope, CreateRoutePanel(), "PrivateRoutePanel");

        var panelStack = new StackPanel { Spacing = 3 };
        privateRoutePanel.Child = panelStack;

        var routeRow = new WrapPanel { Orientation = Orientation.Horizontal };
        panelStack.Children.Add(routeRow);

        var routeLabel = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 2)
        };
        BindResource(routeLabel, TextBlock.TextProperty, "Chat.PrivateRoute.Label");
        routeLabel.Classes.Add("label");
        routeRow.Children.Add(routeLabel);

        // Offers two modes, tagged "hops" and "learned"; no item is selected here.
        var privateRouteBox = WithName(scope, new ComboBox
        {
            MinWidth = 120,
            Margin = new Thickness(0, 0, 8, 2)
        }, "PrivateRouteBox");
        privateRouteBox.SelectionChanged += PrivateRoute_Changed;
        privateRouteBox.Items.Add(CreateItem("hops", "Chat.Route.Hops"));
        privateRouteBox.Items.Add(CreateItem("learned", "Chat.PrivateRoute.Learned"));
        routeRow.Children.Add(privateRouteBox);

        // Created with no items.
        var privateHopsBox = WithName(scope, new ComboBox
        {
            MinWidth = 88,
            Margin = new Thickness(0, 0, 8, 2)
        }, "PrivateHopsBox");
        privateHopsBox.SelectionChanged += PrivateHops_Changed;
        routeRow.Children.Add(privateHopsBox);

        // MinWidth 0 and the small left padding keep the checkbox compact within the route row.
        var privateAckToggle = WithName(scope, new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 0,
            Padding = new Thickness(4, 0, 0, 0),
            Margin = new Thickness(0, 0, 0, 2)
        }, "PrivateAckToggle");
        BindResource(privateAckToggle, ContentControl.ContentProperty, "Chat.PrivateAck.Label");
        BindResource(privateAckToggle, TemplatedControl.FontSizeProperty, "FontSizeSmall");
        privateAckToggle.IsCheckedChanged += PrivateAck_Changed;
        BindResource(privateAckToggle, ToolTip.TipProperty, "Chat.PrivateAck.Tooltip");
        routeRow.Children.Add(privateAckToggle);

        // Hidden at start. Its value is handled on LostFocus, so typing alone does not trigger
        // PrivateManualRoute_LostFocus.
        var privateManualRouteBox = WithName(scope, new TextBox { IsVisible = false }, "PrivateManualRouteBox");
        BindResource(privateManualRouteBox, TextBox.WatermarkProperty, "Chat.PrivateRoute.Manual.Watermark");
        privateManualRouteBox.LostFocus += PrivateManualRoute_LostFocus;
        panelStack.Children.Add(privateManualRouteBox);

        var privateRouteStatus = WithName(scope, new TextBlock { TextWrapping = TextWrapping.Wrap }, "PrivateRouteStatus");
        privateRouteStatus.Classes.Add("muted");
        BindResource(privateRouteStatus, TextBlock.FontSizeProperty, "FontSizeCaption");
        panelStack.Children.Add(privateRouteStatus);

        return privateRoutePanel;
    }

    /// <summary>
    /// Builds the unproto route panel: a label, a route ComboBox and a status line that starts with
    /// the direct-status text.
    /// </summary>
    private Border BuildCqcqcqRoutePanel(INameScope scope)
    {
        var cqcqcqRoutePanel = WithName(scope, CreateRoutePanel(), "CqcqcqRoutePanel");

        var panelStack = new StackPanel { Spacing = 3 };
        cqcqcqRoutePanel.Child = panelStack;

        var routeRow = new WrapPanel { Orientation = Orientation.Horizontal };
        panelStack.Children.Add(routeRow);

        var unprotoRouteLabel = WithName(scope, new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 2)
        }, "UnprotoRouteLabel");
        BindResource(unprotoRouteLabel, TextBlock.TextProperty, "Chat.UnprotoRoute.Label");
        unprotoRouteLabel.Classes.Add("label");
        routeRow.Children.Add(unprotoRouteLabel);

        // Created with no items; selection changes go to CqcqcqRoute_Changed.
        var cqcqcqRouteBox = WithName(scope, new ComboBox
        {
            MinWidth = 88,
            Margin = new Thickness(0, 0, 0, 2)
        }, "CqcqcqRouteBox");
        cqcqcqRouteBox.SelectionChanged += CqcqcqRoute_Changed;
        routeRow.Children.Add(cqcqcqRouteBox);

        var cqcqcqRouteStatus = WithName(scope, new TextBlock { TextWrapping = TextWrapping.Wrap }, "CqcqcqRouteStatus");
        cqcqcqRouteStatus.Classes.Add("muted");
        BindResource(cqcqcqRouteStatus, TextBlock.FontSizeProperty, "FontSizeCaption");
        BindResource(cqcqcqRouteStatus, TextBlock.TextProperty, "Chat.UnprotoRoute.DirectStatus");
        panelStack.Children.Add(cqcqcqRouteStatus);

        return cqcqcqRoutePanel;
    }

    /// <summary>
    /// Returns a new hidden, bordered container on every call, so the private and unproto panels
    /// get separate instances with the same look.
    /// </summary>
    private static Border CreateRoutePanel()
    {
        var panel = new Border
        {
            IsVisible = false,
            BorderThickness = new Thickness(1, 1, 1, 1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 5, 8, 5),
            Margin = new Thickness(0, 2, 8, 2)
        };
        BindResource(panel, Border.BackgroundProperty, "FieldBrush");
        BindResource(panel, Border.BorderBrushProperty, "BorderBrush");
        return panel;
    }

    /// <summary>
    /// Creates one named ghost button for the unfiled header. The content comes from contentKey and
    /// the click goes to the given handler; passing false for isVisible hides it, and true leaves
    /// the default visible state.
    /// </summary>
    private static Button CreateUnfiledButton(INameScope scope, string name, string contentKey, EventHandler<Avalonia.Interactivity.RoutedEventArgs> click, bool isVisible)
    {
        var button = WithName(scope, new Button
        {
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(4, 0, 0, 0)
        }, name);
        button.Classes.Add("ghost");
        BindResource(button, TemplatedControl.FontSizeProperty, "FontSizeSmall");
        BindResource(button, ContentControl.ContentProperty, contentKey);
        button.Click += click;
        if (!isVisible)
            button.IsVisible = false;
        return button;
    }

    /// <summary>
    /// Creates a menu item whose header comes from a resource key and whose click goes to the given
    /// handler. MenuItem derives from HeaderedSelectingItemsControl, so that header property
    /// applies.
    /// </summary>
    private static MenuItem CreateMenuItem(string headerKey, EventHandler<Avalonia.Interactivity.RoutedEventArgs> click)
    {
        var item = new MenuItem();
        BindResource(item, HeaderedSelectingItemsControl.HeaderProperty, headerKey);
        item.Click += click;
        return item;
    }

    /// <summary>
    /// Creates a ComboBox item with a fixed tag for code and localized content from a resource key.
    /// </summary>
    private static ComboBoxItem CreateItem(string tag, string contentKey)
    {
        var item = new ComboBoxItem { Tag = tag };
        BindResource(item, ContentControl.ContentProperty, contentKey);
        return item;
    }

    /// <summary>
    /// Sets Name and registers the element in the shared scope, then returns it with its own type
    /// so it can be used inline. A duplicate name or a completed scope makes Register throw.
    /// </summary>
    private static T WithName<T>(INameScope scope, T element, string name) where T : StyledElement
    {
        element.Name = name;
        scope.Register(name, element);
        return element;
    }

    /// <summary>
    /// Binds the property to the resource lookup of key from the target's place in the tree. The
    /// value therefore updates when the resource changes or the target is attached under different
    /// resources.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }
}
