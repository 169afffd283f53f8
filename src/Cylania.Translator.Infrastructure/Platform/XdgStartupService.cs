using System.Text.RegularExpressions;
using Cylania.Translator.Application.Contracts.Platform;

namespace Cylania.Translator.Infrastructure.Platform;

/// <summary>Launch at login through an XDG autostart entry ($XDG_CONFIG_HOME, else ~/.config, /autostart).</summary>
internal sealed class XdgStartupService : IStartupService
{
    // ApplicationData is $XDG_CONFIG_HOME when set, else ~/.config.
    private static string EntryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "autostart", "cylania-translator.desktop");

    public bool IsStartupEnabled => File.Exists(EntryPath);

    public void Enable()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(EntryPath)!);
        // The program as it was started: its executable, the .dll too when that is the dotnet host, its arguments, its folder.
        var args = Environment.GetCommandLineArgs();
        // E.g. run as "dotnet app.dll --x", Exec becomes the dotnet path, then app.dll and --x;
        // otherwise args[0] is replaced by ProcessPath.
        var command = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? args : args[1..];
        // Every part is quoted, so paths with spaces stay single arguments.
        var exec = string.Join(' ', command.Prepend(Environment.ProcessPath!).Select(Quote));
        File.WriteAllText(EntryPath,
            $"[Desktop Entry]\nType=Application\nName=Cylania Translator\nExec={exec}\nPath={Environment.CurrentDirectory}\nX-GNOME-Autostart-enabled=true\n");
    }

    // Desktop-entry quoting: \ " ` $ escaped inside double quotes, then the string escape of \ and the field code escape of %.
    private static string Quote(string arg) =>
        "\"" + Regex.Replace(arg, "[\\\\\"`$]", "\\$0").Replace("\\", "\\\\").Replace("%", "%%") + "\"";

    public void Disable()
    {
        if (File.Exists(EntryPath))
            File.Delete(EntryPath);
    }
}
