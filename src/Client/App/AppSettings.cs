using System.Security.Cryptography;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.App
{
    /// <summary>
    /// The user settings as the UI sees them, kept in memory and copied to the settings manager.
    /// </summary>
    public class AppSettings
    {
        public DeviceClaims.ClientType ClientType { get; set; }

        /// <summary>
        /// Protects the passwords that the UI hands over for as long as this process runs.
        /// </summary>
        public string CryptoKey { get; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

        public SwitchingProfileInformation LastProfileSwitch { get; set; } = new();
        public bool AutoStart { get; set; }
        public bool AutoSaml { get; set; }
        public bool KeepCredentials { get; set; }
        public bool PinCaching { get; set; }
        public bool NoIntroMessage { get; set; }
        public string BrowserHost { get; set; }
    }
}
