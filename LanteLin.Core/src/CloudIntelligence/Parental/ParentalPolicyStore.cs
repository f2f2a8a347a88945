using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace LanteLin.Core.CloudIntelligence.Parental;

/// <summary>
/// JSON-file store for the operator's <see cref="ParentPolicy"/> (Slice 11): read failures (a missing
/// or corrupt file) degrade to <see cref="ParentPolicy.Empty"/> so Parental Control never crashes a
/// worker; write failures are swallowed (best-effort persistence). Atomic (write temp + move) and
/// serialized with a lock so a crash mid-write can't corrupt the file. Plain JSON (case-sensitive
/// keys); the host wires the path, it is never derived here. Fail-open: every error degrades
/// gracefully.
/// </summary>
public sealed class ParentalPolicyStore
{
    /// <summary>
    /// Indented output only; property names stay as declared, so keys in the file are
    /// case-sensitive on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;
    private readonly object _gate = new();

    public ParentalPolicyStore(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("A policy file path is required.", nameof(path));
        }
        _path = path;
    }

    /// <summary>Loads the policy, degrading to <see cref="ParentPolicy.Empty"/> on a missing or corrupt file.</summary>
    public ParentPolicy Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return ParentPolicy.Empty;
            }
            string json = File.ReadAllText(_path);
            // A JSON literal null or a document without Profiles deserializes to a null graph and
            // degrades to the empty policy below.
            PolicyDto? dto = JsonSerializer.Deserialize<PolicyDto>(json);
            if (dto?.Profiles is null)
            {
                return ParentPolicy.Empty;
            }
            // Profiles without an id are dropped; a missing display name falls back to the id.
            // Categories are not normalized here, unlike in SetProfileAsync.
            List<ParentalProfile> profiles = dto.Profiles
                .Where(p => !string.IsNullOrWhiteSpace(p.ProfileId))
                .Select(p => new ParentalProfile(
                    ProfileId: p.ProfileId!,
                    DisplayName: string.IsNullOrWhiteSpace(p.DisplayName) ? p.ProfileId! : p.DisplayName!,
                    BlockedCategories: (p.BlockedCategories ?? new List<string>())))
                .ToList();
            // ActiveProfileId is kept even if no profile matches; ParentPolicy.Active then returns
            // null.
            return new ParentPolicy(profiles, dto.ActiveProfileId);
        }
        catch
        {
            return ParentPolicy.Empty;
        }
    }

    /// <summary>Persists the policy (best-effort; write errors are swallowed — persistence, not a verdict).</summary>
    public void Save(ParentPolicy policy)
    {
        try
        {
            lock (_gate)
            {
                // A bare file name yields an empty directory, which is skipped because
                // CreateDirectory would reject it.
                string? dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                var dto = new PolicyDto
                {
                    ActiveProfileId = policy.ActiveProfileId,
                    Profiles = policy.Profiles.Select(p => new ProfileDto
                    {
                        ProfileId = p.ProfileId,
                        DisplayName = p.DisplayName,
                        BlockedCategories = p.BlockedCategories.ToList()
                    }).ToList()
                };
                // A unique temp name keeps concurrent store instances from writing the same temp
                // file; the move then replaces the target in one step.
                string tmp = _path + ".tmp-" + Guid.NewGuid().ToString("N");
                File.WriteAllText(tmp, JsonSerializer.Serialize(dto, JsonOptions));
                File.Move(tmp, _path, overwrite: true);
            }
        }
        catch
        {
            // persistence is best-effort; never a verdict — degrade to in-memory state
        }
    }

    private sealed class PolicyDto
    {
        public string? ActiveProfileId { get; set; }
        public List<ProfileDto>? Profiles { get; set; }
    }

    private sealed class ProfileDto
    {
        public string? ProfileId { get; set; }
        public string? DisplayName { get; set; }
        public List<string>? BlockedCategories { get; set; }
    }
}
