// Stands in for WpdMtp, the Windows Portable Devices (MTP) layer: one camera connected over USB is played by the
// folder that DORDARIA_MTP_CAMERA_DIR names (its files are the camera's objects, their modified time the date the
// camera reports). No setting: no MTP here. It hands out the program's MtpDevice/MtpFile, so src/DordaRia.csproj
// compiles this file into DordaRia.
using System.IO;

namespace DordaRia.Sections.Sync;

public static class WpdMtp
{
    static string Root => Environment.GetEnvironmentVariable("DORDARIA_MTP_CAMERA_DIR") ?? "";

    public static bool IsAvailable => Root.Length > 0;

    public static Task<IReadOnlyList<MtpDevice>> ListDevicesAsync()
    {
        IReadOnlyList<MtpDevice> found = Directory.Exists(Root)
            ? new[] { new MtpDevice { DeviceId = Path.GetFullPath(Root), FriendlyName = new DirectoryInfo(Root).Name } }
            : Array.Empty<MtpDevice>();
        return Task.FromResult(found);
    }

    public static Task<List<MtpFile>> ListFilesAsync(string deviceId, CancellationToken ct) => Task.Run(() =>
        Directory.EnumerateFiles(Device(deviceId), "*", SearchOption.AllDirectories).Select(f =>
        {
            ct.ThrowIfCancellationRequested();
            var fi = new FileInfo(f);
            return new MtpFile { DeviceId = deviceId, ObjectId = f.Substring(deviceId.Length).TrimStart('/', '\\'),
                Name = fi.Name, Size = fi.Length, Date = fi.LastWriteTime };
        }).ToList(), ct);

    public static async Task DownloadAsync(string deviceId, string objectId, string destPath, IProgress<double> progress, CancellationToken ct)
    {
        using var src = File.OpenRead(Object(deviceId, objectId));
        using var dst = File.Create(destPath);
        var buffer = new byte[256 * 1024];
        for (int n; (n = await src.ReadAsync(buffer, 0, buffer.Length, ct)) > 0;)
        {
            await dst.WriteAsync(buffer, 0, n, ct);
            progress?.Report(src.Length > 0 ? (double)src.Position / src.Length : 1);
        }
    }

    public static Task DeleteAsync(string deviceId, string objectId) => Task.Run(() => File.Delete(Object(deviceId, objectId)));

    static string Device(string deviceId) => IsAvailable && Directory.Exists(deviceId) && deviceId == Path.GetFullPath(Root)
        ? deviceId : throw new IOException("The camera is no longer connected.");

    static string Object(string deviceId, string objectId)
    {
        var path = Path.Combine(Device(deviceId), objectId);
        return File.Exists(path) ? path : throw new FileNotFoundException("The camera no longer has " + objectId + ".");
    }
}
