/*
 * A Windows Forms control that finds a camera over Bluetooth LE, connects to it and sends it
 * record, photo, hilight and preset commands. BuildLayout stacks cards in one column, and
 * RefreshRadioStateAsync, ConnectToAsync and DoDisconnect show or hide the scan, connected and
 * no-radio views. The scan, connect and command handlers share the _busy flag, so only one of them
 * runs at a time. A 3-second timer polls status through RefreshStatusOnceAsync, and UpdateStatus
 * applies each snapshot and keeps it in _lastStatus for later Record and button decisions. UI
 * writes go through SafeInvoke, and a dropped link gets one reconnect attempt.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DordaRia.Controls;

namespace DordaRia.Sections
{
    /// <summary>
    /// The "Control" section: a GoPro BLE remote.
    ///
    /// Stacked cards drive the flow — find the camera, view it once
    /// connected, then drive recording / photo / hilight / preset / status.
    /// Every async call is wrapped in try/catch with a friendly inline message,
    /// and closing the section (OnHide) leaves the connection alone so status
    /// polling can keep running in the background.
    /// </summary>
    public sealed class CameraControl : UserControl, ISectionLifecycle
    {
        /// <summary>
        /// Owned by this control for its whole life. It is disposed in the Disposed handler, not in
        /// OnHide, so the link outlives section switches.
        /// </summary>
        private readonly GoProBleController _controller = new GoProBleController();
        private readonly ToolTip _tips = new ToolTip();
        /// <summary>
        /// A WinForms timer, so Tick runs on the UI thread. It is started after a connect or
        /// reconnect and stopped on disconnect, on connection loss and on dispose.
        /// </summary>
        private readonly System.Windows.Forms.Timer _pollTimer;
        /// <summary>
        /// Holds one row per camera from the latest scan. It is cleared at the start of each scan.
        /// </summary>
        private readonly FlowLayoutPanel _deviceList;
        private Control _noRadioView;
        private Panel _scanView;
        private Panel _connectedView;
        private ModernButton _scanButton;
        private Label _scanStatus;
        private Label _scanHint;
        private Label _camName;
        private Label _connDot;
        private ModernButton _btnRecord, _btnPhoto, _btnHilight;
        private ModernButton _btnVideo, _btnPhotoPreset, _btnTimelapse;
        private Label _lblState, _lblBattery, _lblSd, _connStatus;
        private ModernProgressBar _batteryBar;
        private DiscoveredCamera _connectedCamera;
        /// <summary>
        /// The latest polled snapshot. It is null before the first poll and after DoDisconnect, and
        /// every reader treats null as "not recording".
        /// </summary>
        private CameraStatusSnapshot _lastStatus;
        /// <summary>
        /// Set before the first await and cleared in finally by the scan, connect, record, photo,
        /// hilight and preset handlers, so clicks made while one of them runs are ignored.
        /// </summary>
        private bool _busy;
        private bool _reconnecting;      // guards the connection-lost retry
        /// <summary>
        /// An int rather than a bool so it can be swapped atomically with Interlocked.Exchange in
        /// OnPollTick.
        /// </summary>
        private int _pollInFlight;       // non-zero => a poll round-trip is running

        public CameraControl()
        {
            // Sizes in this file are written for 96 DPI, and Dpi auto-scaling scales them for the
            // actual screen.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            Dock = DockStyle.Fill;
            BackColor = Theme.Bg;

            _deviceList = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true,
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                BackColor = Color.Transparent,
            };
            // Status is refreshed every 3000 ms, that is every 3 seconds, while connected.
            _pollTimer = new System.Windows.Forms.Timer { Interval = 3000 };
            _pollTimer.Tick += OnPollTick;

            BuildLayout();
            // Runs after BuildLayout, so every control created there already exists when the theme
            // is applied.
            Theme.ApplyDark(this);

            // Loss of the link starts the single reconnect attempt. Notice text is routed through
            // SafeInvoke because the event may be raised off the UI thread.
            _controller.ConnectionLost += OnControllerConnectionLost;
            _controller.Notice += (_, msg) => SafeInvoke(() => SetScanStatus(msg));

            // The timer is stopped before the controller is disposed, so no tick polls a disposed
            // controller. Exceptions from the controller's Dispose are swallowed so teardown still
            // completes.
            Disposed += (_, __) =>
            {
                _pollTimer.Stop();
                _pollTimer.Dispose();
                _tips.Dispose();
                try { _controller.Dispose(); } catch { }
            };
        }

        /// <summary>Deliberately a no-op.</summary>
        public void OnShow() { }

        /// <summary>
        /// Deliberately a no-op: the connection — and its status poll — survives
        /// switching away from the Control section.
        /// </summary>
        public void OnHide() { }

        /// <summary>
        /// The radio check starts here rather than in the constructor, because the window handle
        /// exists by OnLoad and SafeInvoke's BeginInvoke path needs it.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The task is discarded. RefreshRadioStateAsync catches its own failures, so nothing
            // is left unobserved.
            _ = RefreshRadioStateAsync();
        }

        // --- Layout ---------------------------------------------------------

        private void BuildLayout()
        {
            // The scroll panel fills the control, and the top-docked, auto-sizing column grows
            // with its cards, so scrollbars appear once the cards are taller than the view.
            var scroll = new Panel
            {
                Dock = DockStyle.Fill, AutoScroll = true,
                Padding = new Padding(22), BackColor = Color.Transparent,
            };
            var col = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1, BackColor = Color.Transparent,
            };
            scroll.Controls.Add(col);
            Controls.Add(scroll);

            // Appends a card as a new auto-sized row. The column starts with RowCount 0, so the
            // first call puts its card in row 0 and leaves RowCount at 1, the next uses row 1, and
            // so on.
            void AddCard(Control card)
            {
                int r = col.RowCount++;
                col.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                card.Dock = DockStyle.Fill;
                card.Margin = new Padding(0, 0, 0, 16);
                col.Controls.Add(card, 0, r);
            }

            // Header.
            var header = new Label
            {
                Text = "Control — GoPro remote",
                Font = Theme.Ui(16f, FontStyle.Bold), ForeColor = Theme.Text,
                AutoSize = true, Margin = new Padding(2, 2, 0, 4),
            };
            var sub = new Label
            {
                Text = "Drive your MAX 2 over Bluetooth: record, shoot stills, tag hilights, and switch presets.",
                Font = Theme.Ui(10f, FontStyle.Regular), ForeColor = Theme.TextDim,
                AutoSize = true, Margin = new Padding(2, 0, 0, 16),
            };
            // Controls docked Top are laid out starting from the last one added. Adding sub before
            // header therefore puts the header above the subtitle.
            var headerWrap = new Panel { Dock = DockStyle.Fill, AutoSize = true, BackColor = Color.Transparent };
            headerWrap.Controls.Add(sub);
            headerWrap.Controls.Add(header);
            sub.Dock = DockStyle.Top;
            header.Dock = DockStyle.Top;
            AddCard(headerWrap);

            var scanCard = BuildScanCard();
            // Each card sits in its own wrapper panel, so one Visible flag shows or hides the
            // whole view.
            _scanView = new Panel { Dock = DockStyle.Fill, AutoSize = true, BackColor = Color.Transparent };
            scanCard.Dock = DockStyle.Fill;
            _scanView.Controls.Add(scanCard);
            AddCard(_scanView);

            var connectedCard = BuildConnectedCard();
            _connectedView = new Panel { Dock = DockStyle.Fill, AutoSize = true, BackColor = Color.Transparent };
            connectedCard.Dock = DockStyle.Fill;
            _connectedView.Controls.Add(connectedCard);
            AddCard(_connectedView);

            _noRadioView = Theme.EmptyState(
                "📡", "No Bluetooth found on this PC…",
                "Plug in a Bluetooth adapter or enable Bluetooth, then reopen this section.");
            _noRadioView.Dock = DockStyle.Fill;
            _noRadioView.Margin = new Padding(0, 0, 0, 16);
            AddCard(_noRadioView);

            // All three views start hidden. RefreshRadioStateAsync reveals the correct one after
            // load.
            _scanView.Visible = false;
            _connectedView.Visible = false;
            _noRadioView.Visible = false;
        }

        private ModernCard BuildScanCard()
        {
            var card = new ModernCard { Padding = new Padding(18) };
            var body = CardBody(card, "Find your camera");

            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                BackColor = Color.Transparent,
            };
            _scanButton = new ModernButton
            {
                Text = "🔍 Scan", Style = ModernButtonStyle.Primary,
                Size = new Size(140, 36), Margin = new Padding(0, 0, 12, 0),
            };
            _scanButton.Click += OnScanClick;
            actions.Controls.Add(_scanButton);
            Theme.Tip(_tips, _scanButton, "Search for nearby GoPro cameras over Bluetooth LE.");

            _scanStatus = new Label
            {
                Text = "Not scanning yet.", Font = Theme.Ui(10f), ForeColor = Theme.TextDim,
                AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 10, 0, 0),
            };
            actions.Controls.Add(_scanStatus);
            AddRow(body, actions);

            // Stays hidden until a scan returns no cameras. MaximumSize with width 640 and height
            // 0 makes the auto-sized label wrap at 640 px and grow as tall as it needs.
            _scanHint = new Label
            {
                Text = "Couldn't find your GoPro. Make sure Wireless is on in the camera's settings, then Scan again.",
                Font = Theme.Ui(10f), ForeColor = Theme.Warning,
                AutoSize = true, Visible = false, MaximumSize = new Size(640, 0),
            };
            AddRow(body, _scanHint);

            AddRow(body, _deviceList);
            return card;
        }

        private ModernCard BuildConnectedCard()
        {
            var card = new ModernCard { Padding = new Padding(18) };
            var body = CardBody(card, "Camera");

            // Camera + connection + Disconnect.
            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 3,
                BackColor = Color.Transparent,
            };
            // The 100% column takes the spare width, which pushes the status dot and the
            // Disconnect button to the right edge.
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            _camName = new Label
            {
                Text = "GoPro", Font = Theme.Ui(13f, FontStyle.Bold), ForeColor = Theme.Text,
                AutoSize = true, Margin = new Padding(0, 6, 0, 0),
            };
            _connDot = new Label
            {
                Text = "● Connected", Font = Theme.Ui(10f, FontStyle.Bold), ForeColor = Theme.Success,
                AutoSize = true, Margin = new Padding(12, 8, 12, 0),
            };
            var disconnect = new ModernButton
            {
                Text = "Disconnect", Style = ModernButtonStyle.Secondary, Size = new Size(120, 34),
            };
            disconnect.Click += (_, __) => DoDisconnect("Disconnected.");
            Theme.Tip(_tips, disconnect, "Close the Bluetooth connection to the camera.");

            header.Controls.Add(_camName, 0, 0);
            header.Controls.Add(_connDot, 1, 0);
            header.Controls.Add(disconnect, 2, 0);
            AddRow(body, header);

            // Record / Photo / Hilight.
            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                BackColor = Color.Transparent,
            };
            _btnRecord = new ModernButton
            {
                Text = "● Record", Style = ModernButtonStyle.Primary,
                Size = new Size(170, 48), Margin = new Padding(0, 0, 12, 0),
            };
            _btnRecord.Click += OnRecordClick;
            Theme.Tip(_tips, _btnRecord, "Start or stop recording video on the camera.");

            _btnPhoto = new ModernButton
            {
                Text = "📷 Photo", Style = ModernButtonStyle.Secondary,
                Size = new Size(140, 48), Margin = new Padding(0, 0, 12, 0),
            };
            _btnPhoto.Click += OnPhotoClick;
            Theme.Tip(_tips, _btnPhoto, "Switch to the Photo preset and take a still.");

            // Starts disabled. UpdateStatus and SetButtonsEnabled enable it only while a snapshot
            // reports recording.
            _btnHilight = new ModernButton
            {
                Text = "★ Hilight", Style = ModernButtonStyle.Secondary,
                Size = new Size(140, 48), Enabled = false,
            };
            _btnHilight.Click += OnHilightClick;
            Theme.Tip(_tips, _btnHilight, "Tag a hilight moment while recording.");

            actions.Controls.Add(_btnRecord);
            actions.Controls.Add(_btnPhoto);
            actions.Controls.Add(_btnHilight);
            AddRow(body, actions);

            // Preset row — one button per preset *group*.
            var presetLabel = new Label
            {
                Text = "Preset", Font = Theme.Ui(10f, FontStyle.Bold), ForeColor = Theme.TextDim,
                AutoSize = true, Margin = new Padding(0, 4, 0, 4),
            };
            AddRow(body, presetLabel);

            var presets = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                BackColor = Color.Transparent,
            };
            _btnVideo = MakePresetButton("🎬 Video", "Switch to the Video preset group.");
            // Each preset click discards the returned task. SetPresetAsync catches its own
            // exceptions, so the discard loses no error.
            _btnVideo.Click += (_, __) => _ = SetPresetAsync(GoProPresetGroup.Video);
            _btnPhotoPreset = MakePresetButton("📷 Photo", "Switch to the Photo preset group.");
            _btnPhotoPreset.Click += (_, __) => _ = SetPresetAsync(GoProPresetGroup.Photo);
            _btnTimelapse = MakePresetButton("⏱ Time Lapse", "Switch to the Time Lapse preset group.");
            _btnTimelapse.Click += (_, __) => _ = SetPresetAsync(GoProPresetGroup.Timelapse);
            presets.Controls.Add(_btnVideo);
            presets.Controls.Add(_btnPhotoPreset);
            presets.Controls.Add(_btnTimelapse);
            AddRow(body, presets);

            // Status rows — state, battery + SD, and the keep-alive note.
            var statusLabel = new Label
            {
                Text = "Status", Font = Theme.Ui(10f, FontStyle.Bold), ForeColor = Theme.TextDim,
                AutoSize = true, Margin = new Padding(0, 4, 0, 4),
            };
            AddRow(body, statusLabel);

            _lblState = StatusLabel("Idle");
            AddRow(body, _lblState);

            var batteryRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                BackColor = Color.Transparent,
            };
            _batteryBar = new ModernProgressBar
            {
                Size = new Size(180, 14), Margin = new Padding(0, 3, 10, 0),
            };
            Theme.Tip(_tips, _batteryBar, "Camera battery level.");
            _lblBattery = StatusLabel("Battery —");
            batteryRow.Controls.Add(_batteryBar);
            batteryRow.Controls.Add(_lblBattery);
            AddRow(body, batteryRow);

            _lblSd = StatusLabel("SD card —");
            AddRow(body, _lblSd);

            var keepAlive = new Label
            {
                Text = "💤 Keeping the camera awake…",
                Font = Theme.Ui(9.5f, FontStyle.Italic), ForeColor = Theme.TextFaint,
                AutoSize = true, Margin = new Padding(0, 6, 0, 0),
            };
            Theme.Tip(_tips, keepAlive, "DordaRia pings the camera every 60 seconds so it doesn't fall asleep while connected.");
            AddRow(body, keepAlive);

            // Empty until a command, a poll error or a reconnect writes a message here.
            _connStatus = new Label
            {
                Text = "", Font = Theme.Ui(10f), ForeColor = Theme.TextDim,
                AutoSize = true, MaximumSize = new Size(640, 0), Margin = new Padding(0, 8, 0, 0),
            };
            AddRow(body, _connStatus);

            return card;
        }

        private ModernButton MakePresetButton(string text, string tip)
        {
            var btn = new ModernButton
            {
                Text = text, Style = ModernButtonStyle.Secondary,
                Size = new Size(150, 36), Margin = new Padding(0, 0, 12, 0),
            };
            Theme.Tip(_tips, btn, tip);
            return btn;
        }

        private static Label StatusLabel(string text) => new Label
        {
            Text = text, Font = Theme.Ui(10.5f), ForeColor = Theme.Text, AutoSize = true,
        };

        /// <summary>Adds a bold title plus a vertical flow body container to a card.</summary>
        private static TableLayoutPanel CardBody(ModernCard card, string title)
        {
            // The body starts with one auto-sized row holding the heading, so the first AddRow
            // call for this card lands in row 1.
            var body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1, RowCount = 1, BackColor = Color.Transparent,
            };
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var heading = new Label
            {
                Text = title, Font = Theme.Ui(12f, FontStyle.Bold), ForeColor = Theme.Text,
                AutoSize = true, Margin = new Padding(0, 0, 0, 12),
            };
            body.Controls.Add(heading, 0, 0);
            card.Controls.Add(body);
            return body;
        }

        private static void AddRow(TableLayoutPanel body, Control c)
        {
            // RowCount++ yields the current count as the new row index. Existing left, top and
            // right margins are kept, and only the bottom margin is forced to 8 for even spacing.
            int r = body.RowCount++;
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            c.Dock = DockStyle.Fill;
            c.Margin = new Padding(c.Margin.Left, c.Margin.Top, c.Margin.Right, 8);
            body.Controls.Add(c, 0, r);
        }

        // --- Radio presence --------------------------------------------------

        private async Task RefreshRadioStateAsync()
        {
            bool available;
            // Any exception from the availability check is treated as "no Bluetooth", which shows
            // the empty-state card instead of failing.
            try { available = await _controller.IsBluetoothAvailableAsync(); }
            catch { available = false; }

            SafeInvoke(() =>
            {
                _noRadioView.Visible = !available;
                // The scan view appears only when a radio exists and no camera is connected. A
                // re-check while connected therefore keeps the connected view up.
                _scanView.Visible = available && !_connectedView.Visible;
            });
        }

        // --- Scanning --------------------------------------------------------

        private async void OnScanClick(object sender, EventArgs e)
        {
            // The guard is shared with connect and the camera commands, so a second Scan click
            // during any of them does nothing.
            if (_busy) return;
            _busy = true;
            _scanButton.Enabled = false;
            _scanButton.Text = "Scanning…";
            _scanHint.Visible = false;
            _deviceList.Controls.Clear();
            SetScanStatus("Scanning for GoPro cameras…");

            try
            {
                // The scan runs for 8 seconds before returning the list of cameras it found.
                var devices = await _controller.ScanAsync(TimeSpan.FromSeconds(8));
                SafeInvoke(() =>
                {
                    foreach (var d in devices)
                        _deviceList.Controls.Add(BuildDeviceRow(d));

                    if (devices.Count == 0)
                    {
                        _scanHint.Visible = true;
                        SetScanStatus("No cameras found.");
                    }
                    else
                    {
                        // The plural is chosen by count: 1 gives "Found 1 camera." and 3 gives
                        // "Found 3 cameras."
                        SetScanStatus($"Found {devices.Count} camera{(devices.Count == 1 ? "" : "s")}.");
                    }
                });
            }
            catch (GoProBleException ex)
            {
                // Controller errors are shown with their own message. Any other exception gets the
                // generic text below.
                SafeInvoke(() => SetScanStatus(ex.Message));
            }
            catch (Exception)
            {
                SafeInvoke(() => SetScanStatus("Something went wrong while scanning. Try again."));
            }
            finally
            {
                // Runs on success and on failure alike, so the Scan button is always restored and
                // _busy always cleared.
                _busy = false;
                SafeInvoke(() =>
                {
                    _scanButton.Enabled = true;
                    _scanButton.Text = "🔍 Scan";
                });
            }
        }

        private Control BuildDeviceRow(DiscoveredCamera device)
        {
            // The row has a fixed width of 620 px. The name's 100% column absorbs the spare width,
            // so signal and Connect line up on the right.
            var row = new TableLayoutPanel
            {
                ColumnCount = 3, AutoSize = true, BackColor = Color.Transparent,
                Margin = new Padding(0, 0, 0, 8), Width = 620,
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            var name = new Label
            {
                Text = device.Name, Font = Theme.Ui(11f, FontStyle.Bold), ForeColor = Theme.Text,
                AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(4, 8, 0, 0),
            };

            var signal = new Label
            {
                Text = SignalText(device.SignalDbm), Font = Theme.Ui(10f), ForeColor = Theme.TextDim,
                AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(16, 10, 16, 0),
            };
            Theme.Tip(_tips, signal, $"Signal strength: {device.SignalDbm} dBm. Closer is better for pairing.");

            var connect = new ModernButton
            {
                Text = "Connect", Style = ModernButtonStyle.Secondary,
                Size = new Size(120, 34), Anchor = AnchorStyles.Right,
            };
            Theme.Tip(_tips, connect, $"Connect to {device.Name} over Bluetooth.");
            // The handler captures this row's device and its own button, so ConnectToAsync
            // relabels only the button that was clicked.
            connect.Click += (_, __) => _ = ConnectToAsync(device, connect);

            row.Controls.Add(name, 0, 0);
            row.Controls.Add(signal, 1, 0);
            row.Controls.Add(connect, 2, 0);
            return row;
        }

        /// <summary>
        /// Arms are tried top-down, so each acts as a lower bound. For example -55 gives Strong,
        /// -65 gives Good, -80 exactly gives Fair and -85 gives Weak.
        /// </summary>
        private static string SignalText(short dbm) => dbm switch
        {
            >= -60 => "▂▄▆ Strong",
            >= -70 => "▂▄ Good",
            >= -80 => "▂ Fair",
            _ => "▁ Weak",
        };

        // --- Connecting / disconnecting -------------------------------------

        private async Task ConnectToAsync(DiscoveredCamera device, ModernButton button)
        {
            // Shares the guard with scanning, so Connect is ignored while a scan or another
            // connect is running.
            if (_busy) return;
            _busy = true;
            SafeInvoke(() => { button.Enabled = false; button.Text = "Connecting…"; });
            SetScanStatus($"Connecting to {device.Name}…");

            try
            {
                await _controller.ConnectAsync(device.BluetoothAddress, device.Name);
                // Set only after ConnectAsync succeeds. AttemptReconnectAsync relies on this field
                // to know which camera to retry.
                _connectedCamera = device;
                SafeInvoke(() =>
                {
                    _camName.Text = device.Name;
                    _scanView.Visible = false;
                    _noRadioView.Visible = false;
                    _connectedView.Visible = true;
                    SetConnStatus("Connected. Reading camera status…");
                });
                // The timer starts before the first poll, and that poll is awaited right away, so
                // status appears without waiting 3 seconds for the first tick.
                _pollTimer.Start();
                await RefreshStatusOnceAsync();
            }
            catch (GoProBleException ex)
            {
                // Connect errors go to the scan status, because the connected view is not shown
                // when a connect fails.
                SafeInvoke(() => SetScanStatus(ex.Message));
            }
            catch (Exception)
            {
                SafeInvoke(() => SetScanStatus("Something went wrong while connecting. Try again."));
            }
            finally
            {
                _busy = false;
                SafeInvoke(() => { button.Enabled = true; button.Text = "Connect"; });
            }
        }

        /// <summary>Tears the connection down and returns to the scan view.</summary>
        private void DoDisconnect(string message)
        {
            // The timer is stopped first so no tick polls during teardown. Disconnect errors are
            // swallowed so the UI always returns to the scan view.
            _pollTimer.Stop();
            try { _controller.Disconnect(); } catch { }
            // Clearing the camera makes AttemptReconnectAsync return early. Clearing the snapshot
            // makes the next Record click start recording.
            _connectedCamera = null;
            _lastStatus = null;

            SafeInvoke(() =>
            {
                _connectedView.Visible = false;
                _scanView.Visible = true;
                SetScanStatus(message);
            });
            // The radio is re-checked after returning to the scan view, and the no-radio card
            // replaces it if Bluetooth is no longer available.
            _ = RefreshRadioStateAsync();
        }

        private void OnControllerConnectionLost(object sender, EventArgs e)
        {
            // Moves onto the UI thread before starting the retry, so the _reconnecting flag and
            // the label updates are touched there.
            SafeInvoke(() => _ = AttemptReconnectAsync());
        }

        /// <summary>One silent retry after the link drops; gives up to the scan view otherwise.</summary>
        private async Task AttemptReconnectAsync()
        {
            // Nothing is done if a retry is already running, if no camera is remembered because
            // the user disconnected, or if the control is disposed.
            if (_reconnecting || _connectedCamera == null || IsDisposed) return;
            _reconnecting = true;
            // Polling is paused so ticks don't send requests while the link is being rebuilt.
            _pollTimer.Stop();
            // Keeps the camera that was connected when the link dropped, for use by the retry.
            var device = _connectedCamera;
            SetConnStatus("Connection lost — trying once more…");
            try
            {
                await _controller.ConnectAsync(device.BluetoothAddress, device.Name);
                SetConnStatus("Reconnected.");
                _pollTimer.Start();
                await RefreshStatusOnceAsync();
            }
            catch (GoProBleException ex)
            {
                // A failed retry falls back to the scan view and shows the reason in the scan
                // status.
                DoDisconnect("Couldn't reconnect: " + ex.Message);
            }
            catch (Exception)
            {
                DoDisconnect("Couldn't reconnect to your GoPro. Scan and connect again.");
            }
            finally
            {
                // Cleared in finally, so a later drop can trigger a new single retry.
                _reconnecting = false;
            }
        }

        // --- Recording controls ---------------------------------------------

        private async void OnRecordClick(object sender, EventArgs e)
        {
            if (_busy || !_controller.IsConnected) return;
            _busy = true;
            SetButtonsEnabled(false);
            try
            {
                // Start or stop is chosen from the last polled snapshot, not from the button text.
                // EncodingActive true stops recording, and false or no snapshot starts it.
                if (_lastStatus?.EncodingActive == true)
                    await _controller.StopRecordingAsync();
                else
                    await _controller.StartRecordingAsync();
                // The old message is cleared, then the status is re-polled so the button, state
                // label and gating show the new recording state right away.
                SetConnStatus("");
                await RefreshStatusOnceAsync();
            }
            catch (GoProBleException ex) { SetConnStatus(ex.Message); }
            catch (Exception) { SetConnStatus("Something went wrong. Try again."); }
            finally { _busy = false; SetButtonsEnabled(true); }
        }

        private async void OnPhotoClick(object sender, EventArgs e)
        {
            if (_busy || !_controller.IsConnected) return;
            _busy = true;
            SetButtonsEnabled(false);
            try
            {
                // Status is not re-polled after a photo. The next timer tick updates it.
                await _controller.TakePhotoAsync();
                SetConnStatus("Photo captured.");
            }
            catch (GoProBleException ex) { SetConnStatus(ex.Message); }
            catch (Exception) { SetConnStatus("Something went wrong. Try again."); }
            finally { _busy = false; SetButtonsEnabled(true); }
        }

        /// <summary>
        /// UpdateStatus enables this button only while recording. The handler does not re-poll
        /// status after tagging.
        /// </summary>
        private async void OnHilightClick(object sender, EventArgs e)
        {
            if (_busy || !_controller.IsConnected) return;
            _busy = true;
            try
            {
                await _controller.SendHighlightAsync();
                SetConnStatus("★ Hilight tagged.");
            }
            catch (GoProBleException ex) { SetConnStatus(ex.Message); }
            catch (Exception) { SetConnStatus("Something went wrong. Try again."); }
            finally { _busy = false; }
        }

        private async Task SetPresetAsync(GoProPresetGroup preset)
        {
            if (_busy || !_controller.IsConnected) return;
            _busy = true;
            SetButtonsEnabled(false);
            try
            {
                await _controller.SetPresetAsync(preset);
                // The enum name fills the message, for example "Switched to the Timelapse preset."
                SetConnStatus($"Switched to the {preset} preset.");
                await RefreshStatusOnceAsync();
            }
            catch (GoProBleException ex) { SetConnStatus(ex.Message); }
            catch (Exception) { SetConnStatus("Something went wrong. Try again."); }
            finally { _busy = false; SetButtonsEnabled(true); }
        }

        /// <summary>
        /// Photo and Hilight are also gated on the last snapshot. With enabled true and recording,
        /// Photo is off and Hilight on. With no snapshot, Photo is on and Hilight off.
        /// </summary>
        private void SetButtonsEnabled(bool enabled)
        {
            SafeInvoke(() =>
            {
                _btnRecord.Enabled = enabled;
                _btnPhoto.Enabled = enabled && !(_lastStatus?.EncodingActive == true);
                _btnHilight.Enabled = enabled && _lastStatus?.EncodingActive == true;
                _btnVideo.Enabled = enabled;
                _btnPhotoPreset.Enabled = enabled;
                _btnTimelapse.Enabled = enabled;
            });
        }

        // --- Status polling --------------------------------------------------

        private async void OnPollTick(object sender, EventArgs e)
        {
            // Exchange returns the previous value. If that value is 1, an earlier poll is still
            // awaiting, so this tick is skipped instead of stacking requests. The finally resets
            // the value to 0.
            if (Interlocked.Exchange(ref _pollInFlight, 1) == 1) return;
            try { await RefreshStatusOnceAsync(); }
            finally { Interlocked.Exchange(ref _pollInFlight, 0); }
        }

        private async Task RefreshStatusOnceAsync()
        {
            // Does nothing when not connected, so a tick that fires after the link drops sends no
            // request.
            if (!_controller.IsConnected) return;
            try
            {
                var status = await _controller.PollStatusAsync();
                SafeInvoke(() => UpdateStatus(status));
            }
            catch (GoProBleException ex)
            {
                // Controller errors are shown inline. Other failures are dropped, and the 3-second
                // timer tries again.
                SafeInvoke(() => SetConnStatus(ex.Message));
            }
            catch (Exception) { /* transient — the next tick retries */ }
        }

        /// <summary>Applies a snapshot to the UI. Must run on the UI thread.</summary>
        private void UpdateStatus(CameraStatusSnapshot status)
        {
            // Stored before the UI is touched, so later Record clicks and SetButtonsEnabled read
            // this snapshot.
            _lastStatus = status;
            bool recording = status.EncodingActive;

            _lblState.Text = recording ? "● Recording" : "Idle";
            _lblState.ForeColor = recording ? Theme.Danger : Theme.Text;

            _btnRecord.Text = recording ? "■ Stop" : "● Record";
            _btnRecord.Style = recording ? ModernButtonStyle.Destructive : ModernButtonStyle.Primary;

            // A negative percent means unknown and shows a dash with an empty bar. For example 15
            // shows "Battery 15%" with a 0.15 red bar, and 20 uses the accent color.
            if (status.BatteryPercent >= 0)
            {
                _lblBattery.Text = $"Battery {status.BatteryPercent}%";
                _batteryBar.Fraction = status.BatteryPercent / 100.0;
                _batteryBar.FillColor = status.BatteryPercent < 20 ? Theme.Danger : Theme.Accent;
            }
            else
            {
                _lblBattery.Text = "Battery —";
                _batteryBar.Fraction = 0;
            }

            if (status.SdRemainingKilobytes >= 0)
            {
                // Kilobytes become gigabytes through two divisions by 1024. For example 31,457,280
                // KB gives 30.0 GB. A negative remaining time leaves off the "~… left" part.
                double gb = status.SdRemainingKilobytes / 1024.0 / 1024.0;
                string time = status.RemainingVideoSeconds >= 0
                    ? " · ~" + FormatDuration(status.RemainingVideoSeconds) + " left" : "";
                _lblSd.Text = $"SD card {gb:0.0} GB free{time}";
            }
            else
            {
                _lblSd.Text = "SD card —";
            }

            // While _busy is set, both stay disabled whatever the recording state is.
            _btnHilight.Enabled = recording && !_busy;
            _btnPhoto.Enabled = !recording && !_busy;
            // Exactly one preset button becomes Primary by FlatMode: 12 selects Video, 16 or 17
            // selects Photo, and 13 or 20 selects Time Lapse. Any other value leaves all three
            // Secondary.
            _btnVideo.Style = status.FlatMode == 12
                ? ModernButtonStyle.Primary : ModernButtonStyle.Secondary;
            _btnPhotoPreset.Style = status.FlatMode == 16 || status.FlatMode == 17
                ? ModernButtonStyle.Primary : ModernButtonStyle.Secondary;
            _btnTimelapse.Style = status.FlatMode == 13 || status.FlatMode == 20
                ? ModernButtonStyle.Primary : ModernButtonStyle.Secondary;
        }

        /// <summary>
        /// Integer division drops leftover seconds. 5430 gives "1h 30m", 125 gives "2m", and
        /// anything under 60 gives "0m".
        /// </summary>
        private static string FormatDuration(int totalSeconds)
        {
            int h = totalSeconds / 3600;
            int m = (totalSeconds % 3600) / 60;
            return h > 0 ? $"{h}h {m}m" : $"{m}m";
        }

        // --- Helpers ---------------------------------------------------------

        private void SetScanStatus(string text)
        {
            // Routed through SafeInvoke, so it can be called from any thread, including after
            // disposal.
            SafeInvoke(() => { _scanStatus.Text = text; });
        }

        private void SetConnStatus(string text)
        {
            SafeInvoke(() => { _connStatus.Text = text; });
        }

        /// <summary>
        /// Marshals work onto the UI thread, safely no-oping once the control is
        /// disposed, so it never throws when hit mid-teardown.
        /// </summary>
        private void SafeInvoke(Action action)
        {
            // BeginInvoke posts the action without waiting for it. If the handle doesn't exist or
            // is torn down mid-call, the exceptions below are swallowed and the action is dropped.
            if (IsDisposed) return;
            try
            {
                if (InvokeRequired)
                    BeginInvoke(action);
                else
                    action();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }
    }
}
