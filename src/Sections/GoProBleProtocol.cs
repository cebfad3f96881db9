/*
 * Builds byte frames for camera commands, settings and status queries, splits them into packets of
 * at most 20 bytes, and rebuilds and decodes the fragmented responses into a typed status
 * snapshot. A builder makes a bare frame, and Packetize adds the 13-bit length header and numbered
 * continuation headers. Incoming packets go into a BleMessageAccumulator, which keeps its state
 * between Feed calls, so one instance must see one message's packets in order. Once IsComplete is
 * true, Message goes to TryParseCommandResponse or TryParseQueryResponse, and the parsed query
 * values feed ToCameraStatus. RunSelfTest runs this chain against fixed byte sequences.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DordaRia.Sections
{
    /// <summary>
    /// Filled only through object initialisers, as ToCameraStatus does, and not changed afterwards.
    /// </summary>
    public sealed class CameraStatusSnapshot
    {
        /// <summary>
        /// False both when the status byte is zero and when it was not reported, so those two cases
        /// look the same.
        /// </summary>
        public bool EncodingActive { get; init; }
        // -1 when the camera did not report the value, so "missing" is never
        // mistaken for real telemetry.
        public int BatteryPercent { get; init; } = -1;
        /// <summary>
        /// Read from an 8-byte big-endian value, and left at -1 if the value is absent or shorter
        /// than eight bytes.
        /// </summary>
        public long SdRemainingKilobytes { get; init; } = -1;
        /// <summary>
        /// Read from a 4-byte big-endian value, so 00 00 0E 10 gives 3600.
        /// </summary>
        public int RemainingVideoSeconds { get; init; } = -1;
        /// <summary>
        /// Unreported is 0 here, so unlike the numeric fields above it has no separate missing
        /// marker.
        /// </summary>
        public byte FlatMode { get; init; }
    }

    // GoPro GATT protocol codec. Messages are length-prefixed
    // command/setting/query frames; responses are fragmented across ATT
    // notifications and reassembled with BleMessageAccumulator.
    public static class GoProBleProtocol
    {
        /// <summary>
        /// These ids are the first byte of a command frame, and the Status ids below are both the
        /// bytes listed in a status query and the keys of the parsed value dictionary.
        /// </summary>
        public const byte CmdSetShutter = 0x01;
        public const byte CmdTagHilight = 0x18;
        public const byte CmdLoadPresetGroup = 0x3E;
        public const byte CmdLoadPreset = 0x40;
        public const byte SettingLed = 0x5B;
        public const byte LedKeepAliveValue = 66;
        public const byte QueryGetStatusValue = 0x13;
        public const byte StatusEncoding = 0x0A;
        public const byte StatusRemainingVideoTime = 0x23;
        public const byte StatusSdCardRemaining = 0x36;
        public const byte StatusBatteryPercent = 0x46;
        public const byte StatusFlatMode = 0x59;
        /// <summary>
        /// These fill the first two bytes and byte 3 of the frame that BuildPairingComplete makes.
        /// </summary>
        public const byte FeatureWirelessManagement = 0x03;
        public const byte ActionSetPairingState = 0x01;
        public const byte PairingFinishSuccess = 0x00;

        /// <summary>
        /// In a packet's first byte, bit 7 marks a continuation. Bits 5-6 pick the start-header
        /// kind, and the low five bits hold either a 5-bit length or the top of a 13-bit length.
        /// </summary>
        private const byte ContMask = 0x80;
        private const byte HdrMask = 0x60;
        private const byte GenLenMask = 0x1F;
        private const byte Ext13Byte0Mask = 0x1F;

        /// <summary>
        /// With no parameters the frame is the id byte alone; otherwise it is the id, the parameter
        /// count, then the parameters, so BuildSetShutter(true) gives 01 01 01.
        /// </summary>
        public static byte[] BuildCommand(byte id, byte[] parameters = null)
        {
            if (parameters == null || parameters.Length == 0)
            {
                return new[] { id };
            }

            var message = new byte[2 + parameters.Length];
            message[0] = id;
            message[1] = (byte)parameters.Length;
            Buffer.BlockCopy(parameters, 0, message, 2, parameters.Length);
            return message;
        }

        public static byte[] BuildSetShutter(bool on) => BuildCommand(CmdSetShutter, new[] { (byte)(on ? 1 : 0) });
        public static byte[] BuildTagHilight() => BuildCommand(CmdTagHilight);

        /// <summary>
        /// The group value goes out as two big-endian bytes, and the self-test expects Video to
        /// give 3E 02 03 E8.
        /// </summary>
        public static byte[] BuildLoadPresetGroup(GoProPresetGroup group)
        {
            var value = (ushort)group;
            return BuildCommand(CmdLoadPresetGroup, new[] { (byte)(value >> 8), (byte)(value & 0xFF) });
        }

        /// <summary>
        /// This encodes as 5B 01 42, where 0x42 is LedKeepAliveValue (66).
        /// </summary>
        public static byte[] BuildKeepAlive() => BuildCommand(SettingLed, new[] { LedKeepAliveValue });

        /// <summary>
        /// The frame has no length byte, so the query id is followed directly by the status ids:
        /// three ids make a 4-byte frame, and no ids give just 13.
        /// </summary>
        public static byte[] BuildStatusQuery(params byte[] statusIds)
        {
            var message = new byte[1 + statusIds.Length];
            message[0] = QueryGetStatusValue;
            Buffer.BlockCopy(statusIds, 0, message, 1, statusIds.Length);
            return message;
        }

        public static byte[] BuildPairingComplete(string phoneName)
        {
            var nameBytes = Encoding.UTF8.GetBytes(phoneName);
            // The cap counts UTF-8 bytes, not characters, so names with multi-byte characters
            // reach it sooner.
            if (nameBytes.Length > 127)
            {
                throw new ArgumentOutOfRangeException(nameof(phoneName), "Phone name is too long for the pairing message.");
            }

            // Six fixed bytes come before the name, and byte 5 holds the name's byte count.
            var message = new byte[6 + nameBytes.Length];
            message[0] = FeatureWirelessManagement;
            message[1] = ActionSetPairingState;
            message[2] = 0x08;
            message[3] = PairingFinishSuccess;
            message[4] = 0x12;
            message[5] = (byte)nameBytes.Length;
            Buffer.BlockCopy(nameBytes, 0, message, 6, nameBytes.Length);
            return message;
        }

        /// <summary>
        /// Because this is an iterator, the length check runs when enumeration starts, not when
        /// Packetize is called.
        /// </summary>
        public static IEnumerable<byte[]> Packetize(byte[] message)
        {
            if (message.Length > 0x1FFF)
            {
                throw new ArgumentOutOfRangeException(nameof(message), "Message exceeds the 13-bit packet length limit.");
            }

            var offset = 0;
            var first = true;
            byte counter = 0;

            // A do-while loop means an empty message still yields one start packet, 20 00, with no
            // payload.
            do
            {
                if (first)
                {
                    // The start packet has a 2-byte header and up to 18 payload bytes, so every
                    // packet stays within 20 bytes.
                    var payloadLength = Math.Min(18, message.Length - offset);
                    var packet = new byte[2 + payloadLength];
                    // 0x20 selects header kind 1; byte 0 holds the length's top five bits and byte
                    // 1 its low eight, so a 40-byte message gets 20 28.
                    packet[0] = (byte)(0x20 | ((message.Length >> 8) & Ext13Byte0Mask));
                    packet[1] = (byte)(message.Length & 0xFF);
                    Buffer.BlockCopy(message, offset, packet, 2, payloadLength);
                    offset += payloadLength;
                    first = false;
                    yield return packet;
                }
                else
                {
                    // Each continuation has one header byte and up to 19 payload bytes, so 40
                    // bytes split as 18, 19 and 3.
                    var payloadLength = Math.Min(19, message.Length - offset);
                    var packet = new byte[1 + payloadLength];
                    // Only the counter's low four bits are sent, so the seventeenth continuation
                    // reuses 80.
                    packet[0] = (byte)(ContMask | (counter & 0x0F));
                    Buffer.BlockCopy(message, offset, packet, 1, payloadLength);
                    offset += payloadLength;
                    counter++;
                    yield return packet;
                }
            } while (offset < message.Length);
        }

        /// <summary>
        /// Rebuilds one fragmented message over several Feed calls and keeps its state until a new
        /// start packet or Reset.
        /// </summary>
        public sealed class BleMessageAccumulator
        {
            private readonly List<byte> _buffer = new List<byte>();
            /// <summary>
            /// Counts the bytes still expected; IsComplete needs it to be exactly zero.
            /// </summary>
            private int _remaining;
            private bool _started;

            public void Reset()
            {
                _buffer.Clear();
                _remaining = 0;
                _started = false;
            }

            /// <summary>
            /// Returns true on the call that brings the received byte count up to the declared
            /// length.
            /// </summary>
            public bool Feed(byte[] packet)
            {
                if (packet.Length == 0)
                {
                    return false;
                }

                if ((packet[0] & ContMask) != 0)
                {
                    // A continuation that arrives with no start packet before it is dropped.
                    if (!_started)
                    {
                        return false;
                    }

                    // Bytes are added in arrival order, and the continuation counter nibble is not
                    // read.
                    Append(packet, 1);
                    return IsComplete;
                }

                // Any start packet throws away what was buffered, even an unfinished message.
                _buffer.Clear();
                _started = true;
                var hdr = (packet[0] & HdrMask) >> 5;
                int payloadOffset;

                switch (hdr)
                {
                    // General header: the length sits in byte 0, so 02 17 00 means length 2 with
                    // payload 17 00, complete at once.
                    case 0:
                        _remaining = packet[0] & GenLenMask;
                        payloadOffset = 1;
                        break;
                    // Extended 13-bit header, the same layout Packetize writes.
                    case 1:
                        if (packet.Length < 2)
                        {
                            Reset();
                            return false;
                        }
                        _remaining = ((packet[0] & Ext13Byte0Mask) << 8) | packet[1];
                        payloadOffset = 2;
                        break;
                    // Extended 16-bit header: byte 0 carries only the kind, and the length is in
                    // bytes 1-2, big-endian.
                    case 2:
                        if (packet.Length < 3)
                        {
                            Reset();
                            return false;
                        }
                        _remaining = (packet[1] << 8) | packet[2];
                        payloadOffset = 3;
                        break;
                    // Kind 3 is rejected, and clearing _started makes any following continuations
                    // drop too.
                    default:
                        Reset();
                        return false;
                }

                Append(packet, payloadOffset);
                return IsComplete;
            }

            private void Append(byte[] packet, int payloadOffset)
            {
                // A packet no longer than its header adds nothing, instead of giving a negative
                // count.
                var available = Math.Max(0, packet.Length - payloadOffset);
                for (var i = 0; i < available; i++)
                {
                    _buffer.Add(packet[payloadOffset + i]);
                }
                _remaining -= available;
            }

            public bool IsComplete => _started && _remaining == 0;
            /// <summary>
            /// ToArray returns a new copy on each read, so a caller can keep it after Reset or
            /// later feeds.
            /// </summary>
            public byte[] Message => _buffer.ToArray();
        }

        /// <summary>
        /// The frame is the id, the status, then any remaining bytes as payload. Under two bytes it
        /// returns false with default outputs, and the status byte is cast without a range check.
        /// </summary>
        public static bool TryParseCommandResponse(byte[] message, out byte id, out GoProCommandStatus status, out byte[] payload)
        {
            id = 0;
            status = GoProCommandStatus.Error;
            payload = Array.Empty<byte>();
            if (message.Length < 2)
            {
                return false;
            }
            id = message[0];
            status = (GoProCommandStatus)message[1];
            payload = message.Length > 2 ? message.AsSpan(2).ToArray() : Array.Empty<byte>();
            return true;
        }

        /// <summary>
        /// After the query id and status, the frame holds id-length-value triples; for example 0A
        /// 01 01 stores key 0A with value {01}.
        /// </summary>
        public static bool TryParseQueryResponse(byte[] message, out byte queryId, out GoProCommandStatus status, out Dictionary<byte, byte[]> values)
        {
            queryId = 0;
            status = GoProCommandStatus.Error;
            values = new Dictionary<byte, byte[]>();
            if (message.Length < 2)
            {
                return false;
            }
            queryId = message[0];
            status = (GoProCommandStatus)message[1];
            var offset = 2;
            while (offset + 2 <= message.Length)
            {
                var id = message[offset];
                var length = message[offset + 1];
                // A length that runs past the end fails the parse, but values keeps the entries
                // already read.
                if (offset + 2 + length > message.Length)
                {
                    return false;
                }
                var value = new byte[length];
                Buffer.BlockCopy(message, offset + 2, value, 0, length);
                // If an id repeats, the later value replaces the earlier one.
                values[id] = value;
                offset += 2 + length;
            }
            // A lone trailing byte, too short for an id-length pair, leaves offset short of the
            // end, so the parse returns false.
            return offset == message.Length;
        }

        /// <summary>
        /// Unreported or too-short values become -1, except FlatMode, which becomes 0.
        /// </summary>
        public static CameraStatusSnapshot ToCameraStatus(Dictionary<byte, byte[]> values) => new CameraStatusSnapshot
        {
            EncodingActive = GetBool(values, StatusEncoding),
            BatteryPercent = GetUInt8(values, StatusBatteryPercent, -1),
            SdRemainingKilobytes = GetUInt64Be(values, StatusSdCardRemaining, -1),
            RemainingVideoSeconds = GetInt32Be(values, StatusRemainingVideoTime, -1),
            FlatMode = (byte)GetUInt8(values, StatusFlatMode, 0)
        };

        private static bool GetBool(Dictionary<byte, byte[]> values, byte id) =>
            values.TryGetValue(id, out var v) && v.Length >= 1 && v[0] != 0;

        private static int GetUInt8(Dictionary<byte, byte[]> values, byte id, int missing) =>
            values.TryGetValue(id, out var v) && v.Length >= 1 ? v[0] : missing;

        /// <summary>
        /// Big-endian with extra bytes ignored, so 00 00 00 00 07 5B CD 15 gives 123456789.
        /// </summary>
        private static long GetUInt64Be(Dictionary<byte, byte[]> values, byte id, long missing)
        {
            if (!values.TryGetValue(id, out var v) || v.Length < 8)
            {
                return missing;
            }
            long value = 0;
            for (var i = 0; i < 8; i++) value = (value << 8) | v[i];
            return value;
        }

        /// <summary>
        /// Reads the first four bytes big-endian, so 00 00 0E 10 gives 3600, and ignores any more.
        /// </summary>
        private static int GetInt32Be(Dictionary<byte, byte[]> values, byte id, int missing)
        {
            if (!values.TryGetValue(id, out var v) || v.Length < 4)
            {
                return missing;
            }
            return (v[0] << 24) | (v[1] << 16) | (v[2] << 8) | v[3];
        }

        // Self-tests so byte-exact framing can be verified without hardware.
        public static IReadOnlyList<(string Name, bool Passed, string Detail)> RunSelfTest()
        {
            // Formats bytes as space-separated hex, such as "01 01 01", for the detail column.
            string Hex(byte[] v) => BitConverter.ToString(v).Replace("-", " ");
            var results = new List<(string, bool, string)>();
            // Check records each result instead of throwing, so every case runs and all outcomes
            // are returned.
            void Check(string name, bool passed, string detail) => results.Add((name, passed, detail));

            Check("Shutter on", BuildSetShutter(true).AsSpan().SequenceEqual(new byte[] { 0x01, 0x01, 0x01 }), Hex(BuildSetShutter(true)));
            Check("Shutter off", BuildSetShutter(false).AsSpan().SequenceEqual(new byte[] { 0x01, 0x01, 0x00 }), Hex(BuildSetShutter(false)));
            Check("Hilight", BuildTagHilight().AsSpan().SequenceEqual(new byte[] { 0x18 }), Hex(BuildTagHilight()));
            Check("Load preset group Video", BuildLoadPresetGroup(GoProPresetGroup.Video).AsSpan().SequenceEqual(new byte[] { 0x3E, 0x02, 0x03, 0xE8 }), Hex(BuildLoadPresetGroup(GoProPresetGroup.Video)));
            Check("Keep-alive", BuildKeepAlive().AsSpan().SequenceEqual(new byte[] { 0x5B, 0x01, 0x42 }), Hex(BuildKeepAlive()));
            Check("Status query", BuildStatusQuery(0x0A, 0x46, 0x36).AsSpan().SequenceEqual(new byte[] { 0x13, 0x0A, 0x46, 0x36 }), Hex(BuildStatusQuery(0x0A, 0x46, 0x36)));
            Check("Pairing complete", BuildPairingComplete("DordaRia").AsSpan().SequenceEqual(new byte[] { 0x03, 0x01, 0x08, 0x00, 0x12, 0x0B, 0x4F, 0x72, 0x62, 0x69, 0x74, 0x53, 0x74, 0x75, 0x64, 0x69, 0x6F }), Hex(BuildPairingComplete("DordaRia")));

            var shortPacket = new List<byte[]>(Packetize(new byte[] { 0x01, 0x01, 0x01 }));
            Check("Packetize short (1 packet, ext13 header)", shortPacket.Count == 1 && shortPacket[0].AsSpan().SequenceEqual(new byte[] { 0x20, 0x03, 0x01, 0x01, 0x01 }), string.Join(" | ", shortPacket.ConvertAll(Hex)));

            var long40 = new byte[40];
            for (var i = 0; i < long40.Length; i++) long40[i] = (byte)i;
            var packets = new List<byte[]>(Packetize(long40));
            // Checks 40 bytes as a start packet of 20 bytes headed 20 28, a 20-byte continuation
            // 80, and a 4-byte continuation 81.
            var packetsOk = packets.Count == 3 && packets[0][0] == 0x20 && packets[0][1] == 0x28 && packets[0].Length == 20 && packets[1][0] == 0x80 && packets[1].Length == 20 && packets[2][0] == 0x81 && packets[2].Length == 4;
            Check("Packetize 40 bytes (start+2 cont)", packetsOk, $"{packets.Count} packets");

            var accumulator = new BleMessageAccumulator();
            var complete = false;
            // Only the last Feed result is kept, and that should be the call that completes the
            // message.
            foreach (var packet in packets)
            {
                complete = accumulator.Feed(packet);
            }
            Check("Accumulator round-trip", complete && accumulator.IsComplete && accumulator.Message.AsSpan().SequenceEqual(long40), $"complete={complete}");

            var general = new BleMessageAccumulator();
            var completeGeneral = general.Feed(new byte[] { 0x02, 0x17, 0x00 });
            Check("Accumulator general header", completeGeneral && general.Message.AsSpan().SequenceEqual(new byte[] { 0x17, 0x00 }), Hex(general.Message));

            var responseOk = TryParseCommandResponse(new byte[] { 0x01, 0x00 }, out var cmdId, out var status, out _);
            Check("Parse command response", responseOk && cmdId == 0x01 && status == GoProCommandStatus.Success, $"id={cmdId:X2} status={status}");

            // Five triples, decoded in turn: encoding 01, battery 0x64=100, SD
            // 0x075BCD15=123456789, video 0x0E10=3600, flat 0x0C=12.
            var query = new byte[] { 0x13, 0x00, 0x0A, 0x01, 0x01, 0x46, 0x01, 0x64, 0x36, 0x08, 0x00, 0x00, 0x00, 0x00, 0x07, 0x5B, 0xCD, 0x15, 0x23, 0x04, 0x00, 0x00, 0x0E, 0x10, 0x59, 0x01, 0x0C };
            var queryOk = TryParseQueryResponse(query, out var queryId, out var queryStatus, out var values);
            var snapshot = ToCameraStatus(values);
            var snapshotOk = queryOk && queryId == 0x13 && queryStatus == GoProCommandStatus.Success && snapshot.EncodingActive && snapshot.BatteryPercent == 100 && snapshot.SdRemainingKilobytes == 123456789 && snapshot.RemainingVideoSeconds == 3600 && snapshot.FlatMode == 12;
            Check("Parse query response (typed)", snapshotOk, $"enc={snapshot.EncodingActive} batt={snapshot.BatteryPercent} sdKB={snapshot.SdRemainingKilobytes} vidSec={snapshot.RemainingVideoSeconds} flat={snapshot.FlatMode}");

            // In order: a 1-byte query frame, a triple declaring 5 bytes with only 1 present, and
            // a 1-byte command frame; all three must return false.
            var malformedOk = !TryParseQueryResponse(new byte[] { 0x13 }, out _, out _, out _) && !TryParseQueryResponse(new byte[] { 0x13, 0x00, 0x0A, 0x05, 0x01 }, out _, out _, out _) && !TryParseCommandResponse(new byte[] { 0x01 }, out _, out _, out _);
            Check("Malformed input rejected", malformedOk, "no exceptions");

            return results;
        }
    }
}
