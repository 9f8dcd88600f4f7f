/*
 * Exercises the Filesystem helpers inside a TempFolder that is removed after each test, with
 * emphasis on symbolic links. Tests cover creating directories over links and files, removing only
 * links, and copying and removing trees without crossing links. They also cover size-checked
 * copies, numeric version folders and temporary zips of labelled paths.
 */
namespace Shared.Tests.Utility;

using System.IO.Compression;
using Shared.Utility;
using Xunit;

public sealed class FilesystemTests : IDisposable
{
    /// <summary>
    /// xUnit creates the class once per test, so each test gets a fresh folder, and Dispose removes
    /// it.
    /// </summary>
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public void CreateDirectoryReplacesLinkAndFileAndKeepsLinkTarget()
    {
        var target = _temp.Sub("target");
        var kept = _temp.File("target/kept.txt");
        var link = Path.Combine(_temp.Path, "scripts");
        Directory.CreateSymbolicLink(link, target);
        Assert.True(Filesystem.IsLink(link));

        // The link is replaced by a real directory at the same path, while the target and its file
        // survive.
        Filesystem.CreateDirectory(link);

        Assert.False(Filesystem.IsLink(link));
        Assert.True(Directory.Exists(link));
        Assert.True(File.Exists(kept));

        var file = _temp.File("plain");
        // A plain file at the path is also replaced by a directory, and nested paths below it are
        // created in one call.
        Filesystem.CreateDirectory(file);
        Assert.True(Directory.Exists(file));
        Filesystem.CreateDirectory(Path.Combine(file, "a", "b"));
        Assert.True(Directory.Exists(Path.Combine(file, "a", "b")));
    }

    [Fact]
    public void RemoveLinkMaybeRemovesOnlyTheLink()
    {
        var file = _temp.File("target/file.txt");
        var fileLink = Path.Combine(_temp.Path, "file-link");
        var dirLink = Path.Combine(_temp.Path, "dir-link");
        File.CreateSymbolicLink(fileLink, file);
        Directory.CreateSymbolicLink(dirLink, Path.GetDirectoryName(file)!);

        Filesystem.RemoveLinkMaybe(fileLink);
        Filesystem.RemoveLinkMaybe(dirLink);

        Assert.False(File.Exists(fileLink) || Directory.Exists(dirLink));
        Assert.True(File.Exists(file));
    }

    [Fact]
    public void CopyFilesCopiesTreeOverwritingButNotIntoLink()
    {
        _temp.File("src/a.txt", "new");
        _temp.File("src/sub/deep/b.txt", "b");
        _temp.File("dst/a.txt", "old");
        var dst = Path.Combine(_temp.Path, "dst");

        // Existing files are overwritten and missing subfolders are created.
        Filesystem.CopyFiles(Path.Combine(_temp.Path, "src"), dst);

        Assert.Equal("new", File.ReadAllText(Path.Combine(dst, "a.txt")));
        Assert.Equal("b", File.ReadAllText(Path.Combine(dst, "sub", "deep", "b.txt")));

        var link = Path.Combine(_temp.Path, "link");
        Directory.CreateSymbolicLink(link, _temp.Sub("elsewhere"));
        // Copying into a link writes nothing into the folder it points to.
        Filesystem.CopyFiles(Path.Combine(_temp.Path, "src"), link);
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_temp.Path, "elsewhere")));
    }

    [Fact]
    public void CopyAndVerifySizeChecksSizeTargetAndLinkedFolder()
    {
        var source = _temp.File("installer.bin", "12345");
        var target = Path.Combine(_temp.Sub("out"), "copy.bin");

        // The expected size 5 matches the five characters of "12345".
        Assert.True(Filesystem.CopyAndVerifySize(source, target, 5));
        // No overwrite: the existing copy makes the second call fail.
        Assert.False(Filesystem.CopyAndVerifySize(source, target, 5));
        // A mismatched size, a missing source and a target under a linked folder all return false,
        // and the last leaves no file behind the link.
        Assert.False(Filesystem.CopyAndVerifySize(source, Path.Combine(_temp.Path, "out", "short.bin"), 6));
        Assert.False(Filesystem.CopyAndVerifySize(Path.Combine(_temp.Path, "missing"), Path.Combine(_temp.Path, "out", "m.bin"), 0));

        var linked = Path.Combine(_temp.Path, "linked");
        Directory.CreateSymbolicLink(linked, _temp.Sub("real"));
        Assert.False(Filesystem.CopyAndVerifySize(source, Path.Combine(linked, "copy.bin"), 5));
        Assert.False(File.Exists(Path.Combine(_temp.Path, "real", "copy.bin")));
    }

    [Fact]
    public void RemoveFileIfExistsRemovesFileAndIgnoresMissing()
    {
        var file = _temp.File("f.txt");
        Filesystem.RemoveFileIfExists(file);
        Filesystem.RemoveFileIfExists(file);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void RemoveFilesInFolderEmptiesTreeAndReportsSuccess()
    {
        _temp.File("f/a.txt");
        _temp.File("f/one/b.txt");
        _temp.File("f/two/three/c.txt");
        _temp.Sub("f/four");
        var folder = Path.Combine(_temp.Path, "f");

        // Removes the contents, including empty subfolders, but keeps the folder itself and
        // returns true; a missing folder returns false.
        Assert.True(Filesystem.RemoveFilesInFolder(folder));
        Assert.True(Directory.Exists(folder));
        Assert.Empty(Directory.GetFileSystemEntries(folder));
        Assert.False(Filesystem.RemoveFilesInFolder(Path.Combine(_temp.Path, "missing")));
    }

    [Fact]
    public void RemoveFolderRemovesTreeButNothingBehindLinks()
    {
        var outside = _temp.File("outside/keep.txt");
        _temp.File("f/one/b.txt");
        _temp.File("f/two/c.txt");
        var folder = Path.Combine(_temp.Path, "f");
        // A link inside the tree points outside it, to a folder that must survive the removal.
        Directory.CreateSymbolicLink(Path.Combine(folder, "one", "link"), Path.GetDirectoryName(outside)!);

        Assert.True(Filesystem.RemoveFolder(folder, true));
        Assert.False(Directory.Exists(folder));
        Assert.True(File.Exists(outside));
        // The folder is already gone, so a second removal returns false.
        Assert.False(Filesystem.RemoveFolder(folder));
    }

    [Fact]
    public void GetMaxVersionInDirsComparesNumericallyAndSkipsOthers()
    {
        // Compared as versions, 1.10 beats 1.9.9 and 1.2, while a name like beta is skipped; with
        // only beta, the result is null.
        var dirs = new[] { "1.2", "1.10", "beta", "1.9.9" }.Select(n => new DirectoryInfo(_temp.Sub(n))).ToList();
        Assert.Equal("1.10", Filesystem.GetMaxVersionInDirs(dirs)!.Name);
        Assert.Null(Filesystem.GetMaxVersionInDirs(dirs.Where(d => d.Name == "beta")));
    }

    [Fact]
    public void CreateTempDirectoryAndZipOfLabelledPaths()
    {
        var dir = Filesystem.CreateTempDirectory();
        string? zip = null;
        try
        {
            Assert.True(Directory.Exists(dir));
            // The directory is made under the system temp path, outside _temp, which is why the
            // finally block below deletes it.
            Assert.StartsWith(Path.GetTempPath(), dir);
            File.WriteAllText(Path.Combine(dir, "client.log"), "log line");
            Directory.CreateDirectory(Path.Combine(dir, "nested"));
            var single = _temp.File("driver.txt", "driver");

            // Each path is zipped under its label: a folder's files go under label/ and a single
            // file becomes label/name. A missing path adds nothing, and the empty nested folder
            // gets no entry.
            zip = Filesystem.CreateTempZipFromPaths(new[] { (dir, "client"), (single, "driver"), (Path.Combine(dir, "gone"), "gone") });

            using var archive = ZipFile.OpenRead(zip);
            Assert.Equal(new[] { "client/client.log", "driver/driver.txt" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n));
            var entry = archive.GetEntry("client/client.log")!;
            // The high 16 bits of ExternalAttributes hold the Unix mode. Masking with 0x1FF keeps
            // the permission bits, expected here as octal 664, which is 436 or rw-rw-r--.
            Assert.Equal(Convert.ToInt32("664", 8), (entry.ExternalAttributes >> 16) & 0x1FF);
            using var reader = new StreamReader(entry.Open());
            Assert.Equal("log line", reader.ReadToEnd());
        }
        finally
        {
            Directory.Delete(dir, true);
            if (zip != null)
            {
                File.Delete(zip);
            }
        }
    }
}
