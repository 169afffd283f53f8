/*
 * Checks operations against an entitlement snapshot: a text length cap plus two permission flags
 * read straight from the snapshot.
 */
using Cylania.Translator.Domain.Capabilities;

namespace Cylania.Translator.Domain.Rules;

public static class OperationLimitRules
{
    public static bool IsWithinTextLimit(string text, EntitlementSnapshot entitlement)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(entitlement);

        // A MaxTextLength of zero means no limit; otherwise a cap of 500 allows 500 characters but
        // rejects 501.
        return entitlement.MaxTextLength == 0 || text.Length <= entitlement.MaxTextLength;
    }

    public static bool CanTranslateDocuments(EntitlementSnapshot entitlement)
    {
        return entitlement.CanTranslateDocuments;
    }

    public static bool CanDownloadModels(EntitlementSnapshot entitlement)
    {
        return entitlement.CanDownloadModels;
    }
}
