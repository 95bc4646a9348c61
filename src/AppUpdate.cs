using System;
using System.Deployment.Application;
using System.Threading.Tasks;
using System.Windows;

namespace PokerWaitList
{
    /// <summary>The .NET Framework's own ClickOnce update, offered once the main window is up.</summary>
    public static class AppUpdate
    {
        /// <summary>
        /// Shows nothing when the program was not installed by ClickOnce or the check fails, for
        /// example offline.
        /// </summary>
        public static async Task CheckAsync(MainWindow owner)
        {
            if (!ApplicationDeployment.IsNetworkDeployed) return;
            ApplicationDeployment deployment = ApplicationDeployment.CurrentDeployment;
            try
            {
                UpdateCheckInfo info = await Task.Run(() => deployment.CheckForDetailedUpdate(false));
                if (!info.UpdateAvailable || !owner.IsLoaded) return;
                if (AppAlert.Show(owner, "A new version (" + info.AvailableVersion + ") is available. Update and restart now?",
                    "Update available", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                await Task.Run(() => deployment.Update());
            }
            catch (Exception ex) when (ex is DeploymentException || ex is InvalidOperationException) { return; }
            System.Windows.Forms.Application.Restart();
            Application.Current.Shutdown();
        }
    }
}
