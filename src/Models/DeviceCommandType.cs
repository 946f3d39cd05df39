/*
 * Lists the two commands a device command can carry: shutdown or sleep.
 */
namespace TorbeBex;

public enum DeviceCommandType
{
    Shutdown,
    Sleep
}
