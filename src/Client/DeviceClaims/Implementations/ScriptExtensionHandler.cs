/*
 * Base for per-extension script launchers; DeviceScriptHandler looks up each one by its Extension
 * and asks it for a ProcessStartInfo.
 */
using System.Diagnostics;

namespace Shared.Client.DeviceClaims.Implementations
{
    public abstract class ScriptExtensionHandler
    {
        public readonly string Extension;
        
        public abstract ProcessStartInfo CreateProcessInfo(string filePath, string args);

        protected ScriptExtensionHandler(string extension)
        {
            Extension = extension;

        }
    }
}
