using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Reaches the program's private members, and reads the stand-ins' log (STUB_LOG).
static class Helpers
{
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    public static object Call(Type type, object target, string method, params object[] args) =>
        type.GetMethod(method, Any).Invoke(target, args);

    public static T Field<T>(Type type, object target, string name) => (T)type.GetField(name, Any).GetValue(target);

    public static string NewLog()
    {
        string log = Path.GetTempFileName();
        Environment.SetEnvironmentVariable("STUB_LOG", log);
        return log;
    }

    // Waits up to five seconds for what a child process does.
    public static bool WaitUntil(Func<bool> done)
    {
        for (int i = 0; i < 50 && !done(); i++) Thread.Sleep(100);
        return done();
    }
}

// Answers each message box that the code under test shows, and counts them.
sealed class Dialogs : IDisposable
{
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 100 };
    public int Shown;

    public Dialogs(DialogResult answer)
    {
        timer.Tick += (_, __) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                if (f.Modal) { Shown++; f.DialogResult = answer; }
        };
        timer.Start();
    }

    public void Dispose() => timer.Dispose();
}
