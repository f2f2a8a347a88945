namespace LanteLin.Core.Quarantine;

/// <summary>
/// <see cref="IQuarantineDirectoryHardener"/> that only ensures the quarantine
/// directory exists and reports that no OS ACL hardening was applied.
/// </summary>
public sealed class BestEffortQuarantineHardener : IQuarantineDirectoryHardener
{
    public QuarantineHardeningResult Harden(string directory)
    {
        // A blank path would make CreateDirectory throw less clearly, so it is rejected here
        // first.
        if (string.IsNullOrWhiteSpace(directory))
            throw new ArgumentException("Directory is required.", nameof(directory));

        // CreateDirectory does nothing if the folder exists, so Harden can run on every start.
        Directory.CreateDirectory(directory);
        // Applied stays false because no ACL was set; reporting true would overstate the
        // protection.
        return new QuarantineHardeningResult(
            Applied: false,
            Mode: "dev-fallback",
            Message: $"Quarantine directory ready at '{directory}'. " +
                     "OS ACL hardening not applied (dev/console mode); the installed service restricts access to SYSTEM + Administrators.");
    }
}
