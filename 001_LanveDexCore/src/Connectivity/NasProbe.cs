/*
 * Checks whether a TCP connection to host:port opens within a time limit and reports the result as
 * text instead of throwing.
 */
using System.Net.Sockets;

namespace LanveDex.Core.Connectivity;

public static class NasProbe
{
    public static async Task<(bool Ok, string Detail)> TryTcpAsync(string host, int port, int timeoutMs = 8000, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(host))
            return (false, "NAS_IP em falta em File.ini");

        try
        {
            using var client = new TcpClient();
            // Cancelling the token disposes the client, so a pending connect is abandoned along
            // with its socket.
            using var reg = ct.Register(() => client.Dispose());
            var connect = client.ConnectAsync(host, port);
            var delay = Task.Delay(timeoutMs, ct);
            var done = await Task.WhenAny(connect, delay);
            // A refused or cancelled connect finishes here without throwing, so Connected decides
            // success and not only which task won.
            if (done == delay || !client.Connected)
                return (false, $"NAS inacessivel (sem resposta TCP em {timeoutMs}ms em {host}:{port})");
            return (true, $"TCP OK {host}:{port}");
        }
        catch (Exception e)
        {
            return (false, $"NAS inacessivel: {e.Message} ({host}:{port})");
        }
    }
}
