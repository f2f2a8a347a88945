namespace LanteLin.Contracts;

/// <summary>Verdict scale shared by the email and messaging-channel scanners.</summary>
public enum EmailThreatLevel
{
    Clean,
    Suspicious,
    Likely_Spam,
    Malicious,
}

/// <summary>Messaging platform a channel scan is about.</summary>
public enum CommChannel
{
    WhatsApp,
}
