namespace WaterIngestionService.Portals;

/// <summary>
/// Base type for expected water-portal failures.
/// </summary>
public abstract class WaterPortalException : Exception
{
    /// <summary>
    /// Worker handles only the auth and not-configured subtypes specially. Rate-limit, transient
    /// and other failures go through the ordinary retry path.
    /// </summary>
    protected WaterPortalException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>The portal rejected the configured credentials; retrying will not help.</summary>
public class WaterPortalAuthException : WaterPortalException
{
    public WaterPortalAuthException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>The portal is not configured (missing base URL, credentials, or access token).</summary>
public class WaterPortalNotConfiguredException : WaterPortalException
{
    public WaterPortalNotConfiguredException(string message) : base(message) { }
}

/// <summary>The portal throttled the request.</summary>
public class WaterPortalRateLimitException : WaterPortalException
{
    /// <summary>
    /// No separate backoff exists for throttling. Retries use the same RetryDelaySeconds as any
    /// other failure.
    /// </summary>
    public WaterPortalRateLimitException(string message) : base(message) { }
}

/// <summary>A transient network or portal failure that may clear on a retry.</summary>
public class WaterPortalTransientException : WaterPortalException
{
    public WaterPortalTransientException(string message, Exception? inner = null) : base(message, inner) { }
}
