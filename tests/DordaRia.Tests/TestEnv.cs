using System.Runtime.CompilerServices;

namespace DordaRia.Tests;

/// <summary>Points the app-data folder at a fresh temporary folder before any test runs.</summary>
static class TestEnv
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "dordaria-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
    }

    /// <summary>A new empty folder under the test root.</summary>
    public static string NewDir(string name)
    {
        var dir = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Raises a control's Click the way a mouse click does.</summary>
    public static void Click(Control c) =>
        typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(c, new object[] { EventArgs.Empty });

    public static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var d in All(c)) yield return d;
        }
    }
}
