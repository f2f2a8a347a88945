/*
 * Resolves the rules directory to an absolute path once, then screens each candidate rule file
 * through a chain of checks: path resolution, containment under that directory, existence,
 * extension, size, and strict UTF-8 content with no zero bytes. Listing sends every file at the
 * top level of the directory through the same Validate chain and keeps metadata only for files
 * that pass. LoadAsync and CheckHealthAsync both build on that listing, so a rejected file simply
 * drops out instead of failing the whole set.
 */
using System.Text;

namespace LanteLin.Engines.Yara;

/// <summary>
/// Enumerates and validates rule files under a configured rules directory.
/// </summary>
public sealed class FileSystemYaraRuleRepository : IYaraRuleRepository
{
    /// <summary>
    /// Consulted on every Validate call for the allowed extensions and the size limit.
    /// </summary>
    private readonly YaraConfiguration _config;
    private readonly string _root;

    public FileSystemYaraRuleRepository(YaraConfiguration? configuration = null)
    {
        _config = configuration ?? YaraConfiguration.Default;
        // Normalized once so IsUnderRoot compares absolute forms; a relative RulesDirectory
        // resolves against the process working directory at construction time.
        _root = Path.GetFullPath(_config.RulesDirectory);
    }

    public string RulesDirectory => _root;

    /// <inheritdoc />
    public YaraRuleValidationResult Validate(string ruleFilePath)
    {
        if (string.IsNullOrWhiteSpace(ruleFilePath))
        {
            return YaraRuleValidationResult.Invalid(ruleFilePath ?? string.Empty, "empty path");
        }

        string full;
        try
        {
            // Relative inputs resolve against the working directory, not the rules root; malformed
            // paths land in the catch and the exception message becomes the reason.
            full = Path.GetFullPath(ruleFilePath);
        }
        catch (Exception ex)
        {
            return YaraRuleValidationResult.Invalid(ruleFilePath, "invalid path: " + ex.Message);
        }

        // Runs on the normalized path, so ".." segments are already collapsed: with root C:\rules,
        // the input C:\rules\..\x.yar becomes C:\x.yar and is rejected.
        if (!IsUnderRoot(full))
        {
            return YaraRuleValidationResult.Invalid(ruleFilePath, "path escapes the rules root");
        }

        if (!File.Exists(full))
        {
            return YaraRuleValidationResult.Invalid(ruleFilePath, "file not found");
        }

        // The extension includes the leading dot, for example ".yar".
        var ext = Path.GetExtension(full).ToLowerInvariant();
        if (!_config.AllowedExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
        {
            return YaraRuleValidationResult.Invalid(ruleFilePath, $"unsupported extension '{ext}'");
        }

        var info = new FileInfo(full);
        // Checked before any read, so IsReadableText never loads a file above the limit.
        if (info.Length > _config.MaxRuleFileSizeBytes)
        {
            return YaraRuleValidationResult.Invalid(
                ruleFilePath,
                $"exceeds max rule size ({info.Length} > {_config.MaxRuleFileSizeBytes} bytes)");
        }

        // Runs last because it reads the entire file into memory.
        if (!IsReadableText(full))
        {
            return YaraRuleValidationResult.Invalid(ruleFilePath, "not readable UTF-8 text");
        }

        return YaraRuleValidationResult.Valid(ruleFilePath);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<YaraRuleMetadata>> ListAsync(CancellationToken cancellationToken)
    {
        var list = new List<YaraRuleMetadata>();
        if (!Directory.Exists(_root))
        {
            return Task.FromResult<IReadOnlyList<YaraRuleMetadata>>(list);
        }

        // Enumerates only files directly in the root, and each one is read in full by Validate;
        // invalid files are skipped without a report.
        foreach (var path in Directory.EnumerateFiles(_root))
        {
            // Checked between files, so a read already in progress finishes first.
            cancellationToken.ThrowIfCancellationRequested();
            if (!Validate(path).IsValid)
            {
                continue;
            }

            var info = new FileInfo(path);
            list.Add(new YaraRuleMetadata(
                info.Name,
                info.FullName,
                info.Length,
                info.LastWriteTimeUtc));
        }

        return Task.FromResult<IReadOnlyList<YaraRuleMetadata>>(list);
    }

    /// <inheritdoc />
    public async Task<YaraRuleSet> LoadAsync(CancellationToken cancellationToken)
    {
        var files = await ListAsync(cancellationToken).ConfigureAwait(false);
        // The timestamp is taken after the listing completes.
        return new YaraRuleSet(_root, files, DateTimeOffset.UtcNow);
    }

    /// <inheritdoc />
    public async Task<YaraHealth> CheckHealthAsync(CancellationToken cancellationToken)
    {
        // Separates a missing directory (Unavailable) from one that exists but holds no valid
        // files (Degraded).
        if (!Directory.Exists(_root))
        {
            return new YaraHealth(YaraHealthState.Unavailable, 0, "rules directory not found");
        }

        try
        {
            var files = await ListAsync(cancellationToken).ConfigureAwait(false);
            if (files.Count == 0)
            {
                return new YaraHealth(YaraHealthState.Degraded, 0, "no valid rule files");
            }

            return new YaraHealth(YaraHealthState.Available, files.Count, "ok");
        }
        catch (Exception ex)
        {
            // Any exception from listing, including cancellation through the token, becomes
            // Unavailable with the exception message.
            return new YaraHealth(YaraHealthState.Unavailable, 0, ex.Message);
        }
    }

    private bool IsUnderRoot(string fullPath)
    {
        // Require a separator after the root so a sibling directory that merely
        // shares the root's prefix does not count as inside it.
        if (string.Equals(fullPath, _root, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var prefix = _root.EndsWith(Path.DirectorySeparatorChar)
            ? _root
            : _root + Path.DirectorySeparatorChar;

        // The comparison ignores case: with root C:\rules, C:\RULES\a.yar passes, while
        // C:\rules2\a.yar fails against the prefix C:\rules\.
        return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsReadableText(string path)
    {
        try
        {
            var bytes = File.ReadAllBytes(path);
            // A single zero byte classes the file as binary before decoding is attempted.
            if (Array.IndexOf(bytes, (byte)0) >= 0)
            {
                return false;
            }

            // The strict decoder throws on invalid byte sequences, and that exception is caught
            // below; the decoded string is discarded.
            _ = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
