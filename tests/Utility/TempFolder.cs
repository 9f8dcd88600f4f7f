/*
 * Gives each test its own scratch folder, named by a new GUID so parallel tests never share one,
 * and deletes it recursively on Dispose.
 */
namespace Shared.Tests.Utility;

/// <summary>
/// A fresh folder under the temp path, removed with everything in it on dispose.
/// </summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "utility-tests-" + Guid.NewGuid())).FullName;

    /// <summary>
    /// Creates missing parent folders first, so relative may name a nested path.
    /// </summary>
    public string File(string relative, string content = "x")
    {
        var file = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        System.IO.File.WriteAllText(file, content);
        return file;
    }

    public string Sub(string relative) => Directory.CreateDirectory(System.IO.Path.Combine(Path, relative)).FullName;

    public void Dispose()
    {
        try
        {
            // An IOException during cleanup is swallowed, so leftover files never fail a test.
            Directory.Delete(Path, true);
        }
        catch (IOException)
        {
        }
    }
}
