/*
 * Runs a full data sync through NewSyncOrchestrator and shows its progress in three places: log
 * lines in the details box, a percentage in the progress bar and the current step in the status
 * text. The _isSyncing flag stops a second sync from starting while one runs and makes the close
 * button refuse to close. Synced becomes true only after a sync finishes without an exception.
 */
using System;
using System.Windows;
using IxlaVel.Desktop.Data.Sync;

namespace IxlaVel.Desktop.Windows
{
    public partial class SyncWindow : Window
    {
        private readonly ISyncOrchestrator _syncOrchestrator;
        private bool _isSyncing;

        public bool Synced { get; private set; }

        public SyncWindow()
        {
            InitializeComponent();

            // The log callback writes directly to UI controls, so the orchestrator has to call it
            // on the UI thread.
            Action<string> log = message =>
            {
                TxtDetails.AppendText(message + Environment.NewLine);
                TxtDetails.ScrollToEnd();
            };

            _syncOrchestrator = new NewSyncOrchestrator(log);
        }

        private async void BtnStartSync_Click(object sender, RoutedEventArgs e)
        {
            // The flag and the disabled button together stop a second click from starting an
            // overlapping sync.
            if (_isSyncing) return;
            _isSyncing = true;
            BtnStartSync.IsEnabled = false;

            SyncProgress.Value = 0;
            TxtStatus.Text = "Starting synchronization...";
            // Clears the previous run's log so each attempt starts with an empty log.
            TxtDetails.Text = string.Empty;

            try
            {
                // Progress<int> created here captures the UI SynchronizationContext, so reports
                // from background work are posted back to the UI thread before touching the
                // progress bar.
                var progress = new Progress<int>(value =>
                {
                    SyncProgress.Value = value;
                });

                await _syncOrchestrator.SyncAllAsync(progress, statusText =>
                {
                    TxtStatus.Text = statusText;
                });
                // Skipped when SyncAllAsync throws, so a failed run leaves Synced at its previous
                // value.
                Synced = true;
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Sync failed.";
                TxtDetails.AppendText("ERROR: " + ex.Message + Environment.NewLine);

                MessageBox.Show(
                    "Sync failed:\n\n" + ex.Message,
                    "Sync",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Runs after both success and failure, so another attempt is always possible.
                _isSyncing = false;
                BtnStartSync.IsEnabled = true;
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // The button cannot close the window while a sync is running.
            if (_isSyncing)
            {
                MessageBox.Show(
                    "Please wait for sync to finish.",
                    "Sync",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            Close();
        }
    }
}
