/*
 * Drives the main window. On Loaded it builds an AgentRuntime for the resolved tenant folder,
 * copies its configuration into the form and pair grid, and starts dispatcher timers for
 * connectivity (45 s) and update checks (4 h). Most actions rebuild a TenantConfig from the form
 * through BuildConfigFromForm, so unsaved edits and a freshly typed FTP password take part in
 * tests, sync and heartbeat. The connection, pair and schedule Save handlers write through
 * IniConfigStore and then refresh the runtime's engines. Long operations go through SetBusy, whose
 * _busy flag keeps sync, heartbeat, diagnostics and updates from overlapping and steers
 * UpdateHeroStatus.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LanveDex.Core;
using LanveDex.Core.Api;
using LanveDex.Core.Config;
using LanveDex.Core.Diagnostics;
using LanveDex.Core.Connectivity;
using LanveDex.Core.Engine;
using LanveDex.Core.Offsite;
using LanveDex.Core.Pairs;
using LanveDex.Core.Rclone;
using LanveDex.Core.Scheduling;
using LanveDex.Core.Security;
using LanveDex.Core.Sync;

namespace LanveDex.Tray;

public partial class MainWindow : Window
{
    /// <summary>
    /// Null until OnLoaded creates it, and stays null if that fails; handlers that need the tenant
    /// folder, log or rclone check it first.
    /// </summary>
    private AgentRuntime? _runtime;
    /// <summary>
    /// Replaced on each sync run after the previous token is cancelled; its token flows into
    /// EnsureRcloneAsync and the sync engine, and OnClosed cancels it.
    /// </summary>
    private CancellationTokenSource? _workCts;
    /// <summary>
    /// Written only by SetBusy; RunSyncAsync, OnHeartbeatClick, RunDiagnosticsAsync and
    /// ApplyPendingUpdateAsync return early while it is true.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Bound as the grid's ItemsSource, so Add and Clear update the grid directly;
    /// BuildConfigFromForm reads pairs from here, not from disk.
    /// </summary>
    private readonly ObservableCollection<FolderPairRow> _pairRows = new();
    /// <summary>
    /// DispatcherTimer ticks run on the UI thread, so the tick handlers can touch controls
    /// directly; both timers start in OnLoaded and stop in OnClosed.
    /// </summary>
    private readonly DispatcherTimer _connectivityTimer = new() { Interval = TimeSpan.FromSeconds(45) };
    private readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromHours(4) };
    /// <summary>
    /// Created once in the constructor and handed to every sync engine; it forwards progress into
    /// ApplyLiveSyncState.
    /// </summary>
    private ISyncProgressSink? _progressSink;
    /// <summary>
    /// Latest result of FetchPendingUpdateAsync, or null when none is pending; cleared after a
    /// successful apply and read by UpdateHeroStatus.
    /// </summary>
    private AgentReleaseInfo? _pendingRelease;
    /// <summary>
    /// Makes the prompt or silent auto-apply happen at most once per window lifetime, even though
    /// the startup path is the one that asks for it.
    /// </summary>
    private bool _updateOfferShown;

    /// <summary>
    /// May be called from a worker thread by the progress sink, so it re-enters itself
    /// synchronously on the dispatcher first. Every call rebuilds all three lists from the state,
    /// so the lists always mirror the latest snapshot rather than accumulating entries.
    /// </summary>
    private void ApplyLiveSyncState(LiveSyncState st)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => ApplyLiveSyncState(st));
            return;
        }

        // Known phase keys get fixed text; any other phase falls back on IsActive.
        TxtLivePhase.Text = st.Phase switch
        {
            "starting" => "A iniciar...",
            "compare" => "A comparar local vs NAS (dry-run)...",
            "transfer" => "A transferir para o NAS...",
            "done" => "Concluido",
            _ => st.IsActive ? "Em curso..." : "Pronto"
        };

        // Left blank when PairTotal is 0, e.g. before the first pair starts; otherwise "Par 2/3 |
        // label".
        TxtLivePair.Text = st.PairTotal > 0 ? $"Par {st.PairIndex}/{st.PairTotal} | {st.PairLabel}" : "";
        TxtLiveSpeed.Text = st.SpeedBps > 0 ? FormatSpeed(st.SpeedBps) : "-";
        TxtLiveEta.Text = "ETA total " + FormatEta(st.EtaSeconds);
        TxtCurrentFile.Text = string.IsNullOrEmpty(st.CurrentFile) ? "-" : "Agora: " + st.CurrentFile;
        // Three cases: with a known file size it shows done/total and percent; with only bytes
        // done it shows that amount, e.g. 512 bytes and no total gives "512 B"; with neither it is
        // blank.
        TxtCurrentFileDetail.Text = st.CurrentFileTotal > 0
            ? $"{FormatBytes(st.CurrentFileBytes)} / {FormatBytes(st.CurrentFileTotal)} ({st.CurrentFilePct}%)"
            : st.CurrentFileBytes > 0 ? FormatBytes(st.CurrentFileBytes) : "";
        // The current-file bar is clamped at 100 and reset to 0 when the file size is unknown.
        BarCurrentFile.Value = st.CurrentFileTotal > 0 ? Math.Min(100, st.CurrentFilePct) : 0;

        TxtFileProgress.Text = $"Ficheiros: {st.FilesDone} / {st.FilesTotal} concluidos | {st.FilesPending} em falta | {st.FilesUnchanged} inalterados";
        // File bar as a percentage of files done, e.g. 3 of 12 gives 25; zero total gives 0
        // instead of dividing by zero.
        BarFiles.Value = st.FilesTotal > 0 ? Math.Min(100, 100.0 * st.FilesDone / st.FilesTotal) : 0;

        // Falls back to the file-count percentage when the byte total is unknown, e.g. BytesTotal
        // 0 with 3 of 12 files gives 25%. BarMain gets the same value, but it only shows once
        // SetBusy(false) turns off its indeterminate mode.
        var bytePct = st.BytesTotal > 0 ? Math.Min(100, 100.0 * st.BytesDone / st.BytesTotal) : BarFiles.Value;
        TxtByteProgress.Text = $"Dados: {FormatBytes(st.BytesDone)} / {(st.BytesTotal > 0 ? FormatBytes(st.BytesTotal) : "-")} ({bytePct:0}%)";
        BarBytes.Value = bytePct;
        BarMain.Value = bytePct;

        LiveActiveList.Items.Clear();
        foreach (var row in st.ActiveTransfers)
        {
            var line = row.Size > 0
                ? $"{row.Name}  {row.Percentage}%  {FormatBytes(row.Bytes)}/{FormatBytes(row.Size)}  {FormatSpeed(row.Speed)}"
                : $"{row.Name}  {FormatBytes(row.Bytes)}";
            LiveActiveList.Items.Add(line);
        }

        // With no active transfer rows, the current file (if any) stands in as the single active
        // entry.
        if (LiveActiveList.Items.Count == 0 && !string.IsNullOrEmpty(st.CurrentFile))
            LiveActiveList.Items.Add($"{st.CurrentFile}  {st.CurrentFilePct}%");

        LivePendingList.Items.Clear();
        // Only the first 50 pending items are listed; deletes are tagged DEL and sends SEND.
        foreach (var p in st.PendingDetails.Take(50))
        {
            var tag = p.IsDelete ? "DEL  " : "SEND ";
            var sz = p.Size > 0 ? "  " + FormatBytes(p.Size) : "";
            LivePendingList.Items.Add(tag + p.Name + sz);
        }

        // Shows a count placeholder when files are pending but no per-file details were supplied.
        if (LivePendingList.Items.Count == 0 && st.FilesPending > 0)
            LivePendingList.Items.Add($"{st.FilesPending} ficheiro(s) na fila...");

        LiveRecentList.Items.Clear();
        // Capped at the first 30 recent entries.
        foreach (var rf in st.RecentFiles.Take(30))
        {
            var sz = rf.Size > 0 ? " " + FormatBytes(rf.Size) : "";
            LiveRecentList.Items.Add($"[{rf.Time}] {rf.Status}: {rf.File}{sz}");
        }
    }

    /// <summary>
    /// Uses 1024-based steps with one decimal for KB and MB and two for GB, formatted in the
    /// current culture. Examples: 1536 gives "1.5 KB"; 5368709120 gives "5 GB"; 1048575 stays in
    /// the KB branch and rounds to "1024 KB".
    /// </summary>
    private static string FormatBytes(long n)
    {
        if (n < 1024) return $"{n} B";
        if (n < 1048576) return $"{n / 1024.0:0.#} KB";
        if (n < 1073741824) return $"{n / 1048576.0:0.#} MB";
        return $"{n / 1073741824.0:0.##} GB";
    }

    /// <summary>
    /// The cast drops the fractional part, e.g. 2560.7 B/s becomes 2560 and prints as "2.5 KB/s".
    /// </summary>
    private static string FormatSpeed(double bps) => FormatBytes((long)bps) + "/s";

    /// <summary>
    /// Null, zero and negative ETAs all show "-". Hours are whole, so an ETA of 25 hours appears
    /// as 25:00:00.
    /// </summary>
    private static string FormatEta(double? seconds) =>
        seconds is > 0 ? $"{(long)(seconds.Value / 3600):00}:" + TimeSpan.FromSeconds(seconds.Value).ToString(@"mm\:ss", Pt) : "-";

    /// <summary>
    /// Used only by FormatEta for the minutes and seconds part; e.g. 3725 seconds gives "01:" plus
    /// "02:05", so "01:02:05".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Pt = System.Globalization.CultureInfo.GetCultureInfo("pt-PT");

    /// <summary>
    /// InitializeComponent failures are logged, shown and rethrown, so App.OnStartup's catch also
    /// sees them and shuts the app down. Runtime setup waits for Loaded, so nothing here touches
    /// the tenant folder.
    /// </summary>
    public MainWindow()
    {
        try
        {
            InitializeComponent();
        }
        catch (Exception ex)
        {
            TrayCrashLog.Write("InitializeComponent", ex);
            MessageBox.Show(
                "Erro ao abrir interface: " + ex.Message + "\n\n" + TrayCrashLog.LogPath,
                "Fenvanor",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            throw;
        }

        try
        {
            BrandUi.ApplyWindowIcon(this);
        }
        catch
        {
            // Taskbar icon is cosmetic — never block the UI.
        }

        // FolderPairRow raises no change notifications, so code that edits a row's properties
        // calls PairsGrid.Items.Refresh afterwards.
        PairsGrid.ItemsSource = _pairRows;
        _progressSink = new CallbackSyncProgressSink(ApplyLiveSyncState);
        // Both timers are wired here but only start in OnLoaded, after _runtime exists.
        _connectivityTimer.Tick += async (_, _) => await RefreshConnectivityAsync();
        _updateTimer.Tick += async (_, _) => await RefreshUpdateOfferAsync(false);
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Order matters: the runtime and its log subscription come first, since later calls may log or
    /// read the config. After that the form is filled from disk, and then service and hero status
    /// are refreshed. The connectivity, update and delayed update-offer tasks are started without
    /// awaiting; only the delayed one may prompt. Any exception is shown and logged, and _runtime
    /// keeps whatever value it had reached.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var tenantDir = IniConfigLoader.ResolveTenantDir();
            _runtime = new AgentRuntime(tenantDir);
            _runtime.Log.LineWritten += OnLogLine;

            // When the credential migration changes the config, the engines are rebuilt from the
            // reloaded file so they use the migrated values.
            if (FtpCredentialRepair.TryMigrateForService(tenantDir, _runtime.Log))
                _runtime.RefreshEngines(_runtime.ReloadConfig());

            ReloadUiFromDisk();
            RefreshServiceStatus();
            UpdateHeroStatus();

            TxtVersionLine.Text = "v" + AgentVersion.Current;
            TxtFooter.Text = $"Agente v{AgentVersion.Current} (.NET) | {tenantDir}";
            _connectivityTimer.Start();
            _updateTimer.Start();
            _ = RefreshConnectivityAsync();
            _ = RefreshUpdateOfferAsync(false);
            _ = OfferUpdateAfterStartupDelayAsync();

            // An undecryptable stored password switches to the connection tab and starts the
            // prompt; otherwise only the banners are refreshed.
            if (!FtpPassword.IsDecryptable(_runtime.ReloadConfig()))
            {
                ShowCredentialBanner();
                _ = PromptForFtpPasswordIfNeededAsync(showEvenIfCancel: false);
            }
            else
            {
                RefreshHeaderBanners();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Fenvanor", MessageBoxButton.OK, MessageBoxImage.Error);
            AppendLog("ERROR", ex.Message);
        }
    }

    /// <summary>
    /// The stored password is never copied into the form; CfgPass only ever carries a newly typed
    /// password. Reloading also clears and rebuilds the pair rows, so unsaved grid edits are
    /// discarded.
    /// </summary>
    private void ReloadUiFromDisk()
    {
        if (_runtime == null) return;
        var cfg = _runtime.ReloadConfig();
        CfgEmp.Text = cfg.EmpName ?? "";
        CfgApiKey.Text = cfg.ApiKey ?? "";
        CfgNas.Text = cfg.NasIp ?? "";
        CfgUser.Text = cfg.Username ?? "";

        var schedule = AgentScheduleSettings.FromTenant(cfg);
        CfgHeartbeatHours.Text = schedule.HeartbeatHours.ToString();
        CfgSyncAt.Text = schedule.SyncAtDisplay;
        TxtSubtitle.Text = $"Cliente: {cfg.EmpName} | NAS: {cfg.NasIp} | {cfg.TenantDir}";

        _pairRows.Clear();
        foreach (var p in cfg.Pairs)
            _pairRows.Add(new FolderPairRow { Enabled = p.Enabled, Local = p.Local, Remote = p.Remote });
        // A blank row is added when no pairs exist so the grid always offers one to edit;
        // BuildConfigFromForm drops rows with empty Local, so this row is never saved as-is.
        if (_pairRows.Count == 0)
            _pairRows.Add(new FolderPairRow());

        LoadLastSyncStats(cfg.TenantDir);
        LoadOffsiteFields(cfg.TenantDir);
        UpdateHeroStatus();
    }

    /// <summary>
    /// Chooses the hero text by priority: a running sync first, then a pending newer release, then
    /// service running, service installed, active scheduled tasks, and finally pending setup. Below
    /// the sync and update cases, a last-sync line placed in TxtLivePhase by LoadLastSyncStats
    /// replaces the subtitle while keeping the schedule text.
    /// </summary>
    private void UpdateHeroStatus()
    {
        if (_runtime == null) return;

        if (_busy)
        {
            TxtHeroTitle.Text = "Sincronização em curso";
            TxtHeroSubtitle.Text = TxtLivePhase.Text;
            return;
        }

        // A pending release only counts when its version is newer than the running one.
        if (_pendingRelease != null && AgentVersion.IsNewer(_pendingRelease.Version, AgentVersion.Current))
        {
            TxtHeroTitle.Text = "Actualização disponível";
            TxtHeroSubtitle.Text =
                $"Versão v{_pendingRelease.Version} no Mission Control (canal {_pendingRelease.Channel}). " +
                "Use «Actualizar agente» na barra superior.";
            return;
        }

        AgentScheduleSettings? schedule = null;
        // A schedule that fails to parse leaves schedule null, and the line falls back to the
        // prompt to configure times.
        try { schedule = AgentScheduleSettings.FromTenant(_runtime.ReloadConfig()); }
        catch { /* use defaults */ }

        var serviceRunning = ScheduleConflictDetector.IsServiceRunning();
        var serviceInstalled = ScheduleConflictDetector.IsServiceInstalled();
        var scheduleLine = schedule?.DescribeForUi() ?? "Configure horários em Automático.";

        if (serviceRunning)
        {
            TxtHeroTitle.Text = "Agente activo";
            TxtHeroSubtitle.Text = $"{scheduleLine}. O serviço LanveDex gere heartbeat e sync.";
        }
        else if (serviceInstalled)
        {
            TxtHeroTitle.Text = "Serviço parado";
            TxtHeroSubtitle.Text = $"{scheduleLine}. Reinicie o serviço em Automático.";
        }
        else if (ScheduleConflictDetector.HasActiveScheduledTasks())
        {
            TxtHeroTitle.Text = "Modo Task Scheduler";
            TxtHeroSubtitle.Text = $"{scheduleLine}. Considere instalar o serviço Windows para produção.";
        }
        else
        {
            TxtHeroTitle.Text = "Configuração pendente";
            TxtHeroSubtitle.Text = "Instale o serviço LanveDex em Automático para sync diário automático.";
        }

        var lastSync = TxtLivePhase.Text;
        // Both spellings are accepted; LoadLastSyncStats writes the accented one.
        if (lastSync.StartsWith("Ultimo sync", StringComparison.OrdinalIgnoreCase) ||
            lastSync.StartsWith("Último sync", StringComparison.OrdinalIgnoreCase))
        {
            TxtHeroSubtitle.Text = lastSync + " · " + scheduleLine;
        }
    }

    private void OnGoAutomacaoClick(object sender, RoutedEventArgs e)
    {
        MainTabs.SelectedItem = TabAutomacao;
    }

    /// <summary>
    /// Leaves the offsite fields untouched when both the onsite root and host are blank. Otherwise
    /// a non-positive port becomes 873 and a blank protocol becomes "rsync"; the offsite password
    /// is never shown.
    /// </summary>
    private void LoadOffsiteFields(string tenantDir)
    {
        var offsite = OffsiteConfigStore.Load(tenantDir);
        if (string.IsNullOrWhiteSpace(offsite.OnsiteRoot) && string.IsNullOrWhiteSpace(offsite.Host))
            return;
        OffOnsiteRoot.Text = offsite.OnsiteRoot;
        OffPath.Text = offsite.Path;
        OffHost.Text = offsite.Host;
        OffUser.Text = offsite.User;
        OffPort.Text = (offsite.Port > 0 ? offsite.Port : 873).ToString();
        OffProto.Text = string.IsNullOrWhiteSpace(offsite.Protocol) ? "rsync" : offsite.Protocol;
    }

    /// <summary>
    /// Expects a JSON object with a "summary" object holding integer counts and an optional "at"
    /// string. A missing count shows as 0, and a missing summary leaves the stats unchanged. Any
    /// parse or type error is swallowed, so a damaged state file leaves the previous stats and
    /// phase text in place.
    /// </summary>
    private void LoadLastSyncStats(string tenantDir)
    {
        var path = FenvanorPaths.LocalSyncState(tenantDir);
        if (!File.Exists(path))
            return;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            if (!doc.RootElement.TryGetProperty("summary", out var sum))
                return;
            SetStats(
                sum.TryGetProperty("transferred", out var tr) ? tr.GetInt32() : 0,
                sum.TryGetProperty("deleted", out var de) ? de.GetInt32() : 0,
                sum.TryGetProperty("unchanged", out var un) ? un.GetInt32() : 0,
                sum.TryGetProperty("errors", out var er) ? er.GetInt32() : 0);
            if (doc.RootElement.TryGetProperty("at", out var at))
            {
                TxtLivePhase.Text = "Último sync: " + at.GetString();
                UpdateHeroStatus();
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Switches to the connection tab where the password is entered, then refreshes the banner
    /// text.
    /// </summary>
    private void ShowCredentialBanner()
    {
        MainTabs.SelectedItem = TabLigacao;
        RefreshHeaderBanners();
    }

    /// <summary>
    /// Joins up to two messages, the password problem and the scheduling banner; when neither
    /// applies the banner text becomes empty.
    /// </summary>
    private void RefreshHeaderBanners()
    {
        if (_runtime == null) return;
        var parts = new List<string>();
        if (!FtpPassword.IsDecryptable(_runtime.ReloadConfig()))
            parts.Add("Password FTP invalida — reintroduza em Ligacao.");
        var sched = ScheduleConflictDetector.GetAutomationBanner();
        if (!string.IsNullOrWhiteSpace(sched))
            parts.Add(sched);
        TxtBanner.Text = string.Join("   ·   ", parts);
    }

    /// <summary>
    /// Returns true at once when the stored password decrypts, unless showEvenIfCancel forces the
    /// prompt. Cancelling either the warning or the password window returns false. After a save it
    /// reloads the form, refreshes the banners and runs a NAS test, and the test's result becomes
    /// the return value.
    /// </summary>
    private async Task<bool> PromptForFtpPasswordIfNeededAsync(bool showEvenIfCancel)
    {
        if (_runtime == null) return false;
        if (FtpPassword.IsDecryptable(_runtime.ReloadConfig()) && !showEvenIfCancel)
            return true;

        var question =
            "Para aceder ao NAS e sincronizar, precisa de guardar a password FTP neste utilizador Windows.";
        if (MessageBox.Show(this, question, "Password FTP", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return false;

        if (!PasswordPromptWindow.TryPrompt(this, _runtime.TenantDir, out var saved))
            return false;

        ReloadUiFromDisk();
        RefreshHeaderBanners();
        var (ok, msg) = await TestNasInternalAsync();
        TxtToolStatus.Text = msg;
        if (!ok)
            MessageBox.Show(this, msg, "Teste NAS", MessageBoxButton.OK, MessageBoxImage.Warning);
        return ok;
    }

    /// <summary>
    /// Starts from the config on disk and overlays the form fields without writing anything. The
    /// stored protected password is kept unless includeNewPassword is set and the password box is
    /// non-empty; in that case the typed password is protected and used. Throws when the runtime is
    /// not ready.
    /// </summary>
    private TenantConfig BuildConfigFromForm(bool includeNewPassword)
    {
        if (_runtime == null)
            throw new InvalidOperationException("Runtime not ready");

        var baseCfg = _runtime.ReloadConfig();
        var passwordEnc = baseCfg.PasswordProtected;

        if (includeNewPassword && !string.IsNullOrEmpty(CfgPass.Password))
            passwordEnc = FtpPassword.ProtectForAgentStorage(CfgPass.Password);

        // Rows with blank Local are dropped. Local ends with exactly one backslash, e.g.
        // "D:\Dados\\" and "D:\Dados" both become "D:\Dados\", and a blank remote becomes
        // "/Backups/".
        var pairs = _pairRows
            .Where(r => !string.IsNullOrWhiteSpace(r.Local))
            .Select(r => new FolderPair
            {
                Enabled = r.Enabled,
                Local = r.Local.TrimEnd('\\') + "\\",
                Remote = string.IsNullOrWhiteSpace(r.Remote) ? "/Backups/" : r.Remote
            })
            .ToList();

        // FtpPort and the sync protection settings are always taken from disk because the form
        // has no fields for them.
        return new TenantConfig
        {
            TenantDir = baseCfg.TenantDir,
            EmpName = CfgEmp.Text.Trim(),
            NasIp = CfgNas.Text.Trim(),
            Username = CfgUser.Text.Trim(),
            PasswordProtected = passwordEnc,
            ApiKey = CfgApiKey.Text.Trim(),
            FtpPort = baseCfg.FtpPort,
            Protection = baseCfg.Protection,
            Pairs = pairs
        };
    }

    /// <summary>
    /// Log lines can be written from worker threads; Invoke blocks the writer until the line is
    /// appended on the UI thread.
    /// </summary>
    private void OnLogLine(string level, string message)
    {
        Dispatcher.Invoke(() => AppendLog(level, message));
    }

    /// <summary>
    /// Must run on the UI thread. The timestamp is taken when the line is appended. Only the newest
    /// 400 entries are kept, so after the 401st line is added the oldest is removed. ERROR and WARN
    /// lines each get their own foreground brush.
    /// </summary>
    private void AppendLog(string level, string message)
    {
        var line = new ListBoxItem { Content = $"[{DateTime.Now:HH:mm:ss}] {message}" };
        if (level == "ERROR")
            line.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38));
        else if (level == "WARN")
            line.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 119, 6));
        LogList.Items.Add(line);
        while (LogList.Items.Count > 400)
            LogList.Items.RemoveAt(0);
        LogList.ScrollIntoView(line);
    }

    /// <summary>
    /// Toggles the sync, heartbeat and both diagnostics buttons and the main bar's indeterminate
    /// mode. A null phase leaves the phase text and hero status unchanged. Becoming busy expands
    /// both live expanders; becoming idle collapses only the live one and leaves the lists as they
    /// were.
    /// </summary>
    private void SetBusy(bool busy, string? phase = null)
    {
        _busy = busy;
        BtnSync.IsEnabled = !busy;
        BtnHeartbeat.IsEnabled = !busy;
        BtnRunDiag.IsEnabled = !busy;
        BtnDiagFull.IsEnabled = !busy;
        BarMain.IsIndeterminate = busy;
        if (phase != null)
        {
            TxtLivePhase.Text = phase;
            UpdateHeroStatus();
        }

        ExpSyncLive.IsExpanded = busy;
        if (busy)
            ExpSyncLists.IsExpanded = true;
    }

    private void SetStats(int tr, int de, int un, int er)
    {
        StTr.Text = tr.ToString();
        StDe.Text = de.ToString();
        StUn.Text = un.ToString();
        StEr.Text = er.ToString();
    }

    /// <summary>
    /// Uses the form values, including a typed but unsaved password, so the test reflects what a
    /// save would store. Returns early with a message containing "desencripta" when the password
    /// can't be decrypted; OnTestNasClick looks for that word.
    /// </summary>
    private async Task<(bool Ok, string Message)> TestNasInternalAsync()
    {
        if (_runtime == null) return (false, "Runtime not ready");
        var cfg = BuildConfigFromForm(true);
        if (!FtpPassword.IsDecryptable(cfg))
            return (false, "Password FTP nao desencripta neste PC — reintroduza no separador Ligacao e clique Guardar.");
        return await NasConnectivity.TestAsync(cfg, _runtime.Rclone);
    }

    /// <summary>
    /// Prompts first when the form's password can't be decrypted, and stops if that fails. The NAS
    /// and cloud results then go into one status line. The cloud check calls VerifyAsync only after
    /// a successful ping, and a client exception becomes the cloud text instead of failing the
    /// whole test.
    /// </summary>
    private async void OnTestConnectionsClick(object sender, RoutedEventArgs e)
    {
        if (_runtime == null) return;
        try
        {
            var cfg = BuildConfigFromForm(true);
            if (!FtpPassword.IsDecryptable(cfg))
            {
                if (!await PromptForFtpPasswordIfNeededAsync(showEvenIfCancel: true))
                {
                    TxtToolStatus.Text = "Password FTP nao desencripta neste PC — reintroduza no separador Ligacao e clique Guardar.";
                    return;
                }
            }
            TxtToolStatus.Text = "A testar NAS e Mission Control...";
            var (nasOk, nasMsg) = await TestNasInternalAsync();
            var cloudStatus = "Cloud: API key em falta.";
            if (!string.IsNullOrWhiteSpace(cfg.ApiKey))
            {
                try
                {
                    using var mc = new MissionControlClient(MissionControlClient.ResolveApiBase(), cfg.ApiKey);
                    var c = await mc.PingAsync();
                    if (c) c = await mc.VerifyAsync();
                    cloudStatus = c ? "Cloud: OK" : "Cloud: falhou";
                }
                catch (Exception ex)
                {
                    cloudStatus = "Cloud: " + ex.Message;
                }
            }

            TxtToolStatus.Text = (nasOk ? "NAS: OK" : "NAS: " + nasMsg) + " | " + cloudStatus;
        }
        catch (Exception ex)
        {
            TxtToolStatus.Text = ex.Message;
        }
    }

    /// <summary>
    /// The button stays disabled until the test finishes, whatever the outcome.
    /// </summary>
    private async void OnTestNasClick(object sender, RoutedEventArgs e)
    {
        BtnTestNas.IsEnabled = false;
        try
        {
            var cfg = BuildConfigFromForm(true);
            if (!FtpPassword.IsDecryptable(cfg))
            {
                if (!await PromptForFtpPasswordIfNeededAsync(showEvenIfCancel: true))
                {
                    TxtToolStatus.Text = "Password FTP nao desencripta neste PC — reintroduza no separador Ligacao e clique Guardar.";
                    return;
                }
            }
            TxtToolStatus.Text = "A testar NAS...";
            var (ok, msg) = await TestNasInternalAsync();
            // When the test fails with "530" in its message and the password box is empty, a hint
            // to enter the password and save is appended.
            if (!ok && string.IsNullOrEmpty(CfgPass.Password) && msg.Contains("530", StringComparison.Ordinal))
                msg += " — preencha a password FTP e clique Guardar (campo vazio mantem a password antiga).";
            TxtToolStatus.Text = msg;
            // This matches the early-return message of TestNasInternalAsync, so an undecryptable
            // password leads straight into the prompt.
            if (!ok && msg.Contains("desencripta", StringComparison.OrdinalIgnoreCase))
            {
                await PromptForFtpPasswordIfNeededAsync(showEvenIfCancel: true);
            }
        }
        catch (Exception ex)
        {
            TxtToolStatus.Text = ex.Message;
            AppendLog("ERROR", ex.Message);
        }
        finally
        {
            BtnTestNas.IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds the config without a new password, since only the API key matters here; VerifyAsync
    /// runs only after a successful ping.
    /// </summary>
    private async void OnTestCloudClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var cfg = BuildConfigFromForm(false);
            if (string.IsNullOrWhiteSpace(cfg.ApiKey))
            {
                TxtToolStatus.Text = "API key em falta.";
                return;
            }

            using var mc = new MissionControlClient(MissionControlClient.ResolveApiBase(), cfg.ApiKey);
            var ok = await mc.PingAsync();
            if (ok)
                ok = await mc.VerifyAsync();
            TxtToolStatus.Text = ok ? "Mission Control OK." : "Mission Control falhou.";
        }
        catch (Exception ex)
        {
            TxtToolStatus.Text = ex.Message;
        }
    }

    /// <summary>
    /// Passes the plain typed password, or null when the box is empty. The box is cleared after
    /// saving so later BuildConfigFromForm(true) calls fall back to the stored value. Pairs are not
    /// written here; OnSavePairsClick does that.
    /// </summary>
    private void OnSaveCfgClick(object sender, RoutedEventArgs e)
    {
        if (_runtime == null) return;
        try
        {
            var cfg = BuildConfigFromForm(true);
            IniConfigStore.SaveConnection(_runtime.TenantDir, cfg.EmpName ?? "", cfg.NasIp ?? "", cfg.Username ?? "",
                string.IsNullOrEmpty(CfgPass.Password) ? null : CfgPass.Password, cfg.ApiKey, cfg.FtpPort);
            CfgPass.Password = "";
            _runtime.RefreshEngines(_runtime.ReloadConfig());
            ReloadUiFromDisk();
            TxtToolStatus.Text = "Configuracao guardada.";
            AppendLog("INFO", "File.ini guardado.");
        }
        catch (Exception ex)
        {
            TxtToolStatus.Text = ex.Message;
            AppendLog("ERROR", ex.Message);
        }
    }

    /// <summary>
    /// Needs a client ID in the form and a non-empty admin password from the dialog. The returned
    /// TenantId replaces the client name and the returned API key is stored with it, passing no FTP
    /// password and keeping the current FTP port. Reissued only changes the wording of the status
    /// text.
    /// </summary>
    private async void OnProvisionClick(object sender, RoutedEventArgs e)
    {
        if (_runtime == null) return;
        var name = CfgEmp.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            TxtToolStatus.Text = "Preencha o ID cliente primeiro.";
            return;
        }

        var dlg = new ProvisionWindow { Owner = this };
        if (dlg.ShowDialog() != true || string.IsNullOrEmpty(dlg.AdminPassword))
            return;

        try
        {
            var result = await MissionControlClient.ProvisionAgentAsync(name, dlg.AdminPassword, _runtime.TenantDir);
            IniConfigStore.SaveConnection(_runtime.TenantDir, result.TenantId,
                CfgNas.Text.Trim(), CfgUser.Text.Trim(), null, result.ApiKey, _runtime.ReloadConfig().FtpPort);
            CfgApiKey.Text = result.ApiKey;
            CfgEmp.Text = result.TenantId;
            TxtToolStatus.Text = result.Reissued
                ? "API key recuperada para " + result.TenantId + "."
                : "API key criada para " + result.TenantId + ".";
            AppendLog("INFO", TxtToolStatus.Text);
            _runtime.RefreshEngines(_runtime.ReloadConfig());
        }
        catch (Exception ex)
        {
            TxtToolStatus.Text = ex.Message;
            AppendLog("ERROR", ex.Message);
        }
    }

    private async void OnCheckRcloneClick(object sender, RoutedEventArgs e)
    {
        if (_runtime == null) return;
        // Only the diagnostic message is shown; the success flag is not used.
        var (ok, msg) = await RcloneDiagnostics.TestAsync(_runtime.TenantDir, _runtime.Rclone);
        TxtToolStatus.Text = msg;
    }

    /// <summary>
    /// A port that does not parse falls back to 873. The existing protected password is carried
    /// over from disk, and a newly typed one is passed separately, or null when the box is empty.
    /// </summary>
    private void OnSaveOffsiteClick(object sender, RoutedEventArgs e)
    {
        if (_runtime == null) return;
        try
        {
            var offsite = new OffsiteSettings
            {
                OnsiteRoot = OffOnsiteRoot.Text.Trim(),
                Path = OffPath.Text.Trim(),
                Host = OffHost.Text.Trim(),
                User = OffUser.Text.Trim(),
                Port = int.TryParse(OffPort.Text.Trim(), out var p) ? p : 873,
                Protocol = OffProto.Text.Trim(),
                PasswordProtected = OffsiteConfigStore.Load(_runtime.TenantDir).PasswordProtected
            };
            OffsiteConfigStore.Save(_runtime.TenantDir, offsite, string.IsNullOrEmpty(OffPass.Password) ? null : OffPass.Password);
            TxtOffsiteResult.Text = "offsite.ini guardado.";
        }
        catch (Exception ex)
        {
            TxtOffsiteResult.Text = ex.Message;
        }
    }

    private async void OnInstallRcloneClick(object sender, RoutedEventArgs e)
    {
        if (_runtime == null) return;
        try
        {
            TxtToolStatus.Text = "A instalar rclone...";
            await NasConnectivity.EnsureRcloneAsync(_runtime.TenantDir, _runtime.Log);
            // Success is judged by RcloneInstaller.IsReady after the install attempt, not by the
            // install call itself.
            TxtToolStatus.Text = RcloneInstaller.IsReady(_runtime.TenantDir) ? "rclone OK." : "Falha rclone.";
        }
        catch (Exception ex)
        {
            TxtToolStatus.Text = ex.Message;
        }
    }

    /// <summary>
    /// No new password is needed since only the pairs are written; the rows are normalized and
    /// filtered exactly as in BuildConfigFromForm.
    /// </summary>
    private void OnSavePairsClick(object sender, RoutedEventArgs e)
    {
        if (_runtime == null) return;
        try
        {
            var cfg = BuildConfigFromForm(false);
            IniConfigStore.SaveFolderPairs(_runtime.TenantDir, cfg.Pairs);
            _runtime.RefreshEngines(_runtime.ReloadConfig());
            TxtPairHint.Text = "Guardado.";
            AppendLog("INFO", "Pastas guardadas.");
        }
        catch (Exception ex)
        {
            TxtPairHint.Text = ex.Message;
        }
    }

    private void OnAddPairClick(object sender, RoutedEventArgs e)
    {
        _pairRows.Add(new FolderPairRow());
    }

    /// <summary>
    /// Needs a selected row. The picked path gets the same single trailing backslash as
    /// BuildConfigFromForm, and the grid is refreshed because rows raise no change notifications.
    /// </summary>
    private void OnPickLocalClick(object sender, RoutedEventArgs e)
    {
        if (PairsGrid.SelectedItem is not FolderPairRow row)
        {
            TxtPairHint.Text = "Selecione um par na grelha.";
            return;
        }

        using var dlg = new System.Windows.Forms.FolderBrowserDialog();
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            row.Local = dlg.SelectedPath.TrimEnd('\\') + "\\";
            PairsGrid.Items.Refresh();
        }
    }

    private async void OnSyncClick(object sender, RoutedEventArgs e)
    {
        await RunSyncAsync();
    }

    /// <summary>
    /// Refuses to start before the runtime exists or while busy. The password is checked against
    /// the form config before anything is changed. Any previous work token is cancelled and a new
    /// one created, and stats are zeroed before the run. Exceptions, including cancellation, end up
    /// as the phase text, and the finally block always clears busy.
    /// </summary>
    private async Task RunSyncAsync(SyncRunOptions? runOptions = null)
    {
        if (_runtime == null || _busy) return;

        var earlyCfg = BuildConfigFromForm(true);
        if (!FtpPassword.IsDecryptable(earlyCfg))
        {
            if (!await PromptForFtpPasswordIfNeededAsync(showEvenIfCancel: true))
                return;
        }

        _workCts?.Cancel();
        _workCts = new CancellationTokenSource();
        var ct = _workCts.Token;

        SetBusy(true, "Sincronizacao em curso...");
        SetStats(0, 0, 0, 0);

        try
        {
            await NasConnectivity.EnsureRcloneAsync(_runtime.TenantDir, _runtime.Log, ct);
            // Built again after the early check because the prompt may have saved a new password
            // and reloaded the form.
            var cfg = BuildConfigFromForm(true);
            var engine = _runtime.CreateSync(cfg, _progressSink);
            var result = await engine.RunAsync(ct, runOptions);
            // Summary values may be int, long, JsonElement or other objects; GetInt turns each
            // into a count.
            SetStats(
                GetInt(result.Summary, "transferred"),
                GetInt(result.Summary, "deleted"),
                GetInt(result.Summary, "unchanged"),
                GetInt(result.Summary, "errors"));
            TxtLivePhase.Text = result.Success ? "Sync concluido com sucesso" : "Falhou: " + result.Status;
            TxtFooter.Text = result.Success ? "Sync OK" : result.Status;
            if (!result.Success)
            {
                AppendLog("ERROR", result.Status);
                // A failure is treated as a protection block only when the summary holds a boolean
                // true under that key; a declined block ends with just the log entry.
                var blocked = result.Summary.TryGetValue("sync_protection_blocked", out var blockedObj)
                    && blockedObj is bool b && b;
                if (blocked &&
                    MessageBox.Show(
                        this,
                        result.Status + "\n\nForcar este sync (permite apagar no NAS)?",
                        "Fenvanor - proteccao sync",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    // Retries with forced options after confirmation. Busy is cleared first so the
                    // nested run starts; the outer finally still runs after it, harmlessly.
                    SetBusy(false);
                    await RunSyncAsync(new SyncRunOptions(true));
                    return;
                }

                // Other failures get a warning box pointing at the password and the service
                // account.
                if (!blocked)
                {
                    MessageBox.Show(
                        this,
                        "A sincronizacao nao concluiu:\n\n" + result.Status +
                        "\n\nVerifique Ligacao (password FTP) e se o servico LanveDex corre com a mesma conta Windows.",
                        "Fenvanor - sync",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }

            UpdateHeroStatus();
        }
        catch (Exception ex)
        {
            AppendLog("ERROR", ex.Message);
            TxtLivePhase.Text = ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Same guards and password check as RunSyncAsync. The engines are rebuilt from the form
    /// config, so unsaved edits take part in the heartbeat. When the heartbeat triggered a sync,
    /// the stats are reloaded from the state file.
    /// </summary>
    private async void OnHeartbeatClick(object sender, RoutedEventArgs e)
    {
        if (_runtime == null || _busy) return;
        var earlyCfg = BuildConfigFromForm(true);
        if (!FtpPassword.IsDecryptable(earlyCfg))
        {
            if (!await PromptForFtpPasswordIfNeededAsync(showEvenIfCancel: true))
                return;
        }

        SetBusy(true, "Heartbeat...");
        try
        {
            var cfg = BuildConfigFromForm(true);
            _runtime.RefreshEngines(cfg);
            var result = await _runtime.Heartbeat.RunAsync();
            TxtFooter.Text = result.Message ?? "Heartbeat done.";
            AppendLog("INFO", TxtFooter.Text);
            if (result.SyncTriggered)
                LoadLastSyncStats(_runtime.TenantDir);
        }
        catch (Exception ex)
        {
            AppendLog("ERROR", ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void OnRunDiagClick(object sender, RoutedEventArgs e)
    {
        MainTabs.SelectedItem = TabDiag;
        await RunDiagnosticsAsync();
    }

    /// <summary>
    /// There is no catch block, so an exception from the diagnostics propagates out of the async
    /// void caller and is handled by the app's dispatcher exception handler; the finally still
    /// clears busy. Rows whose status is "FAIL" are logged as errors and all others as info.
    /// </summary>
    private async Task RunDiagnosticsAsync()
    {
        if (_runtime == null || _busy) return;
        SetBusy(true, "Diagnosticos...");
        try
        {
            var rows = await AgentDiagnostics.RunFullAsync(BuildConfigFromForm(true), _runtime.Rclone);
            DiagGrid.ItemsSource = rows;
            foreach (var row in rows)
                AppendLog(row.Status == "FAIL" ? "ERROR" : "INFO", $"{row.Test}: {row.Detail}");
            TxtFooter.Text = "Diagnosticos concluidos.";
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void OnDiagClick(object sender, RoutedEventArgs e)
    {
        await RunDiagnosticsAsync();
    }

    /// <summary>
    /// Missing or null keys give 0. An int is returned as is, a long is narrowed by cast, and a
    /// JsonElement is read with GetInt32. Anything else is parsed from its text, e.g. "12" gives 12
    /// while a double 3.5 fails to parse and gives 0.
    /// </summary>
    private static int GetInt(Dictionary<string, object> dict, string key)
    {
        if (!dict.TryGetValue(key, out var v) || v == null) return 0;
        return v switch
        {
            int i => i,
            long l => (int)l,
            System.Text.Json.JsonElement e => e.GetInt32(),
            _ => int.TryParse(v.ToString(), out var p) ? p : 0
        };
    }

    private void OnInstallServiceClick(object sender, RoutedEventArgs e)
    {
        if (_runtime == null) return;
        try
        {
            // Starts the install script; the log line records that it runs under an elevation
            // prompt.
            WindowsServiceHelper.RunInstallScript(_runtime.TenantDir);
            AppendLog("INFO", "Instalar-servico.cmd lancado (UAC).");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Fenvanor", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnRestartServiceClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Stop then start; a failure in either is shown and skips the status refresh.
            WindowsServiceHelper.StopService();
            WindowsServiceHelper.StartService();
            RefreshServiceStatus();
            AppendLog("INFO", "Servico reiniciado.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Fenvanor", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnOpenLogsClick(object sender, RoutedEventArgs e)
    {
        if (_runtime == null) return;
        var logs = FenvanorPaths.LogsDir(_runtime.TenantDir);
        // Created first so the shell always has an existing folder to open.
        Directory.CreateDirectory(logs);
        Process.Start(new ProcessStartInfo { FileName = logs, UseShellExecute = true });
    }

    /// <summary>
    /// Rebuilds every service and scheduling indicator. The agenda text is a dash when the schedule
    /// can't be read. The task line gets one brush when scheduled tasks are active and another
    /// otherwise. The conflict panel, listing the task names, appears only when the detector asks
    /// for it, and its advice depends on whether the service is running. The install button hides
    /// once the service is installed, and banners and hero are refreshed last.
    /// </summary>
    private void RefreshServiceStatus()
    {
        TxtServiceStatus.Text = WindowsServiceStatus.Describe();
        TxtConnSvc.Text = WindowsServiceStatus.DescribeShort();

        AgentScheduleSettings? schedule = null;
        if (_runtime != null)
        {
            try { schedule = AgentScheduleSettings.FromTenant(_runtime.ReloadConfig()); }
            catch { /* ignore */ }
        }
        var agendaText = schedule?.DescribeForUi() ?? "—";
        TxtConnAgenda.Text = "Agenda: " + agendaText;
        TxtAgendaSummary.Text = schedule != null
            ? "Com o serviço a correr: " + agendaText + "."
            : "Defina horários abaixo (File.ini).";

        TxtConnTasks.Text = ScheduleConflictDetector.TaskSchedulerStatusLine();
        TxtConnTasks.Foreground = ScheduleConflictDetector.HasActiveScheduledTasks()
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(252, 211, 77))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184));

        TxtScheduleStatus.Text = TaskScheduleInstaller.DescribeTaskSchedulerOnly();

        if (ScheduleConflictDetector.ShouldShowTaskRemovalPanel())
        {
            PanelTaskConflict.Visibility = Visibility.Visible;
            var taskNames = TaskScheduleInstaller.ListFenvanorTaskNames();
            var svcShort = WindowsServiceStatus.DescribeShort();
            TxtTaskConflictDetail.Text =
                "Detectadas: " + string.Join(", ", taskNames) + ". " +
                (ScheduleConflictDetector.IsServiceRunning()
                    ? "O servico esta a correr — estas tarefas podem duplicar sync e heartbeat. Remova-as."
                    : $"Estado actual: {svcShort}. Se usar o servico, remova as tarefas antes de instalar/reiniciar.");
        }
        else
        {
            PanelTaskConflict.Visibility = Visibility.Collapsed;
        }

        BtnInstallService.Visibility = ScheduleConflictDetector.IsServiceInstalled()
            ? Visibility.Collapsed
            : Visibility.Visible;

        RefreshHeaderBanners();
        UpdateHeroStatus();
    }

    private void ApplyScheduleConflictBanner()
    {
        // Delegates to RefreshHeaderBanners, which already includes the scheduling banner.
        RefreshHeaderBanners();
    }

    /// <summary>
    /// Runs at load and on every timer tick. It uses the form values, so unsaved edits to the NAS
    /// address affect the probe. The cloud counts as up only when ping and verify both succeed, and
    /// any exception marks it down. The service dot is on when the short service description
    /// contains "correr".
    /// </summary>
    private async Task RefreshConnectivityAsync()
    {
        if (_runtime == null) return;
        var cfg = BuildConfigFromForm(false);
        var (okNas, _) = await NasProbe.TryTcpAsync(cfg.NasIp ?? "", cfg.FtpPort, 8000);
        SetDot(DotNas, okNas);
        TxtConnNas.Text = okNas ? "NAS: OK" : "NAS: down";

        var cloud = false;
        if (!string.IsNullOrWhiteSpace(cfg.ApiKey))
        {
            try
            {
                using var mc = new MissionControlClient(MissionControlClient.ResolveApiBase(), cfg.ApiKey);
                cloud = await mc.PingAsync();
                if (cloud) cloud = await mc.VerifyAsync();
            }
            catch
            {
                // cloud down
            }
        }

        SetDot(DotCloud, cloud);
        TxtConnCloud.Text = cloud ? "Cloud: OK" : "Cloud: down";

        var svcShort = WindowsServiceStatus.DescribeShort();
        SetDot(DotSvc, svcShort.Contains("correr", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Each call creates a new brush: one colour for ok, another for not ok.
    /// </summary>
    private static void SetDot(System.Windows.Shapes.Ellipse dot, bool ok)
    {
        dot.Fill = new System.Windows.Media.SolidColorBrush(
            ok
                ? System.Windows.Media.Color.FromRgb(34, 197, 94)
                : System.Windows.Media.Color.FromRgb(239, 68, 68));
    }

    /// <summary>
    /// The only caller that passes offerPrompt true, delayed two seconds after load; timer
    /// refreshes never prompt.
    /// </summary>
    private async Task OfferUpdateAfterStartupDelayAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(2));
        await Dispatcher.InvokeAsync(async () => await RefreshUpdateOfferAsync(true));
    }

    /// <summary>
    /// With no pending release, the badge is cleared and the apply button hidden. Otherwise the
    /// badge, button and log line are refreshed on every check. The prompt, or a silent apply when
    /// SilentTrayAutoApply is set, happens only for the startup call and only once. Any failure is
    /// logged as a warning and leaves the previous state in place.
    /// </summary>
    private async Task RefreshUpdateOfferAsync(bool offerPrompt)
    {
        try
        {
            _pendingRelease = await AgentUpdateCoordinator.FetchPendingUpdateAsync();
            if (_pendingRelease == null)
            {
                TxtUpdateBadge.Text = "";
                BtnApplyUpdate.Visibility = Visibility.Collapsed;
                UpdateHeroStatus();
                return;
            }

            var channel = _pendingRelease.Channel;
            TxtUpdateBadge.Text = $"Nova v{_pendingRelease.Version} · canal {channel}";
            BtnApplyUpdate.Visibility = Visibility.Visible;
            UpdateHeroStatus();
            AppendLog("INFO", $"Actualização disponível: v{_pendingRelease.Version} ({channel}).");

            if (!offerPrompt || _updateOfferShown)
                return;
            _updateOfferShown = true;

            if (AgentUpdateChannels.SilentTrayAutoApply)
            {
                await ApplyPendingUpdateAsync();
                return;
            }

            var result = MessageBox.Show(
                this,
                $"Está disponível Fenvanor Agent v{_pendingRelease.Version} (canal {channel}).\n\n" +
                $"Versão actual: v{AgentVersion.Current}.\n\nActualizar agora? " +
                "O serviço reinicia; esta janela fecha e reabre automaticamente.\n\n" +
                "Vai aparecer um pedido UAC (Administrador) — confirme para concluir.",
                "Actualização Fenvanor",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);
            if (result == MessageBoxResult.Yes)
                await ApplyPendingUpdateAsync();
        }
        catch (Exception ex)
        {
            AppendLog("WARN", "Verificação de actualização: " + ex.Message);
        }
    }

    private async Task ApplyPendingUpdateAsync()
    {
        // Like the other entry points, returns while a sync or other work is running.
        if (_runtime == null || _pendingRelease == null || _busy)
            return;

        // The process id is passed to the update coordinator. On success the pending release is
        // cleared, and an extra notice appears when the message mentions a restart or reopening.
        // The finally re-enables the button and clears busy even after a failure.
        BtnApplyUpdate.IsEnabled = false;
        SetBusy(true, "A actualizar agente…");
        try
        {
            var (ok, msg) = await AgentUpdateCoordinator.ApplyReleaseAsync(
                _pendingRelease,
                _runtime.TenantDir,
                Environment.ProcessId,
                false,
                _runtime.Log);
            TxtFooter.Text = msg;
            AppendLog(ok ? "INFO" : "ERROR", msg);
            if (ok)
            {
                _pendingRelease = null;
                TxtUpdateBadge.Text = "";
                BtnApplyUpdate.Visibility = Visibility.Collapsed;
                UpdateHeroStatus();
                if (msg.Contains("reinicia", StringComparison.OrdinalIgnoreCase) ||
                    msg.Contains("Reabra", StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(this, msg + "\n\nSe a janela não reabrir sozinha, execute LanveDex.Tray.exe outra vez.", "Fenvanor",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }
        finally
        {
            BtnApplyUpdate.IsEnabled = true;
            SetBusy(false);
        }
    }

    private async void OnApplyUpdateClick(object sender, RoutedEventArgs e)
    {
        await ApplyPendingUpdateAsync();
    }

    /// <summary>
    /// Opens the remote browser with the form config and the row's current remote. Only a non-empty
    /// selection is applied, and it is kept in the row until the pairs are saved.
    /// </summary>
    private async void OnPickRemoteClick(object sender, RoutedEventArgs e)
    {
        if (_runtime == null || PairsGrid.SelectedItem is not FolderPairRow row)
        {
            TxtPairHint.Text = "Selecione um par na grelha.";
            return;
        }

        try
        {
            var cfg = BuildConfigFromForm(true);
            var dlg = new RemoteFolderWindow(cfg, _runtime, row.Remote) { Owner = this };
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedPath))
            {
                row.Remote = dlg.SelectedPath;
                PairsGrid.Items.Refresh();
                TxtPairHint.Text = "Remoto: " + row.Remote;
            }
        }
        catch (Exception ex)
        {
            TxtPairHint.Text = ex.Message;
        }
    }

    /// <summary>
    /// Builds the pair straight from the selected row and reports counts as "+transfer ~unchanged
    /// -delete", e.g. "+4 ~120 -1".
    /// </summary>
    private async void OnDryRunClick(object sender, RoutedEventArgs e)
    {
        if (_runtime == null || PairsGrid.SelectedItem is not FolderPairRow row)
        {
            TxtPairHint.Text = "Selecione um par.";
            return;
        }

        try
        {
            var cfg = BuildConfigFromForm(true);
            var pair = new FolderPair { Enabled = row.Enabled, Local = row.Local, Remote = row.Remote };
            var result = await PairDryRunTest.RunAsync(cfg, pair, _runtime.Rclone);
            TxtPairHint.Text = result.Ok
                ? $"Dry-run OK: +{result.Transfer} ~{result.Unchanged} -{result.Delete}"
                : "Falha: " + result.Errors;
        }
        catch (Exception ex)
        {
            TxtPairHint.Text = ex.Message;
        }
    }

    /// <summary>
    /// Sends the form's offsite values, not those in offsite.ini, as a JSON element to the compare
    /// engine. When the password box is empty, the stored offsite password is decrypted through
    /// FtpPassword, and a failed decrypt becomes an empty string. With an API key set, the report
    /// is also posted, under "unknown" when the client name is null.
    /// </summary>
    private async void OnOffsiteCompareClick(object sender, RoutedEventArgs e)
    {
        if (_runtime == null) return;
        try
        {
            var offsite = OffsiteConfigStore.Load(_runtime.TenantDir);
            var pass = OffPass.Password;
            if (string.IsNullOrEmpty(pass) && !string.IsNullOrWhiteSpace(offsite.PasswordProtected))
                pass = FtpPassword.TryGetPlain(new TenantConfig { TenantDir = _runtime.TenantDir, PasswordProtected = offsite.PasswordProtected }).Plain ?? "";

            // The protocol is lowercased; a port that fails to parse becomes 873 for "rsync" and
            // 22 for anything else.
            var proto = OffProto.Text.Trim().ToLowerInvariant();
            var port = int.TryParse(OffPort.Text, out var p) ? p : (proto == "rsync" ? 873 : 22);

            var body = new Dictionary<string, object?>
            {
                ["onsite_root"] = OffOnsiteRoot.Text.Trim(),
                ["path"] = OffPath.Text.Trim(),
                ["host"] = OffHost.Text.Trim(),
                ["user"] = OffUser.Text.Trim(),
                ["password"] = pass,
                ["port"] = port,
                ["protocol"] = proto
            };

            var cfg = BuildConfigFromForm(true);
            // Round-tripped through serialization because CompareAsync takes a JsonElement.
            using var doc = System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(body));
            var report = await new OffsiteCompareEngine(cfg, _runtime.Log, _runtime.Rclone)
                .CompareAsync(doc.RootElement);

            TxtOffsiteResult.Text = report.TryGetValue("message", out var msg) ? msg?.ToString() : "Concluido";

            if (!string.IsNullOrWhiteSpace(cfg.ApiKey))
            {
                using var mc = new MissionControlClient(MissionControlClient.ResolveApiBase(), cfg.ApiKey);
                await mc.PostInventoryUpdateAsync(cfg.EmpName ?? "unknown", report);
            }
        }
        catch (Exception ex)
        {
            TxtOffsiteResult.Text = ex.Message;
        }
    }

    /// <summary>
    /// HeartbeatHours must parse as 1 to 24 inclusive, so "0", "25" or "abc" are rejected. SyncAt
    /// must not be blank, and Parse validates it before anything is written; if Parse throws, the
    /// save is skipped and the message is shown. After saving, the engines, form and status are
    /// refreshed, and the hint says the service needs a restart.
    /// </summary>
    private void OnSaveScheduleClick(object sender, RoutedEventArgs e)
    {
        if (_runtime == null) return;
        try
        {
            if (!int.TryParse(CfgHeartbeatHours.Text.Trim(), out var hours) || hours < 1 || hours > 24)
            {
                TxtScheduleSaveHint.Text = "HeartbeatHours: use 1 a 24.";
                return;
            }

            var syncAt = CfgSyncAt.Text.Trim();
            if (string.IsNullOrWhiteSpace(syncAt))
            {
                TxtScheduleSaveHint.Text = "SyncAt em falta (ex: 23:59).";
                return;
            }

            AgentScheduleSettings.Parse(hours, syncAt);
            IniConfigStore.SaveSchedule(_runtime.TenantDir, hours, syncAt);
            _runtime.RefreshEngines(_runtime.ReloadConfig());
            ReloadUiFromDisk();
            RefreshServiceStatus();

            TxtScheduleSaveHint.Text =
                "Guardado — " + AgentScheduleSettings.FromTenant(_runtime.ReloadConfig()).DescribeForUi() +
                ". Reinicie o servico para aplicar.";
            AppendLog("INFO", TxtScheduleSaveHint.Text);
        }
        catch (Exception ex)
        {
            TxtScheduleSaveHint.Text = ex.Message;
        }
    }

    /// <summary>
    /// Prefers the service executable in the tenant folder and falls back to
    /// FenvanorPaths.ServiceExePath when it is absent; status refreshes only when the dialog
    /// reports success.
    /// </summary>
    private void OnInstallTasksClick(object sender, RoutedEventArgs e)
    {
        if (_runtime == null) return;
        var exe = Path.Combine(_runtime.TenantDir, "LanveDex.Service.exe");
        if (!File.Exists(exe))
            exe = FenvanorPaths.ServiceExePath();

        var dlg = new ScheduleInstallWindow(exe, _runtime.TenantDir) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            RefreshServiceStatus();
            AppendLog("INFO", "Task Scheduler instalado.");
        }
    }

    /// <summary>
    /// Shows a notice and stops when no tasks exist. Otherwise it lists the task names in the
    /// confirmation, adding a note when the service is running, and then removes all tasks and
    /// refreshes the status.
    /// </summary>
    private void OnRemoveTasksClick(object sender, RoutedEventArgs e)
    {
        if (!ScheduleConflictDetector.HasActiveScheduledTasks())
        {
            MessageBox.Show(this, "Nao existem tarefas Fenvanor no Task Scheduler.", "Fenvanor",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var names = string.Join(", ", TaskScheduleInstaller.ListFenvanorTaskNames());
        var warning = ScheduleConflictDetector.IsServiceRunning()
            ? $"Remover tarefas: {names}? O servico LanveDex continuara a gerir a agenda."
            : $"Remover tarefas: {names}?";

        if (MessageBox.Show(this, warning, "Remover tasks Fenvanor", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes)
            return;

        TaskScheduleInstaller.RemoveAll();
        RefreshServiceStatus();
        AppendLog("INFO", "Tasks Fenvanor removidas do Task Scheduler.");
        MessageBox.Show(this, "Tarefas removidas.", "Fenvanor", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Stops both timers and cancels running work. It also unsubscribes from the runtime log so
    /// later log lines no longer call into this window.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _connectivityTimer.Stop();
        _updateTimer.Stop();
        _workCts?.Cancel();
        if (_runtime != null)
            _runtime.Log.LineWritten -= OnLogLine;
        base.OnClosed(e);
    }
}
