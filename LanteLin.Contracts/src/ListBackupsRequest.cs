/*
 * Immutable request record holding one directory string, matching the shape of
 * GetBackupHealthRequest.
 */
namespace LanteLin.Contracts;

public sealed record ListBackupsRequest(string Dir);
