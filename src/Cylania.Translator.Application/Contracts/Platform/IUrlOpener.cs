namespace Cylania.Translator.Application.Contracts.Platform;

/// <summary>Opens a web address or a local file with the system's default handler.</summary>
public interface IUrlOpener
{
    /// <summary>
    /// Nothing is returned, so callers get no report of whether a handler opened it.
    /// </summary>
    void Open(string url);
}
