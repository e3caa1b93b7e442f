/*
 * Talks to a Supabase backend over one HttpClient that carries the apikey header on every request.
 * PostAsync sends each POST, adding a Bearer access token when one is held, and turns connection
 * failures into ApiException "network". TokenAsync signs in with a password or a stored refresh
 * token, keeps the access token and its expiry in memory, and saves the new refresh token through
 * SessionStore. Each function wrapper goes through CallAsync, which first renews an expired access
 * token via TryResumeAsync. It then either deserializes a 2xx body into the requested type or
 * raises ApiException with the server's error code. Without a login or a resumed session, no
 * Bearer header is sent.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalleNix.Services;

/// <summary>Błąd serwera lub połączenia: kod z Messages i komunikat po polsku.</summary>
public sealed class ApiException(string code) : Exception(Messages.For(code))
{
    /// <summary>
    /// Code keeps the raw key while Message holds the text from Messages.For, so callers and tests
    /// can branch on Code.
    /// </summary>
    public string Code { get; } = code;
}

/// <summary>Klient Supabase: logowanie (Auth) i Edge Functions programu lojalnościowego.
/// Refresh token leży w SessionStore, access token tylko w pamięci.</summary>
public sealed class ApiClient
{
    private readonly HttpClient _http = new();
    private readonly string _url;
    private string? _accessToken;
    /// <summary>
    /// UTC moment after which CallAsync treats the access token as expired and renews it before the
    /// next call.
    /// </summary>
    private DateTime _expiresAt;

    public ApiClient(AppSettings settings)
    {
        _url = settings.SupabaseUrl;
        _http.DefaultRequestHeaders.Add("apikey", settings.SupabasePublishableKey);
    }

    // ------------------------------------------------------------------ sesja

    /// <summary>Wznawia zapisaną sesję; false gdy jej nie ma albo serwer ją odrzucił.</summary>
    public async Task<bool> TryResumeAsync()
    {
        var token = SessionStore.Load();
        if (token == null) return false;
        try
        {
            // A refresh replaces both tokens. Errors other than unauthorized, such as network,
            // propagate and leave the stored refresh token in place, so a later resume can try
            // again.
            await TokenAsync("refresh_token", new { refresh_token = token });
            return true;
        }
        catch (ApiException ex) when (ex.Code == "unauthorized")
        {
            // A rejected refresh token is useless, so it is removed and the next start goes
            // straight to login.
            SessionStore.Clear();
            return false;
        }
    }

    public Task LoginAsync(string email, string password) =>
        TokenAsync("password", new { email, password });

    /// <summary>Nigdy nie rzuca: bez połączenia sesja kończy się tylko lokalnie.</summary>
    public async Task LogoutAsync()
    {
        // The server logout is attempted only while an access token is held. A network or server
        // error is swallowed, and the local token and stored session are cleared either way.
        try { if (_accessToken != null) await PostAsync("/auth/v1/logout", new { }); }
        catch (ApiException) { }
        _accessToken = null;
        SessionStore.Clear();
    }

    private async Task TokenAsync(string grant, object body)
    {
        var (status, text) = await PostAsync("/auth/v1/token?grant_type=" + grant, body);
        // 400 to złe hasło albo odrzucony refresh token; odpowiedź Auth nie ma kodów Edge Functions.
        if (status == HttpStatusCode.BadRequest)
            throw new ApiException(grant == "password" ? "invalid_credentials" : "unauthorized");
        if (status == HttpStatusCode.TooManyRequests) throw new ApiException("too_many_attempts");
        // Any other status outside 200 to 299, for example 500, becomes server_error; a 2xx falls
        // through to parsing.
        if ((int)status is < 200 or > 299) throw new ApiException("server_error");
        var json = JsonNode.Parse(text)!;
        _accessToken = (string?)json["access_token"];
        // expires_in is in seconds and is counted from when the response arrives here. With 3600,
        // the token is renewed on the first call made an hour or more after this line.
        _expiresAt = DateTime.UtcNow.AddSeconds((double)json["expires_in"]!);
        // The refresh token is saved after every successful grant, so each refresh overwrites the
        // stored value with the newly issued one.
        SessionStore.Save((string)json["refresh_token"]!);
    }

    // ---------------------------------------------------------- Edge Functions

    public Task<Dictionary<string, Staff>> MeAsync() => CallAsync<Dictionary<string, Staff>>("me", new { });

    public Task<Identification> IdentifyScanAsync(string scan) =>
        CallAsync<Identification>("identify", new { scan });

    public Task<Identification> IdentifyManualAsync(string cardNo, string code) =>
        CallAsync<Identification>("identify", new { card_no = cardNo, code });

    public Task<Identification> IdentifyEmailAsync(string email) =>
        CallAsync<Identification>("identify", new { email });

    public Task<PointsResult> AwardAsync(string identificationId, string receiptNo, DateOnly date, int amountGr, string? managerPin) =>
        CallAsync<PointsResult>("award", new
        {
            identification_id = identificationId,
            receipt_no = receiptNo,
            date = Date(date),
            amount_gr = amountGr,
            manager_pin = managerPin,
        });

    public async Task<List<Reward>> RewardsAsync() => (await CallAsync<RewardsResponse>("rewards", new { })).Rewards;

    public Task<RedeemResult> RedeemAsync(string identificationId, string rewardId, int qty) =>
        CallAsync<RedeemResult>("redeem", new { identification_id = identificationId, reward_id = rewardId, qty });

    public Task RedeemCancelAsync(string redemptionId) =>
        CallAsync<JsonObject>("redeem-cancel", new { redemption_id = redemptionId });

    public Task<PointsResult> RedeemConfirmAsync(string redemptionId, string receiptNo) =>
        CallAsync<PointsResult>("redeem-confirm", new { redemption_id = redemptionId, receipt_no = receiptNo });

    public Task<PointsResult> ReturnAsync(string receiptNo, DateOnly date, int amountGr) =>
        CallAsync<PointsResult>("return", new { receipt_no = receiptNo, date = Date(date), amount_gr = amountGr });

    public async Task<List<Operation>> TodayAsync() => (await CallAsync<TodayResponse>("today", new { })).Operations;

    public Task<PointsResult> ReverseAsync(long operationId, string? managerPin) =>
        CallAsync<PointsResult>("reverse", new { operation_id = operationId, manager_pin = managerPin });

    /// <summary>
    /// The fixed pattern with invariant culture yields digits and dashes regardless of the
    /// cashier's regional settings.
    /// </summary>
    private static string Date(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private async Task<T> CallAsync<T>(string name, object body)
    {
        // Wygasły access token odnawiamy przed wywołaniem; odrzucony refresh token kończy sesję.
        if (_accessToken != null && DateTime.UtcNow >= _expiresAt && !await TryResumeAsync())
        {
            // If the refresh was rejected, TryResumeAsync has already cleared SessionStore.
            // Dropping the access token means later calls skip renewal and go out without a Bearer
            // header. A network error raised during the refresh propagates from the condition
            // instead.
            _accessToken = null;
            throw new ApiException("unauthorized");
        }
        var (status, text) = await PostAsync("/functions/v1/" + name, body);
        // Only a 2xx body is read as T; error bodies never reach the deserializer.
        if ((int)status is >= 200 and <= 299) return JsonSerializer.Deserialize<T>(text)!;
        string? code = null;
        // The error code comes from an "error" string in the body. An empty or unparsable body, or
        // a non-string error value, leaves code null, which falls back to server_error.
        try { if (JsonNode.Parse(text)?["error"] is JsonValue v) v.TryGetValue(out code); }
        catch (JsonException) { }
        throw new ApiException(string.IsNullOrEmpty(code) ? "server_error" : code);
    }

    private async Task<(HttpStatusCode, string)> PostAsync(string path, object body)
    {
        // The base URL and path are joined by plain concatenation, so a SupabaseUrl ending in a
        // slash would produce a double slash.
        using var req = new HttpRequestMessage(HttpMethod.Post, _url + path) { Content = JsonContent.Create(body) };
        if (_accessToken != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        try
        {
            using var res = await _http.SendAsync(req);
            // Any received status, including 4xx and 5xx, is returned with its body. Callers
            // decide what counts as an error.
            return (res.StatusCode, await res.Content.ReadAsStringAsync());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Brak jakiejkolwiek odpowiedzi: odmowa połączenia albo przekroczony czas.
            throw new ApiException("network");
        }
    }
}
