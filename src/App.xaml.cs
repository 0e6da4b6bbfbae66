/*
 * Starts the Avalonia app by loading this class's XAML and, on a classic desktop lifetime,
 * creating one TauNetwork that the main window's view model receives.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using TauDebugger.ViewModels;
using TauDebugger.Views;
using TauPlugin;

namespace TauDebugger
{
    public class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // Other lifetimes get no main window and no TauNetwork instance.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Create Tau Plugin instance
                TauNetwork tNetwork = new TauNetwork();

                desktop.MainWindow = new MainWindow
                {
                    // pass Tau Plugin instance as parameter for viewmodel
                    DataContext = new MainWindowViewModel(tNetwork),
                };
            }

            // The base call runs after MainWindow is assigned.
            base.OnFrameworkInitializationCompleted();
        }
    }
}
