/*
 * Lists the network request kinds; the only one asks for interfaces.
 */
namespace TorbeBex;

public enum NetworkRequestType
{
    NetworkInterfaces
}
