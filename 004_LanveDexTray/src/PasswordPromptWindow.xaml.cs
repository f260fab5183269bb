using System;
using System.Windows;
using LanveDex.Core.Config;

namespace LanveDex.Tray;

public partial class PasswordPromptWindow : Window
{
    /// <summary>
    /// Set only after both fields pass validation in OnSaveClick, so a non-null value means the
    /// user confirmed.
    /// </summary>
    public string? SavedPlain { get; private set; }
    public string? SavedUser { get; private set; }

    public PasswordPromptWindow(string? defaultUser)
    {
        InitializeComponent();
        if (!string.IsNullOrWhiteSpace(defaultUser))
            User.Text = defaultUser.Trim();
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        var u = User.Text.Trim();
        var p = Pwd.Password;
        // The user name is trimmed but the password is kept exactly as typed; only an
        // all-whitespace password is refused.
        if (string.IsNullOrWhiteSpace(u))
        {
            MessageBox.Show(this, "Introduza o utilizador FTP (ex: backups).", "Fenvanor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(p))
        {
            MessageBox.Show(this, "Introduza a password FTP.", "Fenvanor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SavedUser = u;
        SavedPlain = p;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Returns false when the dialog is cancelled or an existing File.ini can't be read, leaving
    /// plain as an empty string and nothing saved.
    /// </summary>
    public static bool TryPrompt(Window? owner, string tenantDir, out string? plain)
    {
        plain = "";
        TenantConfig? tenant = null;
        // A missing config only loses the prefilled user and the other connection fields; an
        // existing one that fails to load is not rewritten from empty fields.
        try { tenant = IniConfigLoader.Load(tenantDir); } catch { /* ignore */ }
        if (tenant is null && System.IO.File.Exists(System.IO.Path.Combine(tenantDir, "File.ini")))
            return false;

        var win = new PasswordPromptWindow(tenant?.Username) { Owner = owner };
        if (win.ShowDialog() != true ||
            string.IsNullOrEmpty(win.SavedPlain) ||
            string.IsNullOrEmpty(win.SavedUser))
        {
            return false;
        }

        // Rewrites the whole connection, so fields from the loaded config are carried over;
        // without a config they fall back to empty strings and port 21.
        IniConfigStore.SaveConnection(
            tenantDir,
            tenant?.EmpName ?? "",
            tenant?.NasIp ?? "",
            win.SavedUser,
            win.SavedPlain,
            tenant?.ApiKey,
            tenant?.FtpPort ?? 21);

        plain = win.SavedPlain;
        return true;
    }
}
