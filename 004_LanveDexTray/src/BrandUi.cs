/*
 * Copies the branding icon onto a WPF window: saved into a memory stream, decoded with OnLoad
 * caching, so icon and stream can be disposed immediately.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using LanveDex.Core.Branding;

namespace LanveDex.Tray;

internal static class BrandUi
{
    public static void ApplyWindowIcon(Window window)
    {
        var icon = AppBrandIcon.TryLoadApplicationIcon();
        if (icon is null)
            return;

        using (icon)
        {
            using var stream = new MemoryStream();
            icon.Save(stream);
            stream.Position = 0;
            window.Icon = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        }
    }
}
