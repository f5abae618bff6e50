using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using WaterIngestionService.Data;
using WaterIngestionService.Models;
using WaterIngestionService.Options;
using WaterIngestionService.Portals;

namespace WaterIngestionService.My360
{
    /// <summary>
    /// Client for the my360 owner portal.
    ///
    /// The identity provider speaks standard OAuth, so this is an authorization-code
    /// client with PKCE that performs its own little login, then reads the signed-in
    /// user's meters and posts a usage request for them. The response is handed to the
    /// usage parser, which produces the shared reading rows.
    ///
    /// The session's siteId comes from the id_token, the accounts call returns that
    /// site's meters for this login, and the usage call is then asked about those meters.
    /// </summary>
    public sealed class My360Client : IWaterPortalClient, IDisposable
    {
        /// <summary>A redirect-following cap, so the sign-in loop cannot run away.</summary>
        private const int MaxRedirects = 10;

        private readonly My360Options _opt;
        private readonly My360UsageParser _parser;
        private readonly ILogger<My360Client> _logger;

        /// <summary>
        /// Automatic redirects are off because we drive the chain ourselves and need to
        /// capture the value it ends at, the code. The cookie container carries the
        /// sign-in cookies from one hop to the next.
        /// </summary>
        private readonly HttpClient _http;

        /// <summary>The current tokens; null until signed in or after a refused call.</summary>
        private Session? _session;

        /// <summary>Serialises sign-in so concurrent fetches do not each open a login.</summary>
        private readonly SemaphoreSlim _authGate = new(1, 1);

        public My360Client(
            IOptions<My360Options> options,
            My360UsageParser parser,
            ILogger<My360Client> logger)
        {
            _opt = options.Value;
            _parser = parser;
            _logger = logger;

            // One cookie container serves every request this client sends, for its whole lifetime.
            var handler = new HttpClientHandler
            {
                CookieContainer = new CookieContainer(),
                UseCookies = true,
                AllowAutoRedirect = false
            };

            // The timeout applies to each request separately, including each redirect hop.
            _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(_opt.HttpTimeoutSeconds) };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("DorvatorWaterIngestionService/1.2");
        }

        public string PortalCode => "MY360";

        // ------------------------------------------------------------------
        // IWaterPortalClient
        // ------------------------------------------------------------------

        public async Task<IReadOnlyList<WaterReadingRow>> FetchAsync(IngestionWindow window, CancellationToken ct)
        {
            var session = await EnsureSessionAsync(ct);
            var meters = await GetAccountMetersAsync(session, ct);

            // With no meters, the usage call is skipped entirely and an empty result is returned.
            if (meters.Count == 0)
            {
                _logger.LogWarning("my360 returned no meters for this login; nothing to pull.");
                return Array.Empty<WaterReadingRow>();
            }

            var payload = await PostUsageAsync(session, meters, window, ct);
            return _parser.Parse(payload);
        }

        // ==================================================================
        // Session: refresh if we can, otherwise do the login dance
        // ==================================================================

        private async Task<Session> EnsureSessionAsync(CancellationToken ct)
        {
            // Clamped at zero so a negative setting cannot keep a token in use past its expiry.
            // With a skew of 60, a token expiring at 12:00:00 is replaced from 11:59:00.
            var skew = TimeSpan.FromSeconds(Math.Max(0, _opt.TokenRefreshSkewSeconds));

            // The shared field is read once into a local, because a refused call on another thread
            // can set it to null at any moment.
            var held = _session;

            // 1. The token we already hold is still comfortably valid: keep it.
            if (held is not null && DateTime.UtcNow < held.ExpiresUtc - skew)
            {
                return held;
            }

            // The gate is taken only when the held token is not fresh. The same check is repeated
            // inside it, so callers that were queued reuse the session the first one obtained.
            await _authGate.WaitAsync(ct);
            try
            {
                // 2. Another request refreshed while we were queued on the gate.
                held = _session;
                if (held is not null && DateTime.UtcNow < held.ExpiresUtc - skew)
                {
                    return held;
                }

                // 3. Refresh with the standard refresh_token grant. If the server chose not
                //    to issue one, this simply falls through to a real sign-in.
                var rt = held?.RefreshToken;
                if (!string.IsNullOrEmpty(rt))
                {
                    try
                    {
                        // The refresh request sends no scope.
                        held = await ExchangeAsync(new Dictionary<string, string>
                        {
                            ["grant_type"] = "refresh_token",
                            ["client_id"] = _opt.ClientId,
                            ["refresh_token"] = rt
                        }, ct);
                        _session = held;
                        _logger.LogDebug("my360 session renewed with the refresh token.");
                        return held;
                    }
                    catch (Exception ex)
                    {
                        // Any failure here, including an HTTP refusal, a bad body or a missing
                        // id_token, falls through to the sign-in below.
                        _logger.LogDebug("my360 refresh failed ({Reason}); signing in again.", ex.Message);
                    }
                }

                // The session is assigned only when sign-in succeeds. If it throws, the previous
                // value stays in place.
                return _session = await SignInAsync(ct);
            }
            finally
            {
                _authGate.Release();
            }
        }

        /// <summary>
        /// Signs in through the login form, captures the authorization code from the
        /// redirect chain, and exchanges it.
        /// </summary>
        private async Task<Session> SignInAsync(CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(_opt.Username) || string.IsNullOrWhiteSpace(_opt.Password))
            {
                // Thrown before any network call is made.
                throw new WaterPortalNotConfiguredException(
                    "my360 Username/Password are not configured (My360:Username and the MY360_PASSWORD variable on the server, user-secrets locally).");
            }

            // PKCE: verifier and challenge generated fresh, so an intercepted code is useless.
            var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
            // 32 random bytes give a 43-character verifier. The challenge is the SHA-256 of its
            // ASCII text, in base64url form without padding, which matches the "S256" method named
            // below.
            var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

            var authorizeUrl = _opt.IdentityAuthority.TrimEnd('/') + _opt.AuthorizePath + "?"
                + BuildQuery(new Dictionary<string, string>
                {
                    ["client_id"] = _opt.ClientId,
                    ["redirect_uri"] = _opt.RedirectUri,
                    ["response_type"] = "code",
                    ["scope"] = _opt.Scope,
                    ["state"] = Base64Url(RandomNumberGenerator.GetBytes(8)),
                    ["nonce"] = Base64Url(RandomNumberGenerator.GetBytes(8)),
                    ["code_challenge"] = challenge,
                    ["code_challenge_method"] = "S256",
                    // The shared cookie container still holds the provider's sign-in cookie from the
                    // last sign-in; without this the provider skips the login form this client posts.
                    ["prompt"] = "login",
                    ["dns"] = _opt.Dns
                });

            // 1. The login page itself; it carries the anti-forgery token the form needs.
            var (loginPageUri, loginStatus, loginHtml) = await FollowToPageAsync(
                new HttpRequestMessage(HttpMethod.Get, authorizeUrl), ct);

            // FollowToPageAsync returns the URI of the last request it sent, so this checks where
            // the redirects ended up.
            if (!loginPageUri.AbsolutePath.Contains("/Account/Login", StringComparison.OrdinalIgnoreCase))
            {
                throw new WaterPortalTransientException(
                    $"my360 authorize did not reach the login form (HTTP {(int)loginStatus} at {loginPageUri.AbsolutePath}).");
            }

            // 2. The login form, exactly as the browser posts it.
            var fields = new Dictionary<string, string>
            {
                ["Input.Username"] = _opt.Username,
                ["Input.Password"] = _opt.Password,
                ["Input.ReturnUrl"] = HtmlValue(loginHtml, "Input.ReturnUrl") ?? "",
                ["Input.IsPortalActive"] = HtmlValue(loginHtml, "Input.IsPortalActive") ?? "True",
                ["Input.RememberLogin"] = "false",
                ["__RequestVerificationToken"] = HtmlValue(loginHtml, "__RequestVerificationToken") ?? "",
                ["Input.Button"] = "login"
            };

            var post = new HttpRequestMessage(HttpMethod.Post,
                _opt.IdentityAuthority.TrimEnd('/') + _opt.LoginPath)
            {
                Content = new FormUrlEncodedContent(fields)
            };
            // The referrer is the login page where the redirects ended.
            post.Headers.Referrer = loginPageUri;

            // 3. Follow the chain to the final redirect, which carries the code.
            var code = await FollowToAuthorizationCodeAsync(post, ct);

            // 4. Code for tokens.
            return await ExchangeAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["client_id"] = _opt.ClientId,
                ["code"] = code,
                ["redirect_uri"] = _opt.RedirectUri,
                ["code_verifier"] = verifier
            }, ct);
        }

        private async Task<Session> ExchangeAsync(IDictionary<string, string> form, CancellationToken ct)
        {
            var tokenUrl = _opt.IdentityAuthority.TrimEnd('/') + _opt.TokenPath;
            // Redirects are not followed here either, so a 3xx from the token endpoint is treated
            // as a refusal like any other non-success status.
            using var resp = await _http.PostAsync(tokenUrl, new FormUrlEncodedContent(form), ct);
            var body = await resp.Content.ReadAsStringAsync(ct);

            if (!resp.IsSuccessStatusCode)
            {
                throw new WaterPortalAuthException(
                    $"my360 token endpoint refused the request (HTTP {(int)resp.StatusCode}): {body}");
            }

            // A body that is not JSON throws here rather than being treated as an auth refusal.
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            var access = root.TryGetProperty("access_token", out var at) ? at.GetString() : null;
            if (string.IsNullOrWhiteSpace(access))
            {
                throw new WaterPortalAuthException("my360 token response carried no access_token.");
            }

            // Falls back to one hour when expires_in is missing or is not a 32-bit integer.
            var seconds = root.TryGetProperty("expires_in", out var ei) && ei.TryGetInt32(out var s) ? s : 3600;
            var refresh = root.TryGetProperty("refresh_token", out var rt) ? rt.GetString() : null;
            var id = root.TryGetProperty("id_token", out var it) ? it.GetString() : null;

            // Every exchange needs an id_token, refreshes included. If a refresh response leaves
            // it out, this throws, and the catch in EnsureSessionAsync treats that as a failed
            // refresh and signs in again.
            var (userId, siteId) = ReadIdentityClaims(id);

            _logger.LogDebug("my360 session established (expires in {Seconds}s, refresh token {Refresh}).",
                seconds, refresh is null ? "absent" : "present");

            return new Session(
                AccessToken: access,
                RefreshToken: refresh,
                ExpiresUtc: DateTime.UtcNow.AddSeconds(seconds),
                UserId: userId,
                SiteId: siteId);
        }

        /// <summary>
        /// Reads the identity-service id_token's payload (a JWT, but only the unverified middle
        /// segment; we use it to find the caller's own user and site, and the token came over
        /// TLS straight from the token endpoint).
        /// </summary>
        private static (string UserId, string SiteId) ReadIdentityClaims(string? idToken)
        {
            if (string.IsNullOrWhiteSpace(idToken))
            {
                throw new WaterPortalAuthException("my360 token response carried no id_token, so the user and site are unknown.");
            }

            var parts = idToken.Split('.');
            if (parts.Length < 2)
            {
                throw new WaterPortalAuthException("my360 id_token is not a JWT.");
            }

            // base64url payload with the padding restored.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Restores the base64 padding that the URL-safe form drops. A 10-character segment
            // gets (4 - 10 % 4) % 4 = 2 '=' added to make 12; a 12-character one gets (4 - 0) % 4
            // = 0, so nothing is added.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');

            // A payload that is not valid base64 throws here.
            using var doc = JsonDocument.Parse(Convert.FromBase64String(payload));
            var root = doc.RootElement;

            var sub = root.TryGetProperty("sub", out var s) ? s.GetString() : null;
            if (string.IsNullOrWhiteSpace(sub))
            {
                throw new WaterPortalAuthException("my360 id_token has no 'sub' claim.");
            }

            string? site = null;
            if (root.TryGetProperty("siteIds", out var siteIds))
            {
                // Only the first site in an array is used, and meters at any other site are never
                // requested.
                site = siteIds.ValueKind == JsonValueKind.Array
                    ? siteIds.EnumerateArray().FirstOrDefault().GetString()
                    : siteIds.GetString();
            }

            if (string.IsNullOrWhiteSpace(site))
            {
                throw new WaterPortalAuthException("my360 id_token has no usable 'siteIds' claim.");
            }

            return (sub, site);
        }

        /// <summary>Follows redirects until a response that is not one, and returns that page.</summary>
        private async Task<(Uri Uri, HttpStatusCode Status, string Body)> FollowToPageAsync(
            HttpRequestMessage request, CancellationToken ct)
        {
            var current = request;
            // At most MaxRedirects requests are sent, counting the first one, before giving up.
            for (var hop = 0; hop < MaxRedirects; hop++)
            {
                using var resp = await _http.SendAsync(current, ct);

                if (!IsRedirect(resp, out var location, current.RequestUri!))
                {
                    return (current.RequestUri!, resp.StatusCode, await resp.Content.ReadAsStringAsync(ct));
                }

                // Every hop after the first is a plain GET with no body, whatever the 3xx code
                // was. Cookies carry the sign-in state between hops.
                current = new HttpRequestMessage(HttpMethod.Get, location);
            }

            throw new WaterPortalTransientException("my360 redirected too many times.");
        }

        /// <summary>
        /// Follows redirects until the client redirect URI, returning the code captured from
        /// its query string.
        /// </summary>
        private async Task<string> FollowToAuthorizationCodeAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var current = request;
            for (var hop = 0; hop < MaxRedirects; hop++)
            {
                using var resp = await _http.SendAsync(current, ct);

                // A page instead of a redirect here means the login form was rendered again, which
                // is why the message points at the credentials.
                if (!IsRedirect(resp, out var location, current.RequestUri!))
                {
                    throw new WaterPortalAuthException(
                        $"my360 sign-in did not redirect back to the application (HTTP {(int)resp.StatusCode}); check the credentials.");
                }

                // Only the scheme, host and path are compared, as a case-insensitive prefix with
                // the configured trailing slash ignored. The method returns before requesting the
                // redirect URI, so the application at that address is never contacted.
                if (location.GetLeftPart(UriPartial.Path).StartsWith(_opt.RedirectUri.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                {
                    var query = ParseQuery(location.Query);

                    if (query.TryGetValue("code", out var code) && !string.IsNullOrWhiteSpace(code))
                    {
                        return code;
                    }

                    throw new WaterPortalAuthException(
                        "my360 rejected the sign-in (" + (query.TryGetValue("error", out var error) ? error : "no code returned") + ").");
                }

                current = new HttpRequestMessage(HttpMethod.Get, location);
            }

            throw new WaterPortalTransientException("my360 redirected too many times during sign-in.");
        }

        private static bool IsRedirect(HttpResponseMessage resp, out Uri target, Uri current)
        {
            // Assigned only because an out parameter must be set. Callers use it only when the
            // method returns true.
            target = current;

            var code = (int)resp.StatusCode;
            // A 3xx without a Location header counts as a final response rather than a redirect.
            if (code < 300 || code >= 400 || resp.Headers.Location is null)
            {
                return false;
            }

            // A relative Location is resolved against the URI that was just requested.
            target = resp.Headers.Location.IsAbsoluteUri
                ? resp.Headers.Location
                : new Uri(current, resp.Headers.Location);
            return true;
        }

        // ==================================================================
        // Data calls
        // ==================================================================

        /// <summary>
        /// GET api/Accounts/{userId}?siteId={siteId}: the portal's own account list for this
        /// login, flattened to the meters that have both a number and an MIU id.
        /// </summary>
        private async Task<IReadOnlyList<PortalMeter>> GetAccountMetersAsync(Session session, CancellationToken ct)
        {
            var url = $"{_opt.AccountsApiBaseUrl.TrimEnd('/')}{_opt.AccountsPath}/{Uri.EscapeDataString(session.UserId)}"
                    + $"?siteId={Uri.EscapeDataString(session.SiteId)}";

            var body = await SendAuthorizedAsync(new HttpRequestMessage(HttpMethod.Get, url), session, ct);

            var meters = new List<PortalMeter>();

            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                throw new WaterPortalTransientException("my360 account list was not an array.");
            }

            foreach (var account in doc.RootElement.EnumerateArray())
            {
                var acct = Str(account, "accountNumber");

                if (account.TryGetProperty("meters", out var ms) && ms.ValueKind == JsonValueKind.Array)
                {
                    foreach (var m in ms.EnumerateArray())
                    {
                        var meterNumber = Str(m, "meterNumber");
                        var miuId = Str(m, "miuId");

                        // Meters missing either identifier are skipped. Duplicates are kept as
                        // they come.
                        if (!string.IsNullOrWhiteSpace(meterNumber) && !string.IsNullOrWhiteSpace(miuId))
                        {
                            // A missing account number is sent as an empty string.
                            meters.Add(new PortalMeter(meterNumber, miuId, acct ?? ""));
                        }
                    }
                }
            }

            _logger.LogDebug("my360 exposes {Count} meter(s) to this login.", meters.Count);
            return meters;
        }

        /// <summary>
        /// POST api/consumption/usage: the date range, the time-zone and DST settings, the
        /// consumption flag, and one endpoint entry per meter carrying its number, MIU id,
        /// site, account and the same date range.
        /// </summary>
        private async Task<string> PostUsageAsync(
            Session session, IReadOnlyList<PortalMeter> meters, IngestionWindow window, CancellationToken ct)
        {
            // Only the date part of the window is sent, so the times within the start and end days
            // are dropped.
            var start = window.StartLocal.ToString("yyyy-MM-dd");
            var end = window.EndLocal.ToString("yyyy-MM-dd");

            var payload = new
            {
                startdate = start,
                enddate = end,
                timezone = "null",
                applydst = _opt.ApplyDst ? 1 : 0,
                actualconsumption = "1",
                endpoints = meters.Select(m => new
                {
                    meterNumber = m.MeterNumber,
                    miuId = m.MiuId,
                    siteId = session.SiteId,
                    accountNumber = m.AccountNumber,
                    startDate = start,
                    inactiveDate = end
                }).ToArray()
            };

            var json = JsonSerializer.Serialize(payload);

            var request = new HttpRequestMessage(
                HttpMethod.Post,
                _opt.ConsumptionApiBaseUrl.TrimEnd('/') + _opt.ConsumptionUsagePath)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };

            _logger.LogDebug("my360 usage request for {Count} meter(s), {Start}..{End}.", meters.Count, start, end);

            return await SendAuthorizedAsync(request, session, ct);
        }

        private async Task<string> SendAuthorizedAsync(
            HttpRequestMessage request, Session session, CancellationToken ct)
        {
            // The header is set on each request, not as a default, because the session can be
            // replaced between calls.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);

            using var resp = await _http.SendAsync(request, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);

            switch (resp.StatusCode)
            {
                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.Forbidden:
                    // Dropping the session also drops its refresh token, so the next
                    // EnsureSessionAsync goes straight to a full sign-in rather than a refresh.
                    _session = null; // force a fresh sign-in on the next call
                    throw new WaterPortalAuthException($"my360 refused an authorized call (HTTP {(int)resp.StatusCode}).");

                case HttpStatusCode.TooManyRequests:
                    // 429 gets its own exception type, so callers can tell throttling apart from
                    // other failures.
                    throw new WaterPortalRateLimitException("my360 rate limit hit (HTTP 429).");

                default:
                    if (!resp.IsSuccessStatusCode)
                    {
                        // Only the first 300 characters of the body go into the message.
                        throw new WaterPortalTransientException($"my360 call failed (HTTP {(int)resp.StatusCode}): {Truncate(body)}");
                    }
                    return body;
            }
        }

        // ==================================================================
        // Small helpers
        // ==================================================================

        /// <summary>Reads a string property even when the service sends it as a number.</summary>
        private static string? Str(JsonElement element, string property) =>
            element.TryGetProperty(property, out var v) && v.ValueKind is JsonValueKind.String or JsonValueKind.Number
                ? v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString()
                : null;

        /// <summary>Pulls a named value out of the server-rendered form.</summary>
        private static string? HtmlValue(string html, string name)
        {
            // Matches name before value within one tag. The lazy [^>]* stops the match from
            // running into the next tag.
            var m = Regex.Match(html, "name=\"" + Regex.Escape(name) + "\"[^>]*?value=\"([^\"]*)\"");
            if (!m.Success)
            {
                // Falls back to the reverse attribute order.
                m = Regex.Match(html, "value=\"([^\"]*)\"[^>]*?name=\"" + Regex.Escape(name) + "\"");
            }
            // Entity-decoded, so the form receives the raw value.
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }

        private static Dictionary<string, string> ParseQuery(string query)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Keys are case-insensitive, and a repeated key keeps its last value.
            // UnescapeDataString does not turn '+' into a space.
            foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split('=', 2);
                dict[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
            }

            return dict;
        }

        /// <summary>
        /// Unpadded base64url. For example, 8 bytes become 11 characters.
        /// </summary>
        private static string Base64Url(byte[] bytes) =>
            Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>
        /// Both keys and values are percent-escaped.
        /// </summary>
        private static string BuildQuery(IDictionary<string, string> query) =>
            string.Join("&", query.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));

        private static string Truncate(string value) =>
            value.Length <= 300 ? value : value[..300];

        public void Dispose()
        {
            _http.Dispose();
            _authGate.Dispose();
        }

        private sealed record Session(
            string AccessToken,
            string? RefreshToken,
            DateTime ExpiresUtc,
            string UserId,
            string SiteId);

        private sealed record PortalMeter(string MeterNumber, string MiuId, string AccountNumber);
    }
}
