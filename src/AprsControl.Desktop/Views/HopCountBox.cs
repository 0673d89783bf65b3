using System.Globalization;
using Avalonia.Controls;
using AprsControl.Core.Ax25;

namespace AprsControl.Desktop.Views;

/// <summary>Combo box of New-N hop counts (minHops..8).</summary>
public static class HopCountBox
{
    public static void Fill(ComboBox box, int hops, int minHops = 0)
    {
        var min = Math.Clamp(minHops, NewNHopPath.MinHops, NewNHopPath.MaxHops);
        var selected = Math.Clamp(hops, min, NewNHopPath.MaxHops);
        box.SelectedIndex = -1;
        box.Items.Clear();
        for (var i = min; i <= NewNHopPath.MaxHops; i++)
            box.Items.Add(new ComboBoxItem { Content = i.ToString(CultureInfo.InvariantCulture), Tag = i });
        box.SelectedIndex = selected - min;
    }

    /// <summary>The chosen hop count; the default count when nothing is chosen.</summary>
    public static int Selected(ComboBox box) => box.SelectedItem switch
    {
        ComboBoxItem { Tag: int hops } => hops,
        ComboBoxItem { Tag: string tag } when int.TryParse(tag, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hops) =>
            NewNHopPath.Clamp(hops),
        _ => NewNHopPath.DefaultHops,
    };
}
