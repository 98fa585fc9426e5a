/*
 * Parses manifest JSON into a BuildManifest and validates every file entry before returning. Only
 * format version 1 is accepted. Each path must be relative, stay inside the game folder, avoid the
 * staging folder and be unique ignoring case. Each hash must be 64 lowercase hex characters after
 * normalising, and each size must be non-negative. Any failure surfaces as a ManifestException.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GameIdeaLauncher;

/// <summary>manifest.json format:
/// { "formatVersion": 1, "protocolVersion": 1, "build": "…", "files": [{ "path", "sha256", "size" }] }</summary>
public sealed record ManifestFile(string Path, string Sha256, long Size);

public sealed record BuildManifest(int FormatVersion, int ProtocolVersion, string Build, IReadOnlyList<ManifestFile> Files)
{
    public const int SupportedFormatVersion = 1;

    /// <summary>
    /// Lowercase only, because Parse lowercases each hash before matching.
    /// </summary>
    private static readonly Regex Hex64 = new("^[0-9a-f]{64}$", RegexOptions.Compiled);

    public static BuildManifest Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var format = root.GetProperty("formatVersion").GetInt32();
            if (format != SupportedFormatVersion)
                throw new ManifestException($"Unsupported manifest format {format}. Please download a newer launcher.");

            // protocolVersion defaults to 0 and build to an empty string when absent, while
            // formatVersion and files are required and throw if missing.
            var protocol = root.TryGetProperty("protocolVersion", out var pv) ? pv.GetInt32() : 0;
            var build = root.TryGetProperty("build", out var bld) ? bld.GetString() ?? "" : "";

            var files = new List<ManifestFile>();
            // Case-insensitive, so "Data/a.pak" and "data/A.pak" count as duplicates that could
            // name one file on a case-insensitive file system.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in root.GetProperty("files").EnumerateArray())
            {
                var path = f.GetProperty("path").GetString() ?? "";
                // Lowercasing lets an uppercase hash from the server still pass Hex64.
                var hash = (f.GetProperty("sha256").GetString() ?? "").ToLowerInvariant();
                var size = f.GetProperty("size").GetInt64();

                if (!IsSafeRelativePath(path))
                    throw new ManifestException($"Unsafe file path in manifest: '{path}'.");
                if (!Hex64.IsMatch(hash))
                    throw new ManifestException($"Bad SHA-256 for '{path}'.");
                if (size < 0)
                    throw new ManifestException($"Bad size for '{path}'.");
                if (!seen.Add(path))
                    throw new ManifestException($"Duplicate path in manifest: '{path}'.");

                files.Add(new ManifestFile(path, hash, size));
            }
            return new BuildManifest(format, protocol, build, files);
        }
        catch (Exception ex) when (ex is not ManifestException)
        {
            // Malformed JSON, a missing required property or a wrong value kind ends up here with
            // its message. The filter lets ManifestExceptions thrown above pass through unchanged.
            throw new ManifestException($"The update manifest is not valid: {ex.Message}");
        }
    }

    /// <summary>Reject empty paths, absolute paths, backslashes, colons and '..' segments — the manifest must not escape the game folder.</summary>
    public static bool IsSafeRelativePath(string path)
    {
        // Whole-string checks reject drive or stream syntax like "C:/x", backslash paths like
        // "a\b", and rooted paths like "/etc".
        if (string.IsNullOrWhiteSpace(path) || path.Contains('\\') || path.Contains(':') || path.StartsWith('/'))
            return false;
        foreach (var seg in path.Split('/'))
        {
            // An empty segment catches "a//b" and a trailing slash such as "a/".
            if (seg.Length == 0 || seg == "." || seg == "..")
                return false;
            // "a./b" and "a /b" are rejected here as well.
            if (seg.EndsWith('.') || seg.EndsWith(' '))   // Windows quirk
                return false;
        }
        // Rejects entries such as ".update/x" so manifest files cannot land inside the folder used
        // for staged downloads.
        return !path.StartsWith(Updater.StagingFolder + "/", StringComparison.OrdinalIgnoreCase);
    }
}

public sealed class ManifestException : Exception
{
    public ManifestException(string message) : base(message) { }
}
