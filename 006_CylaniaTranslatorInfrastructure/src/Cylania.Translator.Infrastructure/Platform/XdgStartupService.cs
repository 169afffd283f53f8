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
        File.WriteAllText(EntryPath,
            $"[Desktop Entry]\nType=Application\nName=Cylania Translator\nExec=\"{Environment.ProcessPath}\"\nX-GNOME-Autostart-enabled=true\n");
    }

    public void Disable()
    {
        if (File.Exists(EntryPath))
            File.Delete(EntryPath);
    }
}
