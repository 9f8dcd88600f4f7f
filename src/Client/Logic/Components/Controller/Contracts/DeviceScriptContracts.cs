/*
 * Data shapes for device scripts and on-demand claims: a command with its arguments, a script's
 * name and file with its SHA-256 checksum, script file bytes inside a list wrapper, and verified
 * DNS names with their hashes and an expiry. The lists start out empty rather than null.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class OnDemandClaimContract
{
    public string Command { get; set; }
    public string? Name { get; set; }
    public List<string> Args { get; set; } = new();

    /// <summary>
    /// Example: Name "a", Command "b" and Args ["x", "y"] give "a: b(x, y)"; a null Name leaves
    /// nothing before the colon.
    /// </summary>
    public override string ToString() => $"{Name}: {Command}({string.Join(", ", Args)})";
}

public class DeviceScriptChecksumContract
{
    public string Name { get; set; }
    public string Filename { get; set; }
    public string ChecksumSha256 { get; set; }

    public override string ToString() => $"{Name} ({Filename})";
}

public class DeviceScriptFileContract
{
    public string Name { get; set; }
    public string Filename { get; set; }
    public byte[] File { get; set; }
}

public class DeviceScriptFilesContract
{
    public List<DeviceScriptFileContract> Data { get; set; } = new();
}

public class VerifiedDnsNamesContract
{
    public DateTime Expiration { get; set; }
    public List<string> Names { get; set; } = new();
    public List<string> Hashes { get; set; } = new();
}
