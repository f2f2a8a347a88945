using LanteLin.Contracts;
using LanteLin.Core.Scanning;
using LanteLin.Core.WebProtection;
using LanteLin.Engines.Abstractions;

namespace LanteLin.Core.Communication;

/// <summary>
/// Backs the <see cref="IChannelProtectionCommandHandler"/> contract for the
/// messaging and social channels.
///
/// NO CONTENT READ. We never open a message body, chat log, or social
/// conversation — only the files a user hands us and the links they ask us to
/// vet, plus a static map of which sites the extension enforces on and a local
/// audit of what this service itself saw. The status call returns that
/// disclosure.
///
/// <see cref="CheckChannelLinkAsync"/> reuses the same link-assessment service
/// Email Protection uses.
/// </summary>
public sealed class ChannelInspectionService : IChannelProtectionCommandHandler
{
    // File scanning reuses the same per-file merged verdict the email engine uses;
    // a lambda keeps .Core free of the scanner host while composing the same scan.
    private readonly Func<string, CancellationToken, Task<MergedVerdict>> _scanFile;
    /// <summary>
    /// Link checks go through the same assessment service as email links, so a channel link and a
    /// mail link get the same risk and action.
    /// </summary>
    private readonly IUrlAssessmentService _urls;
    private readonly IChannelAuditStore _audit;
    /// <summary>
    /// Upper bound on rows returned by the history call after filtering by channel.
    /// </summary>
    private const int HistoryCap = 200;

    public ChannelInspectionService(
        Func<string, CancellationToken, Task<MergedVerdict>> scanFile,
        IUrlAssessmentService urls,
        IChannelAuditStore audit)
    {
        _scanFile = scanFile ?? throw new ArgumentNullException(nameof(scanFile));
        _urls = urls ?? throw new ArgumentNullException(nameof(urls));
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
    }

    /// <summary>
    /// Scans one file the user handed over, records it in the channel audit and returns the
    /// verdict; the file is only read through the scan delegate, never opened here.
    /// </summary>
    public async Task<ScanChannelFileResponse> ScanChannelFileAsync(
        ScanChannelFileRequest request, CancellationToken cancellationToken)
    {
        // A missing path fails fast with FileNotFoundException before any scan or audit row is
        // written.
        if (!File.Exists(request.Path))
        {
            throw new FileNotFoundException("File not found.", request.Path);
        }

        // Only the file name, not the full path, goes into the audit row and the response.
        string name = Path.GetFileName(request.Path);
        MergedVerdict v = await _scanFile(request.Path, cancellationToken).ConfigureAwait(false);

        // Any outcome other than Infected or Suspicious, including an unrecognised file, maps to
        // Clean.
        EmailThreatLevel level = v.Outcome switch
        {
            EngineOutcome.Infected => EmailThreatLevel.Malicious,
            EngineOutcome.Suspicious => EmailThreatLevel.Suspicious,
            _ => EmailThreatLevel.Clean, // Passed (clean / not recognised)
        };

        // Kept in step with the level switch above; the same text goes to both the audit row and
        // the response.
        string summary = v.Outcome switch
        {
            EngineOutcome.Infected => $"Infected: {v.ThreatName}",
            EngineOutcome.Suspicious => "Suspicious file — review before opening.",
            _ => "No threat found.",
        };

        // The audit row is written before the response is built, so a completed scan always has a
        // matching history entry unless the append fails.
        await _audit.AppendAsync(new CommAuditEntryDto(
            Id: Guid.NewGuid().ToString("N"),
            TimestampUtc: DateTimeOffset.UtcNow,
            Channel: request.Channel,
            Kind: "File",
            Target: name,
            Level: level,
            Detail: summary), cancellationToken).ConfigureAwait(false);

        return new ScanChannelFileResponse(new ChannelFileScanResultDto(
            FileName: name,
            Level: level,
            Outcome: v.Outcome.ToString(),
            ThreatName: v.ThreatName,
            Category: v.Category,
            Engine: v.LeadEngineId,
            Summary: summary));
    }

    /// <summary>
    /// Vets one link the user asked about; the link is never followed here, only passed to the
    /// assessment service.
    /// </summary>
    public async Task<CheckChannelLinkResponse> CheckChannelLinkAsync(
        CheckChannelLinkRequest request, CancellationToken cancellationToken)
    {
        UrlAssessment a = await _urls.EvaluateAsync(request.Url, cancellationToken)
            .ConfigureAwait(false);

        // A Block recommendation counts as Malicious even when the risk level is below High;
        // Medium maps to Suspicious and everything else to Clean.
        EmailThreatLevel level = a.RecommendedAction == UrlBlockAction.Block
            || a.Risk >= UrlRiskLevel.High
                ? EmailThreatLevel.Malicious
                : a.Risk == UrlRiskLevel.Medium ? EmailThreatLevel.Suspicious : EmailThreatLevel.Clean;

        await _audit.AppendAsync(new CommAuditEntryDto(
            Id: Guid.NewGuid().ToString("N"),
            TimestampUtc: DateTimeOffset.UtcNow,
            Channel: request.Channel,
            Kind: "Link",
            Target: request.Url,
            Level: level,
            Detail: a.Recommendation), cancellationToken).ConfigureAwait(false);

        return new CheckChannelLinkResponse(new ChannelLinkResultDto(
            Url: request.Url,
            Level: level,
            Risk: a.Risk.ToString(),
            Action: a.RecommendedAction.ToString(),
            Recommendation: a.Recommendation));
    }

    /// <summary>
    /// Pure lookup with no I/O, so it completes synchronously.
    /// </summary>
    public Task<GetChannelStatusResponse> GetChannelStatusAsync(
        GetChannelStatusRequest request, CancellationToken cancellationToken) =>
        Task.FromResult(new GetChannelStatusResponse(
            Coverage: DisclosureFor(request.Channel),
            Platforms: Registry(request.Channel)));

    /// <summary>
    /// Reads the newest 400 rows across all channels, then filters to the requested one, so a
    /// channel whose rows are buried under more than 400 newer rows from the other channel returns
    /// fewer than the cap, possibly none.
    /// </summary>
    public async Task<GetChannelHistoryResponse> GetChannelHistoryAsync(
        GetChannelHistoryRequest request, CancellationToken cancellationToken)
    {
        IReadOnlyList<CommAuditEntryDto> rows = await _audit
            .ReadAsync(400, cancellationToken).ConfigureAwait(false);
        return new GetChannelHistoryResponse(rows
            .Where(e => e.Channel == request.Channel)
            .Take(HistoryCap)
            .ToList());
    }

    /// <summary>
    /// Any channel other than WhatsApp gets the social-site text, matching the default arm of the
    /// registry.
    /// </summary>
    private static string DisclosureFor(CommChannel channel) => channel == CommChannel.WhatsApp
        ? "Link safety on supported web IM apps is enforced by the LanteLin browser extension; files received via IM are scanned (on download, or on demand here). Message content is never read — no end-to-end-encryption bypass."
        : "Link safety on supported social sites is enforced by the browser extension; downloads are scanned. No content moderation, no account monitoring.";

    /// <summary>
    /// The per-channel coverage map: which sites the extension enforces
    /// link-safety on, and which file sources we can inspect. Static by design.
    /// </summary>
    private static IReadOnlyList<CommPlatformDto> Registry(CommChannel channel) => channel switch
    {
        // Messaging: web IM apps the extension enforces on + file receives.
        CommChannel.WhatsApp => new[]
        {
            new CommPlatformDto("WhatsApp Web", "web.whatsapp.com", "extension link safety + file scan"),
            new CommPlatformDto("Telegram Web", "web.telegram.org", "extension link safety + file scan"),
            new CommPlatformDto("Facebook Messenger", "messenger.com", "extension link safety + file scan"),
            new CommPlatformDto("Discord", "discord.com", "extension link safety + file scan"),
            new CommPlatformDto("Slack", "app.slack.com", "extension link safety + file scan"),
            new CommPlatformDto("Microsoft Teams", "teams.microsoft.com", "extension link safety + file scan"),
            new CommPlatformDto("Signal Web", "(where applicable)", "received-file scan"),
        },

        // Social: posts/comments link safety + download scan where the
        // extension has the hook.
        _ => new[]
        {
            new CommPlatformDto("Facebook", "facebook.com", "extension link safety + download scan"),
            new CommPlatformDto("Instagram", "instagram.com", "extension link safety + download scan"),
            new CommPlatformDto("X (Twitter)", "x.com, twitter.com", "extension link safety + download scan"),
            new CommPlatformDto("LinkedIn", "linkedin.com", "extension link safety + download scan"),
            new CommPlatformDto("Reddit", "reddit.com", "extension link safety + download scan"),
            new CommPlatformDto("Pinterest", "pinterest.com", "extension link safety + download scan"),
            new CommPlatformDto("Threads", "threads.net", "extension link safety"),
            new CommPlatformDto("YouTube (comments)", "youtube.com", "extension link safety"),
            new CommPlatformDto("TikTok", "tiktok.com", "extension link safety + download scan"),
        },
    };
}
