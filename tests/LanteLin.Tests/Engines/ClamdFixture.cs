using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using LanteLin.Engines.ClamAv;
using LanteLin.Tests.Core;

namespace LanteLin.Tests.Engines;

/// <summary>
/// Debian's real clamd (clamav-daemon) on a free loopback port, with a one-signature database
/// written here: an MD5 signature of <see cref="ThreatContent"/>. Nothing is downloaded.
/// </summary>
public sealed class ClamdFixture : IAsyncLifetime
{
    public const string ThreatContent = "LanteLin clamd test sample: not malware, matched by its hash.";
    public const string SignatureName = "LanteLin.Test.Sample";

    private readonly ScratchFolder _dir = new();
    private Process? _clamd;

    public ClamdConfiguration Configuration { get; private set; } = ClamdConfiguration.Default;

    public string Folder => _dir.Path;

    public async Task InitializeAsync()
    {
        // A missing clamd makes the fixture throw, which fails every test that uses it.
        string clamdExe = new[] { "/usr/sbin/clamd", "/usr/bin/clamd" }.FirstOrDefault(File.Exists)
            ?? throw new InvalidOperationException("clamd not found: install clamav-daemon");
        int port = FreeLoopbackPort();
        // Built before the conf is written, so the client and clamd use the same port.
        Configuration = ClamdConfiguration.Default with { Host = "127.0.0.1", Port = port };

        string db = Path.Combine(_dir.Path, "db");
        Directory.CreateDirectory(db);
        byte[] sample = Encoding.UTF8.GetBytes(ThreatContent);
        // Each .hdb line is lowercase MD5 hex, byte size and name. The size is the UTF-8 byte
        // count, which must match the scanned file's length.
        File.WriteAllText(Path.Combine(db, "lantelin-test.hdb"),
            $"{Convert.ToHexStringLower(MD5.HashData(sample))}:{sample.Length}:{SignatureName}\n");

        var provisioning = new ClamdProvisioning(true, clamdExe, null, true, db, _dir.Path, "127.0.0.1", port);
        string conf = _dir.File("clamd.conf", ClamdConfWriter.BuildClamdConf(provisioning, Configuration.MaxScanSizeBytes));
        _clamd = Process.Start(new ProcessStartInfo(clamdExe, ["--config-file=" + conf])
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // Draining both redirected pipes keeps clamd from blocking on a full output buffer.
        _clamd.BeginOutputReadLine();
        _clamd.BeginErrorReadLine();

        var client = new TcpClamdClient(Configuration);
        // Polls every 200 ms for up to 60 seconds. The loop fails at once if clamd exits and
        // includes its log in the message.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!await client.PingAsync(CancellationToken.None))
        {
            if (_clamd.HasExited || DateTime.UtcNow > deadline)
                throw new InvalidOperationException("clamd did not come up: " + ReadLog());
            await Task.Delay(200);
        }
    }

    public Task DisposeAsync()
    {
        // Kill only a running process, and wait at most 5 seconds for it to exit.
        if (_clamd is { HasExited: false })
        {
            _clamd.Kill();
            _clamd.WaitForExit(5000);
        }

        _clamd?.Dispose();
        _dir.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Port 0 lets the OS pick a free port. Between Stop and clamd binding, another process could
    /// take it.
    /// </summary>
    internal static int FreeLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private string ReadLog()
    {
        string log = Path.Combine(_dir.Path, "clamd.log");
        // Falls back to "(no log)" so building the failure message never throws on a missing file.
        return File.Exists(log) ? File.ReadAllText(log) : "(no log)";
    }
}
