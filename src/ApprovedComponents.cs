/*
 * The commercial edition's component list. LatestAsync reads the signed list from the licence
 * server's /api/components, checks it with the update key and returns the package approved for the
 * engine and GPU vendor. Only HTTPS packages are taken; none found is an IOException.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorveLio;

internal static class ApprovedComponents
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(1) };
    static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };

    internal static async Task<ReleasePackage> LatestAsync(EngineChoice engine, GpuVendor vendor, CancellationToken token)
    {
        var bytes = await LauncherUpdates.ReadManifestAsync(Http, new Uri(LicenseAccess.Endpoint(), "/api/components"), token);
        var (_, payload) = LauncherUpdates.Authenticate(bytes);
        var packages = JsonSerializer.Deserialize<ReleasePackage[]>(payload, JsonOptions) ?? [];
        return packages.FirstOrDefault(package => package.Engine == engine && package.Vendor == vendor && package.Url.Scheme == Uri.UriSchemeHttps)
            ?? throw new IOException("Nenhum componente aprovado para esse motor e essa GPU.");
    }
}
