using Xunit;
using GcsX.ViewModels;

namespace GcsX.Tests;

public class RecentConnectionListTests
{
    [Fact]
    public void Promote_puts_the_endpoint_first_and_drops_its_older_copy()
    {
        var list = new List<string> { "10.0.0.1:5760", "Drone.local:14550", "10.0.0.2:5760" };
        var promoted = RecentConnectionList.Promote(list, "drone.local", 14550);

        Assert.Equal(new[] { "drone.local:14550", "10.0.0.1:5760", "10.0.0.2:5760" }, promoted);
        Assert.Equal(3, list.Count);   // the stored list is not changed in place
    }

    [Fact]
    public void Normalize_drops_bad_and_duplicate_entries_and_caps_the_length()
    {
        Assert.Empty(RecentConnectionList.Normalize(null));

        var raw = new List<string> { " 10.0.0.1:5760 ", "nohost", ":5760", "h:0", "h:70000", "h:x", "10.0.0.1:5760" };
        Assert.Equal(new[] { "10.0.0.1:5760" }, RecentConnectionList.Normalize(raw));

        var many = Enumerable.Range(1, 30).Select(i => $"host{i}:{1000 + i}").ToList();
        var capped = RecentConnectionList.Normalize(many);
        Assert.Equal(RecentConnectionList.MaxEntries, capped.Count);
        Assert.Equal("host1:1001", capped[0]);
    }

    [Fact]
    public void Parse_yields_host_and_port()
    {
        var parsed = RecentConnectionList.Parse(new List<string> { "127.0.0.1:5762", "bad" }).ToList();
        Assert.Equal(new[] { new RecentConnection("127.0.0.1", 5762) }, parsed);
    }
}
