/*
 * The bundled option catalogue, the check of saved choices and the picture file that ApplyPicture
 * writes.
 */
namespace TorveLio.Tests;

public sealed class TurboOptionsTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("torvelio-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void CatalogueLoadsWithControlsThatBuildWrites()
    {
        // Distinct keeps first-seen order, so the catalogue must list its groups in this order.
        Assert.Equal(["Imagem", "Controles", "Experimental"], TurboOptions.All.Select(option => option.Group).Distinct());
        // Every Controles option must appear as a "key = " line in the Vodka file that Build
        // writes with empty binding and extra dictionaries.
        var lines = KeyBindings.Build(EngineChoice.Vodka, new Dictionary<string, string>(), 100, "padrao", new Dictionary<string, string>()).Split('\n');
        Assert.All(TurboOptions.All.Where(option => option.Group == "Controles"), option => Assert.Contains(lines, line => line.StartsWith(option.Key + " = ")));
    }

    [Fact]
    public void ValidatedKeepsOnlyKnownChoicesOfTheSide()
    {
        // A choice is kept only when its key belongs to the requested side and its value is
        // allowed. draw_distance "extreme" is dropped for its value and "unknown" for its key.
        // With false the picture choice stays, and with true the control choice SprintMode stays.
        var saved = new Dictionary<string, string> { ["ray_reconstruction"] = "on", ["draw_distance"] = "extreme", ["unknown"] = "on", ["SprintMode"] = "hold" };
        Assert.Equal(new Dictionary<string, string> { ["ray_reconstruction"] = "on" }, TurboOptions.Validated(saved, false));
        Assert.Equal(new Dictionary<string, string> { ["SprintMode"] = "hold" }, TurboOptions.Validated(saved, true));
    }

    [Fact]
    public void ApplyPictureWritesSettingsAndRemovesWhatItNoLongerWrites()
    {
        var path = Path.Combine(folder, "settings.ini");
        // An unrelated line already in the file must survive both writes.
        File.WriteAllText(path, "player_name = Ana\n");
        var graphics = new GraphicsProfile { Resolution = "1600x900", TurboOptions = { ["draw_distance"] = "high" } };
        // With true, 1600x900 is expected as 1664x936, each side 4% larger. The sidecar file at
        // the same path plus ".calterex" records draw_distance, and the later call with false
        // removes that line.
        TurboOptions.ApplyPicture(path, graphics, true);
        var lines = File.ReadAllLines(path);
        Assert.Contains("player_name = Ana", lines);
        Assert.Contains("resolution = 1664x936", lines);
        Assert.Contains("draw_distance = high", lines);
        Assert.Contains("draw_distance", File.ReadAllText(path + ".calterex"));
        TurboOptions.ApplyPicture(path, graphics, false);
        Assert.DoesNotContain("draw_distance = high", File.ReadAllLines(path));
        Assert.Contains("player_name = Ana", File.ReadAllLines(path));
    }

    [Fact]
    public void ApplyPictureTranslatesTheGraphicsChoices()
    {
        var path = Path.Combine(folder, "settings.ini");
        var graphics = new GraphicsProfile { FrameGeneration = "dlss3", FrameLimit = 40, TextureDetail = "-1", ReflexBoost = true, Sharpening = "0", DisplayMode = "windowed" };
        // The profile from ForSafeTurboStartup writes frame generation off. The final assertion
        // shows the original keeps its "dlss3" choice.
        TurboOptions.ApplyPicture(path, graphics.ForSafeTurboStartup(), false);
        Assert.Contains("frame_generation = off", File.ReadAllLines(path));
        TurboOptions.ApplyPicture(path, graphics, false);
        var lines = File.ReadAllLines(path);
        // dlss3 becomes the dlss generator at 3x, FrameLimit 40 becomes frame_rate, texture "-1"
        // becomes one level down, ReflexBoost becomes boost, and sharpening "0" becomes off.
        // Order() sorts the matched lines, so line order in the file does not matter.
        Assert.Equal(["display_mode = windowed", "frame_generation = 3x", "frame_generator = dlss", "frame_rate = 40", "reflex = boost", "texture_detail = 1 level down", "upscaler_sharpening = off"],
            lines.Where(line => line.StartsWith("frame_") || line.StartsWith("texture") || line.StartsWith("reflex") || line.StartsWith("upscaler_sharpening") || line.StartsWith("display")).Order());
        Assert.Equal("dlss3", graphics.FrameGeneration);
    }
}
