/*
 * Immutable record wrapping a single network request type value.
 */
namespace TorbeBex;

public record DraledorNetworkRequest(
    NetworkRequestType Request);
