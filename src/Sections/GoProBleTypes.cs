/*
 * Holds a scan result's name, Bluetooth address and signal strength, and an exception carrying an
 * error code.
 */
namespace DordaRia.Sections;

public sealed record DiscoveredCamera(
    string Name,
    ulong BluetoothAddress,
    short SignalDbm);

public sealed class GoProBleException
    : Exception
{
    /// <summary>
    /// Set only in the constructor, so it never changes afterwards.
    /// </summary>
    public GoProBleError              Error { get; }

    public GoProBleException(GoProBleError error, string message, Exception? inner = null)
        : base(message, inner)
    {
        Error = error;
    }
}
