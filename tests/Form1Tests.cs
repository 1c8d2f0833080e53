/*
 * Tests Form1's navigation lock, its new-window handling and its screen-capture exclusion by
 * running the form against the WebView2 and user32 stubs and reading the log file they share
 * through STUB_LOG. Each test builds its forms through New or Start, which records them for
 * Dispose. Environment settings that a test sets are cleared in Dispose so the next test's form
 * does not replay them. Helpers turns off parallel runs, so these process-wide variables never
 * overlap between tests.
 */
using Calletor;
using Microsoft.Web.WebView2.WinForms;

public class Form1Tests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty temp log, and
    /// STUB_LOG is pointed at it before any form exists.
    /// </summary>
    private readonly string log = Helpers.NewLog();
    private readonly List<Form1> forms = new();

    // The guard timer outlives a disposed form, so it is stopped here.
    public void Dispose()
    {
        foreach (var form in forms)
        {
            Helpers.Field<System.Windows.Forms.Timer>(typeof(Form1), form, "guard").Dispose();
            form.Dispose();
        }
        // Clears the scripted navigations, the new-window requests and the refused affinity value
        // so that they only affect the test that set them.
        foreach (var v in new[] { "WEBVIEW2_STUB_NAVIGATE", "WEBVIEW2_STUB_NEW_WINDOW", "USER32_STUB_REFUSE" })
            Environment.SetEnvironmentVariable(v, null);
    }

    private Form1 New()
    {
        var form = new Form1();
        forms.Add(form);
        return form;
    }

    private Form1 Start()
    {
        var form = New();
        ((Task)Helpers.Call(typeof(Form1), form, "StartAsync")).Wait();
        return form;
    }

    /// <summary>
    /// IsAllowed is static, so it is invoked with a null target.
    /// </summary>
    private static bool IsAllowed(string uri) => (bool)Helpers.Call(typeof(Form1), null, "IsAllowed", uri);

    /// <summary>
    /// Expected rules: https only; a listed host or any subdomain of it, with a dot boundary, so a
    /// name that merely ends in the same letters fails; unparsable text fails; about, data and blob
    /// addresses pass.
    /// </summary>
    [Fact]
    public void NavigationLockAllowsListedHttpsHostsAndTheirSubdomainsOnly()
    {
        Assert.True(IsAllowed("https://joincalletor.com/course"));
        Assert.True(IsAllowed("https://x.vdocipher.com/v"));
        Assert.False(IsAllowed("https://myvdocipher.com/"));
        Assert.False(IsAllowed("http://joincalletor.com/"));
        Assert.False(IsAllowed("not a uri"));
        Assert.True(IsAllowed("about:blank"));
        Assert.True(IsAllowed("data:text/plain,hi"));
        Assert.True(IsAllowed("blob:https://joincalletor.com/1"));
    }

    [Fact]
    public void AllowedHostsLoadAndOthersAreCancelled()
    {
        // The stub navigates to these after the home page. Source keeps the last navigation that
        // was not cancelled, which is the subdomain address, because the two later ones are
        // cancelled and a cancelled navigation leaves Source unchanged.
        Environment.SetEnvironmentVariable("WEBVIEW2_STUB_NAVIGATE",
            "https://x.vdocipher.com/v https://example.org/a ftp://example.org/f");
        var form = Start();
        string text = File.ReadAllText(log);
        Assert.Contains("navigated https://joincalletor.com/?app=win", text);
        Assert.Contains("cancelled https://example.org/a", text);
        Assert.Contains("cancelled ftp://example.org/f", text);
        Assert.Equal("https://x.vdocipher.com/v", Helpers.Field<WebView2>(typeof(Form1), form, "web").CoreWebView2.Source);
    }

    [Fact]
    public void NewWindowsNeverOpenAndOnlyMainSiteLinksLoadInTheWindow()
    {
        // Both requests must come back Handled so that no window opens. The main-site link then
        // loads in place and becomes Source, while the other link is never navigated.
        Environment.SetEnvironmentVariable("WEBVIEW2_STUB_NEW_WINDOW", "https://t.me/course https://joincalletor.com/lesson");
        var form = Start();
        string text = File.ReadAllText(log);
        Assert.Contains("new window https://t.me/course handled", text);
        Assert.Contains("new window https://joincalletor.com/lesson handled", text);
        Assert.DoesNotContain("navigated https://t.me/course", text);
        Assert.Equal("https://joincalletor.com/lesson", Helpers.Field<WebView2>(typeof(Form1), form, "web").CoreWebView2.Source);
    }

    [Fact]
    public void CaptureExclusionFallsBackToMonitorAffinityWhenRefused()
    {
        // Reading Handle creates the window, and the form sets its display affinity at that point.
        // The stub logs each attempt as "value -> ok" or "value -> refused", and the fallback
        // value is only tried after a refusal.
        Assert.NotEqual(IntPtr.Zero, New().Handle);
        Assert.Contains("0x11 -> ok", File.ReadAllText(log));
        Assert.DoesNotContain("0x1 ->", File.ReadAllText(log));

        // The stub now refuses the capture-exclusion value, so the fallback value must be tried
        // and must succeed.
        Environment.SetEnvironmentVariable("USER32_STUB_REFUSE", "0x11");
        Assert.NotEqual(IntPtr.Zero, New().Handle);
        Assert.Contains("0x11 -> refused", File.ReadAllText(log));
        Assert.Contains("0x1 -> ok", File.ReadAllText(log));
    }
}
