/*
 * Implements IDeviceScriptHandler without touching the file system: nothing is reported as needing
 * a download or as already present, saving completes at once, running a script yields an empty
 * string, and no files are ever locked.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class NullDeviceScriptHandler : IDeviceScriptHandler
    {
        public Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums, 
            out Dictionary<string, string> scriptsAlreadyExist)
        {
            scriptsAlreadyExist = new Dictionary<string, string>();
            return new Dictionary<string, string>();
        }

        public Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>> downloadTask)
        {
            // The download task passed in is neither awaited nor observed.
            return Task.FromResult(true);
        }

        public Task<string> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, 
            int timeout, CancellationToken token)
        {
            return Task.FromResult("");
        }

        public void CleanUp()
        {
        }
    }
}
