/*
 * Describes the running application by name and version, using a settable fetcher first and
 * otherwise the entry assembly's metadata.
 */
namespace Shared.Utility.Version;

using System;
using System.Reflection;

public class ApplicationVersion
{
    public ApplicationVersion(string name, string? version)
    {
        this.Name = name;
        this.Version = version;
    }

    public string Name { get; private set; }

    public string? Version { get; private set; }

    /// <summary>
    /// Shared by every caller in the process; while it is set, Current never reads assembly
    /// metadata.
    /// </summary>
    public static IAppVersionFetcher? VersionFetcher { get; set; }

    public override string ToString()
    {
        // A null Version still leaves the trailing space, for example "App ".
        return this.Name + " " + this.Version;
    }

    public static ApplicationVersion Current()
    {
        // Try to return the static version if set, mainly for testing
        if (VersionFetcher != null)
        {
            return VersionFetcher.Version();
        }

        var entryAssembly = Assembly.GetEntryAssembly();
        if (entryAssembly == null)
        {
            // The service has no entry assembly
            return new ApplicationVersion("Evsatix SDP Service", "0.0.0");
        }

        // Version is null when the entry assembly has no informational-version attribute.
        return new ApplicationVersion(entryAssembly.FullName!, entryAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);
    }
}
