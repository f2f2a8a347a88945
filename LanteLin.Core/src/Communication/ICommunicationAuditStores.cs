using LanteLin.Contracts;

namespace LanteLin.Core.Communication;

/// <summary>Local audit of inspected messages, read newest first.</summary>
public interface IMailAuditStore
{
    Task AppendAsync(MailAuditEntryDto entry, CancellationToken cancellationToken);
    Task<IReadOnlyList<MailAuditEntryDto>> ReadAsync(int max, CancellationToken cancellationToken);
}

/// <summary>Local audit of channel file scans and link checks, read newest first.</summary>
public interface IChannelAuditStore
{
    Task AppendAsync(CommAuditEntryDto entry, CancellationToken cancellationToken);
    Task<IReadOnlyList<CommAuditEntryDto>> ReadAsync(int max, CancellationToken cancellationToken);
}
