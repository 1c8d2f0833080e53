/*
 * Checks how RecorderGuard names recording processes, and that its private Check raises Changed
 * only when a recorder appears or disappears. A copy of /bin/sleep, named like a recorder, stands
 * in for the running process.
 */
using System.Diagnostics;
using Calletor;

public class RecorderGuardTests
{
    private static string Pretty(string name) => (string)Helpers.Call(typeof(RecorderGuard), null, "Pretty", name);

    [Fact]
    public void PrettyNamesGroupExactNamesPrefixesAndTheRest()
    {
        Assert.Equal("OBS Studio", Pretty("obs64"));
        Assert.Equal("Bandicam", Pretty("bdcam"));
        Assert.Equal("Camtasia", Pretty("camrecorder"));
        Assert.Equal("Camtasia", Pretty("recorder"));
        Assert.Equal("XSplit", Pretty("xsplit.core"));
        Assert.Equal("Streamlabs", Pretty("streamlabs desktop"));
        Assert.Equal("a recording app", Pretty("fraps"));
    }

    [Fact]
    public void ChangedFiresOnceWhenARecorderStartsAndOnceWhenItCloses()
    {
        string obs = Path.Combine(Path.GetTempPath(), "obs");
        // The copy's file name becomes the process name the guard matches, and "30" keeps it alive
        // through both checks.
        File.Copy("/bin/sleep", obs, true);
        var guard = new RecorderGuard();
        var seen = new List<string>();
        guard.Changed += seen.Add;
        using (var p = Process.Start(obs, "30"))
        {
            Helpers.Call(typeof(RecorderGuard), guard, "Check");
            Helpers.Call(typeof(RecorderGuard), guard, "Check");
            p.Kill();
            p.WaitForExit();
        }
        Helpers.Call(typeof(RecorderGuard), guard, "Check");
        Helpers.Call(typeof(RecorderGuard), guard, "Check");
        // Four checks give two events: the display name when the process first appears, then null
        // after it is killed. Repeated checks with no change raise nothing.
        Assert.Equal(new[] { "OBS Studio", null }, seen);
    }
}
