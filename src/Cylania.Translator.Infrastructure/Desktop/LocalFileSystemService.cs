/*
 * Resolves the user's download folder once, when the service is constructed, and wraps plain file
 * operations for the app. On Windows it asks the shell for the known folder. If the system is not
 * Windows or that call fails, it reads the XDG user-dirs file, and failing that it uses
 * ~/Downloads. The temp folder is recreated on demand each time it is read.
 */
using System.Runtime.InteropServices;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.Storage;

namespace Cylania.Translator.Infrastructure.Desktop;

/// <summary>Local files: the user's Downloads folder (Windows known folder, XDG user dirs elsewhere) and the app temp folder.</summary>
internal sealed class LocalFileSystemService : IFileSystemService
{
    /// <summary>
    /// The known-folder id that ResolveDownloadsDirectory hands to SHGetKnownFolderPath.
    /// </summary>
    private static readonly Guid DownloadsFolderId = new("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>
    /// Computed once per instance, so a later edit to user-dirs.dirs is not seen until a new
    /// instance is created.
    /// </summary>
    public string DownloadsDirectory { get; } = ResolveDownloadsDirectory();

    /// <summary>
    /// CreateDirectory does nothing when the folder already exists, so each read returns the full
    /// path and makes sure the folder is there.
    /// </summary>
    public string TempDirectory => Directory.CreateDirectory(AppDataPaths.TempRoot).FullName;

    public bool FileExists(string path) => File.Exists(path);

    /// <summary>Runs off the caller's thread: across volumes the move is a copy.</summary>
    public Task MoveFileAsync(string sourcePath, string destinationPath, bool overwrite = false)
        => Task.Run(() => File.Move(sourcePath, destinationPath, overwrite));

    public void DeleteFile(string path) => File.Delete(path);

    private static string ResolveDownloadsDirectory()
    {
        // Off Windows the short-circuit means the shell32 call is never made. A nonzero return on
        // Windows also skips this block and falls through to the XDG lookup below.
        if (OperatingSystem.IsWindows() && SHGetKnownFolderPath(DownloadsFolderId, 0, 0, out var pathPtr) == 0)
        {
            try
            {
                return Marshal.PtrToStringUni(pathPtr)!;
            }
            finally
            {
                // The shell allocates the returned string, so it is freed here whether or not the
                // copy succeeds.
                Marshal.FreeCoTaskMem(pathPtr);
            }
        }

        // XDG user dirs: a line like XDG_DOWNLOAD_DIR="$HOME/Downloads" in ~/.config/user-dirs.dirs.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // An empty XDG_CONFIG_HOME counts as unset.
        var configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } xdgConfig
            ? xdgConfig
            : Path.Combine(home, ".config");
        var userDirs = Path.Combine(configHome, "user-dirs.dirs");
        // The last matching line wins, and surrounding quotes are stripped. For example,
        // XDG_DOWNLOAD_DIR="$HOME/Dl" becomes <home>/Dl.
        var configured = File.Exists(userDirs)
            ? File.ReadLines(userDirs)
                .Where(line => line.StartsWith("XDG_DOWNLOAD_DIR=", StringComparison.Ordinal))
                .Select(line => line["XDG_DOWNLOAD_DIR=".Length..].Trim().Trim('"').Replace("$HOME", home))
                .LastOrDefault()
            : null;
        return string.IsNullOrWhiteSpace(configured) ? Path.Combine(home, "Downloads") : configured;
    }

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, nint hToken, out nint ppszPath);
}
