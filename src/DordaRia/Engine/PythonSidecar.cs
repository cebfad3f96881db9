using DordaRia.Sections;

namespace DordaRia.Engine;

/// <summary>The app's private Python environment for the AI helpers.</summary>
public static class PythonSidecar
{
    public static string DataDir => Path.Combine(ToolPaths.AppDataDir, "ai");
    public static string VenvDir => Path.Combine(DataDir, "venv");
}
