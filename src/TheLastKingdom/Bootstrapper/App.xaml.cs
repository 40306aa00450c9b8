/*
 * Allows one running instance: a named mutex is held while the main window is open, and a launch
 * that finds it already present exits.
 */
using System.Threading;
using Microsoft.UI.Xaml;
using AppStrings;
namespace TheLastKingdom.Bootstrapper
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App : Application
    {
        private Window _window;
        private Mutex _mutex;
        public App()
        {
            InitializeComponent();

        }
        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            _mutex = new Mutex(true, LauncherMessages.SingleInstanceMutexName(), out var isNew);
            // isNew is false when the named mutex already exists, meaning another instance is
            // running.
            if (!isNew)
            {
                _mutex.Dispose();
                _mutex = null;
                Exit();
                return;
            }
            _window = new MainWindow();
            // Disposing the mutex on close lets a later launch start.
            _window.Closed += (_, _) =>
            {
                _mutex?.Dispose();
                _mutex = null;
                _window = null;
                Exit();
            };
            _window.Activate();
        }
    }
}
