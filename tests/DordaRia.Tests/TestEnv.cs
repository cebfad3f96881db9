using System.Runtime.CompilerServices;

namespace DordaRia.Tests;

/// <summary>Points the app-data folder at a fresh temporary folder before any test runs.</summary>
static class TestEnv
{
    /// <summary>
    /// One root per test run; every fixture and cached clip lives under it.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "dordaria-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// This runs before any test code in the assembly. App data written under the XDG data folder
    /// then lands in the temporary root.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
    }

    /// <summary>A new empty folder under the test root.</summary>
    public static string NewDir(string name)
    {
        // A 6-hex suffix keeps repeated names apart.
        var dir = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        Directory.CreateDirectory(dir);
        return dir;
    }

    static Control? _ui;

    /// <summary>The one UI thread every test that builds controls runs on (Mono's WinForms keeps to one), with its message loop.</summary>
    public static Control UiThread()
    {
        // The lock makes concurrent first callers share one UI thread instead of starting two.
        lock (Root)
        {
            if (_ui != null) return _ui;
            using var ready = new ManualResetEventSlim();
            // The handle is created on the new thread before `ready` is set, so BeginInvoke on
            // `_ui` runs there. The thread is a background thread, so it doesn't keep the process
            // alive.
            var t = new Thread(() => { _ui = new Control(); _ui.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.Wait();
            return _ui!;
        }
    }

    static readonly SemaphoreSlim UiGate = new(1, 1);

    /// <summary>Runs <paramref name="script"/> on the UI thread and waits for it, rethrowing what it threw. One script
    /// at a time: two scripts' modal dialogs would nest in each other's message loops.</summary>
    public static void OnUi(Func<Task> script, int timeoutMs = 120_000)
    {
        UiGate.Wait();
        try
        {
            var done = new TaskCompletionSource<bool>();
            // The async lambda runs as async void on the UI thread. Every exception must reach
            // `done`, or it would be lost.
            UiThread().BeginInvoke(new Action(async () =>
            {
                try { await script(); done.SetResult(true); }
                catch (Exception ex) { done.SetException(ex); }
            }));
            // This blocks the calling test thread, never the UI thread. A timeout fails the test
            // instead of hanging it.
            Assert.True(Task.WhenAny(done.Task, Task.Delay(timeoutMs)).Result == done.Task, "the UI script did not finish");
            // Rethrows the script's own exception, not an AggregateException.
            done.Task.GetAwaiter().GetResult();
        }
        finally { UiGate.Release(); }
    }

    public static void OnUi(Action script) => OnUi(() => { script(); return Task.CompletedTask; });

    /// <summary>Raises a control's Click the way a mouse click does.</summary>
    public static void Click(Control c) =>
        typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(c, new object[] { EventArgs.Empty });

    /// <summary>
    /// Depth-first order, each parent before its children.
    /// </summary>
    public static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var d in All(c)) yield return d;
        }
    }
}
