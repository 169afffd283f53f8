namespace Cylania.Translator.Infrastructure.Persistence;

/// <summary>Storage configuration for local persistence.</summary>
public sealed class StorageOptions
{
    /// <summary>
    /// Starts as an empty string rather than null when configuration supplies no value.
    /// </summary>
    public string DatabasePath { get; set; } = "";
}
