/*
 * Decodes GPS tracks from a GPMF key-length-value byte stream and derives distance, heading and
 * summary figures. ParseGps walks the top-level DEVC containers and their STRM children with
 * ReadKlvs. It hands each STRM to ParseGpsStream for scaled samples and timing anchors, then gives
 * every sample a UTC time from GPSU or STMP spacing. ComputeDerived then adds cumulative distance
 * and heading. ComputeStats is separate and reads those derived fields, so it belongs after
 * ParseGps or after an explicit ComputeDerived call.
 */
using System.Text;

namespace DordaRia.Sections;

// =============================================================================
// GPMF parser — pure C#, reads GoPro GPMD timed metadata (GPS + telemetry).
//
// GPMF is a Key-Length-Value tree. GPS data lives in a DEVC > STRM stream with:
//   STNM → stream name ("GPS (Lat., Long., Alt., 2D, 3D speed)")
//   STMP → stream timestamp (uS, on the DEVC timeline)
//   GPSU → GPS time (yyMMddHHmmss.SSS UTC string)
//   GPSF → fix quality (0/None…3/3D)
//   SCAL → per-axis divisors (typically 10000000 etc or 1000s)
//   GPS5 → int32[5*N]  lat(deg), lon(deg), alt(m), 2D speed(m/s), 3D speed(m/s)
//   GPS9 → int32[9*N]  adds days-since-2000, secs-since-midnight, DOP, fix (HERO11+)
//
// https://community.gopro.com/s/article/GPMF-Introduction
// https://github.com/gopro/gpmf-parser
// =============================================================================

public static class GpmfParser
{
    /// <summary>
    /// Mean Earth radius used by HaversineM, so distances come out in metres.
    /// </summary>
    private const double EarthRadiusM = 6_371_000.0;

    // ---------- KLV primitives ----------

    private static int ReadI32BE(byte[] b, int o)
        => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
    /// <summary>
    /// Reuses the signed read and reinterprets the bits, so FF FF FF FE gives 4294967294 rather
    /// than -2.
    /// </summary>
    private static uint ReadU32BE(byte[] b, int o) => (uint)ReadI32BE(b, o);
    private static ulong ReadU64BE(byte[] b, int o)
        => ((ulong)b[o] << 56) | ((ulong)b[o + 1] << 48) | ((ulong)b[o + 2] << 40) | ((ulong)b[o + 3] << 32)
         | ((ulong)b[o + 4] << 24) | ((ulong)b[o + 5] << 16) | ((ulong)b[o + 6] << 8) | b[o + 7];
    private static ushort ReadU16BE(byte[] b, int o) => (ushort)((b[o] << 8) | b[o + 1]);

    /// <summary>
    /// One decoded record: Payload holds exactly Size*Repeat bytes without padding, while
    /// TotalLength counts the header plus the padded payload.
    /// </summary>
    private sealed class Klv
    {
        public string Key = "";
        public char Type;
        public int Size;
        public int Repeat;
        public int TotalLength;
        public byte[] Payload = Array.Empty<byte>();
    }

    /// <summary>
    /// Reads sibling records within [offset, offset+length) without descending into them; a
    /// container is read by calling this again on its Payload. It stops quietly at a NUL key, which
    /// marks trailing padding, or at a record whose padded length would run past the range, and
    /// returns the records read before that point.
    /// </summary>
    private static List<Klv> ReadKlvs(byte[] data, int offset, int length)
    {
        var list = new List<Klv>();
        int end = offset + length;
        int p = offset;
        while (p + 8 <= end)
        {
            string key = Encoding.ASCII.GetString(data, p, 4);
            if (key[0] == 0) break;             // padding
            char type = (char)data[p + 4];
            int size = data[p + 5];
            int repeat = ReadU16BE(data, p + 6);
            // A GPS5 record with size 20 and repeat 18 gives 360 bytes, already aligned; a
            // 17-character string with size 1 gives 17, which aligns to 20.
            long payloadLen = (long)size * repeat;
            // KLV is 4-byte aligned
            long aligned = (payloadLen + 3) & ~3L;
            // A truncated last record ends the scan instead of throwing.
            if (p + 8 + aligned > end) break;
            if (payloadLen > int.MaxValue) break;
            byte[] payload = new byte[payloadLen];
            if (payloadLen > 0) Buffer.BlockCopy(data, p + 8, payload, 0, (int)payloadLen);
            list.Add(new Klv
            {
                Key = key, Type = type, Size = size, Repeat = repeat,
                Payload = payload, TotalLength = 8 + (int)aligned,
            });
            p += 8 + (int)aligned;
        }
        return list;
    }

    /// <summary>
    /// Cuts at the first NUL so the padding after the terminator is dropped, then trims spaces.
    /// </summary>
    private static string ReadCString(byte[] payload)
    {
        string s = Encoding.ASCII.GetString(payload);
        int n = s.IndexOf('\0');
        return (n >= 0 ? s.Substring(0, n) : s).Trim();
    }

    // ---------- Time helpers ----------

    // GPSU is "yyMMddHHmmss.SSS" in UTC.
    private static DateTime? ParseGpsu(string s)
    {
        try
        {
            // The input needs at least the yyMMddHHmmss part with twelve leading digits; anything
            // else counts as having no GPS time.
            if (s.Length < 14) return null;
            for (int i = 0; i < 12; i++) if (!char.IsDigit(s[i])) return null;
            int yy = int.Parse(s.Substring(0, 2)), mm = int.Parse(s.Substring(2, 2)),
                dd = int.Parse(s.Substring(4, 2)), hh = int.Parse(s.Substring(6, 2)),
                mi = int.Parse(s.Substring(8, 2)), ss = int.Parse(s.Substring(10, 2));
            int ms = 0; int dot = s.IndexOf('.');
            if (dot >= 0 && dot + 1 < s.Length)
            {
                // The fraction is read as milliseconds: ".250" gives 250, ".5" reads 5 and is then
                // scaled to 500, and ".12345" is cut to "123".
                string frac = s.Substring(dot + 1).TrimEnd('\0', ' ');
                if (frac.Length > 3) frac = frac.Substring(0, 3);
                int.TryParse(frac, out ms);
                while (frac.Length < 3) { ms *= 10; frac += "0"; }
            }
            // Two-digit years map to 2000–2099. An out-of-range field such as month 13 makes the
            // constructor throw, and the catch turns that into null.
            return new DateTime(2000 + yy, mm, dd, hh, mi, ss, ms, DateTimeKind.Utc);
        }
        catch { return null; }
    }

    // ---------- Public API ----------

    public static List<GpsSample> ParseGps(byte[] data)
    {
        // Works in two passes: it first collects the decoded blocks from every DEVC > STRM, then
        // assigns times and appends samples. If an exception occurs, the samples appended so far
        // are returned without their derived distance and heading.
        var result = new List<GpsSample>();
        try
        {
            // Each STRM holds one GPS block — collect their samples in order.
            var gpsBlocks = new List<GpsBlock>();
            foreach (var devc in ReadKlvs(data, 0, data.Length))
            {
                // Only containers (type 0) are descended into; a DEVC key with any other type is
                // skipped.
                if (devc.Key != "DEVC" || devc.Type != '\0') continue;
                foreach (var strm in ReadKlvs(devc.Payload, 0, devc.Payload.Length))
                {
                    if (strm.Key != "STRM" || strm.Type != '\0') continue;
                    var block = ParseGpsStream(strm.Payload);
                    if (block != null) gpsBlocks.Add(block);
                }
            }
            DateTime? gpsuBase = null;
            double stepSec = 1.0 / 18.0; // GoPro HERO style 18 GPS5 samples/s default
            for (int bi = 0; bi < gpsBlocks.Count; bi++)
            {
                var blk = gpsBlocks[bi];
                int n = blk.Samples.Count;
                if (n == 0) continue;
                // The start time is the block's own GPSU, else the end time of the previous block,
                // else 2000-01-01 UTC.
                DateTime t0 = blk.Gpsu ?? gpsuBase ?? new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // If only STMP is available, anchor relative to it.
                if (blk.Gpsu == null && blk.StmpUs.HasValue && bi == 0 && gpsuBase == null)
                    t0 = t0.AddTicks((long)Math.Min(blk.StmpUs.Value * 10UL, 4611686018427387903UL)); // μs→ticks
                // Compute per-sample delta using next block's base time, or assume typical 18/s.
                double dt = stepSec;
                // Looks ahead past empty blocks so that a gap does not stop the interval estimate.
                var nextBlock = gpsBlocks.Skip(bi + 1).FirstOrDefault(x => x.Samples.Count > 0);
                // The interval is the next block's start minus this block's start, divided by this
                // block's sample count. For example, GPSU 12:00:00.000 then 12:00:01.000 with n =
                // 18 gives dt ≈ 0.0556 s. GPSU is preferred; STMP is used next and is converted
                // from microseconds.
                if (nextBlock != null)
                {
                    if (blk.Gpsu.HasValue && nextBlock.Gpsu.HasValue && nextBlock.Gpsu.Value > blk.Gpsu.Value)
                        dt = (nextBlock.Gpsu.Value - blk.Gpsu.Value).TotalSeconds / n;
                    else if (blk.StmpUs.HasValue && nextBlock.StmpUs.HasValue && nextBlock.StmpUs.Value > blk.StmpUs.Value)
                        dt = (nextBlock.StmpUs.Value - blk.StmpUs.Value) / 1_000_000.0 / n;
                }
                else
                {
                    // No future block to anchor on — keep the default (optionally refined by previous).
                    if (bi > 0)
                    {
                        // For the last block, the gap from the previous block divided by this
                        // block's count is used instead.
                        var prev = gpsBlocks[bi - 1];
                        if (prev.Samples.Count > 0 && blk.Gpsu.HasValue && prev.Gpsu.HasValue && blk.Gpsu.Value > prev.Gpsu.Value)
                            dt = (blk.Gpsu.Value - prev.Gpsu.Value).TotalSeconds / n;
                        else if (prev.StmpUs.HasValue && blk.StmpUs.HasValue && blk.StmpUs.Value > prev.StmpUs.Value)
                            dt = (blk.StmpUs.Value - prev.StmpUs.Value) / 1_000_000.0 / n;
                    }
                }
                // An interval that is zero or less, or over an hour, falls back to 1/18 s.
                if (dt <= 0 || dt > 3600) dt = stepSec;
                for (int i = 0; i < n; i++)
                {
                    var s = blk.Samples[i];
                    result.Add(new GpsSample
                    {
                        Time = t0.AddSeconds(i * dt),
                        Lat = s[0], Lon = s[1], Alt = s[2],
                        Speed2d = s[3], Speed3d = s[4],
                        Fix = blk.Fix,
                    });
                }
                // The next block that has no GPSU starts where this one ends, for example t0 + 18
                // × dt.
                gpsuBase = t0.AddSeconds(n * dt);
            }
            // Distance and heading depend on the final sample order, so they are filled in after
            // every block is appended.
            ComputeDerived(result);
        }
        catch { /* best-effort; return whatever we managed */ }
        return result;
    }

    /// <summary>
    /// The decode result for one STRM; each Samples entry holds lat, lon, alt, 2D speed and 3D
    /// speed, already divided by SCAL.
    /// </summary>
    private sealed class GpsBlock
    {
        public ulong? StmpUs;
        public DateTime? Gpsu;
        public int Fix;
        public double[] Scal = Array.Empty<double>();
        public List<double[]> Samples = new();
    }

    /// <summary>
    /// Scans one STRM's records and keeps the last STNM, STMP, GPSU, GPSF, SCAL and GPS5/GPS9 it
    /// sees. It returns null unless the stream is named for GPS and has nonzero divisors and a
    /// sample record.
    /// </summary>
    private static GpsBlock? ParseGpsStream(byte[] payload)
    {
        double[]? scal = null;
        byte[]? gpsPayload = null;     // GPS5 or GPS9 payload bytes
        int gpsStride = 0;       // 5 for GPS5, 9 for GPS9
        ulong? stmp = null;
        DateTime? gpsu = null;
        int fix = 0;
        string name = "";
        foreach (var k in ReadKlvs(payload, 0, payload.Length))
        {
            switch (k.Key)
            {
                case "STNM":
                    name = ReadCString(k.Payload);
                    break;
                case "STMP":
                    // STMP is read as 64-bit when the type is J, L, j or l and at least eight
                    // bytes are present; otherwise the first four bytes are read as a 32-bit
                    // value.
                    if ((k.Type == 'J' || k.Type == 'L' || k.Type == 'j' || k.Type == 'l') && k.Payload.Length >= 8)
                        stmp = ReadU64BE(k.Payload, 0);
                    else if (k.Payload.Length >= 4)
                        stmp = ReadU32BE(k.Payload, 0);
                    break;
                case "GPSU":
                    gpsu = ParseGpsu(ReadCString(k.Payload));
                    break;
                case "GPSF":
                    if (k.Payload.Length >= 4) fix = (int)ReadU32BE(k.Payload, 0);
                    break;
                case "SCAL":
                    // Only accept int32 divisors with 5 or 9 entries; zero divisors are rejected below.
                    if (k != null && k.Type == 'l' && k.Size == 4 && (k.Repeat == 5 || k.Repeat == 9))
                    {
                        // Divisors are stored as doubles so that decoding uses floating division;
                        // 1e7 turns 471234567 into 47.1234567.
                        scal = new double[k.Repeat];
                        for (int i = 0; i < k.Repeat; i++) scal[i] = ReadI32BE(k.Payload, i * 4);
                    }
                    break;
                case "GPS5":
                    // GPS5 is accepted only as 20-byte elements, each of five int32s.
                    if (k != null && k.Type == 'l' && k.Size == 20)
                    {
                        gpsPayload = k.Payload;
                        gpsStride = 5;
                    }
                    break;
                case "GPS9":
                    // GPS9 is accepted as 4-byte elements whose total count splits evenly into
                    // groups of nine.
                    if (k != null && k.Type == 'l' && k.Size == 4 && k.Repeat % 9 == 0)
                    {
                        gpsPayload = k.Payload;
                        gpsStride = 9;
                    }
                    break;
            }
        }
        // Only GPS streams carry GPS5/GPS9; other sensors (accelerometer etc.) may share STMP layout.
        if (!name.StartsWith("GPS", StringComparison.OrdinalIgnoreCase)) return null;
        if (gpsPayload == null || scal == null || gpsStride == 0) return null;
        // A SCAL containing zeros can't decode samples; skip cleanly.
        if (scal.Any(v => v == 0)) return null;
        // The sample count comes from the byte length: 360 bytes with stride 5 gives 18. Each GPS9
        // sample spans 36 bytes, but only its first five values are decoded.
        int n = gpsPayload.Length / 4 / gpsStride;
        var blk = new GpsBlock { StmpUs = stmp, Gpsu = gpsu, Fix = fix, Scal = scal };
        for (int i = 0; i < n; i++)
        {
            var v = new double[5];
            // Uses scal[0..4] for both layouts, so a nine-entry SCAL contributes only its first
            // five divisors.
            for (int j = 0; j < 5; j++)
                v[j] = ReadI32BE(gpsPayload, (i * gpsStride + j) * 4) / scal[j];
            blk.Samples.Add(v);
        }
        return blk;
    }

    // ---------- Math ----------

    public static double HaversineM(double lat1, double lon1, double lat2, double lon2)
    {
        double dLat = (lat2 - lat1) * Math.PI / 180.0;
        double dLon = (lon2 - lon1) * Math.PI / 180.0;
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                 + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180)
                 * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Min(1, …) stops rounding from pushing the Asin argument past 1 for nearly antipodal
        // points.
        return EarthRadiusM * 2 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    public static double BearingDeg(double lat1, double lon1, double lat2, double lon2)
    {
        double p1 = lat1 * Math.PI / 180, p2 = lat2 * Math.PI / 180;
        double dLon = (lon2 - lon1) * Math.PI / 180;
        double y = Math.Sin(dLon) * Math.Cos(p2);
        double x = Math.Cos(p1) * Math.Sin(p2) - Math.Sin(p1) * Math.Cos(p2) * Math.Cos(dLon);
        // Atan2 gives −180..180 degrees; adding 360 and taking the remainder maps this to 0..360,
        // so −90 becomes 270 (west).
        return (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
    }

    /// <summary>
    /// Writes into each sample its cumulative distance from the first sample and its heading from
    /// the previous sample, so the list must already be in time order. The first sample takes its
    /// heading toward the second, or 0 when it is alone.
    /// </summary>
    public static void ComputeDerived(List<GpsSample> samples)
    {
        double dAcc = 0;
        for (int i = 0; i < samples.Count; i++)
        {
            if (i == 0)
            {
                samples[i].HeadingDeg = samples.Count > 1 ? BearingDeg(samples[0].Lat, samples[0].Lon, samples[1].Lat, samples[1].Lon) : 0;
            }
            else
            {
                var a = samples[i - 1]; var b = samples[i];
                dAcc += HaversineM(a.Lat, a.Lon, b.Lat, b.Lon);
                b.HeadingDeg = BearingDeg(a.Lat, a.Lon, b.Lat, b.Lon);
            }
            samples[i].DistM = dAcc;
        }
    }

    /// <summary>
    /// Expects ComputeDerived to have run, because total distance is read from the last sample's
    /// DistM. An empty list returns only SampleCount 0 with every other field at its default.
    /// </summary>
    public static GpsStats ComputeStats(List<GpsSample> samples)
    {
        var s = new GpsStats { SampleCount = samples.Count };
        if (samples.Count == 0) return s;
        s.Duration = samples[^1].Time - samples[0].Time;
        s.TotalDistanceM = samples[^1].DistM;
        // Speed figures use 3D speed. FixPercent counts samples with Fix of 2 or more, so 9 of 12
        // gives 75.
        s.MaxSpeedMs = samples.Max(x => x.Speed3d);
        s.AvgSpeedMs = samples.Average(x => x.Speed3d);
        s.FixPercent = 100.0 * samples.Count(x => x.Fix >= 2) / samples.Count;
        // cumulative altitude gain
        double ag = 0;
        for (int i = 1; i < samples.Count; i++)
        {
            // Only rises add to the ascent and drops are ignored, so 100→110→105→120 gives 25 m.
            double dz = samples[i].Alt - samples[i - 1].Alt;
            if (dz > 0) ag += dz;
        }
        s.AscentM = ag;
        return s;
    }
}

/// <summary>
/// Time and the GPS5 values are set by ParseGps; HeadingDeg and DistM are filled in by
/// ComputeDerived.
/// </summary>
public sealed class GpsSample
{
    public DateTime Time;
    public double Lat, Lon, Alt, Speed2d, Speed3d;
    public int Fix;
    public double HeadingDeg { get; set; }
    public double DistM { get; set; }
}

public sealed class GpsStats
{
    public int SampleCount;
    public TimeSpan Duration;
    public double TotalDistanceM, MaxSpeedMs, AvgSpeedMs, FixPercent, AscentM;
}
