/*
 * Immutable request record carrying a single directory string, with record value equality.
 */
namespace LanteLin.Contracts;

public sealed record GetBackupHealthRequest(string Dir);
