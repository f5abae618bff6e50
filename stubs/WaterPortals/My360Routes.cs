// Part of the water-portals stand-in: My 360's identity server (authorization code with PKCE,
// login form, token endpoint), its accounts API and its consumption API.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WaterPortals;

public static class My360Routes
{
    private const string AntiforgeryCookie = "my360_antiforgery", LoginCookie = "my360_login";
    private static readonly byte[] SigningKey = RandomNumberGenerator.GetBytes(32);

    private sealed record AuthorizeRequest(string RedirectUri, string State, string CodeChallenge, string Scope);

    public static void Map(WebApplication app, PortalData data)
    {
        var account = data.My360;
        var pending = new ConcurrentDictionary<string, AuthorizeRequest>();
        var logins = new ConcurrentDictionary<string, bool>();
        var codes = new ConcurrentDictionary<string, AuthorizeRequest>();
        var accessTokens = new ConcurrentDictionary<string, DateTime>();
        var refreshTokens = new ConcurrentDictionary<string, bool>();

        bool Authorized(HttpContext http) =>
            http.Request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ")
            && accessTokens.TryGetValue(header["Bearer ".Length..], out var expiresUtc) && expiresUtc > DateTime.UtcNow;

        bool SignedIn(HttpContext http) =>
            http.Request.Cookies.TryGetValue(LoginCookie, out var login) && logins.ContainsKey(login);

        var identity = app.MapGroup("/identity");

        identity.MapGet("/connect/authorize", (HttpContext http) =>
        {
            var q = http.Request.Query;
            // Only the S256 PKCE method is accepted here. A request naming plain is refused, and
            // so is one naming no method, which PKCE reads as plain.
            if (q["client_id"] != account.ClientId || q["response_type"] != "code" || q["code_challenge_method"] != "S256"
                || string.IsNullOrEmpty(q["code_challenge"]) || string.IsNullOrEmpty(q["redirect_uri"]))
                return Results.BadRequest("invalid_request");

            var id = PortalData.NewId();
            pending[id] = new AuthorizeRequest(q["redirect_uri"]!, q["state"].ToString(), q["code_challenge"]!, q["scope"].ToString());
            var returnUrl = "/identity/connect/authorize/callback?request=" + id;
            // As at an identity server, a live sign-in cookie skips the form unless the client asks to sign in again.
            if (q["prompt"] != "login" && SignedIn(http))
                return Results.Redirect(returnUrl);
            return Results.Redirect("/identity/Account/Login?ReturnUrl=" + Uri.EscapeDataString(returnUrl));
        });

        identity.MapGet("/Account/Login", (HttpContext http) => LoginForm(http, http.Request.Query["ReturnUrl"].ToString()));

        identity.MapPost("/Account/Login", async (HttpContext http) =>
        {
            var form = await http.Request.ReadFormAsync();
            if (!http.Request.Cookies.TryGetValue(AntiforgeryCookie, out var token) || form["__RequestVerificationToken"] != token)
                return Results.BadRequest("The anti-forgery token is missing or does not match.");

            var returnUrl = form["Input.ReturnUrl"].ToString();
            if (form["Input.Username"] != account.Username || form["Input.Password"] != account.Password)
                return LoginForm(http, returnUrl);
            if (!returnUrl.StartsWith('/')) return Results.BadRequest("ReturnUrl must be local.");

            var login = PortalData.NewId();
            logins[login] = true;
            http.Response.Cookies.Append(LoginCookie, login);
            return Results.Redirect(returnUrl);
        });

        identity.MapGet("/connect/authorize/callback", (HttpContext http) =>
        {
            if (!SignedIn(http))
                return Results.BadRequest("Not signed in.");
            if (!pending.TryRemove(http.Request.Query["request"].ToString(), out var request))
                return Results.BadRequest("Unknown authorization request.");

            var code = PortalData.NewId();
            // A code stays good here until it is redeemed, with no lifetime, whereas OAuth 2.0 has
            // authorization codes expire shortly after issue.
            codes[code] = request;
            // The state goes back even when the client sent none, as an empty value, whereas OAuth
            // 2.0 returns state only when the request carried one.
            return Results.Redirect($"{request.RedirectUri}?code={code}&state={Uri.EscapeDataString(request.State)}");
        });

        identity.MapPost("/connect/token", async (HttpContext http) =>
        {
            var form = await http.Request.ReadFormAsync();
            var grant = form["grant_type"].ToString();
            AuthorizeRequest? request = null;
            var granted = form["client_id"] == account.ClientId && grant switch
            {
                "authorization_code" => codes.TryRemove(form["code"].ToString(), out request)
                    && request.RedirectUri == form["redirect_uri"]
                    && Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))) == request.CodeChallenge,
                "refresh_token" => refreshTokens.TryRemove(form["refresh_token"].ToString(), out _),
                _ => false,
            };
            // Every refusal here answers invalid_grant, including a wrong client_id and an unknown
            // grant_type, whereas OAuth 2.0 answers invalid_client and unsupported_grant_type for
            // those two.
            if (!granted) return Results.BadRequest(new { error = "invalid_grant" });

            var access = PortalData.NewId();
            // A refresh token only for the offline_access scope; a renewed one keeps it.
            var refresh = request is null || request.Scope.Split(' ').Contains("offline_access") ? PortalData.NewId() : null;
            accessTokens[access] = DateTime.UtcNow.AddSeconds(account.TokenSeconds);
            if (refresh is not null) refreshTokens[refresh] = true;
            Console.WriteLine($"My 360: tokens issued for {account.UserId} ({grant} grant)");
            return Results.Json(new
            {
                access_token = access,
                token_type = "Bearer",
                expires_in = account.TokenSeconds,
                refresh_token = refresh,
                id_token = IdToken(new { sub = account.UserId, siteIds = new[] { account.SiteId } }),
            });
        });

        app.MapGet("/accounts/api/AccountService/GetConsumerAccountsByUserId/{userId}", (string userId, HttpContext http) =>
        {
            if (!Authorized(http)) return Results.Unauthorized();
            return userId == account.UserId && http.Request.Query["siteId"] == account.SiteId
                ? Results.Json(account.Accounts)
                : Results.StatusCode(StatusCodes.Status403Forbidden);
        });

        app.MapPost("/consumptionservice/api/v2/Consumption/GetConsumptionUsage", async (HttpContext http) =>
        {
            if (!Authorized(http)) return Results.Unauthorized();
            using var request = await JsonDocument.ParseAsync(http.Request.Body);
            var root = request.RootElement;
            var from = DateTime.ParseExact(root.GetProperty("startdate").GetString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            var to = DateTime.ParseExact(root.GetProperty("enddate").GetString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            var loginMeters = account.Accounts.SelectMany(a => a.Meters).Select(m => m.MeterNumber).ToHashSet();
            var meters = root.GetProperty("endpoints").EnumerateArray()
                .Select(e => e.GetProperty("meterNumber").GetString()!).Where(loginMeters.Contains).Distinct().ToList();

            // Only the hourly nodes carry the meter number; each one's datetime is the end of its hour.
            return Results.Json(meters.Select(meter => new
            {
                monthlyconsumption = data.Hours(meter, from, to).GroupBy(h => h.Start.ToString("yyyy-MM")).Select(month => new
                {
                    month = month.Key,
                    dailyconsumption = month.GroupBy(h => h.Start.Date).Select(day => new
                    {
                        date = day.Key.ToString("yyyy-MM-dd"),
                        hourlyconsumption = day.Select(h => new
                        {
                            meternumber = meter,
                            consumption = h.Gallons,
                            reading = h.Register,
                            datetime = h.Start.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ss"),
                        }),
                    }),
                }),
            }));
        });
    }

    /// <summary>The login page: a form carrying the return URL and a fresh anti-forgery token, also set as a cookie.</summary>
    private static IResult LoginForm(HttpContext http, string returnUrl)
    {
        var token = PortalData.NewId();
        http.Response.Cookies.Append(AntiforgeryCookie, token);
        return Results.Content($"""
            <html><body><form method="post" action="/identity/Account/Login">
              <input type="hidden" name="Input.ReturnUrl" value="{WebUtility.HtmlEncode(returnUrl)}" />
              <input type="hidden" name="Input.IsPortalActive" value="True" />
              <input name="Input.Username" /> <input type="password" name="Input.Password" />
              <input name="__RequestVerificationToken" type="hidden" value="{token}" />
              <button name="Input.Button" value="login">Log in</button>
            </form></body></html>
            """, "text/html");
    }

    /// <summary>header.payload.signature, each base64url; signed with a key of this run.</summary>
    private static string IdToken(object claims)
    {
        // The payload holds only the claims passed in, with no iss, aud, exp or iat, which an
        // OpenID Connect ID token must carry.
        var unsigned = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }))
            + "." + Base64Url(JsonSerializer.SerializeToUtf8Bytes(claims));
        return unsigned + "." + Base64Url(HMACSHA256.HashData(SigningKey, Encoding.ASCII.GetBytes(unsigned)));
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
