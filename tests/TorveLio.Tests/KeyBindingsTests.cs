/*
 * The bindings file for both runtimes, its import, conflicts, the old layout's migration and key
 * checks.
 */
namespace TorveLio.Tests;

public sealed class KeyBindingsTests
{
    [Fact]
    public void BuildWritesVodkaBindingsWithSchemeDefaults()
    {
        // "q, Q, Mouse5" names q twice in different case. The written "RB = q, Mouse5" shows the
        // duplicate dropped and the first spelling kept. Percent 200 and the "padrao" scheme are
        // expected to give AimSensitivity 0.003 and click sprint. Actions left unbound get scheme
        // defaults, such as "Space, Enter" for A or "none" for Dive.
        var text = KeyBindings.Build(EngineChoice.Vodka, new Dictionary<string, string> { ["RB"] = "q, Q, Mouse5" }, 200, "padrao");
        var lines = text.Split('\n', StringSplitOptions.TrimEntries);
        Assert.Equal("[Bindings]", lines[0]);
        Assert.Contains("AimSensitivity = 0.003", lines);
        Assert.Contains("SprintMode = click", lines);
        Assert.Contains("RB = q, Mouse5", lines);
        Assert.Contains("A = Space, Enter", lines);
        Assert.Contains("Dive = none", lines);
    }

    [Fact]
    public void BuildWritesLarpCityNames()
    {
        // Called without percent or scheme, the LarpCity file has no INI section and starts with
        // "profile = custom". It uses its own snake_case names, mapping LT to aim_key.
        var lines = KeyBindings.Build(EngineChoice.LarpCity, new Dictionary<string, string> { ["LT"] = "Mouse1" }).Split('\n', StringSplitOptions.TrimEntries);
        Assert.Equal("profile = custom", lines[0]);
        Assert.Contains("aim_key = Mouse1", lines);
        Assert.Contains("move_up = W", lines);
        Assert.Contains("flight_gear = G", lines);
        Assert.DoesNotContain("[Bindings]", lines);
    }

    [Fact]
    public void ReadVodkaIniReadsBackWhatBuildWrote()
    {
        // Switching to CRLF checks that the reader copes with Windows line endings. The round trip
        // must return the percent, the changed LB keys and the "classico" default for A, which is
        // "Shift, Enter" rather than the "padrao" default.
        var (bindings, percent) = KeyBindings.ReadVodkaIni(KeyBindings.Build(EngineChoice.Vodka, new Dictionary<string, string> { ["LB"] = "Tab, 1" }, 250, "classico").Replace("\n", "\r\n"));
        Assert.Equal(250, percent);
        Assert.Equal("Tab, 1", bindings["LB"]);
        Assert.Equal("Shift, Enter", bindings["A"]);
    }

    [Fact]
    public void ConflictsReportSharedKeysButNotAllowedPairs()
    {
        // Each entry is (id, label, keys). X and Handbrake share Space in different case, yet they
        // are not reported, so that pair is allowed. RB and LB share q, which is reported once as
        // "Q" with LB's label first.
        var conflicts = KeyBindings.Conflicts([
            ("X", "Pular · Esquivar", "Space"),
            ("Handbrake", "Freio de mão", "space"),
            ("RB", "Cobertura", "Q, Mouse5"),
            ("LB", "Roda de armas", "Tab, q")]);
        Assert.Equal(["Q: Roda de armas e Cobertura"], conflicts);
    }

    [Fact]
    public void MigrateSwapsTheOldFpsLayout()
    {
        // The old layout flag swaps the Shift and Ctrl keys between A and LS, and A keeps Enter.
        // Migration then clears the flag and sets the "padrao" scheme.
        var settings = new LauncherSettings
        {
            FpsControllerLayout = true,
            Bindings = { ["Vodka"] = new() { ["A"] = "Shift, Enter", ["LS"] = "Ctrl" } }
        };
        KeyBindings.Migrate(settings);
        Assert.Equal("Ctrl, Enter", settings.Bindings["Vodka"]["A"]);
        Assert.Equal("Shift", settings.Bindings["Vodka"]["LS"]);
        Assert.Equal("padrao", settings.ControllerScheme);
        Assert.False(settings.FpsControllerLayout);
    }

    [Fact]
    public void NormalizeRefusesAnUnknownKey()
    {
        var error = Assert.Throws<ArgumentException>(() => KeyBindings.Normalize("W, Banana", EngineChoice.Vodka));
        Assert.Contains("Banana", error.Message);
    }

    [Fact]
    public void CapturedKeysAreNamesThatNormalizeAccepts()
    {
        // Virtual-key codes 162, 46, 112 and 65 come out as Ctrl, 0x2E (46 in hex), F1 and A, and
        // Normalize accepts every one of them. Whatever code 255 yields, Normalize refuses it.
        Assert.Equal("Ctrl, 0x2E, F1, A", KeyBindings.Normalize(string.Join(",", new[] { 162, 46, 112, 65 }.Select(KeyBindings.VirtualKey)), EngineChoice.LarpCity));
        Assert.Throws<ArgumentException>(() => KeyBindings.Normalize(KeyBindings.VirtualKey(255), EngineChoice.Vodka));
    }

    [Fact]
    public void ActionsFollowTheSchemeOnlyForVodka()
    {
        // The "canhoto" scheme puts the fire action on LT with Mouse1. An unknown scheme falls
        // back to the standard default for A. LarpCity's action list is the same whatever scheme
        // is given.
        var leftHanded = KeyBindings.Actions(EngineChoice.Vodka, "canhoto").ToDictionary(action => action.Id);
        Assert.Equal("Mouse1", leftHanded["LT"].Default);
        Assert.StartsWith("Atirar", leftHanded["LT"].Action);
        Assert.Equal("Pausar", leftHanded["Menu"].Action);
        Assert.Equal("Space, Enter", KeyBindings.Actions(EngineChoice.Vodka, "desconhecido").Single(action => action.Id == "A").Default);
        Assert.Equal(KeyBindings.Actions(EngineChoice.LarpCity), KeyBindings.Actions(EngineChoice.LarpCity, "canhoto"));
    }
}
