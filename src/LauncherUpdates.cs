/*
 * Fetches a signed update manifest from an HTTPS channel and verifies its RSA signature and
 * release fields. It downloads the executable into a folder named by its SHA-256 and records
 * progress in three JSON files under the edition's update folder. CheckAsync writes pending.json
 * once the binary matches the signed size, hash and file version. TryStartNewer then moves pending
 * to attempt.json before launching it, and Confirm, run by the new process, promotes attempt to
 * active.json. A release whose hash still sits in attempt.json is never queued or launched again.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace TorveLio;

/// <summary>
/// Manifest that passed signature and field checks; Version always has revision 0 and Exe is
/// home/&lt;lowercase sha256&gt;/TorveLio.exe.
/// </summary>
internal sealed record VerifiedUpdate(
    UpdateEnvelope Envelope,
    UpdateRelease Release,
    Version Version,
    string Exe);

internal sealed class LauncherUpdates
{
    /// <summary>
    /// Build-time channel from assembly metadata; when absent, only canal-atualizacoes.txt beside
    /// the entry executable can supply one, and SingleOrDefault throws if the key appears twice.
    /// </summary>
    private static readonly string? PublishedChannel =
        typeof(App).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
            .OfType<System.Reflection.AssemblyMetadataAttribute>()
            .SingleOrDefault(attribute => attribute.Key == "LauncherUpdateChannel")
            ?.Value;
    private const string ExeName = "TorveLio.exe";
    private static string Edition => LicenseAccess.Commercial ? "commercial" : "personal";
    internal static readonly Version Current = typeof(App).Assembly.GetName().Version ?? new Version(1, 1, 0, 0);
    /// <summary>
    /// No client timeout, so only the token passed to each call can stop a stalled download.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Caps both downloaded manifests and the stored pending, attempt and active files.
    /// </summary>
    private const int MaxManifest = 16 * 1024;
    private const long MaxBinary = 512L * 1024 * 1024;
    private readonly string home;
    private readonly HttpClient http;
    private string Pending => Path.Combine(home, "pending.json");
    private string Attempt => Path.Combine(home, "attempt.json");
    private string Active => Path.Combine(home, "active.json");
    public string Entry { get; }
    public string VersionLabel => Current.ToString(3);

    public LauncherUpdates(string home, string entry, HttpClient? http = null)
    {
        // Commercial and personal builds keep separate folders, so their state files never mix.
        this.home = Path.Combine(home, LicenseAccess.Commercial ? "AtualizacoesComerciais" : "Atualizacoes");
        this.http = http ?? Http;
        Entry = Path.GetFullPath(entry);
    }

    private Uri? Channel()
    {
        // A local channel file overrides the published channel; a file over 4096 bytes throws
        // instead of being read.
        var file = Path.Combine(Path.GetDirectoryName(Entry)!, "canal-atualizacoes.txt");
        if (!File.Exists(file))
            return PublishedChannel is null ? null : Https(PublishedChannel);
        if (new FileInfo(file).Length > 4096) throw new IOException("O endereço do canal é inválido.");
        return Https(File.ReadAllText(file).Trim());
    }

    /// <summary>
    /// Returns a user-facing message; network, signature and manifest failures propagate as
    /// exceptions.
    /// </summary>
    public async Task<string> CheckAsync(IProgress<string> progress, CancellationToken token)
    {
        var channel = Channel();
        if (channel is null) return "Canal de atualizações ainda não configurado.";
        progress.Report("Procurando atualização do launcher…");
        var bytes = await ReadManifestAsync(http, channel, token);
        var update = Parse(bytes);
        if (update.Version <= Current) return "Você está com a versão mais recente.";
        // A matching hash in attempt.json means this release was launched but never confirmed, so
        // it is not offered again.
        if (Read(Attempt, false)?.Release.Sha256 == update.Release.Sha256)
            return "Uma versão anterior foi mantida após falha ao abrir a atualização.";
        Directory.CreateDirectory(Path.GetDirectoryName(update.Exe)!);
        // Skips the download when the hash-named file already matches, for example after an
        // earlier check that was not yet started.
        if (!ValidBinary(update))
        {
            progress.Report("Baixando a versão " + update.Version.ToString(3) + "…");
            await DownloadAsync(update, token);
        }
        // Stores the original signed envelope rather than the parsed release, so every later Read
        // re-verifies the signature.
        LauncherStore.WriteAtomic(Pending, JsonSerializer.Serialize(update.Envelope));
        return "Versão " + update.Version.ToString(3) + " pronta. Será usada na próxima abertura.";
    }

    /// <summary>
    /// Checks only the manifest; the binary is verified when TryStartNewer reads it.
    /// </summary>
    public bool HasPending => Read(Pending, false) is { } update && update.Version > Current;

    /// <summary>
    /// Example: Current 1.2.0, active 1.3.0, unattempted pending 1.4.0 → pending moves to attempt
    /// and 1.4.0 starts with --confirm-update; if that start fails, 1.3.0 starts with
    /// --updated-launcher. Pending and active are read with binary verification, so a missing or
    /// altered executable disqualifies either.
    /// </summary>
    public bool TryStartNewer()
    {
        var pending = Read(Pending);
        var active = Read(Active);
        if (pending is not null && pending.Version > Current &&
            (active is null || pending.Version > active.Version) &&
            Read(Attempt, false)?.Release.Sha256 != pending.Release.Sha256)
        {
            // Moved before starting so that, if the new process dies before Confirm, the next run
            // sees it as attempted and skips it.
            File.Move(Pending, Attempt, overwrite: true);
            if (TryStart(pending, "--confirm-update")) return true;
        }
        return active is not null && active.Version > Current && TryStart(active, "--updated-launcher");
    }

    /// <summary>
    /// Promotes only when this process is exactly the attempted version at the attempted path;
    /// otherwise attempt.json stays and keeps blocking that release.
    /// </summary>
    public void Confirm(string currentExe)
    {
        if (Read(Attempt, false) is not { } attempt || attempt.Version != Current ||
            !Path.GetFullPath(currentExe).Equals(attempt.Exe, StringComparison.OrdinalIgnoreCase)) return;
        File.Move(Attempt, Active, overwrite: true);
    }

    /// <summary>
    /// True when a process object is returned; the new instance receives this process id after
    /// --restart-after.
    /// </summary>
    public bool Restart()
    {
        using var process = Process.Start(new ProcessStartInfo(Entry)
        {
            UseShellExecute = false,
            ArgumentList = { "--restart-after", Environment.ProcessId.ToString(CultureInfo.InvariantCulture) }
        });
        return process != null;
    }

    /// <summary>
    /// Launch failures return false so TryStartNewer can fall back to the active version.
    /// </summary>
    private bool TryStart(VerifiedUpdate update, string mode)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(update.Exe)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(update.Exe)!,
                ArgumentList = { mode, Entry, Environment.ProcessId.ToString(CultureInfo.InvariantCulture) }
            });
            return process != null;
        }
        catch (Win32Exception) { return false; }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// Any read, parse, signature or hash failure yields null, so a damaged state file simply
    /// counts as absent.
    /// </summary>
    private VerifiedUpdate? Read(string path, bool verifyFile = true)
    {
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length > MaxManifest) return null;
            var update = Parse(File.ReadAllBytes(path));
            return verifyFile && !ValidBinary(update) ? null : update;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
            or ArgumentException or FormatException or CryptographicException) { return null; }
    }

    private VerifiedUpdate Parse(ReadOnlySpan<byte> bytes)
    {
        var (envelope, payloadBytes) = Authenticate(bytes);
        var release = JsonSerializer.Deserialize<UpdateRelease>(payloadBytes) ?? throw new IOException("Atualização vazia.");
        if (release.Channel != Edition)
            throw new IOException("O manifesto pertence a outra edição do launcher.");
        if (!Version.TryParse(release.Version, out var version) || version.Build < 0 || version.Revision >= 0 ||
            release.Sha256 is null || release.Sha256.Length != 64 ||
            !release.Sha256.All(char.IsAsciiHexDigit) || release.Bytes is <= 0 or > MaxBinary)
            throw new IOException("Manifesto de atualização inválido.");
        // Validates the download URL now, so a stored manifest with a non-HTTPS URL is rejected on
        // every read.
        Https(release.Url);
        var exe = Path.Combine(home, release.Sha256.ToLowerInvariant(), ExeName);
        return new VerifiedUpdate(envelope, release, new Version(version.Major, version.Minor, version.Build, 0), exe);
    }

    /// <summary>
    /// Reads at most MaxManifest + 1 bytes; a result of 16385 bytes lets Authenticate reject an
    /// oversized manifest without reading the whole body.
    /// </summary>
    internal static async Task<byte[]> ReadManifestAsync(HttpClient client, Uri channel, CancellationToken token)
    {
        using var response = await client.GetAsync(channel, HttpCompletionOption.ResponseHeadersRead, token);
        CheckResponse(response);
        var buffer = new byte[MaxManifest + 1];
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        var count = await stream.ReadAtLeastAsync(buffer, buffer.Length, false, token);
        return buffer[..count];
    }

    internal static (UpdateEnvelope Envelope, byte[] Payload) Authenticate(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length > MaxManifest) throw new IOException("Manifesto de atualização acima do tamanho esperado.");
        var envelope = JsonSerializer.Deserialize<UpdateEnvelope>(bytes) ?? throw new IOException("Manifesto vazio.");
        var payload = Convert.FromBase64String(envelope.Payload);
        var signature = Convert.FromBase64String(envelope.Signature);
        // The public key is an embedded resource; release fields are deserialized only from the
        // payload bytes that this signature covers.
        using var keyStream = typeof(App).Assembly.GetManifestResourceStream("TorveLio.UpdatePublicKey.pem")!;
        using var key = new StreamReader(keyStream);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(key.ReadToEnd());
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new IOException("A assinatura da atualização não confere.");
        return (envelope, payload);
    }

    /// <summary>
    /// Throws IOException so callers that handle IOException also cover bad addresses; URIs
    /// carrying user info are refused.
    /// </summary>
    private static Uri Https(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0)
            throw new IOException("O canal de distribuição precisa usar HTTPS.");
        return uri;
    }

    private static void CheckResponse(HttpResponseMessage response)
    {
        response.EnsureSuccessStatusCode();
        // RequestUri reflects the final address after redirects, so a redirect to plain HTTP fails
        // here.
        if (response.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps)
            throw new IOException("Endereço final de atualização inválido.");
    }

    /// <summary>
    /// Checks the cheap size first, then SHA-256, then that the file's version resource equals the
    /// manifest version.
    /// </summary>
    private static bool ValidBinary(VerifiedUpdate update, string? file = null)
    {
        if (file is null) file = update.Exe;
        if (!File.Exists(file) || new FileInfo(file).Length != update.Release.Bytes) return false;
        using var stream = File.OpenRead(file);
        if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(update.Release.Sha256, StringComparison.OrdinalIgnoreCase))
            return false;
        var info = FileVersionInfo.GetVersionInfo(file);
        return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart) == update.Version;
    }

    private async Task DownloadAsync(VerifiedUpdate update, CancellationToken token)
    {
        // A unique name with CreateNew keeps concurrent downloads from sharing a partial file.
        var partial = update.Exe + "." + Guid.NewGuid().ToString("N") + ".download";
        try
        {
            using var response = await http.GetAsync(Https(update.Release.Url), HttpCompletionOption.ResponseHeadersRead, token);
            CheckResponse(response);
            await using var body = await response.Content.ReadAsStreamAsync(token);
            await using (var file = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true))
            {
                var buffer = new byte[128 * 1024];
                long received = 0;
                int count;
                while ((count = await body.ReadAsync(buffer, token)) > 0)
                {
                    received += count;
                    // Stops as soon as the body exceeds the signed size instead of writing the
                    // excess to disk.
                    if (received > update.Release.Bytes) throw new IOException("O arquivo excede o tamanho publicado.");
                    await file.WriteAsync(buffer.AsMemory(0, count), token);
                }
            }
            // Only a fully verified file replaces the executable; finally removes the partial file
            // on every path.
            if (!ValidBinary(update, partial)) throw new IOException("O arquivo recebido diverge da atualização assinada.");
            File.Move(partial, update.Exe, overwrite: true);
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }
}
