/*
 * Declares two command contracts, one for inspecting email and one for messaging channels. Each
 * method maps one request type to one response type asynchronously and accepts a cancellation
 * token. The two history reads and the status read only query; the scan and link methods take the
 * item to inspect.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.Communication;

/// <summary>Email (.eml) inspection commands.</summary>
public interface IEmailProtectionCommandHandler
{
    Task<ScanEmailResponse> ScanEmailAsync(ScanEmailRequest request, CancellationToken cancellationToken);
    Task<GetMailHistoryResponse> GetMailHistoryAsync(GetMailHistoryRequest request, CancellationToken cancellationToken);
}

/// <summary>Messaging and social channel commands: received files, links, coverage and history.</summary>
public interface IChannelProtectionCommandHandler
{
    Task<ScanChannelFileResponse> ScanChannelFileAsync(ScanChannelFileRequest request, CancellationToken cancellationToken);
    Task<CheckChannelLinkResponse> CheckChannelLinkAsync(CheckChannelLinkRequest request, CancellationToken cancellationToken);
    Task<GetChannelStatusResponse> GetChannelStatusAsync(GetChannelStatusRequest request, CancellationToken cancellationToken);
    Task<GetChannelHistoryResponse> GetChannelHistoryAsync(GetChannelHistoryRequest request, CancellationToken cancellationToken);
}
