/*
 * Builds per-user folder paths under local application data, nested by company and delivery
 * variant, plus a matching temp root.
 */
using Cylania.Translator.Application.Delivery;

namespace Cylania.Translator.Application.Storage;

public static class AppDataPaths
{
	private const string Company = "Cylania";

	/// <summary>
	/// Static initializers run in textual order, so Variant is resolved once, before Root below
	/// uses it.
	/// </summary>
	private static readonly string Variant = BuildDeliveryProfile.Resolve().AppDataFolderName;

	private static string LocalAppDataRoot()
	{
		string fromLocalApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
		if (!string.IsNullOrWhiteSpace(fromLocalApp))
			return fromLocalApp;

		// Used when the local application data path comes back empty.
		return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
	}

	public static string Root { get; } = Path.Combine(LocalAppDataRoot(), Company, Variant);

	/// <summary>
	/// These are only path strings, and nothing here creates the folders.
	/// </summary>
	public static string Logs => Path.Combine(Root, "logs");
	public static string Data => Path.Combine(Root, "data");
	public static string Models => Path.Combine(Root, "Models");

	public static string TempRoot { get; } = Path.Combine(Path.GetTempPath(), Company, Variant);
}
