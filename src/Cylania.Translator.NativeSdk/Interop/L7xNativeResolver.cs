/*
 * Maps the SDK library name onto files in a configured release folder through a DllImport resolver
 * on the assembly that holds L7xNative. Register installs the resolver only on its first call,
 * because the runtime allows one resolver per assembly. Later calls only change the folder.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace Cylania.Translator.NativeSdk.Interop;

/// <summary>
/// Resolves <see cref="L7xNative.LibraryName"/> from the SDK release folder, loading the data
/// library first so that the shim's dependency is already in the process.
/// </summary>
internal static class L7xNativeResolver
{
    private static readonly object Gate = new();
    private static string? _releaseFolderPath;

    public static void Register(string releaseFolderPath)
    {
        lock (Gate)
        {
            var first = _releaseFolderPath is null;
            _releaseFolderPath = releaseFolderPath;
            if (first)
                NativeLibrary.SetDllImportResolver(typeof(L7xNative).Assembly, Resolve);
        }
    }

    private static nint Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        var folder = _releaseFolderPath;
        // Returning zero hands the lookup back to the runtime's default search.
        if (libraryName != L7xNative.LibraryName || string.IsNullOrEmpty(folder))
            return 0;

        var isWindows = OperatingSystem.IsWindows();
        var dataLib = Path.Combine(folder, isWindows ? "l7x_api.dll" : "libl7x_api.so");
        var shimName = isWindows ? "l7x_api_core.dll" : "libl7x_api_core.so";
        if (File.Exists(dataLib))
            NativeLibrary.TryLoad(dataLib, out _);

        // The shim is looked for in the folder itself and then in its dotnet-core subfolder; the
        // first one that loads is used.
        foreach (var shim in new[] { Path.Combine(folder, shimName), Path.Combine(folder, "dotnet-core", shimName) })
        {
            if (File.Exists(shim) && NativeLibrary.TryLoad(shim, out var handle))
                return handle;
        }
        return 0;
    }
}
