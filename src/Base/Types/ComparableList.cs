namespace Shared.Base.Types
{
    /// <summary>
    /// A list of strings that equals another with the same items in the same order.
    /// </summary>
    public class ComparableList : List<string>
    {
        public ComparableList()
        {
        }

        public ComparableList(IEnumerable<string> items) : base(items)
        {
        }

        public override bool Equals(object? obj)
        {
            return obj is ComparableList other && this.SequenceEqual(other);
        }

        public override int GetHashCode()
        {
            return this.Aggregate(17, (hash, item) => hash * 31 + (item?.GetHashCode() ?? 0));
        }
    }

    /// <summary>
    /// A dictionary that equals another with the same keys and equal values.
    /// </summary>
    public class ComparableDictionary : Dictionary<string, object>
    {
        public ComparableDictionary()
        {
        }

        public ComparableDictionary(IDictionary<string, object> items) : base(items)
        {
        }

        public override bool Equals(object? obj)
        {
            return obj is ComparableDictionary other
                   && Count == other.Count
                   && this.All(pair => other.TryGetValue(pair.Key, out var value) && Equals(pair.Value, value));
        }

        public override int GetHashCode()
        {
            return this.Keys.OrderBy(key => key).Aggregate(17, (hash, key) => hash * 31 + key.GetHashCode());
        }
    }
}
