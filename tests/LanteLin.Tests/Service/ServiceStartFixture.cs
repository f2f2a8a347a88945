using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using LanteLin.Ipc.Client;

namespace LanteLin.Tests.Service;

/// <summary>
/// Starts the built service the way its Program starts (console mode off Windows) as a child
/// process with its own temp folder (so its own pipe socket) and its own home (so its own
/// per-user data), and stops it with Ctrl+C (SIGINT) after the tests. Disposal fails when the
/// service does not stop cleanly.
/// </summary>
public sealed class ServiceStartFixture : IAsyncLifetime
{
    private readonly StringBuilder _output = new();
    private Process? _process;
    private bool _sharedDataCreated;

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "lantelin-service-" + Guid.NewGuid().ToString("N"));
    public string TempDir => Path.Combine(Root, "tmp");
    public string HomeDir => Path.Combine(Root, "home");

    /// <summary>The Unix socket the child's NamedPipeServerStream creates under its own temp folder.</summary>
    public string PipePath => Path.Combine(TempDir, "CoreFxPipe_LanteLin.Control");

    /// <summary>CommonApplicationData/LanteLin: writable only when the tests run as root.</summary>
    public static string SharedDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LanteLin");

    public string Output { get { lock (_output) return _output.ToString(); } }

    public NamedPipeScanControlClient CreateClient() => new(PipePath, 5_000);

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(TempDir);
        // .NET answers an empty ApplicationData / LocalApplicationData for folders that don't exist.
        Directory.CreateDirectory(Path.Combine(HomeDir, ".config"));
        Directory.CreateDirectory(Path.Combine(HomeDir, ".local", "share"));
        _sharedDataCreated = !Directory.Exists(SharedDataDir);
        // The pipe socket a killed service leaves behind: the service must still claim its name.
        LeaveStaleSocket(PipePath);
        _process = Start();
        _process.OutputDataReceived += (_, e) => { if (e.Data is not null) lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (!Output.Contains("IPC host listening"))
        {
            if (_process.HasExited)
                throw new InvalidOperationException($"The service exited ({_process.ExitCode}) before listening:\n{Output}");
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("The service did not start listening within 90 s:\n" + Output);
            await Task.Delay(200);
        }
    }

    public async Task DisposeAsync()
    {
        try
        {
            if (_process is { HasExited: false })
            {
                SendCtrlC(_process);
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
                try { await _process.WaitForExitAsync(timeout.Token); }
                catch (OperationCanceledException)
                {
                    _process.Kill(entireProcessTree: true);
                    throw new TimeoutException("The service did not stop within 45 s of Ctrl+C:\n" + Output);
                }
            }
            if (_process is not null && (_process.ExitCode != 0 || !Output.Contains("LanteLin service stopped.")))
                throw new InvalidOperationException($"The service did not stop cleanly (exit {_process.ExitCode}):\n{Output}");
        }
        finally
        {
            _process?.Dispose();
            try { Directory.Delete(Root, recursive: true); } catch { }
            if (_sharedDataCreated)
                try { Directory.Delete(SharedDataDir, recursive: true); } catch { }
        }
    }

    /// <summary>Runs the service program with the given arguments in this fixture's environment.</summary>
    public Process Start(params string[] args)
    {
        var dll = ServiceAssemblyPath();
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = Path.GetDirectoryName(dll)!,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
        };
        psi.ArgumentList.Add(dll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["TMPDIR"] = TempDir + Path.DirectorySeparatorChar;
        psi.Environment["HOME"] = HomeDir;
        psi.Environment.Remove("XDG_DATA_HOME");
        psi.Environment.Remove("XDG_CONFIG_HOME");
        psi.Environment["LANTELIN_ENABLE_FAKE_ENGINE"] = "1";
        return Process.Start(psi)!;
    }

    /// <summary>The service as built beside this test build: &lt;repo&gt;/LanteLin.Service/bin/&lt;config&gt;/net10.0.</summary>
    private static string ServiceAssemblyPath()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "LanteLin.sln")))
            dir = dir.Parent;
        if (dir is null) throw new InvalidOperationException("LanteLin.sln not found above " + AppContext.BaseDirectory);
        var config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var dll = Path.Combine(dir.FullName, "LanteLin.Service", "bin", config, "net10.0", "LanteLin.Service.dll");
        if (!File.Exists(dll)) throw new FileNotFoundException("Build the service first.", dll);
        return dll;
    }

    // SIGINT is what Ctrl+C delivers to the console host.
    private static void SendCtrlC(Process process) => _ = kill(process.Id, 2);

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);

    // .NET's Socket unlinks its file on close, as a dying process does not: bind and close through libc.
    private static void LeaveStaleSocket(string path)
    {
        var address = new byte[110];
        address[0] = 1; // AF_UNIX (sa_family, little-endian)
        Encoding.UTF8.GetBytes(path).CopyTo(address, 2);
        int fd = socket(1, 1, 0); // AF_UNIX, SOCK_STREAM
        if (fd < 0 || bind(fd, address, address.Length) != 0)
            throw new InvalidOperationException("Could not leave a stale socket at " + path);
        close(fd);
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int socket(int domain, int type, int protocol);

    [DllImport("libc", SetLastError = true)]
    private static extern int bind(int fd, byte[] address, int length);

    [DllImport("libc", SetLastError = true)]
    private static extern int close(int fd);
}

[CollectionDefinition(Name)]
public sealed class ServiceStartCollection : ICollectionFixture<ServiceStartFixture>
{
    public const string Name = "Started service";
}
