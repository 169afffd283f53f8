namespace Cylania.Translator.Application.Contracts.Configuration;

/// <summary>
/// Bound options naming where extracted offline model packages are stored.
/// </summary>
public sealed class OfflineModelStorageOptions
{
    /// <summary>
    /// Gets or sets the filesystem root where extracted model packages are stored.
    /// </summary>
    public string BasePath { get; set; } = string.Empty;
}
