// Stands in for Windows' Bluetooth LE API (WinRT: Windows.Devices.Bluetooth, .Advertisement, .GenericAttributeProfile
// and the pairing part of Windows.Devices.Enumeration), only what GoProBleController calls. The radio and the one
// camera in range are simulated (SimulatedGoPro.cs); DORDARIA_BLE_SIM turns the radio on, unset there is none.
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus { Disconnected = 0, Connected = 1 }

    public enum BluetoothCacheMode { Cached = 0, Uncached = 1 }

    public sealed class BluetoothAdapter
    {
        private BluetoothAdapter() { }

        // Like a PC without Bluetooth, there is no default adapter unless the simulated radio is on.
        public static IAsyncOperation<BluetoothAdapter?> GetDefaultAsync() =>
            AsyncOperation.Run(5, () => SimulatedGoPro.RadioOn ? new BluetoothAdapter() : null);
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        internal readonly SimulatedGoPro Camera;
        internal GattDeviceService? Service;

        internal BluetoothLEDevice(SimulatedGoPro camera)
        {
            Camera = camera;
            DeviceInformation = new DeviceInformation(new DeviceInformationPairing(camera));
        }

        public string Name => Camera.Name;
        public DeviceInformation DeviceInformation { get; }
        public BluetoothConnectionStatus ConnectionStatus { get; private set; }
        public event TypedEventHandler<BluetoothLEDevice, object>? ConnectionStatusChanged;

        // Resolves only the simulated camera's address, and only while the radio is on.
        public static IAsyncOperation<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong bluetoothAddress) =>
            AsyncOperation.Run(50, () => SimulatedGoPro.RadioOn && bluetoothAddress == SimulatedGoPro.Instance.Address
                ? new BluetoothLEDevice(SimulatedGoPro.Instance) : null);

        // Listing the services opens the link, as on Windows.
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode) =>
            AsyncOperation.Run(150, () =>
            {
                // The cacheMode argument is ignored here and in GetCharacteristicsAsync, whereas
                // WinRT's Uncached mode queries the device instead of its cache.
                if (!SimulatedGoPro.RadioOn)
                    return new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, new GattDeviceService[0]);
                Service = new GattDeviceService(this, SimulatedGoPro.ControlAndQueryService);
                SetStatus(BluetoothConnectionStatus.Connected);
                Camera.Attach(this);
                return new GattDeviceServicesResult(GattCommunicationStatus.Success, new[] { Service });
            });

        internal void SetStatus(BluetoothConnectionStatus status)
        {
            if (ConnectionStatus == status) return;
            ConnectionStatus = status;
            ConnectionStatusChanged?.Invoke(this, null!);
        }

        public void Dispose()
        {
            ConnectionStatusChanged = null;
            ConnectionStatus = BluetoothConnectionStatus.Disconnected;
            Camera.Detach(this);
        }
    }
}

namespace Windows.Devices.Enumeration
{
    /// <summary>
    /// Paired is the only status here, and this stub never fails, whereas WinRT's
    /// DevicePairingResultStatus has many failure values that PairAsync can return.
    /// </summary>
    public enum DevicePairingResultStatus { Paired = 0 }

    public sealed class DevicePairingResult(DevicePairingResultStatus status)
    {
        public DevicePairingResultStatus Status => status;
    }

    public sealed class DeviceInformationPairing
    {
        private readonly Bluetooth.SimulatedGoPro _camera;

        internal DeviceInformationPairing(Bluetooth.SimulatedGoPro camera) => _camera = camera;

        public bool IsPaired => _camera.Paired;
        /// <summary>
        /// CanPair is fixed at true in this stub, whereas WinRT reports whether the device can
        /// actually be paired.
        /// </summary>
        public bool CanPair => true;

        // The camera bonds once its owner approves the prompt on its screen (a moment later).
        public IAsyncOperation<DevicePairingResult> PairAsync() => AsyncOperation.Run(1200, () =>
        {
            _camera.Paired = true;
            return new DevicePairingResult(DevicePairingResultStatus.Paired);
        });
    }

    public sealed class DeviceInformation
    {
        internal DeviceInformation(DeviceInformationPairing pairing) => Pairing = pairing;

        public DeviceInformationPairing Pairing { get; }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode { Passive = 0, Active = 1 }

    public sealed class BluetoothLEAdvertisement
    {
        public string LocalName { get; internal set; } = "";
        public IList<Guid> ServiceUuids { get; } = new List<Guid>();
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; internal set; }
        public BluetoothLEAdvertisement Advertisement { get; } = new BluetoothLEAdvertisement();
        public short RawSignalStrengthInDBm { get; internal set; }
    }

    /// <summary>
    /// These args carry no Error, whereas WinRT's stopped args report why the watcher stopped, such
    /// as a radio that is not available.
    /// </summary>
    public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs { }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        private CancellationTokenSource? _running;

        public BluetoothLEScanningMode ScanningMode { get; set; }
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs>? Stopped;

        // Hears what is in range about once a second, as devices advertise, until stopped.
        public void Start()
        {
            if (!SimulatedGoPro.RadioOn)
            {
                Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs());
                return;
            }
            var running = _running = new CancellationTokenSource();
            Task.Run(async () =>
            {
                while (!running.IsCancellationRequested)
                {
                    foreach (var args in SimulatedGoPro.Advertisements(ScanningMode == BluetoothLEScanningMode.Active))
                        Received?.Invoke(this, args);
                    await Task.Delay(1000).ConfigureAwait(false);
                }
            });
        }

        public void Stop()
        {
            _running?.Cancel();
            Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs());
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success = 0, Unreachable = 1, ProtocolError = 2 }

    [Flags]
    public enum GattCharacteristicProperties : uint { None = 0, WriteWithoutResponse = 0x04, Write = 0x08, Notify = 0x10 }

    public enum GattClientCharacteristicConfigurationDescriptorValue { None = 0, Notify = 1 }

    public enum GattWriteOption { WriteWithResponse = 0, WriteWithoutResponse = 1 }

    public sealed class GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
    {
        public GattCommunicationStatus Status => status;
        public IReadOnlyList<GattDeviceService> Services => services;
    }

    public sealed class GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
    {
        public GattCommunicationStatus Status => status;
        public IReadOnlyList<GattCharacteristic> Characteristics => characteristics;
    }

    public sealed class GattDeviceService : IDisposable
    {
        internal readonly BluetoothLEDevice Device;
        internal readonly IReadOnlyList<GattCharacteristic> Characteristics;

        internal GattDeviceService(BluetoothLEDevice device, Guid uuid)
        {
            Device = device;
            Uuid = uuid;
            Characteristics = SimulatedGoPro.Characteristics.Select(c => new GattCharacteristic(this, c.Uuid, c.Properties)).ToList();
        }

        public Guid Uuid { get; }

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode) =>
            AsyncOperation.Run(30, () => new GattCharacteristicsResult(
                Device.ConnectionStatus == BluetoothConnectionStatus.Connected ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable,
                Characteristics));

        /// <summary>
        /// Disposing does nothing in this stub, whereas WinRT's Dispose releases the service
        /// object.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class GattValueChangedEventArgs(IBuffer characteristicValue)
    {
        public IBuffer CharacteristicValue => characteristicValue;
    }

    public sealed class GattCharacteristic
    {
        private readonly GattDeviceService _service;
        internal bool Notifying;

        internal GattCharacteristic(GattDeviceService service, Guid uuid, GattCharacteristicProperties properties)
        {
            _service = service;
            Uuid = uuid;
            CharacteristicProperties = properties;
        }

        public Guid Uuid { get; }
        public GattCharacteristicProperties CharacteristicProperties { get; }
        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged;

        private bool Linked => _service.Device.ConnectionStatus == BluetoothConnectionStatus.Connected;

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue) =>
            AsyncOperation.Run(20, () =>
            {
                if (!Linked) return GattCommunicationStatus.Unreachable;
                if ((CharacteristicProperties & GattCharacteristicProperties.Notify) == 0) return GattCommunicationStatus.ProtocolError;
                Notifying = clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify;
                return GattCommunicationStatus.Success;
            });

        // The camera takes the packet; its answer, if any, comes later as notifications on the response characteristic.
        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption) =>
            AsyncOperation.Run(10, () =>
            {
                if (!Linked) return GattCommunicationStatus.Unreachable;
                // The writeOption argument is ignored, so a write always goes as it would with a
                // response, whereas WinRT honours WriteWithoutResponse.
                if ((CharacteristicProperties & GattCharacteristicProperties.Write) == 0) return GattCommunicationStatus.ProtocolError;
                _service.Device.Camera.Receive(_service.Device, Uuid, ((ByteBuffer)value).Bytes);
                return GattCommunicationStatus.Success;
            });

        internal void Notify(byte[] packet)
        {
            if (Notifying && Linked)
                ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new ByteBuffer(packet)));
        }
    }
}
