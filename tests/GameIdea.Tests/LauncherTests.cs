namespace GameIdeaLauncher.Tests;

/// <summary>Drives the launcher's own entry; its console output is captured, so these tests run one at a time in this class.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public sealed class LauncherTests : IDisposable
{
    private readonly TestServer _server = new();
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly StringWriter _console = new();
    private readonly TextWriter _out = Console.Out, _error = Console.Error;

    public LauncherTests()
    {
        Console.SetOut(_console);
        Console.SetError(_console);
        var game = Path.Combine(_dir, "game.sh");
        File.WriteAllText(game, "#!/bin/sh\necho \"$@\" > started.tmp && mv started.tmp started.txt\n");
        File.SetUnixFileMode(game, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public void Dispose()
    {
        Console.SetOut(_out);
        Console.SetError(_error);
        _server.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    private void Configure(string gameExe) =>
        File.WriteAllText(Path.Combine(_dir, "launcher.json"), $$"""{"baseUrl":"{{_server.BaseUrl}}","gameExe":"{{gameExe}}"}""");

    [Fact]
    public async Task UpdatesThenStartsTheGame()
    {
        _server.Serve(("Data/level.dat", "level"));
        Configure("game.sh");

        Assert.Equal(0, await Program.Main([_dir]));

        Assert.Equal("level", File.ReadAllText(Path.Combine(_dir, "Data/level.dat")));
        Assert.Equal(["Checking", "Downloading", "Installing…", "Up"],
            _console.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split(' ')[0]));
        var started = Path.Combine(_dir, "started.txt");
        for (var i = 0; i < 100 && !File.Exists(started); i++) await Task.Delay(100);
        Assert.Equal($"{LauncherConfig.LaunchedByLauncherArg}\n", File.ReadAllText(started));
    }

    [Theory]
    [InlineData(null, LauncherConfig.WebsiteUrl)]   // no launcher.json: nothing is contacted
    [InlineData("game.sh", "Could not reach the update server")]
    [InlineData("missing.exe", "Could not start the game")]
    public async Task FailureIsReportedAndExitsNonZero(string? gameExe, string message)
    {
        if (gameExe != null) Configure(gameExe);
        if (gameExe == "missing.exe") _server.Serve();

        Assert.NotEqual(0, await Program.Main([_dir]));

        Assert.Contains(message, _console.ToString());
    }
}
