using System.IO.Compression;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Utility.Json;

namespace Shared.Debug
{
    public delegate AppShortcutStore SaveLogsDelegate(string systemTempDir);

    /// <summary>
    /// Packs the log files and what the session adds to them into one zip in the data folder.
    /// </summary>
    public class LogPackageHandler
    {
        private readonly string _dataFolder;

        public event SaveLogsDelegate OnSaveLogs;

        /// <summary>
        /// Sends a saved package on (id, hostname, zip path), as a gateway asks for it.
        /// </summary>
        public event Action<string, string, string>? OnSendLogs;

        public LogPackageHandler(string dataFolder)
        {
            _dataFolder = dataFolder;
        }

        /// <summary>
        /// Throws NotImplementedException when nothing sends logs on.
        /// </summary>
        public void SendLogs(string id, string hostname)
        {
            var send = OnSendLogs ?? throw new NotImplementedException("Logs cannot be sent.");
            send(id, hostname, SaveLogs());
        }

        /// <returns>the path of the zip</returns>
        public string SaveLogs()
        {
            string tempDir = Path.Combine(Path.GetTempPath(), "logs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            try
            {
                if (Log.LogFolder != null)
                {
                    foreach (string file in Directory.GetFiles(Log.LogFolder, "*.log*"))
                    {
                        // The current log file is still open for writing.
                        using FileStream source = new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        using FileStream target = File.Create(Path.Combine(tempDir, Path.GetFileName(file)));
                        source.CopyTo(target);
                    }
                }

                AppShortcutStore shortcuts = OnSaveLogs?.Invoke(tempDir);
                if (shortcuts != null)
                {
                    File.WriteAllText(Path.Combine(tempDir, "app-shortcuts.json"), Serializer.ToJson(shortcuts));
                }

                Directory.CreateDirectory(_dataFolder);
                string package = Path.Combine(_dataFolder, $"logs-{DateTime.Now:yyyyMMdd-HHmmss-fff}.zip");
                ZipFile.CreateFromDirectory(tempDir, package);
                Log.Info($"Log package saved to {package}.");
                return package;
            }
            finally
            {
                Directory.Delete(tempDir, true);
            }
        }
    }
}
