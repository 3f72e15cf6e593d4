/*
 * Talks to the portal's desktop HTTP API for one desktop app. Sign-in works in three steps: the
 * app starts a request, polls its status, and exchanges it for a session once approved. The
 * session is kept in CurrentSession, and only its refresh token is passed to DesktopSessionStore.
 * Every authenticated call first goes through EnsureFreshSessionAsync, which renews the access
 * token when a minute or less is left. The JSON calls also go through SendAuthenticatedAsync,
 * which refreshes and retries once on a 401 or 403. A one-slot semaphore serializes refreshes, and
 * most non-success responses become DesktopPortalAuthException through ThrowForPortalErrorAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Rentator.App.Services;

/// <summary>
/// HttpClient wrapper for the desktop portal-authentication flow.
/// Handles session persistence through DesktopSessionStore and silent
/// refresh when the access token is within one minute of expiry.
///
/// Lifecycle:
///   <see cref="TryRestoreSessionAsync"/> at app startup.
///   <see cref="StartSignInAsync"/> / <see cref="WaitForApprovedSessionAsync"/> during login.
///   <see cref="RevokeCurrentSessionAsync"/> on sign-out.
///</summary>
public sealed class DesktopPortalAuthService : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching, so the private
    /// records and response types map to the portal's JSON without attributes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// True only when the constructor created the HttpClient itself; Dispose checks it so an
    /// injected client, owned by the caller, stays open.
    /// </summary>
    private readonly bool _disposeHttpClient;
    private readonly HttpClient _http;
    private readonly DesktopSessionStore _sessionStore;
    /// <summary>
    /// One-slot gate held around every token refresh. If two callers find the token expiring at
    /// once, only one refresh request is sent; the second waits and then reuses the session the
    /// first one stored.
    /// </summary>
    private readonly SemaphoreSlim _sessionGate = new(1, 1);

    public DesktopPortalAuthService(
        DesktopSessionStore sessionStore,
        HttpClient? httpClient = null,
        Uri? portalBaseUri = null)
    {
        _sessionStore = sessionStore;
        _http = httpClient ?? new HttpClient();
        _disposeHttpClient = httpClient == null;
        // Only a client with no base address gets one here, so an injected client's preset address
        // wins and portalBaseUri is then ignored.
        if (_http.BaseAddress == null)
        {
            _http.BaseAddress = portalBaseUri ?? new Uri("https://portal.example/");
        }

        // The 20 second timeout is set only on a client created here; an injected client keeps
        // whatever timeout it was given.
        if (httpClient == null)
        {
            _http.Timeout = TimeSpan.FromSeconds(20);
        }
    }

    /// <summary>
    /// Held only in memory. It is set by a successful exchange or refresh, and set to null by
    /// sign-out or when a request is still rejected after a refresh.
    /// </summary>
    public DesktopPortalSession? CurrentSession { get; private set; }
    /// <summary>
    /// Returns the constructor's default address if the client's base address is null.
    /// </summary>
    public Uri PortalBaseUri => _http.BaseAddress ?? new Uri("https://portal.example/");

    /// <summary>
    /// Trades the persisted refresh token for a new session. A missing or blank token returns null
    /// without a network call; a token the portal rejects surfaces as DesktopPortalAuthException
    /// from the refresh.
    /// </summary>
    public async Task<DesktopPortalSession?> TryRestoreSessionAsync(CancellationToken cancellationToken = default)
    {
        var refreshToken = _sessionStore.LoadRefreshToken();
        return string.IsNullOrWhiteSpace(refreshToken)
            ? null
            : await RefreshAsync(refreshToken, cancellationToken);
    }

    /// <summary>
    /// Opens a sign-in request for the named device. The returned request id and request token are
    /// what WaitForApprovedSessionAsync later polls and exchanges.
    /// </summary>
    public async Task<DesktopPortalAuthRequest> StartSignInAsync(string deviceName, CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync(
            "api/desktop/auth/start",
            new DesktopAuthStartRequest(deviceName, null),
            JsonOptions,
            cancellationToken).ConfigureAwait(false);

        await ThrowForPortalErrorAsync(response, "No se pudo iniciar el acceso desde Rentator Portal.", cancellationToken)
            .ConfigureAwait(false);
        return await ReadRequiredAsync<DesktopPortalAuthRequest>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The request id goes into the path escaped with Uri.EscapeDataString, while the request token
    /// travels in the JSON body; both must come from the same StartSignInAsync result.
    /// </summary>
    public async Task<DesktopPortalAuthStatus> GetSignInStatusAsync(
        string requestId,
        string requestToken,
        CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync(
            $"api/desktop/auth/requests/{Uri.EscapeDataString(requestId)}/status",
            new DesktopAuthStatusRequest(requestToken),
            JsonOptions,
            cancellationToken).ConfigureAwait(false);

        await ThrowForPortalErrorAsync(response, "No se pudo consultar la aprobacion en Rentator Portal.", cancellationToken)
            .ConfigureAwait(false);
        return await ReadRequiredAsync<DesktopPortalAuthStatus>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Polls until the request is approved, expired or consumed; any other status value just leads
    /// to another wait. onStatus sees every status, the final one included, before the switch acts
    /// on it.
    /// </summary>
    public async Task<DesktopPortalSession> WaitForApprovedSessionAsync(
        DesktopPortalAuthRequest authRequest,
        TimeSpan pollInterval,
        Action<DesktopPortalAuthStatus>? onStatus,
        CancellationToken cancellationToken = default)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var status = await GetSignInStatusAsync(
                authRequest.RequestId,
                authRequest.RequestToken,
                cancellationToken).ConfigureAwait(false);
            onStatus?.Invoke(status);

            switch (status.Status)
            {
                // Approval is turned into a session at once through ExchangeAsync, which also
                // stores it in memory and in the session store.
                case "Approved":
                    return await ExchangeAsync(authRequest.RequestId, authRequest.RequestToken, cancellationToken)
                        .ConfigureAwait(false);
                case "Expired":
                    throw new DesktopPortalAuthException("La solicitud de acceso expiro. Vuelve a intentarlo.", HttpStatusCode.Gone);
                case "Consumed":
                    throw new DesktopPortalAuthException("Esta solicitud ya fue usada. Inicia un nuevo acceso.", HttpStatusCode.Conflict);
            }

            // Compares the expiry the portal reported with the local clock. A request that never
            // reports Expired but is past its expiry still stops the loop with the same Gone
            // error.
            var remaining = status.ExpiresAtUtc - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                throw new DesktopPortalAuthException("La solicitud de acceso expiro. Vuelve a intentarlo.", HttpStatusCode.Gone);
            }

            // Sleeps for the poll interval, or for just the time left when that is shorter.
            // Example: with a 3 second interval and 1.2 seconds left it waits 1.2 seconds; the
            // next pass either sees a final status or finds remaining at or below zero and throws.
            await Task.Delay(remaining < pollInterval ? remaining : pollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Public refresh passes no failed access token, so the request is skipped when the current
    /// session still has more than a minute left.
    /// </summary>
    public Task<DesktopPortalSession> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default)
        => RefreshAsync(refreshToken, null, cancellationToken);

    /// <summary>
    /// Takes the gate, then checks whether another caller already made the refresh unnecessary
    /// before spending the refresh token. With failedAccessToken null the check is time based; on
    /// the retry path it is whether CurrentSession now holds a different access token than the one
    /// that was rejected.
    /// </summary>
    private async Task<DesktopPortalSession> RefreshAsync(
        string refreshToken,
        string? failedAccessToken,
        CancellationToken cancellationToken)
    {
        await _sessionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var currentSession = CurrentSession;
            // Example: a call fails with access token A, and by the time this caller holds the
            // gate another caller has stored token B. The strings differ, the flag is true and B
            // is returned with no second refresh. With no session the comparison also differs, but
            // the null check below still forces a refresh.
            var refreshTokenChanged = failedAccessToken != null &&
                !string.Equals(currentSession?.AccessToken, failedAccessToken, StringComparison.Ordinal);
            // When there is no session, the lifted comparison on a null expiry yields false, so a
            // refresh is sent.
            var refreshNoLongerNeeded = failedAccessToken == null
                ? currentSession?.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(1)
                : refreshTokenChanged;
            if (currentSession != null && refreshNoLongerNeeded)
            {
                return currentSession;
            }

            using var response = await _http.PostAsJsonAsync(
                "api/desktop/auth/refresh",
                new DesktopAuthRefreshRequest(refreshToken),
                JsonOptions,
                cancellationToken).ConfigureAwait(false);

            await ThrowForPortalErrorAsync(response, "No se pudo renovar la sesion de Rentator Portal.", cancellationToken)
                .ConfigureAwait(false);
            var session = await ReadRequiredAsync<DesktopPortalSession>(response, cancellationToken).ConfigureAwait(false);
            // The new session is stored before the gate is released, so callers waiting on the
            // gate see it in their own check.
            SaveSession(session);
            return session;
        }
        finally
        {
            // Released in finally so a failed or cancelled refresh does not block every later
            // refresh.
            _sessionGate.Release();
        }
    }

    public async Task<DesktopPortalUser> GetMeAsync(CancellationToken cancellationToken = default)
    {
        // Goes through SendAuthenticatedAsync, so a rejected token gets one refresh and one retry
        // before any error is raised. The endpoint wraps the user in an object with a User
        // property, and only the user is returned.
        using var response = await SendAuthenticatedAsync(session =>
            CreateAuthenticatedRequest(HttpMethod.Get, "api/desktop/auth/me", session), cancellationToken)
            .ConfigureAwait(false);

        await ThrowForPortalErrorAsync(response, "No se pudo validar el usuario de Rentator Portal.", cancellationToken)
            .ConfigureAwait(false);
        var me = await ReadRequiredAsync<DesktopPortalLoginResponse>(response, cancellationToken).ConfigureAwait(false);
        return me.User;
    }

    public async Task<DesktopProviderCredentialsResponse> GetProviderCredentialsAsync(CancellationToken cancellationToken = default)
    {
        using var response = await SendAuthenticatedAsync(session =>
            CreateAuthenticatedRequest(HttpMethod.Get, "api/desktop/provider-credentials", session), cancellationToken)
            .ConfigureAwait(false);

        await ThrowForPortalErrorAsync(response, "No se pudieron obtener las claves de Rentator Portal.", cancellationToken)
            .ConfigureAwait(false);
        return await ReadRequiredAsync<DesktopProviderCredentialsResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<DesktopGenerationConfigurationResponse> GetGenerationConfigurationAsync(CancellationToken cancellationToken = default)
    {
        using var response = await SendAuthenticatedAsync(session =>
            CreateAuthenticatedRequest(HttpMethod.Get, "api/desktop/generation-configuration", session), cancellationToken)
            .ConfigureAwait(false);

        await ThrowForPortalErrorAsync(response, "No se pudo obtener la configuracion de generacion de Rentator Portal.", cancellationToken)
            .ConfigureAwait(false);
        return await ReadRequiredAsync<DesktopGenerationConfigurationResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Blank device ids are rejected before any request, and the id is trimmed and escaped into the
    /// query string. The null body makes SendGenerationJsonAsync send the GET without content.
    /// </summary>
    public async Task<IReadOnlyList<DesktopPortalGenerationProject>> GetGenerationProjectsAsync(
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            throw new ArgumentException("A generation node device id is required.", nameof(deviceId));

        using var response = await SendGenerationJsonAsync<object?>(
            HttpMethod.Get,
            $"api/desktop/generation/projects?deviceId={Uri.EscapeDataString(deviceId.Trim())}",
            null,
            cancellationToken).ConfigureAwait(false);

        await ThrowForPortalErrorAsync(response, "No se pudieron cargar los proyectos de Rentator Portal.", cancellationToken)
            .ConfigureAwait(false);
        return await ReadRequiredAsync<IReadOnlyList<DesktopPortalGenerationProject>>(response, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Hands out a token with more than a minute of validity, refreshing first when needed. It
    /// throws when no one is signed in instead of returning null.
    /// </summary>
    public async Task<string> GetDesktopAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        var session = await EnsureFreshSessionAsync(cancellationToken).ConfigureAwait(false);
        return session?.AccessToken
            ?? throw new InvalidOperationException("No hay una sesion activa de Rentator Portal.");
    }

    public async Task<DesktopGenerationNode> RegisterGenerationNodeAsync(
        DesktopGenerationNodeRegistration request,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendGenerationJsonAsync(
            HttpMethod.Post,
            "api/desktop/generation/nodes/register",
            request,
            cancellationToken).ConfigureAwait(false);

        await ThrowForPortalErrorAsync(response, "No se pudo registrar este nodo de generacion.", cancellationToken)
            .ConfigureAwait(false);
        return await ReadRequiredAsync<DesktopGenerationNode>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the status is checked; any response body is ignored.
    /// </summary>
    public async Task DisableGenerationNodeAsync(Guid nodeId, CancellationToken cancellationToken = default)
    {
        using var response = await SendGenerationJsonAsync<object?>(
            HttpMethod.Post,
            $"api/desktop/generation/nodes/{nodeId:D}/disable",
            null,
            cancellationToken).ConfigureAwait(false);

        await ThrowForPortalErrorAsync(response, "No se pudo desactivar este nodo de generacion.", cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<DesktopGenerationHeartbeat> SendGenerationHeartbeatAsync(
        DesktopGenerationHeartbeatRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendGenerationJsonAsync(
            HttpMethod.Post,
            "api/desktop/generation/nodes/heartbeat",
            request,
            cancellationToken).ConfigureAwait(false);

        await ThrowForPortalErrorAsync(response, "No se pudo actualizar el estado del nodo.", cancellationToken)
            .ConfigureAwait(false);
        return await ReadRequiredAsync<DesktopGenerationHeartbeat>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A 204 means no job is waiting and yields null. It is checked before ThrowForPortalErrorAsync
    /// because 204 counts as success yet carries no JSON for ReadRequiredAsync.
    /// </summary>
    public async Task<DesktopGenerationJobClaim?> ClaimGenerationJobAsync(
        Guid nodeId,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendGenerationJsonAsync(
            HttpMethod.Post,
            "api/desktop/generation/jobs/claim",
            new DesktopGenerationJobClaimRequest(nodeId),
            cancellationToken).ConfigureAwait(false);

        if (response.StatusCode == HttpStatusCode.NoContent)
            return null;

        await ThrowForPortalErrorAsync(response, "No se pudo tomar el siguiente trabajo remoto.", cancellationToken)
            .ConfigureAwait(false);
        return await ReadRequiredAsync<DesktopGenerationJobClaim>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<DesktopGenerationJob> ReportGenerationProgressAsync(
        Guid jobId,
        DesktopGenerationProgressRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendGenerationJsonAsync(
            HttpMethod.Post,
            $"api/desktop/generation/jobs/{jobId:D}/progress",
            request,
            cancellationToken).ConfigureAwait(false);

        await ThrowForPortalErrorAsync(response, "No se pudo reportar el avance del trabajo.", cancellationToken)
            .ConfigureAwait(false);
        return await ReadRequiredAsync<DesktopGenerationJob>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Streams the file at outputPath to the job's result slot with a PUT. It does not go through
    /// SendAuthenticatedAsync: the token is renewed once up front, and a 401 or 403 from the upload
    /// is raised directly with no retry. The node id and lease token travel as custom headers.
    /// </summary>
    public async Task<DesktopGenerationUpload> UploadGenerationResultAsync(
        Guid jobId,
        Guid nodeId,
        string leaseToken,
        string outputPath,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var session = await EnsureFreshSessionAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("No hay una sesion activa de Rentator Portal.");

        // Opened for async sequential reading with a 1 MiB buffer. FileShare.Read lets other
        // readers open the file during the upload, and a missing file throws before any request is
        // sent.
        await using var stream = new FileStream(
            outputPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 1024 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        // Wraps the file so progress is reported as a 0 to 1 fraction as bytes are written to the
        // network. The token passed here is the one the content observes while copying.
        using var content = new ProgressStreamContent(stream, progress, cancellationToken);
        content.Headers.ContentType = new MediaTypeHeaderValue("video/mp4");
        // Declaring the length up front sends a Content-Length header instead of a chunked body.
        content.Headers.ContentLength = stream.Length;
        using var request = new HttpRequestMessage(HttpMethod.Put, $"api/desktop/generation/jobs/{jobId:D}/result")
        {
            Content = content
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        request.Headers.Add("X-Rentator-Node-Id", nodeId.ToString("D"));
        request.Headers.Add("X-Rentator-Lease-Token", leaseToken);
        // Only the file name, not its folder, is sent, percent-encoded so characters a header
        // value cannot hold survive the trip.
        request.Headers.Add("X-Rentator-File-Name", Uri.EscapeDataString(Path.GetFileName(outputPath)));
        // Use a transfer-specific timeout without affecting the portal API client.
        using var uploadClient = new HttpClient
        {
            BaseAddress = _http.BaseAddress,
            Timeout = TimeSpan.FromMinutes(45)
        };

        // ResponseHeadersRead returns once the status and headers arrive; the small JSON reply is
        // then read by ReadRequiredAsync.
        using var response = await uploadClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        await ThrowForPortalErrorAsync(response, "No se pudo subir el video generado.", cancellationToken)
            .ConfigureAwait(false);
        return await ReadRequiredAsync<DesktopGenerationUpload>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same flow as UploadGenerationResultAsync, but to a per-asset path. The asset id is escaped
    /// into the URL, and a blank content type falls back to application/octet-stream.
    /// </summary>
    public async Task<DesktopGenerationUpload> UploadGenerationAssetAsync(
        Guid jobId,
        Guid nodeId,
        string leaseToken,
        string assetId,
        string sourcePath,
        string contentType,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var session = await EnsureFreshSessionAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("No hay una sesion activa de Rentator Portal.");
        await using var stream = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 1024 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var content = new ProgressStreamContent(stream, progress, cancellationToken);
        content.Headers.ContentType = new MediaTypeHeaderValue(
            string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType);
        content.Headers.ContentLength = stream.Length;
        using var request = new HttpRequestMessage(HttpMethod.Put,
            $"api/desktop/generation/jobs/{jobId:D}/assets/{Uri.EscapeDataString(assetId)}")
        {
            Content = content
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        request.Headers.Add("X-Rentator-Node-Id", nodeId.ToString("D"));
        request.Headers.Add("X-Rentator-Lease-Token", leaseToken);
        request.Headers.Add("X-Rentator-File-Name", Uri.EscapeDataString(Path.GetFileName(sourcePath)));
        // Built per call and disposed at the end, so the 45 minute timeout applies only to this
        // transfer while the shared client keeps its own.
        using var uploadClient = new HttpClient
        {
            BaseAddress = _http.BaseAddress,
            Timeout = TimeSpan.FromMinutes(45)
        };

        using var response = await uploadClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        await ThrowForPortalErrorAsync(response, "No se pudo subir el medio generado.", cancellationToken)
            .ConfigureAwait(false);
        return await ReadRequiredAsync<DesktopGenerationUpload>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Downloads one asset of an earlier job into destinationFolder, creating the folder if needed,
    /// and returns the full path written. The stored name is a new GUID in N form, a hyphen and the
    /// file name, so repeated downloads of the same asset get different paths.
    /// </summary>
    public async Task<string> DownloadGenerationAssetAsync(
        Guid sourceJobId,
        string assetId,
        string fileName,
        string destinationFolder,
        CancellationToken cancellationToken = default)
    {
        var session = await EnsureFreshSessionAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("No hay una sesion activa de Rentator Portal.");
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"api/desktop/generation/jobs/{sourceJobId:D}/assets/{Uri.EscapeDataString(assetId)}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        using var downloadClient = new HttpClient
        {
            BaseAddress = _http.BaseAddress,
            Timeout = TimeSpan.FromMinutes(45)
        };
        // With ResponseHeadersRead the body is not buffered in memory; it is streamed straight
        // into the file below while the response stays open.
        using var response = await downloadClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        await ThrowForPortalErrorAsync(response, "No se pudo descargar el medio aprobado.", cancellationToken)
            .ConfigureAwait(false);
        Directory.CreateDirectory(destinationFolder);
        // Path.GetFileName drops any directory part of the supplied name. Example:
        // "frames/clip01.png" becomes "clip01.png" and is saved as 32 hex digits, a hyphen, then
        // "clip01.png". A blank name, or one ending in a separator, yields empty and is replaced
        // with a GUID plus ".bin".
        var safeName = Path.GetFileName(fileName);
        if (string.IsNullOrWhiteSpace(safeName))
            safeName = $"{Guid.NewGuid():N}.bin";
        var destinationPath = Path.Combine(destinationFolder, $"{Guid.NewGuid():N}-{safeName}");
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // CreateNew throws instead of overwriting if the path already exists.
        await using var output = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write,
            FileShare.None, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
        return destinationPath;
    }

    /// <summary>
    /// Same download flow as DownloadGenerationAssetAsync, but the file name comes from the
    /// response's Content-Disposition header.
    /// </summary>
    public async Task<string> DownloadGenerationResultAsync(
        Guid sourceJobId,
        string destinationFolder,
        CancellationToken cancellationToken = default)
    {
        var session = await EnsureFreshSessionAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("No hay una sesion activa de Rentator Portal.");
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"api/desktop/generation/jobs/{sourceJobId:D}/result");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        using var downloadClient = new HttpClient
        {
            BaseAddress = _http.BaseAddress,
            Timeout = TimeSpan.FromMinutes(45)
        };
        using var response = await downloadClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        await ThrowForPortalErrorAsync(response, "No se pudo descargar el video final aprobado.", cancellationToken)
            .ConfigureAwait(false);
        Directory.CreateDirectory(destinationFolder);
        // Prefers the extended filename* value, then the plain filename, then a name built from
        // the job id in N form with an .mp4 extension when the header is absent.
        var originalName = response.Content.Headers.ContentDisposition?.FileNameStar
            ?? response.Content.Headers.ContentDisposition?.FileName
            ?? $"rentator-{sourceJobId:N}.mp4";
        // Trim removes the quotes the plain FileName value can keep around the name, and
        // GetFileName then strips any directory part the server sent. If nothing is left, the
        // job-id name is used.
        var safeName = Path.GetFileName(originalName.Trim('"'));
        if (string.IsNullOrWhiteSpace(safeName))
            safeName = $"rentator-{sourceJobId:N}.mp4";
        var destinationPath = Path.Combine(destinationFolder, $"{Guid.NewGuid():N}-{safeName}");
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var output = new FileStream(
            destinationPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 1024 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
        return destinationPath;
    }

    public async Task<DesktopGenerationJob> CompleteGenerationJobAsync(
        Guid jobId,
        DesktopGenerationCompleteRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendGenerationJsonAsync(
            HttpMethod.Post,
            $"api/desktop/generation/jobs/{jobId:D}/complete",
            request,
            cancellationToken).ConfigureAwait(false);

        await ThrowForPortalErrorAsync(response, "No se pudo completar el trabajo remoto.", cancellationToken)
            .ConfigureAwait(false);
        return await ReadRequiredAsync<DesktopGenerationJob>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A 409 Conflict yields null instead of throwing, and it is checked before
    /// ThrowForPortalErrorAsync; every other error still throws.
    /// </summary>
    public async Task<DesktopGenerationJob?> FailGenerationJobAsync(
        Guid jobId,
        DesktopGenerationFailureRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendGenerationJsonAsync(
            HttpMethod.Post,
            $"api/desktop/generation/jobs/{jobId:D}/fail",
            request,
            cancellationToken).ConfigureAwait(false);

        if (response.StatusCode == HttpStatusCode.Conflict)
            return null;

        await ThrowForPortalErrorAsync(response, "No se pudo cerrar el trabajo remoto.", cancellationToken)
            .ConfigureAwait(false);
        return await ReadRequiredAsync<DesktopGenerationJob>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<DesktopCreditSummary> GetCreditSummaryAsync(CancellationToken cancellationToken = default)
    {
        using var response = await SendAuthenticatedAsync(session =>
            CreateAuthenticatedRequest(HttpMethod.Get, "api/desktop/credits/me", session), cancellationToken)
            .ConfigureAwait(false);

        await ThrowForPortalErrorAsync(response, "No se pudo obtener el saldo de creditos de Rentator Portal.", cancellationToken)
            .ConfigureAwait(false);
        return await ReadRequiredAsync<DesktopCreditSummary>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<DesktopCreditReservation> ReserveCreditsAsync(
        DesktopCreditReservationRequest request,
        CancellationToken cancellationToken = default)
    {
        // The JSON content is created inside the factory, so the retry after a refresh gets new
        // content rather than the one disposed along with the first request.
        using var response = await SendAuthenticatedAsync(session =>
            CreateAuthenticatedRequest(
                HttpMethod.Post,
                "api/desktop/credits/reservations",
                session,
                JsonContent.Create(request, options: JsonOptions)), cancellationToken)
            .ConfigureAwait(false);

        await ThrowForPortalErrorAsync(response, "No hay creditos suficientes para esta generacion.", cancellationToken)
            .ConfigureAwait(false);
        return await ReadRequiredAsync<DesktopCreditReservation>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<DesktopCreditFinalization> FinalizeCreditsAsync(
        Guid operationId,
        DesktopCreditFinalizationRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendAuthenticatedAsync(session =>
            CreateAuthenticatedRequest(
                HttpMethod.Post,
                $"api/desktop/credits/reservations/{operationId:D}/finalize",
                session,
                JsonContent.Create(request, options: JsonOptions)), cancellationToken)
            .ConfigureAwait(false);

        await ThrowForPortalErrorAsync(response, "No se pudo cerrar el consumo de creditos en Rentator Portal.", cancellationToken)
            .ConfigureAwait(false);
        return await ReadRequiredAsync<DesktopCreditFinalization>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Clears the in-memory session and the stored token before contacting the portal, so the app
    /// is signed out locally even if the revoke call fails. The token is taken from memory first,
    /// then from the store, so a session that was never restored can still be revoked. With no
    /// token, no request is made.
    /// </summary>
    public async Task RevokeCurrentSessionAsync(CancellationToken cancellationToken = default)
    {
        var refreshToken = CurrentSession?.RefreshToken ?? _sessionStore.LoadRefreshToken();
        CurrentSession = null;
        _sessionStore.Clear();
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            return;
        }

        // Network errors, timeouts, cancellation and InvalidOperationException are swallowed, and
        // the response status is not checked, so a failed server-side revoke never reaches the
        // caller.
        try
        {
            using var response = await _http.PostAsJsonAsync(
                "api/desktop/auth/revoke",
                new DesktopAuthRefreshRequest(refreshToken),
                JsonOptions,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Disposes the gate, and disposes the HttpClient only when the constructor created it.
    /// </summary>
    public void Dispose()
    {
        _sessionGate.Dispose();
        if (_disposeHttpClient)
        {
            _http.Dispose();
        }
    }

    private async Task<DesktopPortalSession> ExchangeAsync(
        string requestId,
        string requestToken,
        CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync(
            "api/desktop/auth/exchange",
            new DesktopAuthExchangeRequest(requestId, requestToken),
            JsonOptions,
            cancellationToken).ConfigureAwait(false);

        await ThrowForPortalErrorAsync(response, "No se pudo completar el acceso desde Rentator Portal.", cancellationToken)
            .ConfigureAwait(false);
        var session = await ReadRequiredAsync<DesktopPortalSession>(response, cancellationToken).ConfigureAwait(false);
        SaveSession(session);
        return session;
    }

    /// <summary>
    /// Keeps the whole session in memory; only the refresh token is handed to the store.
    /// </summary>
    private void SaveSession(DesktopPortalSession session)
    {
        CurrentSession = session;
        _sessionStore.SaveRefreshToken(session.RefreshToken);
    }

    /// <summary>
    /// Returns null when no one is signed in. The expiry test reads CurrentSession without the
    /// gate. When a refresh looks needed, the public RefreshAsync repeats the test under the gate,
    /// so of several callers only the first actually refreshes. Example: a token expiring in 30
    /// seconds fails the one-minute margin and is refreshed; one expiring in five minutes is
    /// returned as is.
    /// </summary>
    private async Task<DesktopPortalSession?> EnsureFreshSessionAsync(CancellationToken cancellationToken)
    {
        if (CurrentSession == null)
        {
            return null;
        }

        return CurrentSession.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(1)
            ? CurrentSession
            : await RefreshAsync(CurrentSession.RefreshToken, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a bearer-authenticated request for the generation endpoints, creating it anew on each
    /// factory call so the retry works. A null body sends no content at all, which the GET and the
    /// disable call rely on.
    /// </summary>
    private async Task<HttpResponseMessage> SendGenerationJsonAsync<T>(
        HttpMethod method,
        string path,
        T body,
        CancellationToken cancellationToken)
        => await SendAuthenticatedAsync(session =>
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null)
            {
                request.Content = JsonContent.Create(body, options: JsonOptions);
            }

            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
            return request;
        }, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Sends once. On 401 or 403 it disposes that response, refreshes while passing the rejected
    /// access token, rebuilds the request through the factory and sends once more. The factory is
    /// needed because a request message cannot be sent twice. Any other status, errors included, is
    /// returned unchanged for the caller to check.
    /// </summary>
    private async Task<HttpResponseMessage> SendAuthenticatedAsync(
        Func<DesktopPortalSession, HttpRequestMessage> createRequest,
        CancellationToken cancellationToken)
    {
        // A token with a minute or less left is renewed before the first send, so most calls avoid
        // the 401 round trip.
        var session = await EnsureFreshSessionAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("No hay una sesion activa de Rentator Portal.");

        using var request = createRequest(session);
        var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!RequiresSessionRefresh(response.StatusCode))
        {
            return response;
        }

        response.Dispose();
        try
        {
            // Passing the rejected token lets RefreshAsync return a session another caller already
            // renewed, instead of spending the refresh token again.
            session = await RefreshAsync(session.RefreshToken, session.AccessToken, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (DesktopPortalAuthException exception) when (RequiresSessionRefresh(exception.StatusCode))
        {
            // A 401 or 403 on the refresh itself means the refresh token is no longer accepted, so
            // the session and stored token are dropped and a sign-in-again error is thrown. Other
            // refresh failures propagate unchanged and keep the session.
            InvalidateSession();
            throw new DesktopPortalAuthException(
                "No se pudo renovar tu sesion de Rentator Portal. Vuelve a iniciar sesion.",
                exception.StatusCode);
        }

        using var retryRequest = createRequest(session);
        var retryResponse = await _http.SendAsync(retryRequest, cancellationToken).ConfigureAwait(false);
        // Still rejected with a new token: the session is cleared but the response is returned.
        // The caller's ThrowForPortalErrorAsync then raises the sign-in-again error.
        if (RequiresSessionRefresh(retryResponse.StatusCode))
        {
            InvalidateSession();
        }

        return retryResponse;
    }

    /// <summary>
    /// Used by the non-generation calls; the optional content lets the credit endpoints send a JSON
    /// body.
    /// </summary>
    private static HttpRequestMessage CreateAuthenticatedRequest(
        HttpMethod method,
        string path,
        DesktopPortalSession session,
        HttpContent? content = null)
        => new(method, path)
        {
            Content = content,
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken) }
        };

    /// <summary>
    /// After this, every authenticated call throws InvalidOperationException until a new sign-in or
    /// restore sets a session again.
    /// </summary>
    private void InvalidateSession()
    {
        CurrentSession = null;
        _sessionStore.Clear();
    }

    /// <summary>
    /// Both 401 and 403 count as an invalid session, for the retry decision as well as for the
    /// error message. A null status gives false.
    /// </summary>
    private static bool RequiresSessionRefresh(HttpStatusCode? statusCode)
        => statusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;

    /// <summary>
    /// Streams a seekable source into the request body in 1 MiB chunks and reports the fraction
    /// sent after each chunk. Its length comes from source.Length, which a non-seekable stream
    /// cannot supply.
    /// </summary>
    private sealed class ProgressStreamContent(
        Stream source,
        IProgress<double>? progress,
        CancellationToken cancellationToken) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            var buffer = new byte[1024 * 1024];
            // Math.Max keeps an empty file from dividing by zero; zero bytes are read, the loop
            // ends and no progress is reported. Example with full reads: a 2.5 MiB file reports
            // 0.4, 0.8 and then 1.0.
            var total = Math.Max(1L, source.Length);
            long written = 0;
            while (true)
            {
                // Uses the token captured at construction, since this override receives none.
                var read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (read == 0)
                    break;
                await stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                written += read;
                // Clamp keeps the reported value between 0 and 1 even if more bytes arrive than
                // the length measured at the start.
                progress?.Report(Math.Clamp(written / (double)total, 0d, 1d));
            }
        }

        /// <summary>
        /// Reporting a known length lets HttpClient send a Content-Length header instead of chunked
        /// transfer.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = source.Length;
            return true;
        }
    }

    /// <summary>
    /// A body that deserializes to null, such as a literal JSON null, becomes
    /// InvalidOperationException, so callers never receive null here.
    /// </summary>
    private static async Task<T> ReadRequiredAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var value = await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false);
        return value ?? throw new InvalidOperationException("La respuesta de Rentator Portal no tenia datos.");
    }

    /// <summary>
    /// Returns for any 2xx status. Otherwise it builds a message from the error body's Message,
    /// then its Status, then the fallback, and throws DesktopPortalAuthException carrying the HTTP
    /// status.
    /// </summary>
    private static async Task ThrowForPortalErrorAsync(
        HttpResponseMessage response,
        string fallbackMessage,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var message = fallbackMessage;
        // A body that is not valid JSON throws JsonException, which is ignored so the fallback
        // message stands.
        try
        {
            var error = await response.Content
                .ReadFromJsonAsync<DesktopPortalErrorResponse>(JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            message = error?.Message ?? error?.Status ?? message;
        }
        catch (JsonException)
        {
        }

        // For 401 and 403, whatever the portal sent is replaced with the sign-in-again text.
        if (RequiresSessionRefresh(response.StatusCode))
        {
            message = "Tu sesion de Rentator Portal vencio o ya no es valida. Vuelve a iniciar sesion.";
        }

        throw new DesktopPortalAuthException(message, response.StatusCode);
    }

    /// <summary>
    /// Wire shapes used only inside this class; StartSignInAsync always sends DesktopReturnUrl as
    /// null.
    /// </summary>
    private sealed record DesktopAuthStartRequest(string? DeviceName, string? DesktopReturnUrl);
    private sealed record DesktopAuthStatusRequest(string RequestToken);
    private sealed record DesktopAuthExchangeRequest(string RequestId, string RequestToken);
    private sealed record DesktopAuthRefreshRequest(string RefreshToken);
    private sealed record DesktopPortalLoginResponse(DesktopPortalUser User);
    /// <summary>
    /// Either field may be missing in an error body; ThrowForPortalErrorAsync falls through
    /// Message, then Status, then its own fallback.
    /// </summary>
    private sealed record DesktopPortalErrorResponse(string Message, string Status);
}
