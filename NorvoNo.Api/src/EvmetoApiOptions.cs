namespace NorvoNo.Api;

/// <summary>Settings of the Evmeto API client (section "Evmeto" when no delegate is given).</summary>
public sealed class EvmetoApiOptions
{
    /// <summary>Absolute base address of the Evmeto API, e.g. <c>https://prd.evmeto.example</c>.</summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>Timeout of one API call.</summary>
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>Timeout meant for content transfers to storage URLs.</summary>
    public int UploadTimeoutSeconds { get; set; } = 300;
}
