/*
 * Names the local assistant tool that Diagnostics runs.
 */
namespace TorveLio;

internal enum AssistantProvider { Codex, Claude }
