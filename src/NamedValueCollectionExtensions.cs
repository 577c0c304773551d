/*
 * Converts between NameValueCollection and key/value-pair sequences so a collection can be
 * flattened into one pair per value and rebuilt.
 */
using System.Linq;
using System.Collections.Generic;
using System.Collections.Specialized;

public static class NamedValueCollectionExtensions
{
    public static IEnumerable<KeyValuePair<string, string[]>> AsEnumerable(this NameValueCollection that)
    {
        // Each key is paired with GetValues at the same index, so a key added several times yields
        // one pair holding all its values.
        return that.Cast<string>().Select((item, index) => new KeyValuePair<string, string[]>(item, that.GetValues(index)));
    }
    public static IEnumerable<KeyValuePair<string, string>> AsKeyValuePairs(this IEnumerable<KeyValuePair<string, string[]>> that)
    {
        // A null value array becomes a single null value, so the key is kept rather than dropped;
        // ("b", ["1","2"]) yields two pairs.
        return that.SelectMany(item => (item.Value ?? new string[] { null }).Select(value => new KeyValuePair<string, string>(item.Key, value)));
    }
    public static NameValueCollection ToNameValueCollection(this IEnumerable<KeyValuePair<string, string[]>> that)
    {
        return ToNameValueCollection(that.AsKeyValuePairs());
    }
    public static NameValueCollection ToNameValueCollection(this IEnumerable<KeyValuePair<string, string>> that)
    {
        var result = new NameValueCollection();
        foreach (var item in that)
        {
            // Add appends, so repeated keys accumulate values.
            result.Add(item.Key, item.Value);
        }
        return result;
    }
}
