// Test stand-in plumbing: an HttpMessageHandler that sends requests for TikTok's fixed https hosts
// (www.tiktok.com, open.tiktokapis.com) to the TikTok stand-in server on this machine, keeping the
// path and query. Other requests (the portal relay, the upload URL) go out unchanged. It lets
// TikTokPublishingService keep its own URLs while its real HTTP calls reach the stand-in.
namespace Rentator.Stubs.TikTok;

public sealed class TikTokHostRedirectHandler(Uri standInBase) : DelegatingHandler(new SocketsHttpHandler())
{
    private static readonly string[] TikTokHosts = ["www.tiktok.com", "open.tiktokapis.com"];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.RequestUri is { } uri && TikTokHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase))
        {
            request.RequestUri = new UriBuilder(uri) { Scheme = standInBase.Scheme, Host = standInBase.Host, Port = standInBase.Port }.Uri;
        }

        return base.SendAsync(request, cancellationToken);
    }
}
