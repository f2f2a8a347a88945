/*
 * Round-trips a folder through BackupService. It backs up a directory tree into a target folder,
 * lists the target, then restores the backup elsewhere and checks the files.
 */
using LanteLin.Contracts;
using LanteLin.Core.Backup;

namespace LanteLin.Tests.Core.Backup;

public sealed class BackupTests : IDisposable
{
    private readonly ScratchFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task Backup_is_created_listed_and_restored_with_the_same_content()
    {
        _dir.File("docs/a.txt", "alpha");
        _dir.File("docs/sub/b.txt", "beta");
        var service = new BackupService();
        string target = Path.Combine(_dir.Path, "backups");

        CreateBackupResponse created = await service.CreateBackupAsync(
            new CreateBackupRequest(new[] { Path.Combine(_dir.Path, "docs") }, target), CancellationToken.None);
        Assert.True(created.Success, created.Error);
        // The count includes the file in the subfolder.
        Assert.Equal(2, created.FileCount);
        // The listing finds exactly the backup just created, at the path that creation reported.
        Assert.Equal(created.BackupPath, Assert.Single((await service.ListBackupsAsync(new ListBackupsRequest(target), CancellationToken.None)).Backups).Path);

        string restoreDir = Path.Combine(_dir.Path, "restored");
        RestoreBackupResponse restored = await service.RestoreBackupAsync(new RestoreBackupRequest(created.BackupPath, restoreDir), CancellationToken.None);

        Assert.True(restored.Success, restored.Error);
        Assert.Equal(2, restored.FileCount);
        // Restore recreates the source folder's name and its subfolders under the restore
        // directory.
        Assert.Equal("beta", File.ReadAllText(Path.Combine(restoreDir, "docs", "sub", "b.txt")));
        // No ".vgbackup" folder ends up in the restore directory.
        Assert.False(Directory.Exists(Path.Combine(restoreDir, ".vgbackup")));
    }

}
