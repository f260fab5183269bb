/*
 * Modal FTP folder picker that keeps one current remote path and relists its subdirectories
 * through the runtime's rclone tool after every navigation. Listing starts when the window has
 * loaded; Up, Open and Refresh change or keep the path and reload, Create makes the current path
 * on the server, and Select returns that path as SelectedPath with a true dialog result. Listing
 * and creation errors are written to the status line rather than thrown.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using LanveDex.Core.Config;
using LanveDex.Core.Engine;
using LanveDex.Core.Pairs;

namespace LanveDex.Tray;

public partial class RemoteFolderWindow : Window
{
    private readonly TenantConfig _config;
    private readonly AgentRuntime _runtime;
    /// <summary>
    /// Normalised by RemotePathHelper before use; Select returns it as it stands, even when its
    /// last listing failed.
    /// </summary>
    private string _browsePath;

    public string? SelectedPath { get; private set; }

    public RemoteFolderWindow(TenantConfig config, AgentRuntime runtime, string? initialPath)
    {
        InitializeComponent();
        _config = config;
        _runtime = runtime;
        _browsePath = RemotePathHelper.FormatRemotePath(initialPath);

        Loaded += async (_, _) => await LoadDirsAsync();
    }

    private async Task LoadDirsAsync()
    {
        TxtPath.Text = _browsePath;
        DirList.Items.Clear();
        TxtStatus.Text = "A carregar...";
        try
        {
            var dirs = await FtpRemoteBrowser.ListDirectoriesAsync(_config, _runtime.Rclone, _browsePath);
            foreach (var d in dirs)
                DirList.Items.Add(d);
            TxtStatus.Text = dirs.Count > 0 ? $"{dirs.Count} pasta(s) - duplo clique ou Abrir para entrar" : "Sem subpastas - Selecionar usa esta pasta";
        }
        catch (Exception ex)
        {
            // Messages over 240 characters keep only the first 240, followed by "...".
            TxtStatus.Text = ex.Message.Length > 240 ? ex.Message[..240] + "..." : ex.Message;
        }
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e) => await LoadDirsAsync();

    private async void OnUpClick(object sender, RoutedEventArgs e)
    {
        _browsePath = RemotePathHelper.GetParent(_browsePath);
        await LoadDirsAsync();
    }

    private async void OnOpenClick(object sender, RoutedEventArgs e)
    {
        if (DirList.SelectedItem is not string name)
            return;
        _browsePath = RemotePathHelper.JoinRemote(_browsePath, name);
        await LoadDirsAsync();
    }

    private async void OnCreateRemoteClick(object sender, RoutedEventArgs e)
    {
        TxtStatus.Text = "A criar pasta...";
        try
        {
            // Creates the current browse path itself, not a child of it; the list is reloaded only
            // when this succeeds.
            await FtpRemoteBrowser.CreateDirectoryAsync(_config, _runtime.Rclone, _browsePath);
            TxtStatus.Text = "Pasta criada ou ja existia.";
            await LoadDirsAsync();
        }
        catch (Exception ex)
        {
            TxtStatus.Text = ex.Message;
        }
    }

    private void OnSelectClick(object sender, RoutedEventArgs e)
    {
        SelectedPath = _browsePath;
        DialogResult = true;
        Close();
    }
}
