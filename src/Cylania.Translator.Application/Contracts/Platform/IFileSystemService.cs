/*
 * File system access: downloads and temp folders, existence checks, moves with optional overwrite,
 * and deletes.
 */
namespace Cylania.Translator.Application.Contracts.Platform;

public interface IFileSystemService
{
    string DownloadsDirectory { get; }

    string TempDirectory { get; }

    bool FileExists(string path);

    Task MoveFileAsync(string sourcePath, string destinationPath, bool overwrite = false);

    void DeleteFile(string path);
}
