/*
 * Dialog that saves the heartbeat and sync-time schedule to the tenant's File.ini and then
 * registers the agent executable with Windows Task Scheduler. The constructor prefills the current
 * Windows account and, when File.ini exists, the saved schedule; a load error leaves those fields
 * as they were. Install validates the hours, saves the schedule, chooses between logged-on and
 * headless mode, asks about duplicate schedules and installs; any exception is shown in an error
 * box and keeps the dialog open.
 */
using System;
using System.IO;
using System.Windows;
using LanveDex.Core.Config;
using LanveDex.Core.Scheduling;

namespace LanveDex.Tray;

public partial class ScheduleInstallWindow : Window
{
    private readonly string _exePath;
    private readonly string _workDir;

    public ScheduleInstallWindow(string exePath, string workDir)
    {
        InitializeComponent();
        _exePath = exePath;
        _workDir = workDir;
        TxtUser.Text = Environment.UserDomainName + "\\" + Environment.UserName;

        if (File.Exists(Path.Combine(workDir, "File.ini")))
        {
            try
            {
                var cfg = IniConfigLoader.Load(workDir);
                var settings = AgentScheduleSettings.FromTenant(cfg);
                TxtHbHours.Text = settings.HeartbeatHours.ToString();
                TxtSyncAt.Text = settings.SyncAtDisplay;
            }
            catch { }
        }
    }

    private void OnInstallClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!int.TryParse(TxtHbHours.Text.Trim(), out var hb) || hb < 1 || hb > 24)
            {
                MessageBox.Show(this, "HeartbeatHours: 1 a 24.", "Fenvanor", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The schedule is written before the account checks, so it stays saved even if the
            // install is then abandoned or fails.
            IniConfigStore.SaveSchedule(_workDir, hb, TxtSyncAt.Text.Trim());

            var loggedOn = ChkLoggedOn.IsChecked == true;
            // Headless overrides the logged-on choice; a headless task needs the Windows password,
            // while a logged-on task is installed with a null password.
            if (ChkHeadless.IsChecked == true)
                loggedOn = false;

            var user = TxtUser.Text.Trim();
            var pass = loggedOn ? null : TxtPass.Password;
            if (!loggedOn && string.IsNullOrEmpty(pass))
            {
                MessageBox.Show(this, "Password Windows obrigatoria para headless.", "Fenvanor", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dup = ScheduleConflictDetector.DuplicateScheduleWarning();
            if (dup != null &&
                MessageBox.Show(this, dup + Environment.NewLine + Environment.NewLine + "Instalar mes assim Task Scheduler?",
                    "Fenvanor", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            TaskScheduleInstaller.Install(_exePath, _workDir, user, pass, loggedOn, null);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Fenvanor", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
