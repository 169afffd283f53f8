namespace Cylania.Translator.Application.Contracts.Configuration;

/// <summary>
/// Controls the periodic Auth API session refresh loop.
/// </summary>
public sealed class SessionRefreshOptions
{
    /// <summary>
    /// On by default, so the default one-hour interval applies unless this is switched off.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// How often to re-establish a session when no profile/key change is detected.
    /// </summary>
    public TimeSpan RefreshInterval { get; set; } = TimeSpan.FromHours(1);
}
