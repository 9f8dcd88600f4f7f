using System.Text.Json.Serialization;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// The sites to deploy to the VPN driver. Two configurations are equal when all their sites are.
    /// </summary>
    public class SiteConfig
    {
        public SiteConfig(IList<Site> sites)
        {
            Sites = sites;
        }

        [JsonPropertyName("sites")]
        public IList<Site> Sites { get; }

        public override bool Equals(object obj) => obj is SiteConfig other && Serializer.ToJson(this) == Serializer.ToJson(other);

        public override int GetHashCode() => Serializer.ToJson(this).GetHashCode();
    }
}
