namespace GameIdeaLauncher.Tests;

public sealed class UpdaterTests : IDisposable
{
    private readonly TestServer _server = new();
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    private string At(string rel) => Path.Combine(_dir, rel);

    private void Write(string rel, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(At(rel))!);
        File.WriteAllText(At(rel), content);
    }

    private Task<BuildManifest> Run(string? baseUrl = null) =>
        new Updater(_dir, new HttpContentSource(baseUrl ?? _server.BaseUrl)).RunAsync(null, CancellationToken.None);

    [Fact]
    public async Task DownloadsOnlyMissingAndChangedFiles()
    {
        var json = _server.Serve(("same.txt", "same"), ("Data/level.dat", "new"), ("new file.txt", "added"));
        Write("same.txt", "same");
        Write("Data/level.dat", "old");
        Write("mine.txt", "mine");

        await Run();

        Assert.Equal(["manifest.json", "Data/level.dat", "new file.txt"], _server.Requests);
        Assert.Equal("new", File.ReadAllText(At("Data/level.dat")));
        Assert.Equal("added", File.ReadAllText(At("new file.txt")));
        Assert.Equal("mine", File.ReadAllText(At("mine.txt")));
        Assert.Equal(json, File.ReadAllText(At(Updater.LocalManifestName)));
        Assert.False(Directory.Exists(At(Updater.StagingFolder)));
    }

    [Fact]
    public async Task ResumeInstallsStagedFileWithoutDownloadingIt()
    {
        _server.Serve(("a.txt", "new"));
        Write(".update/a.txt", "new");

        await Run();

        Assert.Equal(["manifest.json"], _server.Requests);
        Assert.Equal("new", File.ReadAllText(At("a.txt")));
    }

    [Theory]
    [InlineData("a.txt", "newer", "failed verification")]   // size differs
    [InlineData("a.txt", "wen", "failed verification")]     // same size, SHA-256 differs
    [InlineData("manifest.json", "{", "manifest is not valid")]
    public async Task RefusedUpdateKeepsOldFiles(string path, string served, string message)
    {
        _server.Serve(("a.txt", "new"));
        _server.Files[path] = System.Text.Encoding.UTF8.GetBytes(served);
        Write("a.txt", "old");
        Write("manifest.json", "old manifest");

        var ex = await Assert.ThrowsAsync<UpdateException>(() => Run());

        Assert.Contains(message, ex.Message);
        Assert.Equal("old", File.ReadAllText(At("a.txt")));
        Assert.Equal("old manifest", File.ReadAllText(At("manifest.json")));
    }

    [Fact]
    public async Task UnreachableServerIsReported()
    {
        var ex = await Assert.ThrowsAsync<UpdateException>(() => Run($"http://127.0.0.1:{TestServer.FreePort()}/"));
        Assert.StartsWith("Could not reach the update server", ex.Message);
    }

    [Fact]
    public async Task FailedInstallRestoresSwappedFiles()
    {
        _server.Serve(("a.txt", "new"), ("dir", "x"));
        Write("a.txt", "old");
        Directory.CreateDirectory(At("dir"));

        var ex = await Assert.ThrowsAsync<UpdateException>(() => Run());

        Assert.Contains("Close the game and retry", ex.Message);
        Assert.Equal("old", File.ReadAllText(At("a.txt")));
        Assert.False(File.Exists(At("manifest.json")));
    }
}
