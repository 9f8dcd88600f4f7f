/*
 * Immutable gateway entry read from JSON: id, address, protocol and weight. Equality and hashing
 * use all four members, so entries with equal values compare equal and hash alike.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    public readonly struct Gateway
    {
        /// <summary>
        /// Get-only properties have no setters, so System.Text.Json fills them through this
        /// constructor, matching parameters to the JSON names by name.
        /// </summary>
        [JsonConstructor]
        public Gateway(string id, string address, string protocol, int weight)
        {
            Id = id;
            Address = address;
            Protocol = protocol;
            Weight = weight;
        }

        [JsonPropertyName("id")]
        public string Id { get; }

        [JsonPropertyName("address")]
        public string Address { get; }

        [JsonPropertyName("protocol")]
        public string Protocol { get; }

        [JsonPropertyName("weight")]
        public int Weight { get; }

        public override string ToString()
        {
            return $"Id: {Id}, Address: {Address}, Protocol: {Protocol}, Weight: {Weight}";
        }

        private bool Equals(Gateway other)
        {
            return Weight == other.Weight && string.Equals(Protocol, other.Protocol) && string.Equals(Address, other.Address) && string.Equals(Id, other.Id);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            return obj is Gateway gateway && Equals(gateway);
        }

        /// <summary>
        /// Starts from Weight, then repeats hash times 397 XOR the next string's hash, with null
        /// counting as 0. For example, Weight 2 with all strings null gives 2*397*397*397 =
        /// 125141546.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = Weight;
                hashCode = (hashCode * 397) ^ (Protocol != null ? Protocol.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Address != null ? Address.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Id != null ? Id.GetHashCode() : 0);
                return hashCode;
            }
        }

        /// <summary>
        /// Compares by value, so two default instances (null strings, weight 0) are equal.
        /// </summary>
        public static bool operator ==(Gateway left, Gateway right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(Gateway left, Gateway right)
        {
            return !left.Equals(right);
        }
    }
}
