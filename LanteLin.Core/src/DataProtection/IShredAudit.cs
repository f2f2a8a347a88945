namespace LanteLin.Core.DataProtection;

/// <summary>Append-only shred log, read newest first.</summary>
public interface IShredAudit
{
    void Append(ShredAuditRecord record);

    IReadOnlyList<ShredAuditRecord> Read(int max);
}
