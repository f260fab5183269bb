/*
 * Sets a window's icon from the brand icon and finds and copies a fixed list of payload files into
 * a destination folder. ResolvePayloadDirectory prefers a "payload" subfolder of the app's base
 * directory, falls back to the base directory itself, and returns null if neither qualifies;
 * CopyTo takes the folder it returns.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using LanveDex.Core.Branding;

namespace LanveDex.Setup;

public partial class App : Application
{
}

internal static class BrandUi
{
    public static void ApplyWindowIcon(Window window)
    {
        using System.Drawing.Icon? icon = AppBrandIcon.TryLoadApplicationIcon();
        if (icon is null)
            return;
        using var ms = new MemoryStream();
        icon.Save(ms);
        // Rewinds after Save so BitmapFrame reads from the start; OnLoad decodes now, letting the
        // stream be disposed on return.
        ms.Position = 0;
        window.Icon = BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
    }
}

internal static class PayloadHelper
{
    private static readonly string[] Names =
    {
        "LanveDex.Service.exe",
        "LanveDex.Tray.exe",
        "Instalar-servico.cmd",
        "LEIA-ME.txt"
    };

    public static string? ResolvePayloadDirectory()
    {
        var baseDir = AppContext.BaseDirectory;
        var onPayload = Path.Combine(baseDir, "payload");
        // Only the first name decides whether a folder qualifies; the other files are checked
        // during the copy.
        if (Directory.Exists(onPayload) && File.Exists(Path.Combine(onPayload, Names[0])))
            return onPayload;
        if (File.Exists(Path.Combine(baseDir, Names[0])))
            return baseDir;
        return null;
    }

    public static void CopyTo(string payloadDir, string destinationDir)
    {
        Directory.CreateDirectory(destinationDir);
        foreach (var name in Names)
        {
            var source = Path.Combine(payloadDir, name);
            // Files already copied stay in place when a later one is missing.
            if (!File.Exists(source))
                throw new FileNotFoundException("Payload em falta", source);
            File.Copy(source, Path.Combine(destinationDir, name), overwrite: true);
        }
    }
}
