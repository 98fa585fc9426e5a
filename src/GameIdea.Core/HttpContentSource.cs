/*
 * Implements IContentSource over HTTP, fetching manifest.json and individual files relative to a
 * single base URL.
 */
namespace GameIdeaLauncher;

public sealed class HttpContentSource : IContentSource
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public HttpContentSource(string baseUrl, HttpClient? http = null)
    {
        _baseUrl = baseUrl.TrimEnd('/') + "/";
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    public async Task<string> GetManifestJsonAsync(CancellationToken ct)
    {
        using var r = await _http.GetAsync(_baseUrl + "manifest.json", ct);
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadAsStringAsync(ct);
    }

    public async Task DownloadAsync(string path, Stream destination, CancellationToken ct)
    {
        // Each segment is escaped on its own, so "Data/My File.pak" becomes "Data/My%20File.pak"
        // while the separating slashes stay literal.
        var url = _baseUrl + string.Join('/', path.Split('/').Select(Uri.EscapeDataString));
        // ResponseHeadersRead returns once headers arrive, so the body streams into destination
        // instead of being buffered whole first.
        using var r = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        r.EnsureSuccessStatusCode();
        await using var s = await r.Content.ReadAsStreamAsync(ct);
        await s.CopyToAsync(destination, ct);
    }
}
