using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace AprsControl.Desktop.Views;

/// <summary>Raw tab: the hub's live log, and export of it to a text file.</summary>
public partial class OpsView : UserControl
{
    // The monitor keeps the newest lines only; older ones drop off the top.
    private const int MaxLines = 2000;
    private readonly LinkedList<string> _lines = new();

    public OpsView()
    {
        InitializeComponent();
    }

    /// <summary>Adds one log line with its local time. Call on the UI thread.</summary>
    public void AppendLog(string line)
    {
        _lines.AddLast(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + line.TrimEnd());
        while (_lines.Count > MaxLines)
            _lines.RemoveFirst();
        var text = string.Join(Environment.NewLine, _lines);
        LogBox.Text = text;
        LogBox.CaretIndex = text.Length;
    }

    private async void Export_Click(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { CanSave: true } storage)
            return;
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = App.Tr("Raw.Export"),
            SuggestedFileName = "aprs-log-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt",
            DefaultExtension = "txt",
            FileTypeChoices = new[] { new FilePickerFileType(App.Tr("Common.PlainTextFile")) { Patterns = new[] { "*.txt" } } },
        });
        // No file means the picker was cancelled.
        if (file is null)
            return;
        try
        {
            await using (var stream = await file.OpenWriteAsync())
            await using (var writer = new StreamWriter(stream))
            {
                foreach (var line in _lines)
                    await writer.WriteLineAsync(line);
            }
            ShowStatus(string.Format(CultureInfo.CurrentCulture, App.Tr("Raw.Export.Saved"),
                file.TryGetLocalPath() ?? file.Name));
        }
        catch (Exception ex)
        {
            ShowStatus(string.Format(CultureInfo.CurrentCulture, App.Tr("Raw.Export.Failed"), ex.Message));
        }
    }

    private void ShowStatus(string text)
    {
        StatusText.Text = text;
        StatusText.IsVisible = true;
    }
}
