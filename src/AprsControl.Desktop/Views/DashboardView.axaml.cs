using Avalonia.Controls;

namespace AprsControl.Desktop.Views;

/// <summary>
/// The Dashboard panel — a host for the Chat view.
/// </summary>
public partial class DashboardView : UserControl
{
    /// <summary>
    /// This only loads the markup; ChatHost starts empty until some other code gives it content.
    /// </summary>
    public DashboardView() => InitializeComponent();

    /// <summary>No-op — the dashboard has no live state to refresh.</summary>
    public void RefreshSummary() { }
}
