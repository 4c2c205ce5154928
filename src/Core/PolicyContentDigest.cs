using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Canonical digest of a <see cref="PolicySnapshot"/> — the identity of the
/// control set that was actually assessed.
///
/// Design rules:
///   1. Controls are ordinal-sorted by ControlIdentifier + Version, so the
///      order in which they were captured does not move the digest.
///   2. The canonicalizer below is a manifest contract. Its exact shape
///      (v, policyId, policyName, policyVersion, controls[], id, version, title,
///      severity, clause) is published in OUTPUT_CONTRACT.md; bumping
///      the contract version bumps every manifest digest, so don't do it casually.
/// </summary>
public static class PolicyContentDigest
{
    public const int CanonicalVersion = 1;

    /// <summary>
    /// Lowercase hex of a SHA-256 hash, so always 64 characters.
    /// </summary>
    public static string Compute(PolicySnapshot snapshot)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Canonicalize(snapshot)))).ToLowerInvariant();

    internal static string Canonicalize(PolicySnapshot snapshot)
    {
        using var stream = new MemoryStream();
        // Leaving this block disposes and flushes the writer; reading the stream before then could
        // give truncated JSON.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false }))
        {
            writer.WriteStartObject();
            // Compact output and the writer's default escaping are part of the canonical bytes;
            // changing either moves every digest.
            writer.WriteNumber("v", CanonicalVersion);
            // "D" gives the fixed 36-character hyphenated form whatever text the Guid came from.
            writer.WriteString("policyId", snapshot.PolicyId.ToString("D"));
            writer.WriteString("policyName", snapshot.PolicyName);
            writer.WriteString("policyVersion", snapshot.PolicyVersion);
            writer.WriteStartArray("controls");
            // A null Version sorts and serializes as "", so null and empty versions give the same
            // digest.
            foreach (var c in snapshot.Controls
                         .OrderBy(c => c.ControlIdentifier, StringComparer.Ordinal)
                         .ThenBy(c => c.Version ?? "", StringComparer.Ordinal))
            {
                writer.WriteStartObject();
                writer.WriteString("id", c.ControlIdentifier);
                writer.WriteString("version", c.Version ?? "");
                writer.WriteString("title", c.Title ?? "");
                writer.WriteString("severity", c.Severity ?? "");
                writer.WriteString("clause", c.ClauseIdentifier ?? "");
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
