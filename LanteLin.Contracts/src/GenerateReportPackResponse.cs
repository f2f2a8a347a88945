/*
 * Immutable record holding a generated report pack's file name, content text and error text.
 */
using System.Text.Json.Serialization;

namespace LanteLin.Contracts;

public sealed record GenerateReportPackResponse(
    string FileName,
    string Content,
    string Error);
