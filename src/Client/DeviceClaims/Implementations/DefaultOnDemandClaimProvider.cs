/*
 * Answers on-demand device claim queries about files and processes on the local machine, after
 * ResolvePath expands a leading ~/ and %VAR% tokens in each path. The file checks go through
 * FileInfo, so a missing file yields -1, false or FileInfo's default times instead of an
 * exception. Service and registry queries return fixed negative answers here and are virtual, so
 * derived providers can supply real ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class DefaultOnDemandClaimProvider : IOnDemandClaimProvider
    {
        private static string ResolveEnvironmentVariable(Match match)
        {
            return Environment.ExpandEnvironmentVariables(match.Value);
        }

        private string ResolvePath(string path)
        {
            // Example: "~/logs/a.txt" keeps everything after the tilde, giving the user profile
            // folder followed by "/logs/a.txt".
            if (path.StartsWith("~/", StringComparison.InvariantCulture) && path.Length >= 1)
            {
                var userPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                path = userPath + path.Substring(1);
            }

            // Matches %NAME% where NAME is letters, digits, underscores or spaces;
            // Environment.ExpandEnvironmentVariables leaves the text of an undefined variable
            // unchanged.
            var regex = new Regex(@"(%[a-zA-Z0-9_ ]+%)");
            return regex.Replace(path, ResolveEnvironmentVariable);
        }

        private FileInfo ResolvedFileInfo(string filePath)
        {
            return new FileInfo(ResolvePath(filePath));
        }

        public long FileSize(string filePath)
        {
            var fileInfo = ResolvedFileInfo(filePath);
            return fileInfo.Exists ? fileInfo.Length : -1;
        }

        public bool FileExists(string filePath)
        {
            return ResolvedFileInfo(filePath).Exists;
        }

        public DateTime FileCreated(string filePath)
        {
            return ResolvedFileInfo(filePath).CreationTimeUtc;
        }

        public DateTime FileUpdated(string filePath)
        {
            return ResolvedFileInfo(filePath).LastWriteTimeUtc;
        }

        public string FileVersion(string filePath)
        {
            var versionInfo = FileVersionInfo.GetVersionInfo(ResolvePath(filePath));
            return new Version(versionInfo.FileMajorPart, versionInfo.FileMinorPart,
                versionInfo.FileBuildPart, versionInfo.FilePrivatePart).ToString();
        }

        public string FileSHA512(string filePath)
        {
            if (!FileExists(filePath)) return null;
            using (var sha512 = SHA512.Create())
            {
                using (var stream = File.OpenRead(ResolvePath(filePath)))
                {
                    // Yields 128 lowercase hex characters with BitConverter's dashes removed; the
                    // FileExists check above makes a missing file return null instead.
                    return BitConverter.ToString(sha512.ComputeHash(stream)).Replace("-", "").ToLower();
                }
            }
        }

        public virtual bool ProcessRunning(string processName)
        {
            return ProcessList().Contains(processName);
        }

        public virtual ComparableList ProcessList()
        {
            // A process whose name can no longer be read, for example because it exited in the
            // meantime, maps to null and is dropped.
            return new ComparableList(Process.GetProcesses().Select(p =>
            {
                try
                {
                    return p.ProcessName;
                }
                catch
                {
                    return null;
                }
            }).Where(p => p != null).ToList());
        }

        public virtual bool ServiceRunning(string serviceName)
        {
            return false;
        }

        public virtual ComparableList ServiceList()
        {
            return new ComparableList(new List<string>());
        }

        public virtual bool RegExists(string path)
        {
            return false;
        }

        public virtual string RegQuery(string path)
        {
            return null;
        }
    }
}
