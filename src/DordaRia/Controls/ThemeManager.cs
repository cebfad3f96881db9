/*
 * Keeps the current background, accent and text-size choice, checks each name against fixed
 * tables, saves the three names as JSON under local app data and copies the matching colours and
 * scale onto Theme. Load reads the saved names, keeps only those found in the tables, then calls
 * Apply. Each Set method checks its name, saves, then applies. Apply turns hex strings into
 * Colors, assigns them to Theme, raises Changed and only afterwards updates Painted, so listeners
 * still see the previous accent.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DordaRia.Controls
{
    /// <summary>Selectable backgrounds. Bg0 = deepest layer, Bg = windows, Bg2 = field fill,
    /// Panel = raised surfaces/headers, PanelHover = hover/alt-row, Border = subtle lines.</summary>
    public sealed record ThemePalette(
        string Name,
        string Bg0, string Bg, string Bg2, string Panel, string PanelHover,
        string Border, string BorderLight,
        string Text, string TextDim, string TextFaint,
        string Success, string Warning, string Danger);

    /// <summary>Selectable accent. Accent = button/highlight fill, AccentDark = pressed fill,
    /// AccentDim = selected-row / hover-glow fill. Whichever is chosen becomes the single Theme.Accent.</summary>
    public sealed record AccentSpec(string Name, string Accent, string AccentDark, string AccentDim);

    /// <summary>Appearance choices (background / accent / text size), persisted
    /// in %LocalAppData%\DordaRia\appearance.json.</summary>
    public static class ThemeManager
    {
        /// <summary>
        /// Its property names Theme, Accent and TextSize are the JSON keys that Load reads and that
        /// Save and BuildSettingsJson write.
        /// </summary>
        private sealed record AppearanceSettings(string Theme, string Accent, string TextSize);

        /// <summary>
        /// These defaults stay in place when no file exists or a saved value is unknown. They only
        /// change after a table check, which lets Apply's First lookups find a match.
        /// </summary>
        public static string ThemeName { get; private set; } = "Midnight";
        public static string AccentName { get; private set; } = "Cyan";
        public static string TextSizeName { get; private set; } = "Normal";

        /// <summary>Fired after the current palette and/or font scale change.</summary>
        public static event Action? Changed;

        /// <summary>
        /// The values follow ThemePalette's positional parameter order, so a swapped column would
        /// silently assign a colour to the wrong role.
        /// </summary>
        public static readonly ThemePalette[] Themes =
        {
            new("Midnight", "#0e1015", "#16181f", "#1e2230", "#252a3a", "#2e3449", "#2e3448", "#46506b", "#f2f5fa", "#a7b0c5", "#6b7490", "#3ddc84", "#ffb020", "#ff5c6c"),
            new("Arctic",   "#eef1f6", "#f7f9fc", "#ffffff", "#e9edf4", "#dde4ee", "#c9d2e0", "#9aa7bd", "#141a26", "#4a5468", "#7b8699", "#1d9e5b", "#b97a0a", "#d63a4a"),
            new("Dusk",     "#141017", "#1d1820", "#272130", "#322a3d", "#3e3349", "#453a52", "#5f5172", "#f7f0fa", "#b9aec6", "#7e748c", "#3ddc84", "#ffb020", "#ff5c6c"),
        };

        public static readonly AccentSpec[] Accents =
        {
            new("Cyan",   "#00d4ff", "#0093b8", "#0b3542"),
            new("Violet", "#a78bfa", "#7c5cd6", "#2c2350"),
            new("Green",  "#3ddc84", "#1d9e5b", "#0e3a26"),
            new("Amber",  "#ffb020", "#b97a0a", "#3d2a08"),
            new("Pink",   "#ff5ca8", "#c2437f", "#421a30"),
            new("Blue",   "#4f8cff", "#2f5fc4", "#16294f"),
        };

        /// <summary>The accent the controls on screen were coloured with: while Changed runs, the one before the change.</summary>
        internal static AccentSpec Painted = Accents[0];

        /// <summary>
        /// Apply copies Scale to Theme.UiScale, so choosing Large sets it to 1.15.
        /// </summary>
        public static readonly (string Name, float Scale)[] TextSizes =
        {
            ("Compact", 0.92f), ("Normal", 1.00f), ("Large", 1.15f), ("Extra large", 1.30f),
        };

        private static string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DordaRia", "appearance.json");

        /// <summary>Reads appearance.json and applies the palette + font scale to Theme. A missing
        /// file or empty content returns without applying; a corrupt file keeps the defaults.</summary>
        public static void Load()
        {
            try
            {
                // Returning here skips Apply, so Theme keeps whatever values it already holds.
                if (!File.Exists(SettingsPath)) return;
                var s = JsonSerializer.Deserialize<AppearanceSettings>(File.ReadAllText(SettingsPath));
                if (s == null) return;
                // Each name is checked on its own, so a file with one unknown value still restores
                // the other two.
                if (Themes.Any(t => t.Name == s.Theme)) ThemeName = s.Theme;
                if (Accents.Any(a => a.Name == s.Accent)) AccentName = s.Accent;
                if (TextSizes.Any(t => t.Name == s.TextSize)) TextSizeName = s.TextSize;
            }
            catch { /* corrupt settings - keep defaults */ }
            // This also runs after a parse failure, applying the names as they currently stand.
            Apply();
        }

        public static void SetTheme(string name)
        {
            // An unknown name returns without saving or raising Changed. Passing the current name
            // still rewrites the file and fires Changed.
            if (Themes.All(t => t.Name != name)) return;
            ThemeName = name;
            // Save runs before Apply. A failed write is swallowed, so the choice still takes
            // effect in memory but is lost on the next Load.
            Save();
            Apply();
        }

        public static void SetAccent(string name)
        {
            if (Accents.All(a => a.Name != name)) return;
            AccentName = name;
            Save();
            Apply();
        }

        public static void SetTextSize(string name)
        {
            if (TextSizes.All(t => t.Name != name)) return;
            TextSizeName = name;
            Save();
            Apply();
        }

        private static void Save()
        {
            try
            {
                // Creates the DordaRia folder on the first save and does nothing if it already
                // exists.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                // Rewrites the whole file with all three current names, not just the one that
                // changed.
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(
                    new AppearanceSettings(ThemeName, AccentName, TextSizeName)));
            }
            catch { }
        }

        private static Color C(string hex) => ColorTranslator.FromHtml(hex);

        public static void Apply()
        {
            // First throws when nothing matches, so this relies on the names having passed the
            // table checks.
            var p = Themes.First(t => t.Name == ThemeName);
            var a = Accents.First(x => x.Name == AccentName);
            Theme.Bg0 = C(p.Bg0);
            Theme.Bg = C(p.Bg);
            Theme.Bg2 = C(p.Bg2);
            Theme.Panel = C(p.Panel);
            Theme.PanelHover = C(p.PanelHover);
            Theme.Border = C(p.Border);
            Theme.BorderLight = C(p.BorderLight);
            Theme.Accent = C(a.Accent);
            Theme.AccentDark = C(a.AccentDark);
            Theme.AccentDim = C(a.AccentDim);
            Theme.Text = C(p.Text);
            Theme.TextDim = C(p.TextDim);
            Theme.TextFaint = C(p.TextFaint);
            Theme.Success = C(p.Success);
            Theme.Warning = C(p.Warning);
            Theme.Danger = C(p.Danger);
            Theme.UiScale = TextSizes.First(t => t.Name == TextSizeName).Scale;
            // Handlers run while Painted still holds the old accent, so they can compare it with
            // the new Theme.Accent.
            Changed?.Invoke();
            Painted = a;
        }

        /// <summary>
        /// Performs no validation and changes no state. Unlike Save, the names come from the
        /// caller.
        /// </summary>
        public static string BuildSettingsJson(string theme, string accent, string textSize) =>
            JsonSerializer.Serialize(new AppearanceSettings(theme, accent, textSize));

        /// <summary>
        /// Uses exact string equality, so the match is case-sensitive.
        /// </summary>
        public static bool IsKnownTheme(string name) => Themes.Any(t => t.Name == name);
        public static bool IsKnownAccent(string name) => Accents.Any(a => a.Name == name);
    }
}
