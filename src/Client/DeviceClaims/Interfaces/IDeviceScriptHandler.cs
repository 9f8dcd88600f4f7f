/*
 * Contracts for the device-side helpers behind script and on-demand claims. IDeviceScriptHandler
 * checks script checksums and reports through an out dictionary which scripts already exist. It
 * saves downloaded scripts and runs one with arguments, a timeout and a cancellation token, taking
 * each download as a task to await. IOnDemandClaimProvider answers single questions about files,
 * processes, services and registry paths.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public interface IDeviceScriptHandler
    {
        Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums,
            out Dictionary<string, string> scriptsAlreadyExist);
        Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>> downloadTask);
        Task<string> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, int timeoutMs, CancellationToken token);
        void CleanUp();
    }

    public interface IOnDemandClaimProvider
    {
        long FileSize(string filePath);
        bool FileExists(string filePath);
        DateTime FileCreated(string filePath);
        DateTime FileUpdated(string filePath);
        string FileVersion(string filePath);
        string FileSHA512(string filePath);
        bool ProcessRunning(string processName);
        ComparableList ProcessList();
        bool ServiceRunning(string serviceName);
        ComparableList ServiceList();
        bool RegExists(string path);
        string RegQuery(string path);
    }
}
