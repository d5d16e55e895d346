using Avalonia.Controls;
using Avalonia.Interactivity;
using ClinicAgent.Core.Updater;

namespace ClinicAgent.App;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionText.Text = $"Version {AutoUpdater.CurrentVersion.ToString(3)}";
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
