/*
 * Loads a JSON manifest that lists signed driver artifacts from a fixed file under the common
 * application data folder, then turns it into immutable records. CanonicalManifestSource.Load
 * reads the text and passes it to ManifestParser.Parse. Failures on this path become a
 * ManifestLoadResult with a null manifest and a reason code rather than an exception. A missing or
 * unreadable file gives ManifestUnavailable, and anything the parser rejects gives
 * ManifestInvalid. Because Parse rejects duplicate id and pack-version pairs, Find can rely on
 * SingleOrDefault.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanteLin.Service.Drivers;

/// <summary>
/// Modelo del manifiesto firmado de los artefactos del driver: identidad de
/// cada fichero (nombre, SHA-256 y tamaño), artefactos por id y versión de
/// paquete, y resultado de la carga (fail-closed: sin manifiesto válido el
/// resultado lleva un código de razón de fallo).
/// </summary>
public sealed record ManifestFileIdentity(string Name, string Sha256, long Bytes);
public sealed record ManifestArtifact(
    string Id,
    string PackVersion,
    IReadOnlyList<ManifestFileIdentity> Files,
    string SignatureAuthority);

public sealed record SignedArtifactManifest(
    int ManifestVersion,
    IReadOnlyList<ManifestArtifact> Artifacts)
{
    /// <summary>
    /// Matches id and pack version case-insensitively and returns null when nothing matches.
    /// SingleOrDefault would throw on two matches, but manifests built by Parse never hold one.
    /// </summary>
    public ManifestArtifact? Find(string id, string packVersion) =>
        Artifacts.SingleOrDefault(a =>
            string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(a.PackVersion, packVersion, StringComparison.OrdinalIgnoreCase));
}

public sealed record ManifestLoadResult(SignedArtifactManifest? Manifest, DriverReasonCode Reason)
{

    /// <summary>
    /// Ok always pairs a manifest with DriverReasonCode.Ok, and Fail always pairs null with the
    /// failure reason, so Loaded and Reason stay consistent.
    /// </summary>
    public bool Loaded => Manifest is not null;
    public static ManifestLoadResult Ok(SignedArtifactManifest m) => new(m, DriverReasonCode.Ok);
    public static ManifestLoadResult Fail(DriverReasonCode reason) => new(null, reason);
}

/// <summary>
/// Carga el manifiesto firmado desde
/// ProgramData\LanteLin\Drivers\signed-artifacts.manifest.json.
/// </summary>
public sealed class CanonicalManifestSource : ISignedArtifactManifestSource
{
    private const string ProductFolder = "LanteLin";
    private const string DriversFolder = "Drivers";
    private const string FileName = "signed-artifacts.manifest.json";

    /// <summary>
    /// The path is rebuilt from the environment on every access, so a changed special-folder
    /// location is picked up.
    /// </summary>
    public static string CanonicalPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        ProductFolder,
        DriversFolder,
        FileName);

    public ManifestLoadResult Load()
    {
        string path = CanonicalPath;
        string raw;
        try
        {
            // The existence check and the read share one try. A file removed after the check, or
            // one that cannot be opened, lands in the catch and gets the same ManifestUnavailable
            // reason.
            if (!File.Exists(path))
                return ManifestLoadResult.Fail(DriverReasonCode.ManifestUnavailable);
            raw = File.ReadAllText(path);
        }
        catch
        {
            return ManifestLoadResult.Fail(DriverReasonCode.ManifestUnavailable);
        }
        return ManifestParser.Parse(raw);
    }
}

/// <summary>
/// Parseo y validación puros del manifiesto de integridad de artefactos.
/// Fail-closed: manifiesto ilegible, formato inválido o identidad incompleta
/// ⇒ fallo explícito. No toca el sistema de ficheros ni valida firmas; aquí
/// se decide sólo si el manifiesto es utilizable.
/// </summary>
public static class ManifestParser
{
    /// <summary>
    /// Property names match in any case, and JSON comments in the manifest are skipped instead of
    /// failing the parse.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.General)
    {
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    public static ManifestLoadResult Parse(string json)
    {
        try
        {
            // A literal null document gives a null object, and missing fields or a zero version
            // are rejected below. Malformed JSON or a wrongly typed value throws and ends at the
            // catch as ManifestInvalid.
            var raw = JsonSerializer.Deserialize<RawManifest>(json, Options);
            if (raw is null || raw.ManifestVersion <= 0 || raw.Artifacts is null || raw.Artifacts.Count == 0)
                return ManifestLoadResult.Fail(DriverReasonCode.ManifestInvalid);

            var artifacts = new List<ManifestArtifact>(raw.Artifacts.Count);
            // The first bad artifact or file rejects the whole manifest, so there is never a
            // partial result.
            foreach (var ra in raw.Artifacts)
            {
                // Signature?.Authority covers a missing signature object; the null-forgiving
                // operator used later depends on this check.
                if (string.IsNullOrWhiteSpace(ra.Id) || string.IsNullOrWhiteSpace(ra.PackVersion)
                    || ra.Files is null || ra.Files.Count == 0
                    || string.IsNullOrWhiteSpace(ra.Signature?.Authority))
                    return ManifestLoadResult.Fail(DriverReasonCode.ManifestInvalid);

                var files = new List<ManifestFileIdentity>(ra.Files.Count);
                foreach (var rf in ra.Files)
                {
                    // Every file needs a name, a hash and a positive size. Only the hash is
                    // trimmed; the name is kept as written.
                    if (string.IsNullOrWhiteSpace(rf.Name) || string.IsNullOrWhiteSpace(rf.Sha256) || rf.Bytes <= 0)
                        return ManifestLoadResult.Fail(DriverReasonCode.ManifestInvalid);
                    files.Add(new ManifestFileIdentity(rf.Name, rf.Sha256.Trim(), rf.Bytes));
                }

                artifacts.Add(new ManifestArtifact(ra.Id, ra.PackVersion, files, ra.Signature!.Authority));
            }

            // No puede haber dos artefactos con el mismo id+packVersion (ambigüedad de confianza).
            if (artifacts.GroupBy(a => (a.Id.ToUpperInvariant(), a.PackVersion.ToUpperInvariant()))
                         .Any(g => g.Count() > 1))
                return ManifestLoadResult.Fail(DriverReasonCode.ManifestInvalid);

            return ManifestLoadResult.Ok(new SignedArtifactManifest(raw.ManifestVersion, artifacts));
        }
        catch
        {
            return ManifestLoadResult.Fail(DriverReasonCode.ManifestInvalid);
        }
    }

    // --- DTOs internos (Json) -------------------------------------------------
    private sealed class RawManifest
    {
        [JsonPropertyName("manifestVersion")] public int ManifestVersion { get; set; }
        [JsonPropertyName("artifacts")] public List<RawArtifact>? Artifacts { get; set; }
    }

    private sealed class RawArtifact
    {
        /// <summary>
        /// These defaults cover absent properties. An explicit JSON null still sets null, and
        /// IsNullOrWhiteSpace in Parse rejects both cases.
        /// </summary>
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("packVersion")] public string PackVersion { get; set; } = "";
        [JsonPropertyName("files")] public List<RawFile>? Files { get; set; }
        [JsonPropertyName("signature")] public RawSignature? Signature { get; set; }
    }

    private sealed class RawFile
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
        [JsonPropertyName("bytes")] public long Bytes { get; set; }
    }

    private sealed class RawSignature
    {
        [JsonPropertyName("authority")] public string Authority { get; set; } = "";
    }
}
