using System;
using System.Diagnostics;
using System.Windows;
using SelleLix.RevitPlugin.Updater;

namespace SelleLix.RevitPlugin.Views
{
    /// <summary>
    /// Modal account window. Shows the currently-authenticated email,
    /// tenant, API base URL and plugin version, the auto-updater status,
    /// and buttons to check for updates, open the dashboard and sign out.
    /// </summary>
    public partial class AccountWindow : Window
    {
        private readonly AuthCredentials? _creds;

        public AccountWindow()
        {
            InitializeComponent();
            // Credentials are read once here; the buttons and update checks below use this copy,
            // so a sign-out later in this window does not clear _creds.
            _creds = AuthStore.Load();
            // Each field falls back to a placeholder when the stored value is null or empty, so a
            // partial or missing record still fills every row.
            EmailText.Text      = string.IsNullOrEmpty(_creds?.Email)      ? "(not signed in)" : _creds!.Email!;
            TenantText.Text     = string.IsNullOrEmpty(_creds?.TenantName) ? "(unknown)"       : _creds!.TenantName!;
            BaseUrlText.Text    = string.IsNullOrEmpty(_creds?.BaseUrl)    ? AuthStore.DefaultBaseUrl : _creds!.BaseUrl!;
            VersionText.Text    = AutoUpdater.GetLocalVersion();

            // A record with no API key counts as signed out, the same test the update button
            // applies below.
            if (_creds == null || string.IsNullOrEmpty(_creds.ApiKey))
            {
                SignOutButton.IsEnabled = false;   // nothing to sign out of
            }
            RefreshUpdaterStatus();
        }

        /// <summary>
        /// Branches are ordered by priority: a pending update with an error outranks a plain
        /// pending update, which outranks a lone error. With neither, the status box is hidden and
        /// the update button keeps its current state.
        /// </summary>
        private void RefreshUpdaterStatus()
        {
            bool hasPending = AutoUpdater.HasPendingUpdate;
            string lastError = AutoUpdater.GetLastError();

            // Pending plus an error means a download exists but was not applied, so checking again
            // is allowed for signed-in users.
            if (hasPending && !string.IsNullOrEmpty(lastError))
            {
                // A previous Revit session wrote a DLL but Windows + Revit's
                // file locks refused the swap. Surface so user isn't left
                // wondering why launches keep downloading the same update.
                UpdaterStatusTitle.Text = "⚠ Update failed to apply";
                UpdaterStatusBody.Text =
                    "A newer plugin DLL was downloaded but couldn't be written to " +
                    "the install location. Last error: " + lastError +
                    ". If this persists, reinstall the plugin as Administrator or " +
                    "delete %APPDATA%\\SelleLix\\pending-update and try again.";
                UpdaterStatusBorder.Visibility = Visibility.Visible;
                // Enabled only with an API key, since the check needs credentials.
                CheckForUpdatesButton.IsEnabled = _creds != null && !string.IsNullOrEmpty(_creds.ApiKey);
            }
            else if (hasPending)
            {
                UpdaterStatusTitle.Text = "⬇ Update downloaded — restart Revit twice to apply";
                UpdaterStatusBody.Text =
                    "A newer plugin DLL is waiting to install. Launch 1: Revit writes " +
                    "the new DLL to disk (old code still in memory this session). " +
                    "Launch 2: Revit loads the new DLL. Close Revit now and launch it " +
                    "twice to finish.";
                UpdaterStatusBorder.Visibility = Visibility.Visible;
                // A clean pending update needs only restarts, so another check is blocked until it
                // is applied.
                CheckForUpdatesButton.IsEnabled = false;
            }
            else if (!string.IsNullOrEmpty(lastError))
            {
                UpdaterStatusTitle.Text = "⚠ Last updater attempt failed";
                UpdaterStatusBody.Text = lastError;
                UpdaterStatusBorder.Visibility = Visibility.Visible;
                CheckForUpdatesButton.IsEnabled = _creds != null && !string.IsNullOrEmpty(_creds.ApiKey);
            }
            else
            {
                UpdaterStatusBorder.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// async void is the only signature a Click handler allows; every exception is caught here
        /// so none escapes onto the UI thread.
        /// </summary>
        private async void CheckForUpdatesButton_Click(object sender, RoutedEventArgs e)
        {
            if (_creds == null || string.IsNullOrEmpty(_creds.ApiKey))
            {
                MessageBox.Show("Sign in first.", "SelleLix",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Disabled while the request runs, to stop overlapping checks from repeated clicks.
            CheckForUpdatesButton.IsEnabled = false;
            try
            {
                bool hasUpdate = await AutoUpdater.CheckAndDownloadAsync(_creds);
                // Refreshed before the message box so the status box is current while the dialog
                // is open.
                RefreshUpdaterStatus();
                MessageBox.Show(
                    hasUpdate
                        ? "New version downloaded. Close Revit and relaunch it twice to apply."
                        : "Plugin is up to date.",
                    "SelleLix",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Update check failed: {ex.Message}", "SelleLix",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Re-enabled, then refreshed so that a clean pending update keeps it disabled.
                CheckForUpdatesButton.IsEnabled = true;
                RefreshUpdaterStatus();
            }
        }

        private void OpenDashboardButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dashboard address comes from the saved server address, or the default server
                // when none (or an empty one) is saved, as the address row shows.
                string url = AuthStore.FrontendUrlFor(string.IsNullOrEmpty(_creds?.BaseUrl) ? AuthStore.DefaultBaseUrl : _creds!.BaseUrl!);
                // UseShellExecute=true is required to open the system's default
                // browser from a .NET process on Windows.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not open browser: {ex.Message}", "SelleLix",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void SignOutButton_Click(object sender, RoutedEventArgs e)
        {
            // Passing this as owner keeps the confirmation modal to the account window.
            if (MessageBox.Show(
                    this,
                    "Sign out and remove the saved API key from this machine?",
                    "SelleLix",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Question) != MessageBoxResult.OK)
                return;

            // Only the stored credentials are removed; _creds still holds the old key, so Check
            // for updates keeps working until the window is reopened.
            AuthStore.Clear();
            EmailText.Text = "(not signed in)";
            TenantText.Text = "-";
            SignOutButton.IsEnabled = false;
            // Don't Close() immediately — let the user see the cleared state.
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
