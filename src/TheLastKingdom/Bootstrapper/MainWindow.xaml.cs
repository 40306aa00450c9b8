using System;
using System.Diagnostics;
using System.IO;
using App.Launcher;
using Microsoft.UI.Xaml;
namespace TheLastKingdom.Bootstrapper
{
    /// <summary>
    /// Runs the launcher update when it opens and shows its progress.
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Made on the UI thread, so the reports are shown on that thread.
            var progress = new Progress<ProgressReport>(Show);
            try
            {
                var result = await new GameUpdater().UpdateAsync(progress);
                if (!result.Restart)
                    return;
                // The launcher just installed takes over; closing the window exits App.
                var folder = GameUpdater.ExecutableDirectory;
                Process.Start(new ProcessStartInfo(Path.Combine(folder, GameUpdater.TargetAppName)) { WorkingDirectory = folder });
                Close();
            }
            catch (Exception ex)
            {
                GameUpdater.LogCrash(ex);
                UpdateProgress.IsIndeterminate = false;
                DetailText.Text = ex.Message;
            }
        }
        private void Show(ProgressReport report)
        {
            TitleText.Text = report.Title;
            DetailText.Text = report.Detail;
            UpdateProgress.IsIndeterminate = report.Percent == null;
            UpdateProgress.Value = report.Percent ?? 0;
        }
    }
}
