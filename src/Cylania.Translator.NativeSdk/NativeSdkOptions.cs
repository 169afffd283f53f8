using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Cylania.Translator.NativeSdk;

// Configuration options passed to the native translation SDK. This library is
// intentionally framework-agnostic and configurable from any application.
public sealed class NativeSdkOptions
{
    // Folder that contains the prebuilt native SDK binaries (l7x_api + core shim).
    // When it does not exist, the application's base directory is used if it holds the bundled files.
    public string ReleaseFolderPath { get; set; } = string.Empty;

    // Folder that holds the offline translation models (one sub-folder per pair, e.g. "en_fr").
    // Supplied by the composition root or tests before the client is constructed.
    public string ModelBasePath { get; set; } = string.Empty;

    // License credentials forwarded to the SDK (may be empty for evaluation use).
    public string LicenseKey { get; set; } = string.Empty;

    public string LicensePassword { get; set; } = string.Empty;

    // Passed to the SDK as the hardware-ID licensing flag.
    public bool UseHardwareId { get; set; }

    // Optional path to the worker executable.
    public string WorkerExecutablePath { get; set; } = string.Empty;
    // Debug/test escape hatch: translate inside the host process instead of the isolated worker.
    public bool RunInProcess { get; set; }

    public string ResolveReleaseFolderPath()
    {
        // Resolution order for the native SDK folder:
        // 1. explicit ReleaseFolderPath configured via appsettings/env, but only when it actually
        //    exists on disk — a stale path must not shadow the bundled files;
        // 2. executable BaseDirectory, when runtime files were deployed next to the app (bundle-first);
        // 3. caller-supplied ReleaseFolderPath when BaseDirectory does not contain bundled files.
        if (!string.IsNullOrWhiteSpace(ReleaseFolderPath) && Directory.Exists(ReleaseFolderPath))
        {
            // Normalized to an absolute path so later lookups do not depend on the current
            // directory.
            return Path.GetFullPath(ReleaseFolderPath);
        }

        var baseDirectory = Path.GetFullPath(AppContext.BaseDirectory);
        // Bundled files win over a configured path that is blank or missing on disk.
        if (!ContainsBundledRuntimeFiles(baseDirectory))
        {
            // Reached only when ReleaseFolderPath is blank or absent on disk; it is returned as
            // configured, without normalization, so it may be empty or relative.
            return ReleaseFolderPath;
        }
        return baseDirectory;
    }

    public string ResolveModelBasePath(string resolvedReleaseFolderPath)
    {
        if (string.IsNullOrWhiteSpace(ModelBasePath))
            throw new InvalidOperationException(
                "NativeSdk:ModelBasePath must be supplied by the composition root or tests before using the native SDK.");

        return Path.GetFullPath(ModelBasePath);
    }

    /// <summary>
    /// True only when the API library exists and its core shim sits beside it or under a
    /// dotnet-core sub-folder; a missing folder yields false rather than throwing.
    /// </summary>
    internal static bool ContainsBundledRuntimeFiles(string folderPath)
    {
        if (!Directory.Exists(folderPath))
        {
            return false;
        }

        // Every non-Windows platform is checked for the lib*.so names.
        var isWindows = OperatingSystem.IsWindows();
        var dataLibFileName = isWindows ? "l7x_api.dll" : "libl7x_api.so";
        var shimLibFileName = isWindows ? "l7x_api_core.dll" : "libl7x_api_core.so";

        var dataLibPath = Path.Combine(folderPath, dataLibFileName);
        var shimLibPath = Path.Combine(folderPath, shimLibFileName);
        var shimLibPathDotnetCore = Path.Combine(folderPath, "dotnet-core", shimLibFileName);

        return File.Exists(dataLibPath) && (File.Exists(shimLibPath) || File.Exists(shimLibPathDotnetCore));
    }
}
