/*
 * Tests exclusions over a JSON repository and an audit file in a scratch folder. The first test
 * adds rules through the command handler and reads them back through the service that shares the
 * repository. It covers folder-tree paths, hash matching regardless of case, rejection of bad
 * values, removal and auditing. The second test shows that legacy folder migration is idempotent.
 */
using System.Security.Cryptography;
using System.Text;
using LanteLin.Contracts;
using LanteLin.Core.Exclusions;

namespace LanteLin.Tests.Core.Exclusions;

public sealed class ExclusionTests : IDisposable
{
    private readonly ScratchFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task Path_rules_cover_the_folder_tree_and_hash_rules_ignore_case_until_removed()
    {
        var repository = new JsonExclusionRepository(ExclusionPaths.StoreFile(_dir.Path));
        var service = new ExclusionService(repository);
        var handler = new ExclusionCommandHandler(repository, service, new FileExclusionAudit(ExclusionPaths.AuditFile(_dir.Path)));
        string folder = Path.Combine(_dir.Path, "Data");
        // Convert.ToHexString gives uppercase hex; the rule is queried below in lowercase.
        string sha = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("x")));

        var pathRule = (await handler.AddAsync(new AddExclusionRequest(ExclusionKind.Path, folder, ExclusionReason.UserAccepted, ""), CancellationToken.None)).Exclusion;
        await handler.AddAsync(new AddExclusionRequest(ExclusionKind.Sha256, sha, ExclusionReason.UserAccepted, ""), CancellationToken.None);

        Assert.True(service.IsExcludedPath(Path.Combine(folder, "sub", "a.exe")));
        Assert.True(service.IsExcludedPath(folder));
        // A sibling folder whose name starts with "Data" must not match, so the folder test is by
        // path segment, not by raw character prefix.
        Assert.False(service.IsExcludedPath(Path.Combine(_dir.Path, "Database", "a.exe")));
        Assert.True(service.HasHashRules);
        Assert.True(service.IsExcludedHash(sha.ToLowerInvariant()));
        Assert.False(service.IsExcludedHash(new string('0', 64)));
        // A hash rule whose value is not a 64-character hex digest is rejected with
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => handler.AddAsync(
            new AddExclusionRequest(ExclusionKind.Hash, "abc", ExclusionReason.UserAccepted, ""), CancellationToken.None));

        Assert.True((await handler.RemoveAsync(new RemoveExclusionRequest(pathRule.Id), CancellationToken.None)).Removed);
        Assert.False(service.IsExcludedPath(Path.Combine(folder, "a.exe")));
        Assert.Single((await handler.ListAsync(new ListExclusionsRequest(), CancellationToken.None)).Exclusions);
        // Three audit lines: two adds and one remove; the rejected add writes none.
        Assert.Equal(3, File.ReadAllLines(ExclusionPaths.AuditFile(_dir.Path)).Length);
    }

    [Fact]
    public async Task Legacy_folders_migrate_once_as_path_rules()
    {
        var repository = new JsonExclusionRepository(ExclusionPaths.StoreFile(_dir.Path));
        var audit = new FileExclusionAudit(ExclusionPaths.AuditFile(_dir.Path));
        string[] legacy = [Path.Combine(_dir.Path, "a"), Path.Combine(_dir.Path, "b")];

        Assert.Equal(2, await ExclusionMigration.MigrateLegacyFoldersAsync(repository, legacy, audit, CancellationToken.None));
        // The second run migrates nothing because both folders already exist as rules.
        Assert.Equal(0, await ExclusionMigration.MigrateLegacyFoldersAsync(repository, legacy, audit, CancellationToken.None));
        Assert.All(await repository.ListAsync(CancellationToken.None), r => Assert.Equal(ExclusionKind.Path, r.Kind));
    }
}
