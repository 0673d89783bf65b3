using AprsControl.Core.Maps;

namespace AprsControl.Services;

/// <summary>
/// The real <see cref="ITileDownloader"/>, fetching tiles over HTTP.
/// </summary>
public sealed class HttpTileDownloader : ITileDownloader, IDisposable
{
    // Identifies the client on every request.
    public const string UserAgent = "APRS-Messenger/1.0";

    private readonly HttpClient _http;
    private readonly bool _ownsClient;

    /// <summary>
    /// When no client is passed in, this instance creates one with a 15 second timeout and our user
    /// agent, and disposes it later; a client passed in stays the caller's to dispose.
    /// </summary>
    public HttpTileDownloader(HttpClient? http = null)
    {
        if (http is null)
        {
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
            _ownsClient = true;
        }
        else
        {
            _http = http;
        }
    }

    /// <summary>
    /// Returns null for any failure, non-success status or non-image body; only caller cancellation
    /// throws.
    /// </summary>
    public async Task<byte[]?> DownloadAsync(string url, CancellationToken cancellationToken)
    {
        try
        {
            using var resp = await _http.GetAsync(url, cancellationToken).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return null;
            var bytes = await resp.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            // Never let a 200 page (captive portal, error splash) poison the disk cache.
            return TileDiskCache.LooksLikeImage(bytes) ? bytes : null;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;   // request timeout
        }
        catch (OperationCanceledException)
        {
            throw;          // genuine cancel
        }
        catch
        {
            return null;    // network-class error
        }
    }

    public void Dispose()
    {
        if (_ownsClient)
            _http.Dispose();
    }
}
