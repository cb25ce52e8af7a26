/*
 * Says where a startup entry lives: a value of the Run registry key or a shortcut in the Startup
 * folder.
 */
namespace TorveLio;

internal enum StartupSource { Registry, Shortcut }
