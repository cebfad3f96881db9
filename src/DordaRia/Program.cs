/*
 * Entry point: creates the app-data, temp and log folders and logs the start. It then sets up
 * WinForms and routes UI-thread and domain-wide unhandled exceptions to Fail, which logs them and
 * shows a message box. Finally it loads the saved theme and runs MainForm.
 */
using DordaRia.Controls;
using DordaRia.Sections;

namespace DordaRia;

static class Program
{
    [STAThread]
    static void Main()
    {
        Directory.CreateDirectory(ToolPaths.AppDataDir);
        Directory.CreateDirectory(ToolPaths.TempDir);
        Directory.CreateDirectory(AppLog.LogsDir);
        Log("DordaRia " + AboutControl.AppVersion + " starting.");

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // CatchException sends UI-thread exceptions to ThreadException instead of the default
        // dialog, so Fail handles them.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Fail(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Fail(e.ExceptionObject as Exception);

        // saved appearance must be in Theme before the first control reads it
        ThemeManager.Load();
        Application.Run(new MainForm());
    }

    static void Fail(Exception? ex)
    {
        Log("Unhandled: " + ex);
        // Wrapped in try, so a failure while showing the box cannot throw out of the handler.
        try { MessageBox.Show(ex?.Message ?? "Unknown error", "DordaRia", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        catch { }
    }

    /// <summary>Appends a timestamped line to startup.log in the logs folder.</summary>
    public static void Log(string message) => AppLog.Write("startup", message);
}
