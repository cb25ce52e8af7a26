/*
 * Stores a licence key encrypted with Windows DPAPI for the current user and checks it against an
 * HTTPS licence server along with a hash of this machine's MachineGuid. The
 * CommercialLicenseEndpoint metadata both supplies the server address and makes Commercial true,
 * which LauncherUpdates uses to pick its edition. The mod flag switches the file name, the DPAPI
 * entropy and the product field sent to the server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace TorveLio;

internal sealed record LicenseCredentials(string License);
internal sealed record LicenseResult(string Status, string? Error);

internal sealed class LicenseAccess
{
    private static readonly HttpClient Http;
    private static readonly string? ConfiguredEndpoint =
        typeof(App).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
            .OfType<System.Reflection.AssemblyMetadataAttribute>()
            .SingleOrDefault(attribute => attribute.Key == "CommercialLicenseEndpoint")
            ?.Value;

    static LicenseAccess()
    {
        // Redirects are disabled so the POST carrying the key only ever reaches the configured
        // host.
        Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(16)
        };
    }

    private readonly string home;
    private readonly bool mod;
    private readonly byte[] context;

    public LicenseAccess(string home, bool mod = false)
    {
        this.home = home;
        this.mod = mod;
        // Used as DPAPI entropy, so data protected for the mod cannot be unprotected by the
        // launcher context and vice versa.
        context = (mod ? "TorveLio-mod-v1"u8 : "TorveLio-licenca-v1"u8).ToArray();
    }

    internal bool IsMod => mod;
    private string CredentialFile => Path.Combine(home, mod ? "mod-licenca.dat" : "licenca.dat");
    internal static bool Commercial => ConfiguredEndpoint != null;

    /// <summary>
    /// Returns null for a missing file, bad Base64, failed decryption or invalid JSON, so a corrupt
    /// store behaves like no licence.
    /// </summary>
    public LicenseCredentials? Read()
    {
        try
        {
            if (!File.Exists(CredentialFile)) return null;
            var protectedBytes = Convert.FromBase64String(File.ReadAllText(CredentialFile));
            var bytes = ProtectedData.Unprotect(protectedBytes, context, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<LicenseCredentials>(bytes);
        }
        catch (Exception e) when (e is IOException or FormatException or JsonException or CryptographicException)
        { return null; }
    }

    public async Task<LicenseResult> VerifyAsync(LicenseCredentials credential)
    {
        using var response = await Http.PostAsJsonAsync(Endpoint(),
            new { credential.License, device = DeviceHash(), product = mod ? "mod" : "launcher" });
        // 400 and 403 bodies are still parsed as LicenseResult, so rejections come back as
        // results; other failures throw.
        if (!response.IsSuccessStatusCode &&
            response.StatusCode != HttpStatusCode.Forbidden && response.StatusCode != HttpStatusCode.BadRequest)
            throw new IOException("O servidor de licenças não está disponível.");
        return await response.Content.ReadFromJsonAsync<LicenseResult>() ??
            throw new IOException("Resposta de licença inválida.");
    }

    internal static Uri Endpoint()
    {
        if (!Uri.TryCreate(ConfiguredEndpoint, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0)
            throw new IOException("O servidor de licenças ainda não foi configurado.");
        return uri;
    }

    internal static string DeviceHash()
    {
        // Opens the 64-bit view so a 32-bit process reads the same MachineGuid; only a SHA-256 of
        // it, as lowercase hex, is sent.
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        if (key?.GetValue("MachineGuid") is not string guid || guid.Length == 0)
            throw new IOException("Não foi possível identificar este Windows.");
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("calterex/pc/v1/" + guid)));
    }

    /// <summary>
    /// Encrypted with the same context Read uses and written atomically, so a crash never leaves a
    /// half-written file.
    /// </summary>
    public void Save(LicenseCredentials credential)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(credential);
        var encrypted = ProtectedData.Protect(bytes, context, DataProtectionScope.CurrentUser);
        LauncherStore.WriteAtomic(CredentialFile, Convert.ToBase64String(encrypted));
    }
}
