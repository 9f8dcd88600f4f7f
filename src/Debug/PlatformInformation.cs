/*
 * Maps the running OS to the program's own OperatingSystem enum, checking Windows, then macOS,
 * then Linux, and giving Unknown for anything else. PrintOs returns the runtime's free-text OS
 * description.
 */
namespace Shared.Debug
{
    public enum OperatingSystem
    {
        Unknown,
        Windows,
        MacOs,
        Linux
    }

    public static class PlatformInformation
    {
        public static OperatingSystem DetectOs()
        {
            if (System.OperatingSystem.IsWindows())
            {
                return OperatingSystem.Windows;
            }
            if (System.OperatingSystem.IsMacOS())
            {
                return OperatingSystem.MacOs;
            }
            return System.OperatingSystem.IsLinux() ? OperatingSystem.Linux : OperatingSystem.Unknown;
        }

        public static string PrintOs() => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
    }
}
