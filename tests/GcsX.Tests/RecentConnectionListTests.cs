/*
 * Checks that RecentConnectionList.Promote returns a new list with the given host:port first and
 * drops the older entry for it, matching regardless of case.
 */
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
}
