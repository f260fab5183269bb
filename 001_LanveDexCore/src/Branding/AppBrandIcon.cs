namespace LanveDex.Core.Branding;

/// <summary>
/// Ícone da aplicação para tray e notificações.
/// </summary>
public static class AppBrandIcon
{
    /// <summary>Ícone a usar no NotifyIcon; recorre ao genérico do Windows se não houver outro.</summary>
    public static System.Drawing.Icon LoadNotifyIcon() =>
        TryLoadApplicationIcon() ?? System.Drawing.SystemIcons.Application;

    /// <summary>Ícone associado ao executável do processo.</summary>
    public static System.Drawing.Icon? TryLoadApplicationIcon()
    {
        try
        {
            var exePath = Environment.ProcessPath;
            // ProcessPath can be null; the assembly location is the fallback, and it is empty for
            // single-file apps.
            if (string.IsNullOrEmpty(exePath))
                exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            if (string.IsNullOrEmpty(exePath))
                return null;

            // Any extraction failure returns null, leaving LoadNotifyIcon to use the generic
            // system icon.
            return System.Drawing.Icon.ExtractAssociatedIcon(exePath);
        }
        catch
        {
            return null;
        }
    }
}
