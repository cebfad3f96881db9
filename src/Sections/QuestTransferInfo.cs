namespace DordaRia.Sections;

/// <summary>
/// One in-flight video stream inside the local Quest-share HTTP server.
/// </summary>
public sealed class QuestTransferInfo
{
    /// <summary>Display name being streamed.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Bytes already pushed to the network stream for this transfer.</summary>
    public long BytesSent;

    /// <summary>Total size of the underlying file in bytes (0 when unknown).</summary>
    public long TotalBytes;

    /// <summary>0..1 progress fraction, computed against <see cref="TotalBytes"/>.</summary>
    public double Fraction => TotalBytes > 0 ? (double)BytesSent / TotalBytes : 0;
}
