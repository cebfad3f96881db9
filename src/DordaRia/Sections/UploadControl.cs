/*
 * Builds a YouTube upload panel: three stacked cards hold the account credentials, the video file
 * with its metadata and thumbnail, and the upload controls with progress and results. Credentials
 * come from YouTubeAuth on construction and can be saved or used to sign in, which yields the
 * shared YouTubeService that every upload uses. UploadAsync signs in on demand, sends the file
 * through YouTubeUpload, then sets the picked thumbnail once the new video id is known. Choosing a
 * new file clears any earlier thumbnail, and a per-upload CancellationTokenSource lets Cancel stop
 * the running upload.
 */
using DordaRia.Controls;
using Google.Apis.Services;
using Google.Apis.YouTube.v3;
using WForms = System.Windows.Forms;

namespace DordaRia.Sections;

/// <summary>Upload a video to YouTube (<see cref="YouTubeUpload"/>): account, file, metadata, a thumbnail
/// picked with <see cref="ThumbPicker"/>, progress and cancel, then the new video's id and address.</summary>
public sealed class UploadControl : WForms.UserControl, ISectionLifecycle
{
    /// <summary>
    /// Each box gets its name, a 560 px width and the UI font from Box; the constructor makes the
    /// video id and address boxes read-only because the upload fills them in.
    /// </summary>
    private readonly WForms.TextBox _clientId = Box("clientId"), _clientSecret = Box("clientSecret"), _file = Box("file"),
        _title = Box("title"), _description = Box("description"), _tags = Box("tags"),
        _videoId = Box("videoId"), _address = Box("address");
    private readonly WForms.ComboBox _privacy = new() { Name = "privacy", DropDownStyle = WForms.ComboBoxStyle.DropDownList, Width = 200, Font = Theme.Ui(10f) };
    private readonly WForms.Label _account = Note("account"), _status = Note("status"), _thumbNote = Note("thumb");
    private readonly WForms.PictureBox _thumb = new() { Size = new Size(160, 90), SizeMode = WForms.PictureBoxSizeMode.Zoom, BackColor = Theme.Bg2 };
    private readonly ModernProgressBar _progress = new() { Name = "progress", Width = 560, Margin = new WForms.Padding(0, 12, 0, 8) };
    private readonly ModernButton _upload = Button("Upload", "☁", ModernButtonStyle.Primary), _cancel = Button("Cancel", "✕", ModernButtonStyle.Danger);
    /// <summary>
    /// Null until a sign-in succeeds; SaveCredentials sets it back to null so the next upload signs
    /// in with the new credentials.
    /// </summary>
    private YouTubeService? _service;
    /// <summary>
    /// A new source is made at the start of each upload; CancelUpload cancels whichever source is
    /// current.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Path of the picked frame; null means the upload gets no custom thumbnail.
    /// </summary>
    private string? _thumbPath;

    public UploadControl()
    {
        // Dpi scaling against a 96 dpi baseline lets the pixel sizes below grow on high-DPI
        // screens.
        AutoScaleMode = WForms.AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        Dock = WForms.DockStyle.Fill;
        BackColor = Theme.Bg;

        // Prefills the credential boxes from what YouTubeAuth has saved; the secret is masked
        // right after.
        var creds = YouTubeAuth.Load();
        _clientId.Text = creds.ClientId;
        _clientSecret.Text = creds.ClientSecret;
        _clientSecret.UseSystemPasswordChar = true;
        _description.Multiline = true;
        _description.Height = 56;
        _videoId.ReadOnly = _address.ReadOnly = true;
        _privacy.Items.AddRange(new object[] { "public", "unlisted", "private" });
        _privacy.SelectedItem = "unlisted";
        // Cancel stays disabled until UploadAsync starts and is disabled again in its finally
        // block.
        _cancel.Enabled = false;
        BuildUi();
        Theme.ApplyDark(this);
    }

    private static WForms.TextBox Box(string name) => new() { Name = name, Width = 560, Font = Theme.Ui(10f) };
    private static WForms.Label Note(string name) => new() { Name = name, AutoSize = true, Font = Theme.Ui(10f), ForeColor = Theme.TextDim, Margin = new WForms.Padding(0, 10, 0, 0) };
    private static ModernButton Button(string text, string glyph, ModernButtonStyle style) =>
        new() { Text = text, Glyph = glyph, Style = style, Size = new Size(150, 36), Margin = new WForms.Padding(0, 4, 10, 4) };

    private void BuildUi()
    {
        // AutoScroll lets the three cards scroll when the window is shorter than their total
        // height.
        var root = new WForms.Panel { Dock = WForms.DockStyle.Fill, AutoScroll = true, Padding = new WForms.Padding(12) };
        Controls.Add(root);

        var save = Button("Save", "💾", ModernButtonStyle.Secondary);
        save.Click += (_, _) => SaveCredentials();
        var signIn = Button("Sign in", "🔑", ModernButtonStyle.Secondary);
        // The async lambdas can be awaited here because SignInAsync, PickThumbnailAsync and
        // UploadAsync catch their own exceptions and show them in labels.
        signIn.Click += async (_, _) => await SignInAsync();
        var browse = Button("Choose MP4…", "📂", ModernButtonStyle.Secondary);
        browse.Click += (_, _) => ChooseFile();
        var pick = Button("Pick frame…", "🖼", ModernButtonStyle.Secondary);
        pick.Click += async (_, _) => await PickThumbnailAsync();
        _upload.Click += async (_, _) => await UploadAsync();
        _cancel.Click += (_, _) => CancelUpload();

        // Docked top: the last added card shows first.
        root.Controls.Add(Card("Upload", Row(_upload, _cancel), _progress, _status, Field("Video id", _videoId), Field("Address", _address)));
        root.Controls.Add(Card("Video", Field("MP4 file", Row(_file, browse)), Field("Title", _title), Field("Description", _description),
            Field("Tags (comma-separated)", _tags), Field("Privacy", _privacy), Row(_thumb, pick, _thumbNote)));
        root.Controls.Add(Card("YouTube account", Field("Client ID", _clientId), Field("Client secret", _clientSecret), Row(save, signIn, _account)));
    }

    private static ModernCard Card(string title, params WForms.Control[] rows)
    {
        var col = new WForms.FlowLayoutPanel { Dock = WForms.DockStyle.Fill, FlowDirection = WForms.FlowDirection.TopDown, WrapContents = false, BackColor = Color.Transparent };
        col.Controls.Add(new WForms.Label { Text = title, Font = Theme.Ui(13f, FontStyle.Bold), ForeColor = Theme.Text, AutoSize = true, Margin = new WForms.Padding(0, 0, 0, 8) });
        col.Controls.AddRange(rows);
        var card = new ModernCard { Dock = WForms.DockStyle.Top, Padding = new WForms.Padding(20, 14, 20, 14) };
        card.Controls.Add(col);
        // Height is fixed at build time: the rows' preferred heights plus vertical margins, plus
        // 56 for the title and padding; two 30 px rows with no margin give 30 + 30 + 56 = 116.
        card.Height = rows.Sum(r => r.PreferredSize.Height + r.Margin.Vertical) + 56;
        return card;
    }

    private static WForms.Control Field(string label, WForms.Control input)
    {
        var col = new WForms.FlowLayoutPanel { FlowDirection = WForms.FlowDirection.TopDown, WrapContents = false, AutoSize = true, BackColor = Color.Transparent };
        col.Controls.Add(new WForms.Label { Text = label, Font = Theme.Ui(9f), ForeColor = Theme.TextDim, AutoSize = true });
        col.Controls.Add(input);
        return col;
    }

    private static WForms.Control Row(params WForms.Control[] items)
    {
        var row = new WForms.FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Color.Transparent };
        row.Controls.AddRange(items);
        return row;
    }

    /// <summary>
    /// Both values are trimmed, so stray spaces pasted around the id or secret are not saved or
    /// sent.
    /// </summary>
    private OAuthCredentials Credentials() => new() { ClientId = _clientId.Text.Trim(), ClientSecret = _clientSecret.Text.Trim() };

    public void SaveCredentials()
    {
        YouTubeAuth.Save(Credentials());
        // Drops the signed-in service so later uploads use the credentials just saved.
        _service = null;
        _account.Text = "Saved to " + YouTubeAuth.CredentialsPath;
    }

    public async Task SignInAsync()
    {
        try
        {
            _account.Text = "Signing in…";
            // Uses CancellationToken.None, so the Cancel button cannot interrupt a sign-in.
            var credential = await YouTubeAuth.AuthorizeAsync(Credentials(), CancellationToken.None);
            _service = new YouTubeService(new BaseClientService.Initializer { HttpClientInitializer = credential, ApplicationName = "DordaRia" });
            _account.Text = "Signed in.";
        }
        catch (Exception ex)
        {
            // The error stays in the account label; UploadAsync reuses that text as its message
            // when sign-in leaves no service.
            _account.Text = ex.Message;
        }
    }

    private void ChooseFile()
    {
        using var dlg = new WForms.OpenFileDialog { Filter = "MP4 video (*.mp4)|*.mp4|All files (*.*)|*.*" };
        if (dlg.ShowDialog(this) != WForms.DialogResult.OK) return;
        _file.Text = dlg.FileName;
        _thumbPath = null; _thumb.Image?.Dispose(); _thumb.Image = null; _thumbNote.Text = "";   // the last video's thumbnail is not this one's
    }

    public async Task PickThumbnailAsync()
    {
        try
        {
            _thumbNote.Text = "Reading frames…";
            var path = await ThumbPicker.PickAsync(this, _file.Text.Trim(), ToolPaths.FfmpegPath, CancellationToken.None);
            // A null path means no frame was chosen; any earlier thumbnail stays and the note says
            // whether one is still set.
            if (path is null) { _thumbNote.Text = _thumbPath is null ? "" : "Thumbnail kept."; return; }
            _thumbPath = path;
            // The old image is disposed before it is replaced; reading the file into memory first
            // keeps the image from holding the file itself open.
            _thumb.Image?.Dispose();
            _thumb.Image = Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));   // the image reads from the stream for its whole life
            _thumbNote.Text = "Thumbnail picked.";
        }
        catch (Exception ex)
        {
            _thumbNote.Text = ex.Message;
        }
    }

    public async Task UploadAsync()
    {
        // Each upload gets its own token source, so a cancel from an earlier run cannot affect
        // this one.
        _cts = new CancellationTokenSource();
        _upload.Enabled = false;
        _cancel.Enabled = true;
        // Clears the last upload's id, address and progress before a new attempt.
        _videoId.Text = _address.Text = "";
        _progress.Fraction = 0;
        try
        {
            // Signs in lazily; if that fails, the next line turns the account label's error into
            // the status shown below.
            if (_service is null) await SignInAsync();
            if (_service is null) throw new InvalidOperationException(_account.Text);
            _status.Text = "Uploading…";
            // Tags are split on commas, trimmed, and emptied entries dropped: "a, , b" becomes
            // ["a", "b"].
            var meta = new VideoMetadata
            {
                Title = _title.Text.Trim(),
                Description = _description.Text,
                Tags = _tags.Text.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToArray(),
                PrivacyStatus = (string)_privacy.SelectedItem,
            };
            // Progress<double> is created on the UI thread, so its callback runs there and can
            // touch the bar and label; 0.42 shows as 42 percent.
            var progress = new Progress<double>(f => { _progress.Fraction = f; _status.Text = $"Uploading… {f:P0}"; });
            var id = await YouTubeUpload.UploadVideoAsync(_service, _file.Text.Trim(), meta, progress, _cts.Token);
            _videoId.Text = id;
            _address.Text = "https://www.youtube.com/watch?v=" + id;
            // The thumbnail can only be set after the upload, because it needs the new video id.
            if (_thumbPath is not null)
            {
                _status.Text = "Setting the thumbnail…";
                await YouTubeUpload.SetThumbnailAsync(_service, id, _thumbPath, _cts.Token);
            }
            _status.Text = _thumbPath is null ? "Uploaded." : "Uploaded with its thumbnail.";
            AppLog.Write("upload", $"Uploaded {_file.Text.Trim()} as {id}");
        }
        catch (OperationCanceledException)
        {
            // A cancel during the thumbnail step lands here too, with the video id and address
            // already filled in.
            _status.Text = "Upload cancelled.";
        }
        catch (Exception ex)
        {
            _status.Text = ex.Message;
            AppLog.Write("upload", "Upload failed: " + ex.Message);
        }
        finally
        {
            // Runs on success, cancel and failure alike, so the buttons always return to the idle
            // state.
            _upload.Enabled = true;
            _cancel.Enabled = false;
        }
    }

    /// <summary>
    /// Before the first upload _cts is null and this does nothing.
    /// </summary>
    public void CancelUpload() => _cts?.Cancel();

    /// <summary>
    /// Both lifecycle hooks do nothing; an upload in progress keeps running while the section is
    /// hidden.
    /// </summary>
    public void OnShow() { }

    public void OnHide() { }
}
