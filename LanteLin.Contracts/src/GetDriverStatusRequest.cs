namespace LanteLin.Contracts;

// GUI to Service: ask for the per-driver verified lifecycle status computed fresh at request time
// (security-model §3.11, threat-model T13/T14).
public sealed record GetDriverStatusRequest;
