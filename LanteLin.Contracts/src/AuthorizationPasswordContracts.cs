/*
 * Defines the records exchanged to set, change, remove and use an authorization password, and a
 * check for which commands carry a password.
 */
using System;
using System.Text.Json.Serialization;

namespace LanteLin.Contracts;

public sealed record ConfigureAuthorizationPasswordResponse(bool Success, string Message);

[AttachesAuthorizationPassword]
public sealed record ChangeAuthorizationPasswordRequest(string CurrentPassword, string NewPassword);

public sealed record ChangeAuthorizationPasswordResponse(bool Success, string Message);

[AttachesAuthorizationPassword]
public sealed record RemoveAuthorizationPasswordRequest(string CurrentPassword);

public sealed record RemoveAuthorizationPasswordResponse(bool Success, string Message);

[AttachesAuthorizationPassword]
public sealed record AuthorizeOperationRequest(ProtectedOperationId Operation, string Password,
    string? Target = null, string? CorrelationId = null);

public sealed record AuthorizeOperationResponse(bool Authorized, string? TokenId, DateTimeOffset? ExpiresUtc, string Message);

public static class AuthorizationSensitivity
{
    /// <summary>
    /// Returns true only for these five commands; any other IpcCommand value, including one added
    /// to the enum later, yields false.
    /// </summary>
    public static bool IsPasswordBearing(IpcCommand command) => command is IpcCommand.ConfigureAuthorizationPassword or
        IpcCommand.ChangeAuthorizationPassword or IpcCommand.RemoveAuthorizationPassword or IpcCommand.AuthorizeOperation or
        IpcCommand.AuthorizeRequirement;
}

/// <summary>
/// RequirementId is nullable, unlike the description and reason strings.
/// </summary>
public sealed record AuthorizationRequiredDto(bool AuthorizationRequired, ProtectedOperationId Operation,
    string? RequirementId, string OperationDescription, string Reason);
