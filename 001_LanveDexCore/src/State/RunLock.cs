namespace LanveDex.Core.State;

/// <summary>
/// One run at a time per tenant folder, across the service, the tray and the command line: the
/// holder keeps FenvanorPaths.RunLock open without sharing until it is disposed.
/// </summary>
public static class RunLock
{
    /// <summary>Null while another run, in this or another process, holds the lock.</summary>
    public static IDisposable? TryAcquire(string tenantDir, string owner)
    {
        var stream = TryOpen(tenantDir);
        if (stream is null)
            return null;
        using (var writer = new StreamWriter(stream, leaveOpen: true))
            writer.Write($"{owner} pid={Environment.ProcessId} at={DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        stream.SetLength(stream.Position);
        stream.Flush();
        return stream;
    }

    public static bool IsAnotherRunActive(string tenantDir)
    {
        using var stream = TryOpen(tenantDir);
        return stream is null;
    }

    private static FileStream? TryOpen(string tenantDir)
    {
        try
        {
            return new FileStream(FenvanorPaths.RunLock(tenantDir), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            return null;
        }
    }
}
