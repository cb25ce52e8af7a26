/*
 * Names the runtime that starts the game; None means that no runtime was chosen yet.
 */
namespace TorveLio;

public enum EngineChoice { None, Vodka, LarpCity }
