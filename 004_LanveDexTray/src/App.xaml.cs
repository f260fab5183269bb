/*
 * Starts the tray application. It logs the launch and merges the theme, and in diagnostic mode it
 * shows a report and exits before anything else is created. Otherwise a named mutex allows a
 * single running instance, and global handlers log unhandled exceptions. It then builds the main
 * window and a notify-area icon with a two-item context menu. Explicit shutdown mode and
 * OnMainClosing together turn closing the window into hiding it, so the tray menu's exit item
 * (ExitApp) is how a running session ends: it disposes the icon, releases the mutex and shuts
 * down.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using LanveDex.Core;
using LanveDex.Core.Branding;
using LanveDex.Core.Config;
using LanveDex.Core.Diagnostics;

namespace LanveDex.Tray;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Kept in a field for the whole session so the named mutex stays owned by this process;
    /// ExitApp releases it.
    /// </summary>
    private System.Threading.Mutex? _singleInstanceMutex;
    private NotifyIcon? _tray;
    private MainWindow? _main;

    protected override void OnStartup(StartupEventArgs e)
    {
        TrayBootLog.Write($"OnStartup args=[{string.Join(' ', e.Args)}] user={Environment.UserName} cwd={Environment.CurrentDirectory}");

        // Runs before any window is built, and also in diagnostic mode.
        EnsureThemeLoaded();

        // Diagnostic mode comes before the single-instance check, so it still works while another
        // instance is open; it never creates the mutex, the window or the tray icon.
        if (TryRunDiagMode(e.Args))
        {
            Shutdown();
            return;
        }

        // initiallyOwned is true: when another process already created the mutex, isNew comes back
        // false and this process shows the notice and quits instead.
        _singleInstanceMutex = new System.Threading.Mutex(true, @"LanveDex.Tray.SingleInstance", out var isNew);
        if (!isNew)
        {
            TrayBootLog.Write("Second instance blocked");
            System.Windows.MessageBox.Show(
                "Fenvanor Backups ja esta aberto.\n\n" +
                "Procure o icone na bandeja do sistema (junto ao relogio). " +
                "Se nao vir janela nem icone, abra o Gestor de Tarefas, termine «LanveDex.Tray» e volte a executar.\n\n" +
                TrayBootLog.LogPath,
                "Fenvanor",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // Setting Handled keeps the app running after a UI-thread exception has been logged and
        // shown; exceptions escaping MainWindow's async void handlers are raised on the dispatcher
        // and end up here as well.
        DispatcherUnhandledException += (_, args) =>
        {
            TrayBootLog.Write("DispatcherUnhandledException", args.Exception);
            System.Windows.MessageBox.Show(
                $"{args.Exception.Message}\n\n{TrayBootLog.LogPath}",
                "Fenvanor — erro",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            args.Handled = true;
        };

        // Exceptions on other threads can only be logged here; this handler does not keep the
        // process alive.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
                TrayBootLog.Write("UnhandledException", ex);
        };

        try
        {
            base.OnStartup(e);
            // With OnExplicitShutdown the app keeps running while the main window is hidden in the
            // tray; only a Shutdown call ends it.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            _main = new MainWindow();
            // Subscribed before Show so every close request from the window is turned into a hide.
            _main.Closing += OnMainClosing;
            _main.Show();

            _tray = new NotifyIcon
            {
                Icon = AppBrandIcon.LoadNotifyIcon(),
                Visible = true,
                Text = "Fenvanor Backups"
            };
            _tray.DoubleClick += (_, _) => ShowMain();

            var menu = new ContextMenuStrip();
            menu.Items.Add("Abrir Fenvanor Backups", null, (_, _) => ShowMain());
            menu.Items.Add("Sair", null, (_, _) => ExitApp());
            _tray.ContextMenuStrip = menu;

            TrayBootLog.Write("Main window shown");
        }
        catch (Exception ex)
        {
            // Reached, among other cases, when the MainWindow constructor rethrows an
            // InitializeComponent failure; the failure goes to both logs before the app shuts
            // down.
            TrayBootLog.Write("OnStartup failed", ex);
            TrayCrashLog.Write("OnStartup", ex);
            System.Windows.MessageBox.Show($"{ex.Message}\n\n{TrayBootLog.LogPath}", "Fenvanor — nao foi possivel abrir", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    /// <summary>
    /// Treats the presence of the canvas brush key in application resources as the sign that the
    /// theme is already loaded, so the dictionary is merged at most once. Inserting at index 0
    /// gives it the lowest priority among merged dictionaries, so any later one can override its
    /// keys.
    /// </summary>
    private static void EnsureThemeLoaded()
    {
        if (System.Windows.Application.Current is not { } app)
            return;

        if (app.Resources.Contains("FenvanorCanvasBrush"))
            return;

        var theme = new ResourceDictionary
        {
            Source = new Uri("/LanveDex.Tray;component/FenvanorTheme.xaml", UriKind.Relative)
        };
        app.Resources.MergedDictionaries.Insert(0, theme);
    }

    /// <summary>
    /// Returns false unless some argument equals -Diag or --diag, in any letter case. Each report
    /// line goes both to the message text and to the boot log. The first exception ends the checks
    /// with a FAIL line, and the log path is appended in every case before the report is shown and
    /// true is returned.
    /// </summary>
    private static bool TryRunDiagMode(string[] args)
    {
        if (!args.Any(a =>
                a.Equals("-Diag", StringComparison.OrdinalIgnoreCase)
                || a.Equals("--diag", StringComparison.OrdinalIgnoreCase)))
            return false;

        var sb = new System.Text.StringBuilder();
        void Line(string msg)
        {
            sb.AppendLine(msg);
            TrayBootLog.Write(msg);
        }

        try
        {
            var dir = IniConfigLoader.ResolveTenantDir();
            Line($"TenantDir: {dir}");
            Line($"Service install: {TenantDirStore.TryReadFromServiceInstall() ?? "(none)"}");
            Line($"LANVEDEX_DIR: {Environment.GetEnvironmentVariable("LANVEDEX_DIR") ?? "(unset)"}");

            var config = IniConfigLoader.Load(dir);
            Line($"Cliente: {config.EmpName}");
            Line("File.ini: OK");
            Line($"Tray exe: {Environment.ProcessPath}");

            var exeInTenant = FenvanorPaths.TrayExePath(dir);
            Line($"Tray in tenant: {(File.Exists(exeInTenant) ? "OK" : "MISSING")}");
            if (File.Exists(exeInTenant))
                Line($"Tray size: {new FileInfo(exeInTenant).Length}");
        }
        catch (Exception ex)
        {
            Line($"FAIL: {ex.Message}");
        }

        Line("");
        Line($"Log: {TrayBootLog.LogPath}");

        System.Windows.MessageBox.Show(sb.ToString(), "Fenvanor Diag", MessageBoxButton.OK, MessageBoxImage.Information);
        return true;
    }

    /// <summary>
    /// Does nothing before the window exists; otherwise it un-hides the window, restores it from
    /// minimized and brings it to the front.
    /// </summary>
    private void ShowMain()
    {
        if (_main is null)
            return;

        _main.Show();
        _main.WindowState = WindowState.Normal;
        _main.Activate();
    }

    private void OnMainClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Fechar janela → vai para bandeja (não mata a app)
        e.Cancel = true;
        _main?.Hide();
        // The balloon appears on every close, since closing only ever hides the window.
        _tray?.ShowBalloonTip(2000, "Fenvanor Backups", "A aplicacao continua na bandeja.", ToolTipIcon.Info);
    }

    /// <summary>
    /// The icon is hidden and disposed first so it does not linger in the notify area after exit;
    /// releasing the mutex lets a new instance start.
    /// </summary>
    private void ExitApp()
    {
        _tray!.Visible = false;
        _tray.Dispose();
        _singleInstanceMutex?.ReleaseMutex();
        Shutdown();
    }
}
