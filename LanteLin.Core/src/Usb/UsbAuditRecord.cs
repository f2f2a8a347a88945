namespace LanteLin.Core.Usb;

/// <summary>One USB audit entry.</summary>
public sealed record UsbAuditRecord(DateTimeOffset TimestampUtc, string Action, string Detail);
