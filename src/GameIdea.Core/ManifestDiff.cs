namespace GameIdeaLauncher;

public static class ManifestDiff
{
    /// <summary>Files that are missing or whose size/hash don't match what the manifest expects.</summary>
    public static List<ManifestFile> FilesToDownload(
        BuildManifest manifest, IReadOnlyDictionary<string, (string hash, long size)> localHashes)
    {
        var todo = new List<ManifestFile>();
        foreach (var f in manifest.Files)
        {
            // A file is current only if it is present and both size and hash agree. The result
            // keeps manifest order.
            if (!localHashes.TryGetValue(f.Path, out var local)
                || local.size != f.Size
                || !string.Equals(local.hash, f.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                todo.Add(f);
            }
        }
        return todo;
    }
}
