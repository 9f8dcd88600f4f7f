namespace Shared.Client.DeviceClaims
{
    /// <summary>
    /// The operating system the client runs on, as reported in device claims.
    /// </summary>
    public class Os
    {
        public string Name { get; }
        public string Family { get; }
        public string Version { get; }
        public string ProductClass { get; }
        public string Arch { get; }
        public string Hostname { get; }

        public Os(string name, string family, string version, string productClass, string arch, string hostname)
        {
            Name = name;
            Family = family;
            Version = version;
            ProductClass = productClass;
            Arch = arch;
            Hostname = hostname;
        }
    }
}
