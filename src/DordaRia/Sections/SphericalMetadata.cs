/*
 * Marks an MP4/MOV as an equirectangular 360° video by adding a spherical uuid box to its video
 * track, and checks files for that box. InjectXmp reads the top-level moov box into memory and
 * finds the first trak whose hdlr says vide. It appends the box as that trak's last child, grows
 * the trak and moov sizes, and shifts the stco/co64 chunk offsets that point past the moov's
 * start. The file is then rebuilt through a temporary file from the bytes before moov, the grown
 * moov and the bytes after it. ReadMoov walks the file's top-level boxes, and Boxes walks a range
 * of the in-memory moov.
 */
using System.Text;

namespace DordaRia.Sections;

/// <summary>
/// Spherical Video V1 metadata: a <c>uuid</c> box holding GSpherical XML in the video <c>trak</c> of an MP4/MOV,
/// which players read as "this is an equirectangular 360° video".
/// </summary>
public static class SphericalMetadata
{
    /// <summary>
    /// The 16-byte user type that marks the spherical box. The writer copies it in, and
    /// HasSphericalBox compares against it.
    /// </summary>
    private static readonly byte[] SphericalUuid =
        { 0xff, 0xcc, 0x82, 0x63, 0xf8, 0x55, 0x4a, 0x93, 0x88, 0x14, 0x58, 0x7a, 0x02, 0x52, 0x1f, 0xdd };

    private const string Xml =
        "<?xml version=\"1.0\"?><rdf:SphericalVideo xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\" " +
        "xmlns:GSpherical=\"http://ns.google.com/videos/1.0/spherical/\"><GSpherical:Spherical>true</GSpherical:Spherical>" +
        "<GSpherical:Stitched>true</GSpherical:Stitched><GSpherical:StitchingSoftware>DordaRia</GSpherical:StitchingSoftware>" +
        "<GSpherical:ProjectionType>equirectangular</GSpherical:ProjectionType></rdf:SphericalVideo>";

    /// <summary>
    /// The box types whose bodies hold further boxes. A deep walk descends only into these, which
    /// reaches hdlr inside mdia and stco/co64 inside stbl.
    /// </summary>
    private static readonly HashSet<string> Containers = new() { "moov", "trak", "mdia", "minf", "stbl" };

    /// <summary>Write the spherical box into the video track (once), moving chunk offsets past the grown moov.</summary>
    public static void InjectXmp(string mp4Path)
    {
        var (moov, moovPos) = ReadMoov(mp4Path)
            ?? throw new InvalidOperationException($"\"{Path.GetFileName(mp4Path)}\" is not an MP4/MOV file (no moov box).");
        var trak = Boxes(moov, 8, moov.Length).FirstOrDefault(b => b.Type == "trak" && IsVideoTrak(moov, b))
            ?? throw new InvalidOperationException($"\"{Path.GetFileName(mp4Path)}\" has no video track.");
        // A track that already carries the box is left alone, so calling this twice adds no second
        // box.
        if (HasSphericalBox(moov, trak)) return;

        byte[] xml = Encoding.UTF8.GetBytes(Xml);
        // Layout: a 4-byte big-endian size, the type "uuid", the 16-byte user type, then the XML,
        // which makes a 24-byte head.
        var box = new byte[24 + xml.Length];
        WriteU32(box, 0, (uint)box.Length);
        Encoding.ASCII.GetBytes("uuid").CopyTo(box, 4);
        SphericalUuid.CopyTo(box, 8);
        xml.CopyTo(box, 24);

        // The box is inserted at the trak's end, so only the trak and the moov change size, and
        // only bytes after the trak shift inside the moov.
        int end = trak.Start + (int)trak.Size;
        var grown = new byte[moov.Length + box.Length];
        Buffer.BlockCopy(moov, 0, grown, 0, end);
        Buffer.BlockCopy(box, 0, grown, end, box.Length);
        Buffer.BlockCopy(moov, end, grown, end + box.Length, moov.Length - end);
        // Offset 0 is the moov's own size field. The trak's size field is grown next.
        AddToSize(grown, 0, box.Length);
        AddToSize(grown, trak.Start, box.Length);

        // Media data behind the moov (faststart) moves by the inserted length.
        foreach (var b in Boxes(grown, 8, grown.Length, deep: true).Where(b => b.Type is "stco" or "co64"))
        {
            bool wide = b.Type == "co64";
            int count = (int)ReadU32(grown, b.Start + b.Header + 4);
            for (int i = 0, p = b.Start + b.Header + 8; i < count; i++, p += wide ? 8 : 4)
            {
                long off = wide ? (long)ReadU64(grown, p) : ReadU32(grown, p);
                // Only offsets past the moov's start move. Example: with the moov at 40 and a
                // 300-byte box, a chunk at 2040 becomes 2340, while a chunk at 8 (mdat before
                // moov) keeps its place.
                if (off <= moovPos) continue;
                if (wide) WriteU64(grown, p, (ulong)(off + box.Length)); else WriteU32(grown, p, (uint)(off + box.Length));
            }
        }

        // The new file is built beside the original, and the original is deleted only after the
        // copy completes.
        string tmp = mp4Path + ".xmp.tmp";
        using (var src = File.OpenRead(mp4Path))
        using (var dst = File.Create(tmp))
        {
            CopyBytes(src, dst, moovPos);
            dst.Write(grown, 0, grown.Length);
            // Skips the old moov in the source so that everything after it is copied unchanged.
            src.Position = moovPos + moov.Length;
            src.CopyTo(dst);
        }
        File.Delete(mp4Path);
        File.Move(tmp, mp4Path);
    }

    /// <summary>True when a track of the MP4/MOV carries the spherical box. False for anything else.</summary>
    public static bool HasSphericalXmp(string path)
    {
        try
        {
            // A file without a readable moov counts as not spherical, and IOExceptions also give
            // false.
            if (ReadMoov(path) is not var (moov, _)) return false;
            return Boxes(moov, 8, moov.Length).Any(b => b.Type == "trak" && HasSphericalBox(moov, b));
        }
        catch (IOException) { return false; }
    }

    private sealed record Box(string Type, int Start, int Header, long Size);

    /// <summary>
    /// Looks only at the trak's direct children, which is where InjectXmp puts the box. A uuid box
    /// qualifies when its first 16 body bytes equal SphericalUuid.
    /// </summary>
    private static bool HasSphericalBox(byte[] moov, Box trak) =>
        Boxes(moov, trak.Start + trak.Header, trak.Start + (int)trak.Size).Any(b =>
            b.Type == "uuid" && b.Size >= b.Header + 16 && moov.Skip(b.Start + b.Header).Take(16).SequenceEqual(SphericalUuid));

    /// <summary>
    /// The hdlr body holds a version and flags word, a pre-defined word, then the 4-character
    /// handler type at body offset 8. The size check keeps that read inside the box.
    /// </summary>
    private static bool IsVideoTrak(byte[] moov, Box trak) =>
        Boxes(moov, trak.Start + trak.Header, trak.Start + (int)trak.Size, deep: true)
            .Any(b => b.Type == "hdlr" && b.Size >= b.Header + 12
                      && Encoding.ASCII.GetString(moov, b.Start + b.Header + 8, 4) == "vide");

    /// <summary>Boxes between two offsets of a buffer; with <paramref name="deep"/> also those inside containers.</summary>
    private static IEnumerable<Box> Boxes(byte[] buf, int from, int to, bool deep = false)
    {
        for (int p = from; p + 8 <= to;)
        {
            long size = ReadU32(buf, p);
            int header = 8;
            // A size of 1 means a 64-bit size follows the type, giving a 16-byte header. A size of
            // 0 means the box runs to the end of the range.
            if (size == 1 && p + 16 <= to) { size = (long)ReadU64(buf, p + 8); header = 16; }
            else if (size == 0) size = to - p;
            // A size smaller than its header, or one that reaches past the range, ends the walk
            // quietly instead of throwing.
            if (size < header || p + size > to) yield break;
            var box = new Box(Encoding.ASCII.GetString(buf, p + 4, 4), p, header, size);
            yield return box;
            if (deep && Containers.Contains(box.Type))
                foreach (var inner in Boxes(buf, p + header, (int)(p + size), deep: true)) yield return inner;
            p += (int)size;
        }
    }

    /// <summary>The top-level moov box's bytes and file offset, or null when the file is not an ISO media file.</summary>
    private static (byte[] Moov, long Pos)? ReadMoov(string path)
    {
        using var fs = File.OpenRead(path);
        var head = new byte[16];
        // Walks only the top level. A type with non-printable characters, or a size that overruns
        // the file, marks the file as not ISO media and gives null.
        for (long p = 0; p + 8 <= fs.Length;)
        {
            fs.Position = p;
            if (fs.Read(head, 0, 16) < 8) return null;
            long size = ReadU32(head, 0);
            if (size == 1) size = (long)ReadU64(head, 8);
            else if (size == 0) size = fs.Length - p;
            string type = Encoding.ASCII.GetString(head, 4, 4);
            if (size < 8 || p + size > fs.Length || !type.All(c => c >= 32 && c < 127)) return null;
            if (type == "moov")
            {
                // The moov is held in a single array, so a moov larger than int.MaxValue bytes is
                // refused.
                if (size > int.MaxValue) return null;
                var moov = new byte[size];
                fs.Position = p;
                // Read may return fewer bytes than asked, so the loop repeats until the whole box
                // is in. A zero read, meaning the file is shorter than announced, gives null.
                for (int read = 0, n; read < size; read += n)
                    if ((n = fs.Read(moov, read, (int)size - read)) <= 0) return null;
                return (moov, p);
            }
            p += size;
        }
        return null;
    }

    private static void AddToSize(byte[] buf, int start, int delta)
    {
        // A size field of 1 means the real size is the 64-bit value after the type, so that value
        // is grown instead.
        if (ReadU32(buf, start) == 1) WriteU64(buf, start + 8, ReadU64(buf, start + 8) + (ulong)delta);
        else WriteU32(buf, start, ReadU32(buf, start) + (uint)delta);
    }

    private static void CopyBytes(Stream src, Stream dst, long count)
    {
        var buf = new byte[1 << 16];
        // Copies exactly count bytes, or fewer if the stream ends first.
        for (int n; count > 0 && (n = src.Read(buf, 0, (int)Math.Min(buf.Length, count))) > 0; count -= n)
            dst.Write(buf, 0, n);
    }

    /// <summary>
    /// Big-endian, as ISO media boxes store their integers.
    /// </summary>
    private static uint ReadU32(byte[] b, int p) => (uint)(b[p] << 24 | b[p + 1] << 16 | b[p + 2] << 8 | b[p + 3]);
    private static ulong ReadU64(byte[] b, int p) => (ulong)ReadU32(b, p) << 32 | ReadU32(b, p + 4);
    private static void WriteU32(byte[] b, int p, uint v) { b[p] = (byte)(v >> 24); b[p + 1] = (byte)(v >> 16); b[p + 2] = (byte)(v >> 8); b[p + 3] = (byte)v; }
    private static void WriteU64(byte[] b, int p, ulong v) { WriteU32(b, p, (uint)(v >> 32)); WriteU32(b, p + 4, (uint)v); }
}

/// <summary>The library's own name for the spherical-metadata check.</summary>
public static class SphericalFallback
{
    /// <summary>
    /// Forwards to SphericalMetadata.HasSphericalXmp and returns its answer unchanged.
    /// </summary>
    public static bool HasSphericalXmp(string path) => SphericalMetadata.HasSphericalXmp(path);
}
