/*
 * Immutable record holding one network interface's name, MAC address, IP address and subnet mask.
 */
namespace TorbeBex;

public record NetworkInterfaceMetaData(
    string DeviceName,
    string MacAddress,
    string IpAddress,
    string SubnetMask);
