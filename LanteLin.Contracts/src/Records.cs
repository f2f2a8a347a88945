/*
 * Declares immutable message records for update-channel settings, user idle reporting, USB
 * inventory and USB policy, where empty requests carry no fields and responses wrap DTO records.
 */
using System.Collections.Generic;

namespace LanteLin.Contracts;

public sealed record SetUpdateChannelRequest(string Channel, bool AutoCheck);
public sealed record SetUpdateChannelResponse(UpdateStatusDto Status);
public sealed record ReportUserActivityRequest(long IdleMilliseconds);
public sealed record ReportUserActivityResponse();
/// <summary>
/// ReleaseId is the only parameter in these records with a default, so callers may omit it and get
/// null.
/// </summary>
public sealed record UpdateStatusDto(string State, string Message, string CurrentVersion, string AvailableVersion, string Channel, bool AutoCheck, string? ReleaseId = null);
public sealed record UsbDeviceDto(string InstanceId, string FriendlyName, bool Connected);
public sealed record GetUsbInventoryRequest();
public sealed record GetUsbInventoryResponse(IReadOnlyList<UsbDeviceDto> Devices);
public sealed record UsbPolicyDto(string Mode, bool ScanOnInsert);
public sealed record GetUsbPolicyRequest();
public sealed record GetUsbPolicyResponse(UsbPolicyDto Policy);
