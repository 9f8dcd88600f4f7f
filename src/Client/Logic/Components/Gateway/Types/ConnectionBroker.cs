/*
 * Immutable id and address pair read from JSON. Its value equality compares both strings
 * ordinally, so two brokers with equal text match and hash alike, for example as dictionary keys.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    public readonly struct ConnectionBroker
    {
        public ConnectionBroker(string id, string address)
        {
            Id = id;
            Address = address;
        }

        [JsonPropertyName("id")]
        public string Id { get; }

        [JsonPropertyName("address")]
        public string Address { get; }

        public override string ToString()
        {
            return $"Id: {Id}, Address: {Address}";
        }

        private bool Equals(ConnectionBroker other)
        {
            return string.Equals(Address, other.Address) && string.Equals(Id, other.Id);
        }

        public override bool Equals(object obj)
        {
            // A null argument or a boxed value of another type is never equal.
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            return obj is ConnectionBroker broker && Equals(broker);
        }

        /// <summary>
        /// Address hash times 397, XOR Id hash, with null strings counting as 0. The unchecked
        /// block lets the multiplication wrap on overflow.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                return ((Address != null ? Address.GetHashCode() : 0) * 397) ^ (Id != null ? Id.GetHashCode() : 0);
            }
        }

        public static bool operator ==(ConnectionBroker left, ConnectionBroker right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ConnectionBroker left, ConnectionBroker right)
        {
            return !left.Equals(right);
        }
    }
}
