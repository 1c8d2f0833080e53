using System.Reflection;
using Calletor;

public class Form1Tests
{
    private static bool IsAllowed(string uri) =>
        (bool)typeof(Form1).GetMethod("IsAllowed", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { uri });

    [Fact]
    public void NavigationLockAllowsListedHttpsHostsAndTheirSubdomainsOnly()
    {
        Assert.True(IsAllowed("https://joincalletor.com/course"));
        Assert.True(IsAllowed("https://x.vdocipher.com/v"));
        Assert.False(IsAllowed("https://myvdocipher.com/"));
        Assert.False(IsAllowed("http://joincalletor.com/"));
        Assert.False(IsAllowed("https://example.org/"));
        Assert.False(IsAllowed("not a uri"));
        Assert.True(IsAllowed("about:blank"));
        Assert.True(IsAllowed("data:text/plain,hi"));
        Assert.True(IsAllowed("blob:https://joincalletor.com/1"));
    }
}
