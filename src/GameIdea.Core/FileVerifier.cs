/*
 * Computes lowercase hex SHA-256 digests of files and checks them against manifest entries.
 * Matches rejects a missing file or a size mismatch before hashing anything. HashLocal walks the
 * manifest, maps each forward-slash path under root, and records hash and length keyed by the
 * manifest path.
 */
using System.Security.Cryptography;

namespace GameIdeaLauncher;

public static class FileVerifier
{
    public static string HashFile(string path)
    {
        using var f = File.OpenRead(path);
        // Lowercase hex gives the same 64-character form that Parse normalises manifest hashes to.
        return Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant();
    }

    public static bool Matches(string path, ManifestFile expected)
    {
        var info = new FileInfo(path);
        // A missing file or a wrong length returns false without reading the whole file to hash
        // it.
        if (!info.Exists || info.Length != expected.Size) return false;
        return string.Equals(HashFile(path), expected.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Hash every manifest file present under the game folder. Missing files are simply absent from the result (they're downloaded later).</summary>
    public static Dictionary<string, (string hash, long size)> HashLocal(
        string root, BuildManifest manifest, CancellationToken ct = default)
    {
        var result = new Dictionary<string, (string, long)>();
        foreach (var f in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            var path = Path.Combine(root, f.Path.Replace('/', Path.DirectorySeparatorChar));
            var info = new FileInfo(path);
            if (info.Exists)
                result[f.Path] = (HashFile(path), info.Length);
        }
        return result;
    }
}
