/*
 * Finds, downloads and installs versioned runtime packages from GitHub releases, and fetches a
 * separate GPU profile utility the same way. LatestAsync picks a release asset and its published
 * SHA-256; InstallAsync downloads it into a staging folder under Root, extracts it with path and
 * size checks, adds support libraries, then moves the result to a versioned folder. A per-engine,
 * per-vendor JSON pointer file records the active install, and Current reads it back. VerifyAsync
 * rechecks the recorded executable hash and the required library files. All network traffic goes
 * through one shared HttpClient.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorveLio;

/// <summary>Downloads hash-verified GitHub release archives and keeps versioned copies.</summary>
public sealed class RuntimeInstaller
{
    /// <summary>
    /// One client is shared by every download and API call, so its default headers and timeout
    /// apply to all of them.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private const string SdlUrl = "https://github.com/libsdl-org/SDL/releases/download/release-3.4.20/SDL3-3.4.20-win32-x64.zip";
    private const string SdlSha = "368BED8B24E44AD9EA372990814F2343FCFB9E468ABB7F8F4A3BC146C7304752";

    public string Root { get; }
    public RuntimeInstaller(string library) => Root = Path.Combine(Path.GetFullPath(library), "Motores");

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("TorveLio/1.0");
        // This Accept value asks the GitHub API for its JSON media type. The same header is also
        // sent on asset downloads.
        client.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
        return client;
    }

    /// <summary>
    /// The pointer file for an engine and vendor pair sits at Root/{engine}-{vendor}.json, so each
    /// pair has at most one active install.
    /// </summary>
    private string Pointer(EngineChoice engine, GpuVendor vendor) => Path.Combine(Root, $"{engine}-{vendor}.json");

    /// <summary>
    /// Returns null when the pointer is missing, is not valid JSON, or names a different engine or
    /// vendor. It also returns null when DirectoryFor or Executable rejects the stored fields, or
    /// when the executable file is gone.
    /// </summary>
    public RuntimeReceipt? Current(EngineChoice engine, GpuVendor vendor)
    {
        var pointer = Pointer(engine, vendor);
        if (!File.Exists(pointer)) return null;
        try
        {
            var receipt = JsonSerializer.Deserialize<RuntimeReceipt>(File.ReadAllText(pointer));
            if (receipt == null || receipt.Engine != engine || receipt.Vendor != vendor) return null;
            return File.Exists(Executable(receipt)) ? receipt : null;
        }
        catch (JsonException) { return null; } catch (ArgumentException) { return null; }
    }

    public string DirectoryFor(RuntimeReceipt receipt)
    {
        // The pattern requires 2 to 111 characters and forbids separators and colons, so the
        // folder can only be a direct child of Root.
        if (!Regex.IsMatch(receipt.FolderName, "^[A-Za-z0-9][A-Za-z0-9._-]{1,110}$")) throw new ArgumentException("Registro de instalação inválido.");
        return Path.Combine(Root, receipt.FolderName);
    }
    public string Executable(RuntimeReceipt receipt)
    {
        // Only the fixed relative path for each engine is accepted, so a stored receipt cannot
        // point the launcher at some other file.
        var expected = receipt.Engine == EngineChoice.Vodka ? "vodka.exe" : @"bin\larp.exe";
        if (!receipt.ExeRelative.Equals(expected, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Executável do registro inválido.");
        return Path.Combine(DirectoryFor(receipt), expected);
    }

    public async Task<ReleasePackage> LatestAsync(EngineChoice engine, GpuVendor vendor, bool previews, CancellationToken token)
    {
        // When LicenseAccess.Commercial is set, the choice is left entirely to ApprovedComponents.
        if (LicenseAccess.Commercial) return await ApprovedComponents.LatestAsync(engine, vendor, token);
        if (engine == EngineChoice.None || engine == EngineChoice.Vodka && vendor != GpuVendor.Nvidia) throw new ArgumentException("Selecione um motor compatível.");
        var repo = engine == EngineChoice.Vodka ? "skuza-oss/vodka" : "larpcity/larp";
        // Only the 60 most recent releases are read. Drafts are always skipped, prereleases are
        // kept only when previews is true, and the newest publication date is tried first.
        foreach (var release in (await Http.GetFromJsonAsync<List<GithubRelease>>($"https://api.github.com/repos/{repo}/releases?per_page=60", token) ?? []).Where(r => !r.Draft && (previews || !r.Prerelease)).OrderByDescending(r => r.Published))
        {
            var asset = release.Assets.FirstOrDefault(a => IsPackage(engine, vendor, a.Name));
            // Releases without a matching asset, or whose tag does not fit the pattern, are
            // skipped. An asset that matches but has a bad digest stops the search instead of
            // falling back to an older release.
            if (asset is null || !Regex.IsMatch(release.Tag, "^v[0-9][A-Za-z0-9.-]{1,40}$")) continue;
            if (asset.Digest is null || !Regex.IsMatch(asset.Digest, "^sha256:[a-fA-F0-9]{64}$")) throw new IOException($"A versão {release.Tag} não publicou um SHA-256 verificável.");
            var uri = new Uri(asset.Url);
            // The download URL must be HTTPS on github.com and must sit under this repository's
            // release download path.
            if (uri.Scheme != "https" || uri.Host != "github.com" || !uri.AbsolutePath.StartsWith($"/{repo}/releases/download/", StringComparison.OrdinalIgnoreCase)) throw new IOException("Endereço de distribuição inesperado.");
            // Digest[7..] removes the "sha256:" prefix, so "sha256:ab…" keeps only the 64 hex
            // digits.
            return new(engine, vendor, release.Tag, asset.Name, uri, asset.Digest[7..], release.Prerelease);
        }
        throw new IOException("Nenhum pacote Windows foi encontrado para essa GPU e canal de versões.");
    }

    public static bool IsPackage(EngineChoice engine, GpuVendor vendor, string name)
    {
        if (engine == EngineChoice.Vodka) return vendor == GpuVendor.Nvidia && name.Equals("vodka-win64.zip", StringComparison.OrdinalIgnoreCase);
        // The suffixes cannot overlap. "x-windows-amd-FULL.zip" does not end with
        // "-windows-FULL.zip", so an AMD asset is never taken for an NVIDIA one.
        return vendor switch
        {
            GpuVendor.Amd => name.EndsWith("-windows-amd-FULL.zip", StringComparison.OrdinalIgnoreCase),
            GpuVendor.Intel => name.EndsWith("-windows-arc-FULL.zip", StringComparison.OrdinalIgnoreCase),
            GpuVendor.Nvidia => name.EndsWith("-windows-FULL.zip", StringComparison.OrdinalIgnoreCase) || name.EndsWith("-windows-nvidia-FULL.zip", StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    public async Task<RuntimeReceipt> InstallAsync(ReleasePackage offer, IProgress<InstallStatus> progress, CancellationToken token)
    {
        var existing = Current(offer.Engine, offer.Vendor);
        // An install is reused only when it came from the same archive hash and still passes
        // VerifyAsync. A verification IOException falls through to a full reinstall.
        if (existing?.ArchiveSha.Equals(offer.Sha256, StringComparison.OrdinalIgnoreCase) == true)
        {
            try { await VerifyAsync(existing, token); progress.Report(new("Componentes já instalados e verificados.", 100)); return existing; }
            catch (IOException) { progress.Report(new("Reinstalando os componentes que falharam na verificação.")); }
        }
        Directory.CreateDirectory(Root);
        // Staging inside Root keeps the later Directory.Move on the same volume. The random name
        // keeps concurrent installs apart.
        var stage = Path.Combine(Root, ".download-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
        try
        {
            var zip = Path.Combine(stage, "motor.zip");
            await DownloadAsync(offer.Url, offer.Sha256, zip, progress, token);
            progress.Report(new("Verificando e extraindo o pacote."));
            var extracted = Path.Combine(stage, "arquivos");
            await Task.Run(() => Extract(zip, extracted, token), token);
            // LarpCity archives are expected to unpack into a top-level "Larp" folder, while Vodka
            // archives unpack directly.
            var folder = offer.Engine == EngineChoice.Vodka ? extracted : Path.Combine(extracted, "Larp");
            var relative = offer.Engine == EngineChoice.Vodka ? "vodka.exe" : @"bin\larp.exe";
            var exe = Path.Combine(folder, relative);
            if (!File.Exists(exe)) throw new IOException("O pacote não contém a estrutura esperada.");
            if (offer.Engine == EngineChoice.Vodka) await InstallVodkaDependenciesAsync(folder, offer.Tag, progress, token);
            else await InstallSdlAsync(Path.Combine(folder, "bin"), stage, progress, token);
            var executableHash = await FileHashAsync(exe, token);
            var build = Path.Combine(folder, "BUILD.txt");
            // The BUILD.txt check runs only for LarpCity and only when the file exists and
            // contains the hash line. Without it, the archive hash alone vouches for the
            // executable.
            if (offer.Engine == EngineChoice.LarpCity && File.Exists(build))
            {
                var manifest = Regex.Match(await File.ReadAllTextAsync(build, token), @"larp\.exe SHA-256:\s*([a-fA-F0-9]{64})");
                if (manifest.Success && !manifest.Groups[1].Value.Equals(executableHash, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("O executável diverge do manifesto incluído no pacote.");
            }
            // The id has the form "LarpCity-Amd-v1.2.3-1a2b3c4d". The random suffix means a
            // reinstall of the same tag gets a new folder.
            var id = $"{offer.Engine}-{offer.Vendor}-{offer.Tag}-{Guid.NewGuid().ToString("N")[..8]}";
            var receipt = new RuntimeReceipt(offer.Engine, offer.Vendor, offer.Tag, offer.Preview, id, relative, executableHash, offer.Sha256);
            // This is the last cancellation point. After the move, the install is committed.
            token.ThrowIfCancellationRequested();
            ValidateDependencies(Path.GetDirectoryName(exe)!, receipt);
            Directory.Move(folder, DirectoryFor(receipt));
            // The pointer is written only after the folder is in place, so Current never sees a
            // receipt whose folder is missing. Earlier versioned folders are not removed here.
            LauncherStore.WriteAtomic(Pointer(offer.Engine, offer.Vendor), JsonSerializer.Serialize(receipt, JsonOptions));
            progress.Report(new("Componentes instalados.", 100));
            return receipt;
        }
        finally { if (LauncherStore.IsInside(stage, Root) && Directory.Exists(stage)) try { Directory.Delete(stage, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    public async Task VerifyAsync(RuntimeReceipt receipt, CancellationToken token)
    {
        var exe = Executable(receipt); var bin = Path.GetDirectoryName(exe)!;
        // exeChanged ends up true exactly when the executable is missing or its hash differs from
        // the receipt. That case throws.
        bool exeChanged = !File.Exists(exe);
        if (!exeChanged)
            exeChanged = !receipt.ExeSha.Equals(await FileHashAsync(exe, token), StringComparison.OrdinalIgnoreCase);
        if (exeChanged) throw new IOException("O executável instalado mudou. Use Baixar e instalar para reparar.");
        // The dependency check runs against the executable's own folder: the package root for
        // Vodka, bin for LarpCity.
        ValidateDependencies(bin, receipt);
    }

    private static void ValidateDependencies(string bin, RuntimeReceipt receipt)
    {
        foreach (var relative in RequiredFiles(receipt))
            if (!File.Exists(Path.Combine(bin, relative))) throw new IOException($"Componente ausente: {relative}. Reinstale o motor.");
    }
    /// <summary>
    /// The base libraries are always required. NVIDIA adds DLSS, Vodka adds Streamline, and the
    /// extra DLSS and XeSS files apply only when TurboOptions.IsSupported returns true.
    /// </summary>
    private static IEnumerable<string> RequiredFiles(RuntimeReceipt receipt)
    {
        yield return @"D3D12\D3D12Core.dll";
        yield return "SDL3.dll";
        yield return @"fsr\amd_fidelityfx_loader_dx12.dll";
        if (receipt.Vendor == GpuVendor.Nvidia) yield return @"dlss\nvngx_dlss.dll";
        if (receipt.Engine == EngineChoice.Vodka) yield return @"streamline\sl.interposer.dll";
        if (TurboOptions.IsSupported(receipt))
        {
            yield return @"dlss\nvngx_dlssd.dll";
            yield return @"xess\libxess.dll"; yield return @"xess\libxess_fg.dll"; yield return @"xess\libxell.dll";
        }
    }

    private static async Task InstallVodkaDependenciesAsync(string folder, string tag, IProgress<InstallStatus> progress, CancellationToken token)
    {
        var script = Path.Combine(folder, "scripts", "get-runtimes.ps1");
        if (!File.Exists(script)) throw new IOException("O instalador oficial de componentes do Vodka está ausente.");
        // PowerShell is started by full path from the system directory, not resolved through PATH.
        var startInfo = new ProcessStartInfo { FileName = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"), WorkingDirectory = folder, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // Pin the module path to Windows PowerShell's own modules so an inherited path from another shell is not used.
        startInfo.Environment["PSModulePath"] = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "Modules");
        var components = "D3D12,DLSS,Streamline,FSR,SDL3";
        // For example, tag "v0.5.2" parses to 0.5.2 and adds DLSSRR and XeSS. A tag such as
        // "v0.5.2-beta" fails to parse and gets only the base set.
        if (Version.TryParse(tag.TrimStart('v'), out var releaseVersion) && releaseVersion >= new Version(0, 5, 2))
            components += ",DLSSRR,XeSS";
        // The trailing "if (-not $?) { exit 1 }" turns a failed script call into a nonzero exit
        // code. ArgumentList passes each argument without manual quoting.
        foreach (var argument in new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "RemoteSigned", "-Command", $"Import-Module Microsoft.PowerShell.Utility,Microsoft.PowerShell.Security -ErrorAction Stop; & {Quote(script)} -Destination {Quote(folder)} -Components {components}; if (-not $?) {{ exit 1 }}" }) startInfo.ArgumentList.Add(argument);
        progress.Report(new("Instalando Direct3D, NVIDIA DLSS/Streamline, AMD FidelityFX e SDL3."));
        using var process = Process.Start(startInfo) ?? throw new IOException("Falha ao iniciar o instalador de componentes.");
        // Drain both pipes concurrently so neither can fill up while waiting for the process to exit.
        var error = process.StandardError.ReadToEndAsync();
        var lines = TrackInstallerAsync(process.StandardOutput, progress);
        try { await process.WaitForExitAsync(token); }
        catch (OperationCanceledException)
        {
            // On cancellation, the whole process tree is killed and awaited before the
            // cancellation is rethrown.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(CancellationToken.None);
            throw;
        }
        await lines;
        var details = await error;
        // Only the last four non-empty stderr lines are put in the message.
        if (process.ExitCode != 0) throw new IOException("Falha ao instalar componentes do Vodka. " + string.Join(" ", details.Split('\n', StringSplitOptions.RemoveEmptyEntries).TakeLast(4)));
    }

    private static async Task TrackInstallerAsync(StreamReader output, IProgress<InstallStatus> progress)
    {
        while (await output.ReadLineAsync() is { } line)
            if (line.Trim().StartsWith("Downloading ", StringComparison.OrdinalIgnoreCase)) progress.Report(new("Baixando " + line.Trim()[12..]));
    }

    private static async Task InstallSdlAsync(string bin, string stage, IProgress<InstallStatus> progress, CancellationToken token)
    {
        // An SDL3.dll already shipped in the package is kept. Otherwise a fixed archive is fetched
        // and checked against its pinned hash.
        if (File.Exists(Path.Combine(bin, "SDL3.dll"))) return;
        progress.Report(new("Baixando SDL3 para suporte a controles."));
        var zip = Path.Combine(stage, "sdl3.zip");
        await DownloadAsync(new Uri(SdlUrl), SdlSha, zip, progress, token);
        using var archive = ZipFile.OpenRead(zip);
        // Single throws unless the archive has exactly one SDL3.dll entry.
        archive.Entries.Single(e => e.Name.Equals("SDL3.dll", StringComparison.OrdinalIgnoreCase)).ExtractToFile(Path.Combine(bin, "SDL3.dll"));
        var license = archive.Entries.FirstOrDefault(e => e.Name.Equals("LICENSE.txt", StringComparison.OrdinalIgnoreCase));
        if (license != null) license.ExtractToFile(Path.Combine(bin, "sdl3-license.txt"), overwrite: true);
    }

    public async Task<string> InstallInspectorAsync(IProgress<InstallStatus> progress, CancellationToken token)
    {
        var release = await Http.GetFromJsonAsync<GithubRelease>("https://api.github.com/repos/Orbmu2k/nvidiaProfileInspector/releases/latest", token) ?? throw new IOException("A publicação do utilitário não está disponível.");
        var asset = release.Assets.SingleOrDefault(a => a.Name == "nvidiaProfileInspector.zip");
        // The regex on an empty string fails, so a null digest is rejected. The URL must be
        // absolute HTTPS on github.com under the utility's own release path.
        if (asset is null || !Regex.IsMatch(asset.Digest ?? "", "^sha256:[a-fA-F0-9]{64}$") || !Uri.TryCreate(asset.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps || url.Host != "github.com" || !url.AbsolutePath.StartsWith("/Orbmu2k/nvidiaProfileInspector/releases/download/", StringComparison.Ordinal))
            throw new IOException("O utilitário não publicou um pacote verificável.");
        // The lowercased archive hash names the destination folder, so each published build gets
        // its own folder.
        var hash = asset.Digest![7..].ToLowerInvariant();
        var tools = Path.Combine(Path.GetDirectoryName(Root)!, "Ferramentas");
        var destination = Path.Combine(tools, "NvidiaProfileInspector-" + hash);
        var exe = Path.Combine(destination, "nvidiaProfileInspector.exe");
        var receiptPath = Path.Combine(destination, "exe.sha256");
        // Never reuse an on-disk copy that no recorded hash verifies; re-download from the pinned digest instead.
        if (File.Exists(exe) && File.Exists(receiptPath) && (await FileHashAsync(exe, token)).Equals(File.ReadAllText(receiptPath), StringComparison.Ordinal)) return exe;
        var stage = Path.Combine(tools, ".inspector-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            var zip = Path.Combine(stage, "inspector.zip");
            var content = Path.Combine(stage, "extraido");
            await DownloadAsync(url, hash, zip, progress, token);
            await Task.Run(() => Extract(zip, content, token), token);
            var candidate = Path.Combine(content, "nvidiaProfileInspector.exe");
            if (!File.Exists(candidate)) throw new IOException("Executável do utilitário ausente.");
            var candidateReceiptPath = Path.Combine(content, "exe.sha256");
            var actual = await FileHashAsync(candidate, token);
            // The executable hash is stored next to it, and later calls compare against this text
            // with an ordinal match.
            File.WriteAllText(candidateReceiptPath, actual);
            // Any folder already at the destination is renamed aside rather than deleted, which
            // frees the name for the move.
            if (Directory.Exists(destination)) Directory.Move(destination, destination + ".backup-" + Guid.NewGuid().ToString("N"));
            Directory.Move(content, destination);
            return exe;
        }
        finally { Directory.Delete(stage, true); }
    }

    private static async Task DownloadAsync(Uri uri, string expected, string file, IProgress<InstallStatus> progress, CancellationToken token)
    {
        // ResponseHeadersRead streams the body to disk instead of buffering it in memory.
        using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token); response.EnsureSuccessStatusCode();
        // This checks the final request URI after any redirects, so a redirect to plain HTTP is
        // refused.
        if (response.RequestMessage?.RequestUri?.Scheme != "https") throw new IOException("O download precisa usar HTTPS.");
        var total = response.Content.Headers.ContentLength;
        await using (var source = await response.Content.ReadAsStreamAsync(token))
        await using (var target = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true))
        {
            // last starts at -10, so the first progress report comes once just over 1 MB has
            // arrived. Later reports come about every megabyte, capped at 99% until the hash check
            // passes.
            var buffer = new byte[128 * 1024]; long count = 0; long last = -10;
            while (await source.ReadAsync(buffer, token) is var n && n > 0)
            {
                count += n; if (count > 4L * 1024 * 1024 * 1024) throw new IOException("O pacote excede o limite de 4 GB.");
                await target.WriteAsync(buffer.AsMemory(0, n), token);
                if (count - last > 1_048_576) { last = count; progress.Report(new($"Baixando {count / 1_048_576.0:0.#} MB", total > 0 ? Math.Min(99, count * 100.0 / total.Value) : null));} }
            // A body shorter or longer than the declared Content-Length is treated as interrupted.
            if (total.HasValue && total.Value != count) throw new IOException("O download foi interrompido.");
        }
        // The comparison ignores case because FileHashAsync returns uppercase hex while published
        // digests may be lowercase.
        if (!expected.Equals(await FileHashAsync(file, token), StringComparison.OrdinalIgnoreCase)) throw new IOException("O SHA-256 do download não corresponde ao publicado.");
    }
    internal static void Extract(string zip, string output, CancellationToken token)
    {
        using var archive = ZipFile.OpenRead(zip);
        // The total declared uncompressed size is checked before anything is written.
        if (archive.Entries.Sum(entry => entry.Length) > 20L * 1024 * 1024 * 1024) throw new IOException("Pacote descompactado excede o limite de 20 GB.");
        foreach (var e in archive.Entries)
        {
            token.ThrowIfCancellationRequested();
            // The upper 16 bits of ExternalAttributes hold the Unix file mode, and 0xA000 is the
            // symbolic-link type.
            if ((e.ExternalAttributes >> 16 & 0xF000) == 0xA000) throw new IOException("O pacote contém um link de arquivo.");
            var target = Path.GetFullPath(Path.Combine(output, e.FullName));
            // Entries that resolve outside output, or contain a colon such as a drive letter or
            // stream name, are rejected.
            if (!LauncherStore.IsInside(target, output) || e.FullName.Contains(':')) throw new IOException("O pacote contém um caminho inválido.");
            // An empty Name marks a directory entry. Files are never overwritten, so a duplicate
            // entry name throws.
            if (string.IsNullOrEmpty(e.Name)) Directory.CreateDirectory(target); else { Directory.CreateDirectory(Path.GetDirectoryName(target)!); e.ExtractToFile(target, false); }
        }
    }
    public static async Task<string> FileHashAsync(string path, CancellationToken token)
    {
        await using var input = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(input, token);
        // Returns 64 uppercase hex characters.
        return Convert.ToHexString(hash);
    }
    /// <summary>
    /// Produces a PowerShell single-quoted literal by doubling embedded quotes, so a'b becomes
    /// 'a''b'.
    /// </summary>
    internal static string Quote(string path) => "'" + path.Replace("'", "''") + "'";
    /// <summary>
    /// Maps the GitHub release JSON fields this class reads. A null publication date sorts after
    /// all dated releases.
    /// </summary>
    private sealed record GithubRelease([property: System.Text.Json.Serialization.JsonPropertyName("tag_name")] string Tag, [property: System.Text.Json.Serialization.JsonPropertyName("draft")] bool Draft, [property: System.Text.Json.Serialization.JsonPropertyName("prerelease")] bool Prerelease, [property: System.Text.Json.Serialization.JsonPropertyName("published_at")] DateTimeOffset? Published, [property: System.Text.Json.Serialization.JsonPropertyName("assets")] List<GithubAsset> Assets);
    private sealed record GithubAsset([property: System.Text.Json.Serialization.JsonPropertyName("name")] string Name, [property: System.Text.Json.Serialization.JsonPropertyName("browser_download_url")] string Url, [property: System.Text.Json.Serialization.JsonPropertyName("digest")] string? Digest);
}
