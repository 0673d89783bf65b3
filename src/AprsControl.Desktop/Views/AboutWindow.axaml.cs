/*
 * Shows an About dialog whose window title, product heading and version line are built from the
 * executing assembly's display version and translated text, and closes when its button is clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Reflection;

namespace AprsControl.Desktop.Views
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            ShellDialog.LimitToWorkArea(this);
            // The version comes from this desktop assembly.
            var v = AprsControl.Core.Util.AppVersionInfo.GetDisplayVersion(Assembly.GetExecutingAssembly());
            Title = string.Format(System.Globalization.CultureInfo.CurrentCulture, App.Tr("App.AboutTitleVersion"), v);
            ProductTitle.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, App.Tr("App.WindowTitleVersion"), v);
            // A null or empty version shows the placeholder text instead of the formatted version
            // line.
            VersionText.Text = string.IsNullOrEmpty(v)
                ? App.Tr("App.VersionPlaceholder")
                : string.Format(System.Globalization.CultureInfo.CurrentCulture, App.Tr("App.VersionLine"), v);
            DevelopedByRun.Text = App.Tr("About.DevelopedBy");
            HknetRun.Text = App.Tr("About.Hknet");
        }

        private void Close_Click(object? sender, RoutedEventArgs e) => Close();
    }
}
