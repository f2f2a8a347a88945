namespace LanteLin.Core.WebProtection;

/// <summary>Append-only log of blocks and overrides, read newest first.</summary>
public interface IWebProtectionAudit
{
    void Append(WebProtectionAuditRecord record);

    IReadOnlyList<WebProtectionAuditRecord> Read(int max);
}
