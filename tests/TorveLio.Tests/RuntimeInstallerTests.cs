/*
 * Archive extraction checks, the installed runtime's pointer and verification, and the choice of
 * each vendor's release asset.
 */
using System.IO.Compression;
using System.Text.Json;

namespace TorveLio.Tests;

public sealed class RuntimeInstallerTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folder, removed in Dispose.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("torvelio-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Builds a one-entry zip holding the text "conteúdo" under a unique name. A given Unix mode
    /// goes into the upper 16 bits of ExternalAttributes, where zip archives keep Unix file modes.
    /// </summary>
    string Zip(string entryName, int? unixMode = null)
    {
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".zip");
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        var entry = archive.CreateEntry(entryName);
        if (unixMode is { } mode) entry.ExternalAttributes = mode << 16;
        using (var writer = new StreamWriter(entry.Open())) writer.Write("conteúdo");
        return path;
    }

    [Fact]
    public void ExtractRefusesAnEntryOutsideTheFolderAndALink()
    {
        var output = Path.Combine(folder, "saida");
        Assert.Throws<IOException>(() => RuntimeInstaller.Extract(Zip("../fora.txt"), output, CancellationToken.None));
        // The entry with mode 0xA1FF is the link case. Both it and a "../" path must be refused,
        // and the later assertion shows nothing landed beside the output folder.
        Assert.Throws<IOException>(() => RuntimeInstaller.Extract(Zip("link", 0xA1FF), output, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(folder, "fora.txt")));
        // An ordinary nested entry is extracted with its subfolder created.
        RuntimeInstaller.Extract(Zip("bin/vodka.exe"), output, CancellationToken.None);
        Assert.True(File.Exists(Path.Combine(output, "bin", "vodka.exe")));
    }

    [Fact]
    public async Task CurrentAndVerifyNoticeChangedOrMissingFiles()
    {
        var installer = new RuntimeInstaller(folder);
        var install = Path.Combine(installer.Root, "Vodka-Nvidia-v0.5.0-1a2b3c4d");
        // Filling the install with these files plus vodka.exe lets verification pass first.
        // Removing SDL3.dll must then fail with that name in the message.
        string[] libraries = [@"D3D12\D3D12Core.dll", "SDL3.dll", @"fsr\amd_fidelityfx_loader_dx12.dll", @"dlss\nvngx_dlss.dll", @"streamline\sl.interposer.dll"];
        Directory.CreateDirectory(install);
        foreach (var file in libraries.Append("vodka.exe")) File.WriteAllText(Path.Combine(install, file), file);
        var exe = Path.Combine(install, "vodka.exe");
        var receipt = new RuntimeReceipt(EngineChoice.Vodka, GpuVendor.Nvidia, "v0.5.0", false, Path.GetFileName(install), "vodka.exe",
            await RuntimeInstaller.FileHashAsync(exe, CancellationToken.None), new string('a', 64));
        // The receipt file is named after engine and vendor inside Root. Current reads it, so
        // asking for another vendor finds no receipt and gives null.
        File.WriteAllText(Path.Combine(installer.Root, "Vodka-Nvidia.json"), JsonSerializer.Serialize(receipt));

        Assert.Equal(receipt, installer.Current(EngineChoice.Vodka, GpuVendor.Nvidia));
        Assert.Null(installer.Current(EngineChoice.Vodka, GpuVendor.Amd));
        await installer.VerifyAsync(receipt, CancellationToken.None);
        File.Delete(Path.Combine(install, "SDL3.dll"));
        Assert.Contains("SDL3.dll", (await Assert.ThrowsAsync<IOException>(() => installer.VerifyAsync(receipt, CancellationToken.None))).Message);
        // Appending to the exe after it was hashed must be reported with "mudou". Once the exe is
        // gone, Current returns null and VerifyAsync still throws.
        File.AppendAllText(exe, "alterado");
        Assert.Contains("mudou", (await Assert.ThrowsAsync<IOException>(() => installer.VerifyAsync(receipt, CancellationToken.None))).Message);
        File.Delete(exe);
        Assert.Null(installer.Current(EngineChoice.Vodka, GpuVendor.Nvidia));
        await Assert.ThrowsAsync<IOException>(() => installer.VerifyAsync(receipt, CancellationToken.None));
    }

    [Fact]
    public void IsPackagePicksOnlyTheVendorsAsset()
    {
        // Vodka's single win64 asset is accepted only for Nvidia. LarpCity assets are told apart
        // by "amd" or "arc" in the name, with the plain FULL asset for Nvidia and arc for Intel.
        Assert.True(RuntimeInstaller.IsPackage(EngineChoice.Vodka, GpuVendor.Nvidia, "vodka-win64.zip"));
        Assert.False(RuntimeInstaller.IsPackage(EngineChoice.Vodka, GpuVendor.Amd, "vodka-win64.zip"));
        Assert.True(RuntimeInstaller.IsPackage(EngineChoice.LarpCity, GpuVendor.Nvidia, "larp-1.2-windows-FULL.zip"));
        Assert.False(RuntimeInstaller.IsPackage(EngineChoice.LarpCity, GpuVendor.Nvidia, "larp-1.2-windows-amd-FULL.zip"));
        Assert.True(RuntimeInstaller.IsPackage(EngineChoice.LarpCity, GpuVendor.Amd, "larp-1.2-windows-amd-FULL.zip"));
        Assert.False(RuntimeInstaller.IsPackage(EngineChoice.LarpCity, GpuVendor.Amd, "larp-1.2-windows-arc-FULL.zip"));
        Assert.True(RuntimeInstaller.IsPackage(EngineChoice.LarpCity, GpuVendor.Intel, "larp-1.2-windows-arc-FULL.zip"));
    }
}
