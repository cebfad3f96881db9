/*
 * Three enums: preset groups with ushort codes 1000–1002, byte command statuses 0–2, and ten error
 * kinds numbered by order from 0.
 */
namespace DordaRia.Sections;

public enum GoProPresetGroup : ushort { Video = 1000, Photo = 1001, Timelapse = 1002 }

public enum GoProCommandStatus : byte { Success = 0, Error = 1, InvalidParameter = 2 }

public enum GoProBleError
{
    NoRadio, DeviceUnreachable, PairingFailed, ServiceNotFound, CharacteristicNotFound,
    NotificationsFailed, NotConnected, CommandRejected, WriteFailed, ResponseTimeout
}
