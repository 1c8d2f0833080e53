using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Reaches the program's private members, and reads the stand-ins' log (STUB_LOG).
static class Helpers
{
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    public static object Call(Type type, object target, string method, params object[] args) =>
        type.GetMethod(method, Any).Invoke(target, args);

    public static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, Any).GetValue(target);

    public static string NewLog()
    {
        string log = Path.GetTempFileName();
        Environment.SetEnvironmentVariable("STUB_LOG", log);
        return log;
    }

    // Waits up to five seconds for a line that a child process writes.
    public static string WaitFor(string log, string text)
    {
        for (int i = 0; i < 50 && !File.ReadAllText(log).Contains(text); i++) Thread.Sleep(100);
        return File.ReadAllText(log);
    }
}
