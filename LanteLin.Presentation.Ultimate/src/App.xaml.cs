using LanteLin.Presentation.Simple;
using System;
using System.Linq;
using System.Windows;

/*
The Ultimate desktop entry point.

Before any window it points the shared product shell at the Ultimate identity and its edition
naming, so the window title, tray tooltip and edition labels speak Ultimate. Started with
--startup, the shell launches to the tray.
*/
namespace LanteLin.Presentation.Ultimate
{
    public partial class App : Application
    {
        [System.Runtime.InteropServices.DllImport("shell32.dll", EntryPoint = "SetCurrentProcessExplicitAppUserModelID", SetLastError = true)]
        private static extern int SetCurrentProcessExplicitAppUserModelID(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string appID);

        protected override void OnStartup(StartupEventArgs e)
        {
            // Both assignments must happen before base startup and window creation, since the
            // shell reads them when building titles, tooltips and labels.
            SimpleProduct.Current = ProductIdentity.Instance;
            SimpleEditionPresenter.Present = CommercialEditionPresentation.Of;
            // Any argument matching case-insensitively counts; duplicates or other arguments do
            // not change the result.
            SimpleAppHost.LaunchToTray = e.Args.Any(a => string.Equals(a, "--startup", StringComparison.OrdinalIgnoreCase));
            // Failure here leaves default taskbar grouping but never blocks startup.
            try { SetCurrentProcessExplicitAppUserModelID(ProductIdentity.AppUserModelId); } catch { /* fall back silently */ }
            base.OnStartup(e);
            var window = new Simple.Views.MainWindow();
            MainWindow = window;
            window.Show();
        }
    }
}
