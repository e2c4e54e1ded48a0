/*
 * Wraps the on-premises server's HTTP API for one desktop login session, turning each endpoint
 * into a typed async call. Most public methods build a request against the address set by
 * SetServer and pass it through small helpers (GetAsync, PostAsync, PutAsync, PostEmptyAsync,
 * GetOrNullAsync) into SendAsync and SendRawAsync. Those add identity headers, apply a per-request
 * time budget, report reachability, and turn network failures into ServerUnreachableException.
 * EnsureSuccessAsync turns HTTP error statuses into ApiException, and on an authenticated 401 it
 * drops the token and raises SessionExpired. The shared state is the base address, the bearer
 * token set by LoginAsync, and the unit id.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Solretor.Contracts;

namespace Solretor.Desktop.Services;

/// <summary>HTTP client for the on-premises API. One per tab/login session.</summary>
public sealed class ApiClient : IDisposable
{
    /// <summary>
    /// Used when the constructor gets no timeout. SendRawAsync applies it per request through a
    /// linked cancellation source, because HttpClient's own timeout is switched off in the
    /// constructor.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Error code that marks the one 404 GetSessionBillAsync treats as "no bill yet". A 404
    /// carrying any other code still throws.
    /// </summary>
    public const string BillNotIssued = "bill_not_issued";

    /// <summary>
    /// Wraps a handler this class does not own. Dispose releases this HttpClient but leaves the
    /// pooled handler alive for other clients.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Budget for calls that go through SendRawAsync. The streaming, upload and download paths call
    /// _http directly and are bounded only by their caller's token.
    /// </summary>
    private readonly TimeSpan _timeout;
    /// <summary>
    /// Null until SetServer is called; while null, Resolve throws. The three methods that take an
    /// explicit base address do not read it.
    /// </summary>
    private Uri? _baseAddress;

    /// <summary>Reuses one handler across tabs so pooled sockets are shared; trust verdicts are
    /// centralised in <see cref="ServerTrust"/>, so nothing is holding the pool hostage.</summary>
    public static HttpMessageHandler CreateDefaultHandler(ServerTrust trust) => new SocketsHttpHandler
    {
        // The server lives on this LAN: a healthy connect lands in milliseconds, so a connect that
        // has not landed in 4s is not slow, it is gone; every operator wait is bounded by this.
        ConnectTimeout = TimeSpan.FromSeconds(4),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        AutomaticDecompression = DecompressionMethods.All,
        SslOptions = new SslClientAuthenticationOptions
        {
            RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
                trust.Validate(certificate as X509Certificate2, errors),
        },
    };

    /// <summary>
    /// The handler is expected to come from CreateDefaultHandler and may be shared. The clientId
    /// goes out as X-Client-Id on every request and inside the login body.
    /// </summary>
    public ApiClient(HttpMessageHandler handler, Guid clientId, TimeSpan? timeout = null)
    {
        // Infinite timeout so HttpClient never cuts a call at its default 100 s. Without it the
        // realtime stream and the installer download, which bypass SendRawAsync, would be dropped
        // mid-flight.
        _http = new HttpClient(handler, disposeHandler: false) { Timeout = Timeout.InfiniteTimeSpan };
        // A null argument falls back to DefaultTimeout, 10 seconds.
        _timeout = timeout ?? DefaultTimeout;
        ClientId = clientId;
    }

    /// <summary>
    /// Fixed for this instance's lifetime and identical on every request, unlike the correlation
    /// id, which is new each time.
    /// </summary>
    public Guid ClientId { get; }
    public Uri? BaseAddress => _baseAddress;
    /// <summary>
    /// Written only by LoginAsync and cleared only by ClearSession. ClearSession runs on SetServer
    /// to a new address, on logout, and on an authenticated 401.
    /// </summary>
    public string? Token { get; private set; }
    /// <summary>
    /// Set by callers. When set, it is sent as X-Unit-Id on authenticated requests only, and it is
    /// cleared together with the token.
    /// </summary>
    public Guid? UnitId { get; set; }

    /// <summary>
    /// Reflects only whether a token is held locally. The server may already have revoked it; that
    /// is learned on the next 401.
    /// </summary>
    public bool IsAuthenticated => Token is not null;

    /// <summary>
    /// Reports whether the server we talk to is reachable: <c>true</c> whenever it answers,
    /// <c>false</c> when the request fails in transport.
    /// </summary>
    public event EventHandler<bool>? ReachabilityObserved;

    /// <summary>Fires when the stored token is rejected so the shell can return to login.</summary>
    public event EventHandler? SessionExpired;

    /// <summary>
    /// A different address drops token and unit before switching, so a token from one server is
    /// never sent to another. Calling again with an equal Uri keeps the session.
    /// </summary>
    public void SetServer(Uri baseAddress)
    {
        if (_baseAddress != baseAddress)
        {
            ClearSession();
        }

        // Assigned after the clear, so the address is already updated by the time any caller sees
        // IsAuthenticated false.
        _baseAddress = baseAddress;
    }

    /// <summary>
    /// Purely local: it makes no server call and raises no event. LogoutAsync and
    /// EnsureSuccessAsync add those around it.
    /// </summary>
    public void ClearSession()
    {
        Token = null;
        UnitId = null;
    }

    // ---- connection & session ---------------------------------------------------------------

    public async Task<ServerInfoResponse> GetServerInfoAsync(Uri baseAddress, CancellationToken ct = default)
    {
        // Builds the URI from the given base instead of Resolve, so a candidate server can be
        // probed before SetServer commits it. The request is sent unauthenticated.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(baseAddress, "api/v1/server/info"));
        return await SendAsync<ServerInfoResponse>(request, authenticated: false, ct).ConfigureAwait(false);
    }

    /// <summary>Null when the server has no HTTPS listener (non-loopback HTTP, no certificate).</summary>
    public async Task<TlsInfoResponse?> GetTlsInfoAsync(Uri baseAddress, CancellationToken ct = default)
    {
        // A 404 is the server's way of saying there is no TLS listener. Any other error, including
        // ServerUnreachableException, still propagates.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(baseAddress, "api/v1/tls"));
            return await SendAsync<TlsInfoResponse>(request, authenticated: false, ct).ConfigureAwait(false);
        }
        catch (ApiException ex) when (ex.Status == 404)
        {
            return null;
        }
    }

    /// <summary>The authority certificate itself (PEM): the one artifact a terminal can install to trust it.</summary>
    public async Task<byte[]> GetAuthorityCertificateAsync(Uri baseAddress, CancellationToken ct = default)
    {
        // The path sits outside api/v1 and is resolved relative to the given base. The base must
        // end with a slash for any path segment in it to be kept.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(baseAddress, "tls/solretor-ca.crt"));
        // Sent raw because the body is a PEM file, not JSON. Success is checked separately before
        // the bytes are read.
        using var response = await SendRawAsync(request, authenticated: false, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, authenticated: false, ct).ConfigureAwait(false);
        // Returns the bytes exactly as served, with no parsing or validation here.
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    public async Task<TimeSpan> PingAsync(CancellationToken ct = default)
    {
        // Liveness probe on a path outside api/v1. It goes out unauthenticated so it works before
        // login and after a session expires.
        using var request = new HttpRequestMessage(HttpMethod.Get, Resolve("health/live"));
        var watch = Stopwatch.StartNew();
        // Sent with ResponseContentRead, so the measured time covers the connect, the response
        // headers and the buffered body.
        using var response = await SendRawAsync(request, authenticated: false, ct).ConfigureAwait(false);
        // The watch stops before the status check. An error status therefore still throws and
        // never returns a timing.
        watch.Stop();
        await EnsureSuccessAsync(response, authenticated: false, ct).ConfigureAwait(false);
        // A healthy LAN answer usually lands in a few milliseconds. Transport failures never reach
        // here; SendRawAsync has already thrown ServerUnreachableException.
        return watch.Elapsed;
    }

    public async Task<LoginResponse> LoginAsync(string login, string password, string clientLabel, CancellationToken ct = default)
    {
        // Carries this client's id and the fixed client type "DESKTOP" alongside the credentials.
        // The label identifies this terminal to the server.
        var body = new LoginRequest(login, password, null, ClientId, "DESKTOP", clientLabel);
        using var request = new HttpRequestMessage(HttpMethod.Post, Resolve("api/v1/auth/login"))
        {
            Content = JsonContent.Create(body, options: ApiJson.Options),
        };

        // Sent unauthenticated, so a 401 for bad credentials throws without clearing a previously
        // held token or raising SessionExpired.
        var response = await SendAsync<LoginResponse>(request, authenticated: false, ct).ConfigureAwait(false);
        // Stored only after the request and deserialization both succeeded. From here on,
        // authenticated calls carry it as a Bearer header.
        Token = response.Token;
        return response;
    }

    public async Task<InitialSetupResponse> InitialSetupAsync(InitialSetupRequest body, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Resolve("api/v1/setup"))
        {
            Content = JsonContent.Create(body, options: ApiJson.Options),
        };

        // Unauthenticated, and unlike LoginAsync it stores nothing from the response. Callers must
        // still log in afterwards to get a token.
        return await SendAsync<InitialSetupResponse>(request, authenticated: false, ct).ConfigureAwait(false);
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // The try/finally makes the local sign-out happen whether the server call succeeds, fails
        // with an error, or cannot reach the server.
        try
        {
            // Without a token there is nothing for the server to revoke, so the request is skipped
            // and only the local state is cleared.
            if (Token is not null)
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, Resolve("api/v1/auth/logout"));
                // An authenticated call. If the server answers 401 here, EnsureSuccessAsync clears
                // the session and raises SessionExpired before the finally runs.
                await SendNoContentAsync(request, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            // Runs even when the call threw, so the exception propagates with the session already
            // cleared.
            ClearSession();
        }
    }

    public Task<MeResponse> GetMeAsync(CancellationToken ct = default) =>
        GetAsync<MeResponse>("api/v1/me", ct);

    /// <summary>
    /// Uses GetOrNullAsync, so a 404, an empty body or a literal JSON null all come back as null
    /// instead of throwing.
    /// </summary>
    public Task<TerminalWelcomeResponse?> GetTerminalWelcomeAsync(CancellationToken ct = default) =>
        GetOrNullAsync<TerminalWelcomeResponse>("api/v1/terminals/welcome", ct);

    public Task<IReadOnlyList<TableMapEntry>> GetTableMapAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<TableMapEntry>>("api/v1/tables/map", ct);

    public Task<IReadOnlyList<SessionResponse>> GetLiveSessionsAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<SessionResponse>>("api/v1/service-sessions", ct);

    public Task<SessionResponse> GetSessionAsync(Guid sessionId, CancellationToken ct = default) =>
        GetAsync<SessionResponse>($"api/v1/service-sessions/{sessionId}", ct);

    /// <summary>
    /// Like most one-liners here, it serializes the request record as the JSON body and
    /// deserializes the server's answer.
    /// </summary>
    public Task<SessionResponse> OpenSessionAsync(OpenSessionRequest body, CancellationToken ct = default) =>
        PostAsync<SessionResponse>("api/v1/service-sessions", body, ct);

    public Task<IReadOnlyList<CategoryResponse>> GetCategoriesAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<CategoryResponse>>("api/v1/menu/categories", ct);

    public Task<IReadOnlyList<ProductResponse>> GetProductsAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<ProductResponse>>("api/v1/menu/products", ct);

    /// <summary>
    /// The Guid is written into the query string by string interpolation, in its default hyphenated
    /// form.
    /// </summary>
    public Task<IReadOnlyList<OrderResponse>> GetOrdersAsync(Guid serviceSessionId, CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<OrderResponse>>($"api/v1/orders?serviceSessionId={serviceSessionId}", ct);

    public Task<OrderResponse> CreateOrderAsync(CreateOrderRequest body, CancellationToken ct = default) =>
        PostAsync<OrderResponse>("api/v1/orders", body, ct);

    public Task<OrderResponse> AddItemAsync(Guid orderId, AddItemRequest body, CancellationToken ct = default) =>
        PostAsync<OrderResponse>($"api/v1/orders/{orderId}/items", body, ct);

    public async Task<OrderResponse> RemoveItemAsync(Guid orderId, Guid itemId, CancellationToken ct = default)
    {
        // A DELETE whose response is the updated order, so the full SendAsync path with
        // deserialization is used.
        using var request = new HttpRequestMessage(HttpMethod.Delete, Resolve($"api/v1/orders/{orderId}/items/{itemId}"));
        return await SendAsync<OrderResponse>(request, authenticated: true, ct).ConfigureAwait(false);
    }

    public async Task<OrderResponse> SubmitOrderAsync(Guid orderId, Guid idempotencyKey, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Resolve($"api/v1/orders/{orderId}/submit"));
        // The key comes from the caller rather than being generated here, so a retry of the same
        // submission can carry the same key.
        request.Headers.Add("Idempotency-Key", idempotencyKey.ToString());
        return await SendAsync<OrderResponse>(request, authenticated: true, ct).ConfigureAwait(false);
    }

    // ---- license & security -----------------------------------------------------------------

    public Task<LicenseStatusResponse> GetLicenseAsync(CancellationToken ct = default) =>
        GetAsync<LicenseStatusResponse>("api/v1/license", ct);

    /// <summary>
    /// Uses PUT with the default serializer options, the same as PutAsync without includeNulls. The
    /// license text is wrapped in ImportLicenseRequest.
    /// </summary>
    public async Task<LicenseStatusResponse> ImportLicenseAsync(string licenseFileText, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, Resolve("api/v1/license"))
        {
            Content = JsonContent.Create(new ImportLicenseRequest(licenseFileText), options: ApiJson.Options),
        };
        return await SendAsync<LicenseStatusResponse>(request, authenticated: true, ct).ConfigureAwait(false);
    }

    public Task<LicenseStatusResponse> ActivateLicenseOnlineAsync(string code, CancellationToken ct = default) =>
        PostAsync<LicenseStatusResponse>("api/v1/license/activate", new ActivateLicenseRequest(code), ct);

    /// <summary>
    /// An empty anonymous object is serialized to {} and sent as the JSON body. PostEmptyAsync, by
    /// contrast, sends no content at all.
    /// </summary>
    public Task<LicenseStatusResponse> RenewLicenseAsync(CancellationToken ct = default) =>
        PostAsync<LicenseStatusResponse>("api/v1/license/renew", new { }, ct);

    /// <summary>The request code plus the raw JSON, so the caller can write it to a file verbatim.</summary>
    public async Task<(ActivationRequestResponse Parsed, string RawJson)> GetActivationRequestAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Resolve("api/v1/license/activation-request"));
        // Read raw rather than through SendAsync so the exact response text can be returned next
        // to the parsed value.
        using var response = await SendRawAsync(request, authenticated: true, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, authenticated: true, ct).ConfigureAwait(false);
        var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // The parsed value and the raw text come from the same string. Invalid JSON still raises
        // ApiException through Deserialize.
        return (Deserialize<ActivationRequestResponse>(raw, response.StatusCode), raw);
    }

    /// <summary>The one place the raw recovery key ever exists; the server keeps only its hash.</summary>
    public Task<RecoveryKeyResponse> IssueRecoveryKeyAsync(CancellationToken ct = default) =>
        PostAsync<RecoveryKeyResponse>("api/v1/security/recovery-key", new { }, ct);

    /// <summary>
    /// Posts {} like RenewLicenseAsync. The server's answer describes the backup run.
    /// </summary>
    public Task<BackupRunResponse> RunBackupAsync(CancellationToken ct = default) =>
        PostAsync<BackupRunResponse>("api/v1/backups", new { }, ct);

    /// <summary>
    /// Same {} body. The result reports the restore check.
    /// </summary>
    public Task<BackupCheckResponse> CheckRestoreAsync(CancellationToken ct = default) =>
        PostAsync<BackupCheckResponse>("api/v1/backups/checks", new { }, ct);

    /// <summary>
    /// A plain authenticated GET; failures surface as ApiException or ServerUnreachableException
    /// like every other call.
    /// </summary>
    public Task<DiagnosticsResponse> GetDiagnosticsAsync(CancellationToken ct = default) =>
        GetAsync<DiagnosticsResponse>("api/v1/diagnostics", ct);

    // ---- bill & payments ------------------------------------------------------------

    /// <summary>Null when no bill has been issued yet for the session.</summary>
    public async Task<BillResponse?> GetSessionBillAsync(Guid sessionId, CancellationToken ct = default)
    {
        try
        {
            // The bill endpoint is addressed by session. The bill-specific operations below are
            // addressed by bill id.
            return await GetAsync<BillResponse>($"api/v1/service-sessions/{sessionId}/bill", ct).ConfigureAwait(false);
        }
        catch (ApiException ex) when (ex.Status == 404 && ex.Code == BillNotIssued)
        {
            // Reached only for a 404 with code BillNotIssued. A 404 for an unknown session, or one
            // without that code, still throws.
            return null;
        }
    }

    /// <summary>
    /// Sends GenerateBillRequest with a null argument. The response is the newly generated bill for
    /// the session.
    /// </summary>
    public Task<BillResponse> GenerateBillAsync(Guid sessionId, CancellationToken ct = default) =>
        PostAsync<BillResponse>($"api/v1/service-sessions/{sessionId}/bill", new GenerateBillRequest(null), ct);

    public Task<BillResponse> GetBillAsync(Guid billId, CancellationToken ct = default) =>
        GetAsync<BillResponse>($"api/v1/bills/{billId}", ct);

    public Task<BillResponse> AddAdjustmentAsync(Guid billId, AdjustmentRequest body, CancellationToken ct = default) =>
        PostAsync<BillResponse>($"api/v1/bills/{billId}/adjustments", body, ct);

    /// <summary>
    /// Uses PUT because the fee is set on the bill, and the response is the whole updated bill.
    /// </summary>
    public Task<BillResponse> SetServiceFeeAsync(Guid billId, ServiceFeeRequest body, CancellationToken ct = default) =>
      PutAsync<BillResponse>($"api/v1/bills/{billId}/service-fee", body, ct);

    public Task<BillResponse> SplitBillAsync(Guid billId, SplitRequest body, CancellationToken ct = default) =>
        PostAsync<BillResponse>($"api/v1/bills/{billId}/split", body, ct);

    /// <summary>
    /// The idempotency key goes into the Idempotency-Key header through PostAsync, next to the JSON
    /// body.
    /// </summary>
    public Task<BillResponse> RegisterPaymentAsync(Guid billId, RegisterPaymentRequest body, Guid idempotencyKey, CancellationToken ct = default) =>
        PostAsync<BillResponse>($"api/v1/bills/{billId}/payments", body, ct, idempotencyKey);

    /// <summary>Asks the card terminal to take the amount. The bill comes back with the charge still pending.</summary>
    public Task<BillResponse> StartChargeAsync(Guid billId, StartChargeRequest body, Guid idempotencyKey, CancellationToken ct = default) =>
        PostAsync<BillResponse>($"api/v1/bills/{billId}/charges", body, ct, idempotencyKey);

    /// <summary>Keyed too: if the first answer was lost in the network the cashier just asks again.</summary>
    public Task<BillResponse> ConfirmChargeAsync(Guid chargeId, Guid idempotencyKey, CancellationToken ct = default) =>
        PostEmptyAsync<BillResponse>($"api/v1/payment-charges/{chargeId}/confirm", ct, idempotencyKey);

    /// <summary>
    /// Posts with no body and no idempotency key, unlike ConfirmChargeAsync.
    /// </summary>
    public Task<BillResponse> CancelChargeAsync(Guid chargeId, CancellationToken ct = default) =>
        PostEmptyAsync<BillResponse>($"api/v1/payment-charges/{chargeId}/cancel", ct);

    public Task<PaymentSettingsResponse> GetPaymentSettingsAsync(CancellationToken ct = default) =>
        GetAsync<PaymentSettingsResponse>("api/v1/payment-settings", ct);

    /// <summary>
    /// Serialized with ApiJson.WithNulls instead of ApiJson.Options, and so is every other call
    /// that passes includeNulls: true.
    /// </summary>
    public Task<PaymentSettingsResponse> UpdatePaymentSettingsAsync(PaymentSettingsRequest body, CancellationToken ct = default) =>
        PutAsync<PaymentSettingsResponse>("api/v1/payment-settings", body, ct, includeNulls: true);

    public Task<IReadOnlyList<PaymentCategoryResponse>> GetPaymentCategoriesAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<PaymentCategoryResponse>>("api/v1/payment-categories", ct);

    public Task<PaymentCategoryResponse> CreatePaymentCategoryAsync(PaymentCategoryRequest body, CancellationToken ct = default) =>
        PostAsync<PaymentCategoryResponse>("api/v1/payment-categories", body, ct);

    public Task<PaymentCategoryResponse> UpdatePaymentCategoryAsync(Guid categoryId, PaymentCategoryRequest body, CancellationToken ct = default) =>
        PutAsync<PaymentCategoryResponse>($"api/v1/payment-categories/{categoryId}", body, ct);

    /// <summary>
    /// Addressed by payment, not bill, but it returns the bill, so callers can refresh totals from
    /// one response.
    /// </summary>
    public Task<BillResponse> RefundPaymentAsync(Guid paymentId, RefundRequest body, Guid idempotencyKey, CancellationToken ct = default) =>
        PostAsync<BillResponse>($"api/v1/payments/{paymentId}/refunds", body, ct, idempotencyKey);

    /// <summary>
    /// No body. The server's answer is the bill in its updated state.
    /// </summary>
    public Task<BillResponse> CloseBillAsync(Guid billId, CancellationToken ct = default) =>
        PostEmptyAsync<BillResponse>($"api/v1/bills/{billId}/close", ct);

    public Task<SessionResponse> ReopenSessionAsync(Guid sessionId, ReopenSessionRequest body, CancellationToken ct = default) =>
        PostAsync<SessionResponse>($"api/v1/service-sessions/{sessionId}/reopen", body, ct);

    public Task<SessionResponse> AttachTableAsync(Guid sessionId, Guid tableId, CancellationToken ct = default) =>
        PostAsync<SessionResponse>($"api/v1/service-sessions/{sessionId}/tables", new AttachTableRequest(tableId), ct);

    public async Task<SessionResponse> DetachTableAsync(Guid sessionId, Guid tableId, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, Resolve($"api/v1/service-sessions/{sessionId}/tables/{tableId}"));
        // The DELETE returns the updated session, which is deserialized like any other response.
        return await SendAsync<SessionResponse>(request, authenticated: true, ct).ConfigureAwait(false);
    }

    public Task<SessionResponse> TransferTableAsync(Guid sessionId, Guid fromTableId, Guid toTableId, CancellationToken ct = default) =>
        PostAsync<SessionResponse>($"api/v1/service-sessions/{sessionId}/transfer", new TransferTableRequest(fromTableId, toTableId), ct);

    public Task<OrderResponse> MoveItemAsync(Guid orderId, Guid itemId, Guid tabId, CancellationToken ct = default) =>
        PostAsync<OrderResponse>($"api/v1/orders/{orderId}/items/{itemId}/move", new MoveItemRequest(tabId), ct);

    /// <summary>
    /// The period is caller-supplied text, so it is escaped before going into the query string.
    /// </summary>
    public Task<DayViewResponse> GetDayViewAsync(string period, CancellationToken ct = default) =>
        GetAsync<DayViewResponse>($"api/v1/reports/day-view?period={Uri.EscapeDataString(period)}", ct);

    // ---- floor plan & structure ------------------------------------------------------

    public Task<FloorLayoutResponse> GetFloorLayoutAsync(CancellationToken ct = default) =>
        GetAsync<FloorLayoutResponse>("api/v1/floor-plan/layout", ct);

    public Task<FloorPlanResponse> GetFloorPlanAsync(CancellationToken ct = default) =>
        GetAsync<FloorPlanResponse>("api/v1/floor-plan", ct);

    /// <summary>
    /// Saves the document as a draft; PublishFloorPlanAsync posts it as the live plan.
    /// </summary>
    public Task<FloorPlanResponse> SaveFloorPlanDraftAsync(FloorPlanDocument body, CancellationToken ct = default) =>
        PutAsync<FloorPlanResponse>("api/v1/floor-plan/draft", body, ct);

    public async Task<FloorPlanResponse> DiscardFloorPlanDraftAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, Resolve("api/v1/floor-plan/draft"));
        // Deleting the draft still returns a floor plan response, which is deserialized.
        return await SendAsync<FloorPlanResponse>(request, authenticated: true, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes the full document rather than publishing the saved draft by reference.
    /// </summary>
    public Task<FloorPlanResponse> PublishFloorPlanAsync(FloorPlanDocument body, CancellationToken ct = default) =>
        PostAsync<FloorPlanResponse>("api/v1/floor-plan/publish", body, ct);

    public Task<IReadOnlyList<FloorLevelResponse>> GetFloorLevelsAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<FloorLevelResponse>>("api/v1/floor-levels", ct);

    public Task<FloorLevelResponse> CreateFloorLevelAsync(FloorLevelRequest body, CancellationToken ct = default) =>
        PostAsync<FloorLevelResponse>("api/v1/floor-levels", body, ct);

    public Task<FloorLevelResponse> UpdateFloorLevelAsync(Guid floorId, FloorLevelRequest body, CancellationToken ct = default) =>
        PutAsync<FloorLevelResponse>($"api/v1/floor-levels/{floorId}", body, ct);

    public Task<IReadOnlyList<AreaResponse>> GetAreasAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<AreaResponse>>("api/v1/areas", ct);

    public Task<AreaResponse> CreateAreaAsync(AreaRequest body, CancellationToken ct = default) =>
        PostAsync<AreaResponse>("api/v1/areas", body, ct);

    public Task<AreaResponse> UpdateAreaAsync(Guid areaId, AreaRequest body, CancellationToken ct = default) =>
        PutAsync<AreaResponse>($"api/v1/areas/{areaId}", body, ct);

    public Task<IReadOnlyList<TableResponse>> GetTablesAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<TableResponse>>("api/v1/tables", ct);

    public Task<TableResponse> CreateTableAsync(TableRequest body, CancellationToken ct = default) =>
        PostAsync<TableResponse>("api/v1/tables", body, ct);

    public Task<TableResponse> UpdateTableAsync(Guid tableId, TableRequest body, CancellationToken ct = default) =>
        PutAsync<TableResponse>($"api/v1/tables/{tableId}", body, ct);

    public async Task<ConsumptionStatementResponse> PrintStatementAsync(Guid sessionId, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Resolve($"api/v1/service-sessions/{sessionId}/statement"));
        // A POST with no content, built by hand rather than through PostEmptyAsync. The effect is
        // the same: authenticated and with no idempotency key.
        return await SendAsync<ConsumptionStatementResponse>(request, authenticated: true, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Null when the server reports no profile, through a 404 or an empty or null body.
    /// </summary>
    public Task<FiscalProfileResponse?> GetFiscalProfileAsync(CancellationToken ct = default) =>
        GetOrNullAsync<FiscalProfileResponse>("api/v1/fiscal/profile", ct);

    public Task<FiscalProfileResponse> SaveFiscalProfileAsync(FiscalProfileRequest body, CancellationToken ct = default) =>
        PutAsync<FiscalProfileResponse>("api/v1/fiscal/profile", body, ct);

    /// <summary>The download carries the file name the server decided; the caller just writes the bytes.</summary>
    public async Task<(byte[] Bytes, string FileName)> GetSupportBundleAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Resolve("api/v1/diagnostics/support-bundle"));
        // Read raw because the body is a binary archive. The file name also has to be taken from
        // the content headers.
        using var response = await SendRawAsync(request, authenticated: true, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, authenticated: true, ct).ConfigureAwait(false);
        var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        // Prefers the decoded filename* parameter, then the plain filename with any surrounding
        // quotes stripped. If neither is present, it uses a local-clock name in the yyyyMMdd-HHmm
        // pattern with a .zip extension.
        var fileName = response.Content.Headers.ContentDisposition?.FileNameStar
            ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"')
            ?? $"solretor-suporte-{DateTime.Now:yyyyMMdd-HHmm}.zip";
        return (bytes, fileName);
    }

    // ---- comandas & printing ------------------------------------------------------

    /// <summary>The comanda with its open tab.</summary>
    public Task<ComandaResponse> GetComandaAsync(int number, CancellationToken ct = default) =>
        GetAsync<ComandaResponse>($"api/v1/comandas/{number}", ct);

    public Task<ComandaBoardResponse> GetComandaBoardAsync(CancellationToken ct = default) =>
        GetAsync<ComandaBoardResponse>("api/v1/comandas/board", ct);

    public Task<ComandaResponse> OpenComandaAsync(OpenComandaRequest body, CancellationToken ct = default) =>
        PostAsync<ComandaResponse>("api/v1/comandas", body, ct);

    public Task<TabResponse> SetTabCustomerAsync(Guid sessionId, Guid tabId, ComandaCustomerRequest body, CancellationToken ct = default) =>
        PutAsync<TabResponse>($"api/v1/service-sessions/{sessionId}/tabs/{tabId}/customer", body, ct);

    /// <summary>
    /// Addresses the current unit through the literal "current" segment, not through an id in the
    /// path.
    /// </summary>
    public Task<ComandaRangeResponse> SetComandaRangeAsync(ComandaRangeRequest body, CancellationToken ct = default) =>
        PutAsync<ComandaRangeResponse>("api/v1/units/current/comanda-range", body, ct);

    /// <summary>
    /// No body. The response summarizes the retried print jobs.
    /// </summary>
    public Task<PrintRetryResponse> RetryFailedPrintsAsync(CancellationToken ct = default) =>
        PostEmptyAsync<PrintRetryResponse>("api/v1/print-jobs/retry-failed", ct);

    // ---- updates ---------------------------------------------------------------------

    public Task<UpdateStatusResponse> GetUpdatesAsync(CancellationToken ct = default) =>
        GetAsync<UpdateStatusResponse>("api/v1/updates", ct);

    public async Task<StagedUpdateResponse> UploadUpdatePackageAsync(byte[] package, CancellationToken ct = default)
    {
        // The package goes out as raw bytes typed application/octet-stream instead of as JSON.
        using var request = new HttpRequestMessage(HttpMethod.Post, Resolve("api/v1/updates/packages"))
        {
            Content = new ByteArrayContent(package) { Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") } },
        };
        // Headers are applied here by hand because the call bypasses SendRawAsync.
        ApplyHeaders(request, authenticated: true);
        // Goes straight to _http, so the 10-second budget does not apply and a large package is
        // bounded only by ct. Transport errors also surface as-is: no ServerUnreachableException
        // and no ReachabilityObserved event.
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, authenticated: true, ct).ConfigureAwait(false);
        // Deserialize turns a malformed success body into ApiException, just as on the SendAsync
        // path.
        return Deserialize<StagedUpdateResponse>(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false), response.StatusCode);
    }

    public Task<UpdateStatusResponse> CheckForUpdateAsync(CancellationToken ct = default) =>
        PostEmptyAsync<UpdateStatusResponse>("api/v1/updates/check", ct);

    /// <summary>
    /// The version string is escaped because it becomes a path segment.
    /// </summary>
    public Task<StagedUpdateResponse> ApplyUpdateAsync(string version, CancellationToken ct = default) =>
        PostEmptyAsync<StagedUpdateResponse>($"api/v1/updates/{Uri.EscapeDataString(version)}/apply", ct);

    /// <summary>Not authenticated on purpose: a terminal asks this before anyone has logged in.</summary>
    public async Task<DesktopReleaseResponse?> GetDesktopReleaseAsync(CancellationToken ct = default)
    {
        try
        {
            // Unauthenticated, so even when a token is held, no Authorization or X-Unit-Id header
            // is sent.
            using var request = new HttpRequestMessage(HttpMethod.Get, Resolve("api/v1/updates/desktop"));
            return await SendAsync<DesktopReleaseResponse>(request, authenticated: false, ct).ConfigureAwait(false);
        }
        catch (ApiException ex) when (ex.Status == 404)
        {
            // A server without a staged release still serves the terminal page itself.
            return null;
        }
    }

    /// <summary>Streams the signed artifact to <paramref name="target"/> so a multi-hundred-megabyte
    /// installer never has to fit in memory; the caller verifies the file against the manifest hash.</summary>
    public async Task DownloadDesktopAsync(string target, CancellationToken ct = default)
    {
        // Like the upload, this bypasses SendRawAsync. It gets no time budget, no reachability
        // events and no error translation.
        using var request = new HttpRequestMessage(HttpMethod.Get, Resolve("api/v1/updates/desktop/file"));
        ApplyHeaders(request, authenticated: false);
        // ResponseHeadersRead returns once headers arrive, so the body is not buffered in memory
        // before copying.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // Checked before the file is created, so an error status leaves the target path untouched.
        await EnsureSuccessAsync(response, authenticated: false, ct).ConfigureAwait(false);
        // File.Create truncates any existing file at the target before the copy starts.
        await using var output = File.Create(target);
        await response.Content.CopyToAsync(output, ct).ConfigureAwait(false);
    }

    // ---- electronic fiscal documents --------------------------------------------------

    public Task<FiscalCertificateResponse?> GetFiscalCertificateAsync(CancellationToken ct = default) =>
        GetOrNullAsync<FiscalCertificateResponse>("api/v1/fiscal/certificate", ct);

    public Task<FiscalCertificateResponse> UploadFiscalCertificateAsync(UploadFiscalCertificateRequest body, CancellationToken ct = default) =>
        PutAsync<FiscalCertificateResponse>("api/v1/fiscal/certificate", body, ct);

    public async Task RemoveFiscalCertificateAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, Resolve("api/v1/fiscal/certificate"));
        // A DELETE with no expected body. Only the status is checked.
        await SendNoContentAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// With a null status the list is unfiltered. Otherwise the value is appended to the query as
    /// given.
    /// </summary>
    public Task<IReadOnlyList<FiscalDocumentResponse>> GetFiscalDocumentsAsync(string? status = null, CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<FiscalDocumentResponse>>(status is null ? "api/v1/fiscal/documents" : $"api/v1/fiscal/documents?status={status}", ct);

    /// <summary>
    /// No body. The response is the document in its updated state after the issue request.
    /// </summary>
    public Task<FiscalDocumentResponse> IssueFiscalDocumentAsync(Guid documentId, CancellationToken ct = default) =>
        PostEmptyAsync<FiscalDocumentResponse>($"api/v1/fiscal/documents/{documentId}/issue", ct);

    // ---- production stations -------------------------------------------------------------------

    public Task<IReadOnlyList<ProductionStationResponse>> GetStationsAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<ProductionStationResponse>>("api/v1/production-stations", ct);

    public Task<ProductionStationResponse> CreateStationAsync(ProductionStationRequest body, CancellationToken ct = default) =>
        PostAsync<ProductionStationResponse>("api/v1/production-stations", body, ct);

    public Task<CategoryResponse> CreateCategoryAsync(CategoryRequest body, CancellationToken ct = default) =>
        PostAsync<CategoryResponse>("api/v1/menu/categories", body, ct);

    public Task<ProductResponse> CreateProductAsync(ProductRequest body, CancellationToken ct = default) =>
        PostAsync<ProductResponse>("api/v1/menu/products", body, ct);

    /// <summary>
    /// Sent with nulls included, and the answer is deserialized as a ProductResponse.
    /// </summary>
    public Task<ProductResponse> UpdateUnitSettingAsync(UnitSettingRequest body, CancellationToken ct = default) =>
        PutAsync<ProductResponse>("api/v1/menu/unit-settings", body, ct, includeNulls: true);

    public Task<IReadOnlyList<PersonResponse>> GetPeopleAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<PersonResponse>>("api/v1/people", ct);

    public Task<PersonResponse> CreatePersonAsync(PersonRequest body, CancellationToken ct = default) =>
        PostAsync<PersonResponse>("api/v1/people", body, ct);

    public Task<PersonResponse> UpdatePersonAsync(Guid userId, PersonUpdateRequest body, CancellationToken ct = default) =>
        PutAsync<PersonResponse>($"api/v1/people/{userId}", body, ct);

    public Task<PersonResponse> GrantAccessAsync(Guid userId, AccessRequest body, CancellationToken ct = default) =>
        PutAsync<PersonResponse>($"api/v1/people/{userId}/access", body, ct);

    public async Task<PersonResponse> RevokeAccessAsync(Guid userId, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, Resolve($"api/v1/people/{userId}/access"));
        // Revoking returns the person with updated access, unlike RevokeMembershipAsync, which
        // expects no body.
        return await SendAsync<PersonResponse>(request, authenticated: true, ct).ConfigureAwait(false);
    }

    public Task<IReadOnlyList<MembershipResponse>> GetUsersAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<MembershipResponse>>("api/v1/users", ct);

    public Task<MembershipResponse> GrantAsync(GrantRequest body, CancellationToken ct = default) =>
        PostAsync<MembershipResponse>("api/v1/users", body, ct);

    public async Task RevokeMembershipAsync(Guid membershipId, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, Resolve($"api/v1/users/memberships/{membershipId}"));
        // Only success is checked; any response body is ignored.
        await SendNoContentAsync(request, ct).ConfigureAwait(false);
    }

    public async Task SetCredentialAsync(Guid userId, SetCredentialRequest body, CancellationToken ct = default)
    {
        // Has a JSON body but expects no useful reply, so it uses SendNoContentAsync rather than
        // PutAsync.
        using var request = new HttpRequestMessage(HttpMethod.Put, Resolve($"api/v1/users/{userId}/credential"))
        {
            Content = JsonContent.Create(body, options: ApiJson.Options),
        };
        await SendNoContentAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The response reports the revoked sessions.
    /// </summary>
    public Task<RevokedSessionsResponse> RevokeUserSessionsAsync(Guid userId, CancellationToken ct = default) =>
        PostEmptyAsync<RevokedSessionsResponse>($"api/v1/users/{userId}/sessions/revoke", ct);

    public Task<IReadOnlyList<UnitResponse>> GetUnitsAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<UnitResponse>>("api/v1/units", ct);

    public Task<OperationSettingsResponse> UpdateOperationAsync(OperationSettingsRequest body, CancellationToken ct = default) =>
        PutAsync<OperationSettingsResponse>("api/v1/units/current/operation", body, ct);

    /// <summary>
    /// No body. The server's answer is the table's updated map entry.
    /// </summary>
    public Task<TableMapEntry> ReleaseTableAsync(Guid tableId, CancellationToken ct = default) =>
        PostEmptyAsync<TableMapEntry>($"api/v1/tables/{tableId}/release", ct);

    public Task<ProductDetailResponse> GetProductDetailAsync(Guid productId, CancellationToken ct = default) =>
        GetAsync<ProductDetailResponse>($"api/v1/menu/products/{productId}", ct);

    /// <summary>
    /// Nulls are included so the whole update is sent property by property.
    /// </summary>
    public Task<ProductResponse> UpdateProductAsync(Guid productId, ProductUpdateRequest body, CancellationToken ct = default) =>
        PutAsync<ProductResponse>($"api/v1/menu/products/{productId}", body, ct, includeNulls: true);

    public Task<RecipeResponse> SaveRecipeAsync(Guid productId, RecipeRequest body, CancellationToken ct = default) =>
        PutAsync<RecipeResponse>($"api/v1/menu/products/{productId}/recipe", body, ct);

    public Task<IReadOnlyList<IngredientResponse>> GetIngredientsAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<IngredientResponse>>("api/v1/stock/ingredients", ct);

    public Task<IngredientResponse> CreateIngredientAsync(IngredientRequest body, CancellationToken ct = default) =>
        PostAsync<IngredientResponse>("api/v1/stock/ingredients", body, ct);

    public Task<IngredientResponse> UpdateIngredientAsync(Guid ingredientId, IngredientRequest body, CancellationToken ct = default) =>
        PutAsync<IngredientResponse>($"api/v1/stock/ingredients/{ingredientId}", body, ct);

    public Task<IReadOnlyList<StockLevelResponse>> GetStockLevelsAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<StockLevelResponse>>("api/v1/stock", ct);

    /// <summary>
    /// Keyed like payments, so the same stock entry can be retried with the same key.
    /// </summary>
    public Task<StockLevelResponse> AddStockEntryAsync(StockEntryRequest body, Guid idempotencyKey, CancellationToken ct = default) =>
        PostAsync<StockLevelResponse>("api/v1/stock/entries", body, ct, idempotencyKey);

    /// <summary>Descarte registrado com o motivo.</summary>
    public Task<StockLevelResponse> AddStockLossAsync(StockLossRequest body, CancellationToken ct = default) =>
        PostAsync<StockLevelResponse>("api/v1/stock/losses", body, ct);

    /// <summary>Contagem física: o saldo vira a quantidade contada.</summary>
    public Task<StockLevelResponse> AddStockCountAsync(StockCountRequest body, CancellationToken ct = default) =>
        PostAsync<StockLevelResponse>("api/v1/stock/counts", body, ct);

    public Task<StockLevelResponse> SetStockMinimumAsync(Guid ingredientId, StockMinimumRequest body, CancellationToken ct = default) =>
        PutAsync<StockLevelResponse>($"api/v1/stock/ingredients/{ingredientId}/minimum", body, ct);

    /// <summary>
    /// The limit defaults to 100 and is sent in the query together with the ingredient id.
    /// </summary>
    public Task<IReadOnlyList<StockMovementResponse>> GetStockMovementsAsync(Guid ingredientId, int limit = 100, CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<StockMovementResponse>>($"api/v1/stock/movements?ingredientId={ingredientId}&limit={limit}", ct);

    public Task<IReadOnlyList<CashRegisterResponse>> GetCashRegistersAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<CashRegisterResponse>>("api/v1/cash/registers", ct);

    /// <summary>
    /// Null means no current cash session: a 404, an empty body or a literal null.
    /// </summary>
    public Task<CashSessionResponse?> GetCurrentCashSessionAsync(CancellationToken ct = default) =>
        GetOrNullAsync<CashSessionResponse>("api/v1/cash/sessions/current", ct);

    public Task<CashSessionResponse> GetCashSessionAsync(Guid cashSessionId, CancellationToken ct = default) =>
        GetAsync<CashSessionResponse>($"api/v1/cash/sessions/{cashSessionId}", ct);

    public Task<CashSessionResponse> OpenCashSessionAsync(OpenCashSessionRequest body, CancellationToken ct = default) =>
        PostAsync<CashSessionResponse>("api/v1/cash/sessions", body, ct);

    public Task<CashSessionResponse> AddCashMovementAsync(Guid cashSessionId, CashMovementRequest body, CancellationToken ct = default) =>
        PostAsync<CashSessionResponse>($"api/v1/cash/sessions/{cashSessionId}/movements", body, ct);

    public Task<CashSessionResponse> CloseCashSessionAsync(Guid cashSessionId, CloseCashSessionRequest body, CancellationToken ct = default) =>
        PostAsync<CashSessionResponse>($"api/v1/cash/sessions/{cashSessionId}/close", body, ct);

    /// <summary>
    /// A null id omits the filter entirely instead of sending an empty parameter.
    /// </summary>
    public Task<ServiceFeeSummaryResponse> GetServiceFeesAsync(Guid? cashSessionId, CancellationToken ct = default) =>
        GetAsync<ServiceFeeSummaryResponse>(cashSessionId is null ? "api/v1/service-fees" : $"api/v1/service-fees?cashSessionId={cashSessionId}", ct);

    public Task<ServiceFeeSummaryResponse> PayoutServiceFeeAsync(PayoutRequest body, Guid idempotencyKey, CancellationToken ct = default) =>
        PostAsync<ServiceFeeSummaryResponse>("api/v1/service-fees/payouts", body, ct, idempotencyKey);

    public Task<CouvertSettingsResponse> GetCouvertSettingsAsync(CancellationToken ct = default) =>
        GetAsync<CouvertSettingsResponse>("api/v1/couvert/settings", ct);

    public Task<CouvertSettingsResponse> SaveCouvertSettingsAsync(CouvertSettingsRequest body, CancellationToken ct = default) =>
        PutAsync<CouvertSettingsResponse>("api/v1/couvert/settings", body, ct, includeNulls: true);

    /// <summary>
    /// Both dates use the yyyy-MM-dd pattern in the query string.
    /// </summary>
    public Task<IReadOnlyList<CouvertAttractionResponse>> GetCouvertAttractionsAsync(DateOnly from, DateOnly to, CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<CouvertAttractionResponse>>($"api/v1/couvert/attractions?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}", ct);

    public Task<CouvertAttractionResponse> SaveCouvertAttractionAsync(CouvertAttractionRequest body, CancellationToken ct = default) =>
        PutAsync<CouvertAttractionResponse>("api/v1/couvert/attractions", body, ct);

    public Task<CouvertSummaryResponse> GetCouvertAsync(Guid? cashSessionId, CancellationToken ct = default) =>
        GetAsync<CouvertSummaryResponse>(cashSessionId is null ? "api/v1/couvert" : $"api/v1/couvert?cashSessionId={cashSessionId}", ct);

    /// <summary>
    /// Keyed like PayoutServiceFeeAsync so a repeated payout can carry the same key.
    /// </summary>
    public Task<CouvertSummaryResponse> PayoutCouvertAsync(CouvertPayoutRequest body, Guid idempotencyKey, CancellationToken ct = default) =>
        PostAsync<CouvertSummaryResponse>("api/v1/couvert/payouts", body, ct, idempotencyKey);

    /// <summary>
    /// Posts the couvert charge to the bill, and the response is the updated bill.
    /// </summary>
    public Task<BillResponse> SetCouvertChargeAsync(Guid billId, CouvertChargeRequest body, CancellationToken ct = default) =>
        PostAsync<BillResponse>($"api/v1/bills/{billId}/couvert", body, ct);

    // ---- realtime --------------------------------------------------------------------------

    /// <summary>Opens the server's SSE feed. The response is streamed; the caller owns its lifetime.</summary>
    internal async Task<HttpResponseMessage> OpenRealtimeStreamAsync(CancellationToken ct)
    {
        // Not under using, unlike the other methods. The only explicit disposal in this method is
        // on the transport-failure branch.
        var request = new HttpRequestMessage(HttpMethod.Get, Resolve("api/v1/realtime/stream"));
        // Asks for the event-stream content type, on top of the usual client, correlation and auth
        // headers.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        ApplyHeaders(request, authenticated: true);

        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead hands back the response as soon as headers arrive so the body
            // can be read as a stream. Only ct bounds it, not _timeout.
            response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsTransportFailure(ex, ct))
        {
            // The request builder is still ours on this failure path: dispose it before it escapes.
            request.Dispose();
            // The generic unreachable message is used here. Trust failures and timeouts get no
            // separate wording on this path.
            ReachabilityObserved?.Invoke(this, false);
            throw new ServerUnreachableException(
                "Sem conexão com o servidor do restaurante — verifique a rede local.", ex);
        }

        // Raised before the status check: any HTTP answer, even an error, proves the server is
        // reachable.
        ReachabilityObserved?.Invoke(this, true);
        if (!response.IsSuccessStatusCode)
        {
            // An error response is disposed here because it will not be returned to the caller.
            using (response)
            {
                // Always throws for a non-success status. A 401 first clears the session and
                // raises SessionExpired.
                await EnsureSuccessAsync(response, authenticated: true, ct).ConfigureAwait(false);
            }
        }

        // Reached only with a success status. From here, the caller must dispose the response to
        // end the stream.
        return response;
    }

    // ---- plumbing ----------------------------------------------------------------------------

    private async Task<T> GetAsync<T>(string path, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Resolve(path));
        // All GETs from this helper are authenticated. The few unauthenticated GETs build their
        // own requests.
        return await SendAsync<T>(request, authenticated: true, ct).ConfigureAwait(false);
    }

    private async Task<T?> GetOrNullAsync<T>(string path, CancellationToken ct) where T : class
    {
        try
        {
            // The request is built inside the try so that a 404 anywhere in the send is caught
            // below.
            using var request = new HttpRequestMessage(HttpMethod.Get, Resolve(path));
            using var response = await SendRawAsync(request, authenticated: true, ct).ConfigureAwait(false);
            await EnsureSuccessAsync(response, authenticated: true, ct).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Treats an empty body, whitespace, or a literal null as absent; for example, " null "
            // trims to "null" and returns null. Anything else must deserialize or an ApiException
            // is thrown.
            return string.IsNullOrWhiteSpace(text) || text.Trim() == "null" ? null : Deserialize<T>(text, response.StatusCode);
        }
        catch (ApiException ex) when (ex.Status == 404)
        {
            // Only 404 becomes null. A 401, 403 or 5xx still throws, and a 401 still ends the
            // session.
            return null;
        }
    }

    private async Task<T> PostAsync<T>(string path, object body, CancellationToken ct, Guid? idempotencyKey = null)
    {
        // Serializes against body.GetType(), the runtime type of the body, not the declared
        // object. A null body throws NullReferenceException before any request is sent.
        using var request = new HttpRequestMessage(HttpMethod.Post, Resolve(path))
        {
            Content = JsonContent.Create(body, body.GetType(), options: ApiJson.Options),
        };
        // The header is added only when a key is given, so unkeyed posts carry no Idempotency-Key
        // at all.
        if (idempotencyKey is not null)
        {
            request.Headers.Add("Idempotency-Key", idempotencyKey.Value.ToString());
        }

        return await SendAsync<T>(request, authenticated: true, ct).ConfigureAwait(false);
    }

    private async Task<T> PutAsync<T>(string path, object body, CancellationToken ct, bool includeNulls = false)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, Resolve(path))
        {
            Content = JsonContent.Create(body, body.GetType(), options: includeNulls ? ApiJson.WithNulls : ApiJson.Options),
        };
        return await SendAsync<T>(request, authenticated: true, ct).ConfigureAwait(false);
    }

    private async Task<T> PostEmptyAsync<T>(string path, CancellationToken ct, Guid? idempotencyKey = null)
    {
        // Sends no Content at all, in contrast to PostAsync with new { }, which sends {}.
        using var request = new HttpRequestMessage(HttpMethod.Post, Resolve(path));
        if (idempotencyKey is not null)
        {
            request.Headers.Add("Idempotency-Key", idempotencyKey.Value.ToString());
        }

        return await SendAsync<T>(request, authenticated: true, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// For calls whose reply carries nothing to read. Errors are still turned into ApiException.
    /// </summary>
    private async Task SendNoContentAsync(HttpRequestMessage request, CancellationToken ct)
    {
        using var response = await SendRawAsync(request, authenticated: true, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, authenticated: true, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The common path: send, check status, read the whole body as text, then deserialize with the
    /// shared options.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpRequestMessage request, bool authenticated, CancellationToken ct)
    {
        using var response = await SendRawAsync(request, authenticated, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, authenticated, ct).ConfigureAwait(false);
        // The body is already buffered by ResponseContentRead, so this read does not wait on the
        // network again.
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return Deserialize<T>(text, response.StatusCode);
    }

    /// <summary>
    /// The returned response belongs to the caller, and every caller here disposes it with using.
    /// </summary>
    private async Task<HttpResponseMessage> SendRawAsync(HttpRequestMessage request, bool authenticated, CancellationToken ct)
    {
        // Request messages are single use here: ApplyHeaders adds headers without checking
        // existing ones, and HttpClient refuses to send the same message twice.
        ApplyHeaders(request, authenticated);
        // Linked to the caller's token, so either the caller or the budget can cancel. The filter
        // below uses the caller's token to tell the two apart.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The budget covers the connect, the headers and the full body read, because of
        // ResponseContentRead.
        timeout.CancelAfter(_timeout);

        try
        {
            var response = await _http
                .SendAsync(request, HttpCompletionOption.ResponseContentRead, timeout.Token)
                .ConfigureAwait(false);
            // Raised for any HTTP answer, including error statuses. Only failures before a
            // response exists count as unreachable.
            ReachabilityObserved?.Invoke(this, true);
            return response;
        }
        catch (Exception ex) when (IsTransportFailure(ex, ct))
        {
            // Caller cancellation never reaches here: the filter lets it propagate unchanged, with
            // no reachability event.
            ReachabilityObserved?.Invoke(this, false);

            string message;
            // A cancellation that passed the filter can only be this method's own budget firing,
            // so it is reported as a timeout.
            if (ex is OperationCanceledException)
            {
                message = "O servidor do restaurante não respondeu a tempo — verifique a rede local.";
            }
            else if (ServerTrust.IsTrustFailure(ex))
            {
                message = "O certificado do servidor não é o que este caixa conhece: pode ser outro computador na rede se passando pelo servidor. Não digite senhas. Chame o responsável para conferir o código do certificado.";
            }
            else
            {
                message = "Sem conexão com o servidor do restaurante — verifique a rede local.";
            }

            // The original exception is kept as the inner exception for diagnostics.
            throw new ServerUnreachableException(message, ex);
        }
    }

    /// <summary>
    /// Classifies a failed send. Caller cancellation always propagates; everything else the LAN
    /// can do — refused socket, dead route, TLS handshake, the 10 s budget firing — is "the
    /// server is unreachable", which the UI renders as a connection state instead of a crash.
    /// </summary>
    private static bool IsTransportFailure(Exception ex, CancellationToken callerToken) => ex switch
    {
        HttpRequestException or IOException => true,
        OperationCanceledException => !callerToken.IsCancellationRequested,
        _ => false,
    };

    private void ApplyHeaders(HttpRequestMessage request, bool authenticated)
    {
        // Sent on every request, authenticated or not. The correlation id is fresh for each
        // request.
        request.Headers.Add("X-Client-Id", ClientId.ToString());
        request.Headers.Add("X-Correlation-Id", Guid.NewGuid().ToString());

        // Unauthenticated calls stop after the two identity headers and never carry the token or
        // unit, even when one is held.
        if (!authenticated)
        {
            return;
        }

        // An authenticated call with no token goes out without Authorization. Any 401 then throws
        // without raising SessionExpired, since Token is null.
        if (Token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        }

        // The unit header is optional. When UnitId is null, no X-Unit-Id header is added.
        if (UnitId is { } unitId)
        {
            request.Headers.Add("X-Unit-Id", unitId.ToString());
        }
    }

    private async Task EnsureSuccessAsync(HttpResponseMessage response, bool authenticated, CancellationToken ct)
    {
        // Success statuses return without reading the body, leaving it for the caller to
        // deserialize.
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var status = (int)response.StatusCode;
        ApiErrorBody? body = null;

        try
        {
            // Only JsonException is caught; a failure while reading the body, or a cancellation,
            // propagates as it is.
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(text))
            {
                body = JsonSerializer.Deserialize<ApiErrorBody>(text, ApiJson.Options);
            }
        }
        catch (JsonException)
        {
            // Non-JSON error body (e.g. a proxy HTML page): fall through to a friendly message.
        }

        // Fills in a message when the body is missing or has a blank message, keeping any code and
        // correlation id the server did send. For example, a 503 HTML page becomes code
        // unexpected_response with the 5xx fallback text.
        if (body is null || string.IsNullOrWhiteSpace(body.Message))
        {
            body = new ApiErrorBody(
                body?.Code ?? "unexpected_response",
                FallbackMessage(status),
                status,
                body?.CorrelationId,
                DateTimeOffset.Now,
                null,
                null);
        }

        // Requires an authenticated call and a held token, so a rejected login or an
        // unauthenticated probe never ends the session.
        if (authenticated && status == 401 && Token is not null)
        {
            // Cleared before the event is raised, so handlers already see IsAuthenticated as
            // false.
            ClearSession();
            SessionExpired?.Invoke(this, EventArgs.Empty);
        }

        // Always reached for a non-success status, so this method either returns on success or
        // throws.
        throw new ApiException(body);
    }

    /// <summary>
    /// The specific codes are matched before the range: 500 and 502 both take the &gt;= 500 branch,
    /// while 400 or 409 fall to the generic text.
    /// </summary>
    private static string FallbackMessage(int status) => status switch
    {
        401 => "Sessão expirada. Entre novamente.",
        403 => "Você não tem permissão para esta ação.",
        404 => "Recurso não encontrado no servidor. Verifique se o endereço aponta para o servidor do Solretor.",
        >= 500 => $"O servidor do restaurante encontrou um erro (HTTP {status}). Tente novamente.",
        _ => $"Resposta inesperada do servidor (HTTP {status}).",
    };

    private static T Deserialize<T>(string text, System.Net.HttpStatusCode status)
    {
        try
        {
            // A literal null body deserializes to null for reference types and is turned into a
            // JsonException, so callers never receive null from this method.
            return JsonSerializer.Deserialize<T>(text, ApiJson.Options)
                ?? throw new JsonException("Resposta vazia.");
        }
        catch (JsonException ex)
        {
            // Reports the status of the response that was read, which is a success code on these
            // paths, and carries the parser message in a dictionary under the key "error".
            throw new ApiException(new ApiErrorBody(
                "unexpected_response",
                "Resposta inesperada do servidor. Verifique se o endereço aponta para o servidor do Solretor.",
                (int)status,
                null,
                DateTimeOffset.Now,
                null,
                new Dictionary<string, object?> { ["error"] = ex.Message }));
        }
    }

    /// <summary>
    /// Standard Uri relative resolution: a base path ending in "/app/" keeps "app", while "/app"
    /// without the trailing slash drops it. All paths here are relative, with no leading slash.
    /// </summary>
    private Uri Resolve(string path) => new(_baseAddress ?? throw new InvalidOperationException("Servidor não configurado."), path);

    /// <summary>
    /// Disposes only the HttpClient wrapper. The shared handler stays alive, and event
    /// subscriptions are not cleared.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
