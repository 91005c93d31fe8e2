using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace BriviMex.App
{
    public partial class App : Application
    {
        public override void Initialize() => AvaloniaXamlLoader.Load(this);

        public override void OnFrameworkInitializationCompleted()
        {
            // Only the desktop lifetime gets a window here; headless tests build their own
            // MainWindow with test paths.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                var wnd = new MainWindow();
                // The first argument is the database path (for example from "Open with"); the
                // password is never taken from the command line.
                if (desktop.Args != null && desktop.Args.Length > 0)
                    wnd.SetDatabasePath(desktop.Args[0]);
                desktop.MainWindow = wnd;
            }
            base.OnFrameworkInitializationCompleted();
        }
    }
}
