using System.Diagnostics;
using LanteLin.Core.Hosting;
using LanteLin.Engines.ClamAv;

namespace LanteLin.Service.Scanning;

/// <summary>
/// Runs the clamd that <see cref="ClamdPathResolver"/> found, with a clamd.conf written into its
/// working folder, and starts it again when it exits. freshclam refreshes the definitions on request
/// (and once at start when there are none yet). <see cref="StatusDetail"/> carries the words
/// <see cref="ClamAvEnginePhase.Describe"/> looks for: running, restarting, downloading, database.
/// </summary>
public sealed class ClamdSupervisor : IDisposable
{
    private static readonly TimeSpan RestartDelay = TimeSpan.FromSeconds(5);

    private readonly ClamdProvisioning _provisioning;
    private readonly long _maxScanBytes;
    private readonly IServiceLog _log;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _gate = new();
    private Process? _clamd;
    private int _updating;
    private volatile string _status = "not started";

    public ClamdSupervisor(ClamdProvisioning provisioning, long maxScanBytes, IServiceLog log)
    {
        _provisioning = provisioning ?? throw new ArgumentNullException(nameof(provisioning));
        _maxScanBytes = maxScanBytes;
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public string StatusDetail => _status;

    public bool IsUpdating => Volatile.Read(ref _updating) != 0;

    private bool ClamdRunning { get { lock (_gate) { return _clamd is { HasExited: false }; } } }

    /// <summary>
    /// Starts clamd when binaries and a database are present. Without a database it seeds one from
    /// the shipped baseline, or else downloads one with freshclam in the background and starts
    /// clamd afterwards. Never throws.
    /// </summary>
    public void Start()
    {
        if (!_provisioning.BinariesPresent || _provisioning.ClamdExePath is null)
        {
            _status = "clamd binaries not found";
            return;
        }

        if (!_provisioning.DatabasePresent && !SeedFromBaseline())
        {
            if (_provisioning.FreshclamExePath is null)
            {
                _status = "no signature database";
                return;
            }

            _status = "downloading definitions";
            _ = Task.Run(() => UpdateDefinitionsAsync(_cts.Token));
            return;
        }

        Launch();
    }

    /// <summary>Runs freshclam into the database folder; true when it exited with 0.</summary>
    public async Task<bool> UpdateDefinitionsAsync(CancellationToken cancellationToken)
    {
        if (_provisioning.FreshclamExePath is null || _provisioning.DatabaseDir is null || _provisioning.WorkingDir is null)
            return false;
        if (Interlocked.Exchange(ref _updating, 1) == 1) return false;
        try
        {
            Directory.CreateDirectory(_provisioning.DatabaseDir);
            Directory.CreateDirectory(_provisioning.WorkingDir);
            var conf = Path.Combine(_provisioning.WorkingDir, "freshclam.conf");
            await File.WriteAllTextAsync(conf, ClamdConfWriter.BuildFreshclamConf(_provisioning), cancellationToken).ConfigureAwait(false);
            var psi = new ProcessStartInfo(_provisioning.FreshclamExePath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.ArgumentList.Add("--config-file=" + conf);
            psi.ArgumentList.Add("--datadir=" + _provisioning.DatabaseDir);
            using var freshclam = Process.Start(psi)!;
            var output = freshclam.StandardOutput.ReadToEndAsync(cancellationToken);
            var errors = freshclam.StandardError.ReadToEndAsync(cancellationToken);
            await freshclam.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            await Task.WhenAll(output, errors).ConfigureAwait(false);
            bool ok = freshclam.ExitCode == 0;
            if (ok) _log.Info("freshclam: definitions updated.");
            else _log.Warn($"freshclam exited with {freshclam.ExitCode}: {errors.Result.Trim()}");

            // A clamd that is not running yet (no database at start) is started once definitions
            // arrived; a running one picks them up through its SelfCheck.
            if (ok && !ClamdRunning && !_cts.IsCancellationRequested) Launch();
            else if (!ok && !ClamdRunning) _status = "definitions download failed (no signature database)";
            return ok;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Error("freshclam could not be run.", ex);
            if (!ClamdRunning) _status = "definitions download failed (no signature database)";
            return false;
        }
        finally
        {
            Volatile.Write(ref _updating, 0);
        }
    }

    private bool SeedFromBaseline()
    {
        if (!_provisioning.HasBaselineDb || _provisioning.DatabaseDir is null) return false;
        try
        {
            Directory.CreateDirectory(_provisioning.DatabaseDir);
            foreach (var file in Directory.EnumerateFiles(_provisioning.BaselineDbDir!))
                File.Copy(file, Path.Combine(_provisioning.DatabaseDir, Path.GetFileName(file)), overwrite: false);
            return ClamdPathResolver.DirectoryHasDatabase(_provisioning.DatabaseDir);
        }
        catch (Exception ex)
        {
            _log.Warn("Baseline ClamAV database could not be copied: " + ex.Message);
            return false;
        }
    }

    private void Launch()
    {
        try
        {
            Directory.CreateDirectory(_provisioning.WorkingDir!);
            var conf = Path.Combine(_provisioning.WorkingDir!, "clamd.conf");
            File.WriteAllText(conf, ClamdConfWriter.BuildClamdConf(_provisioning, _maxScanBytes));
            var psi = new ProcessStartInfo(_provisioning.ClamdExePath!)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = _provisioning.WorkingDir!,
            };
            psi.ArgumentList.Add("--config-file=" + conf);
            var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
            process.Exited += OnExited;
            lock (_gate)
            {
                if (_cts.IsCancellationRequested) return;
                process.Start();
                _clamd = process;
            }

            _status = $"running (pid {process.Id}, {_provisioning.Host}:{_provisioning.Port})";
        }
        catch (Exception ex)
        {
            _status = "clamd failed to start: " + ex.Message;
            _log.Error("clamd could not be started.", ex);
        }
    }

    private void OnExited(object? sender, EventArgs e)
    {
        if (_cts.IsCancellationRequested) return;
        var code = sender is Process p ? p.ExitCode : -1;
        _status = $"restarting (clamd exited with {code})";
        _log.Warn($"clamd exited with {code}; restarting in {RestartDelay.TotalSeconds:0} s.");
        Task.Delay(RestartDelay, _cts.Token).ContinueWith(t => { if (!t.IsCanceled) Launch(); }, TaskScheduler.Default);
    }

    public void Dispose()
    {
        Process? clamd;
        lock (_gate)
        {
            if (_cts.IsCancellationRequested) return;
            _cts.Cancel();
            clamd = _clamd;
            _clamd = null;
        }

        try
        {
            if (clamd is { HasExited: false })
            {
                clamd.Kill(entireProcessTree: true);
                clamd.WaitForExit(5000);
            }
        }
        catch
        {
        }

        clamd?.Dispose();
        _status = "stopped";
    }
}
