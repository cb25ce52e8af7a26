/*
 * Settings file, save profiles, the game folder and magnet checks, and INI merging of LauncherStore.
 */
namespace TorveLio.Tests;

public sealed class LauncherStoreTests : IDisposable
{
    /// <summary>
    /// Each test works in its own temporary home folder, removed in Dispose.
    /// </summary>
    readonly string home = Directory.CreateTempSubdirectory("torvelio-").FullName;

    public void Dispose() => Directory.Delete(home, true);

    [Fact]
    public void NewHomeGetsSettingsWithOneProfile()
    {
        // The first store writes launcher.json with one profile. A second store reading the same
        // folder must load an equal single profile, which shows the settings reached disk.
        var store = new LauncherStore(home);
        var again = new LauncherStore(home);
        Assert.True(File.Exists(Path.Combine(home, "launcher.json")));
        Assert.Equal(store.CurrentProfile, Assert.Single(again.Settings.Profiles));
        Assert.True(Directory.Exists(Path.Combine(store.ProfileDirectory(store.CurrentProfile.Id), LauncherStore.TitleId)));
    }

    [Fact]
    public void CorruptSettingsAreKeptAside()
    {
        // Unparseable settings are moved to a file matching launcher.json.*.invalid with their
        // text intact, and the store starts over with one profile.
        File.WriteAllText(Path.Combine(home, "launcher.json"), "{ broken");
        var store = new LauncherStore(home);
        Assert.Equal("{ broken", File.ReadAllText(Assert.Single(Directory.GetFiles(home, "launcher.json.*.invalid"))));
        Assert.Single(store.Settings.Profiles);
    }

    [Fact]
    public void ProfilesAreCreatedImportedAndExported()
    {
        var store = new LauncherStore(home);
        // Creating a profile also selects it.
        var created = store.CreateProfile("Segundo");
        Assert.Equal(created.Id, store.Settings.SelectedProfile);
        // An import source holds data/<TitleId>. Its files are copied into the new profile's
        // TitleId folder, and ExportProfile copies them out again and returns the exported folder.
        // All three profiles (the first one, Segundo and Importado) must survive a reload.
        var source = Path.Combine(home, "origem", "data", LauncherStore.TitleId);
        Directory.CreateDirectory(Path.Combine(source, "saves"));
        File.WriteAllText(Path.Combine(source, "saves", "slot1.sav"), "jogo");
        var imported = store.CreateProfile("Importado", Path.Combine(home, "origem"));
        Assert.Equal("jogo", File.ReadAllText(Path.Combine(store.ProfileDirectory(imported.Id), LauncherStore.TitleId, "saves", "slot1.sav")));
        var exported = store.ExportProfile(imported.Id, Path.Combine(home, "copias"));
        Assert.Equal("jogo", File.ReadAllText(Path.Combine(exported, LauncherStore.TitleId, "saves", "slot1.sav")));
        Assert.Equal(3, new LauncherStore(home).Settings.Profiles.Count);
    }

    [Fact]
    public void RenameRefusesAnotherProfilesName()
    {
        var store = new LauncherStore(home);
        var second = store.CreateProfile("Segundo");
        // A name clashing with another profile, here given with surrounding spaces, is refused.
        // Changing only the case of the profile's own name is allowed.
        Assert.Throws<ArgumentException>(() => store.RenameProfile(second.Id, " padrão "));
        store.RenameProfile(second.Id, "SEGUNDO");
        Assert.Equal("SEGUNDO", store.CurrentProfile.Name);
    }

    [Fact]
    public void GameFolderMustHoldTheGame()
    {
        // GameFile throws until GameExe exists in the folder, and it trims trailing spaces from
        // the given folder path.
        Assert.Throws<FileNotFoundException>(() => LauncherStore.GameFile(home));
        File.WriteAllText(Path.Combine(home, LauncherStore.GameExe), "");
        Assert.Equal(Path.Combine(home, LauncherStore.GameExe), LauncherStore.GameFile(home + " "));
    }

    [Fact]
    public void MagnetNeedsATorrentHash()
    {
        // A btih hash of 40 characters passes and a leading space is trimmed, while 39 characters
        // are refused.
        var good = "magnet:?xt=urn:btih:" + new string('a', 40) + "&dn=jogo";
        Assert.Equal("magnet", LauncherStore.ParseMagnet(" " + good).Scheme);
        Assert.Throws<ArgumentException>(() => LauncherStore.ParseMagnet("magnet:?xt=urn:btih:" + new string('a', 39)));
    }

    [Fact]
    public void UpdateIniDropsOnlyUnchangedPreviousValues()
    {
        var path = Path.Combine(home, "settings.ini");
        // The last argument holds previous values. vsync still equals its previous "on", despite
        // its trailing comment, so it is dropped. hdr changed from the previous "on" to "off" and
        // is kept. resolution is overwritten in place and reflex is appended.
        File.WriteAllText(path, "[video]\nvsync = on ; antigo\nhdr = off\nresolution = 1280x720\n");
        LauncherStore.UpdateIni(path, new() { ["resolution"] = "1920x1080", ["reflex"] = "on" },
            new Dictionary<string, string> { ["vsync"] = "on", ["hdr"] = "on" });
        Assert.Equal(["[video]", "hdr = off", "resolution = 1920x1080", "reflex = on"], File.ReadAllLines(path));
    }
}
