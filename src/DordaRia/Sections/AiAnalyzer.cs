namespace DordaRia.Sections;

/// <summary>On-device scene analysis; its models live in <see cref="ModelDir"/>.</summary>
public static class AiAnalyzer
{
    /// <summary>The AI models' folder, next to the app.</summary>
    public static string ModelDir => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "models");
}
