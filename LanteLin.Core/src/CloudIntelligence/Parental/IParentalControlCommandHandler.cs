/*
 * Declares the parental control commands: status and policy reads, two profile changes that share
 * one mutation response type, a destination check and applying a block. Each method maps one
 * request type to its response asynchronously and takes a cancellation token.
 */
using LanteLin.Contracts;

namespace LanteLin.Core.CloudIntelligence.Parental;

public interface IParentalControlCommandHandler
{
    Task<GetParentalStatusResponse> GetStatusAsync(GetParentalStatusRequest request, CancellationToken cancellationToken);
    Task<GetParentalPolicyResponse> GetPolicyAsync(GetParentalPolicyRequest request, CancellationToken cancellationToken);
    Task<ParentalPolicyMutationResponse> SetProfileAsync(SetParentalProfileRequest request, CancellationToken cancellationToken);
    Task<ParentalPolicyMutationResponse> SetActiveProfileAsync(SetActiveProfileRequest request, CancellationToken cancellationToken);
    Task<CheckDestinationResponse> CheckDestinationAsync(CheckDestinationRequest request, CancellationToken cancellationToken);
    Task<ApplyParentalBlockResponse> ApplyBlockAsync(ApplyParentalBlockRequest request, CancellationToken cancellationToken);
}
