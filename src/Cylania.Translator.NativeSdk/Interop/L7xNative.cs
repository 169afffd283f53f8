using System.Runtime.InteropServices;

namespace Cylania.Translator.NativeSdk.Interop;

/// <summary>
/// LibraryImport declarations that map 1:1 to the l7x C ABI. One file
/// for the 6 entry points means a C ABI change shows up in one place.
/// </summary>
internal static partial class L7xNative
{
    /// <summary>
    /// Base name shared by every import below. L7xNativeResolver maps only this exact name to a
    /// platform file in the registered release folder. With no folder registered it returns 0, and
    /// the runtime falls back to default probing. Buffer entry points take a capacity in bytes, and
    /// a negative result other than -1 is the capacity they need.
    /// </summary>
    internal const string LibraryName = "l7x_api_core";

    /// <summary>
    /// Returns a pointer to the last-error string.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "l7x_c_get_last_error")]
    internal static partial nint l7x_c_get_last_error();

    /// <summary>
    /// Destroys a translator handle.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "l7x_c_translator_destroy")]
    internal static partial void l7x_c_translator_destroy(nint handle);

    /// <summary>
    /// Writes the signed hardware key into <paramref name="outBuf" />.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "l7x_c_get_hardware_id")]
    internal static unsafe partial int l7x_c_get_hardware_id(byte* outBuf, int outBufLen);

    /// <summary>
    /// Creates a translator for the model folder; returns 0 on failure.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "l7x_c_translator_create", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial nint l7x_c_translator_create(string modelPath, string fromLang, string toLang,
        string licenseKey, string licensePassword, int useHardwareId, int reserved);

    /// <summary>
    /// Writes the UTF-8 translation into <paramref name="outBuf" />: 0 on success, -1 on error,
    /// otherwise the negated capacity it needs.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "l7x_c_translator_translate_text", StringMarshalling = StringMarshalling.Utf8)]
    internal static unsafe partial int l7x_c_translator_translate_text(nint handle, string text, byte* outBuf, int outBufLen);

    /// <summary>
    /// Translates a document into <paramref name="toPath" />: 0 on success.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "l7x_c_translator_translate_file", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int l7x_c_translator_translate_file(nint handle, string fromPath, string toPath, int useAligner);
}
