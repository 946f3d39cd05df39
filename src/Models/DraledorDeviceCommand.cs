/*
 * Immutable record pairing a device MAC address with a command type.
 */
namespace TorbeBex;

public record DraledorDeviceCommand(
    string MacAddress,
    DeviceCommandType Command);
