/*
 * Runs the background loop for one tenant. At startup it loads the settings, checks that the
 * stored FTP password can be decrypted, makes sure the sync tool is installed, sends a heartbeat
 * and tries an update. After that, every minute it reloads the config and rebuilds the engines,
 * sends a heartbeat when one is due, and runs at most one full sync per calendar day. It writes
 * that day to a marker file so that a restart does not sync again.
 */
using Microsoft.Extensions.Hosting;
using LanveDex.Core;
using LanveDex.Core.Config;
using LanveDex.Core.Engine;
using LanveDex.Core.Logging;
using LanveDex.Core.Rclone;
using LanveDex.Core.Security;

namespace LanveDex.Service;

/// <summary>
/// Heartbeat every N hours; full sync at configured time.
/// </summary>
public sealed class LanveDexWorker : BackgroundService
{
    private readonly string _tenantDir;
    private readonly FileAgentLogger _log;
    /// <summary>
    /// MinValue means no sync has run, so the first eligible tick syncs; the constructor seeds this
    /// from the marker file.
    /// </summary>
    private DateTime _lastDailySyncDate = DateTime.MinValue;
    /// <summary>
    /// Held only in memory; after a restart the unconditional startup heartbeat sets it again.
    /// </summary>
    private DateTime _lastHeartbeat = DateTime.MinValue;

    public LanveDexWorker(TenantConfig config)
    {
        _tenantDir = config.TenantDir;
        _log = new FileAgentLogger(_tenantDir);
        // Loading the marker before ExecuteAsync means a restart later on a day that already
        // synced skips that day's sync.
        TryLoadDailyMarker();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var config = IniConfigLoader.Load(_tenantDir);
        _log.Info($"Fenvanor Agent {AgentVersion.Current} service starting - " + config.EmpName);

        // Migration is attempted only when the password decrypts under the service account;
        // otherwise a warning is logged and startup continues.
        if (!FtpPassword.IsDecryptable(config))
            _log.Warn("Password FTP nao desencripta nesta conta do servico — abra Fenvanor Tray uma vez (ou Service.exe -Diag) para migrar a password, ou regrave em Ligacao.");
        else
            FtpCredentialRepair.TryMigrateForService(_tenantDir, _log);

        await RcloneInstaller.EnsureAsync(_tenantDir, _log, stoppingToken);
        var rclone = new RcloneRunner(_tenantDir, _log);
        var sync = new SyncEngine(config, _log, rclone);
        var heartbeat = new HeartbeatEngine(config, _log, rclone, sync);

        // This first heartbeat runs regardless of HeartbeatHours.
        await heartbeat.RunAsync(stoppingToken);
        _lastHeartbeat = DateTime.Now;

        await AgentUpdateCoordinator.TryAutoUpdateServiceAsync(_tenantDir, _log, stoppingToken);
        var updateCheckHours = 6;
        // Counts ticks, not elapsed time; with one-minute ticks, 6 * 60 = 360 ticks trigger an
        // update check.
        var minutesSinceUpdateCheck = 0;

        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            minutesSinceUpdateCheck++;
            if (minutesSinceUpdateCheck >= updateCheckHours * 60)
            {
                minutesSinceUpdateCheck = 0;
                await AgentUpdateCoordinator.TryAutoUpdateServiceAsync(_tenantDir, _log, stoppingToken);
            }

            // Reloading every tick lets settings edits take effect within about a minute without a
            // restart; the engines are rebuilt from the new config but reuse the same runner.
            config = IniConfigLoader.Load(_tenantDir);
            var schedule = AgentScheduleSettings.FromTenant(config);
            sync = new SyncEngine(config, _log, rclone);
            heartbeat = new HeartbeatEngine(config, _log, rclone, sync);

            var now = DateTime.Now;

            // Example: with HeartbeatHours 4 and the last heartbeat at 08:00, the next one runs on
            // the first tick at or after 12:00.
            if ((now - _lastHeartbeat).TotalHours >= schedule.HeartbeatHours)
            {
                await heartbeat.RunAsync(stoppingToken);
                _lastHeartbeat = now;
            }

            // Runs at or after the configured time, so a missed tick or a machine that was off
            // at SyncAt still syncs that day.
            if (!ShouldRunDailySync(now, schedule))
                continue;

            // Compares dates only, so after today's sync every later tick skips until midnight.
            if (_lastDailySyncDate.Date == now.Date)
                continue;

            _log.Info("Daily sync (" + schedule.SyncAtDisplay + ") - starting sync");
            await sync.RunAsync(stoppingToken);
            // Recorded only after RunAsync returns, so a sync that throws or is cancelled is not
            // marked done.
            _lastDailySyncDate = now.Date;
            SaveDailyMarker(now.Date);
        }
    }

    /// <summary>
    /// Example: with SyncTime 02:00 and the service started at 09:30, a day that has not yet synced
    /// syncs on the first tick.
    /// </summary>
    private static bool ShouldRunDailySync(DateTime now, AgentScheduleSettings schedule)
    {
        return now.TimeOfDay >= schedule.SyncTime;
    }

    private void TryLoadDailyMarker()
    {
        // A missing or unparseable file leaves the date at MinValue.
        var path = FenvanorPaths.LastDailySyncMarker(_tenantDir);
        if (File.Exists(path) &&
            DateTime.TryParse(File.ReadAllText(path).Trim(), out var date))
            _lastDailySyncDate = date.Date;
    }

    private void SaveDailyMarker(DateTime date)
    {
        try
        {
            // The yyyy-MM-dd form parses back in TryLoadDailyMarker; write errors are swallowed,
            // so only the in-memory date prevents a repeat until restart.
            File.WriteAllText(FenvanorPaths.LastDailySyncMarker(_tenantDir), date.ToString("yyyy-MM-dd"));
        }
        catch
        {
        }
    }
}
