/*
 * One optional Windows service of the catalogue: service name, display name and what stops when it
 * is disabled.
 */
namespace TorveLio;

internal sealed record ServiceInfo(string Name, string DisplayName, string Description);
