/*
 * Stores the library's root folders and its named collections as two indented JSON files in the
 * app-data folder. Loading never throws: a missing file, an unreadable one or one holding JSON
 * null yields an empty list, and read errors are logged. Saving writes a .tmp file beside the
 * target and then puts it in the target's place.
 */
using System.Text.Json;

namespace DordaRia.Sections;

/// <summary>A named set of library files.</summary>
public sealed class LibraryCollection
{
    public string Name { get; set; } = "";
    public List<string> Files { get; set; } = new();
}

/// <summary>The library's folders and collections, kept as JSON in the app-data folder.</summary>
public static class LibraryStore
{
    public static string AppDataDir => ToolPaths.AppDataDir;

    static string RootsPath => Path.Combine(AppDataDir, "library-roots.json");
    static string CollectionsPath => Path.Combine(AppDataDir, "library-collections.json");

    public static List<string> LoadRoots() => Load<List<string>>(RootsPath);
    public static void SaveRoots(List<string> roots) => Save(RootsPath, roots);
    public static List<LibraryCollection> LoadCollections() => Load<List<LibraryCollection>>(CollectionsPath);
    public static void SaveCollections(List<LibraryCollection> collections) => Save(CollectionsPath, collections);

    static T Load<T>(string path) where T : new()
    {
        // Deserialize gives null for a file whose content is the JSON literal null, and the ??
        // turns that into an empty object too.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? new T() : new T(); }
        catch (Exception ex) { AppLog.Write("library", $"Couldn't read {Path.GetFileName(path)}: {ex.Message}"); return new T(); }
    }

    static void Save<T>(string path, T value)
    {
        Directory.CreateDirectory(AppDataDir);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
        // File.Move fails if the target exists, so the old file is deleted first.
        if (File.Exists(path)) File.Delete(path);
        File.Move(tmp, path);
    }
}
