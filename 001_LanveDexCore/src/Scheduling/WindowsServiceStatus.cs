/*
 * Reports the agent service's state as Portuguese status text, in a short form and in a form
 * naming the service. Any failure to query the service, including the service not existing, reads
 * as not installed.
 */
using System.ServiceProcess;

namespace LanveDex.Core.Scheduling;

public static class WindowsServiceStatus
{
    /// <summary>The service WindowsServiceInstaller installs.</summary>
    public const string ServiceName = WindowsServiceInstaller.ServiceName;

    public static string DescribeShort()
    {
        try
        {
            using var svc = new ServiceController(ServiceName);
            // States other than stopped and running, such as StartPending, are shown by their enum
            // name.
            return svc.Status switch
            {
                ServiceControllerStatus.Stopped => "Servico: parado",
                ServiceControllerStatus.Running => "Servico: a correr",
                _ => $"Servico: {svc.Status}"
            };
        }
        catch
        {
            return "Servico: nao instalado";
        }
    }

    public static string Describe()
    {
        try
        {
            using var svc = new ServiceController(ServiceName);
            return svc.Status switch
            {
                ServiceControllerStatus.Stopped => "Servico LanveDex: parado",
                ServiceControllerStatus.Running => "Servico LanveDex: a correr",
                _ => $"Servico LanveDex: {svc.Status}",
            };
        }
        catch
        {
            return "Servico LanveDex: nao instalado";
        }
    }
}
