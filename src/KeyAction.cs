/*
 * One bindable action: its id, the section and text shown, the controller label and the default
 * key list.
 */
namespace TorveLio;

public sealed record KeyAction(string Id, string Section, string Action, string Controller, string Default);
