/*
 * Brings a game folder up to a server manifest. RunAsync fetches and parses the manifest, hashes
 * local files off the calling thread, and diffs them against the manifest. Files that differ are
 * downloaded into the staging folder and then swapped into place with .old backups. manifest.json
 * is written at the end and the staging folder removed. Failures reach the caller as
 * UpdateException with a user-facing message, while cancellation propagates as
 * OperationCanceledException.
 */
namespace GameIdeaLauncher;

public sealed record UpdateProgress(
    int FilesDone, int FilesTotal, long BytesDone, long BytesTotal, string Status);

public sealed class UpdateException : Exception
{
    public UpdateException(string message, Exception? inner = null) : base(message, inner) { }
}

public interface IContentSource
{
    Task<string> GetManifestJsonAsync(CancellationToken ct);
    Task DownloadAsync(string path, Stream destination, CancellationToken ct);
}

/// <summary>
/// Brings the local game folder in line with a manifest: downloads to .update/ with .part+verify,
/// then swaps files in one step each; manifest.json is written last so an interrupted update just resumes.
/// </summary>
public sealed class Updater
{
    private readonly string _gameDir;
    private readonly IContentSource _source;

    public Updater(string gameDir, IContentSource source)
    {
        _gameDir = gameDir;
        _source = source;
    }

    public const string StagingFolder = ".update";
    public const string LocalManifestName = "manifest.json";

    private string Staging => Path.Combine(_gameDir, StagingFolder);

    /// <summary>
    /// Maps a manifest path such as "Data/a.pak" to a path under the game folder using the platform
    /// separator.
    /// </summary>
    private string Full(string rel) => Path.Combine(_gameDir, rel.Replace('/', Path.DirectorySeparatorChar));

    public async Task<BuildManifest> RunAsync(IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        string json;
        try { json = await _source.GetManifestJsonAsync(ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation passes through untouched; any other fetch failure, including a
            // non-success status, is wrapped with a retry hint.
            throw new UpdateException("Could not reach the update server. Check your connection and retry.", ex);
        }

        BuildManifest manifest;
        try { manifest = BuildManifest.Parse(json); }
        catch (ManifestException ex) { throw new UpdateException(ex.Message + " Please retry later.", ex); }

        progress?.Report(new UpdateProgress(0, 0, 0, 0, "Checking local files…"));
        // Hashing may read large files, so it runs on the thread pool; ct is checked between
        // files.
        var local = await Task.Run(() => FileVerifier.HashLocal(_gameDir, manifest, ct), ct);
        var todo = ManifestDiff.FilesToDownload(manifest, local);
        // Bytes to download, e.g. files of 100 and 50 bytes give 150.
        var total = todo.Sum(f => f.Size);

        // With nothing to download, download and swap are skipped but the manifest is still
        // rewritten and staging cleaned.
        if (todo.Count > 0)
        {
            await DownloadAllAsync(todo, progress, ct);

            progress?.Report(new UpdateProgress(todo.Count, todo.Count, total, total, "Installing…"));
            Swap(todo);
        }

        // Done: record what build we're on. Written last so a crash mid-way leaves the old manifest → update re-runs.
        WriteAtomic(Full(LocalManifestName), json);
        TryDeleteStaging();
        progress?.Report(new UpdateProgress(todo.Count, todo.Count, total, total, "Up to date"));
        return manifest;
    }

    private async Task DownloadAllAsync(
        List<ManifestFile> todo, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        var total = todo.Sum(f => f.Size);
        long done = 0;
        for (int i = 0; i < todo.Count; i++)
        {
            var f = todo[i];
            var staged = StagedPath(f);
            Directory.CreateDirectory(Path.GetDirectoryName(staged)!);

            // Already fully staged from a previous (interrupted) run? Reuse it.
            if (FileVerifier.Matches(staged, f))
            {
                done += f.Size;
                progress?.Report(new UpdateProgress(i + 1, todo.Count, done, total, $"Downloading {f.Path}"));
                continue;
            }

            // Writing to .part and renaming only after Matches passes means the staged path only
            // ever holds a verified file.
            var part = staged + ".part";
            try
            {
                // The stream is closed before verification, so every written byte is flushed and
                // the file can be reopened for hashing.
                await using (var fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                    await _source.DownloadAsync(f.Path, fs, ct);

                if (!FileVerifier.Matches(part, f))
                    throw new UpdateException($"Downloaded file '{f.Path}' failed verification (size or SHA-256 mismatch). Please retry.");

                File.Move(part, staged, overwrite: true);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not UpdateException)
            {
                throw new UpdateException($"Download of '{f.Path}' failed: {ex.Message} Please retry.", ex);
            }
            finally
            {
                // Runs on every outcome; after a successful move the .part no longer exists.
                TryDelete(part);
            }

            done += f.Size;
            progress?.Report(new UpdateProgress(i + 1, todo.Count, done, total, $"Downloading {f.Path}"));
        }
    }

    private string StagedPath(ManifestFile f) =>
        Path.Combine(Staging, f.Path.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>Move each staged file over its target. Old files are kept as .old until the end so a failure can roll back.</summary>
    private void Swap(List<ManifestFile> todo)
    {
        // Entries are added before the staged move, so rollback also restores a file whose backup
        // was taken but whose replacement failed.
        var moved = new List<(string target, string? backup)>();   // backup = null for brand-new files
        try
        {
            foreach (var f in todo)
            {
                var target = Full(f.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);

                string? backup = null;
                if (File.Exists(target))
                {
                    backup = target + ".old";
                    // Overwrite replaces a stale .old left by an earlier run.
                    File.Move(target, backup, overwrite: true);
                }
                moved.Add((target, backup));
                File.Move(StagedPath(f), target, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            // Roll back: restore .old backups, delete half-written new files.
            foreach (var (target, backup) in Enumerable.Reverse(moved))
            {
                // Undo goes in reverse order, and each step's failure is swallowed so the
                // remaining files are still restored.
                try
                {
                    if (backup != null) File.Move(backup, target, overwrite: true);
                    else File.Delete(target);
                }
                catch { /* best effort */ }
            }
            throw new UpdateException(
                "Could not install the update (is the game still running?). Your previous files were restored. Close the game and retry.", ex);
        }

        // Backups are removed only after every file has been swapped successfully.
        foreach (var (_, backup) in moved)
            if (backup != null) TryDelete(backup);
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }

    private static void WriteAtomic(string path, string content)
    {
        // Writing to .tmp and then renaming replaces manifest.json with a complete file instead of
        // writing it in place.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, content);
        File.Move(tmp, path, overwrite: true);
    }

    private void TryDeleteStaging()
    {
        // Recursive, so reused staged files are removed as well; any failure is ignored.
        try { Directory.Delete(Staging, recursive: true); } catch { }
    }
}
