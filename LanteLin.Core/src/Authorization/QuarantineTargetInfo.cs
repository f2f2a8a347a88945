/*
 * Holds two strings, OriginalPath and Sha256, in a record that compares by value.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using LanteLin.Contracts;

namespace LanteLin.Core.Authorization;

public sealed record QuarantineTargetInfo(string OriginalPath, string Sha256);
