using LanteLin.Contracts;

namespace LanteLin.Core.DataProtection;

/// <summary>Data protection commands: the shredder, its history, and the sensitive-file and PII finders.</summary>
public interface IDataProtectionCommandHandler
{
    Task<ShredFileResponse> ShredAsync(ShredFileRequest request, CancellationToken cancellationToken);
    Task<GetShredHistoryResponse> GetShredHistoryAsync(GetShredHistoryRequest request, CancellationToken cancellationToken);
    Task<ScanSensitiveFilesResponse> ScanSensitiveAsync(ScanSensitiveFilesRequest request, CancellationToken cancellationToken);
    Task<ScanPiiResponse> ScanPiiAsync(ScanPiiRequest request, CancellationToken cancellationToken);
}
