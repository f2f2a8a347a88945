namespace LanteLin.Ipc.Client;

/// <summary>
/// One observation's evidence for one checked area. The default value means the observation has
/// not reported yet (shown as checking); Unknown means it reported but could not establish a state.
/// </summary>
public enum SimpleEvidence
{
    Reaching = 0,
    Healthy,
    Unhealthy,
    Unknown,
    // The names the Simple view models use for the same values.
    Problem = Unhealthy,
    Concern = Unhealthy,
    Satisfied = Healthy,
    Unavailable = Reaching,
}

/// <summary>The overall readiness verdict derived from the mandatory evidence.</summary>
public enum SimpleVerdict
{
    Checking = 0,
    Protected,
    NeedsAttention,
    Unestablished,
    AttentionNeeded = NeedsAttention,
    Unknown = Checking,
}

/// <summary>The mandatory prerequisites of protection, one per verdict input.</summary>
public enum SimpleMandatory
{
    Service,
    RealtimeMonitoring,
    VerdictCapability,
    Monitor = RealtimeMonitoring,
    MalwareEngine = VerdictCapability,
}

/// <summary>Non-mandatory concerns; the declaration order is the display order.</summary>
public enum SimpleConcern
{
    TamperPosture,
    WindowsFirewall,
    DefinitionsOutdated,
    SystemExploitMitigations,
    SelfProtection = TamperPosture,
    FirewallPolicyPresence = WindowsFirewall,
    DefinitionsFreshness = DefinitionsOutdated,
}
