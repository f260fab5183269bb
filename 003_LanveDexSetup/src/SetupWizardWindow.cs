/*
 * Runs a nine-page installer wizard that collects the settings for the backup agent and then
 * installs it. The constructor builds the ordered page table, and ShowStep switches pages, titles
 * and buttons based on the shared _step index. The Next button validates the current page through
 * ValidateCurrentStep, and on the provisioning page it can fetch an API key before moving on. When
 * the folder holds a File.ini, TryImportExistingConfig fills the fields from it. OnInstallClick
 * then copies the payload, writes the configuration, installs and starts the service, tests the
 * NAS, and shows the final page.
 */
namespace LanveDex.Setup
{
    using LanveDex.Core;
    using LanveDex.Core.Api;
    using LanveDex.Core.Branding;
    using LanveDex.Core.Config;
    using LanveDex.Core.Connectivity;
    using LanveDex.Core.Logging;
    using LanveDex.Core.Rclone;
    using LanveDex.Core.Scheduling;
    using LanveDex.Core.Security;
    using System;
    using System.Linq;
    using System.IO;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Forms;

    public partial class SetupWizardWindow : Window
    {
        /// <summary>
        /// Source folder of the agent files that OnInstallClick copies into the install folder.
        /// When it is null, the constructor closes the window.
        /// </summary>
        private readonly string _payloadDir;
        /// <summary>
        /// Index into _steps of the page on screen. ShowStep writes it, and ValidateCurrentStep and
        /// OnNextClick choose their case by its number.
        /// </summary>
        private int _step;
        /// <summary>
        /// Ordered pages. Position 0 is the welcome page, the second-to-last position is the
        /// summary page and the last is the done page, and ShowStep derives the button layout from
        /// these positions.
        /// </summary>
        private readonly (string Title, UIElement Page)[] _steps;
        /// <summary>
        /// Key sent with the install. It is set by import, by the have-key branch of step 3
        /// validation, by provisioning, and again at install time.
        /// </summary>
        private string _apiKey = "";

        public SetupWizardWindow()
        {
            InitializeComponent();
            BrandUi.ApplyWindowIcon(this);
            // A missing payload ends the wizard at once: the message is shown, the window closes,
            // and the constructor returns without setting defaults or building the page table.
            _payloadDir = PayloadHelper.ResolvePayloadDirectory();
            if (_payloadDir == null)
            {
                System.Windows.MessageBox.Show(
                    this,
                    "Payload do agente em falta neste instalador.",
                    "Fenvanor",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
                Close();
                return;
            }

            // The default folder is set before the import, so a File.ini already in that folder
            // fills the fields on first open.
            TxtInstallDir.Text = @"C:\Bats";
            TxtEmp.Text = "";
            TryImportExistingConfig();

            _steps = new[]
            {
                ("Bem-vindo", (UIElement)PageWelcome),
                ("Pasta", PageFolder),
                ("Ligacao NAS", PageConnection),
                ("Mission Control", PageMc),
                ("Pastas de backup", PageFolders),
                ("Horarios", PageSchedule),
                ("Offsite (opcional)", PageOffsite),
                ("Confirmar", PageSummary),
                ("Concluido", PageDone)
            };

            ShowStep(0);
        }

        /// <summary>
        /// Makes exactly one page visible and lays out the buttons by position. With nine pages,
        /// last is 8, so index 3 shows "Passo 4 de 8 — Mission Control" and page 8 shows only its
        /// title.
        /// </summary>
        private void ShowStep(int index)
        {
            _step = index;
            TxtError.Text = "";
            for (var p = 0; p < _steps.Length; p++)
            {
                _steps[p].Page.Visibility = p == index ? Visibility.Visible : Visibility.Collapsed;
            }

            var last = _steps.Length - 1;
            TxtStepTitle.Text = index >= last
                ? _steps[index].Title
                : $"Passo {index + 1} de {last} — {_steps[index].Title}";
            // Back works on pages 1 to 7 only. Next shows on pages 0 to 6, Install shows only on
            // the summary page (7), and Finish shows only on the done page (8).
            BtnBack.IsEnabled = index > 0 && index < last;
            BtnNext.Visibility = index < last - 1 ? Visibility.Visible : Visibility.Collapsed;
            BtnInstall.Visibility = index == last - 1 ? Visibility.Visible : Visibility.Collapsed;
            BtnFinish.Visibility = index == last ? Visibility.Visible : Visibility.Collapsed;
            // The summary is rebuilt on every visit to the summary page, so it reflects any edits
            // made after going back.
            if (index == last - 1)
            {
                BuildSummary();
            }

            // A blank onsite root on the offsite page is seeded from the remote path of the backup
            // pair. A value the user typed is kept.
            if (_steps[index].Page == PageOffsite && string.IsNullOrWhiteSpace(TxtOffOnsiteRoot.Text))
            {
                TxtOffOnsiteRoot.Text = TxtRemote.Text.Trim();
            }
        }

        private void OnOffsiteSkipChanged(object sender, RoutedEventArgs e)
        {
            if (PanelOffsiteFields != null)
            {
                // The null check lets this handler run while the window is still loading, before
                // the panel field is set. Ticking skip disables every offsite field.
                PanelOffsiteFields.IsEnabled = ChkSkipOffsite.IsChecked != true;
            }
        }

        private void OnBrowseFolderClick(object sender, RoutedEventArgs e)
        {
            using (var dlg = new FolderBrowserDialog())
            {
                // The dialog opens at the current folder. A chosen folder is imported at once, so
                // an existing configuration shows without leaving the page.
                dlg.SelectedPath = TxtInstallDir.Text.Trim();
                dlg.Description = @"Pasta Fenvanor (ex: C:\Bats)";
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    TxtInstallDir.Text = dlg.SelectedPath;
                    TryImportExistingConfig();
                }
            }
        }

        private void OnInstallDirLostFocus(object sender, RoutedEventArgs e)
        {
            TryImportExistingConfig();
        }

        /// <summary>
        /// Fills the wizard from File.ini in the chosen folder. It returns silently when the folder
        /// is blank, when Path.GetFullPath throws on it, or when it has no File.ini. Fields with no
        /// matching value in the file keep what they held. It also runs when step 1 is validated,
        /// so going back and forward again replaces edits on later pages with the file's values.
        /// </summary>
        private void TryImportExistingConfig()
        {
            TxtFolderHint.Text = "";
            var dir = TxtInstallDir.Text.Trim();
            if (string.IsNullOrWhiteSpace(dir))
            {
                return;
            }

            string full;
            try
            {
                full = Path.GetFullPath(dir);
            }
            catch
            {
                return;
            }

            if (!File.Exists(Path.Combine(full, "File.ini")))
            {
                return;
            }

            try
            {
                var cfg = IniConfigLoader.Load(full);
                TxtEmp.Text = cfg.EmpName ?? "";
                TxtNas.Text = cfg.NasIp ?? "";
                TxtFtpUser.Text = cfg.Username ?? "";
                TxtFtpPort.Text = cfg.FtpPort.ToString();
                var (plainPass, decrypted, _) = FtpPassword.TryGetPlain(cfg);
                // The FTP password field is filled only when the stored password decrypts to a
                // non-empty value. Otherwise it is cleared, and step 2 validation then relies on
                // ExistingFtpPasswordUsable.
                TxtFtpPass.Password = decrypted && !string.IsNullOrEmpty(plainPass) ? plainPass : "";

                if (!string.IsNullOrWhiteSpace(cfg.ApiKey))
                {
                    TxtApiKey.Text = cfg.ApiKey.Trim();
                    // A stored key selects the have-key option. Step 3 then asks for no admin
                    // password and does no provisioning.
                    RbHaveKey.IsChecked = true;
                    _apiKey = cfg.ApiKey.Trim();
                }

                var schedule = AgentScheduleSettings.FromTenant(cfg);
                TxtHbHours.Text = schedule.HeartbeatHours.ToString();
                TxtSyncAt.Text = schedule.SyncAtDisplay;

                // Only one backup pair is shown: the first enabled pair, or the first pair when
                // none is enabled. No pairs leaves the local and remote fields as they were.
                var pair = cfg.Pairs.FirstOrDefault(p => p.Enabled) ?? cfg.Pairs.FirstOrDefault();
                if (pair != null)
                {
                    TxtLocal.Text = pair.Local;
                    TxtRemote.Text = pair.Remote;
                }

                var off = OffsiteConfigStore.Load(full);
                // Offsite settings are imported only when a host is stored. The skip box is then
                // unticked, port 0 or less becomes 22, and a blank protocol becomes sftp.
                if (!string.IsNullOrWhiteSpace(off.Host))
                {
                    ChkSkipOffsite.IsChecked = false;
                    if (PanelOffsiteFields != null)
                    {
                        PanelOffsiteFields.IsEnabled = true;
                    }

                    TxtOffOnsiteRoot.Text = off.OnsiteRoot;
                    TxtOffPath.Text = off.Path;
                    TxtOffHost.Text = off.Host;
                    TxtOffUser.Text = off.User;
                    TxtOffPort.Text = (off.Port > 0 ? off.Port : 22).ToString();
                    TxtOffProto.Text = string.IsNullOrWhiteSpace(off.Protocol) ? "sftp" : off.Protocol;
                    var offPass = off.PlainPassword;
                    if (!string.IsNullOrEmpty(offPass))
                    {
                        // An empty stored offsite password leaves the password box as it was.
                        TxtOffPass.Password = offPass;
                    }
                }

                var note = "File.ini encontrado — campos preenchidos com a configuracao existente.";
                if (cfg.Pairs.Count > 1)
                {
                    note += " (primeiro par de pastas de folders.ini)";
                }

                // The re-entry hint appears only when a protected password exists but did not
                // decrypt. The import itself still succeeds.
                if (!decrypted && !string.IsNullOrWhiteSpace(cfg.PasswordProtected))
                {
                    note += " Reintroduza a password FTP se nao desencriptar neste PC.";
                }

                TxtFolderHint.Text = note;
            }
            catch (Exception ex)
            {
                // A load failure is reported in the folder hint rather than the error line, so the
                // user can still move past the folder page.
                TxtFolderHint.Text = "File.ini encontrado mas leitura falhou: " + ex.Message;
            }
        }

        /// <summary>
        /// Decides whether a blank FTP password box may reuse the stored one. It returns false when
        /// there is no File.ini or when loading throws.
        /// </summary>
        private static bool ExistingFtpPasswordUsable(string tenantDir)
        {
            var ini = Path.Combine(tenantDir, "File.ini");
            if (!File.Exists(ini))
            {
                return false;
            }

            try
            {
                var cfg = IniConfigLoader.Load(tenantDir);
                return FtpPassword.IsDecryptable(cfg);
            }
            catch
            {
                return false;
            }
        }

        private void OnBrowseLocalClick(object sender, RoutedEventArgs e)
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Pasta local de backups";
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The chosen path ends in exactly one backslash: "D:\Data" becomes "D:\Data\",
                    // and "D:\" stays "D:\".
                    TxtLocal.Text = dlg.SelectedPath.TrimEnd('\\') + "\\";
                }
            }
        }

        private async void OnNextClick(object sender, RoutedEventArgs e)
        {
            TxtError.Text = "";
            // A failed check leaves the page unchanged and shows the message from
            // ValidateCurrentStep.
            if (!ValidateCurrentStep(out var err))
            {
                TxtError.Text = err;
                return;
            }

            // Provisioning runs only when leaving page 3 with the provision option chosen. Next is
            // disabled during the await so a second click cannot start another request.
            if (_step == 3 && RbProvision.IsChecked == true)
            {
                BtnNext.IsEnabled = false;
                try
                {
                    var result = await MissionControlClient.ProvisionAgentAsync(
                        TxtEmp.Text.Trim(),
                        TxtAdminPass.Password,
                        TxtInstallDir.Text.Trim());
                    _apiKey = result.ApiKey;
                    TxtApiKey.Text = _apiKey;
                    // Switching to the have-key option means that going back to page 3 and
                    // pressing Next again reuses this key instead of provisioning again.
                    RbHaveKey.IsChecked = true;
                }
                catch (Exception ex)
                {
                    // On failure the wizard stays on page 3 and the finally block enables Next
                    // again.
                    TxtError.Text = ex.Message;
                    BtnNext.IsEnabled = true;
                    return;
                }
                finally
                {
                    BtnNext.IsEnabled = true;
                }
            }

            ShowStep(_step + 1);
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            // Back is enabled only on pages 1 to 7, so the index never drops below 0.
            ShowStep(_step - 1);
        }

        /// <summary>
        /// Checks only the page at _step and fills error with the first failure. Pages 0, 7 and 8
        /// have no case and always pass.
        /// </summary>
        private bool ValidateCurrentStep(out string error)
        {
            error = "";
            switch (_step)
            {
                case 1:
                    if (string.IsNullOrWhiteSpace(TxtInstallDir.Text))
                    {
                        error = "Indique a pasta de instalacao.";
                        return false;
                    }

                    // A valid folder is imported again here, covering a folder that was typed in
                    // and never lost focus.
                    TryImportExistingConfig();
                    break;
                case 2:
                    if (string.IsNullOrWhiteSpace(TxtEmp.Text))
                    {
                        error = "Indique o ID cliente.";
                        return false;
                    }

                    if (string.IsNullOrWhiteSpace(TxtNas.Text))
                    {
                        error = "Indique o NAS FTP.";
                        return false;
                    }

                    if (string.IsNullOrWhiteSpace(TxtFtpUser.Text))
                    {
                        error = "Indique o utilizador FTP.";
                        return false;
                    }

                    // An empty password is accepted when the existing File.ini in the install
                    // folder holds one that decrypts on this PC; a folder that is not a valid path
                    // holds none.
                    if (string.IsNullOrEmpty(TxtFtpPass.Password)
                        && !ExistingFtpPasswordUsable(TxtInstallDir.Text.Trim()))
                    {
                        error = "Indique a password FTP.";
                        return false;
                    }

                    // The port must parse and lie in 1..65535. "0", "70000" and "21a" all fail.
                    if (!int.TryParse(TxtFtpPort.Text.Trim(), out var port) || port < 1 || port > 65535)
                    {
                        error = "Porta FTP invalida.";
                        return false;
                    }

                    break;
                case 3:
                    if (RbHaveKey.IsChecked == true)
                    {
                        if (string.IsNullOrWhiteSpace(TxtApiKey.Text))
                        {
                            error = "API key em falta.";
                            return false;
                        }

                        // The have-key branch stores the typed key, trimmed. The provision branch
                        // only needs a non-empty admin password, and OnNextClick uses it
                        // afterwards.
                        _apiKey = TxtApiKey.Text.Trim();
                    }
                    else if (string.IsNullOrEmpty(TxtAdminPass.Password))
                    {
                        error = "Password de administrador Mission Control em falta.";
                        return false;
                    }

                    break;
                case 4:
                    if (string.IsNullOrWhiteSpace(TxtLocal.Text))
                    {
                        error = "Pasta local em falta.";
                        return false;
                    }

                    if (string.IsNullOrWhiteSpace(TxtRemote.Text))
                    {
                        error = "Pasta remota em falta.";
                        return false;
                    }

                    break;
                case 5:
                    // Heartbeat hours must be 1 to 24. SyncAt is accepted only if
                    // AgentScheduleSettings.Parse does not throw.
                    if (!int.TryParse(TxtHbHours.Text.Trim(), out var hb) || hb < 1 || hb > 24)
                    {
                        error = "HeartbeatHours: use 1 a 24.";
                        return false;
                    }

                    try
                    {
                        AgentScheduleSettings.Parse(hb, TxtSyncAt.Text.Trim());
                    }
                    catch
                    {
                        error = "SyncAt invalido (ex: 23:59).";
                        return false;
                    }

                    break;
                case 6:
                    // Offsite checks apply only when skip is unticked and at least one offsite
                    // field holds a value. Leaving the section blank therefore counts as skipping
                    // it.
                    if (ChkSkipOffsite.IsChecked != true && OffsiteFieldsHaveAnyValue())
                    {
                        if (string.IsNullOrWhiteSpace(TxtOffHost.Text))
                        {
                            error = "Host offsite em falta (ou marque Saltar offsite).";
                            return false;
                        }

                        if (string.IsNullOrWhiteSpace(TxtOffPath.Text))
                        {
                            error = "Raiz offsite em falta.";
                            return false;
                        }

                        if (!int.TryParse(TxtOffPort.Text.Trim(), out var op) || op < 1 || op > 65535)
                        {
                            error = "Porta offsite invalida.";
                            return false;
                        }
                    }

                    break;
            }

            return true;
        }

        /// <summary>
        /// Port and protocol are left out, so default or imported values in those two fields do not
        /// count as offsite input.
        /// </summary>
        private bool OffsiteFieldsHaveAnyValue()
        {
            return !string.IsNullOrWhiteSpace(TxtOffHost.Text)
                   || !string.IsNullOrWhiteSpace(TxtOffPath.Text)
                   || !string.IsNullOrWhiteSpace(TxtOffUser.Text)
                   || !string.IsNullOrWhiteSpace(TxtOffOnsiteRoot.Text)
                   || !string.IsNullOrEmpty(TxtOffPass.Password);
        }

        /// <summary>
        /// Same rule as the step 6 check, plus a required host. The summary and the install both
        /// use it, so the summary line matches what is saved.
        /// </summary>
        private bool ShouldWriteOffsiteIni()
        {
            return ChkSkipOffsite.IsChecked != true
                   && OffsiteFieldsHaveAnyValue()
                   && !string.IsNullOrWhiteSpace(TxtOffHost.Text);
        }

        private void BuildSummary()
        {
            var dir = TxtInstallDir.Text.Trim();
            // "registada" means _apiKey is set. Otherwise the text box decides between "(em
            // falta)" for a blank box and "definida" for a filled one.
            var keyState = string.IsNullOrEmpty(_apiKey)
                ? string.IsNullOrWhiteSpace(TxtApiKey.Text) ? "(em falta)" : "definida"
                : "registada";
            var offsiteLine = ShouldWriteOffsiteIni()
                ? $"Offsite: {TxtOffUser.Text.Trim()}@{TxtOffHost.Text.Trim()}:{TxtOffPort.Text.Trim()} ({TxtOffProto.Text.Trim()})\n"
                : "Offsite: (nao configurado)\n";
            TxtSummary.Text =
                $"Pasta: {dir}\n" +
                $"Cliente: {TxtEmp.Text.Trim()}\n" +
                $"NAS: {TxtFtpUser.Text.Trim()}@{TxtNas.Text.Trim()}:{TxtFtpPort.Text.Trim()}\n" +
                $"Mission Control: API key {keyState}\n" +
                $"Par: {TxtLocal.Text.Trim()} -> {TxtRemote.Text.Trim()}\n" +
                $"Agenda: heartbeat {TxtHbHours.Text.Trim()}h, sync {TxtSyncAt.Text.Trim()}\n" +
                offsiteLine +
                "\nInstalar servico Windows LanveDex e testar NAS FTP.";
        }

        private async void OnInstallClick(object sender, RoutedEventArgs e)
        {
            TxtError.Text = "";
            // Both buttons stay disabled for the whole install and are enabled again only if a
            // step throws.
            BtnInstall.IsEnabled = false;
            BtnBack.IsEnabled = false;

            try
            {
                if (RbHaveKey.IsChecked == true)
                {
                    _apiKey = TxtApiKey.Text.Trim();
                }

                // GetFullPath turns a relative folder into an absolute one. The same absolute path
                // is used for every step that follows.
                var dir = Path.GetFullPath(TxtInstallDir.Text.Trim());

                // The service is stopped before the payload is copied into the install folder, and
                // the copy finishes before any configuration is written there.
                WindowsServiceInstaller.StopForFileUpdate();
                PayloadHelper.CopyTo(_payloadDir, dir);

                // These fallbacks apply only if the fields no longer parse. Validation has already
                // required a port in 1..65535 and hours in 1..24.
                var port = int.TryParse(TxtFtpPort.Text.Trim(), out var p) ? p : 21;
                var hb = int.TryParse(TxtHbHours.Text.Trim(), out var h) ? h : 1;
                var passForIni = TxtFtpPass.Password;
                // A blank password box reuses the password decrypted from File.ini in the install
                // folder. If that returns null, an empty string is written.
                if (string.IsNullOrEmpty(passForIni) && ExistingFtpPasswordUsable(dir))
                {
                    passForIni = FtpPassword.GetPlain(IniConfigLoader.Load(dir)) ?? "";
                }

                var options = new SiteBootstrapOptions
                {
                    TenantDir = dir,
                    EmpName = TxtEmp.Text.Trim(),
                    NasIp = TxtNas.Text.Trim(),
                    Username = TxtFtpUser.Text.Trim(),
                    FtpPasswordPlain = passForIni,
                    ApiKey = _apiKey,
                    FtpPort = port,
                    LocalPath = TxtLocal.Text.Trim(),
                    RemotePath = TxtRemote.Text.Trim(),
                    HeartbeatHours = hb,
                    SyncAt = TxtSyncAt.Text.Trim()
                };

                SiteBootstrap.CreateOrUpdate(options);

                // The offsite file is written only under the same rule the summary used. An
                // unparsable port becomes 22, a blank onsite root falls back to the remote path,
                // and a blank password is passed as null.
                if (ShouldWriteOffsiteIni())
                {
                    if (!int.TryParse(TxtOffPort.Text.Trim(), out var offPort))
                    {
                        offPort = 22;
                    }

                    var onsiteRoot = string.IsNullOrWhiteSpace(TxtOffOnsiteRoot.Text)
                        ? TxtRemote.Text.Trim()
                        : TxtOffOnsiteRoot.Text.Trim();

                    OffsiteConfigStore.Save(dir, new OffsiteSettings
                    {
                        OnsiteRoot = onsiteRoot,
                        Path = TxtOffPath.Text.Trim(),
                        Host = TxtOffHost.Text.Trim(),
                        User = TxtOffUser.Text.Trim(),
                        Port = offPort,
                        Protocol = string.IsNullOrWhiteSpace(TxtOffProto.Text) ? "sftp" : TxtOffProto.Text.Trim()
                    }, string.IsNullOrEmpty(TxtOffPass.Password) ? null : TxtOffPass.Password);
                }
                // rclone is ensured before the service starts, so the two never download it at once.
                await RcloneInstaller.EnsureAsync(dir, new FileAgentLogger(dir));
                WindowsServiceInstaller.Install(Path.Combine(dir, "LanveDex.Service.exe"));

                // The configuration is read back from disk after bootstrap, so the NAS test uses
                // the values as written, not the form fields.
                var cfg = IniConfigLoader.Load(dir);
                var log = new FileAgentLogger(dir);
                var runner = new RcloneRunner(dir, log);
                var (ok, msg) = await NasConnectivity.TestAsync(cfg, runner);

                // A failed NAS test does not throw. The service stays installed, the wizard still
                // moves to the done page, and the message tells the user where to correct the
                // connection.
                TxtDone.Text = ok
                    ? $"Servico instalado e a correr.\n{msg}\n\nLogs: {FenvanorPaths.LogsDir(dir)}\n\n" +
                      "Use o atalho «Fenvanor Backups» no Ambiente de Trabalho para abrir o painel (bandeja junto ao relogio)."
                    : "Servico instalado, mas teste NAS falhou:\n" + msg + "\n\nCorrija em LanveDex.Tray.exe (Ligacao).";

                FenvanorShortcuts.CreateDesktopShortcut(dir);
                if (ChkLaunchTray.IsChecked == true)
                {
                    // The startup shortcut is tied to the same checkbox that launches the tray on
                    // Finish.
                    FenvanorShortcuts.CreateStartupShortcut(dir);
                }

                ShowStep(_steps.Length - 1);
            }
            catch (Exception ex)
            {
                TxtError.Text = ex.Message;
                BtnInstall.IsEnabled = true;
                BtnBack.IsEnabled = true;
            }
        }

        private void OnFinishClick(object sender, RoutedEventArgs e)
        {
            // With the box unticked, or when the tray executable is missing, Finish only closes
            // the window. Otherwise the folder is registered before the tray starts.
            if (ChkLaunchTray.IsChecked == true)
            {
                var dir = Path.GetFullPath(TxtInstallDir.Text.Trim());
                var tray = FenvanorPaths.TrayExePath(dir);
                if (File.Exists(tray))
                {
                    TenantDirStore.Register(dir);
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = tray,
                        WorkingDirectory = dir,
                        UseShellExecute = true
                    });
                }
            }

            Close();
        }
    }
}
