namespace DordaRia.Sections.Sync;

/// <summary>An MTP device found by device enumeration (e.g. a connected GoPro in its USB mode).</summary>
public sealed class MtpDevice
{
    /// <summary>
    /// Empty by default instead of null, so consumers can compare and format these ids without null
    /// checks.
    /// </summary>
    public string DeviceId { get; init; } = "";   // opaque device id
    public string FriendlyName { get; init; } = "";
}

/// <summary>A media object on an MTP device.</summary>
public sealed class MtpFile
{
    public string DeviceId { get; init; } = "";
    public string ObjectId { get; init; } = "";   // MTP object id
    public string Name { get; init; } = "";
    public long Size { get; init; }
    public DateTime Date { get; init; }            // local date the camera took / registered the file
}
