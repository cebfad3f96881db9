/*
 * Serialises a GPS track into GPMF's big-endian key-length-value layout. Klv writes one record,
 * and Nested wraps records that are already serialised into a container. BuildGpsDevc scales each
 * track point to integers and builds a single DEVC holding one STRM with name, timestamp, sample
 * count, GPS time, fix, divisors and GPS5 records. The result has the shapes GpmfParser.ParseGps
 * accepts: a stream name starting with "GPS", a five-entry int32 SCAL and a GPS5 record of 20-byte
 * samples.
 */
using System.Text;

namespace DordaRia.Sections;

// =============================================================================
// GPMF writer — builds a synthetic GoPro DEVC block with GPS5/STMP/GPSU/SCAL
// keys. Mirrors the read-side parser.
// =============================================================================

public static class GpmfBuilder
{
    /// <summary>
    /// Each writer appends the most significant byte first, matching the parser's big-endian reads.
    /// </summary>
    private static void W16(List<byte> b, ushort v) { b.Add((byte)(v >> 8)); b.Add((byte)v); }
    private static void W32(List<byte> b, uint v) { b.Add((byte)(v >> 24)); b.Add((byte)(v >> 16)); b.Add((byte)(v >> 8)); b.Add((byte)v); }
    /// <summary>
    /// Writes the high 32-bit half and then the low half, so 0x0000000100000002 becomes 00 00 00 01
    /// 00 00 00 02.
    /// </summary>
    private static void W64(List<byte> b, ulong v) { W32(b, (uint)(v >> 32)); W32(b, (uint)v); }
    /// <summary>
    /// Negative values keep their two's-complement bits through the cast, so -1 is written as FF FF
    /// FF FF.
    /// </summary>
    private static void W32s(List<byte> b, int v) => W32(b, (uint)v);

    /// <summary>
    /// Writes an 8-byte header (four ASCII key bytes, type byte, element size, big-endian repeat
    /// count) and then the payload. The caller keeps size times repeat equal to the meaningful
    /// payload length, since the parser copies exactly that many bytes.
    /// </summary>
    public static byte[] Klv(string fourcc, char type, byte size, ushort repeat, byte[] payload)
    {
        if (fourcc.Length != 4) throw new ArgumentException("FourCC must be 4 chars", nameof(fourcc));
        var body = new List<byte>();
        body.AddRange(Encoding.ASCII.GetBytes(fourcc));
        body.Add((byte)type);
        body.Add(size);
        W16(body, repeat);
        body.AddRange(payload);
        while (body.Count % 4 != 0) body.Add(0);
        return body.ToArray();
    }

    public static byte[] Nested(string fourcc, params byte[][] inner)
    {
        var body = new List<byte>();
        foreach (var kl in inner) body.AddRange(kl);
        // For nested blocks (DEVC/STRM), type is 0, size=4 and repeat=count of 32-bit words (the body is 4-byte aligned).
        return Klv(fourcc, '\0', 4, (ushort)(body.Count / 4), body.ToArray());
    }

    /// <summary>
    /// Adds a NUL terminator and then pads to a multiple of four, so "abc" gives 4 bytes and "abcd"
    /// gives 8.
    /// </summary>
    private static byte[] CStr(string s)
    {
        var b = new List<byte>(Encoding.ASCII.GetBytes(s));
        b.Add(0);
        while (b.Count % 4 != 0) b.Add(0);
        return b.ToArray();
    }

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// fix is written verbatim as GPSF, and ComputeStats in the parser counts values of 2 or more
    /// as fixed.
    /// </summary>
    public static byte[] BuildGpsDevc(
        (double Lat, double Lon, double Alt, double Speed2d, double Speed3d)[] track,
        DateTime startUtc,
        double stepSec,
        ulong stmpUs,
        uint fix = 3)
    {
        // STNM
        var stnmBytes = Klv("STNM", 'c', 1, (ushort)"GPS (Lat., Long., Alt., 2D, 3D speed)\0".Length,
            CStr("GPS (Lat., Long., Alt., 2D, 3D speed)"));
        // STMP μs (uint64)
        var stmpPayload = new List<byte>();
        W64(stmpPayload, stmpUs);
        var stmpBytes = Klv("STMP", 'J', 8, 1, stmpPayload.ToArray());
        // TSMP
        var tsmpPayload = new List<byte>();
        // TSMP holds the number of samples in this one block, not a running total.
        W32(tsmpPayload, (uint)track.Length);
        var tsmpBytes = Klv("TSMP", 'L', 4, 1, tsmpPayload.ToArray());
        // GPSU = "yyMMddHHmmss.SSS"
        var gpsuStr = startUtc.ToString("yyMMddHHmmss.fff", Inv);
        // The format gives 16 characters, so repeat is 17 to include the NUL, and CStr pads the
        // payload to 20 bytes.
        var gpsuBytes = Klv("GPSU", 'c', 1, (ushort)(gpsuStr.Length + 1), CStr(gpsuStr));
        // GPSF
        var gpsfPayload = new List<byte>();
        W32(gpsfPayload, fix);
        var gpsfBytes = Klv("GPSF", 'L', 4, 1, gpsfPayload.ToArray());
        // SCAL — divisors for lat/lon/alt/2d/3d = 1e7, 1e7, 1000, 1000, 1000
        var scalPayload = new List<byte>();
        // The divisors follow GPS5 field order; ParseGpsStream divides each raw int32 by the
        // divisor at the same position.
        W32s(scalPayload, 10_000_000);
        W32s(scalPayload, 10_000_000);
        W32s(scalPayload, 1000);
        W32s(scalPayload, 1000);
        W32s(scalPayload, 1000);
        var scalBytes = Klv("SCAL", 'l', 4, 5, scalPayload.ToArray());
        // GPS5 — int32[5 * N]
        var gps5Payload = new List<byte>();
        foreach (var p in track)
        {
            // Latitude 47.1234567 becomes 471234567; longitude ±180 scales to ±1,800,000,000,
            // which still fits in an int32.
            W32s(gps5Payload, (int)Math.Round(p.Lat * 1e7));
            W32s(gps5Payload, (int)Math.Round(p.Lon * 1e7));
            W32s(gps5Payload, (int)Math.Round(p.Alt * 1000));
            W32s(gps5Payload, (int)Math.Round(p.Speed2d * 1000));
            W32s(gps5Payload, (int)Math.Round(p.Speed3d * 1000));
        }
        // Each sample is five int32s, so the element size is 20 and repeat is the number of
        // points.
        var gps5Bytes = Klv("GPS5", 'l', 20, (ushort)track.Length, gps5Payload.ToArray());
        // Wrap: STRM > [STNM, STMP, TSMP, GPSU, GPSF, SCAL, GPS5]
        var strm = Nested("STRM", stnmBytes, stmpBytes, tsmpBytes, gpsuBytes, gpsfBytes, scalBytes, gps5Bytes);
        // DEVC > [STRM]
        return Nested("DEVC", strm);
    }
}
