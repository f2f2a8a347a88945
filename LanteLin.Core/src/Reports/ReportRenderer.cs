using System.Globalization;
using System.Text;
using System.Text.Json;
using LanteLin.Contracts;

namespace LanteLin.Core.Reports;

/// <summary>
/// Turns the already-assembled <see cref="ReportDto"/> into on-disk text for an export: a
/// plain-text report, CSV rows, HTML, or pretty JSON mirroring the DTO. Pure and side-effect free —
/// no I/O, no clock, no logging — so the same report always renders byte-identical output.
/// </summary>
public static class ReportRenderer
{
    /// <summary>Renders a report in the requested format.</summary>
    public static string Render(ReportDto report, ReportFormat format)
    {
        ArgumentNullException.ThrowIfNull(report);
        // Any format other than Json, Csv or Html, including undefined enum values, falls back to
        // plain text.
        return format switch
        {
            ReportFormat.Json => RenderJson(report),
            ReportFormat.Csv => RenderCsv(report),
            ReportFormat.Html => RenderHtml(report),
            _ => RenderText(report),
        };
    }

    /// <summary>Default file name, e.g. <c>LanteLin-Scan-20260707-101500.txt</c> (UTC stamp).</summary>
    public static string FileName(ReportDto report, ReportFormat format)
    {
        ArgumentNullException.ThrowIfNull(report);
        string ext = format switch
        {
            ReportFormat.Json => "json",
            ReportFormat.Csv => "csv",
            ReportFormat.Html => "html",
            _ => "txt",
        };
        // Invariant culture keeps digits and separators stable; 7 July 2026 10:15:00 gives
        // "20260707-101500".
        string stamp = report.GeneratedUtc.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        return $"LanteLin-{report.Kind}-{stamp}.{ext}";
    }

    private static string RenderJson(ReportDto report) =>
        JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true });

    private static string RenderText(ReportDto report)
    {
        var sb = new StringBuilder();
        sb.AppendLine(report.Title);
        // The underline matches the title's character count, which is exact only for
        // one-char-per-glyph text.
        sb.AppendLine(new string('=', report.Title.Length));
        // This timestamp uses the current culture's formatting, unlike the invariant one in the
        // file name.
        sb.AppendLine($"Generated (UTC): {report.GeneratedUtc:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Edition: {report.Edition}");
        sb.AppendLine($"Overall: {report.OverallRating} ({report.OverallScore}/100)");
        sb.AppendLine();

        foreach (ReportSectionDto section in report.Sections)
        {
            sb.AppendLine(section.Title);
            sb.AppendLine(new string('-', section.Title.Length));
            foreach (ReportRowDto row in section.Rows)
            {
                sb.AppendLine($"  {row.Field}: {row.Value}");
            }
            sb.AppendLine();
        }

        return sb.ToString();
    }

    private static string RenderCsv(ReportDto report)
    {
        var sb = new StringBuilder();
        // The header is always written, so a report with no rows still yields one line.
        sb.AppendLine("Section,Field,Value");
        foreach (ReportSectionDto section in report.Sections)
        {
            foreach (ReportRowDto row in section.Rows)
            {
                // Section title repeats on every row so each CSV line stands alone when sorted or
                // filtered.
                sb.AppendLine($"{Csv(section.Title)},{Csv(row.Field)},{Csv(row.Value)}");
            }
        }

        return sb.ToString();
    }

    // RFC 4180 quoting: wrap the field in quotes and double any embedded quote when the field
    // holds a comma, quote, or line break; otherwise emit it bare.
    private static string Csv(string value)
    {
        value ??= string.Empty;
        // Example: a,"b" becomes "a,""b""" with outer quotes added.
        if (value.Contains('"') || value.Contains(',') || value.Contains('\n') || value.Contains('\r'))
        {
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        return value;
    }

    // Print/HTML export: a self-contained document (inline CSS, no external resources) so the
    // exported file renders identically anywhere and needs no network or extra reader. Every
    // dynamic value is HTML-escaped, so arbitrary detection output can never inject markup.
    private static string RenderHtml(ReportDto report)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(Html(report.Title)).AppendLine("</title>");
        sb.AppendLine("<style>body{font-family:Segoe UI,Arial,sans-serif;margin:2em;color:#222}" +
                      "h1{font-size:1.6em}h2{font-size:1.15em;border-bottom:1px solid #ccc;padding-bottom:4px;margin-top:1.4em}" +
                      "table{border-collapse:collapse;width:100%}td{padding:4px 8px;border-bottom:1px solid #eee}" +
                      "td.k{color:#555;width:40%}.meta{color:#666}</style></head><body>");
        sb.Append("<h1>").Append(Html(report.Title)).AppendLine("</h1>");
        sb.Append("<p class=\"meta\">Generated (UTC): ").Append(Html(report.GeneratedUtc.ToString("yyyy-MM-dd HH:mm:ss")))
          .Append(" &middot; Edition: ").Append(Html(report.Edition))
          .Append(" &middot; Overall: ").Append(Html($"{report.OverallRating} ({report.OverallScore}/100)")).AppendLine("</p>");

        // A contents list only pays off with two or more sections; the anchors below exist
        // regardless.
        if (report.Sections.Count > 1)
        {
            sb.AppendLine("<h2>Contents</h2><ul>");
            for (int i = 0; i < report.Sections.Count; i++)
            {
                // Anchors use the section index, not the title, so duplicate or odd titles still
                // link uniquely.
                sb.Append("<li><a href=\"#sec").Append(i).Append("\">").Append(Html(report.Sections[i].Title)).AppendLine("</a></li>");
            }
            sb.AppendLine("</ul>");
        }

        for (int i = 0; i < report.Sections.Count; i++)
        {
            ReportSectionDto section = report.Sections[i];
            sb.Append("<h2 id=\"sec").Append(i).Append("\">").Append(Html(section.Title)).AppendLine("</h2><table>");
            foreach (ReportRowDto row in section.Rows)
            {
                sb.Append("<tr><td class=\"k\">").Append(Html(row.Field)).Append("</td><td>").Append(Html(row.Value)).AppendLine("</td></tr>");
            }
            sb.AppendLine("</table>");
        }

        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    private static string Html(string value) =>
        (value ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}

/// <summary>Pure "is this day's run due" decision for the periodic report schedule.</summary>
public static class ReportSchedulePolicy
{
    /// <summary>
    /// True when the schedule is enabled, the hour-of-day has reached the scheduled hour, and
    /// the configured period has elapsed since <paramref name="lastRun"/> (I/O-free, testable).
    /// </summary>
    public static bool IsDue(ReportScheduleDto schedule, DateTimeOffset now, DateTimeOffset? lastRun)
    {
        ArgumentNullException.ThrowIfNull(schedule);
        if (!schedule.Enabled)
        {
            return false;
        }

        // Hour is compared in the offset carried by now, so the caller's time zone decides when
        // the day's run starts.
        if (now.Hour < schedule.Hour)
        {
            return false;
        }

        if (lastRun is null)
        {
            return true; // never generated yet — due as soon as its hour has passed
        }

        DateTimeOffset last = lastRun.Value;
        return schedule.Frequency switch
        {
            ScheduleFrequency.Daily => last.Date < now.Date,
            ScheduleFrequency.Weekly => now - last >= TimeSpan.FromDays(7),
            ScheduleFrequency.Monthly => last.Year != now.Year || last.Month != now.Month,
            _ => last.Date < now.Date,
        };
    }
}
