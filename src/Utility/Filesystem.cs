namespace Shared.Utility;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Shared.Debug;

public static class Filesystem
{
    /// <summary>
    /// Checks if a path is a symlink/junction.
    /// </summary>
    /// <param name="path">Check this path.</param>
    /// <param name="checkParent">Check the parent of the path instead.</param>
    public static bool IsLink(string path, bool checkParent = false)
    {
        bool result = false;
        try
        {
            // A missing path throws FileNotFoundException, which is an IOException, so the path
            // itself is no link; its parent is still checked. checkParent looks only one level up.
            result = (File.GetAttributes(path) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
        }
        catch (IOException)
        {
            // ignore...
        }
        if (!result & checkParent)
        {
            result = IsLink(new FileInfo(path).Directory!.FullName);
        }
        return result;
    }

    /// <summary>
    /// Removes a link; file or a directory. Fails silently.
    /// </summary>
    /// <param name="path">This junction will be removed.</param>
    public static void RemoveLinkMaybe(string path)
    {
        // The kind of link is unknown, so both deletes are tried and one is expected to fail.
        // Neither delete is recursive, so only the link itself goes, not what it points to.
        try
        {
            // removes a file link
            File.Delete(path);
        }
        catch
        { }
        try
        {
            // removes a directory link
            Directory.Delete(path);
        }
        catch
        { }
    }

    /// <summary>
    /// Creates a directory tree. It removes a symlink at the path and makes sure that
    /// the final tree is a directory and not a file.
    /// </summary>
    /// <exception cref="IOException">Thrown if the final path ends up as a symlink.</exception>
    /// <param name="path">Create this directory tree.</param>
    public static void CreateDirectory(string path)
    {
        // The link must go first. Otherwise Directory.Exists would follow it, and the link would
        // be kept as if it were the directory.
        if (IsLink(path))
        {
            RemoveLinkMaybe(path);
        }

        // A plain file at the path would make Directory.CreateDirectory throw.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        // This is checked again in case a link appeared between the steps above.
        if (IsLink(path))
        {
            throw new IOException("Error creating dir: destination exists and is a junction");
        }
    }

    /// <summary>
    /// Copies files recursively, overwriting existing ones. Failures are logged and skipped, so a
    /// partial copy still returns normally. The link check repeats at each level through the
    /// recursion.
    /// </summary>
    public static void CopyFiles(string sourceDir, string targetDir)
    {
        if (IsLink(targetDir))
        {
            Log.Dump("Error creating dir: destination exists and is a junction");
            return;
        }
        try
        {
            Directory.CreateDirectory(targetDir);
        }
        catch (Exception e)
        {
            Log.Dump("Error creating dir '" + e.Message + "'");
            return;
        }

        foreach (string file in Directory.GetFiles(sourceDir))
        {
            try
            {
                File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);
            }
            catch (Exception ex)
            {
                Log.Dump("Error copying file '" + ex.Message + "'");
            }
        }

        foreach (string srcDir in Directory.GetDirectories(sourceDir))
        {
            string? dirName = Path.GetFileName(srcDir);
            if (!string.IsNullOrEmpty(dirName))
            {
                CopyFiles(srcDir, Path.Combine(targetDir, dirName));
            }
        }
    }

    /// <summary>
    /// Returns false instead of throwing. There is no overwrite: an existing newPath makes
    /// File.Copy fail and yields false. The size comparison catches a short copy.
    /// </summary>
    public static bool CopyAndVerifySize(string path, string newPath, long expectedSize)
    {
        // Validate that the target dir is not a symlink
        if (IsLink(newPath, true))
        {
            Log.Warn("Copy failure. Reason: destination dir/file is a junction");
            return false;
        }

        try
        {
            // We use File.Copy as we can't use File.Move across disks.
            File.Copy(path, newPath);
        }
        catch (Exception e)
        {
            Log.Warn("Copy failure. Reason: '" + e.Message + ".'");
            return false;
        }

        try
        {
            var copiedFileSize = new FileInfo(newPath).Length;
            bool result = copiedFileSize == expectedSize;
            if (!result)
            {
                Log.Warn($"Invalid file size of copied installer. Was '{expectedSize}' but got '{copiedFileSize}'");
            }
            return result;
        }
        catch (Exception e)
        {
            Log.Warn("File info failure. Reason: '" + e.Message + ".'");
            return false;
        }
    }

    public static void RemoveFileIfExists(string path)
    {
        if (!File.Exists(path))
        {
            Log.Debug("Could not locate file in '" + path + "'.");
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch (Exception e)
        {
            Log.Debug($"Could not remove file '{path}'. Reason: '{e.Message}'.");
        }
    }

    public static bool RemoveFilesInFolder(string folderName)
    {
        try
        {
            // Errors are never logged through this overload, since logFileErrors keeps its
            // default.
            return RemoveFilesInFolder(new DirectoryInfo(folderName));
        }
        catch (Exception ex)
        {
            Log.Debug($"Could not remove target directory '{folderName}' with reason: '{ex.Message}'");
        }
        return false;
    }

    public static bool RemoveFolder(string folderName, bool logFileErrors = false)
    {
        var target = new DirectoryInfo(folderName);

        // Emptying first means links found inside are deleted as links, not descended into, before
        // target.Delete(true) removes the rest.
        var success = RemoveFilesInFolder(target, logFileErrors);
        try
        {
            target.Delete(true);
        }
        catch (Exception ex)
        {
            success = false;
            if (logFileErrors)
            {
                Log.Debug($"Could not remove target directory '{target.Name}' with reason: '{ex.Message}'");
            }
        }
        return success;
    }

    /// <summary>
    /// Remove files and subdirectories recursively.
    /// </summary>
    /// <param name="dirInfo">The directory to remove files from.</param>
    /// <param name="logFileErrors">Log errors if removing a file is not possible.</param>
    /// <returns>true if successful, false otherwise.</returns>
    private static bool RemoveFilesInFolder(DirectoryInfo dirInfo, bool logFileErrors = false)
    {
        // A missing directory counts as failure.
        if (!dirInfo.Exists)
        {
            return false;
        }

        // A link is never descended into, so nothing behind it is deleted. It counts as success,
        // and the caller's non-recursive Delete removes only the link.
        if (IsLink(dirInfo.FullName))
        {
            return true;
        }

        var success = true;

        foreach (var file in dirInfo.GetFiles())
        {
            try
            {
                file.Delete();
            }
            catch (Exception ex)
            {
                success = false;

                if (logFileErrors)
                {
                    Log.Debug("Could not remove file " + file.Name + " with reason " + ex.Message);
                }
            }
        }

        foreach (var directory in dirInfo.GetDirectories())
        {
            success = success && RemoveFilesInFolder(directory, logFileErrors);

            try
            {
                directory.Delete();
            }
            catch (Exception ex)
            {
                success = false;
                if (logFileErrors)
                {
                    Log.Debug("Could not remove directory " + directory.Name + " with reason " + ex.Message);
                }
            }
        }
        return success;
    }

    /// <summary>
    /// Names that do not parse as System.Version are skipped. Any parsed version beats the initial
    /// null, and on ties the first one wins. For example, "1.2", "1.10" and "beta" pick "1.10",
    /// because parts compare numerically.
    /// </summary>
    public static DirectoryInfo? GetMaxVersionInDirs(IEnumerable<DirectoryInfo> directories)
    {
        System.Version? maxDirVer = null;
        DirectoryInfo? result = null;
        foreach (var dir in directories)
        {
            if (System.Version.TryParse(dir.Name, out System.Version? dirVer)
                && dirVer > maxDirVer)
            {
                maxDirVer = dirVer;
                result = dir;
            }
        }
        return result;
    }

    public static string CreateTempDirectory()
    {
        // GetTempPath ends with a separator, so plain concatenation gives a child of the temp
        // folder. The GUID keeps the name unique.
        return Directory.CreateDirectory(Path.GetTempPath() + "evsatix_" + Guid.NewGuid()).FullName;
    }

    /// <summary>
    /// Creates a zip archive of the given paths and labels.
    /// </summary>
    /// <param name="paths">The source paths and their corresponding labels.</param>
    /// <returns>The path to the zip archive.</returns>
    public static string CreateTempZipFromPaths(IEnumerable<(string, string)> paths)
    {
        string path = Path.GetTempPath() + "evsatix_logs_" + Guid.NewGuid() + ".zip";

        using (var stream = new FileStream(path, FileMode.Create))
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            // Each source becomes entries under its label folder, and missing sources are logged
            // and skipped. Only UnauthorizedAccessException is caught here; other errors escape to
            // the caller.
            foreach (var (sourcePath, label) in paths)
            {
                try
                {
                    if (Directory.Exists(sourcePath))
                    {
                        AddDirectoryToZip(archive, sourcePath, label);
                    }
                    else if (File.Exists(sourcePath))
                    {
                        AddFileToZip(archive, sourcePath, label);
                    }
                    else
                    {
                        Log.Info($"{sourcePath} does not exist and will not be included in log archive");
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    Log.Error($"Failed to zip: {sourcePath}. {ex.Message}");
                    continue;
                }
            }
        }
        return path;
    }

    private static void AddDirectoryToZip(ZipArchive archive, string directory, string label)
    {
        // Only top-level files are added; subdirectories are not walked.
        string[] files = Directory.GetFiles(directory);
        foreach (string file in files)
        {
            AddFileToZip(archive, file, label);
        }
    }

    private static void AddFileToZip(ZipArchive archive, string file, string label)
    {
        // A single failing file is logged and skipped, so the archive still gets the rest.
        try
        {
            string name = Path.GetFileName(file);
            var entry = archive.CreateEntry(label + "/" + name);
            entry.LastWriteTime = File.GetLastWriteTime(file);
            // "664" is parsed as octal, which is 436 decimal. Zip tools read Unix permission bits
            // from the high 16 bits of ExternalAttributes.
            int mode = Convert.ToInt32("664", 8);
            entry.ExternalAttributes |= mode << 16;

            // FileShare.ReadWrite lets logs that another writer still holds open be read.
            using (var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var entryStream = entry.Open())
            {
                fileStream.CopyTo(entryStream);
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Failed to add '{file}' to log archive: {ex.Message}");
        }
    }
}
