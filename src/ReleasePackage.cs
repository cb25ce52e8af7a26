/*
 * Describes one downloadable release: engine, GPU vendor, tag, URL, SHA-256, preview flag.
 */
namespace TorveLio;

public sealed record ReleasePackage(EngineChoice Engine, GpuVendor Vendor,
    string Tag, string Name, Uri Url, string Sha256, bool Preview);
