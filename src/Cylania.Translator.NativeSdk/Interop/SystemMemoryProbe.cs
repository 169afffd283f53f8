/*
 * Reports available physical memory in bytes on Windows or Linux, and returns -1 for any other
 * platform, a failed query or any exception. On Windows it fills a MEMORYSTATUSEX through
 * GlobalMemoryStatusEx. On Linux it scans /proc/meminfo for the MemAvailable line and converts
 * kibibytes to bytes.
 */
using System.Runtime.InteropServices;

namespace Cylania.Translator.NativeSdk.Interop;

internal static class SystemMemoryProbe
{
    public static long GetAvailablePhysicalBytes()
    {
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return GetWindowsAvailableBytes();
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return GetLinuxAvailableBytes();
            }
        }
        catch
        {
            // Best-effort memory telemetry only; never fail translation because
            // a platform-specific memory counter is unavailable.
        }

        return -1;
    }

    private static long GetWindowsAvailableBytes()
    {
        // GlobalMemoryStatusEx needs dwLength set to the struct size before the call.
        var memoryStatus = new MEMORYSTATUSEX
                           {
                               dwLength = (uint) Marshal.SizeOf<MEMORYSTATUSEX>()
                           };

        return !GlobalMemoryStatusEx(ref memoryStatus) ? -1 : (long) memoryStatus.ullAvailPhys;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    private static long GetLinuxAvailableBytes()
    {
        const string memInfoPath = "/proc/meminfo";
        foreach (var line in File.ReadLines(memInfoPath))
        {
            if (!line.StartsWith("MemAvailable:", StringComparison.Ordinal))
            {
                continue;
            }

            // For example, "MemAvailable:     2048 kB" splits into ["MemAvailable:", "2048",
            // "kB"], so parts[1] is 2048 and the result is 2048 * 1024 = 2097152 bytes.
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length >= 2 && long.TryParse(parts[1], out var availableKb))
            {
                return availableKb * 1024;
            }

            // A MemAvailable line that cannot be parsed ends the scan, so the method returns -1.
            break;
        }

        return -1;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);
}
