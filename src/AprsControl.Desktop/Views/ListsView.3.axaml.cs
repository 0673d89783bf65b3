namespace AprsControl.Desktop.Views;

using Avalonia.Controls;

public partial class ListsView : UserControl
{
}
