namespace Cylania.Translator.Infrastructure.Models;

/// <summary>
/// On-disk layout of the offline models, as the native SDK reads it:
/// <c>&lt;ModelBasePath&gt;/&lt;from&gt;_&lt;to&gt;/1/</c> (the dash form <c>from-to</c> is also accepted).
/// </summary>
internal static class OfflineModelLayout
{
    internal const string VersionFolderName = "1";

    /// <summary>A pair folder is usable once its version folder holds at least one model file.</summary>
    internal static bool IsPairDirectoryComplete(string pairDirFullPath)
    {
        var versionDir = Path.Combine(pairDirFullPath, VersionFolderName);
        // Only a file counts. An empty 1/, or one with only empty subfolders, is incomplete.
        return Directory.Exists(versionDir)
            && Directory.EnumerateFiles(versionDir, "*", SearchOption.AllDirectories).Any();
    }

    /// <summary>Splits "en_fr" (or "en-fr") into its two codes; a code may itself hold a dash when the underscore form is used.</summary>
    internal static bool TryParsePairName(string folderName, out string fromCode, out string toCode)
    {
        // Splits on underscore whenever one is present. zh-Hant_en gives zh-Hant and en, but
        // zh-Hant-en has three parts and fails. An empty side fails too.
        var parts = folderName.Split(folderName.Contains('_') ? '_' : '-');
        var valid = parts.Length == 2 && parts[0].Length > 0 && parts[1].Length > 0;
        fromCode = valid ? parts[0] : string.Empty;
        toCode = valid ? parts[1] : string.Empty;
        return valid;
    }
}
