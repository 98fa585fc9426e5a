namespace GameIdeaLauncher.Tests;

public sealed class ManifestTests
{
    private static readonly string Hash = new('a', 64);

    private static string Entry(string path, string? sha256 = null, long size = 1) =>
        $$"""{"path":"{{path}}","sha256":"{{sha256 ?? Hash}}","size":{{size}}}""";

    private static string Manifest(params string[] entries) =>
        $$"""{"formatVersion":1,"files":[{{string.Join(',', entries)}}]}""";

    public static TheoryData<string> Rejected => new()
    {
        """{"formatVersion":2,"files":[]}""",
        Manifest(Entry("../a")),
        Manifest(Entry("/a")),
        Manifest(Entry(@"a\\b")),
        Manifest(Entry("c:a")),
        Manifest(Entry("a.")),
        Manifest(Entry("a ")),
        Manifest(Entry(".update/a")),
        Manifest(Entry("a", sha256: "abc")),
        Manifest(Entry("a", size: -1)),
        Manifest(Entry("a"), Entry("A")),
        "{",
    };

    [Theory]
    [MemberData(nameof(Rejected))]
    public void RejectsManifestThatCannotBeTrusted(string json) =>
        Assert.Throws<ManifestException>(() => BuildManifest.Parse(json));

    [Fact]
    public void ReadsGoodManifest()
    {
        var manifest = BuildManifest.Parse(Manifest(Entry("Data/a b.dat", Hash.ToUpperInvariant(), 5)));

        Assert.Equal(0, manifest.ProtocolVersion);
        Assert.Equal(new ManifestFile("Data/a b.dat", Hash, 5), Assert.Single(manifest.Files));
    }
}
