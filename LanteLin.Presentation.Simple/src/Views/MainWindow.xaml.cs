using System.Windows;
using LanteLin.Presentation.Simple.ViewModels;
using Microsoft.Win32;

namespace LanteLin.Presentation.Simple.Views;

/// <summary>
/// The Simple shell window over <see cref="ShellViewModel"/>. Launched to the tray
/// (<see cref="SimpleAppHost.LaunchToTray"/>) it starts minimized and composes on the first
/// reveal. Browse and Delete have no command on the view model and are handled here.
/// </summary>
public partial class MainWindow : Window
{
    private readonly ShellViewModel _shell;
    private bool _composed;

    public MainWindow()
    {
        InitializeComponent();
        _shell = new ShellViewModel();
        DataContext = _shell;
        _shell.NotificationRequested += (title, message) => NotificationText.Text = title + ": " + message;
        _shell.NavigateToPageRequested += page =>
        {
            if (page == "Settings") Pages.SelectedItem = SettingsPage;
        };
        if (SimpleAppHost.LaunchToTray)
        {
            WindowState = WindowState.Minimized;
            StateChanged += async (_, _) =>
            {
                if (WindowState != WindowState.Minimized) await ComposeAsync();
            };
        }
        else
        {
            Loaded += async (_, _) => await ComposeAsync();
        }
        Closed += async (_, _) => await _shell.DisposeAsync();
    }

    private async Task ComposeAsync()
    {
        if (_composed) return;
        _composed = true;
        await _shell.InitializeAsync();
    }

    private async void OnBrowseClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Choose a folder to scan" };
        if (dialog.ShowDialog(this) == true)
        {
            await _shell.StartCustomScanAsync(dialog.FolderName);
        }
    }

    private async void OnDeleteClick(object sender, RoutedEventArgs e) =>
        await _shell.DeleteSelectedQuarantineItemAsync();
}
