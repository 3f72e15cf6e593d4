/*
 * Connects a Windows desktop app to TikTok and sends MP4 exports to the user's TikTok inbox.
 * Settings come from an optional provider, or else from environment variables and tiktok.env
 * files. OAuth goes through a portal relay: the portal creates the state and callback, is polled
 * until the browser step finishes, and then hands over the authorization code, which is exchanged
 * for tokens. Tokens are kept as a DPAPI-encrypted JSON file under the app data root and refreshed
 * shortly before expiry. An upload ensures a usable access token, initializes the upload, PUTs the
 * file in byte-range chunks with retries, and polls the publish status; CompleteOAuthAsync needs
 * the result of BeginOAuthAsync.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.Versioning;

namespace Rentator.Persistence.Projects;

/// <summary>
/// Windows-only because the token file is encrypted with ProtectedData (DPAPI), which exists only
/// on Windows.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class TikTokPublishingService
{
    /// <summary>
    /// Used when no portal base URL is set; LoadConfiguration normalizes it like any configured
    /// value.
    /// </summary>
    private const string DefaultPortalBaseUrl = "https://rentator.net";
    /// <summary>
    /// Comma-separated scopes sent in the authorize URL when TIKTOK_UPLOAD_SCOPE is blank.
    /// </summary>
    private const string DefaultScope = "user.info.basic,video.upload";
    /// <summary>
    /// TikTok endpoints are fixed. The authorize page is opened in the browser and the others are
    /// called directly with HttpClient; only the portal base URL can be configured.
    /// </summary>
    private const string TikTokAuthorizationUrl = "https://www.tiktok.com/v2/auth/authorize/";
    private const string TikTokTokenUrl = "https://open.tiktokapis.com/v2/oauth/token/";
    private const string TikTokRevokeUrl = "https://open.tiktokapis.com/v2/oauth/revoke/";
    private const string TikTokUploadInitUrl = "https://open.tiktokapis.com/v2/post/publish/inbox/video/init/";
    private const string TikTokStatusFetchUrl = "https://open.tiktokapis.com/v2/post/publish/status/fetch/";
    /// <summary>
    /// Chunk size for files above MaximumChunkSize; smaller files go up as one chunk of their full
    /// size. Because CalculateTotalChunkCount divides with floor, the last chunk takes the
    /// remainder and can reach just under twice this size.
    /// </summary>
    private const long PreferredChunkSize = 32_000_000;
    private const long MaximumChunkSize = 64_000_000;
    /// <summary>
    /// Total tries per chunk, the first one included; DelayBeforeRetryAsync waits 2, 4 and 6
    /// seconds between them.
    /// </summary>
    private const int MaxChunkUploadAttempts = 4;

    /// <summary>
    /// Shared by portal requests, TikTok requests, error parsing and the token file. Web defaults
    /// give camelCase names and case-insensitive reading, JsonPropertyName attributes override the
    /// names, and null members are left out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true
    };

    /// <summary>
    /// Root under which Secrets\tiktok-token.bin is stored.
    /// </summary>
    private readonly string _appDataRoot;
    /// <summary>
    /// Start of one of the two directory chains searched upward for tiktok.env files.
    /// </summary>
    private readonly string _baseDirectory;
    /// <summary>
    /// Used for every portal and TikTok call; a client passed in is used as is, and no base address
    /// or default headers are set on it here.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Optional source of settings that takes priority over environment and file settings, but only
    /// when its result reports itself as configured.
    /// </summary>
    private readonly Func<CancellationToken, Task<TikTokPublishingConfiguration>>? _configurationProvider;

    /// <summary>
    /// Only assigns fields and resolves fallbacks; nothing is read from disk or network until a
    /// method is called.
    /// </summary>
    public TikTokPublishingService(
        string appDataRoot,
        HttpClient? httpClient = null,
        string? baseDirectory = null,
        Func<CancellationToken, Task<TikTokPublishingConfiguration>>? configurationProvider = null)
    {
        // A blank app data root falls back to LocalApplicationData\Rentator\Studio, where the
        // encrypted token is kept under Secrets.
        _appDataRoot = string.IsNullOrWhiteSpace(appDataRoot)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rentator", "Studio")
            : appDataRoot;
        // A blank base directory falls back to the application's base directory.
        _baseDirectory = string.IsNullOrWhiteSpace(baseDirectory) ? AppContext.BaseDirectory : baseDirectory;
        _httpClient = httpClient ?? new HttpClient();
        _configurationProvider = configurationProvider;
    }

    /// <summary>
    /// Builds settings without the provider. Each of the four keys is read by ReadSetting,
    /// environment first and then tiktok.env values. A blank portal URL or scope takes its default,
    /// while a blank key or secret stays empty and IsConfigured then decides whether the result is
    /// usable.
    /// </summary>
    public TikTokPublishingConfiguration LoadConfiguration()
    {
        // Read on every call, so edits to tiktok.env take effect at the next load without a
        // restart.
        var dotenv = LoadDotEnvValues();
        var clientKey = ReadSetting(dotenv, "TIKTOK_CLIENT_KEY");
        var clientSecret = ReadSetting(dotenv, "TIKTOK_CLIENT_SECRET");
        var portalBaseUrl = ReadSetting(dotenv, "TIKTOK_PORTAL_BASE_URL");
        var scope = ReadSetting(dotenv, "TIKTOK_UPLOAD_SCOPE");

        if (string.IsNullOrWhiteSpace(portalBaseUrl))
        {
            portalBaseUrl = DefaultPortalBaseUrl;
        }

        if (string.IsNullOrWhiteSpace(scope))
        {
            scope = DefaultScope;
        }

        // Trailing slashes are stripped so CombineUrl joins paths with a single separator; a value
        // ending in '/' is stored without it.
        return new TikTokPublishingConfiguration(clientKey, clientSecret, NormalizeBaseUrl(portalBaseUrl), scope);
    }

    /// <summary>
    /// Reports state for the UI without any network call. Settings are checked before the stored
    /// token, so a missing configuration takes priority over a missing token.
    /// </summary>
    public async Task<TikTokConnectionSnapshot> GetConnectionSnapshotAsync(CancellationToken cancellationToken)
    {
        var configuration = await LoadConfigurationAsync(cancellationToken);
        // Loaded before the configuration check; a token that cannot be decrypted or parsed counts
        // as absent.
        var token = await LoadTokenAsync(cancellationToken);
        if (!configuration.IsConfigured)
        {
            return TikTokConnectionSnapshot.NotConfigured(
                "Configure TikTok credentials in Rentator Portal to enable publishing.",
                configuration.PortalBaseUrl);
        }

        if (token is null)
        {
            return TikTokConnectionSnapshot.Disconnected("TikTok is not connected yet.", configuration.PortalBaseUrl);
        }

        // A connection with an expired refresh token still reports IsConnected, but with a
        // reconnect message.
        var refreshValid = token.RefreshTokenExpiresAtUtc > DateTimeOffset.UtcNow;
        // The access token's expiry is not checked here, because uploads refresh it on demand
        // through EnsureAccessTokenAsync.
        var message = refreshValid
            ? $"Connected TikTok account {FormatOpenId(token.OpenId)}."
            : "TikTok refresh token expired. Reconnect the account.";

        return new TikTokConnectionSnapshot(
            IsConfigured: true,
            IsConnected: true,
            OpenId: token.OpenId,
            Scope: token.Scope,
            Detail: message,
            AccessTokenExpiresAtUtc: token.AccessTokenExpiresAtUtc,
            RefreshTokenExpiresAtUtc: token.RefreshTokenExpiresAtUtc,
            PortalBaseUrl: configuration.PortalBaseUrl);
    }

    /// <summary>
    /// First OAuth step. Asks the portal to open a relay request and turns the answer into the
    /// TikTok authorize URL that the caller shows in a browser. The returned state and poll token
    /// are needed later by CompleteOAuthAsync.
    /// </summary>
    public async Task<TikTokOAuthStart> BeginOAuthAsync(CancellationToken cancellationToken)
    {
        var configuration = await LoadConfigurationAsync(cancellationToken);
        EnsureConfigured(configuration);

        // Fixed source label with no return URL; JsonOptions leaves the null member out of the
        // JSON.
        var relayRequest = new CreateOAuthRelayRequest("RentatorDesktop", null);
        var createUrl = CombineUrl(configuration.PortalBaseUrl, "/api/tiktok/oauth-requests");
        using var response = await _httpClient.PostAsJsonAsync(createUrl, relayRequest, JsonOptions, cancellationToken);
        // The body is read before the status check, but only the status code goes into the error
        // message.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Rentator Portal could not create a TikTok OAuth request: {response.StatusCode}.");
        }

        var created = JsonSerializer.Deserialize<CreateOAuthRelayResponse>(body, JsonOptions)
            ?? throw new InvalidOperationException("Rentator Portal returned an empty TikTok OAuth response.");

        // All three values are required. The state links the portal request to the browser
        // redirect, the poll token authorizes later polls, and the callback URL must match the
        // redirect_uri used in the code exchange.
        if (string.IsNullOrWhiteSpace(created.State) || string.IsNullOrWhiteSpace(created.PollToken) || string.IsNullOrWhiteSpace(created.CallbackUrl))
        {
            throw new InvalidOperationException("Rentator Portal returned an incomplete TikTok OAuth response.");
        }

        // AppendQueryString drops blank values, so an empty scope from a provider would leave out
        // the scope parameter.
        var parameters = new Dictionary<string, string>
        {
            ["client_key"] = configuration.ClientKey,
            ["response_type"] = "code",
            ["scope"] = configuration.Scope,
            ["redirect_uri"] = created.CallbackUrl,
            ["state"] = created.State
        };

        // ExpiresAtUtc is passed through for the caller; CompleteOAuthAsync uses its own
        // five-minute deadline instead.
        return new TikTokOAuthStart(
            AppendQueryString(TikTokAuthorizationUrl, parameters),
            created.State,
            created.PollToken,
            created.CallbackUrl,
            created.ExpiresAtUtc);
    }

    /// <summary>
    /// Second OAuth step. Polls the portal every two seconds for up to five minutes until the
    /// browser authorization resolves, then consumes the code and stores the tokens.
    /// </summary>
    public async Task<TikTokConnectionSnapshot> CompleteOAuthAsync(TikTokOAuthStart oauth, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var configuration = await LoadConfigurationAsync(cancellationToken);
        EnsureConfigured(configuration);

        progress?.Report("Waiting for TikTok authorization in the browser...");
        // The state is escaped because it becomes a path segment.
        var statusUrl = CombineUrl(configuration.PortalBaseUrl, "/api/tiktok/oauth-requests/" + Uri.EscapeDataString(oauth.State) + "/status");
        // With a 2-second delay and fast replies, this allows roughly 150 polls before the
        // TimeoutException.
        var deadline = DateTimeOffset.UtcNow.AddMinutes(5);

        while (DateTimeOffset.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A 404 from the portal comes back as null.
            var status = await PostPortalPollAsync<OAuthRelayStatusResponse>(statusUrl, oauth.PollToken, cancellationToken);
            if (status is null)
            {
                throw new InvalidOperationException("Rentator Portal no longer has the TikTok OAuth request. Start again.");
            }

            // Status names are matched case-insensitively; any status not named in these checks
            // keeps the loop polling.
            if (status.Status.Equals("Succeeded", StringComparison.OrdinalIgnoreCase))
            {
                progress?.Report("TikTok authorization received. Storing tokens...");
                return await ConsumeAndExchangeCodeAsync(configuration, oauth, cancellationToken);
            }

            // Delivered ends the wait the same way as Failed and Expired; only Succeeded leads to
            // the consume call.
            if (status.Status.Equals("Failed", StringComparison.OrdinalIgnoreCase)
                || status.Status.Equals("Expired", StringComparison.OrdinalIgnoreCase)
                || status.Status.Equals("Delivered", StringComparison.OrdinalIgnoreCase))
            {
                // Falls back to the bare status name when the portal gives no description.
                var detail = string.IsNullOrWhiteSpace(status.ErrorDescription) ? status.Status : status.ErrorDescription;
                throw new InvalidOperationException($"TikTok authorization did not complete: {detail}");
            }

            // Cancellation during the delay throws at once instead of waiting for the next loop
            // check.
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
        }

        throw new TimeoutException("Timed out waiting for TikTok authorization. Start the connection again.");
    }

    /// <summary>
    /// Signs out by trying to revoke the access token at TikTok and then deleting the local token
    /// file. Any error during revocation is swallowed, so the file is still removed when TikTok
    /// cannot be reached.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        var configuration = await LoadConfigurationAsync(cancellationToken);
        var token = await LoadTokenAsync(cancellationToken);
        // Revocation needs client credentials and a stored access token; without them only the
        // local file is removed.
        if (configuration.IsConfigured && token is not null && !string.IsNullOrWhiteSpace(token.AccessToken))
        {
            try
            {
                using var revokeBody = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["client_key"] = configuration.ClientKey,
                    ["client_secret"] = configuration.ClientSecret,
                    ["token"] = token.AccessToken
                });
                // The response status is not inspected; the response is only disposed.
                using var _ = await _httpClient.PostAsync(TikTokRevokeUrl, revokeBody, cancellationToken);
            }
            catch
            {
                // Best effort revocation; local token cleanup is enough for desktop sign-out.
            }
        }

        var tokenPath = GetTokenPath();
        if (File.Exists(tokenPath))
        {
            // Deleting the file is the whole local sign-out; later snapshots report the account as
            // disconnected.
            File.Delete(tokenPath);
        }
    }

    /// <summary>
    /// Uploads a finished MP4 to the user's TikTok inbox. It checks the file, ensures a fresh
    /// access token, initializes the upload, sends the chunks, polls the status, and turns the
    /// final status into a user message. Progress goes 0.05, then 0.10, up to 0.82 while chunks are
    /// sent, then from 0.86 while polling.
    /// </summary>
    public async Task<TikTokDraftPublishResult> UploadVideoDraftAsync(string videoPath, IProgress<TikTokPublishProgress>? progress, CancellationToken cancellationToken)
    {
        // Checked before any network call, so a missing export fails fast.
        if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
        {
            throw new FileNotFoundException("The exported video could not be found.", videoPath);
        }

        // Only the extension is checked, not the file contents.
        if (!videoPath.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("TikTok upload requires an MP4 export.");
        }

        var configuration = await LoadConfigurationAsync(cancellationToken);
        EnsureConfigured(configuration);
        // May refresh and save the token before any upload request is made; throws if no token is
        // stored or the refresh token has expired.
        var token = await EnsureAccessTokenAsync(configuration, cancellationToken);
        var info = new FileInfo(videoPath);
        // Checked after the token step, so an empty file can still cause a token refresh.
        if (info.Length <= 0)
        {
            throw new InvalidOperationException("TikTok upload requires a non-empty MP4 file.");
        }

        // A 50,000,000-byte file is within MaximumChunkSize and goes as one 50,000,000-byte chunk;
        // a 100,000,000-byte file uses 32,000,000-byte chunks.
        var chunkSize = info.Length <= MaximumChunkSize ? info.Length : PreferredChunkSize;
        // For 100,000,000 bytes this gives 3 chunks: two of 32,000,000 bytes and a final one of
        // 36,000,000 bytes.
        var totalChunks = CalculateTotalChunkCount(info.Length, chunkSize);
        // With 32,000,000-byte chunks, this limit is passed from 32,032,000,000 bytes, where the
        // floor division yields 1001.
        if (totalChunks > 1000)
        {
            throw new InvalidOperationException("TikTok upload supports at most 1000 chunks.");
        }

        progress?.Report(new TikTokPublishProgress(0.05, "Preparing TikTok upload..."));
        // The chunk size and count sent here are the same values UploadChunksAsync uses, so the
        // declared layout matches the PUTs.
        var initResponse = await InitializeUploadAsync(token.AccessToken, info.Length, chunkSize, totalChunks, cancellationToken);

        progress?.Report(new TikTokPublishProgress(0.10, "Uploading MP4 to TikTok..."));
        await UploadChunksAsync(initResponse.UploadUrl, videoPath, info.Length, chunkSize, totalChunks, progress, cancellationToken);

        progress?.Report(new TikTokPublishProgress(0.86, "Waiting for TikTok inbox delivery..."));
        // Polling reuses the same access token, which had at least two minutes left when it was
        // fetched.
        var status = await PollPublishStatusAsync(token.AccessToken, initResponse.PublishId, progress, cancellationToken);
        // Known terminal statuses get fixed wording; any other status, such as one still returned
        // after polling stops, is reported in lower case.
        var message = status.Status.Equals("SEND_TO_USER_INBOX", StringComparison.OrdinalIgnoreCase)
            ? "Sent to TikTok inbox. Open TikTok to edit and publish manually."
            : status.Status.Equals("PUBLISH_COMPLETE", StringComparison.OrdinalIgnoreCase)
                ? "TikTok reports the upload has been published from the inbox flow."
                : status.Status.Equals("FAILED", StringComparison.OrdinalIgnoreCase)
                    ? "TikTok upload failed: " + (status.FailReason ?? "unknown reason")
                    : "TikTok upload is " + status.Status.ToLowerInvariant() + ".";

        // A FAILED status is returned as a result and not thrown, so callers must check Status or
        // FailReason.
        return new TikTokDraftPublishResult(initResponse.PublishId, status.Status, status.FailReason, message);
    }

    /// <summary>
    /// Claims the authorization code from the portal, exchanges it at TikTok, and saves the tokens
    /// before building a fresh snapshot from disk.
    /// </summary>
    private async Task<TikTokConnectionSnapshot> ConsumeAndExchangeCodeAsync(
        TikTokPublishingConfiguration configuration,
        TikTokOAuthStart oauth,
        CancellationToken cancellationToken)
    {
        var consumeUrl = CombineUrl(configuration.PortalBaseUrl, "/api/tiktok/oauth-requests/" + Uri.EscapeDataString(oauth.State) + "/consume");
        // A 404 here means the portal no longer has the request; it is reported as a delivery
        // failure.
        var consume = await PostPortalPollAsync<OAuthRelayConsumeResponse>(consumeUrl, oauth.PollToken, cancellationToken)
                      ?? throw new InvalidOperationException("Rentator Portal could not deliver the TikTok authorization code.");

        // A missing code counts as a failure even when the status says Succeeded.
        if (!consume.Status.Equals("Succeeded", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(consume.AuthorizationCode))
        {
            var detail = string.IsNullOrWhiteSpace(consume.ErrorDescription) ? consume.Status : consume.ErrorDescription;
            throw new InvalidOperationException($"TikTok authorization code was not available: {detail}");
        }

        // redirect_uri repeats the callback URL sent in the authorize request, since OAuth 2.0
        // requires the exchange to match the redirect the code was issued for.
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_key"] = configuration.ClientKey,
            ["client_secret"] = configuration.ClientSecret,
            ["code"] = consume.AuthorizationCode,
            ["grant_type"] = "authorization_code",
            ["redirect_uri"] = oauth.CallbackUrl
        });

        var tokenResponse = await SendTokenRequestAsync(content, cancellationToken);
        await SaveTokenAsync(tokenResponse.ToProtectedToken(), cancellationToken);
        // Re-reads the saved file, so the snapshot reflects exactly what was stored.
        return await GetConnectionSnapshotAsync(cancellationToken);
    }

    /// <summary>
    /// Posts the poll token to a portal relay endpoint. Returns default (null for these record
    /// types) on 404, throws on any other non-success code, and otherwise deserializes the body,
    /// which gives null for a JSON null body.
    /// </summary>
    private async Task<TResponse?> PostPortalPollAsync<TResponse>(string url, string pollToken, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsJsonAsync(url, new OAuthRelayPollRequest(pollToken), JsonOptions, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return default;
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Rentator Portal returned {response.StatusCode} while polling TikTok OAuth.");
        }

        return JsonSerializer.Deserialize<TResponse>(body, JsonOptions);
    }

    /// <summary>
    /// Returns a stored token that lasts at least two more minutes and refreshes it through TikTok
    /// when it is closer to expiry. For example, an access token expiring in 90 seconds is
    /// refreshed, while one expiring in 3 minutes is returned as is.
    /// </summary>
    private async Task<TikTokProtectedToken> EnsureAccessTokenAsync(TikTokPublishingConfiguration configuration, CancellationToken cancellationToken)
    {
        var token = await LoadTokenAsync(cancellationToken)
                    ?? throw new InvalidOperationException("Connect TikTok in Settings before uploading.");

        // An expired refresh token cannot be used, so the user must reconnect through OAuth.
        if (token.RefreshTokenExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            throw new InvalidOperationException("TikTok refresh token expired. Reconnect TikTok in Settings.");
        }

        if (token.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(2))
        {
            return token;
        }

        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_key"] = configuration.ClientKey,
            ["client_secret"] = configuration.ClientSecret,
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = token.RefreshToken
        });
        var refreshed = await SendTokenRequestAsync(content, cancellationToken);
        // The refreshed token replaces the old one entirely, including a new ConnectedAtUtc set to
        // the refresh time.
        token = refreshed.ToProtectedToken();
        await SaveTokenAsync(token, cancellationToken);
        return token;
    }

    /// <summary>
    /// Shared by the code exchange and the refresh. Posts form data to the token endpoint and
    /// requires both tokens in the reply. Errors are reduced to TikTok's error and description
    /// fields instead of the whole body.
    /// </summary>
    private async Task<TikTokTokenResponse> SendTokenRequestAsync(FormUrlEncodedContent content, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsync(TikTokTokenUrl, content, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(SanitizeTikTokError(body, "TikTok token request failed."));
        }

        var token = JsonSerializer.Deserialize<TikTokTokenResponse>(body, JsonOptions)
                    ?? throw new InvalidOperationException("TikTok token response was empty.");
        if (string.IsNullOrWhiteSpace(token.AccessToken) || string.IsNullOrWhiteSpace(token.RefreshToken))
        {
            throw new InvalidOperationException("TikTok token response did not include access and refresh tokens.");
        }

        return token;
    }

    /// <summary>
    /// Sends the file size and chunk layout to TikTok and gets back the publish id and the URL that
    /// the chunks are PUT to.
    /// </summary>
    private async Task<TikTokUploadInitData> InitializeUploadAsync(string accessToken, long videoSize, long chunkSize, int totalChunks, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, TikTokUploadInitUrl);
        // The bearer header is set per request, so the shared HttpClient carries no account state.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Content = JsonContent.Create(new TikTokUploadInitRequest(new TikTokUploadSourceInfo(
            Source: "FILE_UPLOAD",
            VideoSize: videoSize,
            ChunkSize: chunkSize,
            TotalChunkCount: totalChunks)), options: JsonOptions);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(SanitizeTikTokApiError(body, "TikTok upload initialization failed."));
        }

        var init = JsonSerializer.Deserialize<TikTokUploadInitResponse>(body, JsonOptions)
                   ?? throw new InvalidOperationException("TikTok upload initialization returned an empty response.");
        // A reply with a success status can still carry an error code; any code other than blank
        // or ok is thrown.
        EnsureTikTokOk(init.Error, "TikTok upload initialization failed.");
        if (init.Data is null || string.IsNullOrWhiteSpace(init.Data.PublishId) || string.IsNullOrWhiteSpace(init.Data.UploadUrl))
        {
            throw new InvalidOperationException("TikTok upload initialization did not return an upload URL.");
        }

        return init.Data;
    }

    /// <summary>
    /// Reads the file chunk by chunk from one stream and uploads each chunk in order, never in
    /// parallel, with a fresh buffer sized to that chunk.
    /// </summary>
    private async Task UploadChunksAsync(
        string uploadUrl,
        string videoPath,
        long videoSize,
        long chunkSize,
        int totalChunks,
        IProgress<TikTokPublishProgress>? progress,
        CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(videoPath);
        for (var chunkIndex = 0; chunkIndex < totalChunks; chunkIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // For 100,000,000 bytes in 3 chunks, the starts are 0, 32,000,000 and 64,000,000.
            var start = chunkIndex * chunkSize;
            var isFinalChunk = chunkIndex == totalChunks - 1;
            // The final chunk takes everything from its start to the end of the file, which
            // includes the remainder left by the floor division. checked turns a length beyond int
            // range into an OverflowException.
            var length = checked((int)(isFinalChunk ? videoSize - start : Math.Min(chunkSize, videoSize - start)));
            var buffer = new byte[length];
            // Position is set explicitly, so each chunk starts at its computed offset whatever the
            // previous read returned.
            stream.Position = start;
            var read = 0;
            // ReadAsync may return fewer bytes than asked, so this loops until the chunk is full
            // or the file ends.
            while (read < length)
            {
                var next = await stream.ReadAsync(buffer.AsMemory(read, length - read), cancellationToken);
                if (next == 0)
                {
                    break;
                }

                read += next;
            }

            // Passes read instead of length, so a file that shrank after its size was taken sends
            // only the bytes actually read.
            await UploadChunkWithRetryAsync(uploadUrl, buffer, read, start, videoSize, chunkIndex, totalChunks, progress, cancellationToken);

            var uploaded = totalChunks == 0 ? 1.0 : (chunkIndex + 1.0) / totalChunks;
            // The upload maps to 0.10 through 0.82; after chunk 2 of 3 this reports 0.10 + 0.6667
            // * 0.72, about 0.58.
            progress?.Report(new TikTokPublishProgress(0.10 + uploaded * 0.72, $"Uploaded chunk {chunkIndex + 1} of {totalChunks} to TikTok..."));
        }
    }

    /// <summary>
    /// Sends one chunk with a Content-Range header and retries 5xx responses, network errors and
    /// timeouts, up to MaxChunkUploadAttempts tries in total. A 4xx response, or any failure on the
    /// last try, ends the upload with an exception.
    /// </summary>
    private async Task UploadChunkWithRetryAsync(
        string uploadUrl,
        byte[] buffer,
        int read,
        long start,
        long videoSize,
        int chunkIndex,
        int totalChunks,
        IProgress<TikTokPublishProgress>? progress,
        CancellationToken cancellationToken)
    {
        for (var attempt = 1; attempt <= MaxChunkUploadAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // The content is rebuilt on each try because the using declaration disposes it
                // after the request.
                using var content = new ByteArrayContent(buffer, 0, read);
                content.Headers.ContentType = new MediaTypeHeaderValue("video/mp4");
                content.Headers.ContentLength = read;
                // The range is inclusive: 36,000,000 bytes from offset 64,000,000 of a
                // 100,000,000-byte file give bytes 64000000-99999999/100000000.
                content.Headers.ContentRange = new ContentRangeHeaderValue(start, start + read - 1, videoSize);
                using var response = await _httpClient.PutAsync(uploadUrl, content, cancellationToken);
                // The body is read only so it can go into the error message.
                var body = await response.Content.ReadAsStringAsync(cancellationToken);

                if (response.IsSuccessStatusCode)
                {
                    return;
                }

                if (IsRetryableTikTokUploadStatus(response.StatusCode) && attempt < MaxChunkUploadAttempts)
                {
                    // Retry notices are reported at progress 0.10, whichever chunk is being
                    // retried.
                    progress?.Report(new TikTokPublishProgress(0.10, $"TikTok upload retry {attempt + 1}/{MaxChunkUploadAttempts} for chunk {chunkIndex + 1} of {totalChunks}..."));
                    await DelayBeforeRetryAsync(attempt, cancellationToken);
                    continue;
                }

                throw new InvalidOperationException($"TikTok video upload failed at chunk {chunkIndex + 1}/{totalChunks}: {FormatTikTokUploadError(response.StatusCode, body)}");
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !cancellationToken.IsCancellationRequested && attempt < MaxChunkUploadAttempts)
            {
                // The filter excludes cancellation requested by the caller, so only
                // HttpRequestException and TaskCanceledException while the caller's token is not
                // cancelled, such as an HttpClient timeout, are retried.
                progress?.Report(new TikTokPublishProgress(0.10, $"TikTok upload retry {attempt + 1}/{MaxChunkUploadAttempts} for chunk {chunkIndex + 1} of {totalChunks}..."));
                await DelayBeforeRetryAsync(attempt, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Floor division counts how many full chunks fit, and UploadChunksAsync adds the remainder to
    /// the last chunk. For example, 100,000,000 / 32,000,000 gives 3, and 64,000,001 / 32,000,000
    /// gives 2 with a last chunk of 32,000,001 bytes.
    /// </summary>
    private static int CalculateTotalChunkCount(long videoSize, long chunkSize)
    {
        if (videoSize <= chunkSize)
        {
            return 1;
        }

        return Math.Max(1, checked((int)(videoSize / chunkSize)));
    }

    /// <summary>
    /// Only 5xx codes are retried; any 4xx is treated as final.
    /// </summary>
    private static bool IsRetryableTikTokUploadStatus(HttpStatusCode statusCode)
    {
        return (int)statusCode >= 500;
    }

    /// <summary>
    /// Waits 2, 4 and 6 seconds after tries 1 to 3; the 8-second cap would apply only from try 4,
    /// which is never followed by a retry.
    /// </summary>
    private static Task DelayBeforeRetryAsync(int attempt, CancellationToken cancellationToken)
    {
        return Task.Delay(TimeSpan.FromSeconds(Math.Min(2 * attempt, 8)), cancellationToken);
    }

    /// <summary>
    /// Builds the upload error text from the status and the trimmed response body; an empty body or
    /// the literal null gives only the status.
    /// </summary>
    private static string FormatTikTokUploadError(HttpStatusCode statusCode, string body)
    {
        var trimmedBody = body.Trim();
        if (string.IsNullOrWhiteSpace(trimmedBody) || trimmedBody.Equals("null", StringComparison.OrdinalIgnoreCase))
        {
            return $"{statusCode}.";
        }

        return $"{statusCode}. {trimmedBody}";
    }

    /// <summary>
    /// Polls up to 30 times with two seconds between polls, about a minute plus request time.
    /// Returns as soon as TikTok reports inbox delivery, completion or failure; otherwise returns
    /// the last non-terminal status without throwing.
    /// </summary>
    private async Task<TikTokPublishStatusData> PollPublishStatusAsync(
        string accessToken,
        string publishId,
        IProgress<TikTokPublishProgress>? progress,
        CancellationToken cancellationToken)
    {
        TikTokPublishStatusData? latest = null;
        for (var attempt = 0; attempt < 30; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            latest = await FetchPublishStatusAsync(accessToken, publishId, cancellationToken);
            // Attempt 0 reports 0.86 and attempt 29 reports 0.976, so the 0.98 cap is not reached
            // within 30 polls.
            var progressValue = Math.Min(0.98, 0.86 + attempt * 0.004);
            progress?.Report(new TikTokPublishProgress(progressValue, $"TikTok status: {latest.Status}."));
            if (latest.Status.Equals("SEND_TO_USER_INBOX", StringComparison.OrdinalIgnoreCase)
                || latest.Status.Equals("PUBLISH_COMPLETE", StringComparison.OrdinalIgnoreCase)
                || latest.Status.Equals("FAILED", StringComparison.OrdinalIgnoreCase))
            {
                return latest;
            }

            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
        }

        return latest ?? new TikTokPublishStatusData("PROCESSING_UPLOAD", null, null);
    }

    /// <summary>
    /// A non-success HTTP code and an error code in the envelope both throw; a reply with no data
    /// counts as still processing.
    /// </summary>
    private async Task<TikTokPublishStatusData> FetchPublishStatusAsync(string accessToken, string publishId, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, TikTokStatusFetchUrl);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Content = JsonContent.Create(new TikTokPublishStatusRequest(publishId), options: JsonOptions);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(SanitizeTikTokApiError(body, "TikTok status fetch failed."));
        }

        var status = JsonSerializer.Deserialize<TikTokPublishStatusResponse>(body, JsonOptions)
                     ?? throw new InvalidOperationException("TikTok status fetch returned an empty response.");
        EnsureTikTokOk(status.Error, "TikTok status fetch failed.");
        return status.Data ?? new TikTokPublishStatusData("PROCESSING_UPLOAD", null, null);
    }

    /// <summary>
    /// Returns null when no file exists, and also when the file cannot be read, decrypted for the
    /// current Windows user, or parsed. A corrupt file therefore looks like no connection.
    /// </summary>
    private async Task<TikTokProtectedToken?> LoadTokenAsync(CancellationToken cancellationToken)
    {
        var tokenPath = GetTokenPath();
        if (!File.Exists(tokenPath))
        {
            return null;
        }

        try
        {
            var encrypted = await File.ReadAllBytesAsync(tokenPath, cancellationToken);
            var bytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<TikTokProtectedToken>(bytes, JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Serializes the token to JSON, encrypts it with DPAPI for the current user, and overwrites
    /// the file, creating the Secrets directory first if it is missing.
    /// </summary>
    private async Task SaveTokenAsync(TikTokProtectedToken token, CancellationToken cancellationToken)
    {
        var tokenPath = GetTokenPath();
        Directory.CreateDirectory(Path.GetDirectoryName(tokenPath)!);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(token, JsonOptions);
        var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        await File.WriteAllBytesAsync(tokenPath, encrypted, cancellationToken);
    }

    private string GetTokenPath()
    {
        return Path.Combine(_appDataRoot, "Secrets", "tiktok-token.bin");
    }

    /// <summary>
    /// Uses the provider's settings only when they report as configured. A null or unconfigured
    /// result falls back to environment variables and tiktok.env files, and exceptions from the
    /// provider are not caught.
    /// </summary>
    private async Task<TikTokPublishingConfiguration> LoadConfigurationAsync(CancellationToken cancellationToken)
    {
        if (_configurationProvider is not null)
        {
            var portalConfiguration = await _configurationProvider(cancellationToken);
            if (portalConfiguration?.IsConfigured == true)
            {
                return portalConfiguration;
            }
        }

        return LoadConfiguration();
    }

    /// <summary>
    /// Merges every existing candidate file into one case-insensitive map. Each key is simply
    /// assigned, so a file read later overrides earlier ones, and a later line overrides an earlier
    /// one in the same file.
    /// </summary>
    private IReadOnlyDictionary<string, string> LoadDotEnvValues()
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in EnumerateDotEnvCandidates())
        {
            if (!File.Exists(candidate))
            {
                continue;
            }

            foreach (var line in File.ReadLines(candidate))
            {
                var trimmed = line.Trim();
                // Blank lines and lines starting with # are skipped.
                if (trimmed.Length == 0 || trimmed.StartsWith('#'))
                {
                    continue;
                }

                var separator = trimmed.IndexOf('=');
                // Lines with no = sign, or with = as the first character and so an empty key, are
                // skipped.
                if (separator <= 0)
                {
                    continue;
                }

                var key = trimmed[..separator].Trim();
                // Surrounding quotes are stripped, so TIKTOK_UPLOAD_SCOPE = "video.upload" yields
                // key TIKTOK_UPLOAD_SCOPE and value video.upload; escapes and inline comments are
                // not handled.
                var value = trimmed[(separator + 1)..].Trim().Trim('"');
                values[key] = value;
            }
        }

        return values;
    }

    /// <summary>
    /// Yields two candidate paths for each directory from the base directory up to its root, then
    /// from the current directory up to its root. This order decides which file wins in
    /// LoadDotEnvValues, and directories on both chains appear twice.
    /// </summary>
    private IEnumerable<string> EnumerateDotEnvCandidates()
    {
        foreach (var root in EnumerateParents(_baseDirectory).Concat(EnumerateParents(Directory.GetCurrentDirectory())))
        {
            yield return Path.Combine(root, ".local", "tiktok.env");
            yield return Path.Combine(root, "RentatorPortal", ".local", "tiktok.env");
        }
    }

    /// <summary>
    /// Yields the full path of start and then each parent up to the root, nearest first.
    /// </summary>
    private static IEnumerable<string> EnumerateParents(string start)
    {
        var directory = new DirectoryInfo(Path.GetFullPath(start));
        while (directory is not null)
        {
            yield return directory.FullName;
            directory = directory.Parent;
        }
    }

    /// <summary>
    /// A non-blank environment variable wins over the file value; a missing key gives an empty
    /// string, never null.
    /// </summary>
    private static string ReadSetting(IReadOnlyDictionary<string, string> dotenv, string key)
    {
        var environment = Environment.GetEnvironmentVariable(key);
        if (!string.IsNullOrWhiteSpace(environment))
        {
            return environment.Trim();
        }

        return dotenv.TryGetValue(key, out var value) ? value.Trim() : "";
    }

    private static string NormalizeBaseUrl(string value)
    {
        return value.Trim().TrimEnd('/');
    }

    /// <summary>
    /// Joins with exactly one slash, even when the base ends in / and the path starts with /.
    /// </summary>
    private static string CombineUrl(string baseUrl, string path)
    {
        return baseUrl.TrimEnd('/') + "/" + path.TrimStart('/');
    }

    /// <summary>
    /// Skips pairs with blank values, escapes keys and values, and uses &amp; instead of ? when the
    /// base already has a query.
    /// </summary>
    private static string AppendQueryString(string baseUrl, IReadOnlyDictionary<string, string> values)
    {
        var builder = new StringBuilder(baseUrl);
        builder.Append(baseUrl.Contains('?') ? '&' : '?');
        builder.Append(string.Join("&", values
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
            .Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value))));
        return builder.ToString();
    }

    private static void EnsureConfigured(TikTokPublishingConfiguration configuration)
    {
        if (!configuration.IsConfigured)
        {
            throw new InvalidOperationException("TikTok client key/secret are not configured.");
        }
    }

    /// <summary>
    /// Passes when there is no error object or when its code is blank or ok, compared
    /// case-insensitively.
    /// </summary>
    private static void EnsureTikTokOk(TikTokApiError? error, string fallback)
    {
        if (error is not null && !string.IsNullOrWhiteSpace(error.Code) && !error.Code.Equals("ok", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"{fallback} {error.Code}: {error.Message}");
        }
    }

    /// <summary>
    /// Used for non-success replies from the upload and status endpoints. Takes the code and
    /// message from an error envelope and falls back to the fixed text when the body does not have
    /// that JSON shape.
    /// </summary>
    private static string SanitizeTikTokApiError(string body, string fallback)
    {
        try
        {
            var envelope = JsonSerializer.Deserialize<TikTokErrorEnvelope>(body, JsonOptions);
            if (envelope?.Error is not null)
            {
                return $"{fallback} {envelope.Error.Code}: {envelope.Error.Message}";
            }
        }
        catch
        {
            // Ignore and return the fallback below.
        }

        return fallback;
    }

    /// <summary>
    /// Token endpoint errors use flat error and error_description fields, unlike the envelope of
    /// the other endpoints; invalid JSON or a missing error gives the fixed text.
    /// </summary>
    private static string SanitizeTikTokError(string body, string fallback)
    {
        try
        {
            var envelope = JsonSerializer.Deserialize<TikTokTokenError>(body, JsonOptions);
            return string.IsNullOrWhiteSpace(envelope?.Error) ? fallback : $"{fallback} {envelope.Error}: {envelope.ErrorDescription}";
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Shortens long ids for display: an id over 12 characters keeps its first 6 and last 4, so a
    /// 20-character id becomes 6 characters, "...", then 4 characters.
    /// </summary>
    private static string FormatOpenId(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "connected";
        }

        return value.Length <= 12 ? value : value[..6] + "..." + value[^4..];
    }

    /// <summary>
    /// Body of the portal's create call.
    /// </summary>
    private sealed record CreateOAuthRelayRequest(
        [property: JsonPropertyName("source")] string Source,
        [property: JsonPropertyName("desktopReturnUrl")] string? DesktopReturnUrl);

    /// <summary>
    /// Portal reply describing the relay request; all four values are passed on through
    /// TikTokOAuthStart.
    /// </summary>
    private sealed record CreateOAuthRelayResponse(
        [property: JsonPropertyName("state")] string State,
        [property: JsonPropertyName("pollToken")] string PollToken,
        [property: JsonPropertyName("callbackUrl")] string CallbackUrl,
        [property: JsonPropertyName("expiresAtUtc")] DateTimeOffset ExpiresAtUtc);

    private sealed record OAuthRelayPollRequest(
        [property: JsonPropertyName("pollToken")] string PollToken);

    /// <summary>
    /// Relay status read while polling; only Status and ErrorDescription are used.
    /// </summary>
    private sealed record OAuthRelayStatusResponse(
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("errorDescription")] string? ErrorDescription);

    /// <summary>
    /// Reply of the consume call that hands over the authorization code.
    /// </summary>
    private sealed record OAuthRelayConsumeResponse(
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("authorizationCode")] string? AuthorizationCode,
        [property: JsonPropertyName("errorDescription")] string? ErrorDescription);

    /// <summary>
    /// Token endpoint reply; lifetimes are in seconds counted from the time of the response.
    /// </summary>
    private sealed record TikTokTokenResponse(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("expires_in")] long ExpiresIn,
        [property: JsonPropertyName("open_id")] string OpenId,
        [property: JsonPropertyName("refresh_expires_in")] long RefreshExpiresIn,
        [property: JsonPropertyName("refresh_token")] string RefreshToken,
        [property: JsonPropertyName("scope")] string Scope,
        [property: JsonPropertyName("token_type")] string TokenType)
    {
        /// <summary>
        /// Turns relative lifetimes into absolute UTC times using the local clock and clamps
        /// negative values to zero; for example, expires_in 86400 gives an access expiry 24 hours
        /// from now.
        /// </summary>
        public TikTokProtectedToken ToProtectedToken()
        {
            var now = DateTimeOffset.UtcNow;
            return new TikTokProtectedToken(
                AccessToken,
                RefreshToken,
                OpenId,
                Scope,
                TokenType,
                now.AddSeconds(Math.Max(0, ExpiresIn)),
                now.AddSeconds(Math.Max(0, RefreshExpiresIn)),
                now);
        }
    }

    /// <summary>
    /// Shape written to the encrypted token file; without JsonPropertyName, its members use the
    /// camelCase names from JsonOptions.
    /// </summary>
    private sealed record TikTokProtectedToken(
        string AccessToken,
        string RefreshToken,
        string OpenId,
        string Scope,
        string TokenType,
        DateTimeOffset AccessTokenExpiresAtUtc,
        DateTimeOffset RefreshTokenExpiresAtUtc,
        DateTimeOffset ConnectedAtUtc);

    /// <summary>
    /// Wraps the chunk layout sent to the init endpoint.
    /// </summary>
    private sealed record TikTokUploadInitRequest(
        [property: JsonPropertyName("source_info")] TikTokUploadSourceInfo SourceInfo);

    private sealed record TikTokUploadSourceInfo(
        [property: JsonPropertyName("source")] string Source,
        [property: JsonPropertyName("video_size")] long VideoSize,
        [property: JsonPropertyName("chunk_size")] long ChunkSize,
        [property: JsonPropertyName("total_chunk_count")] int TotalChunkCount);

    private sealed record TikTokUploadInitResponse(
        [property: JsonPropertyName("data")] TikTokUploadInitData? Data,
        [property: JsonPropertyName("error")] TikTokApiError? Error);

    private sealed record TikTokUploadInitData(
        [property: JsonPropertyName("publish_id")] string PublishId,
        [property: JsonPropertyName("upload_url")] string UploadUrl);

    private sealed record TikTokPublishStatusRequest(
        [property: JsonPropertyName("publish_id")] string PublishId);

    private sealed record TikTokPublishStatusResponse(
        [property: JsonPropertyName("data")] TikTokPublishStatusData? Data,
        [property: JsonPropertyName("error")] TikTokApiError? Error);

    /// <summary>
    /// The statuses checked elsewhere in this class are SEND_TO_USER_INBOX, PUBLISH_COMPLETE and
    /// FAILED.
    /// </summary>
    private sealed record TikTokPublishStatusData(
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("fail_reason")] string? FailReason,
        [property: JsonPropertyName("uploaded_bytes")] long? UploadedBytes);

    private sealed record TikTokErrorEnvelope(
        [property: JsonPropertyName("error")] TikTokApiError? Error);

    /// <summary>
    /// Error object shared by the init, status and error-envelope replies.
    /// </summary>
    private sealed record TikTokApiError(
        [property: JsonPropertyName("code")] string Code,
        [property: JsonPropertyName("message")] string Message,
        [property: JsonPropertyName("log_id")] string? LogId);

    /// <summary>
    /// Flat error shape returned by the token endpoint.
    /// </summary>
    private sealed record TikTokTokenError(
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("error_description")] string? ErrorDescription,
        [property: JsonPropertyName("log_id")] string? LogId);
}
