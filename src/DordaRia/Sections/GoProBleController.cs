using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;
using Timer = System.Threading.Timer;

namespace DordaRia.Sections
{
    /// <summary>
    /// Talks to a GoPro Max (and other BLE GoPros) directly over Windows Bluetooth, with no
    /// phone and no Wi-Fi hop. BLE here is the control channel ONLY, and it only lives while
    /// this controller is connected — disconnecting or disposing drops the GATT connection.
    ///
    /// Error handling: every failure surfaces as a
    /// <see cref="GoProBleException"/> with one plain sentence the UI can show verbatim — no
    /// error codes, no status enums, no jargon. Transient transport hiccups (a failed
    /// keep-alive) never tear the connection down; only a genuine
    /// <see cref="BluetoothConnectionStatus.Disconnected"/> event does that.
    /// </summary>
    public sealed class GoProBleController : IDisposable
    {
        // GoPro response characteristics don't echo our per-request request id, so matching a
        // response to the right pending call is by characteristic PLUS what the response's own
        // first byte says it's for. Only one request is in flight at a time anyway — every
        // round-trip holds _io — but a response characteristic can see unsolicited traffic too,
        // so this predicate is what keeps a stray packet from being mistaken for an answer.
        private sealed class PendingRequest
        {
            public Func<byte[], bool> Matches { get; }
            public TaskCompletionSource<byte[]> Completion { get; }

            public PendingRequest(Func<byte[], bool> matches, TaskCompletionSource<byte[]> completion)
            {
                Matches = matches;
                Completion = completion;
            }
        }

        private readonly SemaphoreSlim _io = new SemaphoreSlim(1, 1);
        private readonly Dictionary<Guid, PendingRequest> _pending = new Dictionary<Guid, PendingRequest>();
        private readonly Dictionary<Guid, GoProBleProtocol.BleMessageAccumulator> _accumulators = new Dictionary<Guid, GoProBleProtocol.BleMessageAccumulator>();

        private static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(60);

        private BluetoothLEDevice _device;
        private GattDeviceService _service;
        private GattCharacteristic _chCommand;
        private GattCharacteristic _chCommandResponse;
        private GattCharacteristic _chSettings;
        private GattCharacteristic _chSettingsResponse;
        private GattCharacteristic _chQuery;
        private GattCharacteristic _chQueryResponse;

        private Timer _keepAliveTimer;
        private bool _disconnecting;
        private bool _disposed;

        /// <summary>Fires when a live connection drops on its own — moved out of BLE range, camera powered off, pulled, etc.</summary>
        public event EventHandler ConnectionLost;

        /// <summary>A short human-readable line about what just happened (e.g. "approve pairing on the camera") — never an error code.</summary>
        public event EventHandler<string> Notice;

        /// <summary>True while a live foreground BLE connection to a camera is up.</summary>
        public bool IsConnected { get; private set; }

        /// <summary>The device-reported name of the connected camera, for the UI ("Connected to GoPro 1234"), or null when not connected.</summary>
        public string ConnectedDeviceName { get; private set; }

        // ------------------------------------------------------------------
        // Bluetooth availability
        // ------------------------------------------------------------------

        /// <summary>Whether this machine has a usable Bluetooth radio right now. Never throws — a missing radio / access denied / any error reads as false.</summary>
        public async Task<bool> IsBluetoothAvailableAsync()
        {
            try
            {
                // This only checks that a default adapter exists.
                var adapter = await BluetoothAdapter.GetDefaultAsync();
                return adapter != null;
            }
            catch
            {
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Scan
        // ------------------------------------------------------------------

        /// <summary>
        /// Listens for BLE advertisements for <paramref name="duration"/> and returns one entry
        /// per distinct GoPro seen, strongest signal first. Matches on either the advertised
        /// device name ("GoPro...") or a service list containing GoPro's control-and-query
        /// service UUID.
        /// </summary>
        /// <exception cref="GoProBleException">(<see cref="GoProBleError.NoRadio"/>) when this PC has no usable Bluetooth radio or the OS blocks scanning.</exception>
        public async Task<IReadOnlyList<DiscoveredCamera>> ScanAsync(TimeSpan duration, CancellationToken ct = default)
        {
            BluetoothAdapter adapter;
            try
            {
                // Cancellation during the adapter lookup also surfaces as NoRadio.
                adapter = await BluetoothAdapter.GetDefaultAsync().AsTask(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new GoProBleException(GoProBleError.NoRadio, "No Bluetooth found on this PC. Plug in a Bluetooth adapter or turn Bluetooth on, then try again.", ex);
            }

            if (adapter == null)
            {
                throw new GoProBleException(GoProBleError.NoRadio, "No Bluetooth found on this PC. Plug in a Bluetooth adapter or turn Bluetooth on, then try again.", null);
            }

            // Keyed by Bluetooth address, so repeated adverts from one camera give one entry. The
            // latest matching advert wins, name and signal alike. One without a local name shows
            // as "GoPro camera".
            var found = new Dictionary<ulong, DiscoveredCamera>();
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Active mode also asks devices for scan responses, not just their adverts.
            var watcher = new BluetoothLEAdvertisementWatcher
            {
                ScanningMode = BluetoothLEScanningMode.Active
            };

            watcher.Received += (_, args) =>
            {
                try
                {
                    // An advert with address 0 couldn't be used to connect later, so it is
                    // skipped.
                    if (args.BluetoothAddress == 0)
                    {
                        return;
                    }

                    string localName = args.Advertisement.LocalName ?? string.Empty;
                    bool looksLikeGoPro =
                        localName.StartsWith("GoPro", StringComparison.OrdinalIgnoreCase) ||
                        args.Advertisement.ServiceUuids.Contains(GoProBleUuids.ControlAndQueryService);

                    if (!looksLikeGoPro)
                    {
                        return;
                    }

                    // Received runs on OS threads, and this list is also read once the scan ends.
                    lock (found)
                    {
                        string displayName = string.IsNullOrWhiteSpace(localName) ? "GoPro camera" : localName;
                        found[args.BluetoothAddress] = new DiscoveredCamera(displayName, args.BluetoothAddress, args.RawSignalStrengthInDBm);
                    }
                }
                catch
                {
                    // Ignore one malformed advertisement — never let it kill the whole scan.
                }
            };

            // Fires if the watcher stops on its own, for example when the radio goes away. The
            // scan then ends early with what it has so far.
            watcher.Stopped += (_, errArgs) =>
            {
                done.TrySetResult(true);
            };

            watcher.Start();
            try
            {
                // The scan window is a timer-driven token linked with the caller's. Whichever
                // fires first ends the wait, and a zero duration returns almost at once.
                using (var timeout = new CancellationTokenSource(duration))
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token))
                {
                    try
                    {
                        await done.Task.WaitAsync(linked.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Scan window elapsed (or caller cancelled) — fall through and return whatever we saw.
                    }
                }
            }
            finally
            {
                // Stopped in finally so the watcher never keeps running after this method leaves,
                // even on an exception.
                watcher.Stop();
            }

            // A Received callback may still be in flight just after Stop, so the final read takes
            // the same lock.
            lock (found)
            {
                // Strongest first: an entry at -45 dBm sorts ahead of one at -70 dBm.
                return found.Values.OrderByDescending(d => d.SignalDbm).ToList();
            }
        }

        // ------------------------------------------------------------------
        // Connect
        // ------------------------------------------------------------------

        /// <summary>
        /// Opens a foreground BLE connection by the camera's Bluetooth address (no scan needed
        /// once the address is known): resolves the device, pairs if Windows doesn't already
        /// have it bonded, finds GoPro's GATT service, enables notifications on the response
        /// characteristics, and sends the "pairing complete" handshake. Leaves a keep-alive ping
        /// running while the connection is up, and raises <see cref="ConnectionLost"/> if the OS
        /// drops the link.
        /// </summary>
        /// <exception cref="GoProBleException">
        /// <see cref="GoProBleError.NoRadio"/> with no Bluetooth adapter;
        /// <see cref="GoProBleError.DeviceUnreachable"/> when Windows can't resolve that address
        /// (camera off or out of range);
        /// <see cref="GoProBleError.PairingFailed"/> when the on-camera pairing prompt isn't
        /// accepted; <see cref="GoProBleError.ServiceNotFound"/> /
        /// <see cref="GoProBleError.CharacteristicNotFound"/> when the camera doesn't expose
        /// GoPro's protocol (e.g. something else is already connected to it);
        /// <see cref="GoProBleError.NotificationsFailed"/> when notifications can't be enabled.
        /// </exception>
        public async Task ConnectAsync(ulong bluetoothAddress, string deviceName = null, CancellationToken ct = default)
        {
            ThrowIfDisposed();

            // Reusing the controller tears the old link down first. Disconnect never raises
            // ConnectionLost, so subscribers don't see this as a drop.
            if (IsConnected || _device != null)
            {
                Disconnect();
            }

            BluetoothAdapter adapter;
            try
            {
                adapter = await BluetoothAdapter.GetDefaultAsync().AsTask(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new GoProBleException(GoProBleError.NoRadio, "No Bluetooth found on this PC. Plug in a Bluetooth adapter or turn Bluetooth on, then try again.", ex);
            }

            if (adapter == null)
            {
                throw new GoProBleException(GoProBleError.NoRadio, "No Bluetooth found on this PC. Plug in a Bluetooth adapter or turn Bluetooth on, then try again.", null);
            }

            BluetoothLEDevice device;
            try
            {
                // Windows returns null for an address it can't resolve. Cancellation here also
                // surfaces as DeviceUnreachable.
                device = await BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothAddress).AsTask(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new GoProBleException(GoProBleError.DeviceUnreachable, "Couldn't reach that camera over Bluetooth. Move closer and try again.", ex);
            }

            if (device == null)
            {
                throw new GoProBleException(GoProBleError.DeviceUnreachable, "Couldn't reach that camera over Bluetooth. Move closer and try again.", null);
            }

            // Stored before pairing so that the catch below disposes the device through
            // CleanupConnection on any later failure.
            _device = device;

            try
            {
                await PairIfNeededAsync(device, ct).ConfigureAwait(false);

                // Subscribed only after pairing, so a drop during pairing is not reported as
                // ConnectionLost. CleanupConnection removes this handler.
                device.ConnectionStatusChanged += OnConnectionStatusChanged;

                // Uncached, so the service list comes from the camera itself and not from what
                // Windows remembered on an earlier connection.
                var servicesResult = await device.GetGattServicesAsync(BluetoothCacheMode.Uncached).AsTask(ct).ConfigureAwait(false);
                if (servicesResult.Status != GattCommunicationStatus.Success)
                {
                    throw new GoProBleException(GoProBleError.ServiceNotFound, $"Found the camera but couldn't list its services ({servicesResult.Status}). Move closer and try again.", null);
                }

                var service = servicesResult.Services.FirstOrDefault(s => s.Uuid == GoProBleUuids.ControlAndQueryService);
                if (service == null)
                {
                    throw new GoProBleException(GoProBleError.ServiceNotFound, "Found the camera but couldn't open its GoPro control service. Make sure the GoPro Quik app (or anything else) isn't already connected to the camera, then try again.", null);
                }

                _service = service;

                var charsResult = await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached).AsTask(ct).ConfigureAwait(false);
                if (charsResult.Status != GattCommunicationStatus.Success)
                {
                    throw new GoProBleException(GoProBleError.CharacteristicNotFound, $"Found the camera's control service but couldn't list its channels ({charsResult.Status}). Try again.", null);
                }

                _chCommand = RequireCharacteristic(charsResult, GoProBleUuids.Command, "command");
                _chCommandResponse = RequireCharacteristic(charsResult, GoProBleUuids.CommandResponse, "command-response");
                _chSettings = RequireCharacteristic(charsResult, GoProBleUuids.Settings, "settings");
                _chSettingsResponse = RequireCharacteristic(charsResult, GoProBleUuids.SettingsResponse, "settings-response");
                _chQuery = RequireCharacteristic(charsResult, GoProBleUuids.Query, "query");
                _chQueryResponse = RequireCharacteristic(charsResult, GoProBleUuids.QueryResponse, "query-response");

                // Notifications and their accumulators must be in place before the handshake write
                // below. Otherwise its answer would arrive with nowhere to go.
                await EnableNotificationsAsync(_chCommandResponse, ct).ConfigureAwait(false);
                await EnableNotificationsAsync(_chSettingsResponse, ct).ConfigureAwait(false);
                await EnableNotificationsAsync(_chQueryResponse, ct).ConfigureAwait(false);

                // The handshake the camera expects before it'll accept real commands.
                await WriteAndWaitResponseAsync(_chCommand, GoProBleUuids.CommandResponse, GoProBleProtocol.BuildPairingComplete("DordaRia"), m => m.Length >= 2 && m[0] == GoProBleProtocol.FeatureWirelessManagement, ct).ConfigureAwait(false);

                ConnectedDeviceName = string.IsNullOrWhiteSpace(deviceName) ? device.Name : deviceName;
                // Set only after the handshake succeeds. Until then the public commands throw
                // NotConnected, while the handshake itself calls WriteAndWaitResponseAsync
                // directly.
                IsConnected = true;

                // The first ping fires 60 seconds after connecting and then every 60 seconds, on
                // thread-pool threads.
                _keepAliveTimer = new Timer(OnKeepAliveTick, null, KeepAliveInterval, KeepAliveInterval);

                Notice?.Invoke(this, "Connected. Keeping the camera awake while this section is open.");
            }
            catch
            {
                // Any failure, cancellation included, releases whatever was opened so far, and the
                // original exception is rethrown.
                CleanupConnection();
                throw;
            }
        }

        private async Task PairIfNeededAsync(BluetoothLEDevice device, CancellationToken ct)
        {
            var pairing = device.DeviceInformation.Pairing;
            // When Windows can't pair the device itself, the connect carries on unpaired. Later
            // GATT steps then decide whether it works.
            if (pairing.IsPaired || !pairing.CanPair)
            {
                // Already paired, or Windows can't pair it itself — carry on with the connect.
                return;
            }

            Notice?.Invoke(this, "First-time pairing: approve the request on your Max 2's screen…");

            DevicePairingResult result;
            try
            {
                // Cancellation or any OS error during pairing is reported as PairingFailed.
                result = await pairing.PairAsync().AsTask(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new GoProBleException(GoProBleError.PairingFailed, "Pairing didn't finish. On your Max 2, approve the pairing request on the camera screen, then tap Connect again.", ex);
            }

            if (result.Status != DevicePairingResultStatus.Paired)
            {
                throw new GoProBleException(GoProBleError.PairingFailed, $"Pairing didn't complete ({result.Status}). On your Max 2, approve the pairing request on the camera screen, then tap Connect again.", null);
            }
        }

        /// <summary>
        /// The label in `what` goes into the message so the user sees which channel is missing.
        /// </summary>
        private static GattCharacteristic RequireCharacteristic(GattCharacteristicsResult result, Guid uuid, string what)
        {
            var c = result.Characteristics.FirstOrDefault(x => x.Uuid == uuid);
            if (c == null)
            {
                throw new GoProBleException(GoProBleError.CharacteristicNotFound, $"The camera didn't expose its {what} channel. Update the camera's firmware and try again.", null);
            }

            return c;
        }

        private async Task EnableNotificationsAsync(GattCharacteristic characteristic, CancellationToken ct)
        {
            // Checked first so that a characteristic without Notify gets the same plain message as
            // a failed descriptor write.
            if ((characteristic.CharacteristicProperties & GattCharacteristicProperties.Notify) == 0)
            {
                throw new GoProBleException(GoProBleError.NotificationsFailed, "The camera wouldn't enable status notifications. Try disconnecting and connecting again.", null);
            }

            try
            {
                var status = await characteristic
                    .WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify)
                    .AsTask(ct)
                    .ConfigureAwait(false);

                if (status != GattCommunicationStatus.Success)
                {
                    throw new GoProBleException(GoProBleError.NotificationsFailed, $"The camera wouldn't enable status notifications ({status}). Try disconnecting and connecting again.", null);
                }
            }
            catch (GoProBleException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new GoProBleException(GoProBleError.NotificationsFailed, "The camera wouldn't enable status notifications. Try disconnecting and connecting again.", ex);
            }

            lock (_accumulators)
            {
                // A fresh accumulator per connection, so no half-built message carries over from
                // an earlier link.
                _accumulators[characteristic.Uuid] = new GoProBleProtocol.BleMessageAccumulator();
            }

            characteristic.ValueChanged += OnCharacteristicValueChanged;
        }

        // ------------------------------------------------------------------
        // Disconnect
        // ------------------------------------------------------------------

        /// <summary>Drops the connection on purpose (a Disconnect button, or this section closing). Doesn't raise <see cref="ConnectionLost"/> — that's reserved for unexpected drops.</summary>
        public void Disconnect()
        {
            // Raised for the whole cleanup so that a status-change event caused by our own
            // teardown doesn't fire ConnectionLost, and so keep-alive ticks bail out.
            _disconnecting = true;
            try
            {
                CleanupConnection();
            }
            finally
            {
                _disconnecting = false;
                // Cleared in finally, so IsConnected reads false even if cleanup throws.
                IsConnected = false;
            }
        }

        private void CleanupConnection()
        {
            try
            {
                // The timer is stopped before it is disposed so no new tick starts. A tick already
                // mid-round-trip has its pending request failed below.
                _keepAliveTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            }
            catch
            {
                // Timer already disposed — fine.
            }

            _keepAliveTimer?.Dispose();
            _keepAliveTimer = null;

            if (_device != null)
            {
                try { _device.ConnectionStatusChanged -= OnConnectionStatusChanged; } catch { }
            }

            // Unsubscribed before the handles are nulled, so late notifications stop reaching the
            // reassembly code.
            foreach (var c in new[] { _chCommandResponse, _chSettingsResponse, _chQueryResponse })
            {
                if (c != null)
                {
                    try { c.ValueChanged -= OnCharacteristicValueChanged; } catch { }
                }
            }

            lock (_accumulators)
            {
                _accumulators.Clear();
            }

            lock (_pending)
            {
                foreach (var p in _pending.Values)
                {
                    // Waiters fail at once with NotConnected instead of sitting out the full
                    // response timeout.
                    p.Completion.TrySetException(new GoProBleException(GoProBleError.NotConnected, "Not connected to a camera.", null));
                }
                _pending.Clear();
            }

            // With these nulled, every command path reports NotConnected until the next successful
            // connect.
            _chCommand = _chCommandResponse = _chSettings = _chSettingsResponse = _chQuery = _chQueryResponse = null;

            // The service is released before the device that owns it.
            try { _service?.Dispose(); } catch { }
            _service = null;

            try { _device?.Dispose(); } catch { }
            _device = null;

            ConnectedDeviceName = null;
        }

        private void OnConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            // Ignored during a deliberate disconnect or after Dispose, so ConnectionLost only ever
            // means an unexpected drop.
            if (_disconnecting || _disposed)
            {
                return;
            }

            if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            {
                // Only the flag changes here. The GATT objects are released only by Disconnect,
                // Dispose or the next ConnectAsync.
                IsConnected = false;
                try { ConnectionLost?.Invoke(this, EventArgs.Empty); } catch { /* never let a subscriber's throw unwind the BLE callback */ }
            }
        }

        // ------------------------------------------------------------------
        // Commands
        // ------------------------------------------------------------------

        /// <summary>Starts video recording on the already-configured mode/preset.</summary>
        public Task StartRecordingAsync(CancellationToken ct = default) =>
            SendCommandExpectSuccessAsync(GoProBleProtocol.BuildSetShutter(true), "start recording", ct);

        /// <summary>Stops video recording. Completes once the camera acknowledges the command.</summary>
        public Task StopRecordingAsync(CancellationToken ct = default) =>
            SendCommandExpectSuccessAsync(GoProBleProtocol.BuildSetShutter(false), "stop recording", ct);

        /// <summary>
        /// Point-and-shoot — switches the camera to its Photo preset group (via
        /// <see cref="SetPresetAsync"/>), waits for the camera to acknowledge that, then
        /// triggers the shutter.
        /// </summary>
        public async Task TakePhotoAsync(CancellationToken ct = default)
        {
            // If the preset switch fails, its exception propagates and the shutter is never
            // pressed.
            await SetPresetAsync(GoProPresetGroup.Photo, ct).ConfigureAwait(false);
            await SendCommandExpectSuccessAsync(GoProBleProtocol.BuildSetShutter(true), "take a photo", ct).ConfigureAwait(false);
        }

        /// <summary>Switches the camera to one of the presets in <see cref="GoProPresetGroup"/>.</summary>
        public Task SetPresetAsync(GoProPresetGroup preset, CancellationToken ct = default) =>
            SendCommandExpectSuccessAsync(GoProBleProtocol.BuildLoadPresetGroup(preset), $"switch to the {preset} preset", ct);

        /// <summary>
        /// Drops a HiLight marker. Throws if the camera rejects the command, so the caller can
        /// surface a clear message.
        /// </summary>
        public Task SendHighlightAsync(CancellationToken ct = default) =>
            SendCommandExpectSuccessAsync(GoProBleProtocol.BuildTagHilight(), "tag a hilight", ct);

        /// <summary>Reads the camera's current state. Throws on a dropped connection or a rejected/unanswered query.</summary>
        public async Task<CameraStatusSnapshot> PollStatusAsync(CancellationToken ct = default)
        {
            ThrowIfDisposed();

            var chQuery = _chQuery;
            if (!IsConnected || chQuery == null)
            {
                throw new GoProBleException(GoProBleError.NotConnected, "Not connected to a camera.", null);
            }

            // Five status ids are asked for in one query. The answer is picked out by its first
            // byte being QueryGetStatusValue.
            var rawResponse = await WriteAndWaitResponseAsync(chQuery, GoProBleUuids.QueryResponse, GoProBleProtocol.BuildStatusQuery(new byte[] { GoProBleProtocol.StatusEncoding, GoProBleProtocol.StatusBatteryPercent, GoProBleProtocol.StatusSdCardRemaining, GoProBleProtocol.StatusRemainingVideoTime, GoProBleProtocol.StatusFlatMode }), m => m.Length >= 2 && m[0] == GoProBleProtocol.QueryGetStatusValue, ct).ConfigureAwait(false);

            if (!GoProBleProtocol.TryParseQueryResponse(rawResponse, out _, out var status, out var parameters) || status != GoProCommandStatus.Success)
            {
                throw new GoProBleException(GoProBleError.CommandRejected, "The camera couldn't report its status. Try again.", null);
            }

            return GoProBleProtocol.ToCameraStatus(parameters);
        }

        // ------------------------------------------------------------------
        // Low-level send path
        // ------------------------------------------------------------------

        private async Task SendCommandExpectSuccessAsync(byte[] message, string action, CancellationToken ct)
        {
            ThrowIfDisposed();

            var chCommand = _chCommand;
            if (!IsConnected || chCommand == null)
            {
                throw new GoProBleException(GoProBleError.NotConnected, "Not connected to a camera.", null);
            }

            // An answer counts when its first byte equals the first byte of the unpacketized
            // request. An empty message would make this predicate throw inside the notification
            // handler, which swallows the error, so the caller would see a timeout.
            var raw = await WriteAndWaitResponseAsync(
                chCommand,
                GoProBleUuids.CommandResponse,
                message,
                m => m.Length >= 2 && m[0] == message[0],
                ct).ConfigureAwait(false);

            // Two different failures: an answer that can't be parsed versus one that parses but
            // reports an error.
            if (!GoProBleProtocol.TryParseCommandResponse(raw, out _, out var status, out _))
            {
                throw new GoProBleException(GoProBleError.CommandRejected, $"The camera gave an unreadable answer when trying to {action}. Try again.", null);
            }

            if (status != GoProCommandStatus.Success)
            {
                // InvalidParameter gets the "busy, wait a moment" wording; every other non-success
                // status gets a generic error.
                string why = status == GoProCommandStatus.InvalidParameter
                    ? $"The camera rejected the request to {action}. It may be busy — wait a moment and try again."
                    : $"The camera reported an error while trying to {action}. Try again.";
                throw new GoProBleException(GoProBleError.CommandRejected, why, null);
            }
        }

        /// <summary>
        /// async void, because a timer callback can't be awaited. Every exception must be caught
        /// inside, or it would escape onto the thread pool and end the process.
        /// </summary>
        private async void OnKeepAliveTick(object _)
        {
            // Checked before the semaphore is touched, so ticks after a disconnect or Dispose do
            // nothing.
            if (_disposed || _disconnecting || !IsConnected)
            {
                return;
            }

            try
            {
                await SendKeepAliveAsync().ConfigureAwait(false);
            }
            catch
            {
                // A missed keep-alive is not fatal on its own — the next tick will try again,
                // and only a genuine GATT disconnect should tear the connection down.
            }
        }

        private async Task SendKeepAliveAsync(CancellationToken ct = default)
        {
            ThrowIfDisposed();

            var chSettings = _chSettings;
            if (!IsConnected || chSettings == null)
            {
                throw new GoProBleException(GoProBleError.NotConnected, "Not connected to a camera.", null);
            }

            // The keep-alive goes over the settings channel, and its answer is picked out by a
            // first byte of SettingLed.
            var raw = await WriteAndWaitResponseAsync(
                chSettings,
                GoProBleUuids.SettingsResponse,
                GoProBleProtocol.BuildKeepAlive(),
                m => m.Length >= 2 && m[0] == GoProBleProtocol.SettingLed,
                ct).ConfigureAwait(false);

            if (!GoProBleProtocol.TryParseCommandResponse(raw, out _, out var status, out _) || status != GoProCommandStatus.Success)
            {
                throw new GoProBleException(GoProBleError.CommandRejected, "The camera didn't answer the keep-alive ping.", null);
            }
        }

        /// <summary>
        /// Splits <paramref name="message"/> into BLE packets, writes them in order, then waits
        /// for a notification on <paramref name="responseCharacteristicUuid"/> that
        /// <paramref name="responseMatches"/> picks out (needed because the response
        /// characteristic doesn't echo the original request id — see the note above
        /// <see cref="PendingRequest"/>) and returns its reassembled bytes.
        /// <see cref="SemaphoreSlim"/> keeps overlapping callers (e.g. a keep-alive tick
        /// firing while a status poll is still mid-round-trip) from interleaving.
        /// </summary>
        private async Task<byte[]> WriteAndWaitResponseAsync(
            GattCharacteristic writeCharacteristic,
            Guid responseCharacteristicUuid,
            byte[] message,
            Func<byte[], bool> responseMatches,
            CancellationToken ct)
        {
            // The semaphore holds across both the writes and the wait for the answer, so at most
            // one round-trip runs at a time. That covers the connect handshake, commands, status
            // polls and keep-alive ticks. Cancelling while queued here throws
            // OperationCanceledException, not GoProBleException.
            await _io.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var tcs = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
                var pending = new PendingRequest(responseMatches, tcs);
                // Registered before any packet is written, so an answer that arrives while the
                // last write is still completing is still caught. There is one slot per response
                // characteristic, and a new registration replaces an older one.
                lock (_pending) { _pending[responseCharacteristicUuid] = pending; }

                try
                {
                    // Packets go out in order, each awaited with WriteWithResponse before the next
                    // starts. The first failed packet aborts the rest, and nothing waits for an
                    // answer.
                    foreach (var packet in GoProBleProtocol.Packetize(message))
                    {
                        GattCommunicationStatus writeStatus;
                        try
                        {
                            using (var writer = new DataWriter())
                            {
                                writer.WriteBytes(packet);
                                writeStatus = await writeCharacteristic.WriteValueAsync(writer.DetachBuffer(), GattWriteOption.WriteWithResponse).AsTask(ct).ConfigureAwait(false);
                            }
                        }
                        catch (Exception ex) when (!(ex is GoProBleException))
                        {
                            throw new GoProBleException(GoProBleError.WriteFailed, "Couldn't send that to the camera. Move closer and try again.", ex);
                        }

                        if (writeStatus != GattCommunicationStatus.Success)
                        {
                            throw new GoProBleException(GoProBleError.WriteFailed, $"Couldn't send that to the camera ({writeStatus}). Move closer and try again.", null);
                        }
                    }

                    // The timeout clock starts only after every packet is written, so slow writes
                    // don't eat into the 10 seconds. It faults the task rather than cancelling it,
                    // so the caller sees ResponseTimeout. The wait itself doesn't observe ct. It
                    // ends on a matching answer, on the timeout, or when CleanupConnection fails
                    // it with NotConnected.
                    using (var timeoutCts = new CancellationTokenSource(ResponseTimeout))
                    using (var registration = timeoutCts.Token.Register(() => tcs.TrySetException(new GoProBleException(GoProBleError.ResponseTimeout, "The camera didn't answer in time. Move closer and try again.", null))))
                    {
                        try
                        {
                            // A NotConnected fault set by CleanupConnection is a
                            // GoProBleException, so it is rethrown unchanged by the next catch.
                            return await tcs.Task.ConfigureAwait(false);
                        }
                        catch (GoProBleException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            throw new GoProBleException(GoProBleError.ResponseTimeout, "The camera didn't answer in time. Move closer and try again.", ex);
                        }
                    }
                }
                finally
                {
                    lock (_pending)
                    {
                        // Removes only the entry this call added. If the dictionary was cleared by
                        // CleanupConnection and filled again by a later request, that newer entry
                        // stays.
                        if (_pending.TryGetValue(responseCharacteristicUuid, out var current) && ReferenceEquals(current, pending))
                        {
                            _pending.Remove(responseCharacteristicUuid);
                        }
                    }
                }
            }
            finally
            {
                _io.Release();
            }
        }

        // ------------------------------------------------------------------
        // Notification reassembly
        // ------------------------------------------------------------------

        private void OnCharacteristicValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            try
            {
                int length = (int)args.CharacteristicValue.Length;
                // Empty notifications carry nothing to reassemble.
                if (length <= 0)
                {
                    return;
                }

                var bytes = new byte[length];
                using (var reader = DataReader.FromBuffer(args.CharacteristicValue))
                {
                    reader.ReadBytes(bytes);

                    GoProBleProtocol.BleMessageAccumulator accumulator;
                    lock (_accumulators)
                    {
                        // No accumulator means notifications were never enabled here, or cleanup
                        // already cleared them. The packet is dropped.
                        if (!_accumulators.TryGetValue(sender.Uuid, out accumulator))
                        {
                            return;
                        }
                    }

                    // Nothing is handed on until Feed returns true for a complete message.
                    if (!accumulator.Feed(bytes))
                    {
                        return;
                    }

                    // The message is taken before Reset so the next packet on this characteristic
                    // starts a fresh message.
                    var message = accumulator.Message;
                    accumulator.Reset();

                    PendingRequest pending;
                    lock (_pending) { _pending.TryGetValue(sender.Uuid, out pending); }

                    // A complete message that no pending request claims is dropped, not queued.
                    // Unsolicited traffic and late answers are lost.
                    if (pending != null && pending.Matches(message))
                    {
                        // TrySetResult, because the timeout or CleanupConnection may already have
                        // completed this task. In that case the answer is ignored.
                        pending.Completion.TrySetResult(message);
                    }
                }
            }
            catch
            {
                // Never let a malformed/short notification payload unwind the BLE stack's
                // thread — just drop it.
            }
        }

        // ------------------------------------------------------------------
        // Disposal
        // ------------------------------------------------------------------

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(GoProBleController));
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Set before Disconnect so that status-change callbacks and keep-alive ticks raised
            // during teardown bail out, and any later public call throws ObjectDisposedException.
            _disposed = true;

            try
            {
                Disconnect();
            }
            catch
            {
                // Disconnect itself already swallows per-object cleanup errors; this is a
                // belt-and-suspenders guard so shutdown/dispose can never throw.
            }

            // Disposed last, once nothing in this method can still wait on it.
            _io.Dispose();
        }
    }
}
