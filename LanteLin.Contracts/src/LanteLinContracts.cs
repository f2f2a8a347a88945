using System.Text.Json.Serialization;

namespace LanteLin.Contracts;

/// <summary>Request to scan a file that arrived through a communication channel.</summary>
public sealed record ScanChannelFileRequest(CommChannel Channel, string Path);

/// <summary>Verdict for a channel-delivered file.</summary>
public sealed record ScanChannelFileResponse(ChannelFileScanResultDto Result);

/// <summary>Request to verify a link against known phishing providers.</summary>
public sealed record CheckChannelLinkRequest(CommChannel Channel, string Url);

/// <summary>Server verdict with the matched provider and evidence.</summary>
public sealed record CheckChannelLinkResponse(ChannelLinkResultDto Result);

/// <summary>Request the platform readiness for a channel.</summary>
public sealed record GetChannelStatusRequest(CommChannel Channel);

/// <summary>Channel readiness plus the honest platform note.</summary>
public sealed record GetChannelStatusResponse(
    string Coverage,
    IReadOnlyList<CommPlatformDto> Platforms);

/// <summary>One channel event (message scan, file scan, link check) for the history view.</summary>
public sealed record CommAuditEntryDto(
    string Id,
    DateTimeOffset TimestampUtc,
    CommChannel Channel,
    string Kind,
    string Target,
    EmailThreatLevel Level,
    string Detail);

/// <summary>Request the recorded channel history. No content is included, only what was scanned.</summary>
public sealed record GetChannelHistoryRequest(CommChannel Channel);

/// <summary>Persisted channel events, newest first.</summary>
public sealed record GetChannelHistoryResponse(IReadOnlyList<CommAuditEntryDto> Entries);
