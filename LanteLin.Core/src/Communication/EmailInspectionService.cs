/*
 * Loads a .eml file with MimeKit and produces one combined verdict from three sources: each URL in
 * the text and HTML bodies goes through the link-assessment service, each attachment is decoded to
 * a temporary file, run through the injected file scan and deleted, and SpamHeuristics scores the
 * headers and body. The verdict's level follows a fixed precedence: file or link threats first,
 * then spam. A successful inspection appends a summary row to the mail audit store, and that store
 * is the source for the history request.
 */
using System.Text.RegularExpressions;
using MimeKit;
using LanteLin.Contracts;
using LanteLin.Core.Scanning;
using LanteLin.Core.WebProtection;
using LanteLin.Engines.Abstractions;

namespace LanteLin.Core.Communication;

/// <summary>
/// Backs the <see cref="IEmailProtectionCommandHandler"/> contract. Composes the
/// merged file scan and the link-assessment service over a .eml message: each
/// attachment is decoded to a temp file and scanned, each URL is evaluated, and a
/// transparent header/body/spoofing heuristic yields a spam verdict. Every
/// inspected message is recorded in the mail audit store.
/// </summary>
public sealed class EmailInspectionService : IEmailProtectionCommandHandler
{
    // File scanning reuses the merged verdict of the scanner; a lambda keeps
    // .Core free of a reference to the scanner host.
    private readonly Func<string, CancellationToken, Task<MergedVerdict>> _scanFile;
    private readonly IUrlAssessmentService _urls;
    private readonly IMailAuditStore _audit;
    /// <summary>
    /// Attachments are decoded into this folder one at a time and deleted after scanning. The
    /// folder is created on each inspection, not in the constructor.
    /// </summary>
    private readonly string _tempDir;

    // Per-attachment size cap: skip (don't fail) oversized attachments.
    private const long MaxAttachmentBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Upper bound on the rows the audit store returns to a history request.
    /// </summary>
    private const int HistoryCap = 200;

    public EmailInspectionService(
        Func<string, CancellationToken, Task<MergedVerdict>> scanFile,
        IUrlAssessmentService urls,
        IMailAuditStore audit,
        string tempDir)
    {
        _scanFile = scanFile ?? throw new ArgumentNullException(nameof(scanFile));
        _urls = urls ?? throw new ArgumentNullException(nameof(urls));
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
        _tempDir = tempDir ?? throw new ArgumentNullException(nameof(tempDir));
    }

    /// <summary>
    /// Thin wrapper: all of the work, including the audit append, happens in InspectAsync.
    /// </summary>
    public async Task<ScanEmailResponse> ScanEmailAsync(
        ScanEmailRequest request, CancellationToken cancellationToken) =>
        new ScanEmailResponse(await InspectAsync(request.Path, cancellationToken)
            .ConfigureAwait(false));

    public async Task<GetMailHistoryResponse> GetMailHistoryAsync(
        GetMailHistoryRequest request, CancellationToken cancellationToken) =>
        new GetMailHistoryResponse(await _audit.ReadAsync(HistoryCap, cancellationToken)
            .ConfigureAwait(false));

    public async Task<EmailScanResultDto> InspectAsync(string emlPath, CancellationToken cancellationToken)
    {
        if (!File.Exists(emlPath))
        {
            throw new FileNotFoundException("Email file not found.", emlPath);
        }

        MimeMessage msg;
        // The whole message is parsed into memory, and the file handle is released before any slow
        // URL or attachment work starts.
        await using (FileStream fs = File.OpenRead(emlPath))
        {
            msg = await MimeMessage.LoadAsync(fs, cancellationToken).ConfigureAwait(false);
        }

        string subject = string.IsNullOrWhiteSpace(msg.Subject) ? "(no subject)" : msg.Subject;
        MailboxAddress? fromBox = msg.From.Mailboxes.FirstOrDefault();
        string fromAddr = fromBox?.Address ?? string.Empty;
        string fromName = fromBox?.Name ?? string.Empty;
        string from = fromName.Length > 0 ? $"{fromName} <{fromAddr}>"
            : (fromAddr.Length > 0 ? fromAddr : "(unknown)");

        // Text and HTML are joined so that URLs from both bodies are found in one pass. The HTML
        // markup also counts toward the body length used by the "little text" spam rule.
        string body = (msg.TextBody ?? string.Empty) + "\n" + (msg.HtmlBody ?? string.Empty);

        // URLs in body/HTML, deduped, evaluated through the same link-safety core
        // the extension uses.
        var urlResults = new List<EmailUrlResultDto>();
        int highRisk = 0;
        // URLs are evaluated one after another. If an evaluation throws, that URL is dropped from
        // both the result list and the counts, so UrlCount reflects only URLs that were assessed.
        foreach (var u in ExtractUrls(body))
        {
            cancellationToken.ThrowIfCancellationRequested();
            UrlAssessment a;
            try { a = await _urls.EvaluateAsync(u, cancellationToken).ConfigureAwait(false); }
            catch { continue; }
            // A link counts as dangerous if the service recommends blocking it or rates it High or
            // above. A single such link makes the whole message Malicious.
            if (a.RecommendedAction == UrlBlockAction.Block || a.Risk >= UrlRiskLevel.High) highRisk++;
            urlResults.Add(new EmailUrlResultDto(u, a.Risk.ToString(), a.RecommendedAction.ToString(), a.Recommendation));
        }

        var attResults = new List<EmailAttachmentResultDto>();
        int malicious = 0, suspicious = 0;
        Directory.CreateDirectory(_tempDir);

        // Only MimePart attachments are scanned; other entity types in the attachment list are
        // filtered out here.
        foreach (var part in msg.Attachments.OfType<MimePart>())
        {
            cancellationToken.ThrowIfCancellationRequested();
            string attName = string.IsNullOrWhiteSpace(part.FileName) ? "attachment.bin" : part.FileName;
            if (part.Content is null)
            {
                // A part without content is reported with size 0 and is never written to disk or
                // scanned.
                attResults.Add(new EmailAttachmentResultDto(attName, 0, "Empty", null, ThreatCategory.Unknown, null));
                continue;
            }

            // The GUID prefix keeps two attachments with the same name from colliding.
            // Path.GetFileName removes any directory portion of the sender-supplied name, so the
            // file stays inside _tempDir.
            string temp = Path.Combine(_tempDir, Guid.NewGuid().ToString("N") + "_" + Path.GetFileName(attName));
            long size = 0;
            try
            {
                await using (FileStream fs = File.Create(temp))
                {
                    await part.Content.DecodeToAsync(fs, cancellationToken).ConfigureAwait(false);
                }
                // The size is the decoded length, measured after the whole attachment has already
                // been written. An oversized file therefore still costs disk space until the
                // finally block deletes it.
                size = new FileInfo(temp).Length;
                if (size > MaxAttachmentBytes)
                {
                    attResults.Add(new EmailAttachmentResultDto(attName, size, "Skipped (too large)", null, ThreatCategory.Unknown, null));
                    // This continue runs inside the try block, so the finally cleanup still
                    // deletes the oversized temp file.
                    continue;
                }

                MergedVerdict r = await _scanFile(temp, cancellationToken).ConfigureAwait(false);
                if (r.Outcome == EngineOutcome.Infected) malicious++;
                else if (r.Outcome == EngineOutcome.Suspicious) suspicious++;
                attResults.Add(new EmailAttachmentResultDto(attName, size, r.Outcome.ToString(), r.ThreatName, r.Category, r.LeadEngineId));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                attResults.Add(new EmailAttachmentResultDto(attName, size, "Error", ex.Message, ThreatCategory.Unknown, null));
            }
            finally
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch { /* best effort */ }
            }
        }

        // Only URLs that were evaluated successfully feed the link-count rules.
        SpamScore spam = SpamHeuristics.Compute(subject, body, fromAddr, fromName, urlResults.Count, highRisk);

        // Precedence example: one Suspicious attachment plus a spam score of 80 yields Suspicious.
        // The spam verdict only decides the level when there is no file or link finding.
        EmailThreatLevel level = malicious > 0 || highRisk > 0 ? EmailThreatLevel.Malicious
            : suspicious > 0 ? EmailThreatLevel.Suspicious
            : spam.IsSpam ? EmailThreatLevel.Likely_Spam
            : EmailThreatLevel.Clean;

        string summary = level switch
        {
            EmailThreatLevel.Malicious => $"Malicious: {malicious} infected attachment(s), {highRisk} dangerous link(s).",
            EmailThreatLevel.Suspicious => $"Suspicious: {suspicious} attachment(s) need review.",
            EmailThreatLevel.Likely_Spam => $"Likely spam (score {spam.Score}/100): {spam.Reason}",
            _ => "No threats or spam detected.",
        };

        // A MinValue date is treated as "no date" instead of being reported as year one.
        DateTimeOffset? sent = msg.Date == DateTimeOffset.MinValue ? null : msg.Date.ToUniversalTime();

        var dto = new EmailScanResultDto(
            Subject: subject,
            From: from,
            DateUtc: sent,
            Level: level,
            SpamScore: spam.Score,
            IsSpam: spam.IsSpam,
            SpamReason: spam.Reason,
            AttachmentCount: attResults.Count,
            MaliciousAttachments: malicious,
            UrlCount: urlResults.Count,
            HighRiskUrls: highRisk,
            Attachments: attResults,
            Urls: urlResults,
            Summary: summary);

        // The audit row is written only after the full result is built. An exception earlier in
        // the method means no row is recorded.
        await _audit.AppendAsync(new MailAuditEntryDto(
            Id: Guid.NewGuid().ToString("N"),
            TimestampUtc: DateTimeOffset.UtcNow,
            Subject: subject,
            From: from,
            Level: level,
            SpamScore: spam.Score,
            MaliciousAttachments: malicious,
            HighRiskUrls: highRisk), cancellationToken).ConfigureAwait(false);

        return dto;
    }

    // ---------------- URL extraction ----------------

    private static readonly Regex UrlRegex = new(
        @"https?://[^\s""'<>)\]}]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Dedup + trailing-punctuation trim.</summary>
    public static IEnumerable<string> ExtractUrls(string? text)
    {
        // Null or empty text produces an empty sequence.
        if (string.IsNullOrEmpty(text)) yield break;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in UrlRegex.Matches(text))
        {
            string value = m.Value.TrimEnd('.', ',', ')', ']', '}', '"', '\'', ';');
            if (value.Length > 0 && seen.Add(value)) yield return value;
        }
    }
}

/// <summary>Spam score (0-100), verdict and the explanation shown to the user.</summary>
public sealed record SpamScore(int Score, bool IsSpam, string Reason);

/// <summary>
/// Transparent spam heuristics (header/body/bulk/spoofing) in rule-based form —
/// every point is explained in the Reason string the user sees. This only
/// classifies mail you have chosen to scan. Deterministic.
/// </summary>
public static class SpamHeuristics
{
    /// <summary>
    /// Each phrase is matched as a substring of the lowercased subject plus body, and counts at
    /// most once however often it appears.
    /// </summary>
    private static readonly string[] SpamPhrases = new[]
    {
        "viagra", "lottery", "winner", "you have won", "free money", "click here",
        "act now", "limited time", "verify your account", "update your password",
        "wire transfer", "nigerian prince", "risk-free", "100% free", "cash bonus",
        "work from home", "weight loss", "be your own boss", "this is not spam",
        "congratulations you", "claim your prize", "final notice", "suspended account",
        "confirm your identity", "miracle", "guaranteed income",
    };

    /// <summary>
    /// Brands are matched as substrings, so the generic "bank" entry matches any display name that
    /// contains that word.
    /// </summary>
    private static readonly string[] SpoofBrands = new[]
    {
        "paypal", "amazon", "microsoft", "apple", "bank", "netflix",
        "google", "facebook", "instagram",
    };

    /// <summary>
    /// A message is flagged as spam when its clamped score reaches 50.
    /// </summary>
    public const int SpamThreshold = 50;

    public static SpamScore Compute(string subject, string body, string fromAddress, string fromDisplayName,
        int urlCount, int highRiskUrlCount)
    {
        subject ??= string.Empty; body ??= string.Empty;
        fromAddress ??= string.Empty; fromDisplayName ??= string.Empty;

        string all = (subject + " " + body).ToLowerInvariant();
        int score = 0;
        var reasons = new List<string>();

        // Each distinct phrase adds 12 points, capped at 40: two hits give 24, and four hits give
        // 48, cut to 40.
        int phraseHits = SpamPhrases.Count(p => all.Contains(p));
        if (phraseHits > 0)
        {
            score += Math.Min(40, phraseHits * 12);
            reasons.Add($"{phraseHits} spam phrase(s)");
        }

        // The all-caps rule needs at least six letters, so a subject like "FREE!!!" (four letters)
        // is never flagged for caps.
        var subjLetters = subject.Where(char.IsLetter).ToArray();
        if (subjLetters.Length >= 6 && subjLetters.All(char.IsUpper)) { score += 15; reasons.Add("all-caps subject"); }
        if (subject.Count(c => c == '!') >= 3) { score += 10; reasons.Add("excessive '!'"); }
        // Matches a currency symbol followed by at most one space and a digit, such as "$500" or
        // "€ 20".
        if (Regex.IsMatch(subject, @"[$€£₹]\s?\d")) { score += 10; reasons.Add("money in subject"); }

        // One dangerous link adds 20 points, and two or more add the 30-point cap.
        if (highRiskUrlCount > 0) { score += Math.Min(30, highRiskUrlCount * 20); reasons.Add($"{highRiskUrlCount} high-risk link(s)"); }
        if (urlCount >= 3 && body.Length < 400) { score += 10; reasons.Add("many links, little text"); }

        // Spoofing: a brand name in the display name but not in the sending domain.
        if (fromDisplayName.Length > 0 && fromAddress.Contains('@'))
        {
            // The domain is everything after the first '@'. Because the check is a substring test,
            // a display name "PayPal" sent from a domain containing "paypal" anywhere is not
            // flagged. The break limits this rule to 20 points.
            string domain = fromAddress[(fromAddress.IndexOf('@') + 1)..].ToLowerInvariant();
            string display = fromDisplayName.ToLowerInvariant();
            foreach (var brand in SpoofBrands)
            {
                if (display.Contains(brand) && !domain.Contains(brand))
                {
                    score += 20; reasons.Add($"display name '{brand}' ≠ sender domain"); break;
                }
            }
        }

        // The rule maxima add up to 135, so the clamp matters. For example, phrases 40 + caps 15 +
        // links 30 + spoofing 20 = 105, which is reported as 100.
        score = Math.Clamp(score, 0, 100);
        string reason = reasons.Count == 0 ? "No strong spam signals." : string.Join("; ", reasons) + ".";
        return new SpamScore(score, score >= SpamThreshold, reason);
    }
}
