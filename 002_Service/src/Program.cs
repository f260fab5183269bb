/*
 * Resolves the tenant directory, then either runs a one-shot command chosen by the first argument
 * and exits with its result code, or hosts the worker as a Windows service.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using LanveDex.Core.Config;
using LanveDex.Core.Engine;
using LanveDex.Core.Diagnostics;
using LanveDex.Core.Scheduling;
using LanveDex.Service;

var tenantDir = IniConfigLoader.ResolveTenantDir();

if (args.Length > 0)
{
    // Normalised so that "-Sync", "--sync" and "SYNC" all match; any other argument falls through
    // to service hosting.
    var mode = args[0].Trim().TrimStart('-').ToLowerInvariant();
    if (mode is "heartbeat" or "sync")
    {
        Environment.Exit(await AgentCliRunner.RunAsync(mode, tenantDir));
    }

    if (mode is "diag" or "diagnostics")
    {
        Environment.Exit(await AgentDiagRunner.RunAsync(tenantDir));
    }
}

var builder = Host.CreateApplicationBuilder(args);

builder.Services.AddWindowsService(o =>
{
    o.ServiceName = WindowsServiceInstaller.ServiceName;
});

// The factory loads the config once, on first resolution, and that instance is shared.
builder.Services.AddSingleton<TenantConfig>(_ => IniConfigLoader.Load(tenantDir));
builder.Services.AddHostedService<LanveDexWorker>();

var host = builder.Build();
await host.RunAsync();
