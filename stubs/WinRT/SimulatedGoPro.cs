// Stands in for a GoPro camera in Bluetooth range (part of the WinRT Bluetooth LE stand-in). It advertises, takes Open
// GoPro messages on its command/settings/query characteristics, answers on the response characteristic after each in
// packets of at most 20 bytes, and keeps state from what it is told: recording, preset group, battery, SD space.
// DORDARIA_BLE_SIM: unset or 0 = this PC has no Bluetooth radio; 1 = radio on, camera in range; add ",drop:N" for a
// link that drops N seconds after each connection, ",mute" for a camera that never answers.
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Windows.Devices.Bluetooth
{
    internal sealed class SimulatedGoPro
    {
        public static readonly Guid ControlAndQueryService = Guid.Parse("0000fea6-0000-1000-8000-00805f9b34fb");
        private static Guid Gp(int n) => Guid.Parse($"b5f900{n:x2}-aa8d-11e3-9046-0002a5d5c51b");

        // 72 command, 74 settings, 76 query take writes; 73, 75, 77 carry their answers.
        public static readonly (Guid Uuid, GattCharacteristicProperties Properties)[] Characteristics =
            new[] { 0x72, 0x73, 0x74, 0x75, 0x76, 0x77 }.Select(n => (Gp(n), n % 2 == 0
                ? GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse
                : GattCharacteristicProperties.Notify)).ToArray();

        public static readonly SimulatedGoPro Instance = new SimulatedGoPro();
        private static readonly Random Jitter = new Random();
        private static string[] Setting => (Environment.GetEnvironmentVariable("DORDARIA_BLE_SIM") ?? "").Split(',');
        public static bool RadioOn => Setting[0] is not ("" or "0");

        private const double VideoKbPerSecond = 100_000_000 / 8 / 1024.0;   // 100 Mbit/s
        private const double PhotoKb = 9 * 1024;

        public readonly ulong Address = 0xD4_D9_19_3A_48_21;
        public readonly string Name = "GoPro 4821";
        public bool Paired;

        private readonly object _gate = new object();
        private readonly Dictionary<Guid, (int Length, List<byte> Bytes)> _incoming = new Dictionary<Guid, (int, List<byte>)>();
        private BluetoothLEDevice? _link;
        private bool _recording;
        private ushort _group = 1000;
        private double _battery = 87, _sdFreeKb = 41.7 * 1024 * 1024;
        private DateTime _clock = DateTime.UtcNow;

        // What a scan hears: this camera (its name only comes with an active scan's response) and a speaker nearby.
        public static IEnumerable<BluetoothLEAdvertisementReceivedEventArgs> Advertisements(bool active)
        {
            var camera = new BluetoothLEAdvertisementReceivedEventArgs { BluetoothAddress = Instance.Address, RawSignalStrengthInDBm = (short)(-56 - Jitter.Next(6)) };
            camera.Advertisement.ServiceUuids.Add(ControlAndQueryService);
            var speaker = new BluetoothLEAdvertisementReceivedEventArgs { BluetoothAddress = 0x0C_A6_94_5E_10_07, RawSignalStrengthInDBm = (short)(-72 - Jitter.Next(6)) };
            if (active)
            {
                camera.Advertisement.LocalName = Instance.Name;
                speaker.Advertisement.LocalName = "JBL Flip 5";
            }
            return new[] { camera, speaker };
        }

        public void Attach(BluetoothLEDevice device)
        {
            lock (_gate)
            {
                _link = device;
                _incoming.Clear();
            }
            var drop = Setting.Where(w => w.StartsWith("drop:")).Select(w => int.Parse(w.Substring(5))).FirstOrDefault();
            if (drop > 0)
                Task.Delay(drop * 1000).ContinueWith(_ =>
                {
                    lock (_gate) { if (_link != device) return; _link = null; }
                    device.SetStatus(BluetoothConnectionStatus.Disconnected);
                });
        }

        public void Detach(BluetoothLEDevice device)
        {
            lock (_gate) { if (_link == device) _link = null; }
        }

        public void Receive(BluetoothLEDevice device, Guid characteristic, byte[] packet)
        {
            byte[] answer;
            lock (_gate)
            {
                if (_link != device) return;
                var message = Reassemble(characteristic, packet);
                if (message == null || message.Length == 0 || Setting.Contains("mute")) return;
                answer = Answer(characteristic, message);
            }
            var response = characteristic == Gp(0x72) ? Gp(0x73) : characteristic == Gp(0x74) ? Gp(0x75) : Gp(0x77);
            var notifier = device.Service!.Characteristics.First(c => c.Uuid == response);
            Task.Run(() => { foreach (var p in Packets(answer)) notifier.Notify(p); });
        }

        // Start packets carry a general (5-bit), extended 13-bit or 16-bit length; continuations add to the last start.
        private byte[]? Reassemble(Guid characteristic, byte[] p)
        {
            if (p.Length == 0) return null;
            if ((p[0] & 0x80) == 0)
            {
                int kind = (p[0] >> 5) & 3, at = kind + 1;
                if (kind == 3 || p.Length < at) return null;
                int length = kind == 0 ? p[0] & 0x1F : kind == 1 ? ((p[0] & 0x1F) << 8) | p[1] : (p[1] << 8) | p[2];
                _incoming[characteristic] = (length, new List<byte>(p.Skip(at)));
            }
            else if (_incoming.TryGetValue(characteristic, out var partial)) partial.Bytes.AddRange(p.Skip(1));
            else return null;

            var (total, bytes) = _incoming[characteristic];
            if (bytes.Count < total) return null;
            _incoming.Remove(characteristic);
            return bytes.ToArray();
        }

        private static IEnumerable<byte[]> Packets(byte[] m)
        {
            var head = m.Length < 32 ? new[] { (byte)m.Length } : new[] { (byte)(0x20 | (m.Length >> 8)), (byte)m.Length };
            var at = 20 - head.Length;
            yield return head.Concat(m.Take(at)).ToArray();
            for (var n = 0; at < m.Length; n++, at += 19)
                yield return new[] { (byte)(0x80 | (n & 0x0F)) }.Concat(m.Skip(at).Take(19)).ToArray();
        }

        // Result bytes: 0 success, 1 error, 2 invalid parameter (also what a busy camera says).
        private byte[] Answer(Guid characteristic, byte[] m)
        {
            Advance();
            if (characteristic == Gp(0x74))
                return new[] { m[0], (byte)(m[0] == 0x5B && m.Length == 3 && m[1] == 1 ? 0 : 2) };   // LED: the keep-alive
            if (characteristic == Gp(0x76))
                return m[0] == 0x13 ? Status(m.Skip(1)) : new[] { m[0], (byte)2 };
            switch (m[0])
            {
                case 0x03 when m.Length >= 6 && m[1] == 0x01:
                    // Set pairing state (protobuf: 08 state, 12 len phone-name); answered 03 81 + ResponseGeneric.
                    var ok = m[2] == 0x08 && m[3] == 0 && m[4] == 0x12 && m[5] == m.Length - 6;
                    return new byte[] { 0x03, 0x81, 0x08, (byte)(ok ? 1 : 2) };
                case 0x01 when m.Length == 3 && m[1] == 1:
                    return new[] { m[0], Shutter(m[2] == 1) };
                case 0x18:
                    return new[] { m[0], (byte)(_recording ? 0 : 1) };
                case 0x3E when m.Length == 4 && m[1] == 2:
                    return new[] { m[0], LoadGroup((ushort)((m[2] << 8) | m[3])) };
                default:
                    return new[] { m[0], (byte)2 };
            }
        }

        private byte Shutter(bool on)
        {
            if (!on) _recording = false;
            else if (_sdFreeKb < PhotoKb) return 1;
            else if (_group == 1001) _sdFreeKb -= PhotoKb;
            else _recording = true;
            return 0;
        }

        private byte LoadGroup(ushort group)
        {
            if (_recording || group < 1000 || group > 1002) return 2;
            _group = group;
            return 0;
        }

        // Time passes: recording fills the card and drains the battery faster than standing by.
        private void Advance()
        {
            var now = DateTime.UtcNow;
            var seconds = (now - _clock).TotalSeconds;
            _clock = now;
            if (_recording)
            {
                _sdFreeKb = Math.Max(0, _sdFreeKb - seconds * VideoKbPerSecond);
                _battery -= seconds / 40;
                if (_sdFreeKb == 0) _recording = false;
            }
            _battery = Math.Max(1, _battery - seconds / 900);
        }

        private byte[] Status(IEnumerable<byte> ids)
        {
            var m = new List<byte> { 0x13, 0 };
            foreach (var id in ids)
            {
                var value = id switch
                {
                    0x0A => new[] { (byte)(_recording ? 1 : 0) },
                    0x46 => new[] { (byte)_battery },
                    0x36 => BigEndian((long)_sdFreeKb, 8),
                    0x23 => BigEndian((long)(_sdFreeKb / VideoKbPerSecond), 4),
                    0x59 => new[] { (byte)(_group == 1001 ? 17 : _group == 1002 ? 13 : 12) },   // flat mode
                    _ => (byte[]?)null,
                };
                if (value == null) continue;
                m.Add(id);
                m.Add((byte)value.Length);
                m.AddRange(value);
            }
            return m.ToArray();
        }

        private static byte[] BigEndian(long value, int size) =>
            Enumerable.Range(0, size).Select(i => (byte)(value >> (8 * (size - 1 - i)))).ToArray();
    }
}
