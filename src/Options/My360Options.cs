namespace WaterIngestionService.Options;

/// <summary>My 360 Water customer-account portal: credentials, IdentityServer, and API routes.</summary>
public sealed class My360Options
{
    public const string Section = "My360";

    /// <summary>Portal credentials (the same username/password used to sign in to the portal).</summary>
    public string Username { get; set; } = "";
    /// <summary>
    /// Both default to empty and have to come from configuration.
    /// </summary>
    public string Password { get; set; } = "";

    /// <summary>Base URL of the utility&apos;s My 360 instance.</summary>
    public string BaseUrl { get; set; } = "https://sampleutility.my360.example";

    /// <summary>
    /// The utility&apos;s tenant name on the portal.
    /// </summary>
    public string Dns { get; set; } = "sampleutility";

    /// <summary>
    /// IdentityServer authority used for the sign-in.
    /// </summary>
    public string IdentityAuthority { get; set; } = "https://identity.my360-app.com";

    /// <summary>IdentityServer code-flow client and the authorize/token routes behind it.</summary>
    public string ClientId { get; set; } = "my360-app";
    /// <summary>
    /// In the code flow the redirect URI must match one registered for ClientId. Its default shares
    /// a host with the default BaseUrl, so change the two together for another utility.
    /// </summary>
    public string RedirectUri { get; set; } = "https://sampleutility.my360.example/";
    /// <summary>
    /// offline_access is the scope that lets IdentityServer issue a refresh token.
    /// </summary>
    public string Scope { get; set; } = "openid profile offline_access";
    public string AuthorizePath { get; set; } = "/connect/authorize";
    public string LoginPath { get; set; } = "/Account/Login";
    public string TokenPath { get; set; } = "/connect/token";

    /// <summary>
    /// Accounts API. The base is independent of <see cref="BaseUrl"/>.
    /// </summary>
    public string AccountsApiBaseUrl { get; set; } = "https://www.my360-app.com/accounts";
    public string AccountsPath { get; set; } = "/api/AccountService/GetConsumerAccountsByUserId";

    /// <summary>
    /// Consumption API for usage readings.
    /// </summary>
    public string ConsumptionApiBaseUrl { get; set; } = "https://www.my360-app.com/consumptionservice";
    public string ConsumptionUsagePath { get; set; } = "/api/v2/Consumption/GetConsumptionUsage";

    /// <summary>
    /// Whether consumption timestamps apply to daylight saving time.
    /// </summary>
    public bool ApplyDst { get; set; } = true;

    public int HttpTimeoutSeconds { get; set; } = 180;

    /// <summary>
    /// Whole seconds subtracted from the access token&apos;s expiry before deciding to reuse it.
    /// </summary>
    public int TokenRefreshSkewSeconds { get; set; } = 120;

    /// <summary>
    /// Null falls back to WaterIngestion:PollIntervalMinutes, or 10 if that is unset. Values below
    /// 1 become one minute.
    /// </summary>
    public int? PollIntervalMinutes { get; set; }
}
