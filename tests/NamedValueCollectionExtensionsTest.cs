/*
 * Checks that AsEnumerable groups a NameValueCollection into one entry per key, in first-seen
 * order, with all of that key's values. AsKeyValuePairs flattens the entries into one pair per
 * value. ToNameValueCollection rebuilds the same keys and values.
 */
using System.Collections.Specialized;
using System.Linq;
using Xunit;

public class NamedValueCollectionExtensionsTest
{
    [Fact]
    public void PairsAndBackKeepEveryValue()
    {
        var form = new NameValueCollection { { "a", "1" }, { "b", "2" }, { "a", "3" } };

        var entries = form.AsEnumerable().ToList();
        Assert.Equal(new[] { "a", "b" }, entries.Select(e => e.Key));
        Assert.Equal(new[] { "1", "3" }, entries[0].Value);
        // Flattening is grouped by key, so "a=3" comes before "b=2" even though "b" was added
        // first.
        Assert.Equal(new[] { "a=1", "a=3", "b=2" }, entries.AsKeyValuePairs().Select(p => p.Key + "=" + p.Value));

        var back = entries.ToNameValueCollection();
        Assert.Equal(new[] { "a", "b" }, back.AllKeys);
        Assert.Equal(new[] { "1", "3" }, back.GetValues("a"));
        Assert.Equal(new[] { "2" }, back.GetValues("b"));
    }
}
