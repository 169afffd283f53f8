namespace Cylania.Translator.Domain.Enums;

/// <summary>Well-known kinds of long-running UI/sync work tracked with <see cref="BackgroundJobStatus"/>.</summary>
public enum BackgroundJobKind
{
    /// <summary>Multi-fragment document translation pipeline.</summary>
    DocumentTranslation = 0,

    /// <summary>Downloading an offline model or package.</summary>
    ModelDownload = 1
}
