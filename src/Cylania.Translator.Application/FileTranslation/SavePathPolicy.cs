namespace Cylania.Translator.Application.FileTranslation;

/// <summary>Where a translated file is saved; persisted by name.</summary>
public enum SavePathPolicy
{
    /// <summary>
    /// Persisted by name, so renaming a member breaks stored settings.
    /// </summary>
    AskEveryTime,
    SourceFolder,
    SpecifiedFolder
}
