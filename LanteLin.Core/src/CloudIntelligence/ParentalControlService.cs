using LanteLin.Contracts;
using LanteLin.Core.CloudIntelligence.Parental;

namespace LanteLin.Core.CloudIntelligence;

/// <summary>
/// Parental Control service (Slice 11) — the <see cref="IParentalControlCommandHandler"/> backing
/// the shell's "Parental Control" page, and the composition point for the policy profiles, the
/// read-only category classification, and the narrow block-plan handoff. It owns:
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item><description>Policy <em>management</em> — <see cref="GetPolicyAsync"/> / profile upsert /
///   active-profile switch — persisted via the host-wired <see cref="ParentalPolicyStore"/>; the
///   policy is sanitized at load.</description></item>
///   <item><description>Destination <em>checking</em> — <see cref="CheckDestinationAsync"/> — a
///   read-only classification (<see cref="ParentalControlPlanner.Plan"/> via
///   <see cref="CategoryIntelligenceService"/>) reported to the shell.</description></item>
///   <item><description>An explicit <b>apply-block</b> — <see cref="ApplyBlockAsync"/> — the only
///   action that acts on the system: the caller names a destination; it is classified and checked
///   against the blocked categories <em>of the active profile</em>; the service routes it into the
///   existing Network Prevention block list <em>only</em> when the host granted the enforcement
///   handler AND the planner can build a block request — otherwise it returns a clear message.
///   Never automatic, never on a timer — purely operator-confirmed.</description></item>
/// </list>
/// Parental Control is operator-configurable, category-based access control — licensed
/// categorization data (a host-wired <see cref="ICategoryProvider"/>) + the existing Network
/// Prevention platform — not an AI monitoring feature. NO AI, NO content inspection, NO keystroke
/// logging, NO screen monitoring/capture, NO app-usage monitoring, NO generic device surveillance.
/// Reads only the host-staged policy file and calls into the injected classification/enforcement
/// handoffs.
/// </remarks>
public sealed class ParentalControlService : IParentalControlCommandHandler
{
    // Honest, constant, unit-testable disclaimer — no AI/monitoring claims: named category-based
    // filtering, licensed categorization, operator policy, Network Prevention.
    public const string Disclaimer =
        "Parental Control is category-based, operator-configurable access control using licensed " +
        "categorization data and the existing Network Prevention platform — policy-driven, " +
        "explainable, and auditable. It does NOT do AI monitoring, content inspection, screen " +
        "monitoring, keystroke logging, or device surveillance. Offline/unknown categories fail " +
        "open (no block). Default OFF. Shipping is gated on the child-privacy/legal review, " +
        "guardian consent, provider license, and browsing-data egress review.";

    /// <summary>
    /// Snapshot of the persisted policy; replaced whole under _gate and never mutated in place, so
    /// readers may copy the reference and use it outside the lock.
    /// </summary>
    private readonly ParentalPolicyStore _store;
    private readonly CategoryIntelligenceService _category;
    private readonly CategoryEvidenceSource _evidenceSource;
    private readonly ParentalControlPlanner _planner;
    /// <summary>
    /// May be null when the host wires no enforcement handler; ApplyBlockAsync then refuses before
    /// doing any classification.
    /// </summary>
    private readonly Core.NetworkPrevention.INetworkPreventionCommandHandler? _prevention;
    private readonly ICategoryProviderRegistry _registry;
    private readonly CategoryIntelligenceOptions _options;
    private ParentPolicy _policy;
    private readonly object _gate = new();

    public ParentalControlService(
        ParentalPolicyStore store,
        CategoryIntelligenceService category,
        CategoryEvidenceSource evidenceSource,
        ParentalControlPlanner planner,
        LanteLin.Core.NetworkPrevention.INetworkPreventionCommandHandler? prevention,
        ICategoryProviderRegistry registry,
        CategoryIntelligenceOptions options)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _category = category ?? throw new ArgumentNullException(nameof(category));
        _evidenceSource = evidenceSource ?? throw new ArgumentNullException(nameof(evidenceSource));
        _planner = planner ?? throw new ArgumentNullException(nameof(planner));
        _prevention = prevention;
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // Load never throws for a missing or corrupt file, so construction proceeds with an empty
        // policy in that case.
        _policy = _store.Load();
    }

    // ---- GetParentalStatus ------------------------------------------------------
    /// <inheritdoc />
    public Task<GetParentalStatusResponse> GetStatusAsync(GetParentalStatusRequest request, CancellationToken cancellationToken)
    {
        ParentPolicy policy;
        // Only the reference is copied under the lock; the records it points to are immutable, so
        // the rest of the method reads a consistent snapshot.
        lock (_gate)
        {
            policy = _policy;
        }

        ICategoryProvider? active = _registry.Active;
        // A registered provider that is not configured counts as no provider, which yields the
        // fail-open detail text.
        bool providerConfigured = active?.IsConfigured == true;
        string detail = !_options.Enabled
            ? "OFF — parental control is opt-in and disabled by default."
            : providerConfigured
                ? $"ON — categorization provider '{active!.Name}' active; {policy.Profiles.Count} profile(s)."
                : "ON, but no categorization provider configured — fail-open (nothing classified, nothing blocked).";

        return Task.FromResult(new GetParentalStatusResponse(new ParentalStatusDto(
            Enabled: _options.Enabled,
            ProviderConfigured: providerConfigured,
            ProviderName: active?.Name ?? "(none)",
            ProfileCount: policy.Profiles.Count,
            ActiveProfileId: policy.ActiveProfileId,
            Summary: detail,
            Disclaimer: Disclaimer)));
    }

    // ---- GetParentalPolicy ------------------------------------------------------
    /// <inheritdoc />
    public Task<GetParentalPolicyResponse> GetPolicyAsync(GetParentalPolicyRequest request, CancellationToken cancellationToken)
    {
        ParentPolicy policy;
        lock (_gate)
        {
            policy = _policy;
        }

        return Task.FromResult(new GetParentalPolicyResponse(
            Profiles: policy.Profiles.Select(ToDto).ToList(),
            ActiveProfileId: policy.ActiveProfileId));
    }

    /// <summary>Upserts a profile (syncs UI edits into the policy) and persists.</summary>
    public Task<ParentalPolicyMutationResponse> SetProfileAsync(SetParentalProfileRequest request, CancellationToken cancellationToken)
    {
        // Rejected before taking the lock; the mutation response still reports the current
        // profiles.
        if (request is null || string.IsNullOrWhiteSpace(request.ProfileId))
        {
            return Task.FromResult(Mutation(ok: false, error: "A profile id is required."));
        }

        lock (_gate)
        {
            // Existing profiles are matched case-insensitively here, while Active and
            // SetActiveProfileAsync match ordinally, so an upsert of "Kids" replaces "kids".
            List<ParentalProfile> profiles = _policy.Profiles
                .Where(p => !string.Equals(p.ProfileId, request.ProfileId, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Categories are normalized to trimmed lower case and deduplicated; e.g. [" Social ",
            // "social", ""] becomes ["social"].
            List<string> categories = (request.BlockedCategories ?? new List<string>())
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => c.Trim().ToLowerInvariant())
                .Distinct()
                .ToList();
            profiles.Add(new ParentalProfile(
                ProfileId: request.ProfileId.Trim(),
                DisplayName: string.IsNullOrWhiteSpace(request.DisplayName) ? request.ProfileId.Trim() : request.DisplayName.Trim(),
                BlockedCategories: categories));
            // Save runs inside the lock so the persisted file follows the same order as in-memory
            // updates; a failed write is swallowed and only the in-memory policy changes.
            _policy = _policy with
            {
                Profiles = profiles,
                ActiveProfileId = string.Equals(_policy.ActiveProfileId, request.ProfileId, StringComparison.OrdinalIgnoreCase)
                    ? request.ProfileId.Trim()
                    : _policy.ActiveProfileId,
            };
            _store.Save(_policy);
        }

        return Task.FromResult(Mutation(ok: true, error: null));
    }

    /// <summary>Sets (or clears, when null) the active profile and persists.</summary>
    public Task<ParentalPolicyMutationResponse> SetActiveProfileAsync(SetActiveProfileRequest request, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // A null id clears the active profile without a lookup; a non-null id must match an
            // existing profile exactly (ordinal).
            if (request?.ProfileId is not null && !_policy.Profiles.Any(p => string.Equals(p.ProfileId, request.ProfileId, StringComparison.Ordinal)))
            {
                return Task.FromResult(Mutation(ok: false, error: "No such profile."));
            }

            _policy = _policy with { ActiveProfileId = request?.ProfileId };
            _store.Save(_policy);
        }

        return Task.FromResult(Mutation(ok: true, error: null));
    }

    // ---- CheckParentalDestination (read-only) -----------------------------------
    /// <inheritdoc />
    public async Task<CheckDestinationResponse> CheckDestinationAsync(CheckDestinationRequest request, CancellationToken cancellationToken)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.Destination))
        {
            return new CheckDestinationResponse(false, "A destination is required.", "Rejected", Array.Empty<ParentalRecommendationDto>());
        }

        CategoryRequest catReq;
        try
        {
            // CategoryRequest validates the destination by throwing ArgumentException, which
            // becomes a "Rejected" response instead of an error.
            catReq = new CategoryRequest(request.Destination);
        }
        catch (ArgumentException ex)
        {
            return new CheckDestinationResponse(false, ex.Message, "Rejected", Array.Empty<ParentalRecommendationDto>());
        }

        IReadOnlyList<CategoryEvidence> evidence = await _category
            .ClassifyAsync(new[] { catReq }, cancellationToken)
            .ConfigureAwait(false);
        // Evidence is handed to the evidence source before the policy is read, so it is submitted
        // even when no profile is active.
        _evidenceSource.Submit(evidence);

        ParentPolicy policy;
        lock (_gate)
        {
            policy = _policy;
        }

        List<ParentalRecommendationDto> recommendations =
            _planner.Plan(evidence, policy.Active).Select(ToDto).ToList();
        // No evidence reports "Unknown" rather than "Allow", so the shell can tell an unclassified
        // site from one classified but not blocked.
        string posture = evidence.Count == 0 ? "Unknown"
            : recommendations.Any(r => r.ShouldBlock) ? "Block"
            : "Allow";
        return new CheckDestinationResponse(true, null, posture, recommendations);
    }

    // ---- ApplyParentalBlock (sole, explicit enforcement path) --------------------
    /// <inheritdoc />
    public async Task<ApplyParentalBlockResponse> ApplyBlockAsync(ApplyParentalBlockRequest request, CancellationToken cancellationToken)
    {
        // Checked first so that without an enforcement handler no classification call is made.
        if (_prevention is null)
        {
            return new ApplyParentalBlockResponse(false,
                "Live blocking isn't available on this build — it needs the Network Protection driver, which ships in a future update. " +
                "Your profiles and blocked categories are still saved and will take effect once the driver is available.", null);
        }
        if (request is null || string.IsNullOrWhiteSpace(request.Destination))
        {
            return new ApplyParentalBlockResponse(false, "A destination is required.", null);
        }

        // The user names a site; we classify it to a category and check the ACTIVE profile's blocked
        // categories. Unclassifiable (e.g. no category provider) or not-in-a-blocked-category -> a
        // clear message, never a silent success.
        CategoryRequest catReq;
        try
        {
            catReq = new CategoryRequest(request.Destination);
        }
        catch (ArgumentException ex)
        {
            return new ApplyParentalBlockResponse(false, ex.Message, null);
        }

        IReadOnlyList<CategoryEvidence> evidence = await _category
            .ClassifyAsync(new[] { catReq }, cancellationToken)
            .ConfigureAwait(false);

        ParentPolicy policy;
        lock (_gate)
        {
            policy = _policy;
        }

        // Only the first blocking recommendation is used; one rule is added per call even if
        // several categories match.
        ParentalRecommendation? blockRec = _planner.Plan(evidence, policy.Active).FirstOrDefault(r => r.ShouldBlock);
        if (blockRec is null)
        {
            return new ApplyParentalBlockResponse(false,
                "This site isn't in a blocked category for the active profile. Parental Control blocks by category, not " +
                "one site at a time — open the profile, add the matching category (e.g. Social Media), activate it, and " +
                "this site will be covered.", null);
        }

        // A false return or a null request both mean the destination cannot be expressed as a
        // block rule.
        if (!_planner.TryBuildBlockRequest(blockRec, request.TtlSeconds, out AddBlockRuleRequest? addReq) || addReq is null)
        {
            return new ApplyParentalBlockResponse(false,
                "Blocking a website by its name (e.g. example.com) needs the Network Protection driver, which ships in a " +
                "future update. Today the enforcement layer matches exact IP addresses only. Your category settings are " +
                "saved and will apply automatically once the driver is available.", null);
        }

        AddBlockRuleResponse added = await _prevention.AddBlockRuleAsync(addReq, cancellationToken).ConfigureAwait(false);
        // The outcome of the prevention layer is passed through as-is, including its error text;
        // the rule id is null when no rule came back.
        return new ApplyParentalBlockResponse(added.Ok, added.Error, added.Rule?.RuleId);
    }

    // ---- mapping ------------------------------------------------------------------
    private ParentalPolicyMutationResponse Mutation(bool ok, string? error)
        => new(
            Ok: ok,
            Error: error,
            Profiles: _policy.Profiles.Select(ToDto).ToList(),
            ActiveProfileId: _policy.ActiveProfileId);

    private static ParentalProfileDto ToDto(ParentalProfile p)
        => new(
            ProfileId: p.ProfileId,
            DisplayName: p.DisplayName,
            BlockedCategories: p.BlockedCategories.ToList());

    private static ParentalRecommendationDto ToDto(ParentalRecommendation r)
        => new(
            Destination: r.Destination,
            CategoryId: r.CategoryId,
            ShouldBlock: r.ShouldBlock,
            Reason: r.Reason);
}
