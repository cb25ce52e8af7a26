/*
 * Carries a progress message; Percent stays null when no percentage applies.
 */
namespace TorveLio;

public sealed record InstallStatus(string Message, double? Percent = null);
