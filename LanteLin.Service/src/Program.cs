using LanteLin.Service;

// Any argument equal to --watchdog, in any letter case and any position, selects watchdog mode
// instead of the host.
if (args.Any(a => string.Equals(a, "--watchdog", StringComparison.OrdinalIgnoreCase)))
{
    await WatchdogEntryPoint.RunAsync();
    // Returning here keeps the service host from also starting in the watchdog process.
    return;
}

// Runs both as a console app (for development) and as a Windows Service.
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options =>
{
    // AddWindowsService applies this name only when running as a Windows Service; console runs
    // ignore it.
    options.ServiceName = "LanteLin";
});
builder.Services.AddHostedService<ServiceWorker>();

var host = builder.Build();
host.Run();
