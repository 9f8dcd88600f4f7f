namespace Shared.Client.Spa
{
    /// <summary>
    /// Single-packet-authorization settings of a site: the key and its name. Empty when the site
    /// has no key.
    /// </summary>
    public class SpaConfig
    {
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("key")]
        public string Key { get; set; }

        public override bool Equals(object obj) => obj is SpaConfig other && GetType() == other.GetType() && Name == other.Name && Key == other.Key && SpaMode() == other.SpaMode();

        public override int GetHashCode() => HashCode.Combine(Name, Key, SpaMode());

        private string SpaMode() => (this as SpaConfigWithMode)?.Mode;
    }

    /// <summary>
    /// The site's SPA settings with the mode in which the knock is sent.
    /// </summary>
    public class SpaConfigWithMode : SpaConfig
    {
        public SpaConfigWithMode()
        {
        }

        public SpaConfigWithMode(SpaConfig spaConfig, string mode)
        {
            Name = spaConfig?.Name;
            Key = spaConfig?.Key;
            Mode = mode;
        }

        [System.Text.Json.Serialization.JsonPropertyName("mode")]
        public string Mode { get; set; }
    }
}
