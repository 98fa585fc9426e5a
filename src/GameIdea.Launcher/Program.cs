using System.Diagnostics;

namespace GameIdeaLauncher;

public static class Program
{
    /// <summary>Updates the game folder (the launcher's own, or the first argument) and starts the game.</summary>
    public static async Task<int> Main(string[] args)
    {
        var folder = args.Length > 0 ? Path.GetFullPath(args[0]) : AppContext.BaseDirectory;
        var config = LauncherConfig.Load(folder);
        if (config.IsPlaceholder)
        {
            Console.Error.WriteLine(
                $"This launcher has no download address yet (BaseUrl in launcher.json). Please get the launcher from {LauncherConfig.WebsiteUrl}.");
            return 1;
        }

        try
        {
            await new Updater(folder, new HttpContentSource(config.BaseUrl)).RunAsync(new ConsoleProgress(), CancellationToken.None);
        }
        catch (UpdateException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }

        var game = Path.Combine(folder, config.GameExe);
        try
        {
            Process.Start(new ProcessStartInfo(game, LauncherConfig.LaunchedByLauncherArg) { WorkingDirectory = folder })?.Dispose();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Could not start the game '{game}': {ex.Message} Please check the game folder and retry.");
            return 1;
        }
        return 0;
    }

    /// <summary>Prints each report as it comes; Progress&lt;T&gt; would post to the thread pool and lose the order.</summary>
    private sealed class ConsoleProgress : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress p) =>
            Console.WriteLine($"{p.Status} ({p.FilesDone}/{p.FilesTotal} files, {p.BytesDone}/{p.BytesTotal} bytes)");
    }
}
