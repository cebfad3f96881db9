/*
 * Builds the About section: a scrollable stack of cards showing the release log, appearance
 * pickers and app info with update and credits buttons. Appearance clicks change ThemeManager
 * settings, then dispose and rebuild the whole UI so the new colours and sizes are read again. The
 * update button runs an async check against Updater, shows progress in a shared status label, asks
 * for confirmation, then downloads, installs and exits the app. The status label also reports
 * errors from opening the model credits file.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using DordaRia.Controls;

namespace DordaRia.Sections;

public sealed class AboutControl : UserControl, ISectionLifecycle
{
    /// <summary>
    /// Status line shared by the update check and the credits opener; it is recreated on every
    /// rebuild, so code reads the field at the time of use.
    /// </summary>
    private Label? _updateStatus;
    private ModernButton? _updateBtn;
    /// <summary>
    /// Cancelled and replaced at the start of each check so only the newest check keeps running.
    /// </summary>
    private CancellationTokenSource? _updateCts;

    public AboutControl()
    {
        // Layout sizes below are given for 96 DPI and scaled by WinForms to the screen's DPI.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        Dock = DockStyle.Fill;
        BackColor = Theme.Bg;
        BuildUi();
    }

    public static string AppVersion
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>
    /// All three cards are Dock=Top, and WinForms docks the last-added control first, so the app
    /// card shows at the top, then appearance, with the release log at the bottom; the root panel
    /// scrolls when they overflow.
    /// </summary>
    private void BuildUi()
    {
        var root = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Bg, Padding = new Padding(12) };
        Controls.Add(root);

        // ---- Release log card ----
        root.Controls.Add(BuildReleaseLogCard());

        // ---- Appearance card ----
        root.Controls.Add(BuildAppearanceCard());

        // ---- App card ----
        root.Controls.Add(BuildAppCard());
    }

    /// <summary>
    /// Fixed 330 px tall; the credit line is docked to the bottom, while the brand row, description
    /// and button row stack from the top.
    /// </summary>
    private ModernCard BuildAppCard()
    {
        var card = new ModernCard
        {
            Dock = DockStyle.Top,
            Height = 330,
            Margin = new Padding(0, 0, 0, 16),
            Padding = new Padding(28, 20, 28, 20)
        };
        var brandRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Color.Transparent
        };
        brandRow.Controls.Add(new Label
        {
            Text = "◉",
            Font = Theme.Ui(52, FontStyle.Bold),
            ForeColor = Theme.Accent,
            AutoSize = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0, 0, 16, 0)
        });
        var titleColumn = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 6, 0, 0)
        };
        titleColumn.Controls.Add(new Label
        {
            Text = "DordaRia",
            Font = Theme.Ui(24, FontStyle.Bold),
            ForeColor = Theme.Text,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 2)
        });
        titleColumn.Controls.Add(new Label
        {
            Text = "Version " + AppVersion,
            Font = Theme.Ui(11, FontStyle.Regular),
            ForeColor = Theme.Accent,
            AutoSize = true
        });
        brandRow.Controls.Add(titleColumn);
        var body = new Label
        {
            Text = "The all-in-one companion for your GoPro Max 2 — offload, convert, view, fly through, enhance, stream to Quest 3, and share your 360° footage.",
            Font = Theme.Ui(10.5F, FontStyle.Regular),
            ForeColor = Theme.TextDim,
            Dock = DockStyle.Top,
            Height = 48,
            MaximumSize = new Size(880, 0),
            AutoSize = true
        };
        var updateRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 52,
            FlowDirection = FlowDirection.LeftToRight,
            BackColor = Color.Transparent
        };
        // Kept in a field so CheckForUpdates can disable it while a check runs.
        _updateBtn = new ModernButton { Text = "Check for updates", Style = ModernButtonStyle.Secondary, Width = 190, Height = 40 };
        _updateBtn.Click += (_, _) => CheckForUpdates();
        updateRow.Controls.Add(_updateBtn);
        var creditsBtn = new ModernButton { Text = "AI model credits", Style = ModernButtonStyle.Secondary, Width = 190, Height = 40, Margin = new Padding(12, 0, 0, 0) };
        creditsBtn.Click += (_, _) => OpenModelCredits();
        updateRow.Controls.Add(creditsBtn);
        _updateStatus = new Label
        {
            Font = Theme.Ui(10, FontStyle.Italic),
            ForeColor = Theme.TextFaint,
            AutoSize = true,
            Margin = new Padding(14, 12, 0, 0)
        };
        updateRow.Controls.Add(_updateStatus);
        card.Controls.Add(new Label
        {
            Text = "Built for Jordan Blake  •  GoPro Max 2 companion",
            Font = Theme.Ui(9.5F, FontStyle.Italic),
            ForeColor = Theme.TextFaint,
            Dock = DockStyle.Bottom,
            AutoSize = true
        });
        // Reverse add order — Dock=Top docks bottom-up. The brand row is above the body text.
        card.Controls.Add(updateRow);
        card.Controls.Add(Theme.Wrap(body));
        card.Controls.Add(brandRow);
        return card;
    }

    private ModernCard BuildAppearanceCard()
    {
        var card = new ModernCard
        {
            Dock = DockStyle.Top,
            Margin = new Padding(0, 0, 0, 16),
            Padding = new Padding(28, 20, 28, 20),
            AutoSize = true
        };
        card.Controls.Add(new Label
        {
            Text = "🎨  Appearance",
            Font = Theme.Ui(13, FontStyle.Bold),
            ForeColor = Theme.Text,
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(0, 0, 0, 10)
        });

        // Theme + Accent + TextSize rows
        var themeRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 0, 0, 10)
        };
        themeRow.Controls.Add(new Label
        {
            Text = "Theme",
            Font = Theme.Ui(10, FontStyle.Regular),
            ForeColor = Theme.TextDim,
            AutoSize = true,
            Margin = new Padding(0, 10, 10, 0)
        });
        // Marks the active theme with a filled dot; each iteration gets its own t, so every
        // button's lambda applies its own theme name.
        foreach (var t in ThemeManager.Themes)
        {
            var b = new ModernButton
            {
                Style = ModernButtonStyle.Secondary,
                Text = (ThemeManager.ThemeName == t.Name ? "● " : "○ ") + t.Name,
                Width = 130,
                Height = 36,
                Margin = new Padding(0, 0, 8, 0),
                Tag = t.Name
            };
            // Rebuilding the section is what makes the new theme colours appear here, since
            // controls copy Theme values only when created.
            b.Click += (_, _) => { ThemeManager.SetTheme(t.Name); ToastHost.Show("Theme: " + ThemeManager.ThemeName, ToastKind.Success, 3200); BuildUiRefresh(); };
            themeRow.Controls.Add(b);
        }
        card.Controls.Add(themeRow);

        var accentRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 0, 0, 10)
        };
        accentRow.Controls.Add(new Label
        {
            Text = "Accent",
            Font = Theme.Ui(10, FontStyle.Regular),
            ForeColor = Theme.TextDim,
            AutoSize = true,
            Margin = new Padding(0, 10, 10, 0)
        });
        foreach (var a in ThemeManager.Accents)
        {
            // Swatch colour comes from the accent's HTML colour string; the current accent gets a
            // 3D border to stand out from the others.
            var sw = new Panel
            {
                Width = 34,
                Height = 34,
                Margin = new Padding(0, 0, 8, 0),
                BackColor = ColorTranslator.FromHtml(a.Accent),
                Cursor = Cursors.Hand,
                BorderStyle = ThemeManager.AccentName == a.Name ? BorderStyle.Fixed3D : BorderStyle.FixedSingle
            };
            var tip = new ToolTip();
            Theme.Tip(tip, sw, a.Name);
            sw.Disposed += (_, _) => tip.Dispose();
            sw.Click += (_, _) => { ThemeManager.SetAccent(a.Name); ToastHost.Show("Accent: " + a.Name, ToastKind.Success, 3200); BuildUiRefresh(); };
            accentRow.Controls.Add(sw);
        }
        card.Controls.Add(accentRow);

        var sizeRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            BackColor = Color.Transparent
        };
        sizeRow.Controls.Add(new Label
        {
            Text = "Text size",
            Font = Theme.Ui(10, FontStyle.Regular),
            ForeColor = Theme.TextDim,
            AutoSize = true,
            Margin = new Padding(0, 10, 10, 0)
        });
        // Only the size name is used here; the second tuple value is ignored.
        foreach (var (name, _) in ThemeManager.TextSizes)
        {
            var b = new ModernButton
            {
                Style = ModernButtonStyle.Secondary,
                Text = (ThemeManager.TextSizeName == name ? "● " : "○ ") + name,
                Width = 130,
                Height = 36,
                Margin = new Padding(0, 0, 8, 0),
                Tag = name
            };
            b.Click += (_, _) => { ThemeManager.SetTextSize(name); ToastHost.Show("Text size: " + ThemeManager.TextSizeName + " (restart for full effect)", ToastKind.Success, 3200); BuildUiRefresh(); };
            sizeRow.Controls.Add(b);
        }
        // Controls were added as title, theme, accent, size; bringing each to front in that order
        // reverses the collection, so the title ends at the last index, docks first and shows on
        // top.
        card.Controls.Add(sizeRow);
        // Dock=Top docks bottom-up: put the title and rows back in reading order
        foreach (var c in card.Controls.Cast<Control>().ToArray()) c.BringToFront();

        return card;
    }

    /// <summary>
    /// Disposes every child, including the root panel and its cards, then builds fresh controls
    /// that read the current Theme and ThemeManager state; the status label and button fields are
    /// reassigned by the rebuild.
    /// </summary>
    private void BuildUiRefresh()
    {
        foreach (var c in Controls.Cast<Control>().ToArray()) c.Dispose();
        Controls.Clear();
        BuildUi();
    }

    /// <summary>
    /// Each entry adds its highlights panel and then its header, and the title is added last. With
    /// entries [A, B], the adds run B bubble, B header, A bubble, A header, title, so the card
    /// reads title, A header, A bullets, B header, B bullets, keeping ReleaseNotes.All order.
    /// </summary>
    private ModernCard BuildReleaseLogCard()
    {
        var card = new ModernCard
        {
            Dock = DockStyle.Top,
            Margin = new Padding(0, 0, 0, 16),
            Padding = new Padding(28, 20, 28, 20),
            AutoSize = true
        };
        var title = new Label
        {
            Text = "📋  Release log",
            Font = Theme.Ui(13, FontStyle.Bold),
            ForeColor = Theme.Text,
            Dock = DockStyle.Top,
            AutoSize = true
        };
        foreach (var entry in ReleaseNotes.All.Reverse())
        {
            var bubble = new Panel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 0, 0, 14)
            };
            // Highlights are reversed for the same docking reason, so the first highlight appears
            // as the top bullet.
            foreach (var line in Enumerable.Reverse(entry.Highlights))
            {
                var lbl = new Label
                {
                    Text = "•  " + line,
                    Font = Theme.Ui(10, FontStyle.Regular),
                    ForeColor = Theme.TextDim,
                    Dock = DockStyle.Top,
                    AutoSize = true,
                    MaximumSize = new Size(860, 0),
                    Padding = new Padding(12, 3, 0, 3)
                };
                bubble.Controls.Add(Theme.Wrap(lbl));
            }
            card.Controls.Add(bubble);
            var header = new Label
            {
                Text = "v" + entry.Version + "   —   " + entry.Date,
                Font = Theme.Ui(11.5F, FontStyle.Bold),
                ForeColor = Theme.Accent,
                Dock = DockStyle.Top,
                Height = 30
            };
            card.Controls.Add(header);
        }
        card.Controls.Add(title);
        return card;
    }

    /// <summary>Opens the third-party AI-model attribution (CREDITS.txt shipped with the models).</summary>
    private void OpenModelCredits()
    {
        try
        {
            var path = Path.Combine(AiAnalyzer.ModelDir, "CREDITS.txt");
            // A missing file is reported in the status line instead of starting a process.
            if (!File.Exists(path))
            {
                _updateStatus!.ForeColor = Theme.Warning;
                _updateStatus.Text = "Model credits file not found next to the app.";
                return;
            }
            // Where the directory separator is '/', the quoted path is handed to xdg-open;
            // otherwise shell execute opens the file with its associated program.
            Process.Start(Path.DirectorySeparatorChar == '/' ? new ProcessStartInfo("xdg-open", "\"" + path + "\"") : new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _updateStatus!.ForeColor = Theme.Warning;
            _updateStatus.Text = "Couldn't open the credits file: " + ex.Message;
        }
    }

    /// <summary>
    /// Async void because it runs from a click handler; any exception that escapes is caught below
    /// and shown in the status line.
    /// </summary>
    private async void CheckForUpdates()
    {
        _updateCts?.Cancel();
        _updateCts = new CancellationTokenSource();
        var ct = _updateCts.Token;
        // Re-enabled in the finally block whatever the outcome.
        _updateBtn!.Enabled = false;

        // Progress created on the UI thread posts reports back to it, so download progress can
        // update the label; reports after the control is disposed are dropped.
        var progress = new Progress<string>(s =>
        {
            if (IsDisposed) return;
            _updateStatus!.ForeColor = Theme.TextFaint;
            _updateStatus.Text = s;
        });

        try
        {
            ((IProgress<string>)progress).Report("Checking for updates…");
            var m = await Updater.GetLatestAsync(ct);
            // A null result is treated as the server being unreachable.
            if (m is null)
            {
                _updateStatus!.ForeColor = Theme.Warning;
                _updateStatus.Text = "Couldn't reach the update server. Try again later.";
                return;
            }
            if (!Updater.IsNewer(m.Version, AppVersion))
            {
                _updateStatus!.ForeColor = Theme.Success;
                _updateStatus.Text = "✓ You're on the latest version (v" + AppVersion + ").";
                return;
            }

            // Release notes are appended to the prompt only when they are not blank.
            var confirm = MessageBox.Show(this,
                $"DordaRia v{m.Version} is available (you have v{AppVersion}).{(string.IsNullOrWhiteSpace(m.Notes) ? "" : "\n\n" + m.Notes)}\n\nDownload and install it now? The app will close and reopen on the new version.",
                "Update available", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes)
            {
                _updateStatus!.ForeColor = Theme.TextFaint;
                _updateStatus.Text = $"Update v{m.Version} skipped — you're still on v{AppVersion}.";
                return;
            }

            var zip = await Updater.DownloadAsync(m.Zip, m.Version, progress, ct);
            _updateStatus!.ForeColor = Theme.Success;
            _updateStatus.Text = "Installing — the app will close and reopen…";
            // The short delay keeps the installing message visible before the app closes.
            await Task.Delay(900, ct);
            Updater.InstallAndRelaunch(zip);
            // Exit follows InstallAndRelaunch, which is handed the downloaded zip to install and
            // relaunch from.
            Application.Exit();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _updateStatus!.ForeColor = Theme.Danger;
            _updateStatus.Text = "Update failed: " + ex.Message;
        }
        finally
        {
            // Runs on every path, including the early returns above.
            _updateBtn.Enabled = true;
        }
    }

    /// <summary>
    /// The section needs no work when shown or hidden; both lifecycle hooks are empty.
    /// </summary>
    public void OnShow() { }
    public void OnHide() { }
}

/// <summary>
/// One release-log item: Version is shown after a "v", Date after a dash, and each Highlights
/// string becomes one bullet line.
/// </summary>
public sealed record ReleaseEntry(string Version, string Date, string[] Highlights);
