/*
 * Drives the data-protection command handler over files created in a scratch folder. It covers the
 * PII scanner, the sensitive-file scanner, and the shredder with its audit log. Each test writes
 * its own file tree, then checks the response counts, categories or outcomes.
 */
using LanteLin.Contracts;
using LanteLin.Core.DataProtection;

namespace LanteLin.Tests.Core.DataProtection;

public sealed class DataProtectionTests : IDisposable
{
    private readonly ScratchFolder _dir = new();
    private readonly DataProtectionCommandHandler _handler;

    public DataProtectionTests()
    {
        _handler = new DataProtectionCommandHandler(new FileShredder(), new SensitiveFileScanner(), new PiiScanner(),
            new ShredAuditStore(Path.Combine(_dir.Path, "audit", "shred.log")));
    }

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task Pii_scan_counts_each_kind_and_rejects_non_luhn_cards()
    {
        // One line holds one of each PII kind plus a card number that fails the Luhn check, which
        // is why the expected card count is 1, not 2.
        _dir.File("data/customers.csv",
            "ssn 123-45-6789, card 4111 1111 1111 1111, bad card 4111 1111 1111 1112, mail jo@example.com, call (555) 123-4567");
        _dir.File("data/readme.txt", "nothing personal here");
        // The image holds an SSN but is not among the scanned files, so files with this extension
        // are skipped.
        _dir.File("data/photo.jpg", "123-45-6789");

        ScanPiiResponse r = await _handler.ScanPiiAsync(new ScanPiiRequest(Path.Combine(_dir.Path, "data")), CancellationToken.None);

        // Two files are scanned (the csv and the txt), and only the csv has PII.
        Assert.Equal(2, r.FilesScanned);
        PiiFileDto file = Assert.Single(r.Files);
        Assert.Equal((1, 1, 1, 1), (file.Ssn, file.CreditCard, file.Email, file.Phone));
        Assert.Equal(1, r.FilesWithPii);
    }

    [Fact]
    public async Task Sensitive_scan_matches_kinds_and_whole_words_only()
    {
        _dir.File("docs/id_rsa", "k");
        _dir.File("docs/vault.kdbx", "k");
        _dir.File("docs/my-passport-scan.pdf", "k");
        // This name contains "ssn" inside a longer word and must not match, showing that matching
        // is by whole word; the holiday file matches no kind at all.
        _dir.File("docs/ssnotes.txt", "k");
        _dir.File("docs/holiday.txt", "k");

        ScanSensitiveFilesResponse r = await _handler.ScanSensitiveAsync(new ScanSensitiveFilesRequest(Path.Combine(_dir.Path, "docs")), CancellationToken.None);

        // Three matches: the key file, the password database and the passport scan.
        Assert.Equal(3, r.Total);
        Assert.False(r.Truncated);
        Assert.Equal(
            new[] { "Identity document", "Password database", "Private key / certificate" },
            r.Files.Select(f => f.Category).OrderBy(c => c).ToArray());
    }

    [Fact]
    public async Task Shredder_guard_rails_refuse_directories_and_app_files_and_every_attempt_is_audited()
    {
        string victim = _dir.File("secret.txt", "top secret");

        // Requests in order: a directory, a path under the application base, a missing file and
        // finally the real file.
        ShredFileResponse folder = await _handler.ShredAsync(new ShredFileRequest(_dir.Path), CancellationToken.None);
        ShredFileResponse own = await _handler.ShredAsync(new ShredFileRequest(Path.Combine(AppContext.BaseDirectory, "any.dll")), CancellationToken.None);
        ShredFileResponse missing = await _handler.ShredAsync(new ShredFileRequest(Path.Combine(_dir.Path, "gone.txt")), CancellationToken.None);
        // The second argument is the number of overwrite passes.
        ShredFileResponse done = await _handler.ShredAsync(new ShredFileRequest(victim, 3), CancellationToken.None);

        Assert.Equal(("Refused", "Refused", "NotFound", "Shredded"), (folder.Outcome, own.Outcome, missing.Outcome, done.Outcome));
        Assert.False(File.Exists(victim));
        GetShredHistoryResponse history = await _handler.GetShredHistoryAsync(new GetShredHistoryRequest(), CancellationToken.None);
        // History comes back newest first, the reverse of the request order, and has one entry per
        // attempt, refusals included.
        Assert.Equal(new[] { "Shredded", "NotFound", "Refused", "Refused" }, history.Items.Select(i => i.Outcome).ToArray());
    }
}
