namespace Cylania.Translator.Application.Contracts.Configuration;

/// <summary>
/// TimeoutSeconds is a plain count of seconds, unlike the TimeSpan refresh interval; 15 means
/// fifteen seconds.
/// </summary>
public sealed class RemoteConfigOptions
{
    /// <summary>
    /// On by default, so configuration has to set it false to turn it off.
    /// </summary>
    public bool Enabled
    {
        get;
        set;
    } = true;

    /// <summary>
    /// Gets or sets the remote configuration endpoint used by the Cylania application.
    /// </summary>
    public string ConfigEndpointUrl { get; set; } = "https://config.example/api/app/config";

    public string AppKey
    {
        get;
        set;
    } = "YOUR_APP_KEY";

    /// <summary>
    /// Gets or sets how often the remote configuration is refreshed.
    /// </summary>
    public TimeSpan RefreshInterval { get; set; } = TimeSpan.FromHours(1);

    /// <summary>
    /// Gets or sets the timeout, in seconds, used when requesting remote configuration updates.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 15;
}
